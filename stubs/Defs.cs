// Stand-in for the game's Def classes, DefDatabase and DefOf classes; DefLoader fills them from XML by reflection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName = "";
        public string label;
        public override string ToString() => defName;
    }

    public enum ThingCategory { None, Pawn, Item, Building, Plant, Projectile, Filth, Mote, Ethereal }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public bool destroyable = true;
        public bool mineable;
        public bool useHitPoints = true;
        public Traversability passability;
        public List<StatModifier> statBases = new List<StatModifier>();
        public List<CompProperties> comps = new List<CompProperties>();
        public GraphicData graphicData;
        public MoteProperties mote;
        public RaceProperties race;
        public ProjectileProperties projectile;
    }

    public class GraphicData
    {
        public string texPath;
        public Graphic Graphic => new Graphic();
    }

    /// <summary>The renderer is not stood in: drawing does nothing.</summary>
    public class Graphic
    {
        public void Draw(UnityEngine.Vector3 loc, Rot4 rot, Thing thing) { }
    }

    public class MoteProperties { public bool needsMaintenance; }

    public enum Intelligence { Animal, ToolUser, Humanlike }

    public class RaceProperties
    {
        public Intelligence intelligence;
        public string fleshType = "Normal";
        public bool Animal => intelligence == Intelligence.Animal && !IsMechanoid;
        public bool Humanlike => intelligence == Intelligence.Humanlike;
        public bool IsMechanoid => fleshType == "Mechanoid";
    }

    public class ProjectileProperties
    {
        public DamageDef damageDef;
        public int damageAmountBase = 10;
        public float speed = 20f;
    }

    public class StatDef : Def { public float defaultBaseValue = 1f; }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class TerrainDef : Def
    {
        public Traversability passability;
        public bool isWater;
        public bool IsWater => isWater;
    }

    public class DamageDef : Def { }
    public class SoundDef : Def { public string clipPath; }
    public class FleckDef : Def { }
    public class JobDef : Def { }
    public class MentalStateDef : Def { }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 0.5f;
        public float maxSeverity = float.MaxValue;
    }

    public class GenStepDef : Def
    {
        public float order;
        public GenStep genStep;
    }

    public class MapGeneratorDef : Def
    {
        public bool isUnderground;
        public List<GenStepDef> genSteps = new List<GenStepDef>();
    }

    public class PlanetLayerDef : Def { public bool isSpace; }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => byName.Values;
        /// <summary>
        /// A second def with the same defName silently replaces the first here. The game logs an
        /// error for such a duplicate.
        /// </summary>
        public static void Add(T def) => byName[def.defName] = def;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
                Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out T def) ? def : null;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    /// <summary>
    /// Reads every Defs folder into one document, applies the Patches folders' operations to it,
    /// then makes one Def per element and fills its fields by reflection. Class="..." picks a
    /// subclass; a field holding a Def is looked up by defName once all defs exist.
    /// </summary>
    public static class DefLoader
    {
        private static List<Assembly> assemblies;

        public static void Load(IEnumerable<string> rootDirs, IEnumerable<Assembly> loadedAssemblies)
        {
            assemblies = loadedAssemblies.Prepend(typeof(Def).Assembly).Distinct().ToList();
            string[] roots = rootDirs.ToArray();
            XmlDocument doc = new XmlDocument();
            XmlElement all = doc.CreateElement("Defs");
            doc.AppendChild(all);
            foreach (string file in roots.SelectMany(r => XmlFiles(Path.Combine(r, "Defs"))))
            {
                XmlDocument part = new XmlDocument();
                part.Load(file);
                foreach (XmlNode node in part.DocumentElement.ChildNodes)
                    if (node is XmlElement) all.AppendChild(doc.ImportNode(node, true));
            }
            foreach (string file in roots.SelectMany(r => XmlFiles(Path.Combine(r, "Patches"))))
            {
                XmlDocument patch = new XmlDocument();
                patch.Load(file);
                foreach (XmlElement op in patch.DocumentElement.ChildNodes.OfType<XmlElement>())
                    ApplyPatch(doc, op, file);
            }

            List<(Def def, XmlElement el)> made = new List<(Def, XmlElement)>();
            foreach (XmlElement el in all.ChildNodes.OfType<XmlElement>())
            {
                Type type = ResolveType(el.Name);
                if (type == null || !typeof(Def).IsAssignableFrom(type))
                {
                    Log.Error($"Could not find a Def type named {el.Name}.");
                    continue;
                }
                Def def = (Def)Activator.CreateInstance(type);
                def.defName = el["defName"]?.InnerText ?? "";
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                made.Add((def, el));
            }
            foreach (var (def, el) in made)
                Fill(def, el);
            FillDefOfs();
        }

        private static IEnumerable<string> XmlFiles(string dir) =>
            Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();

        private static void ApplyPatch(XmlDocument doc, XmlElement op, string file)
        {
            string cls = op.GetAttribute("Class");
            XmlNodeList targets = doc.SelectNodes(op["xpath"]?.InnerText ?? "");
            // Only PatchOperationAdd is carried out. Every other operation class, which the game
            // supports, is logged as failed and skipped, as is an xpath that matches nothing.
            if (cls != "PatchOperationAdd" || targets.Count == 0)
            {
                Log.Error($"Patch operation {cls} in {Path.GetFileName(file)} failed.");
                return;
            }
            foreach (XmlNode target in targets)
                foreach (XmlNode child in op["value"].ChildNodes)
                    if (child is XmlElement) target.AppendChild(doc.ImportNode(child, true));
        }

        public static IEnumerable<Type> AllTypes => assemblies.SelectMany(a => a.GetTypes());

        public static Type ResolveType(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name || t.Name == name);

        private static void Fill(object obj, XmlElement el)
        {
            foreach (XmlElement child in el.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error($"XML error: {child.Name} doesn't correspond to any field in type {obj.GetType().Name}.");
                    continue;
                }
                field.SetValue(obj, Parse(field.FieldType, child));
            }
        }

        private static object Parse(Type type, XmlElement el)
        {
            string cls = el.GetAttribute("Class");
            if (cls != "") type = ResolveType(cls) ?? type;
            string text = el.InnerText.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Type)) return ResolveType(text);
            if (type == typeof(IntRange)) return IntRange.FromString(text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            if (typeof(Def).IsAssignableFrom(type))
            {
                object def = NamedDef(type, text);
                if (def == null) Log.Error($"Could not resolve cross-reference to {type.Name} named {text}.");
                return def;
            }
            if (type == typeof(List<StatModifier>))
                return el.ChildNodes.OfType<XmlElement>().Select(s => new StatModifier
                {
                    stat = DefDatabase<StatDef>.GetNamed(s.Name),
                    value = float.Parse(s.InnerText, CultureInfo.InvariantCulture)
                }).ToList();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XmlElement li in el.ChildNodes.OfType<XmlElement>())
                    list.Add(Parse(type.GetGenericArguments()[0], li));
                return list;
            }
            object obj = Activator.CreateInstance(type, true);
            Fill(obj, el);
            return obj;
        }

        private static object NamedDef(Type type, string defName) =>
            typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        private static void FillDefOfs()
        {
            foreach (Type t in AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    object def = NamedDef(f.FieldType, f.Name);
                    if (def == null) Log.Error($"Failed to find {f.FieldType.Name} named {f.Name} for {t.Name}.");
                    f.SetValue(null, def);
                }
        }
    }
}

namespace RimWorld
{
    using Verse;

    [DefOf] public static class DamageDefOf { public static DamageDef Burn, Flame, AcidBurn, EMP, Blunt; }
    [DefOf] public static class StatDefOf { public static StatDef Flammability, PsychicSensitivity, MaxHitPoints; }
    [DefOf] public static class MentalStateDefOf { public static MentalStateDef Manhunter, ManhunterPermanent; }
    [DefOf] public static class JobDefOf { public static JobDef Flee; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef TaskCompletion, NeutralEvent, RejectInput; }
    [DefOf] public static class ThingDefOf { public static ThingDef Fire; }

    public class MessageTypeDef : Def { }
}

// Stand-in for the game's Scribe: saves IExposable objects to XML and loads them back, resolving references after the values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    /// <summary>
    /// There is no PostLoadInit mode here, so no pass runs after references are resolved, unlike
    /// the game's loader.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }
    /// <summary>
    /// These three are the only modes here; the game also has look modes for defs, target infos and
    /// more.
    /// </summary>
    public enum LookMode { Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        private static Dictionary<string, ILoadReferenceable> loaded = new Dictionary<string, ILoadReferenceable>();

        public static void SaveToFile(IExposable root, string path, string rootName)
        {
            XElement top = new XElement(rootName);
            Run(LoadSaveMode.Saving, root, top);
            top.Save(path);
        }

        /// <summary>Reads the values first, then runs ExposeData again to resolve references.</summary>
        public static void LoadFromFile(IExposable root, string path)
        {
            XElement top = XElement.Load(path);
            loaded = new Dictionary<string, ILoadReferenceable>();
            Run(LoadSaveMode.LoadingVars, root, top);
            Run(LoadSaveMode.ResolvingCrossRefs, root, top);
        }

        private static void Run(LoadSaveMode m, IExposable root, XElement top)
        {
            mode = m;
            node = top;
            try { root.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; }
        }

        public static void RegisterLoaded(ILoadReferenceable r) => loaded[r.GetUniqueLoadID()] = r;
        internal static object Lookup(string id) => id != null && loaded.TryGetValue(id, out var r) ? r : null;

        internal static void Within(XElement el, Action act)
        {
            XElement parent = node;
            node = el;
            try { act(); }
            finally { node = parent; }
        }

        internal static string ToText(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object FromText(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static IExposable MakeDeep(XElement el, Type declared, object[] ctorArgs)
        {
            string cls = (string)el.Attribute("Class");
            Type type = cls != null ? DefLoader.ResolveType(cls) : declared;
            IExposable obj = (IExposable)Activator.CreateInstance(type, ctorArgs);
            Within(el, obj.ExposeData);
            return obj;
        }

        internal static XElement SaveDeep(string label, IExposable obj)
        {
            XElement el = new XElement(label, new XAttribute("Class", obj.GetType().FullName));
            Within(el, obj.ExposeData);
            return el;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)))
                    Scribe.node.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                value = el == null ? defaultValue : (T)Scribe.FromText(typeof(T), el.Value);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            string name = value?.defName;
            Scribe_Values.Look(ref name, label);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = DefDatabase<T>.GetNamedSilentFail(name);
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : class, ILoadReferenceable
        {
            string id = refee?.GetUniqueLoadID();
            Scribe_Values.Look(ref id, label);
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.Lookup((string)Scribe.node.Element(label)) as T;
        }
    }

    public static class Scribe_TargetInfo
    {
        public static void Look(ref LocalTargetInfo target, string label)
        {
            Thing thing = target.Thing;
            IntVec3 cell = target.Cell;
            Scribe_References.Look(ref thing, label + "Thing");
            Scribe_Values.Look(ref cell, label + "Cell", IntVec3.Invalid);
            if (Scribe.mode == LoadSaveMode.LoadingVars) target = cell;
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && thing != null) target = thing;
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            XElement el = Scribe.node.Element(label);
            if (Scribe.mode == LoadSaveMode.Saving && target != null)
                Scribe.node.Add(Scribe.SaveDeep(label, target));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = el == null ? default : (T)Scribe.MakeDeep(el, typeof(T), ctorArgs);
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && el != null && target != null)
                Scribe.Within(el, target.ExposeData);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs)
        {
            XElement el = Scribe.node.Element(label);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                Scribe.node.Add(new XElement(label, list.Select(item => lookMode switch
                {
                    LookMode.Deep => Scribe.SaveDeep("li", (IExposable)item),
                    LookMode.Reference => new XElement("li", ((ILoadReferenceable)item)?.GetUniqueLoadID()),
                    _ => new XElement("li", Scribe.ToText(item))
                })));
                return;
            }
            if (Scribe.mode == LoadSaveMode.Inactive) return;
            List<XElement> items = el?.Elements("li").ToList();
            if (items == null)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) list = null;
                return;
            }
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                list = items.Select(li => lookMode switch
                {
                    LookMode.Deep => (T)Scribe.MakeDeep(li, typeof(T), ctorArgs),
                    LookMode.Reference => default,
                    _ => (T)Scribe.FromText(typeof(T), li.Value)
                }).ToList();
            else if (lookMode == LookMode.Reference)
                list = items.Select(li => (T)Scribe.Lookup(li.Value)).ToList();
            else if (lookMode == LookMode.Deep)
                for (int i = 0; i < items.Count; i++)
                    Scribe.Within(items[i], ((IExposable)list[i]).ExposeData);
        }
    }
}

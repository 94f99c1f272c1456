// Stand-in for the game's UI and mod loading: listings and widgets print their rows and take scripted input; mods and settings load from folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using UnityEngine;

namespace Verse
{
    /// <summary>Prints each row drawn. Input is scripted: Values by a row's label, Clicks by a checkbox's or button's label.</summary>
    public static class Widgets
    {
        public static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public static readonly HashSet<string> Clicks = new HashSet<string>();
        public static readonly List<string> Rows = new List<string>();
        private static string lastLabel;

        internal static void Row(string text) { Rows.Add(text); Console.WriteLine("[ui] " + text); }

        public static void Label(Rect rect, string label)
        {
            lastLabel = label;
            Row(label);
        }

        /// <summary>Takes the value scripted for the label drawn before it; a number outside min..max is clamped.</summary>
        public static void TextFieldNumeric(Rect rect, ref int val, ref string buffer, float min, float max)
        {
            if (lastLabel != null && Values.TryGetValue(lastLabel, out string typed))
            {
                Values.Remove(lastLabel);
                buffer = typed;
                if (int.TryParse(typed, out int parsed)) val = (int)Mathf.Clamp(parsed, min, max);
            }
            Row($"  [{buffer}] -> {val}");
        }

        internal static bool Clicked(string label) => Clicks.Remove(label);
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect) { this.rect = rect; curY = rect.y; }
        /// <summary>
        /// Empty in this stub, and Begin opens no group; the game's Listing_Standard.Begin opens a
        /// GUI group that End closes.
        /// </summary>
        public void End() { }
        public Rect GetRect(float height) { Rect r = new Rect(rect.x, curY, rect.width, height); curY += height; return r; }
        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        /// <summary>
        /// Every label takes a fixed 24-unit row here, where the game's listing sizes a label by
        /// the height of its wrapped text.
        /// </summary>
        public void Label(string label) { GetRect(24f); Widgets.Row(label); }

        /// <summary>
        /// The tooltip is ignored in this stub; the game shows it when the row is hovered.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            GetRect(24f);
            if (Widgets.Clicked(label)) checkOn = !checkOn;
            Widgets.Row($"[{(checkOn ? "x" : " ")}] {label}");
        }

        public bool ButtonText(string label, string highlightTag = null)
        {
            GetRect(30f);
            Widgets.Row($"<{label}>");
            return Widgets.Clicked(label);
        }
    }

    public class Gizmo
    {
        public bool Disabled;
        public string disabledReason;
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
    }

    public class Command_Action : Command
    {
        public Action action;
        public void ProcessInput() { if (!Disabled) action(); }
    }

    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D("BadTex");
    }

    /// <summary>Finds Textures/&lt;path&gt;.png in the running mods' folders.</summary>
    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// Returns a handle holding only the path once a running mod has the PNG; the game's
        /// ContentFinder returns the loaded texture itself.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", itemPath + ".png"))))
                return new Texture2D(itemPath) as T;
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at '{itemPath}'.");
            return null;
        }
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;
        public readonly string Name;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(rootDir, "About", "About.xml"));
            PackageId = about.DocumentElement["packageId"].InnerText;
            Name = about.DocumentElement["name"].InnerText;
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        private string SettingsPath => Path.Combine(LoadedModManager.ConfigFolder, $"Mod_{Content.PackageId}_{GetType().Name}.xml");

        /// <summary>Made once; read from the config folder when a settings file exists there.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsPath)) Scribe.LoadFromFile(modSettings, SettingsPath);
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            Directory.CreateDirectory(LoadedModManager.ConfigFolder);
            Scribe.SaveToFile(modSettings, SettingsPath, "SettingsBlock");
        }

        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings : IExposable
    {
        public virtual void ExposeData() { }
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
        public static string ConfigFolder = "Config";

        /// <summary>
        /// Loads the game's data folder and then the mod's: About, Defs with Patches applied, then
        /// constructs each Mod subclass in the mod's assembly with its content pack.
        /// </summary>
        public static void LoadAll(string gameDataDir, string modDir, Assembly modAssembly, string configFolder)
        {
            ConfigFolder = configFolder;
            ModContentPack pack = new ModContentPack(modDir);
            RunningMods.Add(new ModContentPack(gameDataDir));
            RunningMods.Add(pack);
            DefLoader.Load(RunningMods.Select(m => m.RootDir), new[] { modAssembly });
            foreach (Type t in modAssembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(t, pack));
        }
    }
}

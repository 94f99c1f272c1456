/*
 * Entry point of the mod. The constructor loads the saved settings into the static Settings field,
 * which the generation step and the purge both read. The settings window edits those values
 * directly: two numeric fields for the cluster range, one checkbox per anomaly type listed in the
 * settings tables, and a button that purges disabled types from every open map.
 */
using RimWorld;
using UnityEngine;
using Verse;
using HarmonyLib;
using System.Linq;

namespace TheZoneAnomalies
{
    public class TheZoneAnomaliesMod : Mod
    {
        /// <summary>
        /// Assigned once in the constructor; it stays null until then, which is why other code
        /// checks it before use.
        /// </summary>
        public static ModSettings_TheZoneAnomalies Settings;
        private string minBuf;
        private string maxBuf;

        public TheZoneAnomaliesMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<ModSettings_TheZoneAnomalies>();

            Log.Message("[The Zone - Anomalies] loaded.");
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label("Anomaly cluster count override:");
            // Min/max clusters, each entered in the range 1–20.
            Rect row1 = listing.GetRect(24f);
            Rect row2 = listing.GetRect(24f);
            Widgets.Label(row1.LeftHalf().LeftPartPixels(120f), "Minimum clusters:");
            minBuf ??= Settings.minClusterCount.ToString();
            // The text buffers are kept across frames, so partial input survives. Each field
            // accepts 1–20 on its own, so a minimum above the maximum can be entered;
            // EffectiveClusterCount reorders the pair when it is read.
            Widgets.TextFieldNumeric(row1.LeftHalf().RightPartPixels(60f), ref Settings.minClusterCount, ref minBuf, 1f, 20f);
            Widgets.Label(row2.LeftHalf().LeftPartPixels(120f), "Maximum clusters:");
            maxBuf ??= Settings.maxClusterCount.ToString();
            Widgets.TextFieldNumeric(row2.LeftHalf().RightPartPixels(60f), ref Settings.maxClusterCount, ref maxBuf, 1f, 20f);
            listing.Gap();
            listing.Label("Enable / disable individual anomaly types:");
            listing.Gap(4f);
            foreach (string defName in Settings.AllDefNames)
            {
                // The checkbox edits a local copy, and SetEnabled runs only when the box actually
                // changed.
                bool current = Settings.IsEnabled(defName);
                bool old = current;
                listing.CheckboxLabeled(Settings.GetLabel(defName), ref current);
                if (current != old)
                    Settings.SetEnabled(defName, current);
            }
            listing.Gap();
            // The purge runs as soon as the button is clicked, over all open maps, not only the
            // current one.
            if (listing.ButtonText("Purge Disabled Anomalies Now"))
            {
                ModSettings_TheZoneAnomalies.PurgeDisabledAnomalies();
            }
            listing.Label("This will immediately remove all anomalies of disabled types from every map.");
            listing.End();

            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory() => "The Zone - Anomalies";

    }
}

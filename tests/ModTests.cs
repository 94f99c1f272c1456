/*
 * These tests drive the mod's entry class and settings object through scripted widget input.
 * Constructing the mod reads back saved settings and logs a load line, and running the settings
 * window against the entries in Widgets.Values and Widgets.Clicks records the drawn rows in
 * Widgets.Rows. The purge is checked across two maps. Each test relies on ZoneTest's constructor
 * to reset the static settings, the config folder and the widget records first.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace TheZoneAnomalies.Tests
{
    public class ModTests : ZoneTest
    {
        [Fact]
        public void ModStartLoadsSavedSettingsAndLogs()
        {
            var mod = new TheZoneAnomaliesMod(TheMod.Content);
            TheZoneAnomaliesMod.Settings.maxClusterCount = 9;
            TheZoneAnomaliesMod.Settings.enableTesla = false;
            // Settings is static, so constructing a second mod after writing shows that
            // construction reloads what was saved, and the assertions read those reloaded values.
            mod.WriteSettings();

            new TheZoneAnomaliesMod(TheMod.Content);

            Assert.Equal(9, TheZoneAnomaliesMod.Settings.maxClusterCount);
            Assert.False(TheZoneAnomaliesMod.Settings.IsEnabled("Zone_Tesla"));
            Assert.Contains("[The Zone - Anomalies] loaded.", Log.Lines);
            // LoadLines was captured once, right after the initial load, so this shows the load
            // line is the only log output of loading.
            Assert.Equal(new[] { "[The Zone - Anomalies] loaded." }, LoadLines);
        }

        [Fact]
        public void SettingsWindowEditsFieldsAndCheckboxesAndPersists()
        {
            var mod = new TheZoneAnomaliesMod(TheMod.Content);
            Widgets.Values["Minimum clusters:"] = "25";
            Widgets.Values["Maximum clusters:"] = "0";
            // Vortex starts enabled and this click turns it off, while Comet, never clicked, stays
            // on.
            Widgets.Clicks.Add("Vortex");

            mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 700f));
            mod.WriteSettings();
            new TheZoneAnomaliesMod(TheMod.Content);

            Assert.Equal("The Zone - Anomalies", mod.SettingsCategory());
            Assert.Equal(9, Widgets.Rows.Count(r => r.StartsWith("[")));
            Assert.Contains("<Purge Disabled Anomalies Now>", Widgets.Rows);
            var read = TheZoneAnomaliesMod.Settings;
            // The entered 25 and 0 are stored clamped to 20 and 1 but not reordered, so the stored
            // pair keeps min above max.
            Assert.Equal((20, 1), (read.minClusterCount, read.maxClusterCount));
            Assert.False(read.enableVortex);
            Assert.True(read.enableComet);
        }

        /// <summary>
        /// For (25, 0), clamping gives 20 and 1 and reordering gives (1, 20); for (7, 4), nothing
        /// is clamped and swapping gives (4, 7).
        /// </summary>
        [Theory]
        [InlineData(25, 0, 1, 20)]
        [InlineData(7, 4, 4, 7)]
        public void EffectiveClusterCountClampsAndReorders(int min, int max, int expectedMin, int expectedMax)
        {
            var settings = new ModSettings_TheZoneAnomalies { minClusterCount = min, maxClusterCount = max };
            Assert.Equal((expectedMin, expectedMax), (settings.EffectiveClusterCount.min, settings.EffectiveClusterCount.max));
        }

        [Fact]
        public void UnknownDefNameCountsAsEnabledAndSetEnabledIgnoresIt()
        {
            var settings = new ModSettings_TheZoneAnomalies();
            // The unknown name stores nothing, so IsEnabled falls back to true and GetLabel
            // returns the def name unchanged.
            settings.SetEnabled("Zone_Unknown", false);
            settings.SetEnabled("Zone_Gas", false);
            Assert.True(settings.IsEnabled("Zone_Unknown"));
            Assert.False(settings.IsEnabled("Zone_Gas"));
            Assert.Equal("Zone_Unknown", settings.GetLabel("Zone_Unknown"));
        }

        [Fact]
        public void PurgeButtonRemovesOnlyDisabledTypesFromEveryMap()
        {
            Map first = MakeMap(), second = MakeMap();
            foreach (Map map in new[] { first, second })
            {
                Spawn("Zone_Gas", 10, 10, map);
                Spawn("Zone_Burner", 20, 20, map);
            }
            var mod = new TheZoneAnomaliesMod(TheMod.Content);
            // Both clicks are used in one window pass, and the purge finds Gas already disabled.
            Widgets.Clicks.Add("Gas");
            Widgets.Clicks.Add("Purge Disabled Anomalies Now");

            mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 700f));

            foreach (Map map in new[] { first, second })
                Assert.Equal(new[] { "Zone_Burner" }, Anomalies(map).Select(t => t.def.defName));
            // One Gas hazard on each of two maps gives the count of 2.
            Assert.Contains("Removed 2 disabled anomalies from the map(s).", Messages.Received);

            // A second purge finds nothing left, so the last message becomes the nothing-found
            // text.
            ModSettings_TheZoneAnomalies.PurgeDisabledAnomalies();
            Assert.Equal("No disabled anomalies found to remove.", Messages.Received.Last());
        }
    }
}

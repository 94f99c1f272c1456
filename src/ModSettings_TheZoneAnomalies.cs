/*
 * Holds the saved mod options: a minimum and maximum cluster count and one enable flag per anomaly
 * type. Three static tables, keyed by def name, give each type a display label, a getter and a
 * setter over its flag. This lets IsEnabled, SetEnabled and the settings window work purely by def
 * name. The label table's keys decide which types the window lists. Def names not in the tables
 * count as enabled and ignore SetEnabled. PurgeDisabledAnomalies uses the same lookup to remove
 * spawned things of disabled types from every map.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    public class ModSettings_TheZoneAnomalies : ModSettings
    {
        /// <summary>
        /// Raw values as entered, which may be unordered; generation reads them through
        /// EffectiveClusterCount.
        /// </summary>
        public int minClusterCount = 3;
        public int maxClusterCount = 5;
        /// <summary>
        /// Each flag is reached only through its getter and setter entries, so a new type needs an
        /// entry in all three tables, a field, and a line in ExposeData.
        /// </summary>
        public bool enableBurner = true;
        public bool enableElectro = true;
        public bool enableFruitPunch = true;
        public bool enablePhantom = true;
        public bool enablePsyField = true;
        public bool enableVortex = true;
        public bool enableComet = true;
        public bool enableGas = true;
        public bool enableTesla = true;

        private static readonly Dictionary<string, string> DefNameToLabel = new Dictionary<string, string>
        {
            ["Zone_Burner"] = "Burner",
            ["Zone_Electro"] = "Electro",
            ["Zone_FruitPunch"] = "Fruit Punch",
            ["Zone_Phantom"] = "Phantom",
            ["Zone_PsyField"] = "Psy Field",
            ["Zone_Vortex"] = "Vortex",
            ["Zone_Comet"] = "Comet",
            ["Zone_Gas"] = "Gas",
            ["Zone_Tesla"] = "Tesla"
        };

        private static readonly Dictionary<string, Func<ModSettings_TheZoneAnomalies, bool>> DefNameToGetter = new Dictionary<string, Func<ModSettings_TheZoneAnomalies, bool>>
        {
            ["Zone_Burner"] = s => s.enableBurner,
            ["Zone_Electro"] = s => s.enableElectro,
            ["Zone_FruitPunch"] = s => s.enableFruitPunch,
            ["Zone_Phantom"] = s => s.enablePhantom,
            ["Zone_PsyField"] = s => s.enablePsyField,
            ["Zone_Vortex"] = s => s.enableVortex,
            ["Zone_Comet"] = s => s.enableComet,
            ["Zone_Gas"] = s => s.enableGas,
            ["Zone_Tesla"] = s => s.enableTesla
        };

        private static readonly Dictionary<string, Action<ModSettings_TheZoneAnomalies, bool>> DefNameToSetter = new Dictionary<string, Action<ModSettings_TheZoneAnomalies, bool>>
        {
            ["Zone_Burner"] = (s, v) => s.enableBurner = v,
            ["Zone_Electro"] = (s, v) => s.enableElectro = v,
            ["Zone_FruitPunch"] = (s, v) => s.enableFruitPunch = v,
            ["Zone_Phantom"] = (s, v) => s.enablePhantom = v,
            ["Zone_PsyField"] = (s, v) => s.enablePsyField = v,
            ["Zone_Vortex"] = (s, v) => s.enableVortex = v,
            ["Zone_Comet"] = (s, v) => s.enableComet = v,
            ["Zone_Gas"] = (s, v) => s.enableGas = v,
            ["Zone_Tesla"] = (s, v) => s.enableTesla = v
        };

        /// <summary>
        /// Keys and defaults match the field initializers, so a settings file missing an entry
        /// loads that value as its default.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref minClusterCount, "minClusterCount", 3);
            Scribe_Values.Look(ref maxClusterCount, "maxClusterCount", 5);
            Scribe_Values.Look(ref enableBurner, "enableBurner", true);
            Scribe_Values.Look(ref enableElectro, "enableElectro", true);
            Scribe_Values.Look(ref enableFruitPunch, "enableFruitPunch", true);
            Scribe_Values.Look(ref enablePhantom, "enablePhantom", true);
            Scribe_Values.Look(ref enablePsyField, "enablePsyField", true);
            Scribe_Values.Look(ref enableVortex, "enableVortex", true);
            Scribe_Values.Look(ref enableComet, "enableComet", true);
            Scribe_Values.Look(ref enableGas, "enableGas", true);
            Scribe_Values.Look(ref enableTesla, "enableTesla", true);
            base.ExposeData();
        }

        /// <summary>
        /// Returns the effective cluster count range (min/max clamped 1–20 and ordered min ≤ max).
        /// </summary>
        public IntRange EffectiveClusterCount
        {
            // Clamps each bound to 1–20 and swaps them when out of order: 25 and 0 clamp to 20 and
            // 1 and become 1–20, while 7 and 4 become 4–7.
            get
            {
                int min = Mathf.Clamp(minClusterCount, 1, 20);
                int max = Mathf.Clamp(maxClusterCount, 1, 20);
                if (min > max)
                {
                    int tmp = max;
                    max = min;
                    min = tmp;
                }
                return new IntRange(min, max);
            }
        }

        /// <summary>
        /// Unknown def names return true, so any type missing from the table is always generated
        /// and never purged.
        /// </summary>
        public bool IsEnabled(string defName)
        {
            if (DefNameToGetter.TryGetValue(defName, out var getter))
                return getter(this);
            return true;
        }

        public void SetEnabled(string defName, bool value)
        {
            if (DefNameToSetter.TryGetValue(defName, out var setter))
                setter(this, value);
        }

        /// <summary>
        /// Falls back to the raw def name when no label is registered.
        /// </summary>
        public string GetLabel(string defName)
        {
            if (DefNameToLabel.TryGetValue(defName, out string label))
                return label;
            return defName;
        }

        /// <summary>
        /// Keys of the label table; only types listed there get a checkbox.
        /// </summary>
        public IEnumerable<string> AllDefNames => DefNameToLabel.Keys;

        /// <summary>
        /// Things are collected first and destroyed afterwards, because destroying them while
        /// iterating AllThings would change the collection being walked.
        /// </summary>
        public static void PurgeDisabledAnomalies()
        {
            var settings = TheZoneAnomaliesMod.Settings;
            if (settings == null)
                return;

            int purged = 0;
            foreach (var map in Find.Maps)
            {
                if (map == null)
                    continue;
                var things = new List<Thing>();
                foreach (var thing in map.listerThings.AllThings)
                {
                    if (thing?.def == null)
                        continue;
                    string defName = thing.def.defName;
                    if (!settings.IsEnabled(defName))
                    {
                        things.Add(thing);
                    }
                }
                foreach (var thing in things)
                {
                    // Things that are no longer spawned by the time the loop reaches them are
                    // skipped and not counted.
                    if (!thing.Spawned)
                        continue;
                    // Things that can't be destroyed are despawned instead; both cases count
                    // toward the purged total.
                    if (thing.def.destroyable)
                        thing.Destroy();
                    else
                        thing.DeSpawn();
                    purged++;
                }
            }

            if (purged > 0)
            {
                Messages.Message($"Removed {purged} disabled anomalies from the map(s).",
                    MessageTypeDefOf.TaskCompletion, false);
                Log.Message($"[TheZoneAnomalies] Purged {purged} disabled anomalies.");
            }
            else
            {
                Messages.Message("No disabled anomalies found to remove.",
                    MessageTypeDefOf.NeutralEvent, false);
            }
        }
    }
}

// Shared setup: the stand-in loads the game's defs and the mod's real Defs once, as the game does; each test starts a new game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using TheZoneAnomalies;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheZoneAnomalies.Tests
{
    /// <summary>
    /// The static constructor loads the data once per run, and the instance constructor clears
    /// every static record before each test, which is why parallel runs are turned off.
    /// </summary>
    public abstract class ZoneTest
    {
        /// <summary>
        /// This holds a snapshot of the gen step's anomaly list taken right after loading, so each
        /// test starts from the loaded list even if an earlier one edited it.
        /// </summary>
        private static readonly List<ThingDef> StepDefs;
        protected static readonly List<string> LoadLines;

        static ZoneTest()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
            LoadedModManager.LoadAll(Path.Combine(root, "stubs", "Data"), root, typeof(TheZoneAnomaliesMod).Assembly,
                Path.Combine(Path.GetTempPath(), "zone-tests-config"));
            StepDefs = Step.anomalyDefs.ToList();
            // The load output is copied here because each test's constructor clears Log.Lines.
            LoadLines = Log.Lines.ToList();
        }

        protected ZoneTest()
        {
            Current.Game = new Game();
            // Deleting saved config means a new mod instance starts from defaults unless the test
            // itself wrote settings.
            if (Directory.Exists(LoadedModManager.ConfigFolder)) Directory.Delete(LoadedModManager.ConfigFolder, true);
            Tally.Counts.Clear();
            Messages.Received.Clear();
            Log.Lines.Clear();
            Widgets.Rows.Clear();
            Widgets.Values.Clear();
            Widgets.Clicks.Clear();
            TheZoneAnomaliesMod.Settings = new ModSettings_TheZoneAnomalies();
            // A fresh copy is used so a test's edits never reach the StepDefs snapshot.
            Step.anomalyDefs = StepDefs.ToList();
        }

        protected static GenStep_AnomalyClusters Step => (GenStep_AnomalyClusters)DefDatabase<GenStepDef>.GetNamed("AnomalyClusters").genStep;
        /// <summary>
        /// Single throws unless exactly one mod handle was loaded.
        /// </summary>
        protected static Mod TheMod => LoadedModManager.ModHandles.Single();

        protected static Map MakeMap(string generator = "Underground", string layer = "Surface", int size = 60, int seed = 5,
                                     float water = 0f, float rock = 0f, float plants = 0f) =>
            MapGenerator.GenerateMap(new IntVec3(size, 0, size), seed, DefDatabase<MapGeneratorDef>.GetNamed(generator),
                DefDatabase<PlanetLayerDef>.GetNamed(layer), new IntVec3(size / 2, 0, size / 2), water, rock, plants);

        protected static Map SurfaceMap(int seed = 5) => MakeMap("Base_Player", size: 120, seed: seed, water: 0.05f, rock: 0.2f, plants: 0.3f);

        protected static Thing Spawn(string def, int x, int z, Map map) =>
            GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(def), new IntVec3(x, 0, z), map);

        protected static Pawn PlacePawn(string kind, Faction faction, int x, int z, Map map, bool drafted = false)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), faction);
            pawn.drafted = drafted;
            GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), map);
            return pawn;
        }

        protected static void Tick(int ticks) => Find.TickManager.DoTicks(ticks);

        /// <summary>
        /// Hazard buildings and patrolling anomalies both count, and everything else on the map is
        /// ignored.
        /// </summary>
        protected static List<Thing> Anomalies(Map map) =>
            map.listerThings.AllThings.Where(t => t is Building_AnomalyHazard || t is Thing_PatrollingAnomaly).ToList();
    }
}

/*
 * Checks the map generation step that places anomaly clusters, and the respawner that places them
 * again. A surface map gets clusters on dry cells cleared of rock and plants, and its tracker
 * records the spawn and the start spot. Underground and orbit maps get none, and neither does a
 * map where every type is disabled. Other tests set the limits on where cluster centres fall,
 * check per-type count overrides, and check that respawning replaces the old anomalies with
 * enabled types only while the step's shared fields keep their defaults.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace TheZoneAnomalies.Tests
{
    public class MapGenerationTests : ZoneTest
    {
        [Fact]
        public void SurfaceMapGenerationPlacesClustersAndWritesTracker()
        {
            Map map = SurfaceMap();

            var tracker = map.GetComponent<MapComponent_AnomalyTracker>();
            Assert.True(tracker.anomaliesSpawned);
            // (60,60) is the centre of the 120-cell surface map.
            Assert.Equal(new IntVec3(60, 0, 60), tracker.playerStartSpot);
            var anomalies = Anomalies(map);
            Assert.NotEmpty(anomalies);
            foreach (Thing anomaly in anomalies)
            {
                Assert.False(anomaly.Position.GetTerrain(map).IsWater);
                // Granite and grass were destroyed, so generation clears rock and plants from the
                // chosen cells rather than avoiding them.
                Assert.DoesNotContain(anomaly.Position.GetThingList(map), t => t.def.mineable || t.def.category == ThingCategory.Plant);
            }
            Assert.True(Tally.Of("destroyed", "Granite") > 0 && Tally.Of("destroyed", "Plant_Grass") > 0);
        }

        [Fact]
        public void GenerationWithoutLoadedSettingsUsesTheStepsClusterCount()
        {
            // With no settings loaded the step falls back to its own cluster count and still
            // places anomalies.
            TheZoneAnomaliesMod.Settings = null;

            Map map = SurfaceMap();

            Assert.True(map.GetComponent<MapComponent_AnomalyTracker>().anomaliesSpawned);
            Assert.NotEmpty(Anomalies(map));
        }

        [Theory]
        [InlineData("Underground", "Surface")]
        [InlineData("Base_Player", "Orbit")]
        public void UndergroundAndSpaceMapsAreSkipped(string generator, string layer)
        {
            // Either an underground generator or an orbit layer is enough for the map to be
            // skipped.
            Map map = MakeMap(generator, layer, size: 120);

            Assert.Empty(Anomalies(map));
            Assert.False(map.GetComponent<MapComponent_AnomalyTracker>().anomaliesSpawned);
        }

        [Fact]
        public void AllTypesDisabledSkipsGenerationAndLeavesTrackerUnset()
        {
            // Loops over a copy of the names while each type is disabled.
            foreach (string defName in TheZoneAnomaliesMod.Settings.AllDefNames.ToList())
                TheZoneAnomaliesMod.Settings.SetEnabled(defName, false);

            Map map = SurfaceMap();

            Assert.Empty(Anomalies(map));
            Assert.False(map.GetComponent<MapComponent_AnomalyTracker>().anomaliesSpawned);
            Assert.Contains(Log.Lines, l => l.Contains("All anomaly types disabled"));
        }

        [Fact]
        public void ClusterCentresKeepFromEdgeStartSpotAndEachOther()
        {
            TheZoneAnomaliesMod.Settings.minClusterCount = 4;
            TheZoneAnomaliesMod.Settings.maxClusterCount = 4;
            foreach (int seed in new[] { 1, 2, 3 })
            {
                // Each seed gets a new game, so every seeded map is generated from a clean state.
                Current.Game = new Game();
                Map map = SurfaceMap(seed);
                var cells = Anomalies(map).Select(t => t.Position).ToList();
                // Each anomaly lies within the 7x7 square of its centre: centres are at least 5 from
                // the edge and 18 from the start spot (0.15 of 120), and 30 from each other.
                foreach (IntVec3 c in cells)
                {
                    // A centre at least 5 from the edge, less 3 for the square, gives 2 to 117 on
                    // cells 0 to 119.
                    Assert.InRange(c.x, 2, 117);
                    Assert.InRange(c.z, 2, 117);
                    // 18 less the square's half-diagonal, 3 × 1.4143 ≈ 4.24, leaves about 13.76.
                    Assert.True((c - new IntVec3(60, 0, 60)).LengthHorizontal >= 18f - 3f * 1.4143f);
                    foreach (IntVec3 other in cells)
                    {
                        float d = (c - other).LengthHorizontal;
                        // Two anomalies are either in one cluster, no more than the 7x7 diagonal
                        // of about 8.49 apart, or in two clusters at least 30 − 8.49 ≈ 21.51
                        // apart.
                        Assert.True(d <= 6f * 1.4143f || d >= 30f - 6f * 1.4143f, $"{c} and {other} are {d} apart");
                    }
                }
            }
        }

        [Fact]
        public void CountOverridesReplaceTheItemsPerCluster()
        {
            foreach (string defName in TheZoneAnomaliesMod.Settings.AllDefNames.ToList())
                TheZoneAnomaliesMod.Settings.SetEnabled(defName, defName == "Zone_Vortex" || defName == "Zone_Burner");
            TheZoneAnomaliesMod.Settings.minClusterCount = 6;
            TheZoneAnomaliesMod.Settings.maxClusterCount = 6;

            Map map = SurfaceMap();

            var vortexes = Anomalies(map).Where(t => t.def.defName == "Zone_Vortex").ToList();
            var burners = Anomalies(map).Where(t => t.def.defName == "Zone_Burner").ToList();
            Assert.NotEmpty(vortexes);
            Assert.NotEmpty(burners);
            // Vortex clusters hold 1-2 (override), burner clusters 8-12 (the default).
            foreach (Thing vortex in vortexes)
                Assert.InRange(vortexes.Count(v => (v.Position - vortex.Position).LengthHorizontal < 10f), 1, 2);
            foreach (Thing burner in burners)
                Assert.InRange(burners.Count(b => (b.Position - burner.Position).LengthHorizontal < 10f), 8, 12);
        }

        [Fact]
        public void RespawnDestroysAndRegeneratesEnabledTypesAroundTheSavedStart()
        {
            Map map = SurfaceMap();
            var before = Anomalies(map);
            // Phantoms are disabled only after the first generation, so the earlier anomalies may
            // include some.
            TheZoneAnomaliesMod.Settings.enablePhantom = false;

            AnomalyRespawner.RespawnAnomalies(map);

            Assert.All(before, t => Assert.True(t.Destroyed));
            var after = Anomalies(map);
            Assert.NotEmpty(after);
            Assert.DoesNotContain(after, t => t.def.defName == "Zone_Phantom");
            // After the respawn no start override is left on the step, and its def list still
            // names the phantom, so the setting filters the spawn without pruning the step's list.
            Assert.Null(Step.playerStartOverride);
            Assert.Contains(Step.anomalyDefs, d => d.defName == "Zone_Phantom");
            Assert.Contains("[TheZoneAnomalies] Anomaly clusters respawned during emission.", Log.Lines);
        }

        [Fact]
        public void RespawnWithoutTrackerOrEarlierSpawnDoesNothing()
        {
            Map map = MakeMap();
            // Placed directly on a test map, whose tracker exists but has never recorded a spawn.
            Thing gas = Spawn("Zone_Gas", 10, 10, map);

            AnomalyRespawner.RespawnAnomalies(map);
            map.components.Clear();
            // With the components cleared the map has no tracker, and the respawn still leaves the
            // gas as the only anomaly.
            AnomalyRespawner.RespawnAnomalies(map);

            Assert.Equal(new[] { gas }, Anomalies(map));
        }
    }
}

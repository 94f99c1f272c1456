/*
 * Places clusters of anomaly things while a new map is generated. Generate skips underground and
 * space maps. It merges the configured defs and drops the types disabled in mod settings. It then
 * draws a cluster count from the settings range and picks one def per cluster at random, so types
 * can repeat. For each cluster, TryFindClusterCenter samples random cells away from the map edge,
 * the player start and earlier centers. ScatterCluster then clears rock, ore and plants in a
 * square around that center and spawns the def at random standable cells inside it. The player
 * start and a spawned flag are written to the map's tracker component before any cluster is
 * placed.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    public class GenStep_AnomalyClusters : GenStep
    {
        public List<ThingDef> anomalyDefs = new List<ThingDef>();
        public IntRange clusterCount = new IntRange(3, 5);
        /// <summary>
        /// Half-width of the square cluster area: a radius of 3 gives a 7×7 square of 49 cells.
        /// </summary>
        public int clusterRadius = 3;
        /// <summary>
        /// Default range of anomalies per cluster, used when no entry in countOverrides matches the
        /// cluster's def.
        /// </summary>
        public IntRange itemsPerCluster = new IntRange(8, 12);
        /// <summary>
        /// Matched by def name in ScatterCluster; the first matching entry wins.
        /// </summary>
        public List<AnomalyCountOverride> countOverrides = new List<AnomalyCountOverride>();
        /// <summary>
        /// Minimum distance in cells between cluster centers; it is compared squared, so 30 becomes
        /// 900.
        /// </summary>
        public float minClusterSpacing = 30f;
        /// <summary>
        /// Fraction of the map's smaller side: on a 250×250 map, 0.15 keeps centers at least 37.5
        /// cells from the player start.
        /// </summary>
        public float minDistToPlayerStartPct = 0.15f;
        public int edgeMargin = 5;
        /// <summary>
        /// Candidate cells tried for each cluster center before that cluster is skipped.
        /// </summary>
        public int maxPlacementAttempts = 100;
        /// <summary>
        /// Optional single def placed first in the resolved list; a duplicate of it in anomalyDefs
        /// is dropped.
        /// </summary>
        public ThingDef anomalyDef;
        /// <summary>
        /// When set to a valid cell, used instead of MapGenerator.PlayerStartSpot for the distance
        /// rule.
        /// </summary>
        public IntVec3? playerStartOverride;

        /// <summary>
        /// Fixed seed part that RimWorld mixes into this step's random seed; changing it changes
        /// the layout produced for the same map seed.
        /// </summary>
        public override int SeedPart => 94758321;

        public override void Generate(Map map, GenStepParams parms)
        {
            // A map with no generator def counts as a surface map.
            bool isUnderground = map.generatorDef?.isUnderground ?? false;
            if (isUnderground)
            {
                Log.Message("[TheZoneAnomalies] Skipping anomaly generation on underground map.");
                return;
            }
            // Tile.Valid is checked first so LayerDef is read only for a real tile.
            bool isSpaceMap = map.Tile.Valid && map.Tile.LayerDef.isSpace;
            if (isSpaceMap)
            {
                Log.Message("[TheZoneAnomalies] Skipping anomaly generation on space map.");
                return;
            }
            List<ThingDef> defs = ResolveDefs();
            defs = FilterEnabled(defs);
            // Returning here, before the tracker is touched, leaves anomaliesSpawned unset on this
            // map.
            if (defs.Count == 0)
            {
                Log.Message("[TheZoneAnomalies] All anomaly types disabled in mod options. Skipping generation.");
                return;
            }
            int mapMinDim = Mathf.Min(map.Size.x, map.Size.z);
            float minDistToPlayerStart = minDistToPlayerStartPct * mapMinDim;
            List<IntVec3> placedCenters = new List<IntVec3>();
            // The count comes from mod settings, clamped to 1–20 and ordered, so a min of 5 and
            // max of 2 yields 2–5; with no settings loaded the step's own clusterCount is used.
            IntRange clampedCount = TheZoneAnomaliesMod.Settings?.EffectiveClusterCount ?? clusterCount;
            int totalClusters = clampedCount.RandomInRange;
            IntVec3 playerStartSpot = GetPlayerStartSpot();
            // The tracker is created and added to the map's components if the map doesn't already
            // have one.
            MapComponent_AnomalyTracker tracker = map.GetComponent<MapComponent_AnomalyTracker>();
            if (tracker == null)
            {
                tracker = new MapComponent_AnomalyTracker(map);
                map.components.Add(tracker);
            }
            // Both values are written before placement, so anomaliesSpawned is true even if no
            // center is found.
            tracker.playerStartSpot = playerStartSpot;
            tracker.anomaliesSpawned = true;
            List<ThingDef> toSpawn = new List<ThingDef>();
            for (int i = 0; i < totalClusters; i++)
            {
                // Defs are drawn with replacement, so with one enabled type every cluster uses it.
                toSpawn.Add(defs.RandomElement());
            }
            for (int clusterIndex = 0; clusterIndex < toSpawn.Count; clusterIndex++)
            {
                // A failed search skips only this cluster; the loop still tries the remaining
                // ones.
                if (!TryFindClusterCenter(map, placedCenters, minDistToPlayerStart, out IntVec3 clusterCenter))
                {
                    Log.Warning($"[TheZoneAnomalies] Could not find cluster center {clusterIndex + 1}/{toSpawn.Count}. Giving up.");
                    continue;
                }
                // The center is recorded before scattering so later candidates keep their spacing
                // from it.
                placedCenters.Add(clusterCenter);
                ScatterCluster(clusterCenter, map, toSpawn[clusterIndex]);
            }
            if (Prefs.DevMode)
            {
                Log.Message($"[TheZoneAnomalies] Placed {placedCenters.Count} anomaly clusters.");
            }
        }

        /// <summary>
        /// Returns anomalyDef followed by anomalyDefs, with nulls and duplicates dropped; the
        /// result is empty when neither is set.
        /// </summary>
        private List<ThingDef> ResolveDefs()
        {
            List<ThingDef> result = new List<ThingDef>();
            if (anomalyDef != null)
                result.Add(anomalyDef);
            foreach (ThingDef d in anomalyDefs)
            {
                if (d != null && !result.Contains(d))
                    result.Add(d);
            }
            return result;
        }

        /// <summary>
        /// With no settings loaded, every def is kept; defs missing from the settings tables also
        /// pass, because IsEnabled treats unknown names as enabled.
        /// </summary>
        private static List<ThingDef> FilterEnabled(List<ThingDef> defs)
        {
            var settings = TheZoneAnomaliesMod.Settings;
            if (settings == null)
                return defs;
            return defs.Where(d => settings.IsEnabled(d.defName)).ToList();
        }

        /// <summary>
        /// Each attempt takes a random cell at least edgeMargin from the map edge. The cell must be
        /// standable and not water, at least minDistToPlayerStart from the start spot, and at least
        /// minClusterSpacing from every earlier center. After maxPlacementAttempts misses, center
        /// is IntVec3.Invalid and false is returned.
        /// </summary>
        private bool TryFindClusterCenter(Map map, List<IntVec3> existing, float minDistToPlayerStart, out IntVec3 center)
        {
            for (int attempt = 0; attempt < maxPlacementAttempts; attempt++)
            {
                IntVec3 candidate = CellFinder.RandomNotEdgeCell(edgeMargin, map);
                if (!IsValidCell(candidate, map))
                    continue;
                // LengthHorizontal is the straight-line distance over x and z, ignoring y.
                if ((candidate - GetPlayerStartSpot()).LengthHorizontal < minDistToPlayerStart)
                    continue;
                bool tooClose = false;
                foreach (IntVec3 ec in existing)
                {
                    if ((candidate - ec).LengthHorizontalSquared < minClusterSpacing * minClusterSpacing)
                    {
                        tooClose = true;
                        break;
                    }
                }
                if (tooClose)
                    continue;
                center = candidate;
                return true;
            }
            center = IntVec3.Invalid;
            return false;
        }

        /// <summary>
        /// The item range comes from a matching override or from itemsPerCluster. Draws are capped
        /// at 30 per wanted item: a target of 10 allows 300 random cells. The same cell can be
        /// drawn more than once.
        /// </summary>
        private void ScatterCluster(IntVec3 center, Map map, ThingDef def)
        {
            IntRange clusterRange = itemsPerCluster;
            foreach (AnomalyCountOverride ov in countOverrides)
            {
                if (ov.defName == def.defName)
                {
                    clusterRange = ov.count;
                    break;
                }
            }
            int targetCount = clusterRange.RandomInRange;
            int placed = 0;
            int attempts = 0;
            int maxAttempts = targetCount * 30;
            // Clear mineable edifices (rock, ore) and plants in the cluster area before spawning.
            foreach (IntVec3 c in CellRect.CenteredOn(center, clusterRadius).Cells)
            {
                if (!c.InBounds(map))
                    continue;
                Thing edifice = c.GetEdifice(map);
                if (edifice != null && edifice.def.mineable)
                {
                    edifice.Destroy(DestroyMode.Vanish);
                }
                List<Thing> things = c.GetThingList(map);
                // Remove plants (trees, grass)
                for (int i = things.Count - 1; i >= 0; i--)
                {
                    if (things[i].def.category == ThingCategory.Plant)
                    {
                        things[i].Destroy(DestroyMode.Vanish);
                    }
                }
            }
            while (placed < targetCount && attempts < maxAttempts)
            {
                attempts++;
                // Rand.Range with ints excludes the upper bound, so the +1 makes offsets run from
                // -clusterRadius to +clusterRadius inclusive, matching the cleared square.
                IntVec3 offset = new IntVec3(
                    Rand.Range(-clusterRadius, clusterRadius + 1),
                    0,
                    Rand.Range(-clusterRadius, clusterRadius + 1));
                IntVec3 cell = center + offset;
                if (!cell.InBounds(map))
                    continue;
                if (!IsValidCell(cell, map))
                    continue;
                Thing edifice = cell.GetEdifice(map);
                // Any remaining building that isn't mineable blocks the cell, and the draw is
                // spent.
                if (edifice != null && !edifice.def.mineable)
                    continue;
                Thing anomaly = ThingMaker.MakeThing(def);
                GenSpawn.Spawn(anomaly, cell, map, WipeMode.Vanish);
                placed++;
            }
            // Only a cluster that placed nothing is reported; a partly filled cluster is silent.
            if (placed == 0)
            {
                Log.Warning($"[TheZoneAnomalies] ScatterCluster at {center} placed 0/{targetCount} {def.defName}.");
            }
        }

        private IntVec3 GetPlayerStartSpot()
        {
            if (playerStartOverride.HasValue && playerStartOverride.Value.IsValid)
                return playerStartOverride.Value;
            return MapGenerator.PlayerStartSpot;
        }

        /// <summary>
        /// A cell qualifies only if it is inside the map, standable, and not on water terrain.
        /// </summary>
        private static bool IsValidCell(IntVec3 c, Map map)
        {
            if (!c.InBounds(map))
                return false;
            if (!c.Standable(map))
                return false;
            TerrainDef terrain = c.GetTerrain(map);
            if (terrain.IsWater)
                return false;
            return true;
        }
    }
}

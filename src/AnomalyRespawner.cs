/*
 * Clears a map's anomalies and generates a fresh set. RespawnAnomalies does nothing unless the
 * map's tracker reports an earlier spawn. When it proceeds, DestroyAllAnomalies removes every
 * hazard building and patroller. The shared AnomalyClusters gen step is then loaded with the
 * tracker's saved start spot, the current cluster count and the settings-filtered def list before
 * Generate runs. The start-spot override is cleared and the full def list put back in a finally
 * block, so both last only for this one Generate call.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace TheZoneAnomalies
{
    public static class AnomalyRespawner
    {
        // Despawns every live anomaly hazard or patroller, then re-runs the
        // anomaly cluster gen step to place fresh ones.
        public static void RespawnAnomalies(Map map)
        {
            if (map == null) return;

            MapComponent_AnomalyTracker tracker = map.GetComponent<MapComponent_AnomalyTracker>();
            // Respawn needs the tracker's anomaliesSpawned flag; without it nothing is destroyed
            // or generated.
            if (tracker == null || !tracker.anomaliesSpawned) return;

            DestroyAllAnomalies(map);

            // Find the GenStepDef by name and get its shared GenStep instance.
            GenStepDef def = DefDatabase<GenStepDef>.GetNamed("AnomalyClusters", false);
            // GetNamed with false returns null rather than raising an error when the def is
            // missing. The ?. and the cast then yield null, as they do for a def whose genStep is
            // some other GenStep type.
            GenStep_AnomalyClusters clustersStep = def?.genStep as GenStep_AnomalyClusters;
            if (clustersStep == null)
            {
                Log.Warning("[TheZoneAnomalies] Could not find AnomalyClusters gen step for respawn.");
                return;
            }

            // Seed from the saved player start spot so the safe zone stays put
            // across respawns. The field is transient — cleared in the finally
            // block so the shared gen step is left clean.
            if (tracker.playerStartSpot.IsValid)
                clustersStep.playerStartOverride = tracker.playerStartSpot;

            // Re-apply live settings so respawn reflects the current cluster
            // count and enabled anomaly types.
            ModSettings_TheZoneAnomalies settings = TheZoneAnomaliesMod.Settings;
            List<ThingDef> allDefs = clustersStep.anomalyDefs;
            if (settings != null)
            {
                clustersStep.clusterCount = settings.EffectiveClusterCount;
                // Example: a pool of three defs with one disabled in settings leaves two for this
                // Generate; the full pool is restored afterwards, so a type enabled again returns.
                clustersStep.anomalyDefs = FilterEnabledDefs(clustersStep.anomalyDefs);
            }

            try
            {
                // default(GenStepParams) carries no extra parameters. An exception from Generate
                // is logged here instead of reaching the caller.
                clustersStep.Generate(map, default(GenStepParams));
            }
            catch (System.Exception ex)
            {
                Log.Error($"[TheZoneAnomalies] Anomaly respawn failed: {ex}");
            }
            finally
            {
                clustersStep.playerStartOverride = null;
                clustersStep.anomalyDefs = allDefs;
            }

            Log.Message("[TheZoneAnomalies] Anomaly clusters respawned during emission.");
        }

        // Drops disabled anomalies from the candidate pool. Without settings
        // the list is returned unchanged.
        private static List<ThingDef> FilterEnabledDefs(List<ThingDef> defs)
        {
            ModSettings_TheZoneAnomalies settings = TheZoneAnomaliesMod.Settings;
            if (settings == null) return defs;
            return defs.Where(d => settings.IsEnabled(d.defName)).ToList();
        }

        // Destroys every spawned anomaly building and patroller on the map.
        // Iterates a snapshot because Destroy/DeSpawn mutates the underlying
        // lists during the loop.
        private static void DestroyAllAnomalies(Map map)
        {
            List<Thing> targets = new List<Thing>();
            foreach (Thing thing in map.listerThings.AllThings)
            {
                // Things with no def or no thingClass are skipped before the type tests.
                if (thing?.def?.thingClass == null) continue;
                // IsAssignableFrom also matches subclasses, so Building_VortexAnomalyHazard
                // instances are collected too.
                if (typeof(Building_AnomalyHazard).IsAssignableFrom(thing.def.thingClass) ||
                    typeof(Thing_PatrollingAnomaly).IsAssignableFrom(thing.def.thingClass))
                {
                    targets.Add(thing);
                }
            }
            foreach (Thing thing in targets)
            {
                // A snapshot entry may already be despawned by the time it is reached. It is
                // skipped so it is not removed twice.
                if (!thing.Spawned) continue;
                // Some things may not be destroyable — fall back
                // to DeSpawn so the cleanup is still total.
                if (thing.def.destroyable) thing.Destroy(DestroyMode.Vanish);
                else                       thing.DeSpawn();
            }
        }
    }
}

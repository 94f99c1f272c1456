/*
 * Per-map record, saved with the map, of the player start spot used to keep anomalies away from it
 * and whether anomaly generation ran on this map.
 */
using Verse;

namespace TheZoneAnomalies
{
    public class MapComponent_AnomalyTracker : MapComponent
    {
        public IntVec3 playerStartSpot;
        public bool anomaliesSpawned;

        public MapComponent_AnomalyTracker(Map map) : base(map)
        {
            playerStartSpot = IntVec3.Invalid;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref playerStartSpot, "playerStartSpot", IntVec3.Invalid);
            Scribe_Values.Look(ref anomaliesSpawned, "anomaliesSpawned", false);
        }
    }
}

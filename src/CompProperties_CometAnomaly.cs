/*
 * Declares the tunables for a comet anomaly, adding pawn ignition, periodic burn damage, trail
 * flecks and item ignition to the patrolling-anomaly properties. The constructor binds them to
 * CompCometAnomaly.
 */
using RimWorld;
using Verse;

namespace TheZoneAnomalies
{
    public class CompProperties_CometAnomaly : CompProperties_PatrollingAnomaly
    {
        // Chance for a pawn to start burning, and the size of that fire.
        public float igniteChance = 0.35f;
        public float igniteFireSize = 0.25f;

        // Periodic burn damage and its interval.
        public IntRange igniteDamageRange = new IntRange(3, 6);
        /// <summary>
        /// 20 ticks is a third of a second at 60 ticks per second.
        /// </summary>
        public int igniteDamageIntervalTicks = 20;

        // Periodic flame puffs in the trail so the cell visibly looks
        // on-fire for its remaining lifetime.
        public string trailFleckName = "FireSpew_Short";
        public int trailFleckCount = 2;

        // Items crossed along the trail catch fire — food, leather, wood, etc. —
        // independently of pawn ignite chance.
        public int itemIgniteIntervalTicks = 40;
        public float itemIgniteChance = 0.5f;
        public float itemIgniteFireSize = 0.2f;

        public CompProperties_CometAnomaly()
        {
            compClass = typeof(CompCometAnomaly);
        }
    }
}

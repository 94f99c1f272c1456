/*
 * Holds the def-level settings read by patrolling anomalies: damage type, interval and amount,
 * movement speed, trail dot settings, looping sounds and the cluster radius for the idle sound.
 */
using RimWorld;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    // WHAT:     Shared movement and lifecycle properties for patrolling anomalies.
    //           Consolidates moveSpeed, trail visuals, damage, and sustainer config.
    // WHY:      Extracted to eliminate duplication and make it easy to create new 
    //           patrolling anomaly types by subclassing CompPatrollingAnomaly.
    public class CompProperties_PatrollingAnomaly : CompProperties
    {
        // Damage parameters (optional; only used if the comp applies damage).
        // A null damageDef falls back to AcidBurn.
        public DamageDef damageDef;
        /// <summary>
        /// Ticks between damage checks. The gas cloud also uses it for its adjacent buildup pass.
        /// </summary>
        public int damageIntervalTicks = 30;
        /// <summary>
        /// Damage per hit is rolled from this range, 1 to 3 by default.
        /// </summary>
        public IntRange damageRange = new IntRange(1, 3);

        // Movement and trail dots.
        public float moveSpeed = 3f;
        public int trailFleckIntervalTicks = 5;
        public string trailFleckDefName = "";
        public float trailFleckScale = 1f;

        // Looping sounds.
        public SoundDef activeSustainerSound;
        public SoundDef idleSustainerSound;

        // Clustering: only the lowest-thingIDNumber anomaly in this radius plays sound.
        public int idleClusterRadius = 15;

        /// <summary>
        /// Sets compClass so that a def using these props without naming a comp class gets
        /// CompPatrollingAnomaly.
        /// </summary>
        public CompProperties_PatrollingAnomaly()
        {
            compClass = typeof(CompPatrollingAnomaly);
        }
    }
}

/*
 * Holds tunable settings for the vortex anomaly comp, filled from a ThingDef's XML, and binds
 * compClass to CompVortexAnomaly in the constructor. Hediffs and sounds stay null unless a def
 * sets them; the numeric fields give defaults in cells and ticks.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    public class CompProperties_VortexAnomaly : CompProperties
    {
        
        public HediffDef lockHediff;
        public HediffDef slowHediff;
        public SoundDef activeSustainerSound;
        public SoundDef idleSustainerSound;
        public SoundDef activateSound;
        public SoundDef pullSound;
        public SoundDef explodeSound;
        public SoundDef explodeSoundA;
        public SoundDef explodeSoundB;

        public int effectRadius = 4;
        public int damageIntervalTicks = 30;
        /// <summary>
        /// IntRange(1, 2) spans 1 to 2 inclusive.
        /// </summary>
        public IntRange damageRange = new IntRange(1, 2);
        public int specialDeathCooldownTicks = 180;
        public int lockThresholdTicks = 120;
        public float slowSeverity = 0.5f;

        // Fleck emission rates
        public int dormantFleckIntervalTicks = 60;
        /// <summary>
        /// At 60 ticks per second, 60 ticks is one second and 15 ticks a quarter second.
        /// </summary>
        public int activeFleckIntervalTicks = 15;

        // Idle cluster
        public int idleClusterRadius = 8;

        public CompProperties_VortexAnomaly()
        {
            compClass = typeof(CompVortexAnomaly);
        }
    }
}

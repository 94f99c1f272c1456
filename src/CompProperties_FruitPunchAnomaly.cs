/*
 * Declares the settings for a toxic hazard component: a damage def with its amount range and
 * interval, a hediff with a severity, three fleck types with minimum and maximum intervals, idle
 * and burn sounds, and an idle cluster radius. It holds no behaviour of its own.
 */
using Verse;
using Verse.Sound;
using RimWorld;
using UnityEngine;

namespace TheZoneAnomalies
{
    public class CompProperties_FruitPunchAnomaly : CompProperties
    {
        public DamageDef damageDef;
        public HediffDef adjacentToxicHediff;

        public FleckDef acidCloudFleck;
        public FleckDef denseMistFleck;
        public FleckDef greenPulseFleck;

        public SoundDef idleSustainerSound;

        public SoundDef burnSoundA;
        public SoundDef burnSoundB;

        public IntRange damageRange = new IntRange(2, 4);
        public int damageIntervalTicks = 40;
        public float adjacentToxicSeverity = 0.02f;

        /// <summary>
        /// Each fleck kind takes a min and max interval pair, and every default max is twice its
        /// min.
        /// </summary>
        public int acidCloudIntervalMin = 80;
        public int acidCloudIntervalMax = 160;

        public int denseMistIntervalMin = 40;
        public int denseMistIntervalMax = 80;

        public int greenPulseIntervalMin = 60;
        public int greenPulseIntervalMax = 120;

        public int idleClusterRadius = 5;

        public CompProperties_FruitPunchAnomaly()
        {
            compClass = typeof(CompFruitPunchAnomaly);
        }
    }
}

/*
 * Runs a stationary electric hazard as a small cycle of states. While dormant it scans on an
 * interval for any pawn near its cell. When it finds one, it damages pawns around it, shows sparks
 * at once, queues a short series of effecters, starts a cooldown and silences its idle hum. The
 * cooldown and the queued effecters both keep it out of the dormant state, and scans and ambient
 * sparks are skipped during cooldown. The idle sound is shared out so that, among nearby dormant
 * hazards of the same def, only one plays it.
 */
using System.Collections.Generic;
using Verse;
using Verse.Sound;
using RimWorld;
using UnityEngine;

namespace TheZoneAnomalies
{
    /// <summary>
    /// Tunable values. Ranges are IntRange, whose RandomInRange includes both ends. Each radius
    /// describes a square of side 2r+1 cells.
    /// </summary>
    public class CompProperties_ElectroAnomaly : CompProperties
    {
        public EffecterDef burstEffecter;
        public SoundDef burstSound;
        public SoundDef idleSustainerSound;
        public IntRange burstEffecterCount = new IntRange(3, 5);
        public int burstEffecterIntervalTicks = 3;
        public IntRange empDamageRange = new IntRange(30, 50);
        public IntRange burnHitCount = new IntRange(4, 6);
        public IntRange burnDamageRange = new IntRange(3, 5);
        public int burstRadius = 1;
        public int cooldownTicks = 300;
        /// <summary>
        /// 0 means only the hazard's own cell can trigger it. The default burst radius of 1 covers
        /// a 3x3 block.
        /// </summary>
        public int triggerRadius = 0;
        public int scanIntervalTicks = 15;
        public int dormantFleckIntervalTicks = 90;
        public float dormantFleckChance = 0.6f;
        public int idleClusterRadius = 5;

        public CompProperties_ElectroAnomaly()
        {
            compClass = typeof(CompElectroAnomaly);
        }
    }

    public class CompElectroAnomaly : ThingComp
    {
        /// <summary>
        /// An effecter that is ticked and cleaned up here by hand, each kept for a fixed 60 ticks.
        /// </summary>
        private class RunningEffecter
        {
            public Effecter effecter;
            public int ticksLeft;
        }

        private int cooldownTicksLeft;
        /// <summary>
        /// Not saved with the game; only the counters below are.
        /// </summary>
        private readonly List<RunningEffecter> runningBursts = new List<RunningEffecter>();
        private int burstEffectersRemaining;
        private int ticksUntilNextBurstEffecter;
        private Sustainer idleSustainer;

        public CompProperties_ElectroAnomaly Props => (CompProperties_ElectroAnomaly)props;
        /// <summary>
        /// Dormant means no cooldown and no queued effecters. This gates scanning, ambient flecks
        /// and the idle sound, and peers read it when sharing that sound.
        /// </summary>
        public bool IsDormant => cooldownTicksLeft <= 0 && burstEffectersRemaining <= 0;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            UpdateSustainers();
        }

        /// <summary>
        /// Both removal paths clean up. Repeating the cleanup does no harm because the list is
        /// cleared and the sustainer reference is nulled.
        /// </summary>
        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            CleanupAllBursts();
            EndSustainer(ref idleSustainer);
            base.PostDeSpawn(map, mode);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            CleanupAllBursts();
            EndSustainer(ref idleSustainer);
            base.PostDestroy(mode, previousMap);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref cooldownTicksLeft, "cooldownTicksLeft", 0);
            Scribe_Values.Look(ref burstEffectersRemaining, "burstEffectersRemaining", 0);
            Scribe_Values.Look(ref ticksUntilNextBurstEffecter, "ticksUntilNextBurstEffecter", 0);
        }

        /// <summary>
        /// Order matters. Running effecters and the queued series advance first, so they keep going
        /// through cooldown; then the early return skips scanning while recharging. When cooldown
        /// reaches exactly 0, the sound is re-evaluated on that tick.
        /// </summary>
        public override void CompTick()
        {
            if (parent == null || !parent.Spawned)
                return;

            TickRunningBursts();

            if (burstEffectersRemaining > 0)
            {
                ticksUntilNextBurstEffecter--;
                // A trigger sets this to 0, so the first queued effecter appears on the following
                // tick and the rest follow every burstEffecterIntervalTicks. With the defaults
                // that is 3 to 5 effecters, 3 ticks apart.
                if (ticksUntilNextBurstEffecter <= 0)
                {
                    SpawnBurstEffecter();
                    burstEffectersRemaining--;
                    ticksUntilNextBurstEffecter = Props.burstEffecterIntervalTicks;
                }
            }

            if (cooldownTicksLeft > 0)
            {
                cooldownTicksLeft--;
                if (cooldownTicksLeft == 0)
                    UpdateSustainers();
                return;
            }

            if (parent.IsHashIntervalTick(Props.scanIntervalTicks))
            {
                if (AnyPawnInTriggerRadius())
                    TriggerBurst();
            }

            if (parent.IsHashIntervalTick(Props.dormantFleckIntervalTicks))
            {
                TrySpawnDormantFleck();
            }

            UpdateSustainers();
        }

        /// <summary>
        /// Any Pawn in the square counts, with no check for Dead, and cells outside the map are
        /// skipped. With radius 2, a 5x5 block is checked.
        /// </summary>
        private bool AnyPawnInTriggerRadius()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            int radius = Props.triggerRadius;
            for (int x = -radius; x <= radius; x++)
            {
                for (int z = -radius; z <= radius; z++)
                {
                    IntVec3 cell = new IntVec3(center.x + x, 0, center.z + z);
                    if (!cell.InBounds(map))
                        continue;
                    List<Thing> things = cell.GetThingList(map);
                    for (int i = 0; i < things.Count; i++)
                    {
                        if (things[i] is Pawn)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Damage lands before the flecks and sound. The cooldown starts here, so a pawn still
        /// standing on the hazard is not hit again until the hazard is dormant once more.
        /// </summary>
        private void TriggerBurst()
        {
            (parent as Building_AnomalyHazard)?.TriggerWildAnimalPanic();

            ApplyBurstDamage();
            SpawnImmediateBurstFlecks();

            burstEffectersRemaining = Props.burstEffecterCount.RandomInRange;
            ticksUntilNextBurstEffecter = 0;

            if (Props.burstSound != null)
                Props.burstSound.PlayOneShot(new TargetInfo(parent.Position, parent.Map));

            cooldownTicksLeft = Props.cooldownTicks;
            EndSustainer(ref idleSustainer);
        }

        /// <summary>
        /// Fleck defs are looked up by name on every loop pass, and any that are missing are
        /// skipped. Six sparks drift out at random angles, then come three EMP blasts and one heat
        /// shimmer.
        /// </summary>
        private void SpawnImmediateBurstFlecks()
        {
            Map map = parent.Map;
            Vector3 pos = parent.Position.ToVector3Shifted();

            for (int i = 0; i < 6; i++)
            {
                Vector3 offset = new Vector3(Rand.Range(-0.8f, 0.8f), 0f, Rand.Range(-0.8f, 0.8f));
                FleckDef spark = DefDatabase<FleckDef>.GetNamedSilentFail("ElectricalSpark");
                if (spark != null)
                {
                    FleckCreationData data = FleckMaker.GetDataStatic(pos + offset, map, spark, Rand.Range(1.2f, 2.0f));
                    data.rotationRate = Rand.Range(-60f, 60f);
                    data.velocityAngle = Rand.Range(0, 360);
                    data.velocitySpeed = Rand.Range(0.5f, 1.5f);
                    map.flecks.CreateFleck(data);
                }
            }

            for (int i = 0; i < 3; i++)
            {
                Vector3 offset = new Vector3(Rand.Range(-0.5f, 0.5f), 0f, Rand.Range(-0.5f, 0.5f));
                FleckDef emp = DefDatabase<FleckDef>.GetNamedSilentFail("BlastEMP");
                if (emp != null)
                {
                    FleckMaker.Static(pos + offset, map, emp, Rand.Range(0.5f, 0.9f));
                }
            }

            FleckDef heatWave = DefDatabase<FleckDef>.GetNamedSilentFail("Fleck_HeatWaveDistortion");
            if (heatWave != null)
            {
                FleckMaker.Static(pos, map, heatWave, Rand.Range(0.8f, 1.2f));
            }
        }

        /// <summary>
        /// Hits every living pawn in the burst square once per trigger.
        /// </summary>
        private void ApplyBurstDamage()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            int radius = Props.burstRadius;
            for (int x = -radius; x <= radius; x++)
            {
                for (int z = -radius; z <= radius; z++)
                {
                    IntVec3 cell = new IntVec3(center.x + x, 0, center.z + z);
                    if (!cell.InBounds(map))
                        continue;
                    // Copied because a pawn the burst kills leaves the cell's live list.
                    List<Thing> things = new List<Thing>(cell.GetThingList(map));
                    for (int i = 0; i < things.Count; i++)
                    {
                        Pawn pawn = things[i] as Pawn;
                        if (pawn != null && !pawn.Dead)
                            ApplyDamageToPawn(pawn);
                    }
                }
            }
        }

        /// <summary>
        /// Mechanoids take one EMP hit. Every other pawn takes several small Burn hits, each rolled
        /// separately: for example 5 hits rolling 3, 4, 4, 5 and 3 deal 19 burn damage as separate
        /// hits.
        /// </summary>
        private void ApplyDamageToPawn(Pawn pawn)
        {
            if (pawn.RaceProps.IsMechanoid)
            {
                int amount = Props.empDamageRange.RandomInRange;
                pawn.TakeDamage(new DamageInfo(DamageDefOf.EMP, amount, 0f, -1f, parent));
            }
            else
            {
                int hits = Props.burnHitCount.RandomInRange;
                for (int h = 0; h < hits; h++)
                {
                    int amount = Props.burnDamageRange.RandomInRange;
                    pawn.TakeDamage(new DamageInfo(DamageDefOf.Burn, amount, 0f, -1f, parent));
                }
            }
        }

        /// <summary>
        /// Each effecter is triggered once and then ticked from TickRunningBursts until its 60
        /// ticks run out.
        /// </summary>
        private void SpawnBurstEffecter()
        {
            if (Props.burstEffecter == null)
                return;

            Effecter effecter = Props.burstEffecter.Spawn(parent.Position, parent.Map);
            TargetInfo target = new TargetInfo(parent.Position, parent.Map);
            effecter.Trigger(target, target);
            runningBursts.Add(new RunningEffecter { effecter = effecter, ticksLeft = 60 });
        }

        private void TickRunningBursts()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = runningBursts.Count - 1; i >= 0; i--)
            {
                RunningEffecter running = runningBursts[i];
                running.effecter.EffectTick(parent, parent);
                running.ticksLeft--;
                if (running.ticksLeft <= 0)
                {
                    running.effecter.Cleanup();
                    runningBursts.RemoveAt(i);
                }
            }
        }

        private void CleanupAllBursts()
        {
            foreach (RunningEffecter running in runningBursts)
                running.effecter.Cleanup();
            runningBursts.Clear();
        }

        /// <summary>
        /// With the default chance of 0.6, this shows a fleck on about 60% of its intervals, split
        /// evenly between a spark and a small EMP blast.
        /// </summary>
        private void TrySpawnDormantFleck()
        {
            if (!Rand.Chance(Props.dormantFleckChance))
                return;

            Vector3 pos = parent.Position.ToVector3Shifted() + new Vector3(Rand.Range(-0.8f, 0.8f), 0f, Rand.Range(-0.8f, 0.8f));
            if (Rand.Chance(0.5f))
            {
                FleckDef spark = DefDatabase<FleckDef>.GetNamedSilentFail("ElectricalSpark");
                if (spark != null)
                    FleckMaker.Static(pos, parent.Map, spark, Rand.Range(0.8f, 1.5f));
            }
            else
            {
                FleckDef emp = DefDatabase<FleckDef>.GetNamedSilentFail("BlastEMP");
                if (emp != null)
                    FleckMaker.Static(pos, parent.Map, emp, Rand.Range(0.3f, 0.6f));
            }
        }

        /// <summary>
        /// Called on spawn, on every dormant tick and when cooldown ends. It starts the hum only if
        /// the hazard is dormant, the sound is set and this hazard is the speaker for its group;
        /// otherwise it ends the hum.
        /// </summary>
        private void UpdateSustainers()
        {
            if (parent == null || !parent.Spawned || parent.Map == null)
            {
                EndSustainer(ref idleSustainer);
                return;
            }

            if (!IsDormant)
            {
                EndSustainer(ref idleSustainer);
                return;
            }

            if (Props.idleSustainerSound != null && IsIdleSpeaker())
            {
                if (idleSustainer == null)
                    idleSustainer = StartSustainer(Props.idleSustainerSound);
            }
            else
            {
                EndSustainer(ref idleSustainer);
            }
        }

        /// <summary>
        /// Picks one speaker per group. A hazard stays silent if any other dormant hazard of the
        /// same def within idleClusterRadius has a lower thingIDNumber; distance is compared
        /// squared, so 25 for radius 5. Example: ids 100 and 120 are three cells apart and both
        /// dormant, so 120 yields and 100 plays. If 100 is recharging, 120 plays instead.
        /// </summary>
        private bool IsIdleSpeaker()
        {
            Map map = parent.Map;
            if (map == null) return false;

            int radius = Props.idleClusterRadius;
            int radiusSq = radius * radius;

            int myId = parent.thingIDNumber;
            IntVec3 pos = parent.Position;

            var peers = map.listerThings.ThingsOfDef(parent.def);
            for (int i = 0; i < peers.Count; i++)
            {
                Thing other = peers[i];
                if (other == parent) continue;
                if (other.thingIDNumber >= myId) continue;
                if ((other.Position - pos).LengthHorizontalSquared > radiusSq) continue;

                CompElectroAnomaly otherComp = other.TryGetComp<CompElectroAnomaly>();
                if (otherComp == null) continue;
                if (otherComp.IsDormant) return false;
            }

            return true;
        }

        private Sustainer StartSustainer(SoundDef def)
        {
            SoundInfo info = SoundInfo.InMap(new TargetInfo(parent.Position, parent.Map));
            return def.TrySpawnSustainer(info);
        }

        /// <summary>
        /// Nulls the caller's reference, so UpdateSustainers can start a fresh sustainer later.
        /// </summary>
        private static void EndSustainer(ref Sustainer sus)
        {
            if (sus != null)
            {
                sus.End();
                sus = null;
            }
        }

        public override string CompInspectStringExtra()
        {
            if (cooldownTicksLeft > 0)
                return "Recharging: " + cooldownTicksLeft.ToStringTicksToPeriod();
            return "Anomaly dormant";
        }
    }
}

/*
 * Runs a roaming electric anomaly on top of the patrolling base comp. On scan ticks, if no
 * cooldown remains and a living pawn stands inside the square trigger radius, it bursts once:
 * every living pawn inside the burst radius is hurt, large flecks scatter, a sound plays and a
 * cooldown starts. The burst then queues crackle effecters, one per effecter interval, each ticked
 * here for 60 ticks and cleaned up on expiry, despawn or destroy. While effecters are still queued
 * the anomaly is not dormant and its idle loop is stopped. Once dormant, only an anomaly with no
 * lower-ID Tesla neighbour in the cluster radius plays the loop. Between bursts it keeps spawning
 * small sparks.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies;

/// <summary>
/// Handles Tesla anomaly logic: periodic detection, EMP/burn damage, and effecter management.
/// </summary>
public class CompTeslaAnomaly : CompPatrollingAnomaly
{
    // Cached defs for performance - DefDatabase lookups in CompTick were redundant
    private static FleckDef cachedSpark;
    private static FleckDef cachedBlastEMP;
    private static FleckDef cachedHeatWave;
    private static SoundDef cachedBurstSound;

    /// <summary>
    /// Lazy null-coalescing caches shared by every instance. A missing def stays null and is looked
    /// up again on the next access, and callers then skip that fleck or sound.
    /// </summary>
    private static FleckDef SparkDef => cachedSpark ?? (cachedSpark = DefDatabase<FleckDef>.GetNamedSilentFail("ElectricalSpark"));
    private static FleckDef BlastEMPDef => cachedBlastEMP ?? (cachedBlastEMP = DefDatabase<FleckDef>.GetNamedSilentFail("BlastEMP"));
    private static FleckDef HeatWaveDef => cachedHeatWave ?? (cachedHeatWave = DefDatabase<FleckDef>.GetNamedSilentFail("Fleck_HeatWaveDistortion"));
    private static SoundDef BurstSoundDef => cachedBurstSound ?? (cachedBurstSound = DefDatabase<SoundDef>.GetNamedSilentFail("Zone_Tesla_Burst"));

    public CompProperties_TeslaAnomaly PropsTesla => (CompProperties_TeslaAnomaly)props;

    /// <summary>
    /// Turns true again as soon as the last queued effecter has spawned, although that effecter may
    /// still crackle for up to 60 more ticks.
    /// </summary>
    public bool IsDormant => burstEffectersRemaining <= 0;

    // State
    private int burstEffectersRemaining;
    /// <summary>
    /// burstEffectersRemaining above counts effecters still to spawn, and this countdown spaces
    /// them. cooldownTicksLeft blocks new bursts and is shown in the inspect string.
    /// </summary>
    private int ticksUntilNextBurstEffecter;
    private int cooldownTicksLeft;

    // Effecter tracking
    private readonly List<RunningEffecter> runningBursts = new List<RunningEffecter>();

    // State - Idle Sustained Sound
    private Sustainer idleSustainer;

    /// <summary>
    /// Pairs an effecter with its remaining life, because this comp must tick and clean up each
    /// effecter itself. The list is not saved: running crackles are dropped on load, while the
    /// queued count resumes.
    /// </summary>
    private class RunningEffecter
    {
        public Effecter effecter;
        public int ticksLeft;
    }

    public override void PostSpawnSetup(bool respawningAfterLoad)
    {
        base.PostSpawnSetup(respawningAfterLoad);
        // Lets a dormant speaking anomaly start its loop right away instead of waiting for the
        // first tick.
        UpdateSustainers();
    }

    public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
    {
        // Effecters are cleaned up before the base despawn, so none outlive the anomaly on the
        // map.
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

    public override void CompTick()
    {
        if (parent == null || !parent.Spawned)
            return;

        // Manage running burst effecters (lightning + flecks during burst)
        TickRunningBursts();

        // Burst effecter countdown (delays decay after scan trigger)
        if (burstEffectersRemaining > 0)
        {
            ticksUntilNextBurstEffecter--;
            if (ticksUntilNextBurstEffecter <= 0)
            {
                SpawnBurstEffecter();
                burstEffectersRemaining--;
                // The first effecter arrives on the tick after TriggerBurst, which set the
                // countdown to 0. A count of 3 with an interval of 20 spawns effecters 1, 21 and
                // 41 ticks after the burst, each living 60 ticks, so the crackle lasts until about
                // tick 101.
                ticksUntilNextBurstEffecter = PropsTesla.burstEffecterIntervalTicks;
            }
        }

        // Cooldown countdown
        if (cooldownTicksLeft > 0)
            cooldownTicksLeft--;

        // Scan for pawns to trigger burst
        if (parent.IsHashIntervalTick(PropsTesla.scanIntervalTicks))
        {
            // Cooldown counts down every tick but is only checked on scan ticks, so the real gap
            // between bursts is rounded up to the next scan. Cooldown also runs while the burst's
            // effecters are still spawning.
            if (cooldownTicksLeft <= 0 && AnyPawnInTriggerRadius())
            {
                TriggerBurst();
            }
        }
        
        if (parent.IsHashIntervalTick(PropsTesla.dormantFleckIntervalTicks))
        {
            // TrySpawnDormantFleck does not check IsDormant, so these wisps also appear during a
            // burst.
            TrySpawnDormantFleck();
        }
        
        // Trail flecks (roaming state flicker)
        if (parent.IsHashIntervalTick(Props.trailFleckIntervalTicks))
        {
            // The trail interval is read through the base class's Props, while the other intervals
            // come from PropsTesla.
            SpawnTrailFlecks();
        }
        
        UpdateSustainers();
    }

    // Scan for pawns within triggerRadius

    private bool AnyPawnInTriggerRadius()
    {
        Map map = parent.Map;
        IntVec3 center = parent.Position;
        // The square scan covers (2r+1)^2 cells. A radius of 3 checks a 7x7 block, so a pawn at
        // (+3,+3) triggers even though it is over 4 cells away in a straight line.
        int radius = PropsTesla.triggerRadius;

        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                IntVec3 c = new IntVec3(center.x + dx, 0, center.z + dz);
                if (!c.InBounds(map))
                    continue;

                List<Thing> thingsInCell = c.GetThingList(map);
                for (int i = 0; i < thingsInCell.Count; i++)
                {
                    // Any living pawn triggers, downed ones included; the pawns later hurt are
                    // those inside burstRadius, which can differ from this radius.
                    if (thingsInCell[i] is Pawn pawn && !pawn.Dead)
                        return true;
                }
            }
        }
        return false;
    }

    // Burst

    private void TriggerBurst()
    {
        // Panic wild animals nearby
        (parent as Thing_PatrollingAnomaly)?.TriggerWildAnimalPanic();

        ApplyBurstDamage();

        SpawnImmediateBurstFlecks();

        // IntRange.RandomInRange includes both ends. A result of 0 leaves the anomaly dormant, so
        // no effecters follow and the idle loop can resume on the next tick.
        burstEffectersRemaining = PropsTesla.burstEffecterCount.RandomInRange;
        ticksUntilNextBurstEffecter = 0;
        cooldownTicksLeft = PropsTesla.cooldownTicks;

        // Play burst sound once at anomaly position
        if (BurstSoundDef != null)
            BurstSoundDef.PlayOneShot(new TargetInfo(parent.Position, parent.Map));
        // Pause sustained sound during event
        EndSustainer(ref idleSustainer);
    }

    private void ApplyBurstDamage()
    {
        Map map = parent.Map;
        IntVec3 center = parent.Position;
        int radius = PropsTesla.burstRadius;

        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                IntVec3 c = new IntVec3(center.x + dx, 0, center.z + dz);
                if (!c.InBounds(map))
                    continue;

                // Copied because a pawn the burst kills leaves the cell's live list.
                List<Thing> thingsInCell = new List<Thing>(c.GetThingList(map));
                for (int i = 0; i < thingsInCell.Count; i++)
                {
                    if (thingsInCell[i] is Pawn pawn && !pawn.Dead)
                    {
                        ApplyDamageToPawn(pawn);
                    }
                }
            }
        }
    }

    private void ApplyDamageToPawn(Pawn pawn)
    {
        // Mechanoids take a single EMP hit. Other pawns take several burn hits, each rolled anew:
        // 2 to 3 hits of 3 to 5 damage give 6 to 15 in total before armour. Every hit has zero
        // armour penetration and names the anomaly as instigator.
        if (pawn.RaceProps.IsMechanoid)
        {
            int dmg = PropsTesla.empDamageRange.RandomInRange;
            pawn.TakeDamage(new DamageInfo(DamageDefOf.EMP, dmg, 0f, -1f, parent));
        }
        else
        {
            int hits = PropsTesla.burnHitCount.RandomInRange;
            for (int i = 0; i < hits; i++)
            {
                int dmg = PropsTesla.burnDamageRange.RandomInRange;
                pawn.TakeDamage(new DamageInfo(DamageDefOf.Burn, dmg, 0f, -1f, parent));
            }
        }
    }

    // Immediate burst flecks (fire-and-forget, big visual crackle)

    private void SpawnImmediateBurstFlecks()
    {
        Map map = parent.Map;
        Vector3 center = parent.Position.ToVector3Shifted();

        // Big spark flecks scattered around - use FleckMaker.GetDataStatic + data.velocity* fields
        for (int i = 0; i < 6; i++)
        {
            Vector3 offset = new Vector3(
                Rand.Range(-1.5f, 1.5f),
                0f,
                Rand.Range(-1.5f, 1.5f)
            );

            if (SparkDef != null)
            {
                FleckCreationData data = FleckMaker.GetDataStatic(center + offset, map, SparkDef, Rand.Range(6.0f, 10.0f));
                data.rotationRate = Rand.Range(-60f, 60f);
                data.velocityAngle = Rand.Range(0, 360);
                data.velocitySpeed = Rand.Range(0.5f, 1.5f);
                map.flecks.CreateFleck(data);
            }
        }

        // Large EMP flash
        for (int i = 0; i < 3; i++)
        {
            Vector3 offset = new Vector3(
                Rand.Range(-1f, 1f),
                0f,
                Rand.Range(-1f, 1f)
            );

            if (BlastEMPDef != null)
            {
                FleckMaker.Static(center + offset, map, BlastEMPDef, Rand.Range(4.0f, 7.0f));
            }
        }

        // Heat wave distortion
        if (HeatWaveDef != null)
        {
            FleckMaker.Static(center, map, HeatWaveDef, Rand.Range(6.0f, 9.0f));
        }
    }

    // Burst effecter (spawn + track + tick + cleanup)

    private void SpawnBurstEffecter()
    {
        // Looked up by name on each spawn. A missing def means no crackle, but CompTick still
        // decrements the remaining count, so the burst still ends on schedule.
        EffecterDef def = DefDatabase<EffecterDef>.GetNamedSilentFail("EnergyCrackle_Sketch");
        if (def == null)
            return;

        Effecter effecter = def.Spawn(parent.Position, parent.Map);
        // Effecter target must be TargetInfo. Using this anomaly itself as both start and end targets is a basic use.
        TargetInfo target = new TargetInfo(parent.Position, parent.Map);
        effecter.Trigger(target, target);
        // The 60-tick life does not depend on the effecter interval; with an interval under 60,
        // crackles overlap.
        runningBursts.Add(new RunningEffecter { effecter = effecter, ticksLeft = 60 });
    }

    private void TickRunningBursts()
    {
        // Iterates backwards, so RemoveAt cannot shift an unvisited entry into the current index.
        for (int i = runningBursts.Count - 1; i >= 0; i--)
        {
            RunningEffecter re = runningBursts[i];
            re.effecter.EffectTick(parent, parent);
            re.ticksLeft--;
            if (re.ticksLeft <= 0)
            {
                re.effecter.Cleanup();
                runningBursts.RemoveAt(i);
            }
        }
    }

    private void CleanupAllBursts()
    {
        foreach (var re in runningBursts)
            re.effecter.Cleanup();
        runningBursts.Clear();
    }

    // Trail flecks (called from CompTick during roaming state)

    protected override void SpawnTrailFlecks()
    {
        Map map = parent.Map;
        // Uses DrawPos rather than the cell centre, so the sparks follow the drawn position while
        // the anomaly moves between cells.
        Vector3 pos = parent.DrawPos;

        // Spark flickers
        if (SparkDef != null)
        {
            for (int i = 0; i < 2; i++)
            {
                Vector3 offset = new Vector3(
                    Rand.Range(-0.6f, 0.6f),
                    0f,
                    Rand.Range(-0.6f, 0.6f)
                );

                FleckCreationData data = FleckMaker.GetDataStatic(pos + offset, map, SparkDef, Rand.Range(4.0f, 7.0f));
                data.rotationRate = Rand.Range(-40f, 40f);
                data.velocityAngle = Rand.Range(0, 360);
                data.velocitySpeed = Rand.Range(0.3f, 1.0f);
                map.flecks.CreateFleck(data);
            }
        }

        // Occasional soft deco EMP wisp
        if (BlastEMPDef != null && Rand.Chance(0.2f))
        {
            Vector3 offset = new Vector3(
                Rand.Range(-0.8f, 0.8f),
                0f,
                Rand.Range(-0.8f, 0.8f)
            );
            FleckMaker.Static(pos + offset, map, BlastEMPDef, Rand.Range(2.4f, 4.0f));
        }
    }

    // Dormant state - occasional flickering fleck

    private void TrySpawnDormantFleck()
    {
        // Only a fraction of interval ticks spawn anything: an interval of 60 with chance 0.25
        // averages one wisp every 240 ticks, up to 1.2 cells from the centre.
        if (!Rand.Chance(PropsTesla.dormantFleckChance))
            return;

        Vector3 pos = parent.Position.ToVector3Shifted()
            + new Vector3(Rand.Range(-1.2f, 1.2f), 0f, Rand.Range(-1.2f, 1.2f));

        // 50/50 spark wisp or faint EMP wisp
        if (Rand.Chance(0.5f))
        {
            if (SparkDef != null)
            {
                FleckCreationData data = FleckMaker.GetDataStatic(pos, parent.Map, SparkDef, Rand.Range(4.0f, 6.0f));
                data.rotationRate = Rand.Range(-30f, 30f);
                data.velocityAngle = Rand.Range(0, 360);
                data.velocitySpeed = Rand.Range(0.2f, 0.6f);
                parent.Map.flecks.CreateFleck(data);
            }
        }
        else
        {
            if (BlastEMPDef != null)
                FleckMaker.Static(pos, parent.Map, BlastEMPDef, Rand.Range(2.0f, 3.6f));
        }
    }

    // Idle sustained sound via SoundInfo.InMap

    private void UpdateSustainers()
    {
        if (parent == null || !parent.Spawned || parent.Map == null)
        {
            EndSustainer(ref idleSustainer);
            return;
        }

        // Pause sustained sound while burst is active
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
    /// Same lower-ID rule as the psychic field, checked against Tesla comps. The neighbour's
    /// dormancy is not considered, so a lower-ID neighbour in mid-burst also keeps this one quiet.
    /// </summary>
    private bool IsIdleSpeaker()
    {
        Map map = parent.Map;
        if (map == null) return false;

        int radSq = Props.idleClusterRadius * Props.idleClusterRadius;
        int myId = parent.thingIDNumber;

        List<Thing> things = map.listerThings.ThingsOfDef(parent.def);

        for (int i = 0; i < things.Count; i++)
        {
            Thing t = things[i];
            if (t == parent) continue;

            // Deterministic selection: Only the anomaly with the LOWEST thingIDNumber in range
            // will play the sustained sound. No RNG, no flickering.
            if (t.thingIDNumber < myId && (t.Position - parent.Position).LengthHorizontalSquared <= radSq)
            {
                if (t.TryGetComp<CompTeslaAnomaly>() != null)
                    return false;
            }
        }
        return true;
    }

    private Sustainer StartSustainer(SoundDef def)
    {
        SoundInfo info = SoundInfo.InMap(new TargetInfo(parent.Position, parent.Map));
        return def.TrySpawnSustainer(info);
    }

    protected override void ApplyDamageToOccupants()
    {
        // Disabled — no periodic occupant damage.
        // ApplyBurstDamage still handles the triggered-burst pawn damage path.
    }

    public override void PostExposeData()
    {
        base.PostExposeData();
        // Saving the queue and countdown lets a burst's remaining crackles continue after a load;
        // the saved cooldown keeps a reload from allowing an instant re-trigger.
        Scribe_Values.Look(ref burstEffectersRemaining, "burstEffectersRemaining", 0);
        Scribe_Values.Look(ref ticksUntilNextBurstEffecter, "ticksUntilNextBurstEffecter", 0);
        Scribe_Values.Look(ref cooldownTicksLeft, "cooldownTicksLeft", 0);
    }

    public override string CompInspectStringExtra()
    {
        // Cooldown starts at the trigger, so "Recharging" also shows during the burst. "Anomaly
        // active" means a burst can fire on the next scan that finds a pawn.
        if (cooldownTicksLeft > 0)
            return "Recharging: " + cooldownTicksLeft.ToStringTicksToPeriod();
        return "Anomaly active";
    }
}

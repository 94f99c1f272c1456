/*
 * Runs one psychic field tile. Each tick it checks a 5x5 square around the parent for living
 * pawns, and that active flag shortens the gaps between eye and ring flecks, enlarges them and
 * lets the random one-shot sounds play. Every 30 ticks, pawns on the square that are not downed or
 * in a mental state gain severity of a psychic damage hediff, scaled by their psychic sensitivity.
 * Three timers and the ring-variant flag are saved. The idle looping sound is not saved;
 * UpdateSustainers restarts it. Among same-def fields within the cluster radius, a field with a
 * lower-ID neighbour stays silent.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies;

/// <summary>
/// Handles idle FX and psychic-sensitivity damage for the psychic field anomaly.
/// One CompTick per tile.
/// </summary>
public class CompPsyFieldAnomaly : ThingComp
{
    public CompProperties_PsyFieldAnomaly Props => (CompProperties_PsyFieldAnomaly)props;

    // Cached HediffDef refs.
    private static HediffDef PsyDamageDef
    {
        // Looked up by name once and held in a static shared by every field. A missing def gives
        // null, and CompTick then skips damage entirely; because null is not cached, the lookup
        // repeats on each access.
        get { if (cachedPsyDamageDef == null) cachedPsyDamageDef = DefDatabase<HediffDef>.GetNamedSilentFail("Zone_PsyDamage"); return cachedPsyDamageDef; }
    }
    private static HediffDef cachedPsyDamageDef;

    private static FleckDef SanguophageEyesDef
    {
        get { if (cachedSanguophageEyes == null) cachedSanguophageEyes = DefDatabase<FleckDef>.GetNamedSilentFail("SanguophageEyes"); return cachedSanguophageEyes; }
    }
    private static FleckDef cachedSanguophageEyes;

    private static FleckDef PulsingDistortionRingDef
    {
        get { if (cachedPulsingDistortionRing == null) cachedPulsingDistortionRing = DefDatabase<FleckDef>.GetNamedSilentFail("PulsingDistortionRing"); return cachedPulsingDistortionRing; }
    }
    private static FleckDef cachedPulsingDistortionRing;

    private static FleckDef DarkHighlightRingDef
    {
        get { if (cachedDarkHighlightRing == null) cachedDarkHighlightRing = DefDatabase<FleckDef>.GetNamedSilentFail("ObeliskActionDarkHighlightRing"); return cachedDarkHighlightRing; }
    }
    private static FleckDef cachedDarkHighlightRing;

    // State.
    private int nextEyesTick;
    /// <summary>
    /// Like nextEyesTick above, which schedules the eye flecks, this is an absolute game tick
    /// compared with TicksGame, not a countdown.
    /// </summary>
    private int nextDistortionTick;
    /// <summary>
    /// Chooses the primary ring def in SpawnDistortion; it flips after each spawn, so idle fields
    /// alternate between the two rings.
    /// </summary>
    private bool useDistortionA = true;
    /// <summary>
    /// Unlike the two timers above, this is a countdown, decremented once per CompTick and refilled
    /// from the properties' min/max interval.
    /// </summary>
    private int ticksUntilActiveSound;

    public override void PostSpawnSetup(bool respawningAfterLoad)
    {
        base.PostSpawnSetup(respawningAfterLoad);
        // Random start offsets keep fields spawned together from pulsing in sync; spawned at tick
        // 1000, the first eyes appear somewhere in ticks 1000 to 1059. A load keeps the saved
        // timers.
        if (!respawningAfterLoad)
        {
            nextEyesTick = Find.TickManager.TicksGame + Rand.Range(0, 60);
            nextDistortionTick = Find.TickManager.TicksGame + Rand.Range(0, 45);
            ResetActiveSoundTimer();
        }
    }

    public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
    {
        // Ends the looping sound when the field leaves the map; PostDestroy does the same on the
        // destroy path.
        EndSustainer(ref idleSustainer);
        base.PostDeSpawn(map, mode);
    }

    public override void PostDestroy(DestroyMode mode, Map previousMap)
    {
        EndSustainer(ref idleSustainer);
        base.PostDestroy(mode, previousMap);
    }

    public override void CompTick()
    {
        if (parent == null || !parent.Spawned)
            return;

        // Activity flag - when a living pawn is within 2 tiles, the field gets
        // "more active": higher FX chance per tick AND higher per-30-tick damage.
        bool active = HasLivingPawnNearby();

        // Damage tick - once every 30 ticks so small fractional hits don't get floored away.
        if (PsyDamageDef != null && parent.IsHashIntervalTick(30))
        {
            ApplyPsyDamageToOccupants();
        }

        // Timed-cycle FX - gap randomized, FX picked inside Spawn from active state.
        int now = Find.TickManager.TicksGame;

        if (now >= nextEyesTick)
        {
            SpawnEyes(active);
            // At tick 5000 an active field schedules its next eyes around 5020 to 5040, and an
            // idle one around 5080 to 5140.
            nextEyesTick = now + (active ? Rand.Range(20, 40) : Rand.Range(80, 140));
        }

        if (now >= nextDistortionTick)
        {
            SpawnDistortion(active);
            nextDistortionTick = now + (active ? Rand.Range(15, 25) : Rand.Range(50, 90));

            // Flip variant for next distortion spawn.
            useDistortionA = !useDistortionA;
        }

        // active one-shot sound tick
        ticksUntilActiveSound--;
        // The timer is reset even when no valid target is near, so a sound is only considered once
        // per interval, not the moment a pawn arrives.
        if (ticksUntilActiveSound <= 0)
        {
            if (active && HasValidTargetForActiveSound())
            {
                PlayRandomActiveSound();
            }
            ResetActiveSoundTimer();
        }

        UpdateSustainers();
    }


    // True if any living pawn is within the field's 5x5 effect area.
    private bool HasLivingPawnNearby()
    {
        // Counts downed pawns and pawns in a mental state too, so they still make the FX more
        // active although they take no damage and trigger no sound.
        Map map = parent.Map;
        for (int dx = -2; dx <= 2; dx++)
        {
            for (int dz = -2; dz <= 2; dz++)
            {
                IntVec3 c = parent.Position + new IntVec3(dx, 0, dz);
                if (!c.InBounds(map))
                    continue;

                List<Thing> list = c.GetThingList(map);
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is Pawn pawn && !pawn.Dead)
                        return true;
                }
            }
        }
        return false;
    }

    private bool HasValidTargetForActiveSound()
    {
        Map map = parent.Map;
        for (int dx = -2; dx <= 2; dx++)
        {
            for (int dz = -2; dz <= 2; dz++)
            {
                IntVec3 c = parent.Position + new IntVec3(dx, 0, dz);
                if (!c.InBounds(map))
                    continue;

                List<Thing> list = c.GetThingList(map);
                for (int i = 0; i < list.Count; i++)
                {
                    // Same scan as HasLivingPawnNearby but with the damage filter, so sounds play
                    // only when a pawn the field can hurt is present.
                    if (list[i] is Pawn pawn && !pawn.Dead && !pawn.InMentalState && !pawn.Downed)
                        return true;
                }
            }
        }
        return false;
    }

    // BG-matching FX - uses Sanguophage eyes (dark crimson, appear/fade).
    // A few eyes at a time, low fade values.
    private void SpawnEyes(bool active)
    {
        if (SanguophageEyesDef == null)
            return;

        Map map = parent.Map;
        IntVec3 center = parent.Position;

        // Active: a touch wider spread + a couple more eyes scattered.
        int spread = active ? 3 : 2;
        // Active fields scatter more eyes over a wider square. An offset that falls off the map is
        // skipped without a retry, so near an edge fewer than count eyes appear.
        int count = active ? Rand.Range(2, 5) : Rand.Range(1, 3);

        // Eyes spread around the field.
        for (int i = 0; i < count; i++)
        {
            IntVec3 offset = new IntVec3(Rand.Range(-spread, spread), 0, Rand.Range(-spread, spread));
            IntVec3 c = center + offset;
            if (!c.InBounds(map))
                continue;

            // Slight sub-tile jitter so they don't look grid-snapped.
            Vector3 jitter = new Vector3(Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
            FleckMaker.Static(c.ToVector3Shifted() + jitter, map, SanguophageEyesDef, Rand.Range(0.6f, 1.2f));
        }
    }

    // Generic FX - distortion ring, flip-flop between two whitelisted rings.
    // Pairing: PulsingDistortionRing <-> ObeliskActionDarkHighlightRing.
    private void SpawnDistortion(bool active)
    {
        Map map = parent.Map;
        IntVec3 center = parent.Position;

        float scale = active ? Rand.Range(1.0f, 1.6f) : Rand.Range(0.7f, 1.1f);

        if (useDistortionA)
        {
            if (PulsingDistortionRingDef != null)
                FleckMaker.Static(center.ToVector3Shifted(), map, PulsingDistortionRingDef, scale);
        }
        else
        {
            if (DarkHighlightRingDef != null)
                FleckMaker.Static(center.ToVector3Shifted(), map, DarkHighlightRingDef, scale);
        }

        // Active: second ring slightly off-center for a "wavering" look.
        if (active)
        {
            // Takes the def opposite to the primary, so an active spawn draws both rings, the
            // second at 80% scale and slightly offset; idle spawns draw only the primary.
            FleckDef altDef = useDistortionA ? DarkHighlightRingDef : PulsingDistortionRingDef;
            if (altDef != null)
            {
                Vector3 jitter = new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
                FleckMaker.Static(center.ToVector3Shifted() + jitter, map, altDef, scale * 0.8f);
            }
        }
    }

    // Psychic sensitivity damage
    private void ApplyPsyDamageToOccupants()
    {
        Map map = parent.Map;
        IntVec3 center = parent.Position;
        if (!center.InBounds(map))
            return;

        for (int dx = -2; dx <= 2; dx++)
        {
            for (int dz = -2; dz <= 2; dz++)
            {
                IntVec3 c = center + new IntVec3(dx, 0, dz);
                if (!c.InBounds(map))
                    continue;

                List<Thing> list = c.GetThingList(map);
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] is Pawn pawn && !pawn.Dead && !pawn.InMentalState && !pawn.Downed)
                    {
                        float psySens = pawn.GetStatValue(StatDefOf.PsychicSensitivity, true);
                        // Severity per pulse is the per-tick rate times the 30 ticks the pulse
                        // stands for, times sensitivity; a rate of 0.002 with sensitivity 1.5 adds
                        // 0.09 every 30 ticks.
                        float scaled = Props.baseBuildupPerTick * 30f * psySens;
                        HealthUtility.AdjustSeverity(pawn, PsyDamageDef, scaled);
                    }
                }
            }
        }
    }

    // Sound
    // Random one-shot from Props.activeSound{A,B,C}.
    private void PlayRandomActiveSound()
    {
        SoundDef sound = null;
        // Int Rand.Range excludes its upper bound, so roll is 0, 1 or 2, each equally likely. A
        // null def in the chosen slot silently skips this interval's sound.
        int roll = Rand.Range(0, 3);
        switch (roll)
        {
            case 0: sound = Props.activeSoundA; break;
            case 1: sound = Props.activeSoundB; break;
            case 2: sound = Props.activeSoundC; break;
        }

        if (sound != null)
        {
            sound.PlayOneShot(new TargetInfo(parent.Position, parent.Map));
        }
    }

    // State — Idle Sustained Sound
    private Sustainer idleSustainer;

    private void UpdateSustainers()
    {
        if (parent == null || !parent.Spawned || parent.Map == null)
        {
            EndSustainer(ref idleSustainer);
            return;
        }

        if (Props.idleSustainerSound != null && IsIdleSpeaker())
        {
            // A sustainer is created only when none is held, so the loop is not restarted every
            // tick; losing speaker status ends it.
            if (idleSustainer == null)
                idleSustainer = StartSustainer(Props.idleSustainerSound);
        }
        else
        {
            EndSustainer(ref idleSustainer);
        }
    }

    private bool IsIdleSpeaker()
    {
        Map map = parent.Map;
        if (map == null) return false;

        // Squared distances avoid a square root; a radius of 6 gives 36, so a field 4 cells east
        // and 4 north (32) is in range.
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
                if (t.TryGetComp<CompPsyFieldAnomaly>() != null)
                    return false;
            }
        }
        // No lower-ID field of this def in range means this one speaks. With ids 10 and 20 in
        // range, 10 plays and 20 stays silent; if 10 is destroyed, 20 starts on its next tick.
        return true;
    }

    private Sustainer StartSustainer(SoundDef def)
    {
        SoundInfo info = SoundInfo.InMap(new TargetInfo(parent.Position, parent.Map));
        return def.TrySpawnSustainer(info);
    }

    private static void EndSustainer(ref Sustainer sus)
    {
        if (sus != null)
        {
            sus.End();
            sus = null;
        }
    }

    private void ResetActiveSoundTimer()
    {
        ticksUntilActiveSound = Rand.Range(Props.activeSoundIntervalMin, Props.activeSoundIntervalMax);
    }

    public override void PostExposeData()
    {
        base.PostExposeData();
        // The sustainer is not saved; the next UpdateSustainers recreates it if this field is
        // still the speaker.
        Scribe_Values.Look(ref nextEyesTick, "nextCocoonTick", 0);
        Scribe_Values.Look(ref nextDistortionTick, "nextDistortionTick", 0);
        Scribe_Values.Look(ref useDistortionA, "useDistortionA", true);
        Scribe_Values.Look(ref ticksUntilActiveSound, "ticksUntilActiveSound", 0);
    }
}

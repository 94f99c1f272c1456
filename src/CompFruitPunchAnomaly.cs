/*
 * Runs a pool hazard that stays on its own cell. Each tick it counts down three random timers for
 * ambient acid-cloud, mist and pulse flecks. Two fixed-interval timers burn living pawns standing
 * on the pool's cell and raise toxic buildup on pawns in the eight cells around it. A burn that
 * hits anyone also triggers animal panic (when the parent is a Building_AnomalyHazard), a one-shot
 * toxic effecter, an alternating burn sound and one spent-acid filth next to the pool. A looping
 * idle sound plays from one chosen pool per cluster, and the choice is made again every tick.
 * Timers and the sound toggle are saved, but the sustainer is not; it is started again when the
 * pool spawns.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    // WHAT:     Dormant visuals and pool behaviour for the fruit-punch anomaly.
    // WHY:      The Fruit Punch is a liquid pool. While idle it spits acid clouds, faint
    //           green pulses, and toxic green mist to suggest something is causing it.
    //           When a pawn is in the pool it burns them and spawns spent-acid filth
    //           on a nearby cell.
    // NOTES:    Timers are instance-level and reset after firing.
    public class CompFruitPunchAnomaly : ThingComp
    {
        /// <summary>
        /// Casts the generic props to this comp's own properties type, so the def must supply
        /// CompProperties_FruitPunchAnomaly or every access throws.
        /// </summary>
        public CompProperties_FruitPunchAnomaly Props
        {
            get { return (CompProperties_FruitPunchAnomaly)props; }
        }

        /// <summary>
        /// Each countdown holds the ticks left before its effect. Every tick lowers it by one, and
        /// at zero or below the effect fires and the timer is refilled.
        /// </summary>
        private int ticksUntilAcidCloud;
        private int ticksUntilDenseMist;
        private int ticksUntilGreenPulse;
        /// <summary>
        /// ticksUntilDamage and ticksUntilAdjacentToxic both refill from the same
        /// damageIntervalTicks but count separately; they start in step at spawn.
        /// </summary>
        private int ticksUntilDamage;
        private int ticksUntilAdjacentToxic;
        /// <summary>
        /// True picks burnSoundA and false picks burnSoundB. It starts false, so the first burn
        /// plays B.
        /// </summary>
        private bool burnSoundToggle;
        /// <summary>
        /// Handle to the looping idle sound. Null means nothing is playing, and UpdateSustainers
        /// checks this before starting one.
        /// </summary>
        private Sustainer idleSustainer;

        /// <summary>
        /// The fleck timers start at random values, so pools spawned together drift apart. Both
        /// damage timers start at one full interval, so the first burn and buildup checks come
        /// damageIntervalTicks after spawn. A load keeps the saved timers.
        /// </summary>
        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            if (!respawningAfterLoad)
            {
                ResetAcidCloudTimer();
                ResetDenseMistTimer();
                ResetGreenPulseTimer();
                ticksUntilDamage = Props.damageIntervalTicks;
                ticksUntilAdjacentToxic = Props.damageIntervalTicks;
            }
            UpdateSustainers();
        }

        /// <summary>
        /// Ends the looping sound before the base teardown. The field is nulled, so a later spawn
        /// can start a fresh one.
        /// </summary>
        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            EndSustainer(ref idleSustainer);
            base.PostDeSpawn(map, mode);
        }

        /// <summary>
        /// Ends the sound here as well. EndSustainer does nothing if PostDeSpawn has already
        /// cleared the field.
        /// </summary>
        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            EndSustainer(ref idleSustainer);
            base.PostDestroy(mode, previousMap);
        }

        /// <summary>
        /// Order per tick is ambient flecks, burn check, adjacent buildup, then sound. Nothing runs
        /// while the parent is unspawned.
        /// </summary>
        public override void CompTick()
        {
            if (parent == null || !parent.Spawned) return;
            TickDormantVisuals();
            // The burn timer refills whether or not anyone is present. With an interval of 30, a
            // pawn who steps in just after a check waits up to 30 ticks for the first burn.
            ticksUntilDamage--;
            if (ticksUntilDamage <= 0)
            {
                if (AnyPawnOnTile()) DoAcidBurnTick();
                ticksUntilDamage = Props.damageIntervalTicks;
            }
            ticksUntilAdjacentToxic--;
            if (ticksUntilAdjacentToxic <= 0)
            {
                // Buildup runs on its own timer and reaches only the eight neighbours, so a pawn
                // on the pool cell is burned but not poisoned by this path.
                ApplyAdjacentToxicBuildup();
                ticksUntilAdjacentToxic = Props.damageIntervalTicks;
            }
            // Called every tick, so the speaker role passes to another pool as soon as a lower-ID
            // pool in range is gone.
            UpdateSustainers();
        }

        // ── Dormant visuals ────────────────────────────────────────────────

        private void TickDormantVisuals()
        {
            ticksUntilAcidCloud--;
            if (ticksUntilAcidCloud <= 0) { SpawnAcidCloud(); ResetAcidCloudTimer(); }
            ticksUntilDenseMist--;
            if (ticksUntilDenseMist <= 0) { SpawnDenseMist(); ResetDenseMistTimer(); }
            ticksUntilGreenPulse--;
            if (ticksUntilGreenPulse <= 0) { SpawnGreenPulse(); ResetGreenPulseTimer(); }
        }

        private void SpawnAcidCloud()
        {
            if (Props.acidCloudFleck == null) return;
            Map map = parent.Map;

            // 50% centre cell, 50% any cardinal or diagonal neighbour.
            IntVec3 cell;
            if (Rand.Chance(0.5f))
            {
                cell = parent.Position;
            }
            else
            {
                // Only in-bounds neighbours are candidates, so a pool at the map edge has fewer.
                // If none qualify, the cloud falls back to the centre cell.
                List<IntVec3> valid = new List<IntVec3>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        IntVec3 c = new IntVec3(parent.Position.x + dx, 0, parent.Position.z + dz);
                        if (c.InBounds(map)) valid.Add(c);
                    }
                cell = valid.Count > 0 ? valid.RandomElement() : parent.Position;
            }

            // Adds up to 0.2 cells of jitter on x and z, and the scale is drawn from 0.8 to 1.2,
            // so repeated clouds do not land on one exact point.
            Vector3 spawnPos = cell.ToVector3Shifted()
                + new Vector3(Rand.Range(-0.2f, 0.2f), 0f,
                              Rand.Range(-0.2f, 0.2f));
            FleckMaker.Static(spawnPos, map, Props.acidCloudFleck, Rand.Range(0.8f, 1.2f));
        }

        private void SpawnDenseMist()
        {
            if (Props.denseMistFleck == null) return;
            FleckMaker.Static(parent.Position.ToVector3Shifted(), parent.Map,
                Props.denseMistFleck, Rand.Range(0.5f, 0.8f));
        }

        private void SpawnGreenPulse()
        {
            if (Props.greenPulseFleck == null) return;
            FleckMaker.Static(parent.Position.ToVector3Shifted(), parent.Map,
                Props.greenPulseFleck, Rand.Range(0.6f, 1f));
        }

        // ── Pool behaviour ─────────────────────────────────────────────────

        private bool AnyPawnOnTile()
        {
            // Only the pool's own cell counts here; pawns beside it are handled by
            // ApplyAdjacentToxicBuildup.
            List<Thing> things = parent.Position.GetThingList(parent.Map);
            for (int i = 0; i < things.Count; i++)
            {
                Pawn p = things[i] as Pawn;
                if (p != null && !p.Dead) return true;
            }
            return false;
        }

        private void DoAcidBurnTick()
        {
            Map map = parent.Map;
            IntVec3 pos = parent.Position;
            // If the def gives no damageDef, the burn uses AcidBurn.
            DamageDef dmgDef = Props.damageDef ?? DamageDefOf.AcidBurn;

            bool anyHit = false;
            // Copied with ToList because TakeDamage can kill a pawn and change the cell's thing
            // list while the loop is still walking it.
            List<Thing> things = parent.Position.GetThingList(map).ToList();
            for (int i = 0; i < things.Count; i++)
            {
                Pawn p = things[i] as Pawn;
                if (p != null && !p.Dead)
                {
                    // Each pawn rolls its own amount from damageRange, so two pawns in the pool
                    // can take different damage on the same tick.
                    int amount = Props.damageRange.RandomInRange;
                    p.TakeDamage(new DamageInfo(dmgDef, amount, 0f, -1f, parent));
                    // At least one pawn was hit, which gates all the follow-up effects below.
                    anyHit = true;
                }
            }

            if (anyHit)
            {
                (parent as Building_AnomalyHazard)?.TriggerWildAnimalPanic();

                // Toxic burst VFX centred on the parent tile.
                EffecterDef toxicImpact = DefDatabase<EffecterDef>.GetNamedSilentFail("Impact_Toxic");
                if (toxicImpact != null)
                {
                    // Spawned, triggered once and cleaned up at once, which gives a single burst
                    // rather than a lasting effect.
                    Effecter fx = toxicImpact.Spawn(pos, map, 1f);
                    TargetInfo t = new TargetInfo(pos, map, false);
                    fx.Trigger(t, t);
                    fx.Cleanup();
                }

                // The toggle flips even when the chosen sound is null. If only burnSoundA is set,
                // every other burn is silent.
                SoundDef sfx = burnSoundToggle ? Props.burnSoundA : Props.burnSoundB;
                if (sfx != null) sfx.PlayOneShot(new TargetInfo(pos, map, false));
                burnSoundToggle = !burnSoundToggle;

                SpawnFilthOnAdjacent();
            }
        }

        private void ApplyAdjacentToxicBuildup()
        {
            // The props' hediff takes priority. Otherwise ToxicBuildup is looked up by name, and
            // if neither exists the method does nothing.
            HediffDef toxicDef = Props.adjacentToxicHediff
                ?? DefDatabase<HediffDef>.GetNamedSilentFail("ToxicBuildup");
            if (toxicDef == null) return;

            Map map = parent.Map;
            IntVec3 pos = parent.Position;

            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    IntVec3 c = new IntVec3(pos.x + dx, 0, pos.z + dz);
                    if (!c.InBounds(map)) continue;

                    List<Thing> things = c.GetThingList(map);
                    for (int i = 0; i < things.Count; i++)
                    {
                        Pawn p = things[i] as Pawn;
                        if (p != null && !p.Dead)
                        {
                            // Adds adjacentToxicSeverity once per interval, so severity keeps
                            // rising for as long as the pawn stays in one of the eight cells. Each
                            // pawn found also gets its own small cloud.
                            HealthUtility.AdjustSeverity(p, toxicDef, Props.adjacentToxicSeverity);
                            if (Props.acidCloudFleck != null)
                            {
                                // Small burst of dormant acid cloud on the exposed tile —
                                // smaller than the main cloud so the core is still visible.
                                FleckMaker.Static(
                                    c.ToVector3Shifted()
                                        + new Vector3(Rand.Range(-0.1f, 0.1f), 0f,
                                                      Rand.Range(-0.1f, 0.1f)),
                                    map, Props.acidCloudFleck, 0.4f);
                            }
                        }
                    }
                }
        }

        // One spent-acid filth spawned on a random walkable adjacent cell per acid tick.
        private void SpawnFilthOnAdjacent()
        {
            Map map = parent.Map;
            List<IntVec3> valid = new List<IntVec3>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    IntVec3 c = new IntVec3(parent.Position.x + dx, 0, parent.Position.z + dz);
                    // Cells must be in bounds and walkable, so impassable neighbours never get
                    // filth. A pool with no walkable neighbour spawns none, and nothing spawns if
                    // the filth def is missing.
                    if (c.InBounds(map) && c.Walkable(map)) valid.Add(c);
                }
            if (valid.Count == 0) return;

            ThingDef filthDef = DefDatabase<ThingDef>.GetNamedSilentFail("Filth_SpentAcid");
            if (filthDef != null)
            {
                Thing filth = ThingMaker.MakeThing(filthDef);
                GenSpawn.Spawn(filth, valid.RandomElement(), map);
            }
        }

        // ── Sustainers ────────────────────────────────────────────────────

        private void UpdateSustainers()
        {
            // With no spawned parent on a map there is nowhere to play the sound, so any running
            // sustainer is ended.
            if (parent == null || !parent.Spawned || parent.Map == null)
            {
                EndSustainer(ref idleSustainer);
                return;
            }
            if (Props.idleSustainerSound != null && IsIdleSpeaker())
            {
                // Starts a sound only when none is running, so a speaker keeps one sustainer
                // across ticks instead of stacking new ones.
                if (idleSustainer == null) idleSustainer = StartSustainer(Props.idleSustainerSound);
            }
            else
            {
                // Reached when no idle sound is configured or when another pool in range outranks
                // this one.
                EndSustainer(ref idleSustainer);
            }
        }

        // Only the lowest-thingIDNumber fruit-punch in the cluster plays the sound.
        private bool IsIdleSpeaker()
        {
            Map map = parent.Map;
            if (map == null) return false;
            // Compares squared horizontal distance with the squared radius. With a radius of 15
            // the limit is 225, so an offset of (10, 10) gives 200 and counts as in range.
            int radiusSq = Props.idleClusterRadius * Props.idleClusterRadius;
            int myId = parent.thingIDNumber;
            IntVec3 myPos = parent.Position;
            List<Thing> others = map.listerThings.ThingsOfDef(parent.def);
            for (int i = 0; i < others.Count; i++)
            {
                Thing other = others[i];
                if (other == parent) continue;
                // A pool stays silent if any other pool of the same def with a lower thingIDNumber
                // lies within the radius. Higher IDs never silence it.
                if (other.thingIDNumber >= myId) continue;
                if ((other.Position - myPos).LengthHorizontalSquared > radiusSq) continue;
                // Things of the same def without this comp are ignored, so they cannot silence
                // this pool.
                if (other.TryGetComp<CompFruitPunchAnomaly>() == null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// MaintenanceType.None means the sustainer needs no per-tick Maintain calls; it lasts
        /// until EndSustainer ends it.
        /// </summary>
        private Sustainer StartSustainer(SoundDef def)
        {
            SoundInfo info = SoundInfo.InMap(
                new TargetInfo(parent.Position, parent.Map, false), MaintenanceType.None);
            return def.TrySpawnSustainer(info);
        }

        /// <summary>
        /// Static and taking a ref, so it clears whichever field is passed and lets the next
        /// UpdateSustainers start a new sound.
        /// </summary>
        private static void EndSustainer(ref Sustainer sus)
        {
            if (sus != null) { sus.End(); sus = null; }
        }

        // ── Timer helpers ──────────────────────────────────────────────────

        private void ResetAcidCloudTimer() =>
            ticksUntilAcidCloud = Rand.Range(Props.acidCloudIntervalMin, Props.acidCloudIntervalMax);

        /// <summary>
        /// Each reset draws a fresh interval between the props' min and max, so the spacing between
        /// effects changes every time.
        /// </summary>
        private void ResetDenseMistTimer() =>
            ticksUntilDenseMist = Rand.Range(Props.denseMistIntervalMin, Props.denseMistIntervalMax);

        private void ResetGreenPulseTimer() =>
            ticksUntilGreenPulse = Rand.Range(Props.greenPulseIntervalMin, Props.greenPulseIntervalMax);

        // ── Save / load ────────────────────────────────────────────────────

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref ticksUntilAcidCloud,    "ticksUntilAcidCloud",    0);
            Scribe_Values.Look(ref ticksUntilDenseMist,    "ticksUntilDenseMist",    0);
            Scribe_Values.Look(ref ticksUntilGreenPulse,   "ticksUntilGreenPulse",   0);
            Scribe_Values.Look(ref ticksUntilDamage,       "ticksUntilDamage",       0);
            Scribe_Values.Look(ref ticksUntilAdjacentToxic, "ticksUntilAdjacentToxic", 0);
            // The sustainer is not saved; UpdateSustainers starts it again from PostSpawnSetup.
            // The toggle is not reset on spawn, so the A/B alternation carries over a save.
            Scribe_Values.Look(ref burnSoundToggle,        "burnSoundToggle",        false);
        }

        /// <summary>
        /// Fixed text in the inspect pane, whatever the pool's state.
        /// </summary>
        public override string CompInspectStringExtra()
        {
            return "Acid pool — danger!";
        }
    }
}

/*
 * Drives a roaming gas cloud built on CompPatrollingAnomaly. Each tick it adds the parent's cell
 * to a short, most-recent-first trail when the position changes, and runs random timers for
 * ambient flecks at the parent's draw position. On a fixed interval it raises toxic buildup on
 * pawns in the eight cells around its current position, and then it calls the base tick. It
 * overrides the base class's hooks so that pawn detection and burning cover every cell within one
 * step of any trail cell. A burn that hits someone fills that whole zone with acid clouds and adds
 * a toxic burst, an alternating sound and one filth beside the cloud. Def lookups are cached in
 * static fields shared by all instances, and the trail, last position, timers and sound toggle are
 * saved.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    // WHAT:     Behaviour component for the gas cloud anomaly. Leaves a toxic trail,
    //           poisons pawns beside it, and bursts into a toxic cloud when a pawn
    //           enters its danger zone.
    // NOTES:    lastPosition is used to detect that a new tile was entered so each
    //           cell is recorded exactly once rather than every tick.
    //           recentCells keeps the last TrailLength cells, most recent first; their
    //           3x3 neighbourhoods form the danger zone.
    public class CompGasAnomaly : CompPatrollingAnomaly
    {
        /// <summary>
        /// Caps the trail length. Twelve trail cells in a straight line give a 3 by 14 zone, or 42
        /// cells, and twelve scattered cells could give up to 108.
        /// </summary>
        private const int TrailLength = 12;

        private List<IntVec3> recentCells = new List<IntVec3>();
        /// <summary>
        /// Starts as IntVec3.Invalid. A fresh spawn sets it to the spawn cell, and loading restores
        /// the saved value.
        /// </summary>
        private IntVec3 lastPosition = IntVec3.Invalid;

        /// <summary>
        /// Static caches shared by every gas cloud. Each property below looks its def up by name on
        /// first use. A null result is not kept, so the lookup repeats on every access while the
        /// def is missing.
        /// </summary>
        private static FleckDef cachedAcidCloud;
        private static FleckDef cachedDenseMist;
        private static FleckDef cachedGreenPulse;
        private static HediffDef cachedToxicBuildup;
        private static ThingDef cachedFilthSpentAcid;
        private static EffecterDef cachedImpactToxic;

        private static FleckDef AcidCloudDef =>
            cachedAcidCloud ?? (cachedAcidCloud = DefDatabase<FleckDef>.GetNamedSilentFail("AcidCloud"));
        private static FleckDef DenseMistDef =>
            cachedDenseMist ?? (cachedDenseMist = DefDatabase<FleckDef>.GetNamedSilentFail("Fleck_AcidSpitLaunchedDenseMist"));
        private static FleckDef GreenPulseDef =>
            cachedGreenPulse ?? (cachedGreenPulse = DefDatabase<FleckDef>.GetNamedSilentFail("BandNodeGreenPulse"));
        private static HediffDef ToxicBuildupDef =>
            cachedToxicBuildup ?? (cachedToxicBuildup = DefDatabase<HediffDef>.GetNamedSilentFail("ToxicBuildup"));
        private static ThingDef FilthSpentAcidDef =>
            cachedFilthSpentAcid ?? (cachedFilthSpentAcid = DefDatabase<ThingDef>.GetNamedSilentFail("Filth_SpentAcid"));
        private static EffecterDef ImpactToxicDef =>
            cachedImpactToxic ?? (cachedImpactToxic = DefDatabase<EffecterDef>.GetNamedSilentFail("Impact_Toxic"));

        /// <summary>
        /// Gas-specific settings; the def must use CompProperties_GasAnomaly or this cast throws.
        /// Damage, interval and trail scale still come from the base Props.
        /// </summary>
        public CompProperties_GasAnomaly PropsGas
        {
            get { return (CompProperties_GasAnomaly)props; }
        }

        // ── PRIVATE STATE ──────────────────────────────────────────────────
        private int ticksUntilAcidCloud;
        private int ticksUntilDenseMist;
        private int ticksUntilGreenPulse;
        /// <summary>
        /// Counts down to the next adjacent buildup pass and refills from the base props'
        /// damageIntervalTicks.
        /// </summary>
        private int ticksUntilAdjacentToxic;
        /// <summary>
        /// Starts false, so the first burn plays burnSoundB. It flips on every burn that hits a
        /// pawn, even when the chosen sound is null.
        /// </summary>
        private bool burnSoundToggle;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // A load keeps the saved timers.
            if (!respawningAfterLoad)
            {
                ResetAcidCloudTimer();
                ResetDenseMistTimer();
                ResetGreenPulseTimer();
                // The first buildup pass comes one full interval after spawn.
                ticksUntilAdjacentToxic = Props.damageIntervalTicks;
                // A fresh spawn seeds the trail with the spawn cell, so the zone around the cloud
                // is live before it first moves. After a load, the saved trail and lastPosition
                // are kept instead.
                lastPosition = parent.Position;
                recentCells.Add(parent.Position);
            }
        }

        public override void CompTick()
        {
            if (parent == null || !parent.Spawned) return;

            // Record a new cell to the danger trail when the parent moves to a new tile.
            // We insert at [0] (most-recent first) so each index represents how long ago
            // that cell was visited.
            if (parent.Position != lastPosition)
            {
                recentCells.Insert(0, parent.Position);
                // Once the trail is full, the next insert makes 13 entries, and RemoveAt(12) drops
                // the oldest so the count stays at 12.
                if (recentCells.Count > TrailLength)
                    recentCells.RemoveAt(TrailLength);
                // A cloud that stays put adds no new entries. Going back to an earlier cell does
                // add it again, so one cell can appear twice in the trail until GetDangerCells
                // merges it.
                lastPosition = parent.Position;
            }

            // Passive gas emission — spawns acid clouds, dense mist and green pulses
            // around the anomaly on its normal tick cycle.
            TickDormantVisuals();

            // Applies ToxicBuildup to any pawn in the 8 cells around the anomaly.
            // Runs off damageIntervalTicks.
            ticksUntilAdjacentToxic--;
            if (ticksUntilAdjacentToxic <= 0)
            {
                ApplyAdjacentToxicBuildup();
                ticksUntilAdjacentToxic = Props.damageIntervalTicks;
            }

            // Runs last, when the trail already includes the current cell.
            base.CompTick();
        }

        // ── Dormant visuals ────────────────────────────────────────────────

        private void TickDormantVisuals()
        {
            // Each timer fires on its own and is then refilled with a new random interval, so
            // several effects can land on the same tick.
            ticksUntilAcidCloud--;
            if (ticksUntilAcidCloud <= 0)
            {
                SpawnAcidCloud();
                ResetAcidCloudTimer();
            }

            ticksUntilDenseMist--;
            if (ticksUntilDenseMist <= 0)
            {
                SpawnDenseMist();
                ResetDenseMistTimer();
            }

            ticksUntilGreenPulse--;
            if (ticksUntilGreenPulse <= 0)
            {
                SpawnGreenPulse();
                ResetGreenPulseTimer();
            }
        }

        // Spawns around the parent's draw position: 50% chance of a wide jitter,
        // 50% chance of a tight one.
        private void SpawnAcidCloud()
        {
            if (AcidCloudDef == null) return;
            Map map = parent.Map;
            Vector3 basePos = parent.DrawPos;

            Vector3 jitter = Rand.Chance(0.5f)
                ? basePos + new Vector3(Rand.Range(-0.8f, 0.8f), 0f, Rand.Range(-0.8f, 0.8f))
                : basePos + new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));

            FleckMaker.Static(jitter, map, AcidCloudDef, Rand.Range(0.7f, 1.2f));
        }

        private void SpawnDenseMist()
        {
            if (DenseMistDef == null) return;
            // Uses DrawPos rather than a cell centre, so the mist sits wherever the cloud is
            // drawn.
            FleckMaker.Static(parent.DrawPos, parent.Map,
                DenseMistDef, Rand.Range(0.5f, 0.9f));
        }

        private void SpawnGreenPulse()
        {
            if (GreenPulseDef == null) return;
            FleckMaker.Static(parent.DrawPos, parent.Map,
                GreenPulseDef, Rand.Range(0.5f, 0.9f));
        }

        // ── Cloud danger detection ────────────────────────────────────────

        // Checks all remembered cells plus their 3x3 neighbourhoods for pawns.
        protected override bool AnyPawnOnTile()
        {
            // Returns at the first living pawn found. HashSet order does not matter, because any
            // single pawn gives the same result.
            Map map = parent.Map;
            foreach (IntVec3 cell in GetDangerCells())
            {
                List<Thing> things = cell.GetThingList(map);
                for (int i = 0; i < things.Count; i++)
                {
                    Pawn p = things[i] as Pawn;
                    if (p != null && !p.Dead) return true;
                }
            }
            return false;
        }

        // Returns all cells in the danger zone: each trail cell expanded to its full
        // 3x3 neighbourhood.
        // A HashSet ensures no cell is processed more than once.
        private HashSet<IntVec3> GetDangerCells()
        {
            var cells = new HashSet<IntVec3>();
            Map map = parent.Map;

            foreach (IntVec3 trailCell in recentCells)
            {
                // A trail cell off the map is skipped along with its whole neighbourhood. An
                // in-bounds trail cell at the edge keeps only its in-bounds neighbours.
                if (!trailCell.InBounds(map)) continue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        IntVec3 c = new IntVec3(trailCell.x + dx, 0, trailCell.z + dz);
                        if (c.InBounds(map)) cells.Add(c);
                    }
            }

            return cells;
        }

        // ── Movement hooks ────────────────────────────────────────────────

        protected override void SpawnTrailFlecks()
        {
            if (AcidCloudDef == null) return;
            Map map = parent.Map;
            Vector3 parentPos = parent.DrawPos;

            // Trail dots use AcidCloud, and their count comes from PropsGas.trailFleckCount. With
            // trailFleckScale 1, each fleck is scaled between 0.7 and 1.1.
            for (int i = 0; i < PropsGas.trailFleckCount; i++)
            {
                Vector3 jitter = new Vector3(
                    Rand.Range(-0.3f, 0.3f), 0f,
                    Rand.Range(-0.3f, 0.3f));
                FleckMaker.Static(
                    parentPos + jitter,
                    map,
                    AcidCloudDef,
                    Props.trailFleckScale * Rand.Range(0.7f, 1.1f));
            }
        }

        // ── Burn damage and adjacent effects ──────────────────────────────

        protected override void ApplyDamageToOccupants()
        {
            Map map = parent.Map;
            // The damage def comes from the base props, and a null damageDef falls back to
            // AcidBurn.
            DamageDef dmgDef = Props.damageDef ?? DamageDefOf.AcidBurn;

            // Gather all unique pawns from the full 3x3 zone — avoids hitting the
            // same pawn multiple times if they occupy multiple danger cells.
            HashSet<IntVec3> dangerCells = GetDangerCells();
            HashSet<Pawn> toHit = new HashSet<Pawn>();
            foreach (IntVec3 cell in dangerCells)
            {
                // Copied with ToList because a pawn killed by TakeDamage changes this cell's list
                // while the loop is running.
                List<Thing> things = cell.GetThingList(map).ToList();
                for (int i = 0; i < things.Count; i++)
                {
                    Pawn p = things[i] as Pawn;
                    if (p == null || p.Dead || !toHit.Add(p)) continue;

                    // Each pawn rolls its own amount. With a range of 1 to 3, two pawns can take 1
                    // and 3 in the same pass.
                    int amount = Props.damageRange.RandomInRange;
                    p.TakeDamage(new DamageInfo(dmgDef, amount, 0f, -1f, parent));
                }
            }

            // All follow-up effects need at least one pawn to have been hit; an empty zone
            // produces none of them.
            if (toHit.Count > 0)
            {
                (parent as Thing_PatrollingAnomaly)?.TriggerWildAnimalPanic();

                // Reuses the danger set already built, so the clouds land on exactly the cells
                // that were checked.
                SpawnGasCloudOnCells(dangerCells);

                // Toxic burst VFX centred on the parent tile.
                if (ImpactToxicDef != null)
                {
                    // Spawned, triggered once and cleaned up at once, which gives a single burst.
                    Effecter fx = ImpactToxicDef.Spawn(parent.Position, map, 1f);
                    TargetInfo t = new TargetInfo(parent.Position, map, false);
                    fx.Trigger(t, t);
                    fx.Cleanup();
                }

                // The sound pair comes from PropsGas. If only one sound is set, every other burn
                // is silent because the toggle still flips.
                SoundDef sfx = burnSoundToggle ? PropsGas.burnSoundA : PropsGas.burnSoundB;
                if (sfx != null) sfx.PlayOneShot(new TargetInfo(parent.Position, map, false));
                burnSoundToggle = !burnSoundToggle;

                SpawnFilthOnAdjacent();
            }
        }

        // Spawn 1-2 AcidCloud flecks on each danger cell when a pawn is burned.
        private void SpawnGasCloudOnCells(HashSet<IntVec3> cells)
        {
            if (AcidCloudDef == null) return;
            Map map = parent.Map;
            foreach (IntVec3 cell in cells)
            {
                if (!cell.InBounds(map)) continue;
                int count = Rand.Range(1, 3);
                for (int i = 0; i < count; i++)
                {
                    Vector3 pos = cell.ToVector3Shifted()
                        + new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
                    FleckMaker.Static(pos, map, AcidCloudDef, Rand.Range(0.5f, 0.9f));
                }
            }
        }

        // Applies ToxicBuildup to any pawn in the 8 cells adjacent to the parent.
        // Severity accumulates across consecutive ticks, so standing beside the gas cloud
        // long enough will push a pawn into Toxic Poisoning even without touching it.
        private void ApplyAdjacentToxicBuildup()
        {
            if (ToxicBuildupDef == null) return;
            Map map = parent.Map;
            IntVec3 pos = parent.Position;

            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    // The centre cell is skipped, so only the eight neighbours of the current
                    // position are poisoned here, not older trail cells.
                    if (dx == 0 && dz == 0) continue;
                    IntVec3 c = new IntVec3(pos.x + dx, 0, pos.z + dz);
                    if (!c.InBounds(map)) continue;

                    List<Thing> things = c.GetThingList(map);
                    for (int i = 0; i < things.Count; i++)
                    {
                        Pawn p = things[i] as Pawn;
                        if (p != null && !p.Dead)
                        {
                            // Each pass adds PropsGas.adjacentToxicSeverity. For example, 0.02
                            // every 30 ticks adds 0.2 over 300 ticks of standing beside the cloud.
                            HealthUtility.AdjustSeverity(p, ToxicBuildupDef, PropsGas.adjacentToxicSeverity);
                            if (AcidCloudDef != null)
                            {
                                // Small burst of dormant acid cloud on the exposed tile.
                                FleckMaker.Static(
                                    c.ToVector3Shifted()
                                        + new Vector3(Rand.Range(-0.1f, 0.1f), 0f,
                                                      Rand.Range(-0.1f, 0.1f)),
                                    map, AcidCloudDef, 0.35f);
                            }
                        }
                    }
                }
        }

        // One spent-acid filth spawned on a random walkable adjacent cell per burn tick.
        private void SpawnFilthOnAdjacent()
        {
            // The def is checked before the candidate list is built. A cloud with no walkable
            // in-bounds neighbour spawns nothing.
            if (FilthSpentAcidDef == null) return;
            Map map = parent.Map;
            List<IntVec3> valid = new List<IntVec3>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    IntVec3 c = new IntVec3(parent.Position.x + dx, 0, parent.Position.z + dz);
                    if (c.InBounds(map) && c.Walkable(map)) valid.Add(c);
                }
            if (valid.Count == 0) return;
            Thing filth = ThingMaker.MakeThing(FilthSpentAcidDef);
            GenSpawn.Spawn(filth, valid.RandomElement(), map);
        }

        // ── Timer helpers ──────────────────────────────────────────────────

        private void ResetAcidCloudTimer() =>
            ticksUntilAcidCloud = Rand.Range(PropsGas.acidCloudIntervalMin, PropsGas.acidCloudIntervalMax);

        /// <summary>
        /// Each reset draws a new interval between the PropsGas min and max.
        /// </summary>
        private void ResetDenseMistTimer() =>
            ticksUntilDenseMist = Rand.Range(PropsGas.denseMistIntervalMin, PropsGas.denseMistIntervalMax);

        private void ResetGreenPulseTimer() =>
            ticksUntilGreenPulse = Rand.Range(PropsGas.greenPulseIntervalMin, PropsGas.greenPulseIntervalMax);

        // ── Save / load ────────────────────────────────────────────────────

        public override void PostExposeData()
        {
            base.PostExposeData();
            // The trail is saved by value. Together with lastPosition, it lets a loaded cloud keep
            // its danger zone, because PostSpawnSetup seeds the trail only on a fresh spawn.
            Scribe_Collections.Look(ref recentCells, "recentCells",
                LookMode.Value);
            recentCells ??= new List<IntVec3>();
            Scribe_Values.Look(ref lastPosition, "lastPosition", IntVec3.Invalid);
            Scribe_Values.Look(ref ticksUntilAcidCloud,    "ticksUntilAcidCloud",    0);
            Scribe_Values.Look(ref ticksUntilDenseMist,    "ticksUntilDenseMist",    0);
            Scribe_Values.Look(ref ticksUntilGreenPulse,   "ticksUntilGreenPulse",   0);
            Scribe_Values.Look(ref ticksUntilAdjacentToxic,"ticksUntilAdjacentToxic",0);
            // PostSpawnSetup does not reset the toggle, so the A/B alternation carries over a
            // save.
            Scribe_Values.Look(ref burnSoundToggle,        "burnSoundToggle",       false);
        }
    }
}

/*
 * Base building for anomaly hazards. It makes faction pawns that are neither drafted nor hostile
 * to the player treat the anomaly as costly, dangerous ground. It also emits occasional cosmetic
 * distortion flecks and exposes a cooldown-gated wild-animal panic that the burner comp calls when
 * it flares. SpawnSetup clears any faction, starts the pulse countdown and removes the building if
 * it is freshly placed on water. Tick counts the pulse down and lets only one anomaly per tight
 * cluster emit. ShouldAvoid drives the path-find cost, walk cost and danger check, and
 * DangerRadius is the virtual hook that widens GetOccupiedRect.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    public class Building_AnomalyHazard : Building, IPathFindCostProvider
    {
        // Random ticks between distortion-pulse flecks.
        // 600–1200 ticks = 10–20 seconds.
        private const int DistortionPulseIntervalMin = 600;
        private const int DistortionPulseIntervalMax = 1200;
        // Radius within which a neighbouring AnomalyHazard steals distortion-pulse
        // responsibility, so overlapping blobs don't double-pulse.
        private const int DistortionPulseClusterRadius = 4;

        private int ticksUntilDistortionPulse;
        // Earliest tick at which the next wild-animal panic may fire.
        private int nextAnimalPanicTick;

        // Pathfinding costs applied to pawns that belong to a faction, aren't
        // drafted and aren't hostile to the player. Drafted pawns and hostiles
        // ignore them so anomaly blobs don't gridlock the map.
        private const ushort FriendlyPathFindCost = 300;
        private const ushort FriendlyPathWalkCost = 40;

        public override void ExposeData()
        {
            base.ExposeData();
            // Only the panic cooldown is saved. The pulse countdown is re-randomized on every
            // spawn, including after a load.
            Scribe_Values.Look(ref nextAnimalPanicTick, "nextAnimalPanicTick", 0);
        }

        private void ResetDistortionPulseTimer()
        {
            ticksUntilDistortionPulse = Rand.Range(DistortionPulseIntervalMin,
                                                   DistortionPulseIntervalMax);
        }

        // True iff this anomaly has no AnomalyHazard with a smaller thingID within
        // DistortionPulseClusterRadius — that way overlapping blobs only ever
        // pulse from one source.
        private bool IsDistortionSpeaker()
        {
            Map map = Map;
            if (map == null) return false;

            // Compares squared distances to avoid square roots. Radius 4 gives 16, so an offset of
            // (3,3) at 18 is outside the cluster while (4,0) at 16 is inside.
            int radiusSq = DistortionPulseClusterRadius * DistortionPulseClusterRadius;
            int myId = thingIDNumber;
            IntVec3 myPos = Position;

            List<Building> all = map.listerBuildings.allBuildingsNonColonist;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == this) continue;
                if (!(all[i] is Building_AnomalyHazard other)) continue;
                // Chain example: IDs 101, 105 and 140 on a line at x = 0, 4 and 8. 105 defers to
                // 101 and 140 defers to 105, so 140 stays silent even though 101 is eight cells
                // away.
                if (other.thingIDNumber >= myId) continue;
                if ((other.Position - myPos).LengthHorizontalSquared > radiusSq) continue;
                // A nearby anomaly with a lower ID is the designated speaker
                // for this cluster — stay silent.
                return false;
            }
            return true;
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            // Anomalies belong to no faction; clear any faction on every spawn.
            if (Faction != null)
            {
                // Cleared before base.SpawnSetup, so the spawn runs with no faction set.
                SetFactionDirect(null);
            }

            base.SpawnSetup(map, respawningAfterLoad);
            ResetDistortionPulseTimer();

            // Checked only on a fresh spawn, not on load. The message is shown and the building is
            // removed right after it has spawned.
            if (!respawningAfterLoad && Position.GetTerrain(map).IsWater)
            {
                Messages.Message(
                    "Anomaly cannot exist on water or marsh.",
                    new LookTargets(Position, map),
                    MessageTypeDefOf.RejectInput,
                    historical: false);
                Destroy(DestroyMode.Vanish);
            }
        }

        // Cell radius by which GetOccupiedRect expands the footprint.
        // Vortex overrides to 4.
        protected virtual int DangerRadius => 1;

        public ushort PathFindCostFor(Pawn p)
        {
            // The higher path-find cost steers route choice away from the anomaly, while the walk
            // cost of 40 applies to pawns that still cross. Both are 0 for anyone ShouldAvoid
            // exempts.
            return ShouldAvoid(p) ? FriendlyPathFindCost : (ushort)0;
        }

        public override ushort PathWalkCostFor(Pawn p)
        {
            return ShouldAvoid(p) ? FriendlyPathWalkCost : (ushort)0;
        }

        public override bool IsDangerousFor(Pawn p)
        {
            return ShouldAvoid(p);
        }

        public CellRect GetOccupiedRect()
        {
            // Example: a 1×1 anomaly at (10,10) with radius 1 spans x and z from 9 to 11, a 3×3
            // rect. The Vortex radius of 4 spans 6 to 14, a 9×9 rect.
            return this.OccupiedRect().ExpandedBy(DangerRadius);
        }

        protected override void Tick()
        {
            base.Tick();

            if (!Spawned || Map == null) return;

            // Distortion pulse: occasionally spawn a shimmer fleck near the
            // anomaly. Purely cosmetic. Only the lowest thingID in each
            // tightly-packed cluster speaks, so the mote rate stays sane.
            ticksUntilDistortionPulse--;
            if (ticksUntilDistortionPulse <= 0)
            {
                if (IsDistortionSpeaker())
                {
                    FleckDef fleck = DefDatabase<FleckDef>.GetNamedSilentFail("DistortionPulse");
                    if (fleck != null)
                    {
                        Vector3 center = Position.ToVector3Shifted();
                        Vector3 jitter = new Vector3(Rand.Range(-0.2f, 0.2f), 0f, Rand.Range(-0.2f, 0.2f));
                        FleckMaker.Static(center + jitter, Map, fleck, Rand.Range(0.6f, 1f));
                    }
                }
                // Reset whether or not this anomaly is the speaker, so silent anomalies recheck on
                // the same 600–1200 tick cadence.
                ResetDistortionPulseTimer();
            }
        }

        // Cell radius within which wild animals flee when the anomaly triggers.
        protected virtual int AnimalPanicRadius => 8;

        // Makes wild animals near the anomaly flee. A 300-tick cooldown keeps
        // it from firing repeatedly.
        public void TriggerWildAnimalPanic()
        {
            TriggerWildAnimalPanic(this, AnimalPanicRadius, ref nextAnimalPanicTick);
        }

        // The panic rule shared with Thing_PatrollingAnomaly: wild animals within radius of the
        // source flee, at most once per cooldown stamped in nextAnimalPanicTick.
        internal static void TriggerWildAnimalPanic(Thing source, int radius, ref int nextAnimalPanicTick)
        {
            int tick = Find.TickManager.TicksGame;
            if (tick < nextAnimalPanicTick) return;
            // The cooldown is stamped before the scan, so a panic at tick 5000 blocks further
            // panics until tick 5300.
            nextAnimalPanicTick = tick + 300;

            Map map = source.Map;
            if (map == null) return;

            int rSq = radius * radius;
            IntVec3 center = source.Position;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // Circular test on squared offsets: with radius 8, (8,0) at 64 is included but
                    // (6,6) at 72 is not.
                    if (dx * dx + dz * dz > rSq) continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map)) continue;
                    List<Thing> things = cell.GetThingList(map);
                    for (int i = 0; i < things.Count; i++)
                    {
                        // Only factionless, living, standing animals count, so tamed animals and
                        // faction pawns are never made to flee.
                        if (things[i] is Pawn p
                            && p.Faction == null
                            && p.RaceProps.Animal
                            && !p.Dead
                            && !p.Downed
                            // Don't restart the flee of animals already fleeing.
                            && p.CurJobDef != JobDefOf.Flee)
                        {
                            p.mindState.StartFleeingBecauseOfPawnAction(source);
                        }
                    }
                }
            }
        }

        // PathFindCost / PathWalkCost / IsDangerousFor are all driven off this.
        // Drafted pawns, factionless pawns and pawns hostile to the player
        // bypass, so they move freely across anomalies.
        private static bool ShouldAvoid(Pawn p)
        {
            if (p == null) return false;
            if (p.Drafted) return false;
            if (p.Faction == null) return false;
            if (p.Faction.HostileTo(Faction.OfPlayer)) return false;
            return true;
        }
    }
}

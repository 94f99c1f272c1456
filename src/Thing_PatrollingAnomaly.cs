/*
 * A moving anomaly. It picks a destination among standable, non-water cells within PatrolRadius
 * and steps toward it one cell at a time at its comp props' moveSpeed, in cells per second at 60
 * ticks a second. DrawPos slides between the current cell and the next one, while Position jumps
 * when a step completes, so the comps' cell checks follow it. A blocked step or an arrival picks a
 * new destination. Its wild-animal panic shares Building_AnomalyHazard's rule and cooldown.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    public class Thing_PatrollingAnomaly : ThingWithComps
    {
        private const int PatrolRadius = 10;
        private const int DestinationAttempts = 20;
        private const int AnimalPanicRadius = 8;

        private IntVec3 destination = IntVec3.Invalid;
        private IntVec3 nextCell = IntVec3.Invalid;
        // Fraction of the step to nextCell already covered, 0 to 1.
        private float stepProgress;
        private int nextAnimalPanicTick;

        private float MoveSpeed => this.TryGetComp<CompPatrollingAnomaly>()?.Props.moveSpeed ?? 0f;

        public override Vector3 DrawPos
        {
            get
            {
                Vector3 from = Position.ToVector3Shifted();
                if (!nextCell.IsValid) return from;
                return from + (nextCell.ToVector3Shifted() - from) * stepProgress;
            }
        }

        public void TriggerWildAnimalPanic()
        {
            Building_AnomalyHazard.TriggerWildAnimalPanic(this, AnimalPanicRadius, ref nextAnimalPanicTick);
        }

        protected override void Tick()
        {
            base.Tick();
            if (!Spawned || MoveSpeed <= 0f) return;

            if (!nextCell.IsValid && !TryPickNextCell())
                return;
            stepProgress += MoveSpeed / 60f;
            if (stepProgress < 1f) return;

            stepProgress = 0f;
            Position = nextCell;
            nextCell = IntVec3.Invalid;
        }

        // Sets nextCell one step toward the destination, choosing a new destination on arrival or
        // when the step is blocked. False when no step can be taken this tick.
        private bool TryPickNextCell()
        {
            if (!destination.IsValid || destination == Position)
                destination = FindDestination();
            if (!destination.IsValid) return false;

            IntVec3 d = destination - Position;
            IntVec3 step = Position + new IntVec3(System.Math.Sign(d.x), 0, System.Math.Sign(d.z));
            if (!CanPatrol(step, Map))
            {
                destination = IntVec3.Invalid;
                return false;
            }
            nextCell = step;
            return true;
        }

        private IntVec3 FindDestination()
        {
            for (int i = 0; i < DestinationAttempts; i++)
            {
                IntVec3 c = Position + new IntVec3(Rand.Range(-PatrolRadius, PatrolRadius + 1), 0,
                                                   Rand.Range(-PatrolRadius, PatrolRadius + 1));
                if (c != Position && CanPatrol(c, Map)) return c;
            }
            return IntVec3.Invalid;
        }

        private static bool CanPatrol(IntVec3 c, Map map)
        {
            return c.InBounds(map) && c.Standable(map) && !c.GetTerrain(map).IsWater;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref destination, "destination", IntVec3.Invalid);
            Scribe_Values.Look(ref nextCell, "nextCell", IntVec3.Invalid);
            Scribe_Values.Look(ref stepProgress, "stepProgress", 0f);
            Scribe_Values.Look(ref nextAnimalPanicTick, "nextAnimalPanicTick", 0);
        }
    }
}

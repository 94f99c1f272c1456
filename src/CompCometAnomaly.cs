/*
 * Drives a moving fire hazard each tick. It records the last few distinct cells it occupied as a
 * short trail. On separate hash-offset intervals it draws flame flecks on its body, burns pawns
 * standing anywhere on that trail, draws trail flecks and may start a fire under flammable items
 * on its current cell. The trail list is the state shared by the damage pass and the pawn-presence
 * check, and it is refreshed at the start of each tick so the current cell is always included. The
 * base class tick runs last.
 */
using System.Collections.Generic;
using Verse;
using Verse.Sound;
using RimWorld;
using UnityEngine;

namespace TheZoneAnomalies
{
    public class CompCometAnomaly : CompPatrollingAnomaly
    {
        /// <summary>
        /// Number of cells kept, counting the current one: with 3, a pawn two cells behind the
        /// hazard is still on the trail.
        /// </summary>
        private const int TrailLength = 3;

        /// <summary>
        /// Newest cell first. It is saved with the game, so the trail survives a load.
        /// </summary>
        private List<IntVec3> recentCells = new List<IntVec3>();
        /// <summary>
        /// Starts Invalid, so the first spawned tick always records a cell.
        /// </summary>
        private IntVec3 lastPosition = IntVec3.Invalid;

        public CompProperties_CometAnomaly PropsComet => (CompProperties_CometAnomaly)props;

        private static FleckDef cachedFireSpewShort;
        private static FleckDef cachedFireSpewA;
        private static FleckDef cachedFireSpewGlow;
        private static FleckDef cachedHeatWaveDistortion;
        private static SoundDef cachedDamageSound;

        /// <summary>
        /// Lookups are cached in statics shared by every instance. A missing def gives null, which
        /// the ?? does not keep, so the lookup repeats on each use and the effect that needs it is
        /// skipped.
        /// </summary>
        private static FleckDef FireSpewShortDef => cachedFireSpewShort ?? (cachedFireSpewShort = DefDatabase<FleckDef>.GetNamedSilentFail("FireSpew_Short"));
        private static FleckDef FireSpewADef => cachedFireSpewA ?? (cachedFireSpewA = DefDatabase<FleckDef>.GetNamedSilentFail("FireSpew_A"));
        private static FleckDef FireSpewGlowDef => cachedFireSpewGlow ?? (cachedFireSpewGlow = DefDatabase<FleckDef>.GetNamedSilentFail("FireSpew_Glow"));
        private static FleckDef HeatWaveDistortionDef => cachedHeatWaveDistortion ?? (cachedHeatWaveDistortion = DefDatabase<FleckDef>.GetNamedSilentFail("Fleck_HeatWaveDistortion"));
        private static SoundDef DamageSoundDef => cachedDamageSound ?? (cachedDamageSound = DefDatabase<SoundDef>.GetNamedSilentFail("Zone_Comet_Damage"));

        public override void CompTick()
        {
            if (parent == null || !parent.Spawned)
                return;

            // Only a change of cell extends the trail, so standing still does not fill it with
            // duplicates. Example: after moves A, B, C the list is [C, B, A]; moving to D gives
            // [D, C, B, A] and index 3 drops A, leaving [D, C, B].
            if (parent.Position != lastPosition)
            {
                recentCells.Insert(0, parent.Position);
                if (recentCells.Count > TrailLength)
                    recentCells.RemoveAt(TrailLength);
                lastPosition = parent.Position;
            }

            // IsHashIntervalTick offsets each thing by its hash, so several hazards with the same
            // interval do not all act on the same tick.
            if (parent.IsHashIntervalTick(10))
            {
                SpawnBodyFire();
            }

            if (parent.IsHashIntervalTick(PropsComet.igniteDamageIntervalTicks))
            {
                ApplyDamageToOccupants();
            }

            if (parent.IsHashIntervalTick(Props.trailFleckIntervalTicks))
            {
                SpawnFireTrail();
            }

            if (parent.IsHashIntervalTick(PropsComet.itemIgniteIntervalTicks))
            {
                TryIgniteItemsOnTile();
            }

            base.CompTick();
        }

        private void SpawnBodyFire()
        {
            Map map = parent.Map;
            if (map == null) return;

            Vector3 pos = parent.DrawPos;

            if (FireSpewADef != null)
            {
                FleckMaker.Static(pos + new Vector3(Rand.Range(-0.1f, 0.1f), 0f, Rand.Range(-0.1f, 0.1f)),
                    map, FireSpewADef, Rand.Range(1.2f, 1.6f));
            }

            if (FireSpewGlowDef != null && Rand.Chance(0.7f))
            {
                FleckMaker.Static(pos + new Vector3(Rand.Range(-0.15f, 0.15f), 0f, Rand.Range(-0.15f, 0.15f)),
                    map, FireSpewGlowDef, Rand.Range(0.8f, 1.2f));
            }
        }

        /// <summary>
        /// Gives each living pawn on any trail cell one Flame hit per pass, and the HashSet stops a
        /// pawn being hit twice in one pass. The ignite roll is scaled by the pawn's flammability:
        /// igniteChance 0.5 with Flammability 0.7 gives a 0.35 chance, and a pawn with Flammability
        /// 0 never ignites. Panic, heat shimmer and sound happen once per pass, and only if someone
        /// was hit.
        /// </summary>
        protected override void ApplyDamageToOccupants()
        {
            Map map = parent.Map;
            bool anyHit = false;

            HashSet<Pawn> hitPawns = new HashSet<Pawn>();

            foreach (IntVec3 cell in recentCells)
            {
                // Copied because a pawn the flame kills leaves the cell's live list.
                List<Thing> things = new List<Thing>(cell.GetThingList(map));
                for (int i = 0; i < things.Count; i++)
                {
                    Pawn pawn = things[i] as Pawn;
                    if (pawn != null && !pawn.Dead && hitPawns.Add(pawn))
                    {
                        int dmg = PropsComet.igniteDamageRange.RandomInRange;
                        pawn.TakeDamage(new DamageInfo(DamageDefOf.Flame, dmg, 0f, -1f, parent));
                        anyHit = true;

                        if (PropsComet.igniteChance > 0f)
                        {
                            float chance = PropsComet.igniteChance * pawn.GetStatValue(StatDefOf.Flammability);
                            if (Rand.Chance(chance))
                            {
                                FireUtility.TryAttachFire(pawn, PropsComet.igniteFireSize, parent);
                            }
                        }
                    }
                }
            }

            if (anyHit)
            {
                (parent as Thing_PatrollingAnomaly)?.TriggerWildAnimalPanic();

                if (HeatWaveDistortionDef != null)
                {
                    FleckMaker.Static(parent.DrawPos, map, HeatWaveDistortionDef, Rand.Range(0.8f, 1.2f));
                }

                if (DamageSoundDef != null)
                {
                    DamageSoundDef.PlayOneShot(SoundInfo.InMap(new TargetInfo(parent.Position, map)));
                }
            }
        }

        /// <summary>
        /// Widened from the base check to the whole trail, so a pawn the hazard has just passed
        /// still counts as present.
        /// </summary>
        protected override bool AnyPawnOnTile()
        {
            Map map = parent.Map;
            foreach (IntVec3 cell in recentCells)
            {
                List<Thing> things = cell.GetThingList(map);
                for (int i = 0; i < things.Count; i++)
                {
                    Pawn pawn = things[i] as Pawn;
                    if (pawn != null && !pawn.Dead)
                        return true;
                }
            }
            return false;
        }

        private void SpawnFireTrail()
        {
            Map map = parent.Map;
            if (map == null) return;

            Vector3 pos = parent.DrawPos;

            if (FireSpewShortDef != null)
            {
                for (int i = 0; i < PropsComet.trailFleckCount; i++)
                {
                    Vector3 offset = new Vector3(Rand.Range(-0.2f, 0.2f), 0f, Rand.Range(-0.2f, 0.2f));
                    FleckMaker.Static(pos + offset, map, FireSpewShortDef, Rand.Range(0.6f, 1f));
                }
            }
        }

        /// <summary>
        /// Looks only at the current cell and ignores the hazard itself, pawns, plants, and things
        /// that are destroyed or not spawned. One flammable item is enough. The chance is then
        /// rolled once per pass, not once per item.
        /// </summary>
        private void TryIgniteItemsOnTile()
        {
            Map map = parent.Map;
            List<Thing> things = parent.Position.GetThingList(map);
            bool hasFlammable = false;

            for (int i = 0; i < things.Count; i++)
            {
                Thing thing = things[i];
                if (thing == parent) continue;
                if (thing is Pawn) continue;
                if (thing is Plant) continue;
                if (thing.Destroyed || !thing.Spawned) continue;

                if (thing.FlammableNow)
                {
                    hasFlammable = true;
                    break;
                }
            }

            if (hasFlammable && Rand.Chance(PropsComet.itemIgniteChance))
            {
                FireUtility.TryStartFireIn(parent.Position, map, PropsComet.itemIgniteFireSize, parent);
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Collections.Look(ref recentCells, "recentCells", LookMode.Value);
            // A save with no stored trail loads the list as null; start it empty instead.
            recentCells ??= new List<IntVec3>();
            Scribe_Values.Look(ref lastPosition, "lastPosition", IntVec3.Invalid);
        }
    }
}

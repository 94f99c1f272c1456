/*
 * Runs the vortex hazard on its parent building, once per game tick. Each tick it collects the
 * living pawns within effectRadius and counts cooldownTicks up while any are present. Along the
 * way it spawns ambient flecks, keeps a slow hediff on the pawns in range, deals interval damage
 * and adds a lock hediff once lockThresholdTicks is reached. At specialDeathCooldownTicks it
 * captures the pawns and runs a three-phase sequence (Pulling, Rising, Cleanup) through
 * TickDeathSequence, which ends in ResetToDormant. When the area empties, the charge and hediffs
 * are cleared, and two looping sounds switch between an active loop and an idle loop that only one
 * anomaly per cluster plays.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    /// <summary>
    /// One instance per parent thing; all state below is per anomaly except the static def caches,
    /// which are shared by every instance.
    /// </summary>
    public class CompVortexAnomaly : ThingComp
    {
        /// <summary>
        /// Charge counter: rises by one per tick while any pawn is in range and is compared against
        /// lockThresholdTicks and specialDeathCooldownTicks; it returns to zero when the area
        /// empties or a death sequence finishes.
        /// </summary>
        private int cooldownTicks;
        /// <summary>
        /// None means normal ticking; any other value makes CompTick hand the whole tick to
        /// TickDeathSequence.
        /// </summary>
        private DeathPhase deathPhase = DeathPhase.None;
        /// <summary>
        /// Ticks spent in the current death phase; reset to zero at every phase change, so each
        /// phase's limits (60, 30, 5) count from that phase's own start.
        /// </summary>
        private int deathPhaseTicks;
        /// <summary>
        /// Victims captured when the sequence starts; later phases move, check and kill only these
        /// pawns, not whoever is in range at that moment. Saved by reference so a sequence in
        /// progress survives a save and load.
        /// </summary>
        private List<Pawn> deathSequencePawns = new List<Pawn>();
        /// <summary>
        /// Whether any pawn was in range on the previous normal tick; used to detect the moment the
        /// area goes from empty to occupied.
        /// </summary>
        private bool wasActive;
        /// <summary>
        /// Makes the contracting distortion and activate sound play once per visit rather than
        /// every tick; cleared when the area is empty.
        /// </summary>
        private bool hasTriggeredDistortionContract;

        /// <summary>
        /// Looping sound started with MaintenanceType.None, so it plays until EndSustainer is
        /// called rather than needing a per-tick maintain.
        /// </summary>
        private Sustainer activeSustainer;
        private Sustainer idleSustainer;
        /// <summary>
        /// Effecter running during the Pulling phase only; ticked manually in TickDeathSequence and
        /// cleaned up when Pulling ends or the parent leaves the map.
        /// </summary>
        private Effecter pullEffecter;

        private enum DeathPhase
        {
            None,
            Pulling,
            Rising,
            Cleanup
        }

        /// <summary>
        /// Static caches for def lookups, shared by all anomalies. Because ??= only assigns a
        /// non-null result, a def that is absent is looked up again on each access, and every
        /// caller checks for null and skips its effect.
        /// </summary>
        private static FleckDef cachedObeliskDarkRing;
        private static FleckDef cachedPsychicDistortionContracting;
        private static FleckDef cachedMetalhorrorDeath;
        private static FleckDef cachedMeatExplosionSplatter;
        private static EffecterDef cachedEnergyCrackleSketch;
        private static EffecterDef cachedExtinguisherExplosion;
        private static EffecterDef cachedFleshmassDestroyed;

        private static FleckDef ObeliskDarkRingDef => cachedObeliskDarkRing ??= DefDatabase<FleckDef>.GetNamedSilentFail("ObeliskActionDarkHighlightRing");
        private static FleckDef PsychicDistortionContractingDef => cachedPsychicDistortionContracting ??= DefDatabase<FleckDef>.GetNamedSilentFail("PsychicDistortionRingContracting");
        private static FleckDef MetalhorrorDeathDef => cachedMetalhorrorDeath ??= DefDatabase<FleckDef>.GetNamedSilentFail("MetalhorrorDeath");
        private static FleckDef MeatExplosionSplatterDef => cachedMeatExplosionSplatter ??= DefDatabase<FleckDef>.GetNamedSilentFail("MeatExplosionSplatter");
        private static EffecterDef EnergyCrackleSketchDef => cachedEnergyCrackleSketch ??= DefDatabase<EffecterDef>.GetNamedSilentFail("EnergyCrackle_Sketch");
        private static EffecterDef ExtinguisherExplosionDef => cachedExtinguisherExplosion ??= DefDatabase<EffecterDef>.GetNamedSilentFail("ExtinguisherExplosion");
        private static EffecterDef FleshmassDestroyedDef => cachedFleshmassDestroyed ??= DefDatabase<EffecterDef>.GetNamedSilentFail("FleshmassDestroyed");

        /// <summary>
        /// Casts the comp's properties; all tuning (radius, thresholds, intervals, hediffs, sounds)
        /// is read from here on each use.
        /// </summary>
        public CompProperties_VortexAnomaly Props => (CompProperties_VortexAnomaly)props;

        /// <summary>
        /// wasActive and the sustainer and effecter handles are not saved; the sounds are restarted
        /// by UpdateSustainers on the next normal tick.
        /// </summary>
        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref cooldownTicks, "cooldownTicks", 0);
            Scribe_Values.Look(ref deathPhaseTicks, "deathPhaseTicks", 0);
            Scribe_Values.Look(ref deathPhase, "deathPhase", DeathPhase.None);
            Scribe_Values.Look(ref hasTriggeredDistortionContract, "hasTriggeredDistortionContract", false);
            Scribe_Collections.Look(ref deathSequencePawns, "deathSequencePawns", LookMode.Reference);
            // Guarantees a non-null victim list after loading even if no list was stored.
            deathSequencePawns ??= new List<Pawn>();
        }

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // Same guard for a freshly spawned parent, so later Clear and Add calls never meet a
            // null list.
            deathSequencePawns ??= new List<Pawn>();
        }

        /// <summary>
        /// Sounds, the pull effecter and the slow and lock hediffs are torn down before the base
        /// call; parent.Map is already null here, so RemoveAllHediffs is handed the map to find
        /// pawns on.
        /// </summary>
        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            EndAllSustainers();
            CleanupPullEffecter();
            RemoveAllHediffs(map);
            base.PostDeSpawn(map, mode);
        }

        /// <summary>
        /// Repeats the despawn teardown; each step tolerates already having run, since the
        /// sustainers and effecter are nulled after ending and RemoveAllHediffs returns early when
        /// there is no map.
        /// </summary>
        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            EndAllSustainers();
            CleanupPullEffecter();
            RemoveAllHediffs();
            base.PostDestroy(mode, previousMap);
        }

        public override void CompTick()
        {
            // Nothing happens while the parent is unspawned, so the charge and phase freeze rather
            // than advance.
            if (parent == null || !parent.Spawned)
                return;

            // During a death sequence none of the normal work runs: no pawn gathering, damage,
            // hediff sync or sustainer update, so the active loop started earlier keeps playing
            // until ResetToDormant ends it.
            if (deathPhase != DeathPhase.None)
            {
                TickDeathSequence();
                return;
            }

            // A set, so each living pawn is counted once however the scan reaches it.
            var pawns = GatherPawnsInRadius();
            bool anyPawn = pawns.Count > 0;

            // IsHashIntervalTick offsets the interval by the parent's hash, so several anomalies
            // with the same interval fire on different ticks. The dark ring is the dormant-only
            // visual.
            if (!anyPawn && parent.IsHashIntervalTick(Props.dormantFleckIntervalTicks))
            {
                TrySpawnDormantDarkRing();
            }

            if (anyPawn)
            {
                // First tick of a visit: one contracting distortion and the activate sound, then
                // the flag blocks repeats until the area is empty again.
                if (!hasTriggeredDistortionContract)
                {
                    TrySpawnContractingDistortion();
                    hasTriggeredDistortionContract = true;
                    if (Props.activateSound != null)
                        Props.activateSound.PlayOneShot(new TargetInfo(parent.Position, parent.Map));
                }

                if (parent.IsHashIntervalTick(Props.activeFleckIntervalTicks))
                {
                    TrySpawnRandomMetalhorrorDeath();
                }
            }
            else
            {
                hasTriggeredDistortionContract = false;
            }

            // Runs every 30 ticks whether or not anyone is present, so a pawn that left is
            // stripped of the slow hediff within 30 ticks even while others remain.
            if (parent.IsHashIntervalTick(30))
                SyncSlowHediffs(pawns);

            if (anyPawn)
            {
                // Example: with lockThresholdTicks 300 and specialDeathCooldownTicks 600, pawns
                // are locked from the 300th occupied tick onward and the sequence starts on the
                // 600th. Both checks can pass on the same tick, and ApplyLockToAll is called again
                // every tick past the threshold but skips pawns already locked.
                cooldownTicks++;
                if (cooldownTicks >= Props.lockThresholdTicks)
                    ApplyLockToAll(pawns);
                if (cooldownTicks >= Props.specialDeathCooldownTicks)
                {
                    // Returning here skips damage, sustainer update and the wasActive update for
                    // this tick; the next tick goes straight to TickDeathSequence.
                    StartDeathSequence(pawns);
                    return;
                }
            }
            else
            {
                // Guarded by cooldownTicks > 0, so the hediff cleanup scan runs once when the area
                // empties rather than on every idle tick.
                if (cooldownTicks > 0)
                {
                    cooldownTicks = 0;
                    RemoveAllHediffs();
                    hasTriggeredDistortionContract = false;
                }
            }

            // Damage is only dealt on ticks where the parent's hash interval lines up, so its rate
            // is one hit per damageIntervalTicks per pawn.
            if (anyPawn && parent.IsHashIntervalTick(Props.damageIntervalTicks))
                ApplyLightDamageToAll(pawns);

            UpdateSustainers(anyPawn);
            // Rising edge only: panic is triggered on the first occupied tick after an empty one,
            // and only when the parent is a Building_AnomalyHazard.
            if (anyPawn && !wasActive)
            {
                (parent as Building_AnomalyHazard)?.TriggerWildAnimalPanic();
            }
            wasActive = anyPawn;
        }

        // ---- Ambient Visuals ----

        private void TrySpawnDormantDarkRing()
        {
            // Every visual helper returns quietly when its def is missing, so absent defs only
            // remove that effect.
            if (ObeliskDarkRingDef == null)
                return;

            Map map = parent.Map;
            IntVec3 center = parent.Position;
            Vector3 pos = center.ToVector3Shifted();
            // Jitters the ring up to 0.3 cells in x and z around the cell centre so repeated rings
            // don't stack exactly.
            pos += new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
            FleckMaker.Static(pos, map, ObeliskDarkRingDef, Rand.Range(0.6f, 1.2f));
        }

        private void TrySpawnContractingDistortion()
        {
            if (PsychicDistortionContractingDef == null)
                return;

            Map map = parent.Map;
            FleckMaker.Static(parent.Position.ToVector3Shifted(), map, PsychicDistortionContractingDef, Rand.Range(0.8f, 1.5f));
        }

        private void TrySpawnRandomMetalhorrorDeath()
        {
            if (MetalhorrorDeathDef == null)
                return;

            // 40% of active intervals produce nothing, so the fleck appears irregularly rather
            // than on every interval.
            if (!Rand.Chance(0.4f))
                return;

            Map map = parent.Map;
            IntVec3 center = parent.Position;
            int radius = Props.effectRadius;

            // Verse's integer Rand.Range excludes its upper bound, hence radius + 1; with radius 3
            // the offsets run from -3 to 3, a 7 by 7 square whose corners lie outside the circular
            // effect area used elsewhere.
            IntVec3 cell = center + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
            if (!cell.InBounds(map))
                return;

            Vector3 pos = cell.ToVector3Shifted();
            pos += new Vector3(Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));

            FleckCreationData data = FleckMaker.GetDataStatic(pos, map, MetalhorrorDeathDef, Rand.Range(0.8f, 1.5f));
            data.velocitySpeed = Rand.Range(2f, 6f);
            data.velocityAngle = Rand.Range(60f, 120f);
            map.flecks.CreateFleck(data);
        }

        // ---- Death Sequence ----

        private void StartDeathSequence(HashSet<Pawn> pawns)
        {
            // The victim list is rebuilt from the pawns present on this tick; anyone arriving
            // later is not pulled or killed.
            deathPhase = DeathPhase.Pulling;
            deathPhaseTicks = 0;
            deathSequencePawns.Clear();

            foreach (var pawn in pawns)
            {
                if (!pawn.Dead)
                {
                    deathSequencePawns.Add(pawn);
                    // Stopping the pather keeps a captured pawn from walking away while Pulling
                    // moves it cell by cell.
                    pawn.pather.StopDead();
                }
            }

            // Makes sure every captured pawn carries the lock hediff even if the lock threshold
            // was never reached.
            ApplyLockToAll(pawns);

            if (Props.pullSound != null)
                Props.pullSound.PlayOneShot(new TargetInfo(parent.Position, parent.Map));

            // The effecter is triggered once here and then ticked by TickDeathSequence on each
            // Pulling tick.
            if (EnergyCrackleSketchDef != null)
            {
                pullEffecter = EnergyCrackleSketchDef.Spawn(parent.Position, parent.Map);
                pullEffecter.Trigger(new TargetInfo(parent), new TargetInfo(parent));
            }
        }

        private void TickDeathSequence()
        {
            // Incremented before the switch, so the first tick of a phase sees 1; Pulling ends no
            // later than its 60th tick, Rising on its 30th and Cleanup on its 5th.
            deathPhaseTicks++;
            Map map = parent.Map;
            IntVec3 center = parent.Position;

            switch (deathPhase)
            {
                case DeathPhase.Pulling:
                    // One step every 3 ticks gives at most 20 steps inside the 60-tick limit;
                    // pawns farther away or blocked are moved by SnapAllToCenter when the phase
                    // ends.
                    if (deathPhaseTicks % 3 == 0)
                        PullPawnsTowardCenter();
                    if (pullEffecter != null)
                        pullEffecter.EffectTick(new TargetInfo(parent), new TargetInfo(parent));
                    // Pulling ends early once every living victim stands on the centre cell; with
                    // an empty list this is true on the first tick.
                    if (AllPawnsAtCenter() || deathPhaseTicks >= 60)
                    {
                        CleanupPullEffecter();
                        deathPhase = DeathPhase.Rising;
                        deathPhaseTicks = 0;
                        // Snapping after the phase change puts every living victim on the centre
                        // cell before Rising starts, whether or not the pull reached it.
                        SnapAllToCenter();
                    }
                    break;

                case DeathPhase.Rising:
                    // Runs every Rising tick, so victims jump around the 3 by 3 block around the
                    // centre for 30 ticks.
                    StutterPawnsAtCenter();
                    if (parent.IsHashIntervalTick(2))
                        SpawnCrushFlecks();
                    if (deathPhaseTicks >= 30)
                    {
                        deathPhase = DeathPhase.Cleanup;
                        deathPhaseTicks = 0;
                        // Visuals are spawned before the kills because SpawnExplosionVisuals
                        // scales its output by the number of captured victims, dead or not.
                        SpawnExplosionVisuals();
                        KillAllInSequence();
                    }
                    break;

                case DeathPhase.Cleanup:
                    // Leaves 5 ticks between the kills and corpse removal; the active loop keeps
                    // playing until ResetToDormant ends it.
                    if (deathPhaseTicks >= 5)
                    {
                        CleanupCorpsesAndEjectItems();
                        ResetToDormant();
                    }
                    break;
            }
        }

        private void CleanupPullEffecter()
        {
            // Nulling the field after Cleanup lets this be called from several places, including
            // despawn and destroy, without cleaning the same effecter twice.
            if (pullEffecter != null)
            {
                pullEffecter.Cleanup();
                pullEffecter = null;
            }
        }

        private void SpawnExplosionVisuals()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            int radius = Props.effectRadius;
            Vector3 centerPos = center.ToVector3Shifted();

            if (ExtinguisherExplosionDef != null)
            {
                Effecter e = ExtinguisherExplosionDef.Spawn(center, map);
                e.Trigger(new TargetInfo(parent), new TargetInfo(parent));
            }

            // Output scales with the victim count. Example: 2 victims give 20 splatter attempts,
            // 16 short and 12 long blood splashes and 8 blood filth attempts, minus any spot that
            // falls off the map.
            int pawnCount = deathSequencePawns.Count;
            for (int i = 0; i < pawnCount; i++)
            {
                if (MeatExplosionSplatterDef != null)
                {
                    for (int s = 0; s < 10; s++)
                    {
                        IntVec3 cell = center + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
                        if (!cell.InBounds(map))
                            continue;
                        Vector3 pos = cell.ToVector3Shifted() + new Vector3(Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
                        FleckMaker.Static(pos, map, MeatExplosionSplatterDef, Rand.Range(1.5f, 3f));
                    }
                }

                // These defs are looked up on every pass of the victim loop rather than being
                // cached like the others.
                FleckDef bloodFleck = DefDatabase<FleckDef>.GetNamedSilentFail("BloodSplash");
                if (bloodFleck != null)
                {
                    for (int s = 0; s < 8; s++)
                    {
                        Vector3 offset = new Vector3(Rand.Range(-0.6f, 0.6f), 0f, Rand.Range(-0.6f, 0.6f));
                        FleckCreationData data = FleckMaker.GetDataStatic(centerPos + offset, map, bloodFleck, Rand.Range(0.8f, 1.8f));
                        data.velocitySpeed = Rand.Range(2f, 6f);
                        data.velocityAngle = Rand.Range(30f, 150f);
                        map.flecks.CreateFleck(data);
                    }
                }

                FleckDef bloodLong = DefDatabase<FleckDef>.GetNamedSilentFail("BloodSplashLong");
                if (bloodLong != null)
                {
                    for (int s = 0; s < 6; s++)
                    {
                        Vector3 offset = new Vector3(Rand.Range(-0.5f, 0.5f), 0f, Rand.Range(-0.5f, 0.5f));
                        FleckCreationData data = FleckMaker.GetDataStatic(centerPos + offset, map, bloodLong, Rand.Range(0.6f, 1.4f));
                        data.velocitySpeed = Rand.Range(1f, 3f);
                        data.velocityAngle = Rand.Range(0f, 360f);
                        map.flecks.CreateFleck(data);
                    }
                }

                // Filth cells are chosen in the same square as the splatters, so blood can land in
                // the corners outside the circular effect area.
                ThingDef bloodFilth = DefDatabase<ThingDef>.GetNamedSilentFail("Filth_Blood");
                if (bloodFilth != null)
                {
                    for (int s = 0; s < 4; s++)
                    {
                        IntVec3 cell = center + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
                        if (cell.InBounds(map))
                            FilthMaker.TryMakeFilth(cell, map, bloodFilth);
                    }
                }
            }

            // A burst of flecks from the centre in every direction, spawned once whatever the
            // victim count.
            if (MetalhorrorDeathDef != null)
            {
                for (int i = 0; i < Rand.Range(6, 12); i++)
                {
                    Vector3 pitOffset = new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
                    FleckCreationData data = FleckMaker.GetDataStatic(centerPos + pitOffset, map, MetalhorrorDeathDef, Rand.Range(0.8f, 1.5f));
                    data.velocitySpeed = Rand.Range(3f, 8f);
                    data.velocityAngle = Rand.Range(0f, 360f);
                    map.flecks.CreateFleck(data);
                }
            }
        }

        /// <summary>
        /// Greedy step: each living victim moves to the cardinal neighbour with the smallest
        /// squared distance to the centre, or stays if none is closer.
        /// </summary>
        private void PullPawnsTowardCenter()
        {
            IntVec3 center = parent.Position;
            foreach (var pawn in deathSequencePawns)
            {
                if (pawn.Dead || !pawn.Spawned)
                    continue;
                // Victims already on the centre stay put so later steps don't push them off.
                if (pawn.Position == center)
                    continue;

                IntVec3 best = pawn.Position;
                int bestDist = (pawn.Position - center).LengthHorizontalSquared;

                // Example: a pawn two cells east and one north of the centre starts at squared
                // distance 5. Its west neighbour gives 2 and its south neighbour 4, so it moves
                // west; from there west and south tie at 1 and the first one listed wins, because
                // the test is strictly less.
                foreach (IntVec3 adj in GenAdj.CellsAdjacentCardinal(pawn.Position, Rot4.North, IntVec2.One))
                {
                    // The centre is allowed even when not walkable, since the parent may stand
                    // there; any other unwalkable neighbour is skipped, so a pawn with no closer
                    // walkable neighbour waits for the snap.
                    if (!adj.InBounds(pawn.Map) || (!adj.Walkable(pawn.Map) && adj != center))
                        continue;
                    int d = (adj - center).LengthHorizontalSquared;
                    if (d < bestDist)
                    {
                        best = adj;
                        bestDist = d;
                    }
                }

                if (best != pawn.Position)
                {
                    pawn.pather.StopDead();
                    pawn.Position = best;
                    // The position is set directly, so the pawn is notified as if teleported
                    // rather than walked.
                    pawn.Notify_Teleported(true, true);
                }
            }
        }

        /// <summary>
        /// Moves living, spawned victims straight onto the centre cell regardless of walls or
        /// distance.
        /// </summary>
        private void SnapAllToCenter()
        {
            IntVec3 center = parent.Position;
            foreach (var pawn in deathSequencePawns)
            {
                if (pawn.Dead || !pawn.Spawned)
                    continue;
                pawn.pather.StopDead();
                pawn.Position = center;
                pawn.Notify_Teleported(true, true);
            }
        }

        private bool AllPawnsAtCenter()
        {
            IntVec3 center = parent.Position;
            foreach (var pawn in deathSequencePawns)
            {
                // Dead victims are ignored so they cannot hold the Pulling phase open until the
                // 60-tick limit.
                if (!pawn.Dead && pawn.Position != center)
                    return false;
            }
            return true;
        }

        private void StutterPawnsAtCenter()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            foreach (var pawn in deathSequencePawns)
            {
                if (pawn.Dead || !pawn.Spawned)
                    continue;

                // Integer Rand.Range(-1, 2) yields -1, 0 or 1, so each victim lands on one of the
                // 9 cells around and including the centre.
                IntVec3 cell = center + new IntVec3(Rand.Range(-1, 2), 0, Rand.Range(-1, 2));
                // An unwalkable or off-map pick leaves that victim where it was for this tick
                // instead of retrying.
                if (cell.InBounds(map) && (cell == center || cell.Walkable(map)))
                {
                    pawn.pather.StopDead();
                    pawn.Position = cell;
                    pawn.Notify_Teleported(true, true);
                }
            }
        }

        /// <summary>
        /// Called every other Rising tick; each call spawns a random handful of blood, ring and
        /// spark flecks near the centre, and each kind is skipped when its def is missing.
        /// </summary>
        private void SpawnCrushFlecks()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            Vector3 centerPos = center.ToVector3Shifted();

            // Short upward blood spray; the 45 to 135 degree angle band is narrower than the full
            // circle used by the next group.
            FleckDef bloodSplash = DefDatabase<FleckDef>.GetNamedSilentFail("Fleck_Blood");
            if (bloodSplash != null)
            {
                for (int i = 0; i < Rand.Range(4, 8); i++)
                {
                    Vector3 pos = centerPos + new Vector3(Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
                    FleckCreationData data = FleckMaker.GetDataStatic(pos, map, bloodSplash, Rand.Range(0.6f, 1.2f));
                    data.velocityAngle = Rand.Range(45f, 135f);
                    data.velocitySpeed = Rand.Range(2f, 6f);
                    map.flecks.CreateFleck(data);
                }
            }

            FleckDef bloodSplashSm = DefDatabase<FleckDef>.GetNamedSilentFail("BloodSplash");
            if (bloodSplashSm != null)
            {
                for (int i = 0; i < Rand.Range(3, 6); i++)
                {
                    Vector3 pos = centerPos + new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
                    FleckCreationData data = FleckMaker.GetDataStatic(pos, map, bloodSplashSm, Rand.Range(0.8f, 1.5f));
                    data.velocityAngle = Rand.Range(0f, 360f);
                    data.velocitySpeed = Rand.Range(1f, 5f);
                    map.flecks.CreateFleck(data);
                }
            }

            FleckDef bloodLong = DefDatabase<FleckDef>.GetNamedSilentFail("BloodSplashLong");
            if (bloodLong != null)
            {
                for (int i = 0; i < Rand.Range(2, 4); i++)
                {
                    Vector3 pos = centerPos + new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
                    FleckCreationData data = FleckMaker.GetDataStatic(pos, map, bloodLong, Rand.Range(0.5f, 1.0f));
                    data.velocityAngle = Rand.Range(30f, 150f);
                    data.velocitySpeed = Rand.Range(1f, 3f);
                    map.flecks.CreateFleck(data);
                }
            }

            // Looks up the same def as ObeliskDarkRingDef but directly, then adds a ring only on
            // about half of the calls.
            FleckDef darkRing = DefDatabase<FleckDef>.GetNamedSilentFail("ObeliskActionDarkHighlightRing");
            if (darkRing != null && Rand.Chance(0.5f))
            {
                Vector3 pos = centerPos + new Vector3(Rand.Range(-0.3f, 0.3f), 0f, Rand.Range(-0.3f, 0.3f));
                FleckCreationData data = FleckMaker.GetDataStatic(pos, map, darkRing, Rand.Range(0.5f, 1.0f));
                data.velocityAngle = Rand.Range(70f, 110f);
                data.velocitySpeed = Rand.Range(0.5f, 2f);
                map.flecks.CreateFleck(data);
            }

            FleckDef sparkFleck = DefDatabase<FleckDef>.GetNamedSilentFail("SparkThrown");
            if (sparkFleck != null && Rand.Chance(0.5f))
            {
                for (int i = 0; i < Rand.Range(1, 4); i++)
                {
                    Vector3 pos = centerPos + new Vector3(Rand.Range(-0.5f, 0.5f), 0f, Rand.Range(-0.5f, 0.5f));
                    FleckCreationData data = FleckMaker.GetDataStatic(pos, map, sparkFleck, Rand.Range(0.5f, 1.2f));
                    data.velocityAngle = Rand.Range(0, 360);
                    data.velocitySpeed = Rand.Range(1f, 4f);
                    map.flecks.CreateFleck(data);
                }
            }
        }

        /// <summary>
        /// Kills only the captured victims still alive; sounds play once afterwards even if nobody
        /// was killed.
        /// </summary>
        private void KillAllInSequence()
        {
            foreach (var pawn in deathSequencePawns)
            {
                if (pawn.Dead)
                    continue;
                // 99999 blunt damage with the parent as instigator, so the kill goes through the
                // ordinary damage path.
                DamageInfo dam = new DamageInfo(DamageDefOf.Blunt, 99999f, 0f, -1, parent, null, null, DamageInfo.SourceCategory.ThingOrUnknown, null);
                pawn.Kill(dam, null);
            }

            IntVec3 centerCell = parent.Position;
            Map centerMap = parent.Map;
            // Up to three explosion sounds are layered on the same tick, each skipped when its
            // property is unset.
            if (Props.explodeSound != null)
                Props.explodeSound.PlayOneShot(new TargetInfo(centerCell, centerMap));
            if (Props.explodeSoundA != null)
                Props.explodeSoundA.PlayOneShot(new TargetInfo(centerCell, centerMap));
            if (Props.explodeSoundB != null)
                Props.explodeSoundB.PlayOneShot(new TargetInfo(centerCell, centerMap));
        }

        /// <summary>
        /// Scans the same circle as GatherPawnsInRadius and destroys every corpse in it, including
        /// corpses that were not victims of this sequence, then lays down aftermath blood.
        /// </summary>
        private void CleanupCorpsesAndEjectItems()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            int radius = Props.effectRadius;
            int radiusSq = radius * radius;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // Circular mask: with radius 3, offset (2, 2) gives 8 and is kept while (3, 1)
                    // gives 10 and is skipped.
                    if (dx * dx + dz * dz > radiusSq)
                        continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map))
                        continue;

                    var thingList = cell.GetThingList(map);
                    // Walks the list backwards because destroying a corpse removes it from this
                    // cell's thing list, which would shift later entries under a forward loop.
                    for (int i = thingList.Count - 1; i >= 0; i--)
                    {
                        if (thingList[i] is Corpse corpse)
                            corpse.Destroy();
                    }
                }
            }

            SpawnAftermathBlood(map, center, radius);
        }

        /// <summary>
        /// Spawns a last set of blood flecks, splatters and filth at random cells in the square
        /// around the centre after the corpses are gone, skipping each kind whose def is missing
        /// and any cell off the map.
        /// </summary>
        private void SpawnAftermathBlood(Map map, IntVec3 center, int radius)
        {
            Vector3 centerPos = center.ToVector3Shifted();

            FleckDef subtleBlood = DefDatabase<FleckDef>.GetNamedSilentFail("BloodSplash");
            if (subtleBlood != null)
            {
                for (int i = 0; i < Rand.Range(5, 10); i++)
                {
                    IntVec3 cell = center + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
                    if (!cell.InBounds(map))
                        continue;
                    Vector3 pos = cell.ToVector3Shifted() + new Vector3(Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
                    FleckMaker.Static(pos, map, subtleBlood, Rand.Range(0.8f, 1.6f));
                }
            }

            if (MeatExplosionSplatterDef != null)
            {
                for (int i = 0; i < Rand.Range(4, 8); i++)
                {
                    IntVec3 cell = center + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
                    if (!cell.InBounds(map))
                        continue;
                    Vector3 pos = cell.ToVector3Shifted() + new Vector3(Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
                    FleckMaker.Static(pos, map, MeatExplosionSplatterDef, Rand.Range(1f, 2f));
                }
            }

            ThingDef bloodFilth = DefDatabase<ThingDef>.GetNamedSilentFail("Filth_Blood");
            if (bloodFilth != null)
            {
                for (int i = 0; i < Rand.Range(6, 12); i++)
                {
                    IntVec3 cell = center + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
                    if (cell.InBounds(map))
                        FilthMaker.TryMakeFilth(cell, map, bloodFilth);
                }
            }
        }

        /// <summary>
        /// Returns the anomaly to normal ticking with no charge, so the next visit starts from zero
        /// and replays the activation effects.
        /// </summary>
        private void ResetToDormant()
        {
            deathPhase = DeathPhase.None;
            deathPhaseTicks = 0;
            deathSequencePawns.Clear();
            cooldownTicks = 0;
            hasTriggeredDistortionContract = false;
            // Only the active loop is ended here; the next normal tick's UpdateSustainers decides
            // whether the idle loop should start.
            EndSustainer(ref activeSustainer);
        }

        // ---- Radius Helpers ----

        private HashSet<Pawn> GatherPawnsInRadius()
        {
            var set = new HashSet<Pawn>();
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            // Only living pawns whose cell lies inside the circle of effectRadius around the
            // parent are collected; the circle test is the same one explained in
            // CleanupCorpsesAndEjectItems.
            int radius = Props.effectRadius;
            int radiusSq = radius * radius;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    if (dx * dx + dz * dz > radiusSq)
                        continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map))
                        continue;

                    var thingList = cell.GetThingList(map);
                    for (int i = 0; i < thingList.Count; i++)
                    {
                        if (thingList[i] is Pawn pawn && !pawn.Dead)
                            set.Add(pawn);
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Adds the slow hediff to each pawn in range that lacks it, then strips it from pawns
        /// nearby but no longer in range.
        /// </summary>
        private void SyncSlowHediffs(HashSet<Pawn> currentPawns)
        {
            if (Props.slowHediff == null)
                return;

            foreach (var pawn in currentPawns)
            {
                // Pawns already slowed keep their existing hediff and severity untouched.
                if (pawn.health.hediffSet.GetFirstHediffOfDef(Props.slowHediff) != null)
                    continue;
                Hediff hediff = HediffMaker.MakeHediff(Props.slowHediff, pawn);
                hediff.Severity = Props.slowSeverity;
                pawn.health.AddHediff(hediff);
            }

            // The removal scan reaches two cells beyond effectRadius, so a pawn that is more than
            // two cells outside by the time of the next sync is not reached by this pass.
            RemoveHediffFromRadius(Props.slowHediff, currentPawns);
        }

        private void ApplyLockToAll(HashSet<Pawn> pawns)
        {
            // Nothing is locked when no lock hediff is configured, though the death sequence still
            // runs.
            if (Props.lockHediff == null)
                return;

            foreach (var pawn in pawns)
            {
                if (pawn.Dead)
                    continue;
                if (pawn.health.hediffSet.GetFirstHediffOfDef(Props.lockHediff) != null)
                    continue;

                Hediff hediff = HediffMaker.MakeHediff(Props.lockHediff, pawn);
                // Lock severity is fixed at 0.5, unlike the slow hediff whose severity comes from
                // the properties.
                hediff.Severity = 0.5f;
                pawn.health.AddHediff(hediff);
            }
        }

        private void ApplyLightDamageToAll(HashSet<Pawn> pawns)
        {
            foreach (var pawn in pawns)
            {
                if (pawn.Dead)
                    continue;
                // Each pawn gets its own roll from damageRange, so pawns hit on the same tick can
                // take different amounts.
                int dmg = Props.damageRange.RandomInRange;
                pawn.TakeDamage(new DamageInfo(DamageDefOf.Blunt, dmg, 0f, -1, parent, null, null, DamageInfo.SourceCategory.ThingOrUnknown, null));
            }
        }

        /// <summary>
        /// Strips both the slow and the lock hediff from living pawns within effectRadius + 2; used
        /// on despawn, destroy and when the area empties.
        /// </summary>
        private void RemoveAllHediffs(Map previousMap = null)
        {
            Map map = previousMap ?? parent.Map;
            // With no map handed in and none on the parent there is nothing to scan, so the
            // method does nothing.
            if (map == null)
                return;
            IntVec3 center = parent.Position;
            int radius = Props.effectRadius + 2;
            int radiusSq = radius * radius;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    if (dx * dx + dz * dz > radiusSq)
                        continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map))
                        continue;

                    var thingList = cell.GetThingList(map);
                    for (int i = 0; i < thingList.Count; i++)
                    {
                        if (thingList[i] is Pawn pawn && !pawn.Dead)
                        {
                            if (Props.slowHediff != null)
                            {
                                Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(Props.slowHediff);
                                if (h != null)
                                    pawn.health.RemoveHediff(h);
                            }

                            if (Props.lockHediff != null)
                            {
                                Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(Props.lockHediff);
                                if (h != null)
                                    pawn.health.RemoveHediff(h);
                            }
                        }
                    }
                }
            }
        }

        private void RemoveHediffFromRadius(HediffDef def, HashSet<Pawn> keepPawns)
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            // Same widened circle as RemoveAllHediffs; pawns in keepPawns are left alone so the
            // ones still in range keep the hediff.
            int radius = Props.effectRadius + 2;
            int radiusSq = radius * radius;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    if (dx * dx + dz * dz > radiusSq)
                        continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map))
                        continue;

                    var thingList = cell.GetThingList(map);
                    for (int i = 0; i < thingList.Count; i++)
                    {
                        if (thingList[i] is Pawn pawn && !pawn.Dead && !keepPawns.Contains(pawn))
                        {
                            Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(def);
                            if (h != null)
                                pawn.health.RemoveHediff(h);
                        }
                    }
                }
            }
        }

        // ---- Sound Management ----

        private void UpdateSustainers(bool anyPawn)
        {
            // Any sound still playing is ended if the parent is no longer on a map.
            if (parent == null || !parent.Spawned || parent.Map == null)
            {
                EndAllSustainers();
                return;
            }

            bool deathActive = deathPhase != DeathPhase.None && deathPhase != DeathPhase.Cleanup;

            // While pawns are present, the idle loop is swapped for the active loop; the active
            // loop is started only if not already playing, so it isn't restarted every tick.
            if (anyPawn || deathActive)
            {
                EndSustainer(ref idleSustainer);
                if (activeSustainer == null && Props.activeSustainerSound != null)
                    activeSustainer = StartSustainer(Props.activeSustainerSound);
            }
            else
            {
                EndSustainer(ref activeSustainer);
                // When empty, the idle loop plays only on the anomaly chosen by IsIdleSpeaker;
                // every other anomaly in the cluster ends its own.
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
        }

        /// <summary>
        /// True unless another anomaly of the same def with this comp has a lower thingIDNumber and
        /// lies within idleClusterRadius.
        /// </summary>
        private bool IsIdleSpeaker()
        {
            Map map = parent.Map;
            if (map == null)
                return false;

            int radiusSq = Props.idleClusterRadius * Props.idleClusterRadius;
            int myId = parent.thingIDNumber;
            IntVec3 myPos = parent.Position;

            var others = map.listerThings.ThingsOfDef(parent.def);
            for (int i = 0; i < others.Count; i++)
            {
                var t = others[i];
                if (t == parent)
                    continue;
                // Example: anomalies with IDs 10, 15 and 20 all within the radius; only 10 plays.
                // Each one checks only its own neighbourhood, so if 10 and 20 are far apart but 15
                // sits between them, 15 is silenced by 10 and 20 by 15, and 20 stays quiet even
                // though 15 is silent.
                if (t.thingIDNumber >= myId)
                    continue;
                if ((t.Position - myPos).LengthHorizontalSquared > radiusSq)
                    continue;
                // Things of the same def without this comp don't count as competing speakers.
                if (t.TryGetComp<CompVortexAnomaly>() == null)
                    continue;
                return false;
            }

            return true;
        }

        private Sustainer StartSustainer(SoundDef def)
        {
            // The sound is placed at the parent's cell; with MaintenanceType.None it keeps playing
            // until ended.
            var info = SoundInfo.InMap(new TargetInfo(parent.Position, parent.Map), MaintenanceType.None);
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

        /// <summary>
        /// Ends both loops; the pull effecter and hediffs are handled separately by the callers.
        /// </summary>
        private void EndAllSustainers()
        {
            EndSustainer(ref activeSustainer);
            EndSustainer(ref idleSustainer);
        }

        public override string CompInspectStringExtra()
        {
            // During a death sequence the phase label replaces the charge readout.
            if (deathPhase != DeathPhase.None)
            {
                return deathPhase switch
                {
                    DeathPhase.Pulling => "Vortex PULLING victims...",
                    DeathPhase.Rising => "Vortex RISING...",
                    DeathPhase.Cleanup => "Vortex dissipating...",
                    _ => "Vortex active"
                };
            }

            if (cooldownTicks > 0)
            {
                // Ticks left until the sequence starts. Example: with specialDeathCooldownTicks
                // 600 and cooldownTicks 240, 360 ticks remain and are shown as a period of time.
                int remaining = Props.specialDeathCooldownTicks - cooldownTicks;
                // Shows LOCKED once the lock threshold has been reached, otherwise Charging.
                string extra = cooldownTicks >= Props.lockThresholdTicks ? "LOCKED — " : "Charging — ";
                return $"Vortex {extra}{remaining.ToStringTicksToPeriod()}";
            }

            // Shown whenever no charge has built up, which includes every tick with nobody in
            // range.
            return "Vortex dormant";
        }
    }
}

/*
 * Drives a burner anomaly's dormant and active phases; CompProperties_BurnerAnomaly holds the
 * tunables. CompTick first honours a suppression countdown. On each proximity interval it then
 * flips isActive when a pawn is in range or an item sits on the tile, swapping effecters, playing
 * the activation sound and asking the parent hazard to panic animals. While active, separate
 * intervals burn and ignite pawns on and next to the tile, and burn or shove items there.
 * Sustainers follow the phase, and among dormant burners of one def only the lowest-ID one in a
 * cluster plays the idle drone.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    public class CompProperties_BurnerAnomaly : CompProperties
    {
        // -- VFX --
        // Effecter shown while dormant / while active.
        public EffecterDef dormantEffecter;
        public EffecterDef activeEffecter;

        // -- On-tile pawn damage --
        public DamageDef damageDef;              // default: Burn
        public IntRange damageRange = new IntRange(5, 8);
        /// <summary>
        /// At 60 ticks per second, 20 means three hits a second; with 5–8 each, that is 15–24 raw
        /// damage per second to a pawn on the tile.
        /// </summary>
        public int damageIntervalTicks = 20;

        // -- Adjacent pawn damage --
        public DamageDef adjacentDamageDef;      // default: Burn
        /// <summary>
        /// Rolled separately for each adjacent pawn on each damage interval.
        /// </summary>
        public IntRange adjacentDamageRange = new IntRange(2, 4);

        // -- Sounds --
        public SoundDef activateSound;
        public SoundDef activeSustainerSound;
        public SoundDef idleSustainerSound;

        // -- Pawn fire-ignition --
        // Chance, scaled by the pawn's flammability, that a pawn that survives
        // the damage catches fire. Lower on adjacent cells than on the tile.
        public float onTileIgniteChance = 0.75f;
        /// <summary>
        /// Worked example: a pawn with flammability 0.7 on the tile ignites with chance 0.75 × 0.7
        /// = 0.525 per surviving hit; on an adjacent cell the chance is 0.12 × 0.7 = 0.084.
        /// </summary>
        public float adjacentIgniteChance = 0.12f;
        /// <summary>
        /// Fire size passed to TryAttachFire for both on-tile and adjacent ignition.
        /// </summary>
        public float igniteFireSize = 0.3f;

        // Minimum time the fire stays active once triggered. Prevents rapid
        // on/off toggling that would spam sounds and effecter recreations when
        // a pawn wanders in and out of proximity.
        public int minActiveTicks = 120;

        // -- Proximity detection --
        // How often (in ticks) to check for nearby pawns and items on-tile.
        public int proximityIntervalTicks = 20;
        // Cell radius around the anomaly that counts as "pawn in proximity".
        // 1 = the 3×3 block around the anomaly.
        public int proximityRadius = 1;

        // -- Item burning --
        // Flammable items sitting ON the anomaly tile take burn damage while
        // the anomaly is active; non-flammable items are pushed off the tile.
        public int itemBurnIntervalTicks = 40;
        /// <summary>
        /// Size of the single fire started on the tile when any flammable item or plant was burned
        /// in that pass.
        /// </summary>
        public float itemBurnFireSize = 0.3f;
        // Damage dealt to a burning item per burn tick.
        public IntRange itemBurnDamage = new IntRange(15, 15);

        // -- Effecter retrigger --
        // How often (in ticks) the dormant / active effecter is re-triggered.
        // 0 disables retriggering.
        public int dormantRetriggerIntervalTicks = 480;
        public int activeRetriggerIntervalTicks = 0;

        // Scale applied to the active effecter.
        public float activeEffecterScale = 1.0f;

        // Only one dormant burner within this radius plays the idle sound.
        public int idleClusterRadius = 5;

        public CompProperties_BurnerAnomaly()
        {
            // Ties these properties to CompBurnerAnomaly, so a def listing them gets that comp.
            compClass = typeof(CompBurnerAnomaly);
        }
    }

    public class CompBurnerAnomaly : ThingComp
    {
        private Effecter currentEffecter;
        /// <summary>
        /// Raw stimulus phase. IsActive additionally masks it to false while suppressed.
        /// </summary>
        private bool isActive;

        // Suppression timer. While > 0, this anomaly's trigger pipeline is
        // paused entirely — no effecter, no sounds, no damage, no proximity
        // scan. Ticks down each tick; at 0 the anomaly returns to dormant.
        private int disabledTicksLeft;

        // Retrigger state — see CompProperties_BurnerAnomaly.dormant/active
        // RetriggerIntervalTicks.
        private int ticksUntilRetrigger;

        // Earliest tick at which an active anomaly may return to dormant.
        private int minActiveUntilTick;

        // Per-instance sustainers — the hiss loops while active, the drone
        // loops while idle. Set in UpdateSustainers via StartSustainer/EndSustainer.
        private Sustainer activeSustainer;
        private Sustainer idleSustainer;

        public CompProperties_BurnerAnomaly Props => (CompProperties_BurnerAnomaly)props;

        public bool IsDisabled => disabledTicksLeft > 0;
        public bool IsActive => isActive && !IsDisabled;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            // Restores the saved phase's effecter on spawn or reload. A suppressed burner gets the
            // dormant effecter here, and CompTick removes it on its next tick.
            SwitchToEffecter(isActive && !IsDisabled);
            UpdateSustainers();
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            CleanupEffecter();
            // Ends the effecter and looping sounds when the burner leaves the map. PostDestroy
            // repeats this, and both helpers do nothing on fields that are already null.
            EndAllSustainers();
            base.PostDeSpawn(map, mode);
        }

        // Also clean up when the parent is destroyed.
        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            CleanupEffecter();
            EndAllSustainers();
            base.PostDestroy(mode, previousMap);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            // Phase, suppression countdown and minimum-active deadline are saved. The effecter,
            // sustainers and retrigger countdown are rebuilt on spawn through SwitchToEffecter and
            // UpdateSustainers.
            Scribe_Values.Look(ref isActive, "isActive");
            Scribe_Values.Look(ref disabledTicksLeft, "disabledTicksLeft");
            Scribe_Values.Look(ref minActiveUntilTick, "minActiveUntilTick");
        }

        public override void CompTick()
        {
            if (parent == null || !parent.Spawned) return;

            // Loop is:
            //   1. Disabled gate — suppressed anomalies idle, no trigger work.
            //   2. Every proximityIntervalTicks: flip isActive based on stimulus.
            //   3. Effecter ticks every frame and retriggers on its own cadence.
            //   4. ApplyDamage / HandleItemsOnTile fire on their own intervals.
            //   5. Idle-speaker rule (UpdateSustainers) silences all but one of
            //      the dormant burners in a tight cluster.

            if (disabledTicksLeft > 0)
            {
                disabledTicksLeft--;
                // Keep the effecter and sustainers down while suppressed; on
                // the last suppressed tick restore the dormant effecter and
                // sounds.
                if (currentEffecter != null) CleanupEffecter();
                EndAllSustainers();
                // Example: Disable(600) keeps the burner silent for 600 ticks. On the tick the
                // counter reaches 0, the burner is set dormant and its dormant effecter and sound
                // are restored; proximity scanning resumes on the next tick.
                if (disabledTicksLeft == 0)
                {
                    isActive = false;
                    SwitchToEffecter(false);
                    UpdateSustainers();
                }
                return;
            }

            // IsHashIntervalTick offsets the interval by a hash of the parent, so burners spread
            // their scans across different ticks.
            if (parent.IsHashIntervalTick(Props.proximityIntervalTicks))
            {
                bool shouldBeActive = AnyPawnInProximity() || AnyItemOnOwnTile();

                // Activation happens on the first scan that finds a stimulus. Deactivation
                // additionally waits for minActiveUntilTick.
                if (shouldBeActive && !isActive)
                {
                    isActive = true;
                    minActiveUntilTick = Find.TickManager.TicksGame + Props.minActiveTicks;
                    SwitchToEffecter(true);
                    // After the sound, the parent is asked to panic animals. Only a
                    // Building_AnomalyHazard parent does this, and that building's own 300-tick
                    // cooldown limits how often it fires.
                    PlayActivateSound();
                    (parent as Building_AnomalyHazard)?.TriggerWildAnimalPanic();
                }
                else if (!shouldBeActive && isActive
                         && Find.TickManager.TicksGame >= minActiveUntilTick)
                {
                    isActive = false;
                    SwitchToEffecter(false);
                }

                // Runs on every scan, not only on phase changes, so the idle-speaker choice tracks
                // neighbours that activate, get suppressed or disappear.
                UpdateSustainers();
            }

            // Tick the effecter every frame so its interval-driven subeffects
            // run smoothly instead of bursting on the proximity cadence.
            if (currentEffecter != null)
            {
                currentEffecter.EffectTick(parent, parent);

                // Retrigger the effecter periodically so its one-shot
                // subeffects keep showing.
                int retriggerInterval = isActive
                    ? Props.activeRetriggerIntervalTicks
                    : Props.dormantRetriggerIntervalTicks;
                // Example: dormant with interval 480, the counter drops each tick, re-fires the
                // effecter at zero, then resets to 480. The active default of 0 skips this block
                // entirely.
                if (retriggerInterval > 0)
                {
                    ticksUntilRetrigger--;
                    if (ticksUntilRetrigger <= 0)
                    {
                        // A target at the parent's cell, passed as both source and destination.
                        TargetInfo target = new TargetInfo(
                            parent.Position, parent.Map, false
                        );
                        currentEffecter.Trigger(target, target);
                        ticksUntilRetrigger = retriggerInterval;
                    }
                }
            }

            // Uses the raw flag. Disabled burners never reach this point because of the early
            // return above.
            if (isActive)
            {
                if (parent.IsHashIntervalTick(Props.damageIntervalTicks))
                {
                    ApplyDamageToPawnsOnTile();
                }
                if (parent.IsHashIntervalTick(Props.itemBurnIntervalTicks))
                {
                    HandleItemsOnTile();
                }
            }
        }

        // Checks all pawns within proximityRadius cells of the anomaly.
        private bool AnyPawnInProximity()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            int r = Props.proximityRadius;

            for (int dx = -r; dx <= r; dx++)
            {
                for (int dz = -r; dz <= r; dz++)
                {
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map)) continue;
                    List<Thing> things = cell.GetThingList(map);
                    for (int i = 0; i < things.Count; i++)
                    {
                        // Any Pawn counts, including colonists, animals, hostiles and downed
                        // pawns, and the anomaly's own cell is part of the square.
                        if (things[i] is Pawn) return true;
                    }
                }
            }
            return false;
        }

        // Any item sitting directly on the anomaly's own tile counts as a
        // stimulus — a dropped stack, a pawn hauling through, anything.
        // Pawns still route through AnyPawnInProximity.
        private bool AnyItemOnOwnTile()
        {
            Map map = parent.Map;
            List<Thing> things = parent.Position.GetThingList(map);
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                // The anomaly building itself is in this list and must not count as a stimulus.
                if (t == parent) continue;
                // Pawns have category Pawn, not Item, so they do not satisfy this check.
                if (t.def.category == ThingCategory.Item) return true;
            }
            return false;
        }

        // Deals burn damage to every pawn on the anomaly's tile, then optionally
        // to pawns on the 8 adjacent cells.
        private void ApplyDamageToPawnsOnTile()
        {
            Map map = parent.Map;
            DamageDef onTileDmg  = Props.damageDef ?? DamageDefOf.Burn;

            // Snapshot the tile list before iterating so any damage that triggers
            // pawn death (which removes from the grid list) doesn't skip entries.
            List<Thing> onTile = parent.Position
                .GetThingList(map)
                .ToList();
            for (int i = 0; i < onTile.Count; i++)
            {
                // The Dead check also covers pawns in the snapshot that died after it was taken.
                if (onTile[i] is Pawn pawn && !pawn.Dead)
                {
                    int amount = Props.damageRange.RandomInRange;
                    pawn.TakeDamage(new DamageInfo(
                        onTileDmg, amount, armorPenetration: 0f,
                        angle: -1f, instigator: parent
                    ));
                    // Survived the damage — maybe catch fire, with the chance
                    // scaled by the pawn's flammability.
                    if (!pawn.Dead
                        && Props.onTileIgniteChance > 0f)
                    {
                        // The chance scales linearly with flammability, so a pawn with
                        // flammability 0 never ignites from this roll.
                        float ignite = Props.onTileIgniteChance
                            * pawn.GetStatValue(StatDefOf.Flammability);
                        if (Rand.Chance(ignite))
                        {
                            pawn.TryAttachFire(Props.igniteFireSize, parent);
                        }
                    }
                }
            }

            // Skips the whole neighbour scan when adjacent damage is configured off.
            if (Props.adjacentDamageRange.max <= 0) return;

            DamageDef adjDmg = Props.adjacentDamageDef ?? DamageDefOf.Burn;
            IntVec3 center = parent.Position;
            // Adjacent cells are the fixed ring of 8 around the tile, independent of
            // proximityRadius. A larger proximityRadius lets pawns trigger the burner without
            // taking adjacent damage.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map)) continue;
                    List<Thing> onAdj = cell
                        .GetThingList(map)
                        .ToList();
                    for (int i = 0; i < onAdj.Count; i++)
                    {
                        if (onAdj[i] is Pawn pawn && !pawn.Dead)
                        {
                            int amount = Props.adjacentDamageRange.RandomInRange;
                            // A roll of 0 or less, possible when the range's min is not positive,
                            // skips that pawn.
                            if (amount <= 0) continue;
                            pawn.TakeDamage(new DamageInfo(
                                adjDmg, amount, armorPenetration: 0f,
                                angle: -1f, instigator: parent
                            ));
                            // Adjacent ignite is intentionally lower than
                            // on-tile because "running through" pawns and
                            // "standing on it" pawns shouldn't be equally
                            // at risk.
                            if (!pawn.Dead
                                && Props.adjacentIgniteChance > 0f)
                            {
                                float ignite = Props.adjacentIgniteChance
                                    * pawn.GetStatValue(StatDefOf.Flammability);
                                if (Rand.Chance(ignite))
                                {
                                    pawn.TryAttachFire(Props.igniteFireSize, parent);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Flammable items and plants on the anomaly's tile take burn damage
        // and a fire is started there; non-flammable items are pushed off.
        // Pawns are left alone here — their on-tile damage is
        // ApplyDamageToPawnsOnTile's job.
        private void HandleItemsOnTile()
        {
            Map map = parent.Map;
            // Snapshot so damage that destroys a thing mid-iteration
            // doesn't skip siblings.
            List<Thing> onTile = parent.Position
                .GetThingList(map)
                .ToList();

            // Tracks whether anything was burned, so at most one fire is started on the tile per
            // pass.
            bool lit = false;
            for (int i = 0; i < onTile.Count; i++)
            {
                Thing t = onTile[i];
                if (t == parent) continue;
                // Fires on the tile are neither burned nor pushed.
                if (t is Pawn || t is Fire) continue;
                // Earlier steps in this pass may have destroyed or moved a snapshot entry, so
                // stale entries are skipped.
                if (t.Destroyed || !t.Spawned) continue;

                // Items are split on FlammableNow, checked on this instance at this moment; an
                // item failing it is pushed off rather than left in place.
                if (t.def.category == ThingCategory.Item)
                {
                    // Flammable items take burn damage; others are pushed to
                    // a walkable neighbour.
                    if (t.FlammableNow)
                    {
                        lit = true;
                        ApplyBurnDamage(t);
                    }
                    else
                    {
                        TryPushItemOff(t);
                    }
                }
                else if (t.def.category == ThingCategory.Plant && t.FlammableNow)
                {
                    // Plants are only burned; a plant that is not FlammableNow is neither burned
                    // nor moved.
                    lit = true;
                    ApplyBurnDamage(t);
                }
            }

            if (lit)
            {
                FireUtility.TryStartFireIn(
                    parent.Position,
                    map,
                    Props.itemBurnFireSize,
                    parent,
                    null
                );
            }
        }

        private void ApplyBurnDamage(Thing t)
        {
            int amount = Props.itemBurnDamage.RandomInRange;
            if (amount <= 0) return;
            // Uses Flame rather than the configurable damageDef used for pawns.
            t.TakeDamage(new DamageInfo(
                def:              DamageDefOf.Flame,
                amount:           amount,
                armorPenetration: 0f,
                angle:            -1f,
                instigator:       parent
            ));
        }

        // Non-flammable items on the anomaly tile get nudged to a random
        // cardinal-or-diagonal walkable neighbor.
        private void TryPushItemOff(Thing item)
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;
            List<IntVec3> options = new List<IntVec3>();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    IntVec3 cell = new IntVec3(center.x + dx, 0, center.z + dz);
                    if (!cell.InBounds(map)) continue;
                    // Candidates are the in-bounds, walkable neighbours among the 8. With none,
                    // the item stays put and keeps counting as a stimulus in AnyItemOnOwnTile.
                    if (!cell.Walkable(map)) continue;
                    options.Add(cell);
                }
            }
            if (options.Count == 0) return;

            IntVec3 dest = options.RandomElement();
            // The item is despawned first and then placed. ThingPlaceMode.Near lets the placement
            // fall to a nearby cell if dest itself can't take it.
            item.DeSpawn();
            if (!GenPlace.TryPlaceThing(item, dest, map, ThingPlaceMode.Near))
            {
                // Destination can't hold the thing — put it back on the tile
                // so it doesn't vanish after the despawn above.
                GenSpawn.Spawn(item, center, map);
            }
        }

        private void SwitchToEffecter(bool active)
        {
            // The current effecter is torn down first, so each burner holds at most one effecter
            // instance.
            CleanupEffecter();

            EffecterDef def = active ? Props.activeEffecter : Props.dormantEffecter;
            // With no def for the requested phase, the burner shows nothing, and the retrigger
            // reset and activation flecks are skipped too.
            if (def == null) return;

            // Active spawns at activeEffecterScale; dormant at 1.0.
            float scale = active ? Props.activeEffecterScale : 1f;
            currentEffecter = def.Spawn(
                parent.Position, parent.Map, scale
            );

            // Reset the retrigger timer with a random initial offset. Without
            // the jitter, every anomaly's first retrigger would land on the
            // same tick and the whole cluster would synchronize.
            int retriggerInterval = active
                ? Props.activeRetriggerIntervalTicks
                : Props.dormantRetriggerIntervalTicks;
            // Example: a dormant interval of 480 starts the counter anywhere from 0 up to 480, so
            // ten burners spawned together retrigger on scattered ticks. A start of 0 retriggers
            // on the very next tick.
            ticksUntilRetrigger = retriggerInterval > 0
                ? Rand.Range(0, retriggerInterval)
                : 0;

            // Fire a short burst of flecks on the activation edge so the
            // player gets immediate visual feedback that something flared.
            if (active)
            {
                SpawnImmediateFireFlecks();
            }
        }

        /// <summary>
        /// Four jittered flame flecks plus one glow. Each fleck def is looked up silently, so a
        /// missing def just drops that part.
        /// </summary>
        private void SpawnImmediateFireFlecks()
        {
            Map map = parent.Map;
            IntVec3 center = parent.Position;

            // Each spawn gets its own velocity jitter so the flecks lift
            // rather than sitting still.
            for (int i = 0; i < 4; i++)
            {
                FleckDef swirl = DefDatabase<FleckDef>.GetNamedSilentFail("FireSpew_Short");
                if (swirl != null)
                {
                    Vector3 jitter = new Vector3(
                        Rand.Range(-0.15f, 0.15f), 0f, Rand.Range(-0.15f, 0.15f)
                    );
                    FleckCreationData data = FleckMaker.GetDataStatic(
                        center.ToVector3Shifted() + jitter,
                        map,
                        swirl,
                        Rand.Range(0.8f, 1.2f)
                    );
                    // An angle within 15 degrees either side and a speed of 4–7 give each fleck
                    // its own drift.
                    data.velocityAngle = Rand.Range(-15f, 15f);
                    data.velocitySpeed = Rand.Range(4f, 7f);
                    map.flecks.CreateFleck(data);
                }
            }

            // Short glow at the center of the anomaly.
            FleckDef glow = DefDatabase<FleckDef>.GetNamedSilentFail("FireSpew_Glow");
            if (glow != null)
            {
                FleckMaker.Static(center.ToVector3Shifted(), map, glow, 0.8f);
            }
        }

        private void CleanupEffecter()
        {
            if (currentEffecter != null)
            {
                currentEffecter.Cleanup();
                currentEffecter = null;
            }
        }

        // Suppresses the anomaly for `ticks` ticks: drops it to dormant and
        // tears the effecter + sustainers down so the change shows at once.
        public void Disable(int ticks)
        {
            // Zero or negative durations are ignored, leaving any current suppression unchanged. A
            // positive value replaces the remaining time rather than adding to it.
            if (ticks <= 0) return;
            disabledTicksLeft = ticks;
            isActive = false;
            CleanupEffecter();
            EndAllSustainers();
        }

        private void PlayActivateSound()
        {
            if (Props.activateSound == null) return;
            // A map is needed for the sound's target, so nothing plays for a parent without one.
            if (parent.Map == null) return;
            Props.activateSound.PlayOneShot(new TargetInfo(parent.Position, parent.Map));
        }

        // Picks the right sustainer for the current phase and idle-speaker
        // rule, and tears down stale ones. Only one dormant burner in a
        // cluster plays the drone, so a cluster of 5 dormant burners
        // doesn't turn into a 5x buzz.
        private void UpdateSustainers()
        {
            // Disabled burners and unspawned parents end both sounds, so a call made during
            // suppression, as PostSpawnSetup may make, leaves the burner silent.
            if (parent == null || !parent.Spawned || parent.Map == null || IsDisabled)
            {
                EndAllSustainers();
                return;
            }

            if (isActive)
            {
                EndSustainer(ref idleSustainer);
                // Starts a sustainer only if none is running, so calls on every scan don't stack
                // them.
                if (activeSustainer == null && Props.activeSustainerSound != null)
                {
                    activeSustainer = StartSustainer(Props.activeSustainerSound);
                }
            }
            else
            {
                EndSustainer(ref activeSustainer);
                // The drone plays only on the idle speaker. If another dormant burner nearby holds
                // that role, this one's drone is ended.
                if (Props.idleSustainerSound != null && IsIdleSpeaker())
                {
                    if (idleSustainer == null)
                    {
                        idleSustainer = StartSustainer(Props.idleSustainerSound);
                    }
                }
                else
                {
                    EndSustainer(ref idleSustainer);
                }
            }
        }

        // True iff no other dormant, non-disabled burner of the same def with
        // a lower thingID lives within idleClusterRadius of this one.
        private bool IsIdleSpeaker()
        {
            Map map = parent.Map;
            if (map == null) return false;

            int radiusSq = Props.idleClusterRadius * Props.idleClusterRadius;
            int myId = parent.thingIDNumber;
            IntVec3 myPos = parent.Position;

            // Only burners of this exact def are compared, so nearby burners of different defs
            // each choose their own speaker.
            List<Thing> burners = map.listerThings
                .ThingsOfDef(parent.def);
            for (int i = 0; i < burners.Count; i++)
            {
                Thing other = burners[i];
                if (other == parent) continue;
                if (other.thingIDNumber >= myId) continue;
                if ((other.Position - myPos).LengthHorizontalSquared > radiusSq) continue;
                CompBurnerAnomaly otherComp = other.TryGetComp<CompBurnerAnomaly>();
                // A same-def thing without the comp is ignored. Active burners don't claim the
                // slot either: with IDs 10 (active) and 12 (dormant) in range, 12 speaks, and once
                // 10 goes dormant, 12's next scan ends its drone.
                if (otherComp == null) continue;
                // A disabled burner is silent, so it doesn't claim the idle
                // slot. The lowest-thingID dormant, non-disabled burner in
                // range speaks.
                if (!otherComp.IsActive && !otherComp.IsDisabled) return false;
            }
            return true;
        }

        private Sustainer StartSustainer(SoundDef def)
        {
            SoundInfo info = SoundInfo.InMap(
                new TargetInfo(parent.Position, parent.Map, false),
                MaintenanceType.None
            );
            // MaintenanceType.None means the sustainer needs no per-tick maintain call and keeps
            // running until EndSustainer ends it.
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

        private void EndAllSustainers()
        {
            EndSustainer(ref activeSustainer);
            EndSustainer(ref idleSustainer);
        }

        public override string CompInspectStringExtra()
        {
            if (IsDisabled)
            {
                // Shows the remaining suppression as a period; otherwise the raw phase flag picks
                // the text.
                return "Suppressed: " + GenDate.ToStringTicksToPeriod(
                    disabledTicksLeft, allowSeconds: true);
            }
            return isActive ? "Anomaly active — danger!" : "Anomaly dormant";
        }
    }
}

/*
 * A temporary hovering thing that winds up for a set number of ticks and then throws a projectile
 * at a target. Setup stores the launcher, target, projectile def and sounds, and starts the
 * countdown. The hover sound starts only if the rock is already on a map when Setup is called.
 * Each Tick counts down and recomputes progress, which DrawAt turns into a quick rise, a
 * sinusoidal hover and a side wobble. When the count reaches zero, EndWindup plays the throw
 * sound, spawns and launches the projectile, and destroys the rock. The Destroy override ends the
 * hover sound.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
    public class PhantomWindupRock : ThingWithComps
    {
        /// <summary>
        /// Remaining and total windup ticks; their ratio gives progress.
        /// </summary>
        private int ticksRemaining;
        private int totalTicks;
        private float bobPhase;
        private float hoverPhase;
        private float progress;

        // Saved from Setup
        private Thing launcher;
        private LocalTargetInfo target;
        private ThingDef projDef;
        private SoundDef hoverSound;
        private SoundDef throwSound;

        private Sustainer hoverSustainer;

        public void Setup(Thing launcher, LocalTargetInfo target, int windupTicks,
                          ThingDef projDef, SoundDef hoverSound, SoundDef throwSound)
        {
            this.launcher = launcher;
            this.target = target;
            ticksRemaining = windupTicks;
            totalTicks = windupTicks;
            // A random starting phase keeps several rocks from wobbling in step.
            bobPhase = Rand.Range(0f, 2f * Mathf.PI);
            hoverPhase = 0f;
            progress = 0f;
            this.projDef = projDef;
            this.hoverSound = hoverSound;
            this.throwSound = throwSound;

            // Start the hover sound for the whole windup
            if (hoverSound != null && Map != null)
            {
                // With MaintenanceType.None the sustainer needs no per-tick upkeep and plays until
                // End is called.
                var info = SoundInfo.InMap(new TargetInfo(Position, Map), MaintenanceType.None);
                hoverSustainer = hoverSound.TrySpawnSustainer(info);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksRemaining, "ticksRemaining");
            Scribe_Values.Look(ref totalTicks, "totalTicks");
            Scribe_Values.Look(ref bobPhase, "bobPhase");
            Scribe_Values.Look(ref hoverPhase, "hoverPhase");
            Scribe_Values.Look(ref progress, "progress");
            Scribe_References.Look(ref launcher, "launcher");
            Scribe_TargetInfo.Look(ref target, "target");
            Scribe_Defs.Look(ref projDef, "projDef");
            Scribe_Defs.Look(ref hoverSound, "hoverSound");
            Scribe_Defs.Look(ref throwSound, "throwSound");
        }

        protected override void Tick()
        {
            base.Tick();
            ticksRemaining--;

            bobPhase += 0.07f;
            // progress 0 (just spawned) → 1 (throw)
            progress = 1f - (float)ticksRemaining / Mathf.Max(1, totalTicks);

            // Start hover oscillation after the rise stage
            if (progress >= 0.35f)
            {
                hoverPhase += 0.07f;
            }

            // A rock whose windup was 0 reaches this on its first tick and ends at once.
            if (ticksRemaining <= 0)
            {
                EndWindup();
            }
        }

        private void EndWindup()
        {
            try
            {
                if (Map == null || Destroyed)
                    return;
                // The target must be a live Thing; a cell-only target ends the windup without
                // firing.
                if (target.Thing == null || target.Thing.Destroyed || !target.Cell.InBounds(Map))
                    return;

                if (projDef == null)
                    return;

                if (throwSound != null)
                {
                    throwSound.PlayOneShot(new TargetInfo(Position, Map));
                }

                Vector3 launchFrom = Position.ToVector3Shifted();
                // The projectile is spawned on the rock's own cell; any exception from the spawn
                // or launch is logged, and the finally block still removes the rock.
                var proj = (Projectile)GenSpawn.Spawn(projDef, Position, Map);
                if (proj != null)
                {
                    // The same target serves as both the intended and the used target, and it can
                    // hit anything in its path.
                    proj.Launch(launcher, launchFrom, target, target,
                        ProjectileHitFlags.All, preventFriendlyFire: false, equipment: null);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error($"[TheZoneAnomalies] Phantom rock throw failed: {ex}");
            }
            finally
            {
                // The finally block also runs after the early returns, so the rock never outlives
                // its windup.
                if (!Destroyed)
                    Destroy();
            }
        }

        /// <summary>
        /// Ending the sustainer here covers every way the rock can be destroyed, not just the
        /// normal throw.
        /// </summary>
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // Stop sustainer
            if (hoverSustainer != null)
            {
                hoverSustainer.End();
                hoverSustainer = null;
            }
            base.Destroy(mode);
        }

        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            // Fast easeOutQuad rise to hover height
            float hoverHeight;
            // Example: at progress 0.175, t is 0.5, which eases to 0.75, giving a height of 0.675.
            if (progress < 0.35f)
            {
                float t = progress / 0.35f;
                t = 1f - (1f - t) * (1f - t); // easeOutQuad
                hoverHeight = Mathf.Lerp(0f, 0.9f, t);
            }
            else
            {
                // Oscillates between 0.45 and 1.35; since hoverPhase starts at 0, it begins at
                // 0.9, where the rise ended.
                hoverHeight = 0.9f + Mathf.Sin(hoverPhase) * 0.45f;
            }

            // Sideways sway of ±0.25 cells at 0.7 times the bob rate.
            float wobbleOffset = Mathf.Sin(bobPhase * 0.7f) * 0.25f;

            // Use Z for height so the sprite sits above ground
            Vector3 pos = new Vector3(
                drawLoc.x + wobbleOffset,
                drawLoc.y,
                drawLoc.z + hoverHeight);
            // Keeping drawLoc.y leaves the draw layer unchanged while z lifts the sprite up the
            // screen.
            Graphic.Draw(pos, flip ? Rotation.Opposite : Rotation, this);
        }
    }
}

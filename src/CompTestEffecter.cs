/*
 * Builds debug buttons from two def-name lists set in XML. Each effecter name gets a button that
 * runs that effecter for 120 ticks, and each fleck name one that spawns the fleck once at a random
 * scale. Names with no loaded def still get a button, shown disabled and labelled as missing.
 * Running effecters sit in a list with a per-entry countdown that CompTick decrements, and despawn
 * or destroy cleans them all up. Two fixed buttons spawn real fire and a real EMP explosion for
 * comparison.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    /// <summary>
    /// Binds compClass to CompTestEffecter; both name lists default to empty and are filled from
    /// the def's XML.
    /// </summary>
    public class CompProperties_TestEffecter : CompProperties
    {
        // Effecter defNames to expose as test gizmos. Effecters live in EffecterDef database.
        public List<string> effecterDefNames = new List<string>();

        // Fleck names for direct preview (in case they manifest as flecks, not effecters).
        public List<string> fleckDefNames = new List<string>();

        public CompProperties_TestEffecter()
        {
            compClass = typeof(CompTestEffecter);
        }
    }

    public class CompTestEffecter : ThingComp
    {
        // Active running effecters with their remaining tick budget.
        private readonly List<RunningEffecter> running = new List<RunningEffecter>();

        /// <summary>
        /// StartEffecter matches defName to replace a copy already running; ticksLeft drops by one
        /// per CompTick.
        /// </summary>
        private class RunningEffecter
        {
            public Effecter effecter;
            public int ticksLeft;
            public string defName = "";
        }

        /// <summary>
        /// Hides the base Props with a typed cast, which throws InvalidCastException if the comp
        /// was given another properties class.
        /// </summary>
        public new CompProperties_TestEffecter Props => (CompProperties_TestEffecter)props;

        public override void CompTick()
        {
            base.CompTick();
            // With ticksLeft at 120, an effecter gets 120 EffectTick calls; on the call where
            // ticksLeft reaches 0 it is cleaned up and removed. Reverse iteration keeps RemoveAt
            // from skipping entries.
            for (int i = running.Count - 1; i >= 0; i--)
            {
                var r = running[i];
                r.effecter.EffectTick(parent, parent);
                r.ticksLeft--;
                if (r.ticksLeft <= 0)
                {
                    r.effecter.Cleanup();
                    running.RemoveAt(i);
                }
            }
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            // Emptying the list here means whichever of the two hooks runs second has nothing to
            // clean again.
            foreach (var r in running) r.effecter.Cleanup();
            running.Clear();
            base.PostDeSpawn(map, mode);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            foreach (var r in running) r.effecter.Cleanup();
            running.Clear();
            base.PostDestroy(mode, previousMap);
        }

        /// <summary>
        /// Pressing a button while its effecter is running restarts it with a fresh budget instead
        /// of stacking a second copy. No Trigger call is made, so the effecter acts only through
        /// the EffectTick calls in CompTick.
        /// </summary>
        private void StartEffecter(EffecterDef def, int ticks)
        {
            // Stop any effecter with the same name first
            for (int i = running.Count - 1; i >= 0; i--)
                if (running[i].defName == def.defName)
                { running[i].effecter.Cleanup(); running.RemoveAt(i); }

            var e = def.Spawn(parent.Position, parent.Map);
            running.Add(new RunningEffecter { effecter = e, ticksLeft = ticks, defName = def.defName });
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // Defs are looked up each time gizmos are gathered; a name with no EffecterDef yields
            // a disabled placeholder, and continue skips the working button.
            if (Props.effecterDefNames != null)
            foreach (var name in Props.effecterDefNames)
            {
                var def = DefDatabase<EffecterDef>.GetNamedSilentFail(name);
                if (def == null)
                {
                    yield return new Command_Action
                    {
                        defaultLabel = "(missing: " + name + ")",
                        defaultDesc = "EffecterDef not found in this game's loaded DLCs.",
                        icon = BaseContent.BadTex,
                        Disabled = true,
                        disabledReason = "Missing EffecterDef"
                    };
                    continue;
                }

                yield return new Command_Action
                {
                    defaultLabel = name,
                    defaultDesc = "Play effecter '" + name + "' for 2 seconds (120 ticks).",
                    icon = BaseContent.BadTex,
                    action = () => StartEffecter(def, 120)
                };
            }

            if (Props.fleckDefNames != null)
            foreach (var name in Props.fleckDefNames)
            {
                var def = DefDatabase<FleckDef>.GetNamedSilentFail(name);
                if (def == null)
                {
                    yield return new Command_Action
                    {
                        defaultLabel = "(missing: " + name + ")",
                        defaultDesc = "FleckDef not found in this game's loaded DLCs.",
                        icon = BaseContent.BadTex,
                        Disabled = true,
                        disabledReason = "Missing FleckDef"
                    };
                    continue;
                }

                // Spawns at the cell's shifted center vector with a new random scale between 0.8
                // and 1.5 on each press.
                yield return new Command_Action
                {
                    defaultLabel = "F: " + name,
                    defaultDesc = "Spawn fleck '" + name + "' once on this tile.",
                    icon = BaseContent.BadTex,
                    action = () => FleckMaker.Static(parent.Position.ToVector3Shifted(), parent.Map, def, Rand.Range(0.8f, 1.5f))
                };
            }

            // Always include a "Spawn Fire" control to compare vanilla fire behavior.
            yield return new Command_Action
            {
                defaultLabel = "Spawn Fire (control)",
                defaultDesc = "Spawn a vanilla Fire thing on this tile.",
                icon = BaseContent.BadTex,
                action = () =>
                {
                    // fireSize is set to 1.5 before spawning, so the fire starts at that size.
                    var fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
                    fire.fireSize = 1.5f;
                    GenSpawn.Spawn(fire, parent.Position, parent.Map);
                }
            };

            // And a real EMP explosion to compare with "EMPExplosion" effecter.
            yield return new Command_Action
            {
                defaultLabel = "EMP Explosion (control)",
                defaultDesc = "Trigger a real vanilla EMP explosion on this tile (radius 1.5).",
                icon = BaseContent.BadTex,
                action = () =>
                {
                    // A real explosion of radius 1.5 dealing 30 EMP damage with the parent as
                    // instigator, unlike the zero-damage previews in CompTestPhantomVisuals.
                    GenExplosion.DoExplosion(parent.Position, parent.Map, 1.5f, DamageDefOf.EMP,
                        parent, 30);
                }
            };
        }
    }
}

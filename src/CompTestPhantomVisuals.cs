/*
 * Builds preview buttons from three name lists set in XML: effecters that run for 120 ticks,
 * flecks spawned once, and damage types used for silent explosions of radius 1.5 with damage
 * amount 0. A button is made for every name without checking the def, and pressing one whose def
 * is missing does nothing. Running effecters are stored with an absolute expiry tick that CompTick
 * compares against the game clock. The Clear All button, despawn or destroy cleans them up.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    /// <summary>
    /// Binds compClass to CompTestPhantomVisuals; the lists default to empty.
    /// </summary>
    public class CompProperties_TestPhantomVisuals : CompProperties
    {
        public string categoryLabel = "Phantom";
        public List<string> effecterNames = new List<string>();
        public List<string> fleckNames = new List<string>();
        // Damage def names to trigger zero-damage explosions for visual preview.
        public List<string> explosionDamTypes = new List<string>();

        public CompProperties_TestPhantomVisuals()
        {
            compClass = typeof(CompTestPhantomVisuals);
        }
    }

    public class CompTestPhantomVisuals : ThingComp
    {
        // Active effecters with their expire tick.
        private readonly List<(Effecter effecter, int expireTick)> running = new List<(Effecter effecter, int expireTick)>();

        public new CompProperties_TestPhantomVisuals Props => (CompProperties_TestPhantomVisuals)props;

        public override void CompTick()
        {
            base.CompTick();
            int now = Find.TickManager.TicksGame;
            // Each running effecter is ticked, then dropped once TicksGame reaches its expiry; one
            // started at tick 500 is cleaned up at tick 620.
            for (int i = running.Count - 1; i >= 0; i--)
            {
                var (effecter, expireTick) = running[i];
                effecter.EffectTick(parent, parent);

                if (now >= expireTick)
                {
                    effecter.Cleanup();
                    running.RemoveAt(i);
                }
            }
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (var (effecter, _) in running) effecter.Cleanup();
            running.Clear();
            base.PostDeSpawn(map, mode);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            foreach (var (effecter, _) in running) effecter.Cleanup();
            running.Clear();
            base.PostDestroy(mode, previousMap);
        }

        /// <summary>
        /// Each press adds a new entry even if the same effecter is already running, so repeated
        /// presses overlap, and each copy expires 120 ticks after its own start.
        /// </summary>
        private void StartEffecter(string name)
        {
            var def = DefDatabase<EffecterDef>.GetNamedSilentFail(name);
            if (def == null) return;
            var effecter = def.Spawn(parent.Position, parent.Map);
            var target = new TargetInfo(parent.Position, parent.Map);
            // Trigger once now so single-shot effecters play
            effecter.Trigger(target, target, -1);
            running.Add((effecter, Find.TickManager.TicksGame + 120));
        }

        private void SpawnFleck(string name, float scale = 1f)
        {
            var def = DefDatabase<FleckDef>.GetNamedSilentFail(name);
            if (def == null) return;
            FleckMaker.Static(parent.Position, parent.Map, def, scale);
        }

        private void DoExplosion(string damTypeName)
        {
            var def = DefDatabase<DamageDef>.GetNamedSilentFail(damTypeName);
            if (def == null) return;
            // Passes damage amount 0 and turns explosion sounds off; the radius is fixed at 1.5
            // whatever the damage type.
            GenExplosion.DoExplosion(parent.Position, parent.Map, 1.5f, def, parent, 0, doSoundEffects: false);
        }

        private Command_Action MakeGizmo(string label, string desc, System.Action action)
        {
            return new Command_Action
            {
                defaultLabel = label,
                defaultDesc = desc,
                icon = BaseContent.BadTex,
                action = action
            };
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            if (Props.effecterNames != null)
                foreach (var name in Props.effecterNames)
                {
                    yield return MakeGizmo(name, "Spawn effecter '" + name + "' for 2 seconds.",
                        () => StartEffecter(name));
                }

            if (Props.fleckNames != null)
                foreach (var name in Props.fleckNames)
                {
                    yield return MakeGizmo("F: " + name, "Spawn fleck '" + name + "' once.",
                        () => SpawnFleck(name));
                }

            if (Props.explosionDamTypes != null)
                foreach (var name in Props.explosionDamTypes)
                {
                    yield return MakeGizmo("X: " + name, "Trigger zero-damage explosion with DamageDef '" + name + "' for visuals.",
                        () => DoExplosion(name));
                }

            // Stops effecters only; flecks and explosions are not tracked.
            yield return MakeGizmo("OFF / Clear All", "Stops all running effecters.", () =>
            {
                foreach (var (effecter, _) in running) effecter.Cleanup();
                running.Clear();
            });
        }
    }
}

/*
 * Gives a thing a fixed set of debug buttons that play acid and slime visuals on its own tile.
 * Most buttons spawn a one-off fleck by def name, one starts a toxic impact effecter, and two
 * spawn filth. Effecters and filth go into the two lists, so CompTick can keep ticking each
 * effecter until its expiry tick. The same lists let despawn, destroy or the Clear Filth button
 * remove what this comp created. Defs missing from the loaded content are skipped without error.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    /// <summary>
    /// Points compClass at CompTestAcidOneshot so a ThingDef listing these properties gets that
    /// comp; it carries no settings of its own.
    /// </summary>
    public class CompProperties_TestAcidOneshot : CompProperties
    {
        public CompProperties_TestAcidOneshot()
        {
            compClass = typeof(CompTestAcidOneshot);
        }
    }

    public class CompTestAcidOneshot : ThingComp
    {
        /// <summary>
        /// Each entry pairs a live effecter with the absolute game tick at which it should stop;
        /// SpawnEffecterBurst adds entries and CompTick removes them.
        /// </summary>
        private readonly List<(Effecter effecter, int expireTick)> runningBursts = new();
        /// <summary>
        /// Holds only filth spawned by this comp, so cleanup never touches filth made by pawns or
        /// other code.
        /// </summary>
        private readonly List<Thing> spawnedFilth = new();

        public override void CompTick()
        {
            base.CompTick();
            int now = Find.TickManager.TicksGame;
            // Walks backwards so RemoveAt does not shift entries not yet visited. The effecter is
            // ticked before the expiry check, so it gets one last EffectTick on its final tick: a
            // burst started at tick 1000 expires at 1060 and is cleaned up on the first CompTick
            // where TicksGame is 1060 or more.
            for (int i = runningBursts.Count - 1; i >= 0; i--)
            {
                var (effecter, expireTick) = runningBursts[i];
                effecter.EffectTick(parent, parent);

                if (now >= expireTick)
                {
                    effecter.Cleanup();
                    runningBursts.RemoveAt(i);
                }
            }
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            // Cleanup runs here and in PostDestroy; because the list is emptied, whichever hook
            // runs second finds nothing left to clean.
            foreach (var (effecter, _) in runningBursts)
                effecter.Cleanup();
            runningBursts.Clear();
            // Moving or removing the tester also destroys the filth it spawned.
            ClearFilth();
            base.PostDeSpawn(map, mode);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            foreach (var (effecter, _) in runningBursts)
                effecter.Cleanup();
            runningBursts.Clear();
            ClearFilth();
            base.PostDestroy(mode, previousMap);
        }

        private void ClearFilth()
        {
            foreach (var thing in spawnedFilth)
            {
                // Filth may already be gone, for example cleaned by a pawn, so null and destroyed
                // entries are skipped; the list is emptied either way.
                if (thing != null && !thing.Destroyed)
                    thing.Destroy(DestroyMode.Vanish);
            }
            spawnedFilth.Clear();
        }

        private void SpawnFleck(string defName, float scale = 1f)
        {
            // GetNamedSilentFail returns null for a def that isn't loaded, so a button for a fleck
            // from an absent DLC does nothing.
            var fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail(defName);
            if (fleckDef == null) return;
            FleckMaker.Static(parent.Position, parent.Map, fleckDef, scale);
        }

        private void SpawnEffecterBurst(EffecterDef def)
        {
            // The effecter lives at the parent's cell until CompTick or a despawn or destroy hook
            // calls Cleanup on it.
            var effecter = def.Spawn(parent.Position, parent.Map);
            var target = new TargetInfo(parent.Position, parent.Map);
            // Trigger with one on-tick so single-frame anims actually play.
            effecter.Trigger(target, target, -1);
            // Keep ticking for 60 ticks (1 sec) so animated effecters play through.
            runningBursts.Add((effecter, Find.TickManager.TicksGame + 60));
        }

        private void SpawnFilth(string defName)
        {
            var filthDef = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (filthDef == null) return;
            var filth = ThingMaker.MakeThing(filthDef);
            GenSpawn.Spawn(filth, parent.Position, parent.Map);
            spawnedFilth.Add(filth);
        }

        /// <summary>
        /// Every button shares the UI/AcidOneshot icon; if the texture lookup returns null, the
        /// BadTex placeholder is used.
        /// </summary>
        private Command_Action MakeGizmo(string label, string desc, System.Action action)
        {
            return new Command_Action
            {
                defaultLabel = label,
                defaultDesc = desc,
                icon = ContentFinder<Texture2D>.Get("UI/AcidOneshot") ?? BaseContent.BadTex,
                action = action
            };
        }

        /// <summary>
        /// The button list is rebuilt each time gizmos are gathered, and each lambda captures only
        /// a literal name, so every press looks its def up again.
        /// </summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield return MakeGizmo("Acid Cloud",
                "AcidCloud — green-tinted smoke cloud. Core.",
                () => SpawnFleck("AcidCloud"));

            yield return MakeGizmo("Acid Spray",
                "AcidSpray — fast acid spray fleck. Core.",
                () => SpawnFleck("AcidSpray"));

            yield return MakeGizmo("Acid Spit Impact",
                "Fleck_AcidSpitImpact — animated 8-frame splash sheet. Anomaly.",
                () => SpawnFleck("Fleck_AcidSpitImpact"));

            yield return MakeGizmo("Acid Mist",
                "Fleck_AcidSpitLaunchedMist — dense green mist. Anomaly.",
                () => SpawnFleck("Fleck_AcidSpitLaunchedMist"));

            yield return MakeGizmo("Acid Glob",
                "Fleck_AcidSpitLaunchedGlob — acid glob projectile. Anomaly.",
                () => SpawnFleck("Fleck_AcidSpitLaunchedGlob"));

            yield return MakeGizmo("Dense Mist",
                "Fleck_AcidSpitLaunchedDenseMist — thicker mist variant. Anomaly.",
                () => SpawnFleck("Fleck_AcidSpitLaunchedDenseMist"));

            yield return MakeGizmo("Fast Glob",
                "Fleck_AcidSpitLaunchedGlobFast — fast-moving glob. Anomaly.",
                () => SpawnFleck("Fleck_AcidSpitLaunchedGlobFast"));

            yield return MakeGizmo("Cocoon Slime",
                "CocoonDestroyedSlime — green slime spatter (random A/B/C). Core.",
                () => SpawnFleck("CocoonDestroyedSlime"));

            yield return MakeGizmo("Green Pulse",
                "BandNodeGreenPulse — subtle green glow pulse. Biotech.",
                () => SpawnFleck("BandNodeGreenPulse"));

            yield return MakeGizmo("Toxic Impact",
                "Impact_Toxic — bright green damage burst effecter. Core.",
                () =>
                {
                    // Unlike the fleck buttons, this goes through SpawnEffecterBurst, so the
                    // effect is tracked and ticked for 60 ticks.
                    var def = DefDatabase<EffecterDef>.GetNamedSilentFail("Impact_Toxic");
                    if (def != null) SpawnEffecterBurst(def);
                });

            yield return MakeGizmo("Filth: Spent Acid",
                "Spawns Filth_SpentAcid on this tile.",
                () => SpawnFilth("Filth_SpentAcid"));

            yield return MakeGizmo("Filth: Slime",
                "Spawns Filth_Slime on this tile.",
                () => SpawnFilth("Filth_Slime"));

            // Removes only the filth recorded in spawnedFilth.
            yield return MakeGizmo("Clear Filth",
                "Removes all filth spawned by this tester.",
                () => ClearFilth());
        }
    }
}

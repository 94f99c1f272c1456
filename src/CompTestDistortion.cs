/*
 * Adds debug buttons that preview heat haze, psychic pulse and distortion ring visuals on the
 * parent's tile. Most buttons fire a one-off fleck. Two spawn a mote at the parent's true center,
 * attached to the parent when the mote type allows it. Motes spawned with maintain set go into
 * activeMotes, where CompTick keeps them alive until Clear Motes, despawn or destruction destroys
 * them. Motes spawned without maintain fade on their own and are not tracked.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies
{
    /// <summary>
    /// Binds compClass to CompTestDistortion; there are no configurable fields.
    /// </summary>
    public class CompProperties_TestDistortion : CompProperties
    {
        public CompProperties_TestDistortion()
        {
            compClass = typeof(CompTestDistortion);
        }
    }

    public class CompTestDistortion : ThingComp
    {
        /// <summary>
        /// Holds only motes spawned with maintain true; CompTick prunes ones that are gone, and
        /// ClearMotes destroys the rest.
        /// </summary>
        private readonly List<Mote> activeMotes = new List<Mote>();

        public override void CompTick()
        {
            base.CompTick();

            // A reverse loop keeps removals from skipping entries. A mote whose def needs
            // maintenance is kept alive by the Maintain call here, so leaving this list is what
            // lets it lapse; tracked motes without that flag run on their own lifetime.
            for (int i = activeMotes.Count - 1; i >= 0; i--)
            {
                if (activeMotes[i] == null || activeMotes[i].Destroyed)
                {
                    activeMotes.RemoveAt(i);
                    continue;
                }
                if (activeMotes[i].def.mote.needsMaintenance)
                    activeMotes[i].Maintain();
            }
        }

        public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
        {
            // Tracked motes are destroyed outright rather than left to lapse; clearing the list
            // means a later PostDestroy finds nothing.
            ClearMotes();
            base.PostDeSpawn(map, mode);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            ClearMotes();
            base.PostDestroy(mode, previousMap);
        }

        private void ClearMotes()
        {
            foreach (var mote in activeMotes)
            {
                // A mote may already have expired or been destroyed elsewhere, so only live ones
                // are destroyed.
                if (mote != null && !mote.Destroyed)
                    mote.Destroy(DestroyMode.Vanish);
            }
            activeMotes.Clear();
        }

        private void SpawnFleck(string defName, float scale = 1f)
        {
            var fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail(defName);
            if (fleckDef == null) return;
            FleckMaker.Static(parent.Position, parent.Map, fleckDef, scale);
        }

        /// <summary>
        /// attach binds the mote to the parent only if the created mote is a MoteAttached; maintain
        /// decides whether CompTick keeps it alive.
        /// </summary>
        private void SpawnMote(string defName, bool attach = false, bool maintain = false)
        {
            var moteDef = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (moteDef == null) return;

            // TrueCenter gives a world-space point at the middle of the parent, unlike the cell
            // position the fleck helper uses.
            Vector3 pos = parent.TrueCenter();
            var mote = MoteMaker.MakeStaticMote(pos, parent.Map, moteDef);
            // MakeStaticMote can return null, in which case nothing is attached or tracked.
            if (mote == null) return;

            if (attach && mote is MoteAttached attached)
                attached.Attach(parent);

            if (maintain)
                activeMotes.Add(mote);
        }

        /// <summary>
        /// Each button gets its own icon path; a null texture lookup falls back to BadTex.
        /// </summary>
        private Command_Action MakeGizmo(string label, string desc, string iconPath, System.Action action)
        {
            return new Command_Action
            {
                defaultLabel = label,
                defaultDesc = desc,
                icon = ContentFinder<Texture2D>.Get(iconPath) ?? BaseContent.BadTex,
                action = action
            };
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // ------------------------------------------------
            // HEAT HAZE / ATMOSPHERIC HEAT
            // ------------------------------------------------
            yield return MakeGizmo("Heat Shimmer",
                "Spawns 5x HeatDistortion flecks in a small cluster (subtle atmospheric heat haze). Anomaly DLC.",
                "UI/DistortionHeat", () =>
                {
                    // Five flecks land on random cells. Integer Rand.Range excludes its upper
                    // bound, so each offset is -1, 0 or 1, which keeps the flecks inside the 3x3
                    // block around the parent, possibly several on one cell. Offsets (1, -1), for
                    // example, give Position + (1, 0, -1).
                    for (int i = 0; i < 5; i++)
                    {
                        var pos = parent.Position + new IntVec3(Rand.Range(-1, 2), 0, Rand.Range(-1, 2));
                        // The def is looked up on every pass; if it is missing, all five passes do
                        // nothing.
                        var fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail("HeatDistortion");
                        if (fleckDef != null)
                            FleckMaker.Static(pos, parent.Map, fleckDef);
                    }
                });

            yield return MakeGizmo("Heat Blast",
                "Spawns Fleck_HeatWaveDistortion — fast-growing heat blast. Core.",
                "UI/DistortionHeat", () => SpawnFleck("Fleck_HeatWaveDistortion"));

            // ------------------------------------------------
            // PSYCHIC WAVES (Anomaly DLC)
            // ------------------------------------------------
            yield return MakeGizmo("Distortion Pulse",
                "Spawns DistortionPulse — large psychic-ripple burst. Anomaly DLC.",
                "UI/DistortionPulse", () => SpawnFleck("DistortionPulse"));

            // This mote is attached but not maintained, so it never enters activeMotes and Clear
            // Motes does not remove it.
            yield return MakeGizmo("Sustained Field",
                "Spawns Mote_DistortionPulse — turbulent sustained field. Auto-fades after ~2s. Anomaly DLC.",
                "UI/DistortionPulse", () => SpawnMote("Mote_DistortionPulse", attach: true));

            // ------------------------------------------------
            // EXPANDING / PSYCHIC RINGS (Anomaly DLC)
            // ------------------------------------------------
            yield return MakeGizmo("Expanding Ring",
                "Spawns ExpandingDistortionRing — scales up 1.5x while distorting. Anomaly DLC.",
                "UI/DistortionRing", () => SpawnFleck("ExpandingDistortionRing"));

            yield return MakeGizmo("Pulsing Ring",
                "Spawns PulsingDistortionRing — breathes in/out rhythmically. Anomaly DLC.",
                "UI/DistortionRing", () => SpawnFleck("PulsingDistortionRing"));

            yield return MakeGizmo("Contracting Ring",
                "Spawns PsychicDistortionRingContracting — shrinks inward. Anomaly DLC.",
                "UI/DistortionRing", () => SpawnFleck("PsychicDistortionRingContracting"));

            // ------------------------------------------------
            // VOID NODE / LARGE PERSISTENT DISTORTION
            // ------------------------------------------------
            yield return MakeGizmo("Void Node",
                "Spawns VoidNodeDistortion — MASSIVE (35x35) persistent dark fog distortion. WARNING: covers most of the screen. Anomaly DLC. Toggle off with Clear.",
                "UI/DistortionVoid", () => SpawnMote("VoidNodeDistortion", attach: true, maintain: true));

            // ------------------------------------------------
            // CLEANUP
            // ------------------------------------------------
            yield return MakeGizmo("Clear Motes",
                "Destroys all active maintained motes (VoidNode, etc.)",
                "UI/Designators/Cancel", () =>
                {
                    // Affects only motes in activeMotes, that is, those spawned with maintain true
                    // such as the Void Node mote; flecks and the Sustained Field mote are left
                    // alone.
                    ClearMotes();
                });
        }
    }
}

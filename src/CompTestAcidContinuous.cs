/*
 * Gives its thing five buttons: two start named effecters on its cell, two spawn named filth
 * there, and one clears everything. Started effecters and spawned filth are tracked in two lists,
 * and the effecters are ticked each CompTick. ClearAll runs from the button and on despawn or
 * destroy; it cleans up the effecters and destroys any filth that still exists. Neither list is
 * saved, so after a load the comp no longer tracks or clears earlier effects.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZoneAnomalies;

public class CompProperties_TestAcidContinuous : CompProperties
{
    public CompProperties_TestAcidContinuous()
    {
        // Binds these properties to their comp class, so a def only needs to list this properties
        // type.
        compClass = typeof(CompTestAcidContinuous);
    }
}

public class CompTestAcidContinuous : ThingComp
{
    private readonly List<Effecter> running = new List<Effecter>();
    private readonly List<Thing> spawnedFilth = new List<Thing>();

    public override void CompTick()
    {
        base.CompTick();
        // Iterates backwards so that dropping a null entry with RemoveAt does not skip the next
        // one.
        for (int i = running.Count - 1; i >= 0; i--)
        {
            if (running[i] == null)
            {
                running.RemoveAt(i);
            }
            else
            {
                running[i].EffectTick(parent, parent);
            }
        }
    }

    public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
    {
        ClearAll();
        base.PostDeSpawn(map, mode);
    }

    public override void PostDestroy(DestroyMode mode, Map previousMap)
    {
        ClearAll();
        base.PostDestroy(mode, previousMap);
    }

    private void ClearAll()
    {
        foreach (Effecter e in running) e?.Cleanup();
        running.Clear();

        foreach (Thing f in spawnedFilth)
        {
            // Filth that is already gone is skipped, so Destroy is never called twice on it.
            if (f != null && !f.Destroyed)
                f.Destroy(DestroyMode.Vanish);
        }
        spawnedFilth.Clear();
    }

    private void StartEffecter(EffecterDef def)
    {
        // Each press adds another effecter without stopping earlier ones, so repeated presses
        // stack streams until ClearAll.
        Effecter e = def.Spawn(parent.Position, parent.Map);
        TargetInfo t = new TargetInfo(parent.Position, parent.Map);
        e.Trigger(t, t);
        running.Add(e);
    }

    private void SpawnFilth(string defName)
    {
        ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
        if (def == null) return;
        Thing f = ThingMaker.MakeThing(def);
        GenSpawn.Spawn(f, parent.Position, parent.Map);
        spawnedFilth.Add(f);
    }

    private Command_Action MakeGizmo(string label, string desc, System.Action action)
    {
        Command_Action c = new Command_Action();
        c.defaultLabel = label;
        c.defaultDesc = desc;
        // If the texture is missing, Get returns null and the button falls back to the placeholder
        // texture.
        c.icon = ContentFinder<Texture2D>.Get("UI/AcidContinuous") ?? BaseContent.BadTex;
        c.action = action;
        return c;
    }

    public override IEnumerable<Gizmo> CompGetGizmosExtra()
    {
        yield return MakeGizmo(
            "Vat Bubbles",
            "Starts Vat_Bubbles_East — continuous shaking bubble flecks. Biotech.",
            () =>
            {
                EffecterDef d = DefDatabase<EffecterDef>.GetNamedSilentFail("Vat_Bubbles_East");
                // A missing effecter def makes the button do nothing.
                if (d != null) StartEffecter(d);
            });

        yield return MakeGizmo(
            "Acid Spit Stream",
            "Starts Shell_AcidSpitStream — continuous acid mist + glob stream. Anomaly.",
            () =>
            {
                EffecterDef d = DefDatabase<EffecterDef>.GetNamedSilentFail("Shell_AcidSpitStream");
                if (d != null) StartEffecter(d);
            });

        yield return MakeGizmo(
            "Filth: Spent Acid",
            "Spawns Filth_SpentAcid on this tile. Core.",
            () => SpawnFilth("Filth_SpentAcid"));

        yield return MakeGizmo(
            "Filth: Slime",
            "Spawns Filth_Slime on this tile. Core.",
            () => SpawnFilth("Filth_Slime"));

        yield return MakeGizmo(
            "OFF / Clear All",
            "Stops all running effecters and removes spawned filth.",
            () => { ClearAll(); });
    }
}

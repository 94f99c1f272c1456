// Stand-in for the game's things: spawn, despawn, destroy, ticking, comps, damage, fire, explosions and projectiles.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize }
    public enum WipeMode { Vanish }
    public enum ThingPlaceMode { Near }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public Rot4 Rotation;
        private IntVec3 position = IntVec3.Invalid;
        private Map map;
        private Faction faction;
        private bool destroyed;
        public int HitPoints;

        public IntVec3 Position
        {
            get => position;
            set
            {
                if (value == position) return;
                map?.thingGrid.Deregister(this);
                position = value;
                map?.thingGrid.Register(this);
            }
        }
        public Map Map => map;
        public bool Spawned => map != null;
        public bool Destroyed => destroyed;
        public Faction Faction => faction;
        public void SetFactionDirect(Faction newFaction) => faction = newFaction;
        public int MaxHitPoints => Mathf.RoundToInt(this.GetStatValue(StatDefOf.MaxHitPoints));
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public Graphic Graphic => def.graphicData?.Graphic;
        public bool FlammableNow => !destroyed && this.GetStatValue(StatDefOf.Flammability) > 0f;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public override string ToString() => def.defName + thingIDNumber;

        public virtual void PostMake() => HitPoints = MaxHitPoints;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            this.map = map;
            map.Register(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            map.Deregister(this);
            map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed) return;
            if (Spawned) DeSpawn(mode);
            destroyed = true;
            Tally.Add("destroyed", def.defName);
        }

        /// <summary>The tick manager's entry point; things override Tick.</summary>
        public void DoTick() => Tick();
        protected virtual void Tick() { }

        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false) => Graphic?.Draw(drawLoc, Rotation, this);

        /// <summary>
        /// Damage here comes straight off HitPoints with no armor; in the game the damage def's
        /// worker applies it.
        /// </summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            if (destroyed || dinfo.Amount <= 0f) return;
            Tally.Add("damage " + dinfo.Def.defName + " on", def.defName, Mathf.RoundToInt(dinfo.Amount));
            ApplyDamage(dinfo);
        }

        protected virtual void ApplyDamage(DamageInfo dinfo)
        {
            if (!def.useHitPoints) return;
            HitPoints -= Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0) Destroy(DestroyMode.KillFinalize);
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref position, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref HitPoints, "health", 0);
            string factionName = faction?.name;
            Scribe_Values.Look(ref factionName, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                faction = Faction.Named(factionName);
                Scribe.RegisterLoaded(this);
            }
        }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();
        public List<ThingComp> AllComps => comps;

        public void InitializeComps()
        {
            comps = new List<ThingComp>();
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in comps.ToList()) comp.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = Map;
            base.DeSpawn(mode);
            foreach (ThingComp comp in comps) comp.PostDeSpawn(map, mode);
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Destroyed) return;
            Map map = Map;
            base.Destroy(mode);
            foreach (ThingComp comp in comps) comp.PostDestroy(mode, map);
        }

        protected override void Tick()
        {
            foreach (ThingComp comp in comps)
                if (Spawned) comp.CompTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (ThingComp comp in comps) comp.PostExposeData();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish) { }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual void CompTick() { }
        public virtual void PostExposeData() { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
        public virtual string CompInspectStringExtra() => null;
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static class StatExtension
    {
        /// <summary>
        /// Only the def's base value, or else the stat's default, is read here; stuff, quality,
        /// stat parts and applyPostProcess play no part, unlike the game's stat worker.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true) =>
            thing.def.statBases.FirstOrDefault(s => s.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public class Building : ThingWithComps
    {
        public virtual ushort PathWalkCostFor(Pawn p) => 0;
        public virtual bool IsDangerousFor(Pawn p) => false;
    }

    /// <summary>Things that add path cost to the cells of their rect for some pawns.</summary>
    public interface IPathFindCostProvider
    {
        ushort PathFindCostFor(Pawn p);
        CellRect GetOccupiedRect();
    }

    public static class PathCost
    {
        /// <summary>Extra cost for the pawn to path through the cell: providers covering it plus the walk cost of buildings on it.</summary>
        public static int At(Map map, IntVec3 c, Pawn pawn) =>
            map.listerThings.AllThings.OfType<IPathFindCostProvider>().Where(p => p.GetOccupiedRect().Contains(c)).Sum(p => p.PathFindCostFor(pawn))
            + c.GetThingList(map).OfType<Building>().Sum(b => b.PathWalkCostFor(pawn));
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref InnerPawn, "innerPawn");
        }
    }

    /// <summary>A mote fades after 120 ticks, or at once when it needs maintenance and missed it.</summary>
    public class Mote : Thing
    {
        private int spawnTick, lastMaintainTick;
        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            spawnTick = lastMaintainTick = Find.TickManager.TicksGame;
        }

        protected override void Tick()
        {
            int now = Find.TickManager.TicksGame;
            // The game times motes by the def's fade-in, solid and fade-out times; here every mote
            // that needs no maintenance lasts a fixed 120 ticks.
            if (def.mote.needsMaintenance ? now - lastMaintainTick > 1 : now - spawnTick >= 120)
                Destroy();
        }
    }

    public class MoteAttached : Mote
    {
        public Thing attachedTo;
        public void Attach(Thing thing) => attachedTo = thing;
    }

    public static class MoteMaker
    {
        /// <summary>
        /// scale is ignored here; the game gives the mote that scale.
        /// </summary>
        public static Mote MakeStaticMote(Vector3 loc, Map map, ThingDef moteDef, float scale = 1f)
        {
            Mote mote = (Mote)ThingMaker.MakeThing(moteDef);
            GenSpawn.Spawn(mote, new IntVec3((int)loc.x, 0, (int)loc.z), map);
            return mote;
        }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown }
        public DamageDef Def;
        public float Amount;
        public Thing Instigator;

        /// <summary>
        /// Armor penetration, angle, hit part, weapon, category and intended target are dropped
        /// here; the game's DamageInfo keeps them.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null,
                          object hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null)
        {
            Def = def;
            Amount = amount;
            Instigator = instigator;
        }
    }

    public static class ThingIDMaker
    {
        public static int nextId = 1;
    }

    public static class ThingMaker
    {
        /// <summary>
        /// stuff is ignored here; the game sets it on things made from stuff.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = ThingIDMaker.nextId++;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);

        /// <summary>
        /// wipeMode is ignored and nothing already on the cell is cleared, unlike the game's spawn.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            Tally.Add("spawned", newThing.def.defName);
            return newThing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Near: the closest standable cell within 3 that holds no item.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            // Unlike the game, this never merges the thing into a stack already on a cell.
            IntVec3 cell = CellRect.CenteredOn(center, 3).Cells
                .Where(c => c.Standable(map) && !c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item))
                .OrderBy(c => (c - center).LengthHorizontalSquared)
                .DefaultIfEmpty(IntVec3.Invalid).First();
            if (!cell.IsValid) return false;
            GenSpawn.Spawn(thing, cell, map);
            return true;
        }
    }

    public static class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef)
        {
            // Each call spawns new filth here; the game thickens filth of the same def already on
            // the cell.
            if (!c.Standable(map)) return false;
            GenSpawn.Spawn(filthDef, c, map);
            return true;
        }
    }

    public static class GenExplosion
    {
        /// <summary>Hits every thing within the radius but the instigator with damAmount (10 when unset).</summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount = -1,
                                       float armorPenetration = -1f, SoundDef explosionSound = null, bool doVisualEffects = true, bool doSoundEffects = true)
        {
            // The game uses the damage def's default damage when damAmount is unset and spreads
            // the explosion over ticks; here every cell is hit at once, with no sound or effects.
            Tally.Add("explosion", damType.defName);
            int r = (int)Math.Ceiling(radius);
            foreach (IntVec3 c in CellRect.CenteredOn(center, r).Cells.Where(c => c.InBounds(map) && (c - center).LengthHorizontalSquared <= radius * radius))
                foreach (Thing t in c.GetThingList(map).ToList())
                    if (t != instigator)
                        t.TakeDamage(new DamageInfo(damType, damAmount < 0 ? 10 : damAmount, 0f, -1f, instigator));
        }
    }

    [Flags] public enum ProjectileHitFlags { None = 0, All = 0xFF }

    /// <summary>Flies at its def's speed (cells a second) to the target cell and hits the target there, or a pawn on that cell.</summary>
    public class Projectile : ThingWithComps
    {
        private Thing launcher;
        private LocalTargetInfo usedTarget;
        private int ticksToImpact;

        public void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget,
                           ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null)
        {
            // origin, intendedTarget, hitFlags, preventFriendlyFire and equipment are ignored;
            // distance is measured from Position, and nothing along the way can intercept the
            // shot, unlike the game.
            this.launcher = launcher;
            this.usedTarget = usedTarget;
            float dist = (float)Math.Sqrt((usedTarget.Cell - Position).LengthHorizontalSquared);
            ticksToImpact = Math.Max(1, Mathf.RoundToInt(dist / def.projectile.speed * 60f));
        }

        protected override void Tick()
        {
            base.Tick();
            if (--ticksToImpact > 0) return;
            Map map = Map;
            IntVec3 cell = usedTarget.Cell;
            Thing hit = usedTarget.Thing != null && usedTarget.Thing.Spawned && usedTarget.Thing.Position == cell
                ? usedTarget.Thing
                : cell.InBounds(map) ? cell.GetThingList(map).OfType<Pawn>().FirstOrDefault() : null;
            Destroy();
            hit?.TakeDamage(new DamageInfo(def.projectile.damageDef, def.projectile.damageAmountBase, 0f, -1f, launcher));
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref launcher, "launcher");
            Scribe_TargetInfo.Look(ref usedTarget, "usedTarget");
            Scribe_Values.Look(ref ticksToImpact, "ticksToImpact");
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Plant : ThingWithComps { }

    /// <summary>Every 60 ticks burns the flammable things on its cell and shrinks by 0.1; an attached fire follows its thing.</summary>
    public class Fire : ThingWithComps
    {
        public float fireSize = 0.1f;
        public Thing parent;
        private int ticks;

        protected override void Tick()
        {
            // Fire here only shrinks and never spreads; the game's fire grows while it has fuel
            // and spreads to nearby cells.
            if (parent != null)
            {
                if (!parent.Spawned) { Destroy(); return; }
                Position = parent.Position;
            }
            if (++ticks % 60 != 0) return;
            foreach (Thing t in Position.GetThingList(Map).ToList())
                if (t != this && t.FlammableNow)
                    t.TakeDamage(new DamageInfo(DamageDefOf.Flame, 1 + Mathf.RoundToInt(fireSize * 5f), 0f, -1f, this));
            fireSize -= 0.1f;
            if (fireSize <= 0f && !Destroyed) Destroy();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref fireSize, "fireSize");
            Scribe_References.Look(ref parent, "parent");
        }
    }

    public static class FireUtility
    {
        public static bool TryStartFireIn(IntVec3 c, Map map, float fireSize, Thing instigator, object flammabilityChanceCurve = null)
        {
            if (c.GetThingList(map).Any(t => t is Fire)) return false;
            Fire fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
            fire.fireSize = fireSize;
            GenSpawn.Spawn(fire, c, map);
            return true;
        }

        public static void TryAttachFire(this Thing t, float fireSize, Thing instigator)
        {
            if (!t.Spawned || !t.FlammableNow || t.Map.listerThings.ThingsOfDef(ThingDefOf.Fire).Any(f => ((Fire)f).parent == t)) return;
            Fire fire = (Fire)ThingMaker.MakeThing(ThingDefOf.Fire);
            fire.fireSize = fireSize;
            fire.parent = t;
            GenSpawn.Spawn(fire, t.Position, t.Map);
        }
    }

    public class Faction
    {
        public string name;
        public bool hostileToPlayer;
        public static readonly List<Faction> All = new List<Faction>
        {
            new Faction { name = "Player" },
            new Faction { name = "Enemy", hostileToPlayer = true },
        };
        public static Faction OfPlayer => All[0];
        public static Faction Named(string name) => All.FirstOrDefault(f => f.name == name);
        /// <summary>
        /// Hostility here depends only on hostileToPlayer toward the player, so two non-player
        /// factions are never hostile; the game uses the factions' relations.
        /// </summary>
        public bool HostileTo(Faction other) =>
            other != null && other != this && (this == OfPlayer ? other.hostileToPlayer : other == OfPlayer && hostileToPlayer);
    }
}

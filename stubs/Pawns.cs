// Stand-in for the game's pawns: hit points and death, hediffs with severities, mental states and breaks, fleeing and walking.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class PawnKindDef : Def { public ThingDef race; }

    public static class PawnGenerator
    {
        /// <summary>
        /// Only the race thing and its faction are set here; the game's generator also fills in the
        /// kind, age and much more of the pawn.
        /// </summary>
        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(kind.race);
            pawn.SetFactionDirect(faction);
            return pawn;
        }
    }

    public class Pawn : ThingWithComps
    {
        public Pawn_HealthTracker health;
        public Pawn_MindState mindState;
        public Pawn_PathFollower pather;
        public bool drafted;
        public JobDef CurJobDef;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            mindState = new Pawn_MindState(this);
            pather = new Pawn_PathFollower();
        }

        public RaceProperties RaceProps => def.race;
        public bool Dead => health.dead;
        /// <summary>Downed below a third of its hit points.</summary>
        public bool Downed => !Dead && HitPoints * 3 < MaxHitPoints;
        public bool Drafted => drafted;
        public MentalStateDef MentalStateDef => mindState.mentalStateHandler.CurStateDef;
        public bool InMentalState => MentalStateDef != null;

        /// <summary>
        /// Damage lowers HitPoints directly here; in the game, damage to a pawn becomes injury
        /// hediffs on body parts.
        /// </summary>
        protected override void ApplyDamage(DamageInfo dinfo)
        {
            HitPoints -= UnityEngine.Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0) Kill(dinfo);
        }

        /// <summary>Leaves a corpse holding the pawn on its cell.</summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            health.dead = true;
            Tally.Add("killed", def.defName);
            if (!Spawned) return;
            Map map = Map;
            IntVec3 cell = Position;
            DeSpawn();
            Corpse corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse"));
            corpse.InnerPawn = this;
            GenSpawn.Spawn(corpse, cell, map);
        }

        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            if (endCurrentJob) CurJobDef = null;
        }

        /// <summary>Hediffs tick; a pawn with a destination steps one cell toward it every 20 ticks.</summary>
        protected override void Tick()
        {
            base.Tick();
            health.HealthTick();
            // The pawn moves at most one cell on each axis every 20 ticks and stops at the first
            // cell it cannot walk; the game moves pawns along a found path.
            if (!Spawned || Downed || !pather.destination.IsValid || !this.IsHashIntervalTick(20)) return;
            IntVec3 d = pather.destination - Position;
            IntVec3 next = Position + new IntVec3(Math.Sign(d.x), 0, Math.Sign(d.z));
            if (next == Position || !next.Walkable(Map)) pather.StopDead();
            else Position = next;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref drafted, "drafted");
            Scribe_Defs.Look(ref CurJobDef, "curJob");
            Scribe_Values.Look(ref pather.destination, "destination", IntVec3.Invalid);
            Scribe_Values.Look(ref health.dead, "dead");
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) health.hediffSet.hediffs.ForEach(h => h.pawn = this);
            Scribe_Defs.Look(ref mindState.mentalStateHandler.CurStateDef, "mentalState");
        }
    }

    public class Pawn_PathFollower
    {
        public IntVec3 destination = IntVec3.Invalid;
        public void StopDead() => destination = IntVec3.Invalid;
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public bool dead;
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        /// <summary>Ticks each hediff, then drops those whose severity fell to 0.</summary>
        public void HealthTick()
        {
            foreach (Hediff h in hediffSet.hediffs.ToList()) h.Tick();
            hediffSet.hediffs.RemoveAll(h => h.Severity <= 0f);
        }
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        private float severity;

        public float Severity
        {
            get => severity;
            // Only the upper bound is applied here; the game's setter also clamps to the def's
            // minimum severity.
            set => severity = Math.Min(value, def.maxSeverity);
        }

        public virtual void Tick() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref severity, "severity");
        }
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Severity = def.initialSeverity;
            return hediff;
        }
    }

    public enum MentalBreakIntensity { None, Minor, Major, Extreme }

    public class MentalBreakDef : Def
    {
        public MentalBreakIntensity intensity;
        public MentalStateDef mentalState;
        public MentalBreakWorker Worker => new MentalBreakWorker { def = this };
    }

    public class MentalBreakWorker
    {
        public MentalBreakDef def;
        public bool TryStart(Pawn pawn, string reason, bool causedByMood) =>
            pawn.mindState.mentalStateHandler.TryStartMentalState(def.mentalState, reason, false, false, causedByMood, null);
    }

    public class Pawn_MindState
    {
        private readonly Pawn pawn;
        public MentalStateHandler mentalStateHandler;
        public MentalBreaker mentalBreaker;

        public Pawn_MindState(Pawn pawn)
        {
            this.pawn = pawn;
            mentalStateHandler = new MentalStateHandler(pawn);
            mentalBreaker = new MentalBreaker(pawn);
        }

        /// <summary>Starts a Flee job toward a cell eight cells away from the instigator.</summary>
        public void StartFleeingBecauseOfPawnAction(Thing instigator)
        {
            pawn.CurJobDef = JobDefOf.Flee;
            IntVec3 away = pawn.Position - instigator.Position;
            int len = Math.Max(1, (int)Math.Sqrt(away.LengthHorizontalSquared));
            IntVec3 dest = pawn.Position + new IntVec3(away.x * 8 / len, 0, away.z * 8 / len);
            pawn.pather.destination = new IntVec3(UnityEngine.Mathf.Clamp(dest.x, 0, pawn.Map.Size.x - 1), 0, UnityEngine.Mathf.Clamp(dest.z, 0, pawn.Map.Size.z - 1));
        }
    }

    public class MentalStateHandler
    {
        private readonly Pawn pawn;
        public MentalStateDef CurStateDef;
        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }

        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false,
                                        bool causedByMood = false, Pawn otherPawn = null)
        {
            // Only the def is stored here, and forceWake and otherPawn are ignored; the game also
            // makes a mental state object and checks whether the state can occur.
            if (pawn.Dead || (CurStateDef != null && !forced)) return false;
            CurStateDef = stateDef;
            Messages.Message($"{pawn} has a mental break: {stateDef.defName} ({reason}).", MessageTypeDefOf.NeutralEvent);
            return true;
        }
    }

    public class MentalBreaker
    {
        private readonly Pawn pawn;
        public MentalBreaker(Pawn pawn) { this.pawn = pawn; }
        public bool CanDoRandomMentalBreaks => pawn.RaceProps.Humanlike && !pawn.Dead && !pawn.Downed;

        public bool TryGetRandomMentalBreak(MentalBreakIntensity intensity, out MentalBreakDef breakDef)
        {
            // Each break of the intensity is equally likely here; the game weights breaks by
            // commonality and skips those that cannot occur for the pawn.
            List<MentalBreakDef> options = DefDatabase<MentalBreakDef>.AllDefs.Where(d => d.intensity == intensity).ToList();
            breakDef = options.Count > 0 ? options.RandomElement() : null;
            return breakDef != null;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public static class HealthUtility
    {
        /// <summary>Adds the offset to the pawn's hediff of that def, making one when the offset is positive.</summary>
        public static void AdjustSeverity(Pawn pawn, HediffDef hdDef, float sevOffset)
        {
            if (sevOffset == 0f) return;
            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(hdDef);
            if (hediff != null)
                hediff.Severity += sevOffset;
            else if (sevOffset > 0f)
            {
                hediff = HediffMaker.MakeHediff(hdDef, pawn);
                hediff.Severity = sevOffset;
                pawn.health.AddHediff(hediff);
            }
        }
    }
}

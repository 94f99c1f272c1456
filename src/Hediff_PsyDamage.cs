/*
 * Health condition whose severity slowly decays on any tick it hasn't risen. At full severity it
 * forces a break: animals become manhunters, and other pawns that allow random breaks get a random
 * extreme mental break. Severity resets to 0 whenever a break is started.
 */
using RimWorld;
using Verse;

namespace TheZoneAnomalies
{
    public class Hediff_PsyDamage : Hediff
    {
        /// <summary>
        /// Severity seen on the previous tick; it is saved so that rise detection carries across
        /// loads.
        /// </summary>
        private float lastSeverity;
        /// <summary>
        /// At 0.0001 per tick, a full severity of 1 decays to 0 in 10,000 ticks.
        /// </summary>
        private const float DecayPerTick = 0.0001f;

        public override void Tick()
        {
            base.Tick();
            // Decay slowly unless severity rose since the last tick
            if (Severity <= lastSeverity)
            {
                Severity -= DecayPerTick;
                if (Severity < 0f)
                    Severity = 0f;
            }
            lastSeverity = Severity;
            // Trigger at 100% psy overload
            if (Severity >= 0.999f && !pawn.InMentalState && pawn.MentalStateDef == null)
            {
                TryTriggerExtremeBreak();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref lastSeverity, "lastSeverity", 0f);
        }

        private void TryTriggerExtremeBreak()
        {
            if (pawn.mindState?.mentalStateHandler == null)
                return;

            bool isAnimal = pawn.RaceProps.Animal;

            if (isAnimal)
            {
                // Animals only go into a manhunter breakdown
                if (pawn.MentalStateDef != MentalStateDefOf.Manhunter && pawn.MentalStateDef != MentalStateDefOf.ManhunterPermanent)
                {
                    pawn.mindState.mentalStateHandler.TryStartMentalState(
                        MentalStateDefOf.Manhunter, null, true, true, false, null);
                }
                // Animals are reset even when they are already manhunters.
                Severity = 0f;
                return;
            }

            // Humanlike pawns: only do mental breaks if their MentalBreaker allows it
            if (pawn.mindState.mentalBreaker == null)
                return;
            if (!pawn.mindState.mentalBreaker.CanDoRandomMentalBreaks)
                return;

            // If no extreme break is available, severity stays high and a break is attempted again
            // on the next tick.
            if (pawn.mindState.mentalBreaker.TryGetRandomMentalBreak(MentalBreakIntensity.Extreme, out MentalBreakDef def))
            {
                def.Worker.TryStart(pawn, "Psy overload", causedByMood: false);
                Severity = 0f;
            }
        }
    }
}

/*
 * Settings for the psychic field hazard, binding CompPsyFieldAnomaly; it adds its own idle loop,
 * three active sounds with a tick interval range, and a cluster radius.
 */
using Verse;

namespace TheZoneAnomalies
{
	public class CompProperties_PsyFieldAnomaly : CompProperties
	{
		public SoundDef idleSustainerSound;
		public SoundDef activeSoundA, activeSoundB, activeSoundC;

		public float baseBuildupPerTick = 0.0003f;

		public int activeSoundIntervalMin = 80;
		public int activeSoundIntervalMax = 140;

		public int idleClusterRadius = 5;

		public CompProperties_PsyFieldAnomaly()
		{
			compClass = typeof(CompPsyFieldAnomaly);
		}
	}
}

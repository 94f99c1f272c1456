/*
 * Settings for two patrol hazard variants. Both extend the patrol base properties, so they also
 * carry the damage, trail and sound fields that CompPatrollingAnomaly reads, and each constructor
 * binds its own comp class.
 */
using RimWorld;
using Verse;

namespace TheZoneAnomalies
{
	public class CompProperties_GasAnomaly : CompProperties_PatrollingAnomaly
	{
		public SoundDef burnSoundA;
		public SoundDef burnSoundB;
		public float adjacentToxicSeverity = 0.02f;

		public int trailFleckCount = 2;

		/// <summary>
		/// Each effect has a min/max tick pair plus a fleck def name given as a string rather than
		/// a def reference.
		/// </summary>
		public int acidCloudIntervalMin = 60;
		public int acidCloudIntervalMax = 120;
		public string acidCloudFleckDefName = "AcidCloud";

		public int denseMistIntervalMin = 30;
		public int denseMistIntervalMax = 60;
		public string denseMistFleckDefName = "Fleck_AcidSpitLaunchedDenseMist";

		public int greenPulseIntervalMin = 50;
		public int greenPulseIntervalMax = 100;
		public string greenPulseFleckDefName = "BandNodeGreenPulse";

		public CompProperties_GasAnomaly()
		{
			compClass = typeof(CompGasAnomaly);
		}
	}

	public class CompProperties_TeslaAnomaly : CompProperties_PatrollingAnomaly
	{
		public SoundDef burstSound;

		public IntRange burstEffecterCount = new IntRange(3, 5);
		public int burstEffecterIntervalTicks = 3;

		public IntRange empDamageRange = new IntRange(15, 25);
		public IntRange burnHitCount = new IntRange(3, 4);
		public IntRange burnDamageRange = new IntRange(2, 4);

		public int burstRadius = 1;
		/// <summary>
		/// At 60 ticks per second, 720 ticks is 12 seconds of game time.
		/// </summary>
		public int cooldownTicks = 720;

		public int triggerRadius = 1;
		public int scanIntervalTicks = 10;

		public int dormantFleckIntervalTicks = 60;
		public float dormantFleckChance = 0.5f;

		public CompProperties_TeslaAnomaly()
		{
			compClass = typeof(CompTeslaAnomaly);
		}
	}
}

/*
 * Settings for the rock-throwing hazard, read by CompPhantomAnomaly, which the constructor binds
 * as comp class; ranges are in cells and timings in ticks.
 */
using System.Collections.Generic;
using Verse;

namespace TheZoneAnomalies
{
	public class CompProperties_PhantomAnomaly : CompProperties
	{
		/// <summary>
		/// Radius of a disk, tested as x²+z² ≤ range².
		/// </summary>
		public int triggerRange = 10;
		public IntRange damageRange = new IntRange(8, 15);
		public DamageDef damageDef;
		public float armorPenetration = 0.5f;
		public int baseCooldownTicks = 300;
		public int minCooldownTicks = 120;
		public int cooldownReductionPerPawn = 30;
		public List<ThingDef> projectileDefs = new List<ThingDef>();
		public SoundDef dormantSustainerSound;
		public SoundDef activeSustainerSound;
		public SoundDef rockSpawnSound;
		public SoundDef rockHoverSound;
		public SoundDef rockThrowSound;
		public SoundDef rockLandSound;
		public string dormantEffecterDefName = "Zone_VoidTerror_NoShake";
		public string activeEffecterDefName = "PsychicRitual_Sustained";
		public int idleClusterRadius = 8;

		public CompProperties_PhantomAnomaly()
		{
			compClass = typeof(CompPhantomAnomaly);
		}
	}
}

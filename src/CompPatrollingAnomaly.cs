/*
 * Drives a hazard that acts only on its own cell. Each tick it checks whether a living pawn stands
 * there, damages every such pawn on the damage interval and drops trail flecks on their own
 * interval. It then swaps between idle and active looping sounds. Only UpdateSustainers starts the
 * two sustainers, and despawn and destroy both end them. Among same-def hazards within the cluster
 * radius, only the lowest thing ID plays the idle loop, so a cluster yields one idle source.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
	// Shared logic for the patrol anomalies: while a pawn is standing on the tile,
	// an active sustainer replaces the idle sound and occupants take damage.
	// Leaving the tile clears the active state and resumes idle.
	// Derived classes may override the damage and trail behaviour.
	public class CompPatrollingAnomaly : ThingComp
	{
		/// <summary>
		/// Held while a pawn is on the tile; after UpdateSustainers runs, at most one of this and
		/// idleSustainer is non-null.
		/// </summary>
		private Sustainer activeSustainer;
		private Sustainer idleSustainer;

		public CompProperties_PatrollingAnomaly Props => (CompProperties_PatrollingAnomaly)props;

		public override void PostSpawnSetup(bool respawningAfterLoad)
		{
			base.PostSpawnSetup(respawningAfterLoad);
			// Called without the pawn flag, so a newly spawned or loaded hazard starts on the idle
			// loop if it is the cluster speaker; the next tick switches to active if someone is on
			// the tile.
			UpdateSustainers();
		}

		public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
		{
			EndAllSustainers();
			base.PostDeSpawn(map, mode);
		}

		public override void PostDestroy(DestroyMode mode, Map previousMap)
		{
			EndAllSustainers();
			base.PostDestroy(mode, previousMap);
		}

		public override void CompTick()
		{
			if (parent == null || !parent.Spawned)
				return;

			bool anyPawn = AnyPawnOnTile();

			// IsHashIntervalTick offsets the interval by the thing's hash, so neighbouring hazards
			// do not all damage on the same tick.
			if (anyPawn && parent.IsHashIntervalTick(Props.damageIntervalTicks))
			{
				ApplyDamageToOccupants();
			}

			if (parent.IsHashIntervalTick(Props.trailFleckIntervalTicks))
			{
				SpawnTrailFlecks();
			}

			UpdateSustainers(anyPawn);
		}

		protected virtual bool AnyPawnOnTile()
		{
			Map map = parent.Map;
			List<Thing> thingList = parent.Position.GetThingList(map);
			for (int i = 0; i < thingList.Count; i++)
			{
				if (thingList[i] is Pawn p && !p.Dead)
					return true;
			}
			return false;
		}

		protected virtual void ApplyDamageToOccupants()
		{
			Map map = parent.Map;
			// Copied because a pawn the damage kills leaves the cell's live list.
			List<Thing> thingList = new List<Thing>(parent.Position.GetThingList(map));
			for (int i = 0; i < thingList.Count; i++)
			{
				if (thingList[i] is Pawn pawn && !pawn.Dead)
				{
					var amount = Props.damageRange.RandomInRange;
					var dmgDef = Props.damageDef ?? DamageDefOf.Burn;
					// Each living pawn on the cell gets its own roll from damageRange, with zero
					// armour penetration and the hazard as instigator; Burn is used when damageDef
					// is unset.
					pawn.TakeDamage(new DamageInfo(dmgDef, amount, 0f, -1f, parent));
				}
			}
		}

		protected virtual void SpawnTrailFlecks()
		{
			if (string.IsNullOrEmpty(Props.trailFleckDefName))
				return;

			var fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail(Props.trailFleckDefName);
			if (fleckDef == null)
				return;

			Map map = parent.Map;
			Vector3 loc = parent.DrawPos
				+ new Vector3(Rand.Range(-0.2f, 0.2f), 0f, Rand.Range(-0.2f, 0.2f));
			FleckMaker.Static(
				loc,
				map,
				fleckDef,
				Props.trailFleckScale * Rand.Range(0.8f, 1.2f));
		}

		private void UpdateSustainers(bool anyPawn = false)
		{
			if (parent == null || !parent.Spawned || parent.Map == null)
			{
				EndAllSustainers();
				return;
			}

			if (anyPawn)
			{
				EndSustainer(ref idleSustainer);

				if (activeSustainer == null && Props.activeSustainerSound != null)
				{
					activeSustainer = StartSustainer(Props.activeSustainerSound);
				}
				return;
			}

			EndSustainer(ref activeSustainer);

			if (Props.idleSustainerSound != null && IsIdleSpeaker())
			{
				if (idleSustainer == null)
					idleSustainer = StartSustainer(Props.idleSustainerSound);
			}
			else
			{
				EndSustainer(ref idleSustainer);
			}
		}

		private bool IsIdleSpeaker()
		{
			Map map = parent.Map;
			if (map == null)
				return false;

			// Compared against squared distance: with radius 8, r2 is 64, so a sibling offset by
			// (5,6), at 61, counts and one at (6,6), at 72, does not.
			int r2 = Props.idleClusterRadius * Props.idleClusterRadius;
			int selfId = parent.thingIDNumber;
			IntVec3 selfPos = parent.Position;

			List<Thing> siblings = map.listerThings.ThingsOfDef(parent.def);
			for (int i = 0; i < siblings.Count; i++)
			{
				Thing t = siblings[i];
				if (t == parent) continue;
				// Only lower-ID siblings can silence this one, so the lowest ID in a cluster
				// speaks; any such sibling in range suppresses the idle loop whether or not it is
				// playing itself.
				if (t.thingIDNumber >= selfId) continue;
				if ((t.Position - selfPos).LengthHorizontalSquared > r2) continue;

				var comp = t.TryGetComp<CompPatrollingAnomaly>();
				if (comp == null) continue;

				return false;
			}
			return true;
		}

		private Sustainer StartSustainer(SoundDef def)
		{
			SoundInfo info = SoundInfo.InMap(
				new TargetInfo(parent.Position, parent.Map),
				MaintenanceType.None);
			return SoundStarter.TrySpawnSustainer(def, info);
		}

		protected static void EndSustainer(ref Sustainer sus)
		{
			if (sus != null)
			{
				sus.End();
				sus = null;
			}
		}

		private void EndAllSustainers()
		{
			EndSustainer(ref activeSustainer);
			EndSustainer(ref idleSustainer);
		}
	}
}

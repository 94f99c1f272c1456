/*
 * Runs a rock-throwing hazard. Each tick it scans a disk of triggerRange cells for living pawns
 * and uses the result to toggle an active effecter, switch between dormant and active sound loops
 * and roll random dormant pulses. When the launch cooldown reaches zero, every fifth hash tick it
 * picks a distance-weighted target and spawns a wind-up rock carrying that target. It then sets a
 * new cooldown that shortens as the range gets crowded. Only the two cooldown counters are saved;
 * the effecter and sustainers start null after load and the next tick rebuilds them.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace TheZoneAnomalies
{
	public class CompPhantomAnomaly : ThingComp
	{
		private int cooldownTicksLeft;
		private Effecter activeEffecter;
		private int dormantEffectCooldown;
		private Sustainer dormantSustainer;
		private Sustainer activeSustainer;

		public CompProperties_PhantomAnomaly Props => (CompProperties_PhantomAnomaly)props;

		public override void PostExposeData()
		{
			base.PostExposeData();
			Scribe_Values.Look(ref cooldownTicksLeft, "cooldownTicksLeft", 0);
			Scribe_Values.Look(ref dormantEffectCooldown, "dormantEffectCooldown", 0);
		}

		public override void CompTick()
		{
			if (parent == null || !parent.Spawned)
				return;

			bool hasPawns = HasPawnsInRange();

			if (hasPawns)
			{
				if (activeEffecter == null)
				{
					var def = DefDatabase<EffecterDef>.GetNamedSilentFail(Props.activeEffecterDefName);
					if (def != null)
						activeEffecter = def.Spawn(parent.Position, parent.Map);
				}
				// Ticked every frame while pawns remain so the sustained effect keeps animating;
				// it is cleaned up as soon as the range empties.
				activeEffecter?.EffectTick(parent, parent);
			}
			else
			{
				activeEffecter?.Cleanup();
				activeEffecter = null;
			}

			UpdateSustainers(hasPawns);

			// Dormant environmental pulses: a random chance on each check,
			// followed by a random cooldown.
			if (dormantEffectCooldown > 0)
			{
				// Once this reaches zero, rolls happen only on every 30th hash tick, so the gap
				// between pulses is the random cooldown plus the wait for a check and any failed
				// rolls.
				dormantEffectCooldown--;
			}
			else if (parent.IsHashIntervalTick(30))
			{
				if (hasPawns)
				{
					// Pulses come faster with pawns near: a 50% roll and a 15–44 tick cooldown,
					// versus 35% and 20–59 when empty.
					if (Rand.Chance(0.5f))
					{
						SpawnDormantPulse();
						dormantEffectCooldown = Rand.Range(15, 45);
					}
				}
				else
				{
					if (Rand.Chance(0.35f))
					{
						SpawnDormantPulse();
						dormantEffectCooldown = Rand.Range(20, 60);
					}
				}
			}

			if (cooldownTicksLeft > 0)
			{
				cooldownTicksLeft--;
				// Everything above has already run, so effects and sounds keep updating during the
				// cooldown.
				return;
			}

			if (!parent.IsHashIntervalTick(5))
				return;
			Pawn target = PickWeightedTarget();
			if (target == null)
				return;

			int cd = CalculateCooldown();
			LaunchJunk(target, cd);
			// Set even when LaunchJunk returned early, so a launch that spawned nothing still
			// waits a full cooldown.
			cooldownTicksLeft = cd;
		}

		public override void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish)
		{
			activeEffecter?.Cleanup();
			EndAllSustainers();
			base.PostDeSpawn(map, mode);
		}

		public override void PostDestroy(DestroyMode mode, Map previousMap)
		{
			activeEffecter?.Cleanup();
			EndAllSustainers();
			base.PostDestroy(mode, previousMap);
		}

		private void SpawnDormantPulse()
		{
			Map map = parent.Map;
			IntVec3 center = parent.Position;
			IntVec3 cell = center + new IntVec3(Rand.Range(-3, 4), 0, Rand.Range(-3, 4));

			if (!cell.InBounds(map))
				return;

			var def = DefDatabase<EffecterDef>.GetNamedSilentFail(Props.dormantEffecterDefName);
			if (def == null)
				return;

			var eff = def.Spawn(cell, map);
			var target = new TargetInfo(cell, map);
			eff.Trigger(target, target);
			eff.Cleanup();
		}

		private bool HasPawnsInRange()
		{
			Map map = parent.Map;
			IntVec3 center = parent.Position;
			int r = Props.triggerRange;
			int r2 = r * r;

			for (int x = -r; x <= r; x++)
			{
				for (int z = -r; z <= r; z++)
				{
					// A disk, not a square: with range 10, cell (6,8) is in at 36+64 = 100, while
					// (8,8) at 128 is skipped.
					if (x * x + z * z > r2)
						continue;
					var cell = new IntVec3(center.x + x, 0, center.z + z);
					if (!cell.InBounds(map))
						continue;
					var things = cell.GetThingList(map);
					for (int i = 0; i < things.Count; i++)
					{
						if (things[i] is Pawn p && !p.Dead)
							return true;
					}
				}
			}
			return false;
		}

		private Pawn PickWeightedTarget()
		{
			Map map = parent.Map;
			IntVec3 center = parent.Position;
			int r = Props.triggerRange;
			int r2 = r * r;
			var candidates = new List<(Pawn pawn, float weight)>();
			for (int x = -r; x <= r; x++)
			{
				for (int z = -r; z <= r; z++)
				{
					var cell = new IntVec3(center.x + x, 0, center.z + z);
					if (!cell.InBounds(map))
						continue;
					int dist2 = x * x + z * z;
					if (dist2 > r2)
						continue;
					var things = cell.GetThingList(map);
					for (int i = 0; i < things.Count; i++)
					{
						if (things[i] is Pawn p && !p.Dead)
						{
							// A pawn on the hazard's cell weighs 1 and one at (3,4) weighs 1/26,
							// so close pawns are picked far more often; each pawn sharing a cell
							// gets its own entry.
							float weight = 1f / (dist2 + 1);
							candidates.Add((p, weight));
						}
					}
				}
			}
			if (candidates.Count == 0)
				return null;

			float totalWeight = candidates.Sum(c => c.weight);
			float roll = Rand.Range(0f, totalWeight);
			float cumulative = 0f;
			foreach (var (pawn, weight) in candidates)
			{
				cumulative += weight;
				if (roll <= cumulative)
					return pawn;
			}
			// Fallback for when float rounding leaves the roll just above the final cumulative
			// sum.
			return candidates[candidates.Count - 1].pawn;
		}

		private void UpdateSustainers(bool hasPawns)
		{
			if (hasPawns)
			{
				EndSustainer(ref dormantSustainer);

				if (activeSustainer == null && Props.activeSustainerSound != null)
				{
					activeSustainer = StartSustainer(Props.activeSustainerSound);
				}
				return;
			}

			EndSustainer(ref activeSustainer);

			if (Props.dormantSustainerSound != null && IsIdleSpeaker())
			{
				if (dormantSustainer == null)
					dormantSustainer = StartSustainer(Props.dormantSustainerSound);
			}
			else
			{
				EndSustainer(ref dormantSustainer);
			}
		}

		private bool IsIdleSpeaker()
		{
			Map map = parent.Map;
			if (map == null)
				return false;

			int radius = Props.idleClusterRadius;
			int r2 = radius * radius;
			int selfId = parent.thingIDNumber;
			IntVec3 selfPos = parent.Position;

			var siblings = map.listerThings.ThingsOfDef(parent.def);
			for (int i = 0; i < siblings.Count; i++)
			{
				Thing t = siblings[i];
				if (t == parent) continue;
				// Lowest-ID rule again, but a lower-ID neighbour silences this one only while it
				// is dormant; if it has pawns in range, this hazard takes the loop. Each check
				// rescans that neighbour's whole disk.
				if (t.thingIDNumber >= selfId) continue;
				if ((t.Position - selfPos).LengthHorizontalSquared > r2) continue;

				var comp = t.TryGetComp<CompPhantomAnomaly>();
				if (comp == null) continue;

				// A nearby lower-ID neighbour that is itself dormant is the speaker.
				if (!comp.HasPawnsInRange())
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

		private static void EndSustainer(ref Sustainer sus)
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
			EndSustainer(ref dormantSustainer);
		}

		private void LaunchJunk(Pawn target, int cooldown)
		{
			Map map = parent.Map;
			IntVec3 center = parent.Position;
			IntVec3 cell = center
				+ new IntVec3(Rand.Range(-2, 3), 0, Rand.Range(-2, 3));
			if (!cell.InBounds(map))
			{
				cell = center;
			}

			// Wind-up window = a third of the cooldown, floored at 30 ticks.
			int windup = Mathf.Max(30, cooldown / 3);
			var windupDef = DefDatabase<ThingDef>.GetNamedSilentFail("Zone_PhantomWindupRock");
			if (windupDef == null)
				return;

			var windupRock = GenSpawn.Spawn(windupDef, cell, map) as PhantomWindupRock;
			if (windupRock == null)
				return;

			// With no projectile defs configured, a null rock def is passed to the wind-up rock.
			ThingDef rockDef = Props.projectileDefs.NullOrEmpty() ? null : Props.projectileDefs.RandomElement();
			windupRock.Setup(parent, target, windup, rockDef, Props.rockHoverSound, Props.rockThrowSound);

			// Nearby wild animals react to the wind-up
			(parent as Building_AnomalyHazard)?.TriggerWildAnimalPanic();

			if (Props.rockSpawnSound != null)
			{
				Props.rockSpawnSound.PlayOneShot(new TargetInfo(cell, map));
			}

			// Visual cue: debris kickback at the wind-up site telegraphs the launch.
			Vector3 cueLoc = cell.ToVector3Shifted();
			var debrisFleck = DefDatabase<FleckDef>.GetNamedSilentFail("ThrownDebris");
			if (debrisFleck != null)
			{
				for (int i = 0, n = Rand.Range(3, 7); i < n; i++)
				{
					Vector3 jitter = new Vector3(
						Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
					FleckMaker.Static(cueLoc + jitter, map, debrisFleck,
						Rand.Range(0.6f, 1.2f));
				}
			}
			var bouncingFleck = DefDatabase<FleckDef>.GetNamedSilentFail("BouncingDebris");
			if (bouncingFleck != null)
			{
				for (int i = 0, n = Rand.Range(2, 5); i < n; i++)
				{
					Vector3 jitter = new Vector3(
						Rand.Range(-0.4f, 0.4f), 0f, Rand.Range(-0.4f, 0.4f));
					FleckMaker.Static(cueLoc + jitter, map, bouncingFleck,
						Rand.Range(0.5f, 1f));
				}
			}
			var effecterDef = DefDatabase<EffecterDef>.GetNamedSilentFail("ImpactSmallDustCloud");
			if (effecterDef != null)
			{
				var eff = effecterDef.Spawn(cell, map);
				var cueTarget = new TargetInfo(cell, map);
				eff.Trigger(cueTarget, cueTarget);
				eff.Cleanup();
			}
		}

		private int CalculateCooldown()
		{
			int pawnCount = CountPawnsInRange();
			int reduction = pawnCount * Props.cooldownReductionPerPawn;
			// With defaults, 4 pawns cut 300 by 120 to 180; at 7 pawns 300−210 = 90 is raised to
			// the 120 floor.
			int baseTicks = Mathf.Max(Props.minCooldownTicks, Props.baseCooldownTicks - reduction);

			// +/-15% random variation per launch so steady-state behavior stays
			// narrow but never identical across the lifetime of the anomaly.
			int variance = Mathf.RoundToInt(baseTicks * Rand.Range(-0.15f, 0.15f));
			// Floored again after the ±15% roll, so at 180 the result spans about 153–207, while a
			// base at the minimum can only vary upward.
			return Mathf.Max(Props.minCooldownTicks, baseTicks + variance);
		}

		private int CountPawnsInRange()
		{
			Map map = parent.Map;
			IntVec3 center = parent.Position;
			int r = Props.triggerRange;
			int r2 = r * r;
			int count = 0;

			for (int x = -r; x <= r; x++)
			{
				for (int z = -r; z <= r; z++)
				{
					if (x * x + z * z > r2)
						continue;
					var cell = new IntVec3(center.x + x, 0, center.z + z);
					if (!cell.InBounds(map))
						continue;
					var things = cell.GetThingList(map);
					for (int i = 0; i < things.Count; i++)
					{
						if (things[i] is Pawn p && !p.Dead)
							count++;
					}
				}
			}
			return count;
		}

		public override string CompInspectStringExtra()
		{
			if (cooldownTicksLeft > 0)
				return "Recharging: " + cooldownTicksLeft.ToStringTicksToPeriod();
			return "Anomaly dormant";
		}
	}
}

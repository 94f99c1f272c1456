/*
 * Puts each anomaly on a test map with pawns on or beside it, runs the game for some ticks, and
 * checks the effect through hit points, hediffs, mental states and the tallies of sounds, spawns
 * and damage. The tests cover the burner, electro, fruit punch, phantom, psy field and its
 * decaying psy damage, the vortex, and three patrolling anomalies run on a map with water and
 * rock.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace TheZoneAnomalies.Tests
{
    public class AnomalyTests : ZoneTest
    {
        /// <summary>
        /// Matches by def name, so any hediff of that def counts, whatever its severity.
        /// </summary>
        private static bool Has(Pawn pawn, string hediff) => pawn.health.hediffSet.hediffs.Any(h => h.def.defName == hediff);

        [Fact]
        public void BurnerFlaresOnAPawnBesideIt()
        {
            Map map = MakeMap();
            Spawn("Zone_Burner", 10, 10, map);
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, 10, 11, map);
            Tick(600);
            // The colonist stands one cell north of the burner, and the single activation sound
            // means the burner flared exactly once in the 600 ticks.
            Assert.True(Tally.Of("damage Burn on", "Human") > 0);
            Assert.Equal(1, Tally.Of("sound", "Zone_Burner_Activate"));
        }

        [Fact]
        public void ElectroBurstsOnAPawnOnItsCell()
        {
            Map map = MakeMap();
            Spawn("Zone_Electro", 10, 10, map);
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, 10, 10, map);
            Tick(600);
            // Unlike the burner test, the colonist here stands on the electro's own cell.
            Assert.True(pawn.HitPoints < pawn.MaxHitPoints);
            Assert.True(Tally.Of("sound", "Zone_Electro_Burst") > 0);
        }

        [Fact]
        public void FruitPunchBurnsAPawnOnItAndPoisonsOneBeside()
        {
            Map map = MakeMap();
            Spawn("Zone_FruitPunch", 10, 10, map);
            Pawn onPool = PlacePawn("Colonist", Faction.OfPlayer, 10, 10, map);
            Pawn beside = PlacePawn("Colonist", Faction.OfPlayer, 11, 10, map);
            Tick(300);
            // The two effects split by cell: the pawn on the pool is damaged but gets no toxic
            // buildup, and the pawn one cell east gets buildup but keeps full hit points.
            Assert.True(onPool.HitPoints < onPool.MaxHitPoints && !Has(onPool, "ToxicBuildup"));
            Assert.True(Has(beside, "ToxicBuildup") && beside.HitPoints == beside.MaxHitPoints);
        }

        [Fact]
        public void PhantomRaisesARockAndThrowsItAtAPawn()
        {
            Map map = MakeMap();
            Spawn("Zone_Phantom", 10, 10, map);
            // The colonist is two cells east, so the rock has to travel to reach it.
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, 12, 10, map);
            Tick(600);
            // Both the windup rock and the thrown projectile must have spawned, and the pawn must
            // have been hit.
            Assert.True(Tally.Of("spawned", "Zone_PhantomWindupRock") > 0);
            Assert.True(Tally.Of("spawned", "Zone_PhantomRockProjectile") > 0);
            Assert.True(pawn.HitPoints < pawn.MaxHitPoints);
        }

        [Fact]
        public void PsyFieldBuildsPsyDamageOnPawnsInIt()
        {
            Map map = MakeMap();
            Spawn("Zone_PsyField", 10, 10, map);
            // The pawn stands one cell from the field's centre, so the field reaches beyond its
            // own cell.
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, 10, 11, map);
            Tick(600);
            Assert.True(Has(pawn, "Zone_PsyDamage"));
        }

        [Fact]
        public void PsyDamageDecaysWhenNotRising()
        {
            Map map = MakeMap();
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, 10, 10, map);
            // No psy field is spawned, so nothing raises the severity again after it is set to
            // 0.5.
            HealthUtility.AdjustSeverity(pawn, DefDatabase<HediffDef>.GetNamed("Zone_PsyDamage"), 0.5f);
            Tick(1000);
            // Single requires psy damage to be the pawn's only hediff, and 0.5 falling to
            // 0.39-0.41 over 1000 ticks is a drop of about 0.1.
            Assert.InRange(pawn.health.hediffSet.hediffs.Single().Severity, 0.39f, 0.41f);
        }

        [Theory]
        [InlineData("Colonist", "Berserk")]
        [InlineData("Boar", "Manhunter")]
        public void FullPsyDamageBreaksHumansAndMakesAnimalsManhunt(string kind, string mentalState)
        {
            Map map = MakeMap();
            // A null faction makes both pawns unowned, so the colonist case does not rest on
            // player faction.
            Pawn pawn = PlacePawn(kind, null, 10, 10, map);
            HealthUtility.AdjustSeverity(pawn, DefDatabase<HediffDef>.GetNamed("Zone_PsyDamage"), 1f);
            Tick(1);
            Assert.Equal(mentalState, pawn.MentalStateDef?.defName);
            // After the break no hediff keeps severity above zero, so the psy damage is cleared or
            // reset once the mental state starts.
            Assert.DoesNotContain(pawn.health.hediffSet.hediffs, h => h.Severity > 0f);
        }

        [Fact]
        public void VortexSlowsLocksPullsAndKills()
        {
            Map map = MakeMap();
            Spawn("Zone_Vortex", 10, 10, map);
            // A second vortex at (40,40) with its own colonist two cells diagonally away checks
            // that its slow ends when it is destroyed.
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, 12, 12, map);
            Thing gone = Spawn("Zone_Vortex", 40, 40, map);
            Pawn freed = PlacePawn("Colonist", Faction.OfPlayer, 42, 42, map);
            Tick(60);
            Assert.True(Has(pawn, "Zone_VortexSlow") && Has(freed, "Zone_VortexSlow"));
            gone.Destroy();
            // No tick runs between Destroy and this check, so destroying the vortex removes the
            // slow at once.
            Assert.False(Has(freed, "Zone_VortexSlow"));
            Tick(90);
            // Locking appears by 150 ticks, death by 550, with exactly one explosion sound.
            Assert.True(Has(pawn, "Zone_VortexLock"));
            Tick(400);
            Assert.True(pawn.Dead);
            Assert.Equal(1, Tally.Of("sound", "Zone_Vortex_Explode"));
        }

        [Theory]
        [InlineData("Zone_Comet")]
        [InlineData("Zone_Gas")]
        [InlineData("Zone_Tesla")]
        public void PatrollersMoveOverStandableCellsAndHurtPawnsTheyPass(string defName)
        {
            Map map = MakeMap(size: 40, water: 0.3f, rock: 0.2f);
            // Scans cells row by row as (i % 40, i / 40), so i = 656 gives (16,16), and takes the
            // first standable dry cell with both coordinates above 15.
            IntVec3 start = Enumerable.Range(0, 1600).Select(i => new IntVec3(i % 40, 0, i / 40)).First(c => c.Standable(map) && !c.GetTerrain(map).IsWater && c.x > 15 && c.z > 15);
            Thing patroller = Spawn(defName, start.x, start.z, map);
            Pawn pawn = PlacePawn("Colonist", Faction.OfPlayer, start.x, start.z, map);
            bool moved = false;
            for (int i = 0; i < 1200; i++)
            {
                Tick(1);
                moved |= patroller.Position != start;
                // Checked on every one of the 1200 ticks, so the patroller may never step onto
                // rock, water or any other unstandable cell.
                Assert.True(patroller.Position.Standable(map) && !patroller.Position.GetTerrain(map).IsWater);
            }
            Assert.True(moved);
            // The pawn starts on the patroller's own cell and stays there, so it may be hurt at
            // the start or as the patroller passes.
            Assert.True(pawn.HitPoints < pawn.MaxHitPoints);
        }
    }
}

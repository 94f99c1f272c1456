/*
 * Checks how hazards treat pawns and one another, and that a game survives saving and loading.
 * Path cost and danger are compared for a friendly undrafted colonist against a drafted colonist,
 * an enemy and a wild animal. Other tests count distortion pulses per cluster, destroy a hazard
 * placed on water, and check the cooldown on wild animal panic. The save test saves, loads and
 * saves again, requires the two files to match, then loads a save with its recentCells elements
 * removed and keeps ticking.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using Verse;
using Xunit;

namespace TheZoneAnomalies.Tests
{
    public class HazardAndSaveTests : ZoneTest
    {
        [Fact]
        public void PathCostAndDangerOnlyForFriendlyUndraftedPawns()
        {
            Map map = MakeMap();
            var hazard = (Building_AnomalyHazard)Spawn("Zone_Electro", 10, 10, map);
            Pawn friendly = PlacePawn("Colonist", Faction.OfPlayer, 20, 20, map);
            Pawn drafted = PlacePawn("Colonist", Faction.OfPlayer, 21, 20, map, drafted: true);
            Pawn enemy = PlacePawn("Scyther", Faction.Named("Enemy"), 22, 20, map);
            Pawn wild = PlacePawn("Boar", null, 23, 20, map);

            // The electro's own cell costs 340, its diagonal neighbour 300, and a cell two away
            // nothing: a 300 cost over the hazard and the ring round it, plus 40 on the hazard
            // itself.
            Assert.Equal(300 + 40, PathCost.At(map, new IntVec3(10, 0, 10), friendly));
            Assert.Equal(300, PathCost.At(map, new IntVec3(11, 0, 11), friendly));
            Assert.Equal(0, PathCost.At(map, new IntVec3(12, 0, 10), friendly));
            Assert.True(hazard.IsDangerousFor(friendly));
            foreach (Pawn exempt in new[] { drafted, enemy, wild })
            {
                // Drafted, enemy and wild pawns pay nothing even on the hazard cell and are never
                // in danger.
                Assert.Equal(0, PathCost.At(map, new IntVec3(10, 0, 10), exempt));
                Assert.False(hazard.IsDangerousFor(exempt));
            }
            var vortex = (Building_AnomalyHazard)Spawn("Zone_Vortex", 40, 40, map);
            // A vortex at x = 40 covers 36 to 44, four cells on each side.
            Assert.Equal((36, 44), (vortex.GetOccupiedRect().minX, vortex.GetOccupiedRect().maxX));
        }

        [Fact]
        public void OnlyTheLowestIdOfAClusterPulses()
        {
            Map map = MakeMap();
            // The first three electros are at most 5 cells apart and form one cluster; the one at
            // (40,40) stands alone.
            Spawn("Zone_Electro", 10, 10, map);
            Spawn("Zone_Electro", 13, 10, map);
            Spawn("Zone_Electro", 10, 14, map);
            Spawn("Zone_Electro", 40, 40, map);
            Tick(1200);
            // Each speaker pulses once in 600-1200 ticks: two speakers, two pulses.
            Assert.Equal(2, Tally.Of("fleck", "DistortionPulse"));
        }

        [Fact]
        public void HazardSpawnedOnWaterIsDestroyedWithAMessage()
        {
            // water: 1f gives a map of water, so the burner is destroyed as soon as it spawns.
            Map map = MakeMap(water: 1f);
            Thing hazard = Spawn("Zone_Burner", 10, 10, map);
            Assert.True(hazard.Destroyed);
            Assert.Contains("Anomaly cannot exist on water or marsh.", Messages.Received);
        }

        [Fact]
        public void WildAnimalPanicHasACooldown()
        {
            Map map = MakeMap();
            var hazard = (Building_AnomalyHazard)Spawn("Zone_Burner", 10, 10, map);
            // Only the near boar is both wild and in range: the tame one is at the same distance,
            // and the far one is about 8.5 cells away.
            Pawn near = PlacePawn("Boar", null, 14, 10, map);
            Pawn tame = PlacePawn("Boar", Faction.OfPlayer, 10, 14, map);
            Pawn far = PlacePawn("Boar", null, 16, 16, map);

            Tick(1);
            hazard.TriggerWildAnimalPanic();
            Assert.Equal(JobDefOf.Flee, near.CurJobDef);
            Assert.Null(tame.CurJobDef);
            Assert.Null(far.CurJobDef);

            Pawn late = PlacePawn("Boar", null, 10, 6, map);
            // A second trigger at once does nothing to a newly placed wild boar 4 cells away;
            // after 300 ticks it makes the boar flee, so the cooldown lasts more than zero ticks
            // and no more than 300.
            hazard.TriggerWildAnimalPanic();
            Assert.Null(late.CurJobDef);
            Tick(300);
            hazard.TriggerWildAnimalPanic();
            Assert.Equal(JobDefOf.Flee, late.CurJobDef);
        }

        [Fact]
        public void SaveAndLoadKeepTrackerThingsAndCompState()
        {
            // The surface map is made first, so Find.Maps[0] is the generated surface and
            // Find.Maps[1] is the test map.
            SurfaceMap();
            Map map = MakeMap();
            Spawn("Zone_Vortex", 5, 5, map);
            PlacePawn("Colonist", Faction.OfPlayer, 6, 6, map);
            Spawn("Zone_PsyField", 30, 30, map);
            PlacePawn("Colonist", Faction.OfPlayer, 30, 31, map);
            Spawn("Zone_Comet", 50, 10, map);
            Spawn("Zone_Gas", 50, 50, map);
            Tick(150);
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();

            Game.Save(first);
            Game.Load(first);
            Game.Save(second);

            // Saving a freshly loaded game must give the same text, so loading restores everything
            // that saving writes.
            Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
            var tracker = Find.Maps[0].GetComponent<MapComponent_AnomalyTracker>();
            Assert.True(tracker.anomaliesSpawned);
            Assert.Equal(new IntVec3(60, 0, 60), tracker.playerStartSpot);
            // After 150 ticks the saved cooldown reads 150.
            Assert.Contains("<cooldownTicks>150</cooldownTicks>", File.ReadAllText(second));
            Assert.Contains(Find.Maps[1].listerThings.AllThings.OfType<Pawn>(), p => p.health.hediffSet.hediffs.Any(h => h is Hediff_PsyDamage));
            // A save from before the patrollers kept their trail loads and ticks on.
            File.WriteAllText(first, Regex.Replace(File.ReadAllText(first), @"<recentCells>.*?</recentCells>", "", RegexOptions.Singleline));
            // Loading a save with no recentCells and ticking it must not throw.
            Game.Load(first);
            Tick(10);
            File.Delete(first);
            File.Delete(second);
        }
    }
}

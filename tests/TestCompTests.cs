/*
 * For each test building, the test spawns it and collects every comp's extra gizmos. It runs the
 * single Command_Action with the given label and advances ten ticks. It then expects Tally to hold
 * a key starting with the expected prefix, such as a spawned filth, a fleck or an explosion.
 */
using System.Linq;
using Verse;
using Xunit;

namespace TheZoneAnomalies.Tests
{
    public class TestCompTests : ZoneTest
    {
        [Theory]
        [InlineData("Zone_TestAcidContinuous", "Vat Bubbles", "effecter")]
        [InlineData("Zone_TestAcidOneshot", "Filth: Spent Acid", "spawned Filth_SpentAcid")]
        [InlineData("Zone_TestDistortion", "Heat Blast", "fleck")]
        [InlineData("Zone_TestEffecter", "Spawn Fire (control)", "spawned Fire")]
        [InlineData("Zone_TestPhantomVisuals", "X: Blunt", "explosion Blunt")]
        public void TestCompGizmoDoesItsEffect(string defName, string label, string tallyPrefix)
        {
            Map map = MakeMap();
            var tester = (ThingWithComps)Spawn(defName, 10, 10, map);

            tester.AllComps.SelectMany(c => c.CompGetGizmosExtra()).OfType<Command_Action>().Single(g => g.defaultLabel == label).ProcessInput();
            Tick(10);

            Assert.Contains(Tally.Counts.Keys, k => k.StartsWith(tallyPrefix));
        }
    }
}

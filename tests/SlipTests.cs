using System.Linq;
using System.Reflection;
using Xunit;

namespace BriteNor.Tests
{
    // The slips of issue 3, each shown by its result.
    public class SlipTests
    {
        // GripNear weighs the distance of the candidate clock from the preferred one, so on an
        // even rim (no spokes, the same profile all round) the preferred clock wins.
        [Fact]
        public void GripNearKeepsThePreferredClockOnAnEvenRim()
        {
            var core = new MzGripCore { rc = 0.18f };
            typeof(MzGripCore).GetField("prof", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(core, Enumerable.Repeat(0.18f, 72).ToArray());
            MethodInfo near = typeof(MzGripCore).GetMethod("GripNear", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(180f, (float)near.Invoke(core, new object[] { 180f, 180f }));
        }

        // The crater postfix is the server's: a dedicated server carves the crater of a bomb's
        // blast (its rotation carries the GBU-12 mark, yaw 117.12).
        [Fact]
        public void DedicatedServerCarvesTheCraterOfABombBlast()
        {
            string log = Host.Run("explode 10 40.5 10 mzF117GBU12 117.12", dedicated: true);
            Assert.Contains("[PellavioAir] crater: 8.8 m wide", log);
            Assert.Contains("blocks removed", log);
        }
    }
}

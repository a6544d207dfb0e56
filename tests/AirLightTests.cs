using System.Linq;
using Xunit;

namespace BriteNor.Tests
{
    // The aircraft lights (J45), from the stand-in striker's airLights line.
    public class AirLightTests
    {
        // airLights gives eight lamps; all are off until the engine runs; then the navigation and
        // cockpit lamps burn, the landing light while the gear is down, and the beacon flashes
        // (0.15 s a second); with the gear up the landing light goes out.
        [Fact]
        public void LampsFollowTheEngineGearAndFlash()
        {
            string beacon = string.Concat(Enumerable.Repeat("step 5;object Beacon6;", 14));
            string log = Host.Run("spawn pellavioStriker 0 300 0;step 70;object NavL1;object Land8;enter 172;hold W;step 5;object NavL1;object NavR2;object Tail3;object Cockpit7;object Land8;"
                + beacon + "step 60;press G;wait 5;object Land8;object NavR2");
            Assert.Contains("lamps 8: NavL1 (-5.50, -0.10, -0.30) NavR2 (5.50, -0.10, -0.30) Tail3 (0.00, 0.40, -5.50) Cockpit7 (0.00, 0.60, 1.60) Strobe4 (-5.50, -0.10, -0.60) Strobe5 (5.50, -0.10, -0.60) Beacon6 (0.00, 0.70, -1.00) Land8 (0.00, -0.70, 3.40)", log);
            string after = log.Substring(log.IndexOf("seated in 172"));
            string before = log.Substring(0, log.IndexOf("seated in 172"));
            Assert.Contains("no object NavL1", before);
            Assert.Contains("no object Land8", before);
            foreach (string lamp in new[] { "NavL1", "NavR2", "Tail3", "Cockpit7", "Land8" })
            {
                Assert.Contains(lamp + ": Transform Light", after);
            }
            Assert.Contains("Beacon6: Transform Light", after);
            Assert.Contains("no object Beacon6", after);
            Assert.True(after.LastIndexOf("no object Land8") > after.IndexOf("Land8: Transform Light"), "the landing light goes out with the gear up");
        }

        // In daylight (the start's 8 in the morning) the lamps made with a glowing dot burn at a
        // fifth of their full intensity; set to 11 at night, the next check (every 2 s) gives them
        // full. The cockpit and landing lights are left as they are.
        [Fact]
        public void LampsDimInDaylight()
        {
            string log = Host.Run("spawn pellavioStriker 0 300 0;step 70;lights MzAirLights;time 23000;wait 2;lights MzAirLights");
            string[] day = { "NavL1 Point intensity 0.32", "Tail3 Point intensity 0.28", "Strobe4 Point intensity 0.60", "Beacon6 Point intensity 0.30" };
            string[] night = { "NavL1 Point intensity 1.60", "Tail3 Point intensity 1.40", "Strobe4 Point intensity 3.00", "Beacon6 Point intensity 1.50" };
            string before = log.Substring(0, log.IndexOf("world time 23000, night")), after = log.Substring(log.IndexOf("world time 23000, night"));
            foreach (string lamp in day)
            {
                Assert.Contains("light " + lamp, before);
            }
            foreach (string lamp in night)
            {
                Assert.Contains("light " + lamp, after);
            }
            foreach (string part in new[] { before, after })
            {
                Assert.Contains("light Cockpit7 Point intensity 0.50", part);
                Assert.Contains("light Land8 Spot intensity 3.00", part);
            }
        }
    }
}

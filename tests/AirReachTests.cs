using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // Interaction reach, tree guard, flying over unloaded chunks and ground loading for bombs
    // (J40).
    public class AirReachTests
    {
        // The striker's windows stay open 9 m from its middle (its reach: 5 m and its 5.6 m
        // size), a car's do not; a stray tree collider left at the world origin (layer 23) does
        // not stop a plane at speed.
        [Fact]
        public void ReachWidensAndTheTreeGuardKeepsSpeed()
        {
            string log = Host.Run("spawn pellavioStriker 0 40 0;spawn pellavioCar 30 40 0;step 70;tp 0 40 -9;reach 172;tp 30 40 -9;reach 173;"
                + "collider treeOak 23 0 44 100 30 20 4;enter 172;hold W;wait 7;show 172");
            Assert.Contains("[PellavioAir] reach of aircraft 172: windows stay open within 10.6 m of its middle", log);
            Assert.Contains("windows of 172 stay open", log);
            Assert.Contains("windows of 173 close: out of reach", log);
            Assert.Matches(@"kept speed through a tree collider at the world origin point \(treeOak, 3\d\.\d m/s; 1 so far\)", log);
            Match m = Regex.Match(log, @"EntityMzPlane 172 pos \([-\d.]+, [-\d.]+, ([-\d.]+)\).* speed ([\d.]+)");
            Assert.True(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) > 110f, log);
            Assert.True(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) > 35f, log);
        }

        // Above the world's chunks (300 m), a flown plane keeps its speed while an unflown one
        // is held by the game's out-of-world check; the server keeps the ground loaded where the
        // released bomb will fall.
        [Fact]
        public void FlownPlaneKeepsSpeedOverUnloadedChunksAndTheBombsGroundIsLoaded()
        {
            string data = Host.NewData();
            Directory.CreateDirectory(Path.Combine(data, "Saves", "World", "Game"));
            File.WriteAllText(Path.Combine(data, "Saves", "World", "Game", "PellavioF117_bombs.txt"), "173=0,0,1012,1041\n");
            string log = Host.Run("spawn pellavioStriker 300 300 0;spawn pellavioStriker 0 300 0;enter 173;hold W;step 70;press Space;wait 2;show 172;show 173",
                data: data, debug: true);
            Assert.Contains("[PellavioAir] flying over loading chunks: kept speed 1 physics steps (AGL 260 m)", log);
            Assert.Contains("[PellavioAir] ground loaded for a bomb: free-fall point (0, 37, 62) in 5.3 s (1 observers)", log);
            Assert.Matches(@"EntityMzPlane 172 pos \(300\.00, 299\.\d\d, 0\.00\) .* speed 0\.\d", log);
            Assert.Matches(@"EntityMzPlane 173 .* speed 3\d\.\d", log);
        }
    }
}

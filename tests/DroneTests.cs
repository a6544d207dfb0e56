using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // J46: the drone (pellavioDrone, EntityMzDrone) run from the player's tablet (MzDroneTablet).
    public class DroneTests
    {
        // Standing on its run-up the player is told why it will not launch; from the side R
        // launches it with the two missiles of its storage on the rails; it climbs into its orbit
        // over the player, Left Alt turns auto defend on and it shoots the enemy near the player
        // with AP rounds taken from its storage (one round a shot); the right mouse button marks
        // the ground looked at and a missile leaves its rail for it; R brings it back onto its
        // stand. R launches it again and it is circling at the quit: the next start, with no
        // spawn, gives it back parked on its stand, the tablet links to it, and
        // PellavioDrones.txt in the save folder holds it parked there, owned by the player, with
        // defend on.
        [Fact]
        public void TabletLaunchesDefendsStrikesAndRecallsTheDrone()
        {
            string data = Host.NewData();
            string log = Host.Run("spawn pellavioDrone 20 40 0;store 172 mzAmmo25mmAPDS 50;store 172 mzMissileAGM 2;"
                + "tp 20 40 20;wait 2;press R;tp 0 40 0;press R;press LeftAlt;wait 40;"
                + "spawn pellavioZombie 30 40 -30;wait 15;show 173;screen;"
                + "mouse 0 -0.6;step 2;press Mouse1;wait 30;screen;press R;wait 150;press R;wait 40", data: data).Replace("\r", "");
            Assert.Contains("TOOLTIP pellavioDrone: you are in the way of its wings (0 m to the right, 20 m ahead): stand at least 6 m to the side or behind it", log);
            Assert.Contains("[PellavioDrone] 172: launch refused: you are in the way of its wings", log);
            Assert.Contains("[PellavioDrone] 172: 2 missile(s) taken from its storage onto the rails", log);
            Assert.Contains("[PellavioDrone] 172: Parked -> TakeOff at (20, 40, -0)", log);
            Assert.Contains("[PellavioDrone] 172: launched by 171 (tablet)", log);
            Assert.Contains("[PellavioDrone] 172: auto defend on (tablet)", log);
            Assert.Contains("[PellavioDrone] 172: Climb -> Orbit", log);

            Assert.Contains("[PellavioDrone] 172: engaging pellavioZombie 173 at", log);
            Assert.Contains("m from you, single, round mzAmmo25mmAPDS", log);
            Assert.Matches(@"EntityZombie 173 .* health 0\n", log);
            Match gun = Regex.Match(log, @"Cannon ready: 25 mm cannon, HEI 0, APDS (\d+), auto defend on, shots (\d+) \(HEI 0, APDS \d+\)");
            Assert.True(gun.Success, log);
            int left = int.Parse(gun.Groups[1].Value);
            int shots = int.Parse(gun.Groups[2].Value);
            Assert.True(shots > 0);
            Assert.Equal(50, left + shots);

            Assert.Contains("[PellavioDrone] 172: strike ordered at (0, 40, 31) (tablet)", log);
            Assert.Contains("[PellavioAir] plane 172: AGM released at", log);
            Assert.Contains("[PellavioDrone] 172: missile away", log);
            Assert.Contains("| Missiles on its rails: 1\n", log);

            Assert.Contains("[PellavioDrone] 172: recalled (tablet)", log);
            Assert.Contains("[PellavioDrone] 172: back on its stand", log);
            Assert.Contains("[PellavioDrone] 172: Turn -> Parked at (20, 40, ", log);
            Assert.Contains("[PellavioDrone] 172: unloaded in the air at", log);

            string next = Host.Run("wait 2", data: data);
            Assert.Contains("[PellavioDrone] 172: was Orbit when it was unloaded: parked at (20, 40, ", next);
            Assert.Contains("[PellavioDrone] 172: tablet linked", next);
            string state = File.ReadAllText(Path.Combine(data, "Saves", "World", "Game", "PellavioDrones.txt"));
            Assert.Matches(@"^172=0\|20\.00,39\.9\d,-?0\.\d\d\|-?0\.00\|171\|1\|1\s*$", state);
        }
    }
}

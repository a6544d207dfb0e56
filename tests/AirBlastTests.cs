using Xunit;

namespace BriteNor.Tests
{
    // Blast effects, sounds and craters (J44).
    public class AirBlastTests
    {
        // A bomb's blast (the GBU-12's yaw mark on the game's explosion) 14 m from the player:
        // the game's own explosion sound is switched off, the bomb's sound plays, timed by the
        // distance, the shock ring, smoke and later the fires rise, and the server carves and
        // burns the crater. An explosion without a mark (yaw 0) is left to the game.
        [Fact]
        public void BombBlastGetsItsEffectsSoundAndCrater()
        {
            string log = Host.Run("explode 10 40.5 10 mzF117GBU12 117.12;object PellavioF117Shock;object PellavioF117Smoke;object mzF117BombSound;wait 6;object PellavioF117Fire;"
                + "explode 100 40.5 300 mzRocket70 0;wait 1", debug: true);
            Assert.Contains("[PellavioAir] the game's explosion sound for this bomb: 2 players switched off", log);
            Assert.Contains("[PellavioAir] explosion sound: 14 m away, arrives after 0.04 s; levels close 1.00, medium 0.00, far 0.00", log);
            Assert.Contains("[PellavioAir] blast effects: GBU-12 at (10, 40, 10), radius 14", log);
            Assert.Contains("[PellavioAir] crater: 8.8 m wide, 2.6 m deep at (10, 40, 10): ", log);
            Assert.Contains("PellavioF117Shock: Transform", log);
            Assert.Contains("PellavioF117Smoke: Transform ParticleSystem", log);
            Assert.Contains("mzF117BombSound: Transform AudioSource", log);
            Assert.Contains("PellavioF117Fire: Transform", log);
            Assert.DoesNotContain("at (100, 40, 300)", log);
            Assert.DoesNotContain("bomb sounds off", log);
        }

        // The AGM's mark (117.42) lies 0.02 from the rocket pod's (117.40): its blast is read as
        // the AGM's, whose crater is 5 m wide, not the pod's 3 m.
        [Fact]
        public void NeighbouringMarksAreReadAsTheNearestWeapon()
        {
            string log = Host.Run("explode 10 40.5 10 mzMissileAGM 117.42;wait 2");
            Assert.Contains("[PellavioAir] crater: 5.0 m wide, 1.5 m deep at (10, 40, 10)", log);
        }
    }
}

using Xunit;

namespace BriteNor.Tests
{
    // J29: the grenade dischargers of pellavioApc (discharger.pellavioApc line: two tubes a side,
    // smoke, flash and fire grenades), worked by the main gunner in seat 1.
    public class DischargerTests
    {
        const string Apc = "spawn pellavioApc 0 41 0;spawn pellavioZombie 14 40 3;spawn pellavioZombie 15 40 -1;enter 172 1;";

        // H picks the flash grenade and J turns auto defence on: with the two enemies on the
        // right inside 12 m the right-hand tubes throw on their own (then the left ones, the right
        // being in reload), the bangs stun the enemies, and G then finds the right side reloading.
        [Fact]
        public void AutoFlashGrenadesStunTheEnemiesAndTheSideReloads()
        {
            string log = Host.Run(Apc + "store 172 mzGrenadeFlash 4;step 10;press H;screen;press J;wait 4;show 173;show 174;press G;screen", debug: true);
            Assert.Contains("Grenades: mzGrenadeFlash (4)", log);
            Assert.Contains("[PellavioDischarger] pellavioApc auto on", log);
            Assert.Contains("[PellavioDischarger] flash-bang: 2 enemies stunned", log);
            Assert.Matches(@"EntityZombie 173 .* buffs buffInjuryStunned03", log);
            Assert.Matches(@"EntityZombie 174 .* buffs buffInjuryStunned03", log);
            Assert.Matches(@"Right dischargers reloading: \d+ s", log);
            Assert.Matches(@"Grenades: mzGrenadeFlash x0   L \d+ s   R \d+ s   AUTO", log);
        }

        // G with no enemy near throws 25 m out on the side the camera faces (left); an enemy that
        // comes to where the fire grenades land is burnt by their Explosion.
        [Fact]
        public void FireGrenadesBurnTheEnemyWhereTheyLand()
        {
            string log = Host.Run("spawn pellavioApc 0 41 0;enter 172 1;store 172 mzGrenadeFire 2;step 10;press H;press H;press G;screen;"
                + "wait 2.2;spawn pellavioZombie -26 40 3.9;wait 2;show 173");
            Assert.Contains("Left dischargers: 2 x mzGrenadeFire", log);
            Assert.Matches(@"EntityZombie 173 .* health 1[0-4]\d\d", log);
        }

        // With no grenade aboard, G gives the add-on's note. Then a smoke volley (no enemy near:
        // 25 m out on the side the camera faces) puts a cloud between the vehicle and an enemy that
        // comes up behind it: the enemy keeps losing its target and barely moves in 4 s, where it
        // would walk 8 m.
        [Fact]
        public void SmokeCloudKeepsAnEnemyBehindItFromItsTarget()
        {
            string log = Host.Run("spawn pellavioApc 0 41 0;enter 172 1;step 10;press G;screen;"
                + "store 172 mzGrenadeSmoke 2;press G;wait 3.5;spawn pellavioZombie -34.6 40 4.9;wait 4;show 173");
            Assert.Contains("No mzGrenadeSmoke in the vehicle storage or your bag", log);
            Assert.Matches(@"EntityZombie 173 pos \(-3[2-4]\.", log);
        }
    }
}

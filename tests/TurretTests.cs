using System.IO;
using System.Linq;
using Xunit;

namespace BriteNor.Tests
{
    // J28: the turret of pellavioApc (turret.pellavioApc line; the gunner sits in seat 1).
    public class TurretTests
    {
        const string Apc = "spawn pellavioApc 0 41 0;spawn pellavioZombie 0 40 40;enter 172 1;";

        // The gunner changes ammunition (Left Alt), aims down (mouse), fires one AP round into the
        // enemy (MzTurretEntityDamage 1200 of its 1500) and cycles the three views with L, the
        // camera going to the sight node, 5.5 m behind the turret, and the gunner's head.
        [Fact]
        public void GunnerChangesAmmoAimsFiresAndCyclesViews()
        {
            string log = Host.Run(Apc + "store 172 mzAmmo120HEAT 2;store 172 mzAmmo120AP 10;step 10;"
                + "press LeftAlt;mouse 0 -0.3;step 60;press Mouse0;step 5;show 173;screen;"
                + "camera;press L;camera;press L;camera;press L");
            Assert.Contains("Ammo: mzAmmo120AP", log);
            Assert.Contains("MANUAL   mzAmmo120AP: 9   COAX no coax ammo   EL -2", log);
            Assert.Contains("health 300", log);
            Assert.Contains("camera (0.50, ", log);
            Assert.Contains("[PellavioTurret] view Behind the turret (L)\ncamera (0.00, ", log.Replace("\r", ""));
            Assert.Contains(", -5.2", log);
            Assert.Contains("[PellavioTurret] view Pilot seat (L)", log);
            Assert.Contains("[PellavioTurret] view Turret sight (L)", log);
        }

        // Z puts the gun on auto defence: it turns to the enemy 20 m to the side and 40 m ahead
        // (atan(20/40) = 27 degrees) and fires HEAT at it on its own.
        [Fact]
        public void AutoDefenceTurnsToTheEnemyAndFires()
        {
            string log = Host.Run("spawn pellavioApc 0 41 0;spawn pellavioZombie 20 40 40;enter 172 1;"
                + "store 172 mzAmmo120HEAT 10;step 10;press Z;wait 4;show 173;screen");
            Assert.Contains("[PellavioTurret] pellavioApc gun 1 auto on", log);
            Assert.Matches(@"AUTO   mzAmmo120HEAT: [0-8]   COAX no coax ammo   EL -?\d+   AZ 27", log);
            Assert.Matches(@"EntityZombie 173 .* health (\d{1,3}|1[0-4]\d\d)\n", log.Replace("\r", ""));
        }

        // With the coax picked for a near enemy (coaxauto 30, the 1500 zombie not tough under
        // autotough 2000) and no coax ammunition aboard, auto fires the main gun at its own
        // cadence: three HEAT rounds kill the zombie within 5 s.
        [Fact]
        public void AutoWithoutCoaxAmmunitionKeepsFiringTheMainGun()
        {
            string mods = Host.NewMods("PellavioCars", "StandInEnemies");
            string coax = Host.NewMod(mods, "PellavioCoax");
            string line = File.ReadAllLines(Path.Combine(Host.Root, "stubs", "Mods", "PellavioCars", "PellavioVehicle.txt")).First(l => l.StartsWith("turret.pellavioApc"));
            File.WriteAllText(Path.Combine(coax, "PellavioVehicle.txt"), line + ",coaxauto:30,autotough:2000\n");
            string log = Host.Run("spawn pellavioApc 0 41 0;spawn pellavioZombie 0 40 28;enter 172 1;"
                + "store 172 mzAmmo120HEAT 10;step 10;press Z;wait 5;show 173;screen", mods: mods);
            Assert.Contains("AUTO   mzAmmo120HEAT: 7   COAX no coax ammo", log);
            Assert.Matches(@"EntityZombie 173 .* health 0\n", log.Replace("\r", ""));
        }

        // Error path: fire with no round of the gun's ammunition aboard gives the add-on's note.
        [Fact]
        public void FireWithNoAmmunitionGivesTheNote()
        {
            string log = Host.Run(Apc + "step 10;press Mouse0;screen;show 173");
            Assert.Contains("Turret: no mzAmmo120HEAT in the vehicle storage or your bag", log);
            Assert.Contains("health 1500", log);
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // Riding jobs J21-J25: steering, ramming and drive power, armour, the horn's doors, EV fuel.
    public class RideDriveTests
    {
        // The numbers of the last `show` line of an entity: speed and steer angle.
        static float Shown(string log, int id, string what)
        {
            string line = log.Split('\n').Last(l => l.StartsWith("EntityVJeep " + id + " "));
            return float.Parse(Regex.Match(line, " " + what + " (-?[0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // J21: at speed, a full right turn is held to atan(g * steer_scale * 9.81 * L / v^2) with
        // the car's steer_g 2, the mod's steer_scale 1.2 and its 2.8 m wheelbase. The yaw assist
        // (the mod's assist 0.3) keeps the yaw rate within about its 8 degrees a second of the
        // rate the steer angle gives, v * tan(steer) / L (the tyres alone leave it some 40 short).
        [Fact]
        public void SteeringIsCappedBySpeed()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;enter 172 0;hold W;wait 3;hold D;wait 0.5;show 172");
            Assert.Contains("[PellavioSteer] speed-sensitive steering on 3 Pellavio car classes", log);
            Assert.Contains("[PellavioSteer] wheels of pellavioCar, body 1300 kg", log);
            float v = Shown(log, 172, "speed"), steer = Shown(log, 172, "steer");
            double cap = Math.Atan(2 * 1.2 * 9.81 * 2.8 / (v * v)) * 180 / Math.PI;
            Assert.True(v > 15, log);
            Assert.InRange(steer, cap - 0.4, cap + 0.4);
            double rate = v * Math.Tan(steer * Math.PI / 180) / 2.8 * 180 / Math.PI;
            Assert.InRange(Shown(log, 172, "yaw"), rate - 9, rate + 9);
        }

        // J21: with look-to-steer on (the start's option) the chase camera keeps to the car's
        // heading; switched off in the options, MzSteer closes 0.3 of the gap to the heading a
        // frame (1 - 0.7^(60 dt)) instead of the game's own 180 degrees a second.
        [Fact]
        public void ChaseCameraIsSmoothedWithLookToSteerOff()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;enter 172 0;hold W;wait 1;hold D;step 20;show 172;options look off;step 1;show 172;step 1;show 172");
            Assert.Contains("look-to-steer off", log);
            var shown = Regex.Matches(log, "EntityVJeep 172 .* rot \\([0-9.-]+, ([0-9.-]+),.* chase ([0-9.-]+)")
                .Select(m => (heading: float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), chase: float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToArray();
            Assert.Equal(3, shown.Length);
            Assert.Equal(shown[0].heading, shown[0].chase);
            for (int i = 1; i < 3; i++)
            {
                float gap = shown[i].heading - shown[i - 1].chase;
                Assert.True(gap > 1, log);
                Assert.InRange(shown[i].chase, shown[i - 1].chase + 0.3f * gap - 0.02f, shown[i - 1].chase + 0.3f * gap + 0.02f);
            }
        }

        // J22: the car (ram 1400 kg, limit 150) pushing at a fence (MaxDamage 120) breaks it; at
        // a door (MaxDamage 800, sturdier than the limit) a slow push adds nothing after the first
        // touch; on the open road the wheels' drive power is held to drive.pellavioCar = 110 kW;
        // at the start, traction control takes the torque off wheels that spin (under 4 m/s,
        // where the power limit does not act).
        // The kart's ram line does not parse: it is logged and the other lines load.
        [Fact]
        public void RammingTakesTheClassMassAndDrivePowerIsLimited()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;spawn pellavioCar 10 40.5 10;step 30"
                + ";block -1 40 12 pellavioFence;block 0 40 12 pellavioFence;block 9 40 12 pellavioDoor;block 10 40 12 pellavioDoor"
                + ";enter 172 0;hold W;step 1;show 172;step 1;show 172;step 1;show 172;wait 1;block 0 40 12;wait 2;show 172;release W;exit"
                + ";enter 173 0;hold W;wait 1;block 10 40 12;wait 1;block 10 40 12;show 173");
            Assert.Contains("WRN [PellavioRam] PellavioCars: bad line ram.pellavioKart = heavy", log);
            Assert.Contains("[PellavioRam] real mass ramming and traction control for 2 vehicle classes, power limit for 3", log);
            Assert.Contains("block at 0, 40, 12: air", log);
            string[] door = Regex.Matches(log, "block at 10, 40, 12: pellavioDoor damage ([0-9]+) of 800").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, door.Length);
            Assert.Equal(door[0], door[1]);
            Assert.Equal(0f, Shown(log, 173, "speed"));
            string[] start = Regex.Matches(log, "EntityVJeep 172 .* torque ([0-9]+)").Take(3).Select(m => m.Groups[1].Value).ToArray();
            Assert.Contains("0", start);
            Assert.Contains("7200", start);
            float watts = Shown(log, 172, "torque") / 0.33f * Shown(log, 172, "speed");
            Assert.InRange(watts, 104000f, 116000f);
        }

        // J22's error path: a drive line with nothing after '=' is logged as a bad line and the
        // lines after it still load (the kart's ram line here makes three ramming classes).
        [Fact]
        public void EmptyDriveLineIsLoggedAndTheLinesAfterItLoad()
        {
            string mods = Host.NewMods("PellavioCars");
            string kart = Host.NewMod(mods, "PellavioKartRam");
            File.WriteAllText(Path.Combine(kart, "PellavioVehicle.txt"), "drive.pellavioKart =\nram.pellavioKart = 300, 50\n");
            string log = Host.Run("spawn pellavioKart 0 40.5 0;enter 172 0;step 5", mods: mods);
            Assert.Contains("WRN [PellavioRam] PellavioKartRam: bad line drive.pellavioKart =", log);
            Assert.Contains("[PellavioRam] real mass ramming and traction control for 3 vehicle classes, power limit for 3", log);
        }

        // J23: the APC's shield (armor.pellavioApc: shield 3000) soaks eight blasts of about 390
        // before the hull takes the rest; the bars and the note show it; a repair of 1000 mends
        // the hull first and gives the shield what is left over.
        [Fact]
        public void ShieldSoaksDamageAndRepairFillsHullThenShield()
        {
            string blasts = string.Concat(Enumerable.Repeat(";explode 0 40 20 mzAmmo120HEAT;show 172", 8));
            string log = Host.Run("spawn pellavioApc 0 40.5 20;step 30" + blasts + ";enter 172 0;step 2;screen;repair 172 1000;step 1;screen");
            Assert.Contains("[PellavioArmor] armour shields on 1 vehicle classes (pellavioApc)", log);
            string[] health = Regex.Matches(log, "EntityVJeep 172 .* health ([0-9]+) ").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(Enumerable.Repeat("6000", 7), health.Take(7));
            int hull = int.Parse(health[7]);
            Assert.InRange(hull, 5000, 5999);
            Assert.Contains("| Armour shield is down: the hull now takes the damage (repair kits fix it)", log);
            Assert.Contains("| Armour  0 / 3,000  DOWN", log);
            Assert.Contains("| Hull  " + hull.ToString("N0", CultureInfo.InvariantCulture) + " / 6,000", log);
            Assert.Contains("repair needed " + (6000 - hull + 3000), log);
            string shield = (1000 - (6000 - hull)).ToString("N0", CultureInfo.InvariantCulture);
            Assert.Contains("| Armour: hull 6,000 / 6,000   shield " + shield + " / 3,000", log);
            Assert.Contains("| Armour  " + shield + " / 3,000", log);
        }

        // J23, NetPackageMzShield: with clients connected, the server ships a shield change to
        // them; a client's package from a player beside the APC sets the shield (and is shipped
        // on), one from a player 40 m away is ignored.
        [Fact]
        public void ShieldPackagesGoToClientsAndComeFromNearOnes()
        {
            string log = Host.Run("spawn pellavioApc 0 40.5 20;step 30;join 3 40 20;join 0 40 60;explode 0 40 20 mzAmmo120HEAT;step 2"
                + ";receive 173 NetPackageMzShield 172 1000 false;step 30;receive 174 NetPackageMzShield 172 2500 false;step 30;enter 172 0;step 2;screen");
            Assert.Equal(2, Regex.Matches(log, "sent NetPackageMzShield to the other clients").Count);
            Assert.Contains("| Armour  2,000 / 3,000", log);
        }

        // J24: the horn (X) opens the owned garage door 12.5 m ahead (a wide gate: 15 m reach),
        // passing over a nearer door that nobody owns; a second horn within a second is dropped;
        // the car drives through the open gate, and a horn from beyond it shuts it.
        [Fact]
        public void HornOpensTheOwnedGateAndShutsIt()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;block -1 40 22 pellavioGarageDoor owned;block -2 40 12 pellavioDoor;enter 172 0;step 30"
                + ";press X;press X;block -1 40 22;hold W;wait 2;release W;hold Space;wait 1;release Space;show 172;press X;block -1 40 22;block -2 40 12");
            Assert.Contains("[PellavioCore] horn opens doors: on", log);
            string[] gate = Regex.Matches(log, "block at -1, 40, 22: pellavioGarageDoor damage 0 of 2000 (open|shut)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "open", "shut" }, gate);
            Assert.InRange(Shown(log, 172, "pos \\([-0-9.]+, [-0-9.]+,"), 25f, 37f);
            Assert.Equal(1500f, Shown(log, 172, "health"));
            Assert.Contains("block at -2, 40, 12: pellavioDoor damage 0 of 800 shut", log);
        }

        // J25: the kart (fuelItem mzEVBatteryCell) is charged with battery cells, the car keeps
        // the game's gas can, and the APC's fuelItem names no item: reported, gas kept. The cell
        // comes with the add-on: a mod's own electric vehicle, alone beside it, takes it too.
        [Fact]
        public void ElectricKartTakesBatteryCells()
        {
            string log = Host.Run("spawn pellavioKart 0 40.5 10;spawn pellavioCar 6 40.5 10;spawn pellavioApc -8 40.5 10"
                + ";give mzEVBatteryCell 3;give ammoGasCan 3;enter 172 0;hold W;wait 2;release W;refuel 172;refuel 173;refuel 174");
            Assert.Contains("[PellavioCore] pellavioKart is charged with mzEVBatteryCell", log);
            Assert.Contains("refuel with mzEVBatteryCell: 1 used, fuel 20.00 of 20.00", log);
            Assert.Contains("refuel with ammoGasCan: 0 used, fuel 60.00 of 60.00", log);
            Assert.Contains("WRN [PellavioCore] fuel item 'mzDieselCan' (vehicle pellavioApc) does not exist: the vehicle keeps ammoGasCan", log);
            Assert.Contains("refuel with ammoGasCan: 0 used, fuel 200.00 of 200.00", log);

            string mods = Host.NewMods();
            Host.NewMod(mods, "Ev");
            File.WriteAllText(Path.Combine(mods, "Ev", "Config", "entityclasses.xml"), "<entity_classes><entity_class name=\"mzutvgem\"><property name=\"Class\" value=\"EntityVJeep\"/></entity_class></entity_classes>");
            File.WriteAllText(Path.Combine(mods, "Ev", "Config", "vehicles.xml"), "<vehicles><vehicle name=\"mzutvgem\"><property name=\"FuelMax\" value=\"20\"/></vehicle></vehicles>");
            log = Host.Run("spawn mzutvgem 0 40.5 10;give mzEVBatteryCell 3;enter 172 0;hold W;wait 2;release W;refuel 172", mods: mods);
            Assert.Contains("refuel with mzEVBatteryCell: 1 used, fuel 20.00 of 20.00", log);
        }
    }
}

using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Reflection;
using Xunit;

namespace BriteNor.Tests
{
    // Slips mended in the given code, each shown by its result.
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
            // A gun loaded on two stations fires from station 0, 1, 0, 1 across shots. A plane class
        // of its own carries an unaimed gun on both wing stations (x -2.6 and 2.6) whose rounds
        // live 0.05 s, so the one round in the air right after each shot shows where it left.
        [Fact]
        public void TwinGunsAlternateStations()
        {
            string mods = Host.NewMods("PellavioAircraft");
            string twin = Host.NewMod(mods, "PellavioTwin");
            File.WriteAllText(Path.Combine(twin, "PellavioVehicle.txt"), "seatnames.pellavioTwin = Pilot|Gunner\n"
                + "airweapon.43=name:Twin gun;item:mzAmmo20mm;gun:true;aim:false;tracer:true;groundOk:true;rpm:600;per:1;spread:0;range:300;launch:900;life:0.05\n");
            File.WriteAllText(Path.Combine(twin, "Config", "entityclasses.xml"), "<entity_classes><entity_class name=\"pellavioTwin\" extends=\"pellavioStriker\"/></entity_classes>");
            XElement v = XDocument.Load(Path.Combine(Host.Root, "stubs", "Mods", "PellavioAircraft", "Config", "vehicles.xml")).Root.Elements("vehicle").First(e => (string)e.Attribute("name") == "pellavioStriker");
            v.SetAttributeValue("name", "pellavioTwin");
            v.Elements("property").First(e => (string)e.Attribute("name") == "airWeapons").SetAttributeValue("value", "43");
            v.Elements("property").First(e => (string)e.Attribute("name") == "airStations").SetAttributeValue("value", "-2.6 1.1 0.2 : 43; 2.6 1.1 0.2 : 43");
            new XDocument(new XElement("vehicles", v)).Save(Path.Combine(twin, "Config", "vehicles.xml"));

            string shot = "press Space;pose PellavioAirWeapon;wait 0.2;";
            string log = Host.Run("spawn pellavioTwin 0 41 0;store 172 mzAmmo20mm 10;enter 172;wait 1;" + shot + shot + shot + shot, mods: mods);
            Assert.Contains("loaded Twin gun / Twin gun", log);
            string[] x = Regex.Matches(log, @"PellavioAirWeapon local pos \((-?\d)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "-2", "2", "-2", "2" }, x);
        }
    }
}

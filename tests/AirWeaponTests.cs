using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // The plane's weapons (J41), from the pilot's seat of the stand-in striker.
    public class AirWeaponTests
    {
        // J41: on a deck 300 m up, Space with nothing loaded gives the add-on's note; Left Alt
        // steps the pick; R loads the picked store on a free station (3 s each on the ground, the
        // next one by itself); Space on the ground is safe; the loads are saved in the save folder
        // and come back with the plane in the next start, where, with no deck under it, Space
        // opens the bay and the bomb leaves once the doors are open, falls and hits the ground;
        // the doors shut after it.
        [Fact]
        public void PilotLoadsSavesAndDropsABomb()
        {
            string data = Host.NewData();
            string log = Host.Run("collider Deck 0 0 299.5 0 20 1 30;spawn pellavioStriker 0 300 0;enter 172;step 70;press Space;press LeftAlt;press Space;"
                + "press LeftAlt;press LeftAlt;press LeftAlt;press LeftAlt;give mzF117GBU12 2;press R;wait 6.5;press Space", data: data);
            Assert.Contains("TOOLTIP pellavioStriker: no GBU-12 loaded. R loads it (3 s each on the ground, 8 s in flight); Left Alt picks the weapon", log);
            Assert.Contains("TOOLTIP pellavioStriker: no GBU-27 loaded. R loads it", log);
            Assert.Contains("plane 172: loaded a GBU-12 in 3 s, stations - / - / GBU-12 / 20 mm gun", log);
            Assert.Contains("plane 172: loaded a GBU-12 in 3 s, stations - / GBU-12 / GBU-12 / 20 mm gun", log);
            Assert.Contains("TOOLTIP pellavioStriker: weapons are safe on the ground", log);
            Assert.Contains("172=0,1012,1012,1041", File.ReadAllText(Path.Combine(data, "Saves", "World", "Game", "PellavioF117_bombs.txt")));

            log = Host.Run("enter 172;hold W;step 70;press Space;step 30;pose BayL_Hinge;show 172;wait 1;pose BayL_Hinge;wait 6;pose BayL_Hinge", data: data);
            Assert.Contains("attached to pellavioStriker 172: 4 stations, bay doors True, weapons 12,27,40,41,42, loaded - / GBU-12 / GBU-12 / 20 mm gun", log);
            int doorsOpening = log.IndexOf("EntityMzPlane 172 pos", StringComparison.Ordinal);
            int released = log.IndexOf("plane 172: GBU-12 released at (2.6, 2", StringComparison.Ordinal);
            Assert.True(doorsOpening > 0 && released > doorsOpening, log);
            // the left bay door swings to -90 degrees about x, eased, and shuts after the drop
            MatchCollection bay = Regex.Matches(log, @"BayL_Hinge local pos \(-0\.35, 0\.95, -0\.50\) rot \(([-\d.]+), ");
            Assert.Equal(3, bay.Count);
            Assert.InRange(float.Parse(bay[0].Groups[1].Value, CultureInfo.InvariantCulture), 300f, 320f);
            Assert.Equal("270.00", bay[1].Groups[1].Value);
            Assert.Equal(0f, float.Parse(bay[2].Groups[1].Value, CultureInfo.InvariantCulture), 1);
            Assert.Matches(@"GBU-12 hit at \(2\.6, 40\.0, \d+\.\d\) after \d\.\d s", log);
            Assert.Contains("172=0,0,1012,1041", File.ReadAllText(Path.Combine(data, "Saves", "World", "Game", "PellavioF117_bombs.txt")));
        }

        // The helicopter's rocket pod: one pod item loads seven rockets on a station; with no bay
        // each press of Space fires one at once, and its motor carries it far before it hits.
        [Fact]
        public void HelicopterRocketPodFiresOneRocketAPress()
        {
            string log = Host.Run("spawn pellavioHawk 0 40 0;enter 172;step 70;give mzRocket70 1;press R;wait 4;hold LeftShift;wait 3;release LeftShift;press Space;step 30;press Space;wait 7");
            Assert.Contains("plane 172: loaded a Rocket pod in 3 s, stations - / Rocket pod x7", log);
            Assert.Equal(2, Regex.Matches(log, @"plane 172: Rocket pod released at \(1\.6, ").Count);
            Assert.Matches(@"Rocket pod hit at \(1\.6, 40\.0, \d{3}\.\d\) after [\d.]+ s", log);
        }

        // A weapon property that does not parse (a station's z, a weapon id) is warned about;
        // the plane keeps its stations and the weapons it knows, and still takes off and climbs.
        [Fact]
        public void UnreadableWeaponPropertiesAreWarnedAboutAndThePlaneStillFlies()
        {
            string mods = Host.NewMods("PellavioCars");
            string air = Path.Combine(mods, "PellavioAircraft");
            foreach (string f in Directory.GetFiles(Path.Combine(Host.Root, "stubs", "Mods", "PellavioAircraft"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(air, Path.GetRelativePath(Path.Combine(Host.Root, "stubs", "Mods", "PellavioAircraft"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            string xml = Path.Combine(air, "Config", "vehicles.xml");
            string text = File.ReadAllText(xml);
            Assert.Contains("\"12,27,40,41,42\"", text);
            File.WriteAllText(xml, text.Replace("\"12,27,40,41,42\"", "\"12,27,40,41,42,99\"").Replace("\"-2.6 1.1 0.2 : 12,40,42;", "\"-2.6 1.1 wing : 12,40,42;"));
            string log = Host.Run("spawn pellavioStriker 0 40 0;enter 172;hold W;wait 7;hold DownArrow;wait 1.5;release DownArrow;wait 3;show 172", mods: mods);
            Assert.Contains("WRN [PellavioAir] airWeapons: unknown weapon '99'", log);
            Assert.Contains("WRN [PellavioAir] airStations: cannot read '-2.6 1.1 wing : 12,40,42'", log);
            Assert.Contains("attached to pellavioStriker 172: 4 stations, bay doors True, weapons 12,27,40,41,42, loaded - / - / - / 20 mm gun", log);
            Match m = Regex.Match(log, @"EntityMzPlane 172 pos \([-\d.]+, ([\d.]+), ");
            Assert.True(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) > 60f, log);
        }
    }
}

using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // Flying jobs (J32-J37), each run from the start on the stand-in aircraft.
    public class AirFlightTests
    {
        // The data strips a run drew, in order ("THR ..% RALT .. VS .. km/h GEAR ..").
        static string[] Strips(string log)
        {
            return log.Replace("\r", "").Split('\n').Where(l => l.StartsWith("| THR ")).ToArray();
        }

        static float Num(string strip, string pattern)
        {
            return float.Parse(Regex.Match(strip, pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // J32: the built-in bombs 12 and 27 plus the mod's airweapon.<id>= lines make the library.
        [Fact]
        public void WeaponLibraryHoldsTheBuiltInsAndTheModLines()
        {
            string log = Host.Run("");
            Assert.Contains("[PellavioAir] weapon library: 12 GBU-12, 27 GBU-27, 40 Rocket pod, 41 20 mm gun, 42 AGM, 214 25 mm cannon", log);
        }

        // J33: full throttle runs the plane down the ground below its stall speed; past it Pitch
        // up (DownArrow) brings the nose up, it lifts off, climbs and the gear comes up on its
        // own above 25 m; Pitch down (UpArrow) then lowers the nose.
        [Fact]
        public void PlaneRunsDownTheGroundLiftsOffAndClimbs()
        {
            string log = Host.Run("spawn pellavioStriker 0 41 0;enter 172;hold W;wait 2;screen;wait 6;screen;hold DownArrow;wait 1.5;release DownArrow;wait 6;screen;show 172;hold UpArrow;wait 1;show 172");
            Assert.Contains("[PellavioAir] flight model on 172: top 80 m/s, stall 26 m/s, thrust 9 m/s2", log);
            string[] s = Strips(log);
            Assert.Equal(3, s.Length);
            // on the ground, full throttle, below the stall speed (26 m/s = 94 km/h)
            Assert.StartsWith("| THR 100%   RALT 0 m", s[0]);
            Assert.EndsWith("GEAR DOWN", s[0]);
            Assert.InRange(Num(s[0], @"(\d+) km/h"), 20f, 93f);
            // still rolling, now past the stall speed
            Assert.StartsWith("| THR 100%   RALT 0 m", s[1]);
            Assert.True(Num(s[1], @"(\d+) km/h") > 94f, s[1]);
            // in the air, climbing, the gear up
            Assert.True(Num(s[2], @"RALT (\d+) m") > 25f, s[2]);
            Assert.True(Num(s[2], @"VS \+([\d.]+) m/s") > 0f, s[2]);
            Assert.Contains("GEAR UP", s[2]);
            float before = Host.Vec(log, ") rot ").X, after = Host.Vec(log, ") rot ", 1).X;
            Assert.True((after - before + 540f) % 360f - 180f > 10f, before + " -> " + after);
        }

        // J34: Comma swings the canopy (airDoors) by its -50 degrees, the prop spins (airSpin),
        // elevator, rudder and ailerons follow the stick and the yaw keys (airSurfaces), the gear
        // comes up by itself past 25 m and G lowers it again (airGear: GearL turns 85 degrees
        // about z); the glass HUD (airHud) is made in the first-person view and draws its lines
        // on the glass in flight too (the seated camera follows the seat), and the engine
        // sound's loops follow the throttle; a helicopter's doors slide (airSlide).
        [Fact]
        public void GearMovingPartsGlassHudAndEngineSound()
        {
            string log = Host.Run("spawn pellavioStriker 0 41 0;enter 172;press L;press Comma;wait 2.5;pose CanopyHinge;object PellavioF117Hud;sounds 172;pose Prop;hold W;hold DownArrow;hold D;hold RightArrow;wait 1;pose Prop;pose Elevator;pose Rudder;pose AileronL;pose AileronR;release DownArrow;release D;release RightArrow;wait 7;sounds 172;lines PellavioF117Hud;camera;hold DownArrow;wait 1.5;release DownArrow;wait 6;screen;lines PellavioF117Hud;camera;pose GearL;press G;wait 4.5;screen;pose GearL;object mzAirSound");
            Assert.Contains("[PellavioAir] landing gear on 172: 4 moving parts", log);
            Assert.Contains("[PellavioAir] moving parts on 172: 1 spinning, 1 doors, 4 control surfaces, 0 not found", log);
            Assert.Contains("CanopyHinge local pos (0.00, 2.25, 2.90) rot (310.00, 0.00, 0.00)", log);
            string[] prop = Regex.Matches(log, @"Prop local pos \S+ \S+ \S+ rot (.*)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, prop.Length);
            Assert.NotEqual(prop[0], prop[1]);
            Assert.Contains("Elevator local pos (0.00, 1.80, -5.30) rot (20.00, 0.00, 0.00)", log);
            Assert.Contains("Rudder local pos (0.00, 2.70, -5.30) rot (0.00, 20.00, 0.00)", log.Replace("-0.00", "0.00"));
            Assert.Contains("AileronL local pos (-4.50, 1.50, -1.40) rot (20.00, 0.00, 0.00)", log);
            Assert.Contains("AileronR local pos (4.50, 1.50, -1.40) rot (340.00, 0.00, 0.00)", log);
            string[] s = Strips(log);
            Assert.Contains("GEAR UP", s[0]);
            Assert.Contains("GearL local pos (-1.30, 1.00, -0.40) rot (0.00, 0.00, 85.00)", log.Replace("-0.00", "0.00"));
            Assert.Contains("GEAR DOWN", s[1]);
            Assert.Contains("GearL local pos (-1.30, 1.00, -0.40) rot (0.00, 0.00, 0.00)", log.Replace("-0.00", "0.00"));
            Assert.Contains("[PellavioAir] HUD shader: Hidden/Internal-Colored", log);
            Assert.Contains("PellavioF117Hud: Transform MeshFilter MeshRenderer", log);
            // the HUD's lines stay on the glass at speed: down the ground past the stall speed
            // and climbing with the gear up, drawn on the plate just ahead of the eye
            MatchCollection hud = Regex.Matches(log, @"PellavioF117Hud/PellavioF117Hud: mesh of (\d+) quads, centre (\(.*?\))\s+camera (\(.*?\))");
            Assert.Equal(2, hud.Count);
            foreach (Match h in hud)
            {
                Assert.True(int.Parse(h.Groups[1].Value) > 0, h.Value);
                Assert.InRange(System.Numerics.Vector3.Distance(Host.Vec(h.Groups[2].Value, ""), Host.Vec(h.Groups[3].Value, "")), 0.5f, 1.6f);
            }
            Assert.True(Num(s[0], @"(\d+) km/h") > 94f, s[0]);
            Assert.Contains("mzAirSound: Transform AudioSource", log);
            // idle: the idle loop carries the sound; full throttle: the idle loop drops to 45 %
            // at 1.25 pitch and the power loop plays full at 1.2
            Assert.Matches(@"sound mzAirSound jet_idle playing volume 0\.9\d pitch 1\.0\d\s+sound mzAirSound jet_power playing volume 0\.\d\d pitch 0\.8\d", log);
            Assert.Contains("sound mzAirSound jet_idle playing volume 0.45 pitch 1.25", log);
            Assert.Contains("sound mzAirSound jet_power playing volume 1.00 pitch 1.20", log);

            // the helicopter's doors slide (airSlide: Comma moves both 1.2 m back in 1.5 s)
            log = Host.Run("spawn pellavioHawk 0 40.05 0;enter 172;wait 1;pose DoorL;press Comma;wait 2;pose DoorL;pose DoorR");
            Assert.Contains("[PellavioAir] moving parts on 172: 2 spinning, 2 doors, 0 control surfaces, 0 not found", log);
            Assert.Contains("DoorL local pos (-1.02, 1.90, 1.00)", log);
            Assert.Contains("DoorL local pos (-1.02, 1.90, -0.20)", log);
            Assert.Contains("DoorR local pos (1.02, 1.90, -0.20)", log);
            Assert.DoesNotContain("jet sound off", log);
        }

        // J35: a kart left in the tilt-rotor's shut cabin is tied down once it holds still there,
        // rides with the hull (at rest, kept at its spot in the cabin as the aircraft climbs),
        // and is let go when the ramp (airDoors Period) opens after landing.
        [Fact]
        public void CargoIsTiedDownInTheCabinAndLetGoWhenTheRampOpens()
        {
            string log = Host.Run("spawn pellavioTilt 0 40.05 0;enter 172;wait 2;spawn pellavioKart 0 41.2 0;wait 4;hold LeftShift;wait 3;release LeftShift;show 172;show 173;hold LeftControl;wait 10;release LeftControl;press Period;wait 2;show 173");
            Match tied = Regex.Match(log, @"\[PellavioAir\] cargo: pellavioKart 173 tied down in 172 at \(0\.00, ([\d.]+), (-?[\d.]+)\) \(5 of its colliders against 10\)");
            Assert.True(tied.Success, log);
            System.Numerics.Vector3 hull = Host.Vec(log, "EntityMzTilt 172 pos ");
            System.Numerics.Vector3 kart = Host.Vec(log, "EntityVJeep 173 pos ");
            Assert.True(hull.Y > 50f, log);
            Assert.Contains(" at rest", Regex.Match(log, "EntityVJeep 173 pos .*").Value);
            // in the climbing hull, at its tied spot (the hull is level, so model and world offsets agree)
            Assert.InRange(kart.Y - hull.Y - Num(tied.Value, @"at \(0\.00, ([\d.]+)"), -0.05f, 0.05f);
            Assert.InRange(kart.Z - hull.Z - Num(tied.Value, @"at \(0\.00, [\d.]+, (-?[\d.]+)"), -0.1f, 0.1f);
            Assert.Contains("[PellavioAir] cargo: pellavioKart 173 let go in 172 (door opened)", log);
            Assert.DoesNotContain(" at rest", Regex.Matches(log, "EntityVJeep 173 pos .*")[1].Value);
        }

        // J35: an aircraft with no pilot, calm on its wheels for three seconds, is parked (its
        // physics off); its pilot wakes it, it parks again once left, and when what it stands on
        // (a deck) is gone it is let go and falls.
        [Fact]
        public void UnattendedAircraftParksWakesForItsPilotAndIsLetGoWithNothingUnder()
        {
            string log = Host.Run("collider Deck 0 0 44 0 20 1 30;spawn pellavioStriker 0 44.55 0;wait 2;show 172;wait 3;show 172;enter 172;show 172;exit;wait 5;show 172;destroy Deck;wait 2.5;show 172");
            string[] s = Regex.Matches(log, "EntityMzPlane 172 .*").Select(m => m.Value.TrimEnd('\r')).ToArray();
            Assert.DoesNotContain(" at rest", s[0]);
            Assert.EndsWith(" at rest", s[1]);
            Assert.DoesNotContain(" at rest", s[2]);
            Assert.EndsWith(" at rest", s[3]);
            Assert.All(s.Take(4), l => Assert.Contains(" speed 0.0 ", l));
            Assert.Contains("destroyed Deck", log);
            Assert.Contains("[PellavioAir] parked 172: nothing under it any more, it is let go", log);
            Assert.DoesNotContain(" at rest", s[4]);
            Assert.True(Host.Vec(log.Substring(log.LastIndexOf("EntityMzPlane 172 ")), "EntityMzPlane 172 pos ").Y < 44f, s[4]);
        }

        // J36: an enemy that has the pilot as its target follows the plane down the runway; once
        // the plane (airStealth) climbs past 50 m above the ground it ignores the pilot, drops
        // the target and stands.
        [Fact]
        public void StealthyPlaneIsIgnoredByEnemiesAbove50m()
        {
            string log = Host.Run("spawn pellavioStriker 0 41 0;spawn pellavioZombie 12 40 -20;enter 172;hold W;wait 8;show 173;hold DownArrow;wait 1.5;release DownArrow;wait 2;screen;show 173;wait 1;show 173", debug: true);
            string[] z = Regex.Matches(log, "EntityZombie 173 .*").Select(m => m.Value.TrimEnd('\r')).ToArray();
            Assert.Contains(" target 171 health ", z[0]);
            Match on = Regex.Match(log, @"\[PellavioAir\] 172 stealth on at (\d+) m");
            Assert.True(on.Success, log);
            Assert.InRange(int.Parse(on.Groups[1].Value), 50, 60);
            Assert.EndsWith("   STEALTH", Strips(log)[0].TrimEnd('\r'));
            Assert.DoesNotContain(" target ", z[1]);
            Assert.Equal(z[1], z[2]);
        }

        // J37: in the jet the biome hazard timers are held over their maximum and a hit on the
        // pilot is logged; Z held for a second throws the pilot out, the chute holds the sink to
        // 5 m/s (20 m/s with Shift) and after landing the timers are given back.
        [Fact]
        public void EjectParachutePilotHitAndHazardHold()
        {
            string log = Host.Run("cvar $DesertHazardTimerMax 100;cvar $DesertHazardTimer 40;spawn pellavioStriker 0 41 0;enter 172;wait 1;explode 1 42 2 mzAmmo25mmHEI;cvar $DesertHazardTimer;"
                + "hold W;wait 8;hold DownArrow;wait 1.5;release DownArrow;wait 2;hold Z;wait 1.2;release Z;wait 3;show;wait 1;show;hold LeftShift;wait 1;show;wait 1;show;wait 10;show;cvar $DesertHazardTimer");
            Assert.Contains("[PellavioAir] biome hazards held off the pilot (timers 0 / 40 / 0 / 0)", log);
            Assert.Matches(@"\[PellavioAir\] pilot hit: \d+ Heat / External, from entity 171, in the jet", log);
            Assert.Contains("cvar $DesertHazardTimer = 105", log);
            Assert.Contains("TOOLTIP EJECT! Parachute opens at the top (hold Shift to drop faster)", log);
            Assert.Matches(@"\[PellavioAir\] pilot ejected from 172 at \d+ m, \d+ m/s", log);
            float[] y = Regex.Matches(log, @"EntityPlayerLocal 171 pos \(\S+ (\S+), ").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(5, y.Length);
            Assert.InRange(y[0] - y[1], 4.5f, 5.5f);
            Assert.InRange(y[2] - y[3], 18f, 20.5f);
            Assert.Equal(40f, y[4]);
            Assert.Contains("[PellavioAir] biome hazard timers given back to the pilot", log);
            Assert.EndsWith("cvar $DesertHazardTimer = 40", log.Replace("\r", "").Split('\n').Last(l => l.StartsWith("cvar ")));
        }

        // J34, retracting gear (airRetractGear with an animator on M/Gear, the tilt-rotor): G
        // keeps it down on the ground, raises it in the air, and sinking through 20 m (airGearDown)
        // lowers it again.
        [Fact]
        public void RetractingGearRunsItsAnimator()
        {
            string log = Host.Run("spawn pellavioTilt 0 40.05 0;enter 172;wait 1;press G;wait 0.5;screen;hold LeftShift;wait 5;release LeftShift;press G;wait 6;screen;hold LeftControl;wait 10.5;screen");
            Assert.DoesNotContain("gear animator M/Gear not found", log);
            string[] s = Strips(log);
            Assert.EndsWith("GEAR DOWN", s[0].TrimEnd());
            Assert.EndsWith("GEAR UP", s[1].TrimEnd());
            Assert.True(Num(s[1], @"RALT (\d+) m") > 30f, s[1]);
            Assert.True(Num(s[2], @"RALT (\d+) m") < 20f, s[2]);
            Assert.Matches("GEAR (MOVING|DOWN)$", s[2].TrimEnd());
        }

        // J34's error path: a plane class whose airHud gives two corners, not four, is warned
        // about (no glass HUD) and still takes off.
        [Fact]
        public void HudWithTwoCornersIsWarnedAndThePlaneStillFlies()
        {
            string mods = Host.NewMods("PellavioAircraft");
            string worn = Host.NewMod(mods, "PellavioWorn");
            File.WriteAllText(Path.Combine(worn, "PellavioVehicle.txt"), "seatnames.pellavioWorn = Pilot|Gunner\n");
            File.WriteAllText(Path.Combine(worn, "Config", "entityclasses.xml"), "<entity_classes><entity_class name=\"pellavioWorn\" extends=\"pellavioStriker\"/></entity_classes>");
            XElement v = XDocument.Load(Path.Combine(Host.Root, "stubs", "Mods", "PellavioAircraft", "Config", "vehicles.xml")).Root.Elements("vehicle").First(e => (string)e.Attribute("name") == "pellavioStriker");
            v.SetAttributeValue("name", "pellavioWorn");
            v.Elements("property").First(e => (string)e.Attribute("name") == "airHud").SetAttributeValue("value", "-0.25 0.8 2.6, 0.25 0.8 2.6");
            new XDocument(new XElement("vehicles", v)).Save(Path.Combine(worn, "Config", "vehicles.xml"));

            string log = Host.Run("spawn pellavioWorn 0 41 0;enter 172;press L;hold W;wait 8;hold DownArrow;wait 1.5;release DownArrow;wait 6;screen", mods: mods);
            Assert.Contains("WRN [PellavioAir] airHud needs four points on pellavioWorn", log);
            Assert.DoesNotContain("HUD shader", log);
            Assert.Contains("[PellavioAir] flight model on 172: top 80 m/s, stall 26 m/s", log);
            string strip = Strips(log).Last();
            Assert.True(Num(strip, @"RALT (\d+) m") > 25f, strip);
            Assert.Contains("GEAR UP", strip);
        }
    }
}

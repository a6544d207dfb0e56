using System;
using System.IO;
using System.Text;
using Xunit;

namespace BriteNor.Tests
{
    // Riding a car, the rider's body and the car's cabin (J11-J20): each runs from the start on
    // the stand-in car mod (pellavioCar 172, then pellavioKart / pellavioApc as spawned).
    public class CabinTests
    {
        // J11: the driver's hands go to the griphome clocks of the fitted rim and follow the
        // wheel as it turns, clear of the cabin once a worker thread has sampled it (a heavy job
        // that may still be running); a car without a steering-wheel mesh keeps the game's hand
        // pose.
        [Fact]
        public void DriverGripsTheWheelAndFollowsItsTurn()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;spawn pellavioKart 10 40.5 10;enter 172 0;step 10;sleep 0.5;step 230;hold A;step 120;release A;enter 173 0;step 40");
            Assert.Contains("[PellavioGrip:Core] pellavioCar: wheel round, column axis from the steering joint (0 deg from the mesh's own), spokes 0, hands 215 / -35 deg", log);
            Assert.Contains("[PellavioGrip:Core] pellavioCar: wheel SteeringWheel rim r 19.0 cm, tube 1.8 cm, finger chains 5/5, rest pose read", log);
            // The left hand holds near its home (215 = -145 deg; a few degrees lower while the
            // seat fit, worked out on a worker thread, has not yet set the hips) and goes round
            // with the wheel.
            Assert.Matches(@"pellavioCar: wheel turned 0 deg, interior field [^|]*\| L wrapped at -1(4[5-9]|5\d|60) deg \(roll 15, diagonal 0\)", log);
            Assert.Matches(@"pellavioCar: wheel turned 90 deg, interior field (132 triangles|not ready) \| L wrapped low at -11\d deg", log);
            Assert.Contains("[PellavioGrip:Core] pellavioKart: no readable steering-wheel mesh, the game's hand pose is kept", log);
        }

        // J11 on a shaped wheel (an oval rim, 19 by 12 cm) in a low-grip class family: the hands
        // go to the grips that the oval offers nearest the low homes, not to the round-wheel low
        // clocks.
        [Fact]
        public void ShapedWheelInALowGripFamilyTakesItsOwnGrips()
        {
            string mods = Host.NewMods("PellavioCars");
            string sport = Host.NewMod(mods, "Sport");
            string res = Path.Combine(sport, "Resources", "sport");
            Directory.CreateDirectory(res);
            string cars = Path.Combine(Host.Root, "stubs", "Mods", "PellavioCars", "Resources", "pellaviocars");
            foreach (string f in Directory.GetFiles(cars, "*.obj"))
                File.Copy(f, Path.Combine(res, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(res, "mzPorscheOval.model"), File.ReadAllText(Path.Combine(cars, "pellavioCar.model")).Replace("steer.obj", "oval.obj"));
            StringBuilder obj = new StringBuilder();
            for (int k = 0; k < 48; k++)
                for (int j = 0; j < 4; j++)
                {
                    double a = k * Math.PI / 24, t = j * Math.PI / 2;
                    obj.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "v {0:F4} {1:F4} {2:F4}\n", (0.19 + 0.018 * Math.Cos(t)) * Math.Cos(a), (0.12 + 0.018 * Math.Cos(t)) * Math.Sin(a), 0.018 * Math.Sin(t));
                }
            for (int k = 0; k < 48; k++)
                for (int j = 0; j < 4; j++)
                    obj.AppendFormat("f {0} {1} {2} {3}\n", k * 4 + j + 1, (k + 1) % 48 * 4 + j + 1, (k + 1) % 48 * 4 + (j + 1) % 4 + 1, k * 4 + (j + 1) % 4 + 1);
            File.WriteAllText(Path.Combine(res, "oval.obj"), obj.ToString());
            File.WriteAllText(Path.Combine(sport, "Config", "entityclasses.xml"), "<entity_classes><entity_class name=\"mzPorscheOval\" extends=\"pellavioCar\"><property name=\"Mesh\" value=\"#@modfolder:Resources/sport.unity3d?mzPorscheOval\"/></entity_class></entity_classes>");
            File.WriteAllText(Path.Combine(sport, "Config", "vehicles.xml"), "<vehicles><vehicle name=\"mzPorscheOval\"/></vehicles>");
            File.WriteAllText(Path.Combine(sport, "PellavioVehicle.txt"), "seatnames.mzPorscheOval = Driver\n");

            string log = Host.Run("spawn mzPorscheOval 0 40.5 10;enter 172 0;step 10;sleep 0.5;step 30", mods: mods);
            Assert.Contains("[PellavioGrip:Core] mzPorscheOval: wheel shaped (side grips), column axis from the mesh, spokes 0, hands 214 / -34 deg", log);
        }

        // J12: a passenger's hands rest on the thighs, whose radius is read from the body's bind
        // pose; a seat that brings its own hand points (the APC gunner's grips) is left alone.
        [Fact]
        public void PassengerHandsRestOnTheThighs()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;spawn pellavioApc 10 40.5 10;enter 172 1;step 60;enter 173 1;step 60");
            Assert.Contains("[PellavioRest:Core] pellavioCar seat 2 passenger hands on the thighs (thigh 8.0 / 8.0 cm) | L elbow flex ", log);
            Assert.Matches(@"pellavioCar seat 2 passenger .*\| R elbow flex \d+, forearm twist -?\d+, arm short 0\.0 cm", log);
            Assert.Contains("[PellavioRest:Core] pellavioApc seat 2: the seat has its own hand points, the rest pose is not used", log);
        }


        // J13: seatfit.pellavioCar puts each rider's hips on the cushion found under them and the
        // feet on the floor, per seat.
        [Fact]
        public void SeatFitPutsTheHipsOnTheCushion()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;enter 172 0;step 10;sleep 0.5;wait 3;enter 172 2;step 10;sleep 0.5;wait 3");
            Assert.Contains("[PellavioSeatFit] seat fit for 1 vehicle classes", log);
            Assert.Contains("[PellavioSeatFit] pellavioCar seat 1: hips up 4 cm, forward 0 cm (cushion 0.69 m, seat bottom 0.65 m, backrest -0.28 m, back -0.18 m); feet at (-0.47, 0.64, 0.70) / (-0.27, 0.64, 0.70) (L floor 0.55", log);
            Assert.Contains("[PellavioSeatFit] pellavioCar seat 3: hips up 4 cm, forward 0 cm (cushion 0.69 m, seat bottom 0.65 m, backrest -1.23 m, back -1.13 m); feet at (-0.47, 0.64, -0.25)", log);
        }


        // J14: hidecrew.pellavioApc = 1 3 hides the rider in seats 1 and 3 (driver and
        // commander), not the gunner; leaving the seat shows the body again.
        [Fact]
        public void HiddenCrewSeatsHideTheRider()
        {
            string log = Host.Run("spawn pellavioApc 10 40.5 10;enter 172 0;step 10;show;enter 172 1;step 10;show;enter 172 2;step 10;show;exit;show");
            Assert.Contains("[PellavioHideCrew] crew hidden in 1 vehicle classes", log);
            Assert.Matches(@"health 100 body hidden in 172\r?\n(.*\r?\n)*.*health 100 body shown in 172\r?\n(.*\r?\n)*.*health 100 body hidden in 172\r?\n(.*\r?\n)*.*health 100 body shown\r?\n", log);
        }


        // J15: prone.pellavioKart lays the driver's body onto its five targets; the APC's
        // incomplete prone line keeps the seat pose, with the add-on's note.
        [Fact]
        public void ProneLineLaysTheDriverDown()
        {
            string log = Host.Run("spawn pellavioKart 10 40.5 10;spawn pellavioApc 20 40.5 10;enter 172 0;step 60;enter 173 0;step 10");
            Assert.Contains("[PellavioProne] prone driving pose for pellavioKart, pellavioApc", log);
            Assert.Contains("[PellavioProne] pellavioKart prone: neck (0.00, 0.46, 0.30) (target (0.00, 0.47, 0.38)), head (0.00, 0.48, 0.40), feet (-0.16, 0.36, -0.95) (0.16, 0.36, -0.95)", log);
            Assert.Contains("[PellavioProne] pellavioApc: prone line not read or body bones not found, the seat pose is kept", log);
        }


        // J16: the car's too-bright head and tail lamp materials are toned down, its white lamp
        // covers made clear, and its flare quads show only to an eye in front of the lamps.
        [Fact]
        public void LampsAreTonedAndFlaresFaceTheBeam()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;tp 0 40 20;step 130;materials 172;tp 0 40 0;step 30;materials 172");
            Assert.Contains("[PellavioCore] lamp glow toned down for daylight (head 0.15, tail 0.6): 2 materials on pellavioCar", log);
            Assert.Contains("[PellavioCore] lamp covers made clear: 1 materials (first on pellavioCar)", log);
            Assert.Contains("CoverL: lampCover #0F0F0F", log);
            Assert.Matches(@"MzFlareL: carFlare #FFFFFF\r?\n(.*\r?\n)*MzFlareL \(off\): carFlare", log);
        }


        // J17: the car's low body box (hitbox.pellavioCar = on) is cut to the axles and gets raised
        // front and rear boxes; the kart's box is already high enough and is left as it is.
        [Fact]
        public void HitboxRaisesTheLowBodyBox()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;spawn pellavioKart 10 40.5 10;step 70;object MzHitFront;object MzHitRear");
            Assert.Contains("[PellavioCore] hitbox pellavioCar: body box underside 0.28 m over 4.2 m: between the axles now 0.28 m, overhangs (0.7 m front, 0.7 m rear) 0.33 m", log);
            Assert.Contains("[PellavioCore] hitbox pellavioKart: left as it is (lowest box already 0.22 m up)", log);
            Assert.Contains("MzHitFront: Transform BoxCollider", log);
            Assert.Contains("MzHitRear: Transform BoxCollider", log);
        }


        // J18: a drive of the car is summed up when the driver gets out; a drive under 5 s is
        // not logged. The car, parked at the quit, is back in its place at the next start, and a
        // drive still going at the quit is summed up before the game stops.
        [Fact]
        public void DriveSummaryIsLoggedWhenTheDriverGetsOut()
        {
            string data = Host.NewData();
            string log = Host.Run("spawn pellavioCar 0 40.5 10;enter 172 0;hold W;wait 4;hold D;wait 2;release D;release W;wait 1;exit;step 10;enter 172 0;wait 2;exit;wait 3;show 172", data: data);
            Assert.Matches(@"\[PellavioDrive\] pellavioCar: 7 s, \d{3} m, top \d+ km/h, hardest corner \d+\.\d\d g, corners over 0\.5 g \d+, sliding \d+\.\d s \(worst \d+ deg\), max roll \d+ deg, wheel off the ground \d+\.\d s", log);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, @"\[PellavioDrive\]"));
            string next = Host.Run("show 172;enter 172 0;hold W;wait 6", data: data);
            string shown = log.Substring(log.IndexOf("EntityVJeep 172 pos ")), again = next.Substring(next.IndexOf("EntityVJeep 172 pos "));
            Assert.True(System.Numerics.Vector3.Distance(Host.Vec(shown, "pos "), Host.Vec(again, "pos ")) < 0.05f, shown + again);
            Assert.True(System.Numerics.Vector3.Distance(Host.Vec(shown, " rot "), Host.Vec(again, " rot ")) < 0.1f, shown + again);
            int drive = next.IndexOf("[PellavioDrive] pellavioCar: 6 s, ");
            Assert.True(drive >= 0 && drive < next.LastIndexOf("bye"), next);
        }


        // J19: with PELLAVIO_DEBUG=1, 3 s in the driver's seat writes the sit-pose probe files and
        // the drive writes its trace rows, under the user data folder.
        [Fact]
        public void DebugWritesTheSitPoseProbeAndTheDriveTrace()
        {
            string data = Host.NewData();
            string log = Host.Run("spawn pellavioCar 0 40.5 10;enter 172 0;wait 3.5;sleep 1;hold W;wait 1;release W;exit;step 10", data: data, debug: true);
            Assert.Contains("[PellavioProbe:Core] pellavioCar_seat0: hands and 10 vehicle meshes near them written", log);
            string poses = System.IO.Path.Combine(data, "PellavioPoses", "pellavioCar_seat0");
            Assert.StartsWith("pellavioCar_seat0 time ", System.IO.File.ReadAllText(poses + ".txt"));
            Assert.Contains("\n  bone Hips -0.37000 0.", System.IO.File.ReadAllText(poses + ".txt"));
            Assert.Contains("o veh_SteeringWheel\n", System.IO.File.ReadAllText(poses + ".obj"));
            Assert.Contains("o player_Body\n", System.IO.File.ReadAllText(poses + "_body.obj"));
            string[] rows = System.IO.File.ReadAllLines(System.IO.Path.Combine(data, "logs", "Pellavio_Drive.csv"));
            Assert.EndsWith("time,class,seat,speed,fwd,wheelDir,steerMax,frontWheelAngle,roll,pitch,yawRate,throttle,brake,grounded,hipsX,hipsY,hipsZ,headX,headY,headZ", rows[0]);
            Assert.True(rows.Length > 15, rows.Length + " rows");
            Assert.Matches(@"^\d+\.\d\d,pellavioCar,0,\d+\.\d\d,", rows[15]);
        }


        // J20: the kart's exit beside its body (0.95 m out) is clear for the game but too close
        // for the rider's capsule with the add-on's margin, so it is pushed out; the car's exit
        // 2 m out is left as it is.
        [Fact]
        public void ExitPointIsPushedOutOfTheBody()
        {
            string log = Host.Run("spawn pellavioKart 10 40.5 10;spawn pellavioCar 0 40.5 10;step 30;enter 172 0;step 5;exit;enter 173 0;step 5;exit").Replace("\r", "");
            Assert.Contains("[PellavioExit] pellavioKart: exit point moved 0.05 m out of the body (player radius 0.30 m)\nout at (11.00, ", log);
            Assert.Contains("seated in 173 seat 0\nout at (-2.00, ", log);
            Assert.DoesNotContain("[PellavioExit] pellavioCar", log);

            // a fence just past the kart's exit point: the point is left where the game chose it
            log = Host.Run("spawn pellavioKart 10.73 40.5 10;step 30;block 12 40 10 pellavioFence;block 12 41 10 pellavioFence;enter 172 0;step 5;exit").Replace("\r", "");
            Assert.Contains("[PellavioExit] pellavioKart: exit point inside the body but a wall ", log);
            Assert.Contains(" m out; left as the game chose\nout at (11.68, ", log);
        }
    }
}

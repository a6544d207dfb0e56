using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BriteNor.Tests
{
    // The shared services and the first riding jobs: registry (J03), keys (J04), UI
    // style (J05), camera views (J07), markers (J08), lean-out (J09), seat HUD and swap (J10).
    public class CoreRideTests
    {
        static int Classes(string mod)
        {
            string xml = File.ReadAllText(Path.Combine(Host.Root, "stubs", "Mods", mod, "Config", "entityclasses.xml"));
            return System.Text.RegularExpressions.Regex.Matches(xml, "<entity_class\\s+name=\"").Count;
        }

        // J03: each vehicle mod's PellavioVehicle.txt and entityclasses.xml fill the registry (the
        // seat names and the controls line reach the HUD; hud = false keeps a mod's classes out of
        // it); a mod still carrying its own PellavioCam_*.dll is left to it.
        [Fact]
        public void RegistryReadsVehicleModsAndLeavesOlderCameraModsAlone()
        {
            string mods = Host.NewMods("PellavioAircraft", "PellavioCars");
            string old = Host.NewMod(mods, "OldCars");
            File.WriteAllText(Path.Combine(old, "PellavioVehicle.txt"), "seatnames.oldCar = Pilot\n");
            File.WriteAllText(Path.Combine(old, "Config", "entityclasses.xml"), "<entity_classes><entity_class name=\"oldCar\"><property name=\"Class\" value=\"EntityVJeep\"/></entity_class></entity_classes>");
            string own = Host.NewMod(mods, "OwnHud");
            File.WriteAllText(Path.Combine(own, "PellavioVehicle.txt"), "hud = false\n");
            File.WriteAllText(Path.Combine(own, "Config", "entityclasses.xml"), "<entity_classes><entity_class name=\"ownHudCar\"><property name=\"Class\" value=\"EntityVJeep\"/></entity_class></entity_classes>");
            // Any loadable assembly stands for the older release's own camera DLL.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "xunit.abstractions.dll"), Path.Combine(old, "PellavioCam_Old.dll"));
            string log = Host.Run("spawn pellavioCar 5 40 5;enter 172 0;step 5;screen", mods: mods).Replace("\r", "").Replace("| [texture]\n", "");
            // Every entity_class the mod's xml names counts.
            int cars = Classes("PellavioCars"), air = Classes("PellavioAircraft");
            Assert.Contains("[PellavioCore] PellavioCars: " + cars + " vehicle classes", log);
            Assert.Contains("[PellavioCore] PellavioAircraft: " + air + " vehicle classes", log);
            Assert.Contains("[PellavioCore] OldCars has its own camera DLL (older release): left to it", log);
            Assert.Contains("[PellavioCore] OwnHud: 1 vehicle classes (camera and lean-out only, the mod has its own seat HUD)", log);
            Assert.Contains("[PellavioCore] " + (cars + air + 1) + " vehicle classes from 3 vehicle mods", log);
            // The driver's seat name and the mod's controls line (its horn marked as opening gates).
            Assert.Contains("| Driver  <color=", log);
            Assert.Contains("| X\n| horn (gates)\n| Seat and view\n| L\n| camera\n| R\n| swap seat (hold: pick)\n| E\n| get out\n", log);
        }

        // J04: the two key sets fill the "Pellavio vehicles" tab of Options > Controls; a saved
        // change goes to keys.txt and is loaded at the next start, an unsaved one is dropped on close.
        [Fact]
        public void KeysShowInTheControlsTabAndSavedKeysLoadAtTheNextStart()
        {
            string data = Host.NewData();
            string log = Host.Run("options open;options bind mzView K;options save;options bind mzLean Z;options close;options open", data: data);
            Assert.Contains("[PellavioKeys] 8 vehicle and 19 aircraft keys, changeable in Options > Controls (tab Pellavio vehicles); saved in ", log);
            Assert.Contains("tab Pellavio vehicles: Camera view = L; Swap seat (hold: seat picker) = R; Lean out of the window = V;", log);
            Assert.Contains("[PellavioKeys] keys saved", log);
            Assert.Contains("tab Pellavio vehicles: Camera view = K; Swap seat (hold: seat picker) = R; Lean out of the window = V;", log);
            Assert.Contains("mzView=K;mzSeat=R;mzLean=V;", File.ReadAllText(Path.Combine(data, "BriteNor", "keys.txt")));

            log = Host.Run("spawn pellavioCar 5 40 5;enter 172 0;step 5;press L;step 2;show;press K;step 2", data: data);
            Assert.Contains("[PellavioKeys] your keys loaded", log);
            Assert.True(log.IndexOf("[PellavioCam:Core] view First person") > log.IndexOf("EntityPlayerLocal 171"), log);
        }

        // J05: the UI style comes from the global XUi style entries: the add-on's own
        // Config/XUi/styles.xml, here with a later mod's mzAccent over it, which the seat HUD shows.
        [Fact]
        public void UiStyleComesFromTheGlobalStyleEntries()
        {
            string mods = Host.NewMods("PellavioCars");
            string skin = Host.NewMod(mods, "SkinBlue");
            Directory.CreateDirectory(Path.Combine(skin, "Config", "XUi"));
            File.WriteAllText(Path.Combine(skin, "Config", "XUi", "styles.xml"), "<styles><global><style_entry name=\"mzAccent\" value=\"0,128,255\"/></global></styles>");
            string log = Host.Run("spawn pellavioCar 5 40 5;enter 172 0;step 5;screen", mods: mods);
            Assert.Contains("[PellavioHud:Core] Pellavio UI style: plate 13,15,18,184, text 235,237,242, accent 0,128,255, font game default, scale 1.00", log);
            Assert.Contains("| Driver  <color=#0080FF>", log);
        }

        // The first "(x, y, z)" after the n-th occurrence of a prefix in the log.
        // J07: L cycles the four views and MzCam moves the camera to each: the hood point the
        // mod's hood.pellavioCar line sets, bird's eye 1.3 * 4 + 7 m back from 0.6 m above M.
        [Fact]
        public void CameraViewsCycleWithLAndPlaceTheCamera()
        {
            string log = Host.Run("spawn pellavioCar 5 40 5;enter 172 0;step 60;show 172;press L;step 2;screen;press L;step 2;camera;screen;press L;step 2;camera;press L;step 2");
            Assert.Contains("[PellavioCam:Core] view First person", log);
            Assert.Contains("| Camera: First person   (L)", log);
            Assert.Contains("[PellavioCam:Core] hood view at (0.00, 1.32, 1.25) (set by the vehicle mod)", log);
            Assert.Contains("| Camera: Hood   (L)", log);
            Assert.Contains("[PellavioCam:Core] view Bird's eye", log);
            Assert.Contains("[PellavioCam:Core] view Third person", log);
            System.Numerics.Vector3 car = Host.Vec(log, "EntityVJeep 172 pos ");
            System.Numerics.Vector3 hood = Host.Vec(log, "\ncamera (") - car;
            Assert.True(System.Numerics.Vector3.Distance(hood, new System.Numerics.Vector3(0f, 1.32f, 1.25f)) < 0.02f, "hood camera at " + hood);
            float bird = System.Numerics.Vector3.Distance(Host.Vec(log, "\ncamera (", 1), car + new System.Numerics.Vector3(0f, 0.6f, 0f));
            Assert.InRange(bird, 12.15f, 12.25f);
        }

        // J08: a marker is placed again from the camera where MzCam left it, so on the frame the
        // view jumps it already stands where the next frame puts it; bird's eye hides it.
        [Fact]
        public void MarkersArePlacedFromTheFinalCamera()
        {
            string log = Host.Run("marker home 5 41 40;spawn pellavioCar 5 40 5;enter 172 0;step 60;sleep 0.5;step 30;markers;hold L;step 1;markers;release L;step 1;markers;press L;press L;step 2;markers");
            Assert.Contains("[PellavioCam:Core] on-screen markers placed from the final camera (1 markers, pellavioCar)", log);
            string[] at = System.Text.RegularExpressions.Regex.Matches(log, "marker home shown at \\(.*\\)").Select(m => m.Value).ToArray();
            Assert.Equal(3, at.Length);
            Assert.NotEqual(at[0], at[1]);
            Assert.Equal(at[1], at[2]);
            Assert.Contains("marker home hidden", log);
        }

        // J10: the seat HUD shows the seat's name and its panels (the APC driver's panels. line;
        // the car's are made from its controls line); R tapped moves to the next free seat, R held
        // opens the picker; with every other seat taken R gives the HUD's note.
        [Fact]
        public void SeatHudShowsPanelsAndRSwapsOrPicksSeats()
        {
            string log = Host.Run("spawn pellavioCar 5 40 5;spawn pellavioApc 20 40 5;enter 173 0;step 5;screen;exit;"
                + "enter 172 1;rider 172 3 Ada;step 5;press R;step 5;screen;hold R;wait 0.4;press D;screen;release R;step 5;"
                + "rider 172 0 Bo;rider 172 2 Cy;step 40;press R;step 2;screen").Replace("\r", "").Replace("| [texture]\n", "");
            Assert.Contains("| Driver  <color=#FFB53D>\u2022</color>\n| 1 / 3 taken\n| Drive\n| W/S\n| drive\n", log);
            Assert.Contains("| Seat\n| L\n| camera\n| R\n| swap seat\n", log);
            Assert.Contains("PellavioHud:Core seat swap on pellavioCar: seat 2 -> 3", log);
            Assert.Contains("| Rear left  <color=", log);
            Assert.Contains("| Front passenger\n| free   2 / 4 taken\n", log);
            Assert.Contains("| Pick a seat:  A / D or wheel to move, 1-4 to jump, let go of R to sit, Esc to cancel", log);
            Assert.Contains("PellavioHud:Core seat swap on pellavioCar: seat 3 -> 2", log);
            Assert.Contains("| 4 / 4 taken\n", log);
            Assert.Contains("| no free seat\n", log);
        }

        // J09: V in the front passenger seat before the window is measured gives the note; once
        // measured, V winds the door glass down (a pane split off GlassFR), moves the eye out past
        // it and turns the view out of the window, the aim held 15..165 deg to that side; V again
        // brings the eye back and the glass up. In the driver's seat V does nothing.
        [Fact]
        public void LeanOutWindsTheGlassDownMovesTheEyeOutAndBack()
        {
            string log = Host.Run("spawn pellavioCar 5 40 5;enter 172 1;step 5;press V;step 2;screen;sleep 0.5;step 90;sleep 0.5;step 2;"
                + "show 172;press V;wait 0.3;materials 172;wait 1;camera;screen;mouse -100 0;step 2;camera;press V;wait 1.5;camera;materials 172;"
                + "exit;enter 172 0;step 90;sleep 0.5;step 2;press V;wait 1.5;camera").Replace("\r", "");
            Assert.Contains("| measuring the window...\n", log);
            Assert.Contains("[PellavioLean:Core] pellavioCar seat 2: lean out on the right, opening 123 x 84 cm (sill -0.46 m from the eye), "
                + "eye moves 67 cm to 1.04 m out, window winds down 60 cm (36 glass triangles)", log);
            Assert.Contains("[PellavioLean:Core] window glass on GlassFR: 36 triangles wind down 60 cm", log);
            Assert.Contains("GlassFR: carGlass #99B2CC\nMzLeanGlass: carGlass", log);
            System.Numerics.Vector3 car = Host.Vec(log, "EntityVJeep 172 pos ");
            Assert.InRange(Host.Vec(log, "\ncamera (").X - car.X, 1.02f, 1.06f);
            Assert.Contains("rot (-0.00, 90.00, 0.00)", log);
            Assert.Contains("rot (-0.00, 15.00, 0.00)", log);
            Assert.Contains("| V: back in\n", log);
            Assert.Equal(car.X, Host.Vec(log, "\ncamera (", 2).X, 2);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "MzLeanGlass"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "window glass on "));
            Assert.Equal(car.X, Host.Vec(log, "\ncamera (", 3).X, 2);
        }
    }
}

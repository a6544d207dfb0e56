using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace BriteNor.Tests
{
    // J06 (MzDbg, MzDiag, MzGuard, MzGrass), from the start with PELLAVIO_DEBUG=1 and without,
    // and J48 (MzAirHaze).
    public class DiagTests
    {
        // Tall grass under the car and beside it; the player gets in, and what is inside the car's
        // body is flattened, what is beside it stays.
        const string Grass = "block 5 40 5 pellavioTallGrass;block 9 40 5 pellavioTallGrass;spawn pellavioCar 5 40.5 5;step 30;"
            + "block 5 40 5;enter 172;step 60;block 5 40 5;block 9 40 5";

        // J06: with the debug switch MzDiag names the add-on's folder and the mods beside it, the
        // guard finds no older Pellavio assembly and the grass flattened is logged. Without it
        // none of those lines shows, the grass is still flattened, and an older Pellavio camera
        // assembly installed beside the add-on is reported by the guard.
        [Fact]
        public void DiagnosticsFollowTheDebugSwitchGuardReportsOlderPartsGrassIsFlattened()
        {
            string log = Host.Run(Grass, debug: true).Replace("\r", "");
            Assert.Contains("[PellavioCore] debug on (PELLAVIO_DEBUG=1): BriteNor in " + Path.Combine(Host.Root, "Mods", "BriteNor") + "\n", log);
            Assert.Contains("[PellavioCore]   beside it: PellavioAircraft in " + Path.Combine(Host.Root, "stubs", "Mods", "PellavioAircraft") + " (PellavioVehicle.txt)\n", log);
            Assert.Contains("[PellavioCore]   beside it: PellavioCars in " + Path.Combine(Host.Root, "stubs", "Mods", "PellavioCars") + " (PellavioVehicle.txt)\n", log);
            Assert.Contains("[PellavioCore]   beside it: StandInEnemies in " + Path.Combine(Host.Root, "stubs", "Mods", "StandInEnemies") + "\n", log);
            Assert.Contains("[PellavioCore] 3 other mod(s) loaded\n", log);
            Assert.Contains("[PellavioCore] guard: no older Pellavio assemblies loaded\n", log);
            int grass = log.IndexOf("[PellavioCore] grass: 1 grass block(s) flattened under pellavioCar 172\n");
            Assert.True(log.IndexOf("block at 5, 40, 5: pellavioTallGrass damage 0 of 1\n") < grass && log.IndexOf("seated in 172 seat 0\n") < grass, log);
            Assert.Contains("block at 5, 40, 5: air damage 0 of 100\nblock at 9, 40, 5: pellavioTallGrass damage 0 of 1\n", log);

            string mods = Host.NewMods("PellavioAircraft", "PellavioCars");
            string old = Host.NewMod(mods, "OldCam");
            string dll = Path.Combine(old, "PellavioCam_Old.dll");
            PersistedAssemblyBuilder ab = new PersistedAssemblyBuilder(new AssemblyName("PellavioCam_Old") { Version = new Version(1, 20, 0, 0) }, typeof(object).Assembly);
            ab.DefineDynamicModule("PellavioCam_Old");
            ab.Save(dll);
            log = Host.Run(Grass, mods: mods).Replace("\r", "");
            Assert.DoesNotContain("debug on", log);
            Assert.DoesNotContain("beside it", log);
            Assert.DoesNotContain("other mod(s) loaded", log);
            Assert.DoesNotContain("grass:", log);
            Assert.Contains("WRN [PellavioCore] older part loaded beside this one: PellavioCam_Old 1.20.0.0 (" + dll + "); the mod that carries it keeps its own camera\n", log);
            Assert.Contains("block at 5, 40, 5: air damage 0 of 100\nblock at 9, 40, 5: pellavioTallGrass damage 0 of 1\n", log);
        }

        // J48: in the plane the main camera draws with a quarter of the game's fog density
        // (MzAirHaze.Thin), the game's own value staying as it is; getting out brings the game's
        // haze back.
        [Fact]
        public void HazeThinsInThePlaneAndComesBackOutside()
        {
            string log = Host.Run("spawn pellavioStriker 0 40 30;step 5;fog;enter 172;step 5;fog;exit;step 5;fog").Replace("\r", "");
            Assert.Contains("[PellavioAir] haze hook on (Camera.onPreCull, onPostRender)\n", log);
            Assert.Contains("fog 0.0100, drawn 0.0100\n[PellavioAir] haze thinned to 25% in 172\n", log);
            Assert.Contains("seated in 172 seat 0\nfog 0.0100, drawn 0.0025\n[PellavioAir] haze back to the game's\n", log);
            Assert.EndsWith("fog 0.0100, drawn 0.0100\nbye\n", log);
        }
    }
}

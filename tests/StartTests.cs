using Xunit;

namespace BriteNor.Tests
{
    public class StartTests
    {
        // J01: a client runs every Boot and builds PellavioCam_Core and PellavioAir.
        [Fact]
        public void ClientStartLogsBothAndBuildsTheClientObjects()
        {
            string log = Host.Run("object PellavioCam_Core;object PellavioAir");
            Assert.Contains("[PellavioCore] 1.21.0 loaded: ", log);
            Assert.Contains("[PellavioAir] 1.22.3 loaded\n", log.Replace("\r", ""));
            Assert.Contains("PellavioCam_Core: Transform MzCam MzIcons MzLean MzHud", log);
            Assert.Contains("PellavioAir: Transform MzAirPlanes MzAirGunnerCam MzAirFx MzDroneTablet", log);
            Assert.DoesNotContain("ERR ", log);
        }

        // J02: a dedicated server takes the server branch of both InitMods and adds no client part.
        [Fact]
        public void DedicatedServerStopsBeforeTheClientParts()
        {
            string log = Host.Run("object PellavioAirGround;object PellavioCam_Core;object PellavioAir", dedicated: true);
            Assert.Contains("[PellavioAir] 1.22.3 loaded on a dedicated server (", log);
            Assert.Contains("PellavioAirGround: Transform MzAirGround", log);
            Assert.Contains("no object PellavioCam_Core", log);
            Assert.Contains("no object PellavioAir\n", log.Replace("\r", ""));
            Assert.DoesNotContain("[PellavioCore] 1.21.0 loaded", log);
        }
    }
}

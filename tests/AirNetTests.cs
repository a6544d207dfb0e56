using System.IO;
using Xunit;

namespace BriteNor.Tests
{
    // The air packets (J47): a package a remote client sends reaches the host (`receive`,
    // written out and read back), which relays it to the other clients, not back to the sender.
    public class AirNetTests
    {
        // A drop package on a dedicated server keeps the ground loaded where the bomb will fall
        // (277 m ahead at 40 m/s from 300 m) and is relayed; on a listen host it also shows the
        // other player's bomb as a ghost, which explodes nowhere; the host's own bomb, with a client
        // connected, goes out as a package and explodes as before.
        [Fact]
        public void DropPackageLoadsTheGroundRelaysAndMakesAGhost()
        {
            string log = Host.Run("spawn pellavioStriker 0 40 0;join 5 40 5;receive 172 NetPackageMzAirDrop 171 172 12 0 300 0 40 0 0 false 0 0 0",
                dedicated: true, debug: true);
            Assert.Contains("sent NetPackageMzAirDrop to the other clients (all but player 172)", log);
            Assert.Contains("[PellavioAir] ground loaded for a bomb: free-fall point (277, 39, 0) in 7.4 s (1 observers)", log);
            Assert.DoesNotContain("another player's", log);

            string data = Host.NewData();
            Directory.CreateDirectory(Path.Combine(data, "Saves", "World", "Game"));
            File.WriteAllText(Path.Combine(data, "Saves", "World", "Game", "PellavioF117_bombs.txt"), "172=0,0,1012,1041\n");
            log = Host.Run("spawn pellavioStriker 0 300 0;join 5 300 5;step 70;receive 173 NetPackageMzAirDrop 172 173 27 0 300 0 40 0 0 false 0 0 0;wait 8;"
                + "enter 172;hold W;step 70;press Space;wait 7", data: data, debug: true);
            Assert.Contains("sent NetPackageMzAirDrop to the other clients (all but player 173)", log);
            Assert.Contains("[PellavioAir] another player's GBU-27 released at (0, 300, 0) (plane 172)", log);
            Assert.DoesNotContain("GBU-27 hit at", log);
            Assert.Contains("sent NetPackageMzAirDrop to the other clients (all but player -1)", log);
            Assert.Contains("[PellavioAir] plane 172: GBU-12 released at", log);
            Assert.Contains("[PellavioAir] GBU-12 hit at", log);
        }

        // A gun package turns the plane's gun and fires ghost rounds (tracers) on this client, and
        // is relayed.
        [Fact]
        public void GunPackageFiresGhostRounds()
        {
            string log = Host.Run("spawn pellavioStriker 0 40 0;join 5 40 5;step 70;object PellavioAirWeaponGhost;receive 173 NetPackageMzAirGun 172 0 0 1 true;step 3;object PellavioAirWeaponGhost");
            Assert.Contains("no object PellavioAirWeaponGhost", log);
            Assert.Contains("sent NetPackageMzAirGun to the other clients (all but player 173)", log);
            Assert.Contains("PellavioAirWeaponGhost: Transform LineRenderer MzTracerTail", log);
        }
    }
}

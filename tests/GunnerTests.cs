using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // J43: the gunner's station of pellavioStriker (airGunnerSeat 1, airGunnerSight 0 2.45 3.0),
    // its camera views (MzAirGunnerCam) and thermal picture (MzAirThermal).
    public class GunnerTests
    {
        // In the gunner's seat the camera sits at the helmet sight (2.45 m up, 3 m ahead of the
        // model's origin); L goes to the seat view at the eye point, then the outside view 10 m
        // behind (0.9 of the 11.1 m body) and back to the sight. H turns the thermal picture on
        // (the add-on's placeholder thermal shader): the camera draws with it; H again takes it
        // off. Looking 8 degrees down, the sight ray starts at the eye: it finds the enemy 14 m
        // off (R 10 M), the gun is pointed at it and one 20 mm round (dmg 45) hits it, taken from
        // the plane's storage.
        [Fact]
        public void ViewsMoveTheCameraThermalTogglesAndRoundsGoWhereTheEyeLooks()
        {
            string log = Host.Run("spawn pellavioStriker 0 40 30;store 172 mzAmmo20mm 10;wait 2;enter 172 1;step 5;"
                + "camera;press L;camera;press L;camera;press L;camera;press H;camera;press H;camera;"
                + "mouse 0 -1.6;step 3;spawn pellavioZombie 0 40 48;step 2;screen;press Mouse0;step 30;show 173;screen").Replace("\r", "");
            Assert.Contains("[PellavioAir] gunner's seat taken on pellavioStriker 172 (seat 2)", log);
            string[] lines = Regex.Matches(log, @"camera \(.*").Select(m => m.Value).ToArray();
            Assert.Equal(6, lines.Length);
            System.Numerics.Vector3[] cams = Enumerable.Range(0, 4).Select(n => Host.Vec(log, "camera (", n)).ToArray();
            Near(cams[0], 0f, 42.4f, 33f);   // helmet sight
            Near(cams[1], 0f, 40.6f, 32.2f);   // seat view: the eye point
            Near(cams[2], 0f, 41.94f, 20.1f);      // outside view
            Near(cams[3], 0f, 42.4f, 33f);   // back to the helmet sight
            Assert.Contains("TOOLTIP Seat view (L)\n", log);
            Assert.Contains("TOOLTIP Outside view (L)\n", log);
            Assert.Contains("TOOLTIP Helmet sight (L)\n", log);

            Assert.Contains("[PellavioAir] thermal picture ready (air bundle)", log);
            Assert.EndsWith(" replacement shader mzAirThermal", lines[4]);
            Assert.DoesNotContain("replacement", lines[3] + lines[5]);
            Assert.Contains("| DAY\n", log);

            Assert.Contains("| R 10 M\n| 20 MM GUN\n| RDS 0010\n| AZ R000  EL -08\n", log);
            Assert.Matches(@"EntityZombie 173 .* health 1455\n", log);
            Assert.Contains("| RDS 0009\n", log);
        }

        private static void Near(System.Numerics.Vector3 v, float x, float y, float z)
        {
            Assert.True(System.Math.Abs(v.X - x) < 0.15f && System.Math.Abs(v.Y - y) < 0.15f && System.Math.Abs(v.Z - z) < 0.15f,
                "camera at " + v + ", expected " + x + ", " + y + ", " + z);
        }
    }
}

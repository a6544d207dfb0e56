using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // Laser designator and pod, impact predictor and aim cursor (J42), from the pilot's seat of
    // the stand-in striker diving from 300 m with a GBU-12 in the bay.
    public class AirLaserTests
    {
        static string Data(string store)
        {
            string data = Host.NewData();
            Directory.CreateDirectory(Path.Combine(data, "Saves", "World", "Game"));
            File.WriteAllText(Path.Combine(data, "Saves", "World", "Game", "PellavioF117_bombs.txt"), store + "\n");
            return data;
        }

        static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // The centre of a marker's first cross line ("X1: 2 points (x, y, z) .. (x, y, z)").
        static float[] Centre(Match m)
        {
            return new[] { (F(m.Groups[1].Value) + F(m.Groups[4].Value)) / 2f, (F(m.Groups[3].Value) + F(m.Groups[6].Value)) / 2f };
        }

        const string X1 = @"PellavioF117Marker/X1: 2 points \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) \.\. \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)";

        // The impact marker, a moment before the bay opens fully, lies within 4 m of where the
        // bomb then hits; after it, the aim cursor (a diagonal cross) marks where the aim ray
        // meets the ground, right click lases that spot (laser marker, pod picture with its range
        // and loads) and clears it again.
        [Fact]
        public void PredictorAimCursorAndPod()
        {
            string log = Host.Run("spawn pellavioStriker 0 300 0;enter 172;hold W;mouse 0 -6;step 70;press Space;step 55;lines PellavioF117Marker;wait 6;"
                + "lines PellavioF117Marker;press Mouse1;step 2;lines PellavioF117Marker;screen;object PellavioF117PodCam;press Mouse1", data: Data("172=0,0,1012,1041"));
            MatchCollection x1 = Regex.Matches(log, X1);
            Assert.Equal(3, x1.Count);
            Match hit = Regex.Match(log, @"GBU-12 hit at \(([-\d.]+), 40\.0, ([-\d.]+)\) after [\d.]+ s, impact speed [\d.]+ m/s, guided False");
            Assert.True(hit.Success, log);
            float[] predicted = Centre(x1[0]);
            Assert.InRange(F(hit.Groups[2].Value) - predicted[1], -4f, 4f);
            Assert.InRange(F(hit.Groups[1].Value) - predicted[0], -4f, 4f);
            // the aim cursor's arms run along the diagonals
            Match aim = x1[1];
            Assert.InRange(F(aim.Groups[4].Value) - F(aim.Groups[1].Value) - (F(aim.Groups[6].Value) - F(aim.Groups[3].Value)), -0.05f, 0.05f);
            Assert.Matches(@"TOOLTIP pellavioStriker: target lased \d\.\d km \(right click clears\)", log);
            float[] cursor = Centre(aim), spot = Centre(x1[2]);
            Assert.InRange(spot[1] - cursor[1], -4f, 4f);
            Assert.Equal(12f, F(x1[2].Groups[4].Value) - F(x1[2].Groups[1].Value), 1);
            Assert.Contains("[PellavioAir] targeting pod camera made", log);
            Assert.Matches(@"\| POD  LASE  RNG \d\.\d\d km   - / - / - / 20 mm gun", log);
            Assert.Contains("PellavioF117PodCam: Transform Camera", log);
            Assert.Contains("TOOLTIP pellavioStriker: laser off", log);
        }

        // A bomb released with the spot lased follows the laser to it.
        [Fact]
        public void LasedBombHitsTheSpot()
        {
            string log = Host.Run("spawn pellavioStriker 0 300 0;enter 172;hold W;mouse 0 -6;step 70;press Mouse1;step 5;press Space;wait 12", data: Data("172=0,0,1012,1041"), debug: true);
            Assert.Contains("TOOLTIP pellavioStriker: target lased 0.5 km (right click clears)", log);
            Assert.Contains("laser True, 1 left", log);
            Assert.Contains("[PellavioAir] bomb tracking the laser at 0.0 s", log);
            Assert.Matches(@"GBU-12 hit at \(0\.0, 40\.0, 43\d\.\d\) after [\d.]+ s, impact speed [\d.]+ m/s, guided True, 0\.\d m from the laser spot", log);
        }
    }
}

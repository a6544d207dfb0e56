using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // The easy helicopter controls (J38), MzAirOpt.
    public class EasyHeliTests
    {
        static float[] Heights(string log)
        {
            return Regex.Matches(log, @"EntityMzHeli 172 pos \(\S+ (\S+), ").Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        // K in the helicopter turns easy controls on (tooltip, log, EASY on the data strip, "(on)"
        // on the seat HUD); climbing and letting go, it hovers and holds its height; the option
        // is still on after quitting and starting again, and K turns it off.
        [Fact]
        public void EasyControlsToggleHoverAndAreKeptAcrossStarts()
        {
            string data = Host.NewData();
            string log = Host.Run("spawn pellavioHawk 0 41 0;enter 172;wait 1;screen;press K;hold LeftShift;wait 5;release LeftShift;wait 3;show 172;wait 2;show 172;screen", data: data);
            Assert.Contains("| easy controls (off)", log);
            Assert.Contains("TOOLTIP Easy helicopter controls ON: let go of the keys and it hovers and holds its height", log);
            Assert.Contains("[PellavioAir] easy helicopter controls on", log);
            Assert.Contains("| easy controls (on)", log);
            string strip = log.Replace("\r", "").Split('\n').Last(l => l.StartsWith("| THR "));
            Assert.EndsWith("   EASY", strip);
            Assert.Contains("VS +0.0 m/s   0 km/h", strip);
            float[] y = Heights(log);
            Assert.True(y[0] > 43f, log);
            Assert.InRange(y[1] - y[0], -0.05f, 0.05f);
            Assert.Equal("easyHeli=on", File.ReadAllText(Path.Combine(data, "BriteNor", "airoptions.txt")).Trim());

            log = Host.Run("spawn pellavioHawk 0 41 0;enter 172;wait 1;screen;press K", data: data);
            Assert.Contains("[PellavioAir] options loaded: easy helicopter controls on", log);
            Assert.Contains("| easy controls (on)", log);
            Assert.EndsWith("   EASY", log.Replace("\r", "").Split('\n').First(l => l.StartsWith("| THR ")));
            Assert.Contains("TOOLTIP Easy helicopter controls OFF: the full flight model", log);
            Assert.Contains("[PellavioAir] easy helicopter controls off", log);
            Assert.Equal("easyHeli=off", File.ReadAllText(Path.Combine(data, "BriteNor", "airoptions.txt")).Trim());
        }
    }
}

using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // The tilt-rotor (J39).
    public class AirTiltTests
    {
        // J is refused on the ground; in the air it turns the nacelles forward over tiltSeconds
        // (8 s: half way after 4 s, 90 degrees after 8), and from half way it flies as a plane,
        // past the helicopter's top speed of 40 m/s; J again brings them back up.
        [Fact]
        public void JTiltsTheNacellesInTheAirOnly()
        {
            string log = Host.Run("spawn pellavioTilt 0 40 0;enter 172;step 70;press J;pose NacelleL;hold LeftShift;wait 4;release LeftShift;"
                + "press J;wait 4;pose NacelleL;hold W;wait 4;pose NacelleR;wait 4;show 172;press J;wait 8;pose NacelleL");
            Assert.Contains("TOOLTIP Nacelles stay up on the ground (the rotors would strike it)", log);
            MatchCollection l = Regex.Matches(log, @"NacelleL local pos \(-4\.20, 4\.00, 0\.00\) rot \((-?[\d.]+), ");
            Assert.Equal(3, l.Count);
            Assert.Equal(0f, float.Parse(l[0].Groups[1].Value, CultureInfo.InvariantCulture), 1);
            Assert.InRange(float.Parse(l[1].Groups[1].Value, CultureInfo.InvariantCulture), 44f, 46f);
            Assert.Contains("NacelleR local pos (4.20, 4.00, 0.00) rot (90.00, ", log);
            Assert.InRange(float.Parse(Regex.Match(log, @"EntityMzTilt 172 .* speed ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture), 45f, 90f);
            Assert.Equal(0f, float.Parse(l[2].Groups[1].Value, CultureInfo.InvariantCulture), 1);
        }
    }
}

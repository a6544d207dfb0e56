using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BriteNor.Tests
{
    // Riding jobs J21-J25: steering, ramming and drive power, armour, the horn's doors, EV fuel.
    public class RideDriveTests
    {
        // The numbers of the last `show` line of an entity: speed and steer angle.
        static float Shown(string log, int id, string what)
        {
            string line = log.Split('\n').Last(l => l.StartsWith("EntityVJeep " + id + " "));
            return float.Parse(Regex.Match(line, " " + what + " (-?[0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // J21: at speed, a full right turn is held to atan(g * steer_scale * 9.81 * L / v^2) with
        // the car's steer_g 2, the mod's steer_scale 1.2 and its 2.8 m wheelbase.
        [Fact]
        public void SteeringIsCappedBySpeed()
        {
            string log = Host.Run("spawn pellavioCar 0 40.5 10;enter 172 0;hold W;wait 3;hold D;wait 0.5;show 172");
            Assert.Contains("[PellavioSteer] speed-sensitive steering on 3 Pellavio car classes", log);
            Assert.Contains("[PellavioSteer] wheels of pellavioCar, body 1300 kg", log);
            float v = Shown(log, 172, "speed"), steer = Shown(log, 172, "steer");
            double cap = Math.Atan(2 * 1.2 * 9.81 * 2.8 / (v * v)) * 180 / Math.PI;
            Assert.True(v > 15, log);
            Assert.InRange(steer, cap - 0.4, cap + 0.4);
        }
    }
}

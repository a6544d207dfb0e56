using System.IO;
using Xunit;

namespace BriteNor.Tests
{
    public class BenchTests
    {
        // J31: with the car mod alone installed, the filter hides the add-on's ammunition recipes
        // that no installed mod names (the aircraft's), both benches stay craftable, the cell's,
        // colours' and finishes' recipes are never filtered, and PellavioAmmoAll.txt beside the
        // DLL shows every recipe.
        [Fact]
        public void FilterHidesUnusedAmmoKeepsBenchesAndAmmoAllSwitchesItOff()
        {
            string mods = Host.NewMods("PellavioCars");
            string log = Host.Run("recipes", mods: mods);
            Assert.Contains("[PellavioCore] ammo recipes: 2 kept for 1 installed mod(s) that use them, 3 hidden (3 in the crafting window; "
                + "no installed mod uses that ammunition; PellavioAmmoAll.txt in the Core folder shows all): mzAmmo25mmAPDS mzF117GBU12 mzF117GBU27", log);
            Assert.Contains("[PellavioCore] benches: 2 of 2 craftable", log);
            Assert.Contains("crafting window: mzMechBench mzAviationBench mzAmmo50BMG@mzMechBench mzAmmo120HEAT@mzMechBench mzEVBatteryCell mzPaintRed mzPaintBlue mzFinishMetallic mzFinishMatte mzFinishChrome\n", log.Replace("\r", ""));
            Assert.DoesNotContain("no such item", log);

            File.WriteAllText(Path.Combine(mods, "BriteNor", "PellavioAmmoAll.txt"), "");
            log = Host.Run("recipes", mods: mods);
            Assert.Contains("[PellavioCore] ammo recipes: all shown (PellavioAmmoAll.txt)", log);
            Assert.Contains("[PellavioCore] benches: 2 of 2 craftable", log);
            Assert.Contains("crafting window: mzMechBench mzAviationBench mzAmmo50BMG@mzMechBench mzAmmo120HEAT@mzMechBench mzAmmo25mmAPDS@mzMechBench mzF117GBU12@mzAviationBench mzF117GBU27@mzAviationBench mzEVBatteryCell", log);
        }
    }
}

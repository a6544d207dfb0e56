using Xunit;

namespace BriteNor.Tests
{
    public class PaintTests
    {
        const string Paint = "give mzPaintRed 1;give mzFinishMetallic 1;spawn pellavioCar 5 40.5 5;assemble 172;";

        // J26: a colour and a finish in the car's cosmetic slots (the add-on's grid, its cells named
        // from its Localization.txt) paint its primary zone's material with the placeholder paint
        // shader; taking them out brings the factory material back; the kart's bad paint. line is logged.
        [Fact]
        public void SlotsPaintTheZoneAndEmptySlotsBringTheFactoryLookBack()
        {
            string log = Host.Run(Paint + "slot 1 mzPaintRed;slot 0 mzPaintRed;shift mzFinishMetallic;assemble;step 60;materials 172;"
                + "assemble 172;slot 0 empty;slot 1 empty;assemble;step 60;materials 172").Replace("\r", "");
            Assert.Contains("spawned pellavioCar 172", log);
            Assert.Contains("WRN [PellavioPaint] pellavioKart: zone 2 is empty in \"Body;\"", log);
            Assert.Contains("[PellavioPaint] paint zones for 2 vehicle classes", log);
            Assert.Contains("slot 1 does not take mzPaintRed", log);
            Assert.Contains("[PellavioPaint] shift mzFinishMetallic on pellavioCarPlaceable: slot 1", log);
            Assert.Contains("(mzcosmeticparts): 0 Colour: Red paint; 1 Finish: Metallic finish; 2 Colour 2: empty; 3 Finish 2: empty;", log);
            Assert.Contains("[PellavioPaint] pellavioCar #172: primary colour #C81E1E, finish metallic (mode 2, metal 0.80, smooth 0.70); "
                + "secondary colour factory, finish none | on the vehicle: 1 painted materials, mode 2.00 metal 0.80 smooth 0.70 glow 0.00 hue 0.00 depth 0.00 camo 0.00 dye #C81E1EFF", log);
            Assert.Contains("Body: carPaint (Pellavio paint) #D9D9CC\nRoof: carPaint #D9D9CC", log);
            Assert.Contains("[PellavioPaint] pellavioCar #172: primary colour factory, finish none; secondary colour factory, finish none | on the vehicle: 0 painted materials", log);
            Assert.StartsWith("Body: carPaint #D9D9CC\nRoof: carPaint #D9D9CC\nDash: carTrim #1A1A1A\n", log.Substring(log.LastIndexOf("Body: carPaint")));
        }

        // J27: mzpaint in the car painted with a chrome finish prints the shader, its slots and the
        // finish's values on its material.
        [Fact]
        public void MzpaintReportsTheSlotsAndTheMaterials()
        {
            string log = Host.Run(Paint + "give mzFinishChrome 1;slot 0 mzPaintRed;slot 1 mzFinishChrome;assemble;step 60;enter 172;console mzpaint").Replace("\r", "");
            Assert.Contains("[PellavioPaint] shader loaded (game loader)", log);
            Assert.Contains("Shader: mzvehiclepaint\nSlots (4):\n  0 Colour: mzPaintRed\n  1 Finish: mzFinishChrome\n  2 Colour 2: empty\n  3 Finish 2: empty\n"
                + "pellavioCar #172: primary colour #C81E1E, finish chrome (mode 3, metal 1.00, smooth 0.95); secondary colour factory, finish none"
                + " | on the vehicle: 1 painted materials, mode 3.00 metal 1.00 smooth 0.95 glow 0.00 hue 0.00 depth 0.00 camo 0.00 dye #C81E1EFF", log);
        }
    }
}

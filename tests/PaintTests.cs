using Xunit;

namespace BriteNor.Tests
{
    public class PaintTests
    {
        const string Paint = "give mzPaintRed 1;give mzFinishMetallic 1;spawn pellavioCar 5 40.5 5;assemble 172;";

        // J26: a colour and a finish in the car's cosmetic slots paint its primary zone's material;
        // taking them out brings the factory material back; the kart's bad paint. line is logged.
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
            Assert.Contains("(mzcosmeticparts): 0 mzPaintSlotColour: mzPaintRed; 1 mzPaintSlotFinish: mzFinishMetallic;", log);
            Assert.Contains("[PellavioPaint] pellavioCar #172: primary colour #C81E1E, finish metallic (mode 2, metal 0.80, smooth 0.70); "
                + "secondary colour factory, finish none | on the vehicle: 1 painted materials, colour only (Standard)", log);
            Assert.Contains("Body: carPaint (Pellavio paint) #C81E1E\nRoof: carPaint #D9D9CC", log);
            Assert.Contains("[PellavioPaint] pellavioCar #172: primary colour factory, finish none; secondary colour factory, finish none | on the vehicle: 0 painted materials", log);
            Assert.StartsWith("Body: carPaint #D9D9CC\nRoof: carPaint #D9D9CC\nDash: carTrim #1A1A1A\n", log.Substring(log.LastIndexOf("Body: carPaint")));
        }

        // J27: mzpaint in the painted car prints its slots and what its materials carry.
        [Fact]
        public void MzpaintReportsTheSlotsAndTheMaterials()
        {
            string log = Host.Run(Paint + "slot 0 mzPaintRed;slot 1 mzFinishMetallic;assemble;step 60;enter 172;console mzpaint").Replace("\r", "");
            Assert.Contains("Shader: missing (colour only)\nSlots (4):\n  0 Colour: mzPaintRed\n  1 Finish: mzFinishMetallic\n  2 Colour 2: empty\n  3 Finish 2: empty\n"
                + "pellavioCar #172: primary colour #C81E1E, finish metallic (mode 2, metal 0.80, smooth 0.70); secondary colour factory, finish none"
                + " | on the vehicle: 1 painted materials, colour only (Standard)", log);
        }
    }
}

using Xunit;

namespace BriteNor.Tests
{
    // J30: MzAmmo turns the old rounds in the player's bag into the new ones, which then feed the
    // turret and its coax when the player rides as gunner.
    public class OldAmmoTests
    {
        [Fact]
        public void OldRoundsInTheBagBecomeTheNewOnes()
        {
            string log = Host.Run("spawn pellavioApc 0 41 0;give mzBW50cal 30;give mzBW120HEAT 5;wait 3;enter 172 1;step 5;screen");
            Assert.Contains("[PellavioAmmo] 30 old Bulwark .50 rounds turned into 12.7 mm (.50 BMG) rounds", log);
            Assert.Contains("[PellavioAmmo] 5 old Bulwark 120 mm HEAT rounds turned into the shared 120 mm HEAT-MP-T", log);
            Assert.Contains("MANUAL   mzAmmo120HEAT: 5   COAX mzAmmo50BMG: 30", log);
        }
    }
}

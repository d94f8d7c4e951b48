using G_scanPCUtilitySetup;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        [Fact]
        public void MessageTableHoldsTheMessagesThatTheRemovalShows()
        {
            Program.PCInstallDescTable.Clear();
            Program.LoadPCInstallDescTable("JPN");

            Assert.Contains("583", Program.PCInstallDescTable.Keys);
            Assert.Contains("585", Program.PCInstallDescTable.Keys);
        }
    }
}

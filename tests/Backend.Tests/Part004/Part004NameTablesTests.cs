using System.Data;
using System.Linq;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    // 004 keeps one name per number: it updates the row, then inserts one that the table's key refuses when the number is there.
    public class Part004NameTablesTests
    {
        [Fact]
        public void ANameSetTwiceLeavesOneRowWithTheSecondName()
        {
            using (var service = new DorlaLioBehindGate("Cisco Line: [SEP001122334455] (1001)|1|1001\n"))
            {
                // OnStart sets it after the gate, from the setting NoLocalCIDUpdates = 1
                MPF.NoLocalCIDUpdates = true;
                try
                {
                    service.Run("SetTAPIName", "1001", "Front Desk");
                    service.Run("SetTAPIName", "1001", "Lobby Desk");
                }
                finally { MPF.NoLocalCIDUpdates = false; }
                MPF.SetCIDLookup("5550100", "Ann");
                MPF.SetCIDLookup("5550100", "Ann Lee");

                Assert.Equal(new[] { "1001|Lobby Desk" }, service.Rows("select ext, name from tapinames_table").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));
                Assert.Equal(new[] { "5550100|Ann Lee" }, service.Rows("select cid, cidname from cidlookup_table").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));
            }
        }
    }
}

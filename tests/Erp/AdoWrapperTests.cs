using System;
using System.Collections.Generic;
using ADO.NetWrapper;
using Xunit;

namespace BackEnd.Tests.Erp
{
    public class AdoWrapperTests
    {
        [Fact]
        public void InsertAndUpdateWriteTheRowThroughTheErpAdoConnection()
        {
            using (var db = new ErpDb())
            {
                var wrapper = new ADONetWrapper(db.Ado);

                var inserted = wrapper.Insert("uni_1..Notes", new Dictionary<string, object>
                {
                    { "ID", 7 }, { "FK_Type", "ordre.ordrenr" }, { "FK_ID", 100 }, { "Title", "O'Brien" }, { "Message", null }, { "Dato", new DateTime(2024, 3, 1) }
                });
                var updated = wrapper.Update("uni_1..Notes", new Dictionary<string, object> { { "Title", "Ny" }, { "Message", "tekst" }, { "FK_ID", null } }, "ID", 7);

                Assert.Equal(1, inserted);
                Assert.Equal(1, updated);
                Assert.Equal("Ny|tekst|0", db.Client.GetSQL<string>("SELECT Title + '|' + Message + '|' + CAST(ISNULL(FK_ID, 0) AS varchar(10)) FROM c..Notes WHERE ID = @1", 7));
                Assert.Equal(0, wrapper.Update("uni_1..Notes", new Dictionary<string, object> { { "Title", "x" } }, "ID", 8));
            }
        }
    }
}

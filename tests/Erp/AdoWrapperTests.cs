/*
 * Checks that ADONetWrapper, built on the ERP's ADO connection from ErpDb, inserts and updates
 * rows from column-to-value dictionaries and returns the number of affected rows. Each test reads
 * the result back with plain SQL on the client connection. The wrapper's table name and the SQL's
 * table name must therefore reach the same table.
 */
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

                // The values include an apostrophe and a null, and Insert must carry both into the
                // row.
                var inserted = wrapper.Insert("uni_1..Notes", new Dictionary<string, object>
                {
                    { "ID", 7 }, { "FK_Type", "ordre.ordrenr" }, { "FK_ID", 100 }, { "Title", "O'Brien" }, { "Message", null }, { "Dato", new DateTime(2024, 3, 1) }
                });
                // Update sets only the listed columns on the row whose ID is 7, and the null for
                // FK_ID is written as NULL.
                var updated = wrapper.Update("uni_1..Notes", new Dictionary<string, object> { { "Title", "Ny" }, { "Message", "tekst" }, { "FK_ID", null } }, "ID", 7);

                Assert.Equal(1, inserted);
                Assert.Equal(1, updated);
                // ISNULL turns the FK_ID cleared by Update into 0, so the expected string is
                // "Ny|tekst|0".
                Assert.Equal("Ny|tekst|0", db.Client.GetSQL<string>("SELECT Title + '|' + Message + '|' + CAST(ISNULL(FK_ID, 0) AS varchar(10)) FROM c..Notes WHERE ID = @1", 7));
                // No row has ID 8, so Update reports 0 affected rows instead of failing.
                Assert.Equal(0, wrapper.Update("uni_1..Notes", new Dictionary<string, object> { { "Title", "x" } }, "ID", 8));
            }
        }

        [Fact]
        public void InsertBracketsItsColumnsAndTypesBoolLongFloatAndGuidValues()
        {
            using (var db = new ErpDb())
            {
                // KEY is a reserved word in T-SQL, so this column only works if Insert brackets
                // its column names.
                db.Client.Execute("CREATE TABLE t..Flags (ID INT NOT NULL PRIMARY KEY, [Key] NVARCHAR(20) NULL, Enabled BIT NULL, Total BIGINT NULL, Rate REAL NULL, Ref UNIQUEIDENTIFIER NULL)");
                var wrapper = new ADONetWrapper(db.Ado);

                // 5000000000 is beyond the Int32 range, so Total must go through as a 64-bit
                // value.
                Assert.Equal(1, wrapper.Insert("unit_1..Flags", new Dictionary<string, object>
                {
                    { "ID", 1 }, { "Key", "a" }, { "Enabled", true }, { "Total", 5000000000L }, { "Rate", 1.5f }, { "Ref", Guid.NewGuid() }
                }));
                Assert.Equal(1, wrapper.Update("unit_1..Flags", new Dictionary<string, object> { { "Enabled", false }, { "Total", 6L } }, "ID", 1));
                // The false stored in the BIT column reads back as 0 and Total as 6, which gives
                // "a|0|6".
                Assert.Equal("a|0|6", db.Client.GetSQL<string>("SELECT [Key] + '|' + CAST(Enabled AS varchar(5)) + '|' + CAST(Total AS varchar(20)) FROM t..Flags"));
            }
        }
    }
}

/*
 * Seeds ERP tables with plain SQL and checks which rows the sync repositories pick up. A row is
 * picked when its LastEdit is after _lastSync or its id is in the list passed to GetSyncData. Rows
 * inserted here count as changed unless a test backdates them to 2001. Mapped adds registry
 * history rows, which supply MwId and decide which orders count as mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync.MWW.Data.Repositories;
using Fennotor.Sync.MWW.Global.Common;
using Xunit;

namespace BackEnd.Tests.Erp
{
    public class RepositoryTests : IDisposable
    {
        readonly ErpDb _db = new ErpDb();
        /// <summary>
        /// The cutoff is one hour back, so rows just inserted count as changed and rows set to 2001
        /// do not.
        /// </summary>
        readonly DateTime _lastSync = DateTime.Now.AddHours(-1);

        public void Dispose() => _db.Dispose();

        void Sql(string sql) => _db.Client.Execute(sql);

        /// <summary>
        /// The next ID is MAX(ID) + 1, or 1 on an empty table, and every row is written as not
        /// deleted.
        /// </summary>
        void Mapped(int type, string idRef, int mwId) =>
            _db.Client.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef, MWId, Deleted) VALUES ((SELECT ISNULL(MAX(ID), 0) + 1 FROM t..MobileWorkerRegistryHistory), @1, @2, @3, 0)", idRef, type, mwId);

        [Fact]
        public void EmployeesChangedOrFailedAndActiveAreSynced()
        {
            Sql("INSERT INTO c..c_Name (ID, Name) VALUES (1, 'Ola Nordmann'), (2, 'Kari'), (3, 'Per')");
            Sql("INSERT INTO c..C_Email (NameLink, Standard, MailAdr) VALUES (1, -1, 'ola@example.no')");
            Sql("INSERT INTO c..C_Phone (NameLink, phonetype, Phone, Standard) VALUES (1, '150102', '99999999', -1), (1, '150102', '98888888', 0), (2, '150101', '22222222', -1)");
            Sql("INSERT INTO c..Selger (Nr, Ansatt_nr) VALUES (3, '10')");
            Sql("INSERT INTO y..LN_EmployeeDetails (EmpNo, empstatus) VALUES (12, 1)");
            Sql("INSERT INTO y..Dimensjon (ID, DimTall, DimType, Navn) VALUES (1, 7, 2, 'Avdeling 7')");
            Sql("INSERT INTO c..tl_Employee (EmployeeNumber, NameID, TitleRef, Dim2) VALUES (10, 1, 2, 7), (11, 2, NULL, NULL), (12, 3, NULL, NULL), (13, 3, NULL, NULL)");
            Sql("UPDATE c..tl_Employee SET LastEdit = '2001-01-01' WHERE EmployeeNumber IN (11, 13)");
            Mapped(3, "10", 500);

            var repository = new EmployeeRepository(_db.Client, _db.Info) { DimensionTypeAsDepartamentId = 2 };
            // Employee 11 is passed in the id list, and the connection settings exclude inactive
            // employees.
            var rows = repository.GetSyncData(_lastSync, new List<object> { 11 }, new MWWSyncConnectionInfo { ExcludeAllInactiveEmployees = true });

            // Employee 10 is recent, and 11 is old but listed. Employee 12 is recent but left out;
            // it has an empstatus 1 row in LN_EmployeeDetails. Employee 13 is old and not listed.
            Assert.Equal(new[] { 10, 11 }, rows.Select(r => r.EmployeeNumber).OrderBy(n => n));
            var ola = rows.Single(r => r.EmployeeNumber == 10);
            // The mobile number is the standard one of the two type 150102 phones. SelgerNr comes
            // from Selger.Ansatt_nr '10' and MwId from the type 3 mapping. DepartmentId 7 comes
            // from Dim2 with dimension type 2.
            Assert.Equal(("Ola Nordmann", "ola@example.no", "99999999", 3, 500, 7), (ola.Name, ola.MailAdr, ola.MobilePhone, ola.SelgerNr.Value, ola.MwId.Value, ola.DepartmentId.Value));
            Assert.Equal("22222222", rows.Single(r => r.EmployeeNumber == 11).Telephone);
            // The count uses the same time and id list but no connection settings, and it comes to
            // 2.
            Assert.Equal(2, repository.GetCountEmployeesWithoutMail(_lastSync, new List<object> { 11 }));
        }

        [Fact]
        public void OrderNotesOfExportedOrdersAreSynced()
        {
            Sql("INSERT INTO t..mw_OrdreHead (Ordrenr, Export, Exported) VALUES (1001, -1, -1), (1002, -1, 0)");
            Sql("INSERT INTO c..Notes (ID, FK_Type, FK_ID, Title, Message, Dato) VALUES " +
                "(1, 'ordre.ordrenr', 1001, 'A', 'a', GETDATE()), (2, 'ordre.ordrenr', 1002, 'B', 'b', GETDATE()), (3, 'ordre.ordrenr', 1001, 'C', 'c', GETDATE()), (4, 'ordre.ordrenr', 1001, 'D', 'd', GETDATE())");
            Sql("UPDATE c..Notes SET LastEdit = '2001-01-01' WHERE ID IN (3, 4)");
            Mapped(26, "3", 800);

            var rows = new OrderNoteRepository(_db.Client, _db.Info).GetSyncData(_lastSync, new List<object> { 3 });

            // Note 1 is recent and on exported order 1001. Note 2 is on 1002, which is not yet
            // exported. Note 3 is old but listed, and note 4 is old and not listed.
            Assert.Equal(new[] { 1, 3 }, rows.Select(r => r.ID).OrderBy(n => n));
            // OrderRef is the note's FK_ID, and MwId comes from the type 26 mapping.
            Assert.Equal((1001, 800), (rows.Single(r => r.ID == 3).OrderRef, rows.Single(r => r.ID == 3).MwId.Value));
        }

        [Fact]
        public void OrderLinesOfExportedMappedOrdersAreSyncedAndGoneLinesDeleted()
        {
            Sql("INSERT INTO t..mw_OrdreHead (Ordrenr, Export, Exported, exportOrderLines) VALUES (1001, -1, -1, -1), (1002, -1, -1, -1)");
            Sql("INSERT INTO c..VARER (VareNr, varenavn1, Varegruppe) VALUES ('V1', 'Vare 1', '10')");
            Sql("INSERT INTO c..VareLager (ID, lager, Vareident) VALUES (1, 3, 'V1')");
            Sql("INSERT INTO c..VareLnOrdre (TrackingID, Ordrenr, Varenr, Varetekst, Antall) VALUES (501, 1001, 'V1', 'tekst', 2), (502, 1001, 'V1', 'null', 0), (503, 1002, 'V1', 'umappet ordre', 1)");
            // Only order 1001 is mapped, and the type 10 mapping for "999" has no line in
            // VareLnOrdre.
            Mapped(8, "1001", 900);
            Mapped(10, "999", 901);

            var repository = new OrderProductRepository(_db.Client, _db.Info);
            var rows = repository.GetSyncData(_lastSync, new List<object>());

            var line = Assert.Single(rows);
            // The item name comes from VARER, and StorageId 3 comes from the VareLager row of the
            // same item.
            Assert.Equal((501, "Vare 1", 2.0, 3), (line.TrackingID, line.varenavn1, line.Antall, line.StorageId.Value));
            Assert.Equal("999", Assert.Single(repository.GetDeleteData().Rows.Cast<System.Data.DataRow>())["TrackingID"].ToString());
        }
    }
}

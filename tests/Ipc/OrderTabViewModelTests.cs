/*
 * Each test gets its own database folder, seeded with sync settings, two orders, names, employees,
 * a seller and MW registry rows. The test then drives TimMobileWorkerOrderTabWindowViewModel.
 * Setting OrderNo loads the order, and creates its head row if there is none; Save writes the head
 * back. Results are read back with Dapper queries on t..mw_OrdreHead and c..OrderContract, and
 * Dispose deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dapper;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Global.Common;
using TimMobileWorkerOrderTabWindow.ViewModel;
using Xunit;

namespace BackEnd.Tests.Ipc
{
    /// <summary>
    /// The order tab (TimMobileWorkerOrderTabWindow) without its WPF window: its view model loads an order's MW head (t..mw_OrdreHead) and the
    /// supervisors it may pick, and saves the head, in a database folder of the SQL Server stand-in.
    /// </summary>
    public class OrderTabViewModelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder; the "N" format
        /// gives 32 hex digits with no dashes.
        /// </summary>
        private readonly UniConnectionInfo info = new UniConnectionInfo { DataSource = Path.Combine(Path.GetTempPath(), "ordertab-" + Guid.NewGuid().ToString("N")) };

        public OrderTabViewModelTests()
        {
            // Runs first in the constructor, so it is in place before any test builds a view
            // model.
            Wpf.WpfMessageBoxShim.Install();
            var settings = new StringWriter();
            // The settings XML is stored under SyncTypeRef 200. With EnableSetExportOrderDefaultOn
            // set, the third test expects Export = 1 on the head that loading order 11 creates.
            new XmlSerializer(typeof(MWWSyncConnectionInfo)).Serialize(settings, new MWWSyncConnectionInfo { EnableSetExportOrderDefaultOn = true });
            Execute("INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo) VALUES (200, @Xml)", new { Xml = settings.ToString() });
            Execute("INSERT INTO c..OrderContract (ID, Name) VALUES (77, 'Project 77')");
            // Order 10 has project 77 in Dim1 and no seller. Order 11 has no project but has
            // seller 5, so the two orders cover both ways a head gets its project and supervisor.
            Execute(@"INSERT INTO c..ORDRE (Ordrenr, Kommentarer, jobbBeskrivelse, Levering, Dim1, Selgernr1, Ordredato) VALUES
                (10, 'Order ten  ', 'Fix the roof', 'Storgata 1', 77, NULL, '2024-03-01'),
                (11, 'Order eleven', 'Paint', 'Lillegata 2', NULL, 5, '2024-03-02')");
            Execute(@"INSERT INTO c..c_Name (Name) VALUES ('Kari'), ('Ola'), ('Per'), ('Siri')");
            Execute(@"INSERT INTO c..tl_Employee (EmployeeNumber, NameID) VALUES (1, 1), (2, 2), (3, 3), (4, 4)");
            // Seller 5 points to employee '1', which is why the head created for order 11 gets
            // SupervisorId 1.
            Execute(@"INSERT INTO c..Selger (Nr, Ansatt_nr) VALUES (5, '1')");
            Execute(@"INSERT INTO y..LN_EmployeeDetails (EmpNo, EmpStatus) VALUES (1, 0), (3, 1)");
            // Employees uploaded to MW: 1, 2 and 3 (3 has left); 4 is not in MW, and 2 is in MW only as a supplier.
            Execute(@"INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef) VALUES (1, '1', 3), (2, '2', 3), (3, '3', 3), (4, '4', 2)");
        }

        public void Dispose()
        {
            // An IOException is swallowed, so a folder that can't be removed is left behind
            // instead of failing the test.
            try { Directory.Delete(info.DataSource, true); } catch (IOException) { }
        }

        private void Execute(string sql, object parameters = null)
        {
            // Each call opens and disposes its own connection; with null parameters the SQL runs
            // as it stands.
            using (var connection = info.OpenConnection()) connection.Execute(sql, parameters);
        }

        /// <summary>
        /// Returns null when the order has no head row, which the last test relies on.
        /// </summary>
        private dynamic Head(int orderNo)
        {
            using (var connection = info.OpenConnection())
                return connection.QuerySingleOrDefault("SELECT * FROM t..mw_OrdreHead WHERE OrdreNr = @orderNo", new { orderNo });
        }

        [Fact]
        public void An_order_shows_its_MW_head_over_its_own_values_and_the_supervisors_in_MW()
        {
            // IsNameSet is 1 but IsDescriptionSet is 0, so the view model should show the head's
            // name and the order's own jobbBeskrivelse.
            Execute(@"INSERT INTO t..mw_OrdreHead (OrdreNr, Export, Exported, SupervisorId, Name, IsNameSet, Description, IsDescriptionSet, HourBudget)
                      VALUES (10, 0, 1, 2, 'Head name', 1, 'Head text', 0, 12.5)");

            // OrderNo is set in the initializer, and setting it is what loads the order.
            var viewModel = new TimMobileWorkerOrderTabWindowViewModel(info) { OrderNo = 10 };

            Assert.True(viewModel.OrderHeadExists);
            Assert.Equal(77, viewModel.ProjectNo);
            Assert.Equal("Head name", viewModel.OrderName);
            Assert.Equal("Fix the roof", viewModel.Description);
            Assert.Equal("Storgata 1", viewModel.Location);
            Assert.Equal(2, viewModel.Supervisor);
            Assert.False(viewModel.Export);
            Assert.True(viewModel.Exported);
            Assert.Equal(12.5m, viewModel.HourBudget);
            // Only employees 1 and 2 appear, after an empty "0:" entry. Employees 3 and 4 are left
            // out, as the constructor's registry rows describe.
            Assert.Equal(new[] { "0:", "1:Kari", "2:Ola" }, viewModel.OrderResponsibles.Select(r => r.EmployeeNumber + ":" + r.Name));
        }

        [Fact]
        public void Save_writes_the_head_back_and_touches_the_project()
        {
            // Order 10 starts without a head row, and loading creates one, so Save has a row to
            // update.
            var viewModel = new TimMobileWorkerOrderTabWindowViewModel(info) { OrderNo = 10 };
            viewModel.OrderName = "New name";
            viewModel.Supervisor = 1;
            viewModel.HourBudget = 50;

            viewModel.Save();

            var head = Head(10);
            Assert.Equal("New name", (string)head.Name);
            Assert.Equal(1, (int)head.SupervisorId);
            // An HourBudget of 50 gives a stored threshold of 40 here, which is four fifths of the
            // budget.
            Assert.Equal(40m, Convert.ToDecimal(head.NotificationThreshold));
            // Editing OrderName marks the name as set on the head.
            Assert.Equal(1, Convert.ToInt32(head.IsNameSet));
            // Project 77 is order 10's Dim1. It was inserted without LastEdit, so a non-null value
            // shows that Save touched it.
            using (var connection = info.OpenConnection())
                Assert.NotNull(connection.ExecuteScalar<DateTime?>("SELECT LastEdit FROM c..OrderContract WHERE ID = 77"));
        }

        [Fact]
        public void An_order_without_a_head_gets_one_at_once_with_the_default_export_and_the_seller_as_supervisor()
        {
            // No Save is called: the head for order 11 must come from loading alone.
            var viewModel = new TimMobileWorkerOrderTabWindowViewModel(info) { OrderNo = 11 };

            var head = Head(11);
            Assert.NotNull(head);
            // The new head's name is taken from the order's Kommentarer.
            Assert.Equal("Order eleven", (string)head.Name);
            Assert.Equal(1, Convert.ToInt32(head.Export));
            Assert.Equal(1, (int)head.SupervisorId);
            Assert.True(viewModel.OrderHeadExists);
        }

        [Fact]
        public void Save_after_a_failed_load_writes_nothing()
        {
            var viewModel = new TimMobileWorkerOrderTabWindowViewModel(info);
            var folder = info.DataSource;
            // With no DataSource the load for order 11 fails. The folder is restored before Save,
            // so an empty result shows Save skipped writing, not that it failed to connect.
            info.DataSource = null; // the database cannot be reached while order 11 loads
            viewModel.OrderNo = 11;
            info.DataSource = folder;

            viewModel.Save();

            // A null row also shows that the failed load created no head.
            Assert.Null(Head(11));
        }
    }
}

/*
 * Checks which dimension types each dimension setting use is offered, and that the cost center
 * group picker ends up with an empty list when the group call fails. The test reaches the manager
 * class by name through reflection: it builds it with the three settings and reads the Id of each
 * type it returns. The picker test first stores sync settings, then a bad group answer, and then
 * asks the view model for the groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dapper;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.DimensionSettings;
using Fennotor.Sync.MWW.DimensionSettings.CostCenter;
using Fennotor.Sync.MWW.DimensionSettings.Enums;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Model;
using Xunit;

namespace BackEnd.Tests.Wpf
{
    /// <summary>Dimension settings: the dimension types each setting window is offered (DimensionDataManager, which MainGUI builds), and the
    /// cost center group picker's list.</summary>
    public class DimensionSettingsTests : WpfTestBase
    {
        [Theory]
        [InlineData(DimensionMapMWItemEnum.CostCenter, new[] { 2, 4, 6 })]
        [InlineData(DimensionMapMWItemEnum.Departament, new[] { 2, 3, 6 })]
        [InlineData(DimensionMapMWItemEnum.Tag, new[] { 2, 5, 6 })]
        public void Each_use_is_offered_the_types_not_taken_by_the_other_uses(DimensionMapMWItemEnum use, int[] expected)
        {
            // Types 1 and 11 are inserted along with 2 to 6, yet no expected list holds them, so
            // the test also pins that those two are never offered.
            using (var cn = Info.OpenConnection())
                foreach (var id in new[] { 1, 2, 3, 4, 5, 6, 11 })
                    cn.Execute("INSERT INTO y..Dimensjonstype (ID, Navn) VALUES (@id, @navn)", new { id, navn = "Dim " + id });
            // Each of the other uses claims one type: tag 5, cost center 4, departament 3. For
            // CostCenter, 3 and 5 drop out and its own 4 stays, which with 2 and 6 gives { 2, 4, 6
            // }.
            var tags = new List<DimensionAsTagGroupIntegrationSettingModel> { new DimensionAsTagGroupIntegrationSettingModel { DimensionTypeId = 5 } };
            var costCenter = new DimensionAsCostCenterIntegrationSettingModel { DimensionTypeId = 4 };
            var departament = new DimensionAsDepartamentIntegrationSettingModel { DimensionTypeId = 3 };

            // GetType returns null if the class is renamed or moved, and CreateInstance then
            // throws; the constructor arguments must stay in this order.
            var managerType = typeof(MainGUI).Assembly.GetType("Fennotor.Sync.MWW.DimensionSettings.Helpers.DimensionDataManager");
            var manager = Activator.CreateInstance(managerType, new UniClientConnection(Info), tags, costCenter, departament);
            var types = (IEnumerable)managerType.GetMethod("GetAvailableDimensionTypes").Invoke(manager, new object[] { use });

            // Assert.Equal compares the sequences in order, so the types must come back sorted by
            // Id.
            Assert.Equal(expected, types.Cast<object>().Select(t => (int)t.GetType().GetProperty("Id").GetValue(t)));
        }

        [Fact]
        public void Cost_center_group_list_is_empty_when_MW_fails_to_give_it()
        {
            // Installed before the view model runs, so that a message box it shows on the error
            // path resolves to the in-memory assembly.
            WpfMessageBoxShim.Install();
            var settings = new StringWriter();
            // The stored connection info sets CompanyMwwGUID to the test folder, which is where
            // StoreFile puts the JSON answers.
            new XmlSerializer(typeof(MWWSyncConnectionInfo)).Serialize(settings, new MWWSyncConnectionInfo { CompanyMwwGUID = Dir });
            using (var cn = Info.OpenConnection())
                cn.Execute("INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo) VALUES (200, @xml)", new { xml = settings.ToString() });
            StoreFile("CostCenterGroups", ""); // not JSON: the MW stand-in answers the call with an error
            var viewModel = new DimensionAsCostCenterSelectMWGroupViewModel(new UniClientConnection(Info));

            viewModel.GetCostCenterGroups();

            // The failed call must leave an empty list rather than null or an exception.
            Assert.Empty(viewModel.CostCenterGroups);
        }
    }
}

/*
 * Opens modal windows for mapping dimensions to tag groups, to a cost center and to a department,
 * and hands back what each window produced. The constructor keeps the connection and the three
 * starting settings, and builds a DimensionDataManager over them. Each Start method asks that
 * manager for the dimension types offered for one mapping target. It then sets up its window with
 * the connection, those types and the starting setting, blocks on ShowDialog, and copies the
 * window's result into the matching public property. The private fields are never updated, so a
 * second call of the same Start method begins again from the constructor's values, not from the
 * previous result.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.DimensionSettings.Enums;
using Fennotor.Sync.MWW.DimensionSettings.Helpers;
using Fennotor.Sync.MWW.Global.Model;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW.DimensionSettings
{
    public class MainGUI
    {
        DimensionDataManager _dataManager;
        IUniClientConnection _connection;
        /// <summary>
        /// Starting settings given to the constructor; they seed every window and are never
        /// replaced by window results.
        /// </summary>
        private List<DimensionAsTagGroupIntegrationSettingModel> _dimensionTagGroupList;
        private DimensionAsCostCenterIntegrationSettingModel _dimensionAsCostCenter;
        private DimensionAsDepartamentIntegrationSettingModel _dimensionAsDepartament;

        /// <summary>
        /// Null until StartDimensionTypeAsTagConfiguration has run; after that it holds whatever
        /// the tag window exposes once it closes.
        /// </summary>
        public List<DimensionAsTagGroupIntegrationSettingModel> DimensionTagGroupList { get; protected set; }
        public DimensionAsCostCenterIntegrationSettingModel DimensionAsCostCenter { get; protected set; }
        public DimensionAsDepartamentIntegrationSettingModel DimensionAsDepartament { get; protected set; }

        public MainGUI(IUniClientConnection connection, List<DimensionAsTagGroupIntegrationSettingModel> dimensionTagGroupList, DimensionAsCostCenterIntegrationSettingModel dimensionAsCostCenter, DimensionAsDepartamentIntegrationSettingModel dimensionAsDepartament)
        {
            _connection = connection;
            _dimensionTagGroupList = dimensionTagGroupList;
            _dimensionAsCostCenter = dimensionAsCostCenter;
            _dimensionAsDepartament = dimensionAsDepartament;
            _dataManager = new DimensionDataManager(_connection, _dimensionTagGroupList, _dimensionAsCostCenter, _dimensionAsDepartament);
        }

        /// <summary>
        /// Only the tag window receives the integration host and API key, and both are assigned
        /// before Setup is called.
        /// </summary>
        public void StartDimensionTypeAsTagConfiguration(string inIntegrationHost, string apiKey)
        {
            var dimAsTagMainWindow = new DimensionAsTagMainWindow();
            dimAsTagMainWindow.IntegrationHost = inIntegrationHost;
            dimAsTagMainWindow.ApiKey = apiKey;
            var dimensionTypes = _dataManager.GetAvailableDimensionTypes(DimensionMapMWItemEnum.Tag);
            dimAsTagMainWindow.Setup(_connection, dimensionTypes, _dimensionTagGroupList);
            dimAsTagMainWindow.ShowDialog();
            DimensionTagGroupList = dimAsTagMainWindow.DimensionTagGroupList;
        }

        public void StartDimensionTypeAsCostCenterConfiguration()
        {
            var dimCostCenterMainWindow = new DimensionCostCenterMainWindow();
            var dimensionTypes = _dataManager.GetAvailableDimensionTypes(DimensionMapMWItemEnum.CostCenter);
            dimCostCenterMainWindow.Setup(_connection, dimensionTypes, _dimensionAsCostCenter);
            dimCostCenterMainWindow.ShowDialog();
            DimensionAsCostCenter = dimCostCenterMainWindow.DimensionAsCostCenter;
        }

        public void StartDimensionTypeAsDepartamentConfiguration()
        {
            var dimDepartamentMainWindow = new DimensionDepartamentMainWindow();
            var dimensionTypes = _dataManager.GetAvailableDimensionTypes(DimensionMapMWItemEnum.Departament);
            dimDepartamentMainWindow.Setup(_connection, dimensionTypes, _dimensionAsDepartament);
            dimDepartamentMainWindow.ShowDialog();
            DimensionAsDepartament = dimDepartamentMainWindow.DimensionAsDepartament;
        }
    }
}

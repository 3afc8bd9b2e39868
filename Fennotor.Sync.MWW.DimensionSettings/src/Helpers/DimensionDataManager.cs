/*
 * Loads the candidate dimension types from the ERP database once, then filters them so that each
 * mobile workforce item (cost center, department or tag group) is offered only the types not
 * already taken by the other two kinds. The constructor stores the current cost center and
 * department mappings and the tag group list, then runs the query. GetAvailableDimensionTypes
 * chains two of the three exclusion filters, depending on the requested item. A type mapped to the
 * item being edited stays in its own list, so the current choice remains selectable.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Model;
using Fennotor.Sync.MWW.DimensionSettings.Enums;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync.MWW.DimensionSettings.Models;

namespace Fennotor.Sync.MWW.DimensionSettings.Helpers
{
    class DimensionDataManager
    {
        private IUniClientConnection _conn;
        /// <summary>
        /// Cached query result, filled by GetDimensions; this class never modifies it afterwards.
        /// </summary>
        private List<DimensionTypeModel> _dimensionList;
        /// <summary>
        /// Either mapping may be null, and then its exclusion filter passes every type through.
        /// </summary>
        private DimensionAsCostCenterIntegrationSettingModel _dimensionAsCostCenter;
        private DimensionAsDepartamentIntegrationSettingModel _dimensionAsDepartament;
        private List<DimensionAsTagGroupIntegrationSettingModel> _dimensionTagGroupList;

        public DimensionDataManager(IUniClientConnection conn, List<DimensionAsTagGroupIntegrationSettingModel> dimensionTagGroupList, DimensionAsCostCenterIntegrationSettingModel dimensionAsCostCenter, DimensionAsDepartamentIntegrationSettingModel dimensionAsDepartament)
        {
            _conn = conn;
            _dimensionTagGroupList = dimensionTagGroupList;
            _dimensionAsCostCenter = dimensionAsCostCenter;
            _dimensionAsDepartament = dimensionAsDepartament;

            GetDimensions();
        }

        /// <summary>
        /// Example: types 2 to 5 are loaded, the cost center uses 3, the department uses 4 and one
        /// tag group uses 5. Asking for CostCenter removes 4 and 5 and returns 2 and 3. An enum
        /// value outside the three cases returns null. When no filter removes anything, the result
        /// is the cached list instance itself.
        /// </summary>
        public List<DimensionTypeModel> GetAvailableDimensionTypes(DimensionMapMWItemEnum type)
        {
            List<DimensionTypeModel> dimensionTypes = null;

            switch (type)
            {
                // Should not be available dimensions that are already in use by other MW items
                case DimensionMapMWItemEnum.CostCenter:
                    dimensionTypes = ExcludeDepartamentDimensions(_dimensionList);
                    dimensionTypes = ExcludeTagDimensions(dimensionTypes);
                    break;
                case DimensionMapMWItemEnum.Departament:
                    dimensionTypes = ExcludeCostCenterDimensions(_dimensionList);
                    dimensionTypes = ExcludeTagDimensions(dimensionTypes);
                    break;
                case DimensionMapMWItemEnum.Tag:
                    dimensionTypes = ExcludeCostCenterDimensions(_dimensionList);
                    dimensionTypes = ExcludeDepartamentDimensions(dimensionTypes);
                    break;
            }

            return dimensionTypes;
        }

        private void GetDimensions()
        {
            // Skips the query when the cache already has rows. An empty result leaves an empty
            // list, so a repeat call would query again.
            if (_dimensionList != null && _dimensionList.Count > 0)
                return;

            _dimensionList = new List<DimensionTypeModel>();

            string sql = "set dateformat	dmy;";
            sql += " select ID, Navn ";
            sql += " from y..Dimensjonstype ";
            // Only dimension type IDs 2 through 10 are candidates, and they are returned in
            // ascending ID order.
            sql += " where	ID between 2 and 10 ";
            sql += " order by ID asc;";

            DataTable dt = _conn.ExecuteDataTable(sql);
            foreach (DataRow dr in dt.Rows)
            {
                _dimensionList.Add(new DimensionTypeModel()
                {
                    Id = dr.Field<int>("ID"),
                    Name = dr.Field<string>("Navn")
                });
            }
        }

        private List<DimensionTypeModel> ExcludeCostCenterDimensions(List<DimensionTypeModel> items)
        {
            if (_dimensionAsCostCenter != null)
                return items.Where(t => { return t.Id != _dimensionAsCostCenter.DimensionTypeId; })
                    .ToList();

            return items;
        }

        private List<DimensionTypeModel> ExcludeDepartamentDimensions(List<DimensionTypeModel> items)
        {
            if (_dimensionAsDepartament != null)
                return items.Where(t => { return t.Id != _dimensionAsDepartament.DimensionTypeId; })
                    .ToList();

            return items;
        }

        private List<DimensionTypeModel> ExcludeTagDimensions(List<DimensionTypeModel> items)
        {
            // With no tag groups, the input list is returned unchanged. Otherwise every type whose
            // ID matches any tag group's DimensionTypeId is dropped, and the remaining types keep
            // their order.
            if (_dimensionTagGroupList.Count > 0)
            {
                List<DimensionTypeModel> filteredItems = new List<DimensionTypeModel>();

                foreach (var item in items)
                {
                    if (!_dimensionTagGroupList.Any(t => { return t.DimensionTypeId == item.Id; }))
                        filteredItems.Add(item);
                }

                return filteredItems;
            }

            return items;
        }
    }
}

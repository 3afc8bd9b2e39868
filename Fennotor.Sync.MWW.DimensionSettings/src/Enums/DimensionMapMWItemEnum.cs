/*
 * Names the workforce service item kinds that a dimension type can be mapped to.
 */
namespace Fennotor.Sync.MWW.DimensionSettings.Enums
{
    public enum DimensionMapMWItemEnum
    {
        Tag = 1,
        CostCenter = 2,
        Departament = 3
    }
}

/*
 * Plain dimension record: DimensionTypeId is required, while the ID, activity flag, parent and
 * cost-center key are nullable.
 */
namespace Fennotor.Import.MWW.Model
{
    public class DimensionModel
    {
        public int DimensionTypeId { get; set; }
        public int? DimensionId { get; set; }
        public string Name { get; set; }
        public bool? IsActive { get; set; }
        public int? ParentDimTall { get; set; }
        public int? CostCenterKey { get; set; }
    }
}

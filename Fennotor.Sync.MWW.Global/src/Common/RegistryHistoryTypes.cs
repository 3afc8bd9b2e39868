/*
 * Keys for reading and writing values in the history registry, one per kind of synced record.
 * Values are implicit except the first, so order fixes each number.
 */
namespace Fennotor.Sync.MWW.Global.Common
{
    /// <summary>
    /// Keys are used to set/get values for history registry.
    /// </summary>
    public enum RegistryHistoryTypes
    {
        /// <summary>
        /// Numbering starts at 1 and rises by one, so Supplier is 2 and OrderNote is 26. Inserting
        /// a member before another shifts every value after it.
        /// </summary>
        HourType = 1,
        Supplier,
        Employee,
        ProductGroup,
        Storage,
        Product,
        ProductSupplier,
        Order,
        OrderParticipant,
        OrderProduct,
        Hour,
        Customer,
        Stock,
        Attachment,
        Project,
        Position,
        DimensionTypeAsTag,
        Dimension,
        DepartmentToUserGroup,
        EmployeeAssignToUserGroup,
        CostCenterGroupAsDimension,
        CostCenterAsDimension,
        DepartamentAsDimension,
        OrganizationNumber,
        OrderProductRegistration,
        OrderNote
    }

}

/*
 * Holds the shapes of a purchase request draft and of work order lines. The draft combines a
 * header (name, business type, planned use time, department, urgency and status) with the source
 * business records and the requested lines. A separate line shape describes work order items.
 */
namespace Jalrinix.DeviceManagement.Purchase.Dtos
{
    /// <summary>A purchase-request draft: the work orders it is for and the merged lines.</summary>
    public class CreateUpdatePurchaseApplayDto
    {
        public string ApplayName { get; set; }
        /// <summary>
        /// Business type and Status are plain ints here, so the meaning of each number lives with
        /// whoever sets them.
        /// </summary>
        public int BusinessType { get; set; }
        public DateTime PlanUseTime { get; set; }
        public Guid? DepartmentId { get; set; }
        public string UrgencyLevel { get; set; }
        public int Status { get; set; }
        public List<CreateUpdatePurchaseApplayBusinessDto> Orders { get; set; }
        public List<CreateUpdatePurchaseApplayItemDto> Items { get; set; }
    }

    public class CreateUpdatePurchaseApplayBusinessDto
    {
        public Guid BusinessId { get; set; }
        public string BusinessNo { get; set; }
        public string BusinessName { get; set; }
    }

    public class CreateUpdatePurchaseApplayItemDto
    {
        public Guid ProductId { get; set; }
        public string ProductNo { get; set; }
        public string ProductName { get; set; }
        public string ProductSpec { get; set; }
        public decimal ApplayNumber { get; set; }
        public decimal ProductPrice { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Each requested line is tied both to a product and to a device by id, number and name.
        /// </summary>
        public Guid DeviceId { get; set; }
        public string DeviceNo { get; set; }
        public string DeviceName { get; set; }
    }

    public class WorkOrderItemDto
    {
        /// <summary>
        /// Nullable here, while request lines require a product id, so a work order line may arrive
        /// without a product.
        /// </summary>
        public Guid? ProductId { get; set; }
        public string ProductNo { get; set; }
        public string ProductName { get; set; }
        public string ProductSpec { get; set; }
        public decimal ProductNumber { get; set; }
        public decimal ProductPrice { get; set; }
    }
}

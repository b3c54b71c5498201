/*
 * Shapes the goods documents as trees: each header owns lists of detail rows, and details own
 * their movements or serial-number rows. Every child also repeats its parent's key. Child lists
 * start out empty, so an instance built in code can be filled without a null check, but the lists
 * typed as nullable can still be set to null. Delivery documents and entrance goods refer to each
 * other in both directions.
 */
namespace Dtos
{
    // Documents that move goods, as they travel between store and head office.

    public class OrderDto
    {
        public int OrderId { get; set; }
        public int? ContactId { get; set; }
        /// <summary>
        /// Named AlternativeAddressesId, which matches the AlternativeAddress entity's key rather
        /// than AlternativeAddressDto's AlternativeAddressId. The two are therefore paired by
        /// meaning, not by identical names.
        /// </summary>
        public int? AlternativeAddressesId { get; set; }
        public bool? IsFinalCustomer { get; set; }
        public DateTime? OrderDate { get; set; }
        public int? ReceivedState { get; set; }
        public int? CreateStoreId { get; set; }
        public int? DeliveryStoreId { get; set; }
        /// <summary>
        /// A second contact id beside ContactId. The two are separate values and need not match.
        /// </summary>
        public int? CreateContactId { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Typed nullable yet defaulted to an empty list, so readers still need a null check when a
        /// sender sets it to null.
        /// </summary>
        public List<OrderDetailDto>? OrderDetails { get; set; } = new();
        public List<OrderActionDto>? OrderActions { get; set; } = new();
    }

    public class OrderDetailDto
    {
        public int OrderDetailId { get; set; }
        public int OrderId { get; set; }
        public int StyleId { get; set; }
        /// <summary>
        /// Counts whole units here, while MovementDto.Quantity and the dispatched quantities are
        /// decimal.
        /// </summary>
        public int? Quantity { get; set; }
    }

    public class OrderActionDto
    {
        public int OrderActionId { get; set; }
        public int OrderId { get; set; }
    }

    public class DeliveryDocumentDto
    {
        public int DeliveryDocumentId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? DeleteTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public List<DeliveryDocumentDetailDto> DeliveryDocumentDetails { get; set; } = new();
        /// <summary>
        /// Each EntranceGoodDto here can point back through its DeliveryDocument property. A fully
        /// filled graph is therefore cyclic, and any recursive walk must stop on one side.
        /// </summary>
        public List<EntranceGoodDto> EntranceGoods { get; set; } = new();
    }

    public class DeliveryDocumentDetailDto
    {
        public int DeliveryDocumentDetailsId { get; set; }
        public int DeliveryDocumentId { get; set; }
        public List<DeliveryDocumentSnDto> DeliveryDocumentSns { get; set; } = new();
        /// <summary>
        /// This list and the next hold the same MovementDto type. Which list a movement sits in is
        /// not stored in the movement itself, whose DeliveryDocumentDetailsId and
        /// EntranceGoodsDeliveryDetailId are separate nullable fields.
        /// </summary>
        public List<MovementDto> MovementDeliveryDocumentDetails { get; set; } = new();
        public List<MovementDto> MovementEntranceGoodsDeliveryDetails { get; set; } = new();
    }

    public class DeliveryDocumentSnDto
    {
        public int DeliveryDocumentSnId { get; set; }
        public int DeliveryDocumentDetailId { get; set; }
    }

    public class EntranceGoodDto
    {
        public int EntranceGoodsId { get; set; }
        public int? StoreId { get; set; }
        public int? SourceSupplierId { get; set; }
        /// <summary>
        /// Nullable, so goods can be recorded with no delivery document. The id and the nested
        /// DeliveryDocument are independent, and either can be missing.
        /// </summary>
        public int? DeliveryDocumentId { get; set; }
        public DeliveryDocumentDto? DeliveryDocument { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public List<EntranceGoodsOrderDetailDto> EntranceGoodsOrderDetails { get; set; } = new();
    }

    public class EntranceGoodsOrderDetailDto
    {
        public int EntranceGoodsOrderDetailId { get; set; }
        public int EntranceGoodId { get; set; }
        public List<MovementDto> Movements { get; set; } = new();
    }

    public class StoreOrderDto
    {
        public int StoreOrderId { get; set; }
        public int? StoreId { get; set; }
        public int? CreateStoreId { get; set; }
        public int? PurchaseOrderId { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public DateTime? StoreCertifyTime { get; set; }
        public List<StoreOrderDetailDto> StoreOrderDetails { get; set; } = new();
        /// <summary>
        /// Holds the same element type as StoreOrderDetails, so the two lists differ only by the
        /// property that holds them.
        /// </summary>
        public List<StoreOrderDetailDto> StyleOrderSizeProducts { get; set; } = new();
    }

    public class StoreOrderDetailDto
    {
        public int StoreOrderDetailId { get; set; }
        public int StoreOrderId { get; set; }
        public int StyleId { get; set; }
        public decimal? DispatchedQuantity { get; set; }
    }

    public class BuyerPlanDto
    {
        public int BuyerPlanId { get; set; }
    }

    public class PurchaseOrderDto
    {
        /// <summary>
        /// PurchaseOrderProductDto.PurchaseOrderGuid refers to this Guid, not to PurchaseOrderId.
        /// The int id sits beside it and plays no part in linking the children shown here.
        /// </summary>
        public Guid PurchaseOrderGuid { get; set; }
        public int PurchaseOrderId { get; set; }
        public int? StoreId { get; set; }
        public int? BuyerPlanId { get; set; }
        public BuyerPlanDto? BuyerPlan { get; set; }
        public int? PurchaseOrderStateId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferDate { get; set; }
        public List<PurchaseOrderProductDto>? PurchaseOrderProducts { get; set; } = new();
    }

    public class PurchaseOrderProductDto
    {
        public Guid PurchaseOrderProductGuid { get; set; }
        public Guid PurchaseOrderGuid { get; set; }
        public List<PurchaseOrderStyleDto>? PurchaseOrderStyles { get; set; } = new();
    }

    public class PurchaseOrderStyleDto
    {
        public Guid PurchaseOrderStyleGuid { get; set; }
        /// <summary>
        /// Points up to its product by Guid, so a style row two levels down reaches its purchase
        /// order only through PurchaseOrderProductDto.
        /// </summary>
        public Guid PurchaseOrderProductGuid { get; set; }
        public int StyleId { get; set; }
        public decimal? DispatchedQuantity { get; set; }
    }

    public class InventoryDto
    {
        public int InventoryId { get; set; }
        public List<InventoryDetailDto> InventoryDetails { get; set; } = new();
        /// <summary>
        /// Details and containers are sibling lists under the inventory. Both refer back by
        /// InventoryId and not to each other.
        /// </summary>
        public List<InventoryContainerDto> InventoryContainers { get; set; } = new();
    }

    public class InventoryDetailDto
    {
        public int InventoryDetailId { get; set; }
        public int InventoryId { get; set; }
    }

    public class InventoryContainerDto
    {
        public int InventoryContainerId { get; set; }
        public int InventoryId { get; set; }
    }

    public class InvoiceDto
    {
        public int InvoiceId { get; set; }
        public int? ContactId { get; set; }
        public List<InvoiceDetailDto> InvoiceDetails { get; set; } = new();
    }

    public class InvoiceDetailDto
    {
        public int InvoiceDetailId { get; set; }
        public int InvoiceId { get; set; }
    }
}

/*
 * Holds the plain data classes for documents that move goods. Each header has an int or Guid key
 * and owns child lists whose rows point back by that key, such as OrderDetail.OrderId or
 * PurchaseOrderStyle.PurchaseOrderProductGuid. Every child list starts empty, so a new header can
 * take lines without a null check. The nullable time members stay null until something sets them.
 * MappingProfile copies these classes to or from DTOs by matching member names.
 */
namespace Entities.Entities
{
    // Documents that move goods: work orders, deliveries, store and purchase orders, inventories
    // and invoices.

    public class Order
    {
        public int OrderId { get; set; }
        /// <summary>
        /// ContactId and CreateContactId are separate nullable keys. Only the second has an object
        /// beside it, CreateContact, which is copied through the Contact map when present.
        /// </summary>
        public int? ContactId { get; set; }
        public int? AlternativeAddressesId { get; set; }
        /// <summary>
        /// A bool? keeps three states, so an order that never had this value set reads null rather
        /// than false.
        /// </summary>
        public bool? IsFinalCustomer { get; set; }
        public DateTime? OrderDate { get; set; }
        public int? ReceivedState { get; set; }
        public int? CreateStoreId { get; set; }
        public int? DeliveryStoreId { get; set; }
        public int? CreateContactId { get; set; }
        public Contact? CreateContact { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// OrderDetail and OrderAction rows point back through a non-nullable OrderId. A line
        /// therefore always names an order, and that id is 0 until one is assigned.
        /// </summary>
        public List<OrderDetail> OrderDetails { get; set; } = new();
        public List<OrderAction> OrderActions { get; set; } = new();
    }

    public class OrderDetail
    {
        public int OrderDetailId { get; set; }
        public int OrderId { get; set; }
        public int StyleId { get; set; }
        /// <summary>
        /// Quantity is in whole units here, while dispatched quantities on store and purchase order
        /// lines are decimal?, so moving a value between them needs a conversion.
        /// </summary>
        public int? Quantity { get; set; }
    }

    public class OrderAction
    {
        public int OrderActionId { get; set; }
        public int OrderId { get; set; }
    }

    public class DeliveryDocument
    {
        public int DeliveryDocumentId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? DeleteTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// Detail rows point back through the non-nullable DeliveryDocumentId. EntranceGoods is the
        /// other side of EntranceGood.DeliveryDocumentId, which is nullable, so a goods entrance
        /// can exist with no document.
        /// </summary>
        public List<DeliveryDocumentDetail> DeliveryDocumentDetails { get; set; } = new();
        public List<EntranceGood> EntranceGoods { get; set; } = new();
    }

    public class DeliveryDocumentDetail
    {
        public int DeliveryDocumentDetailsId { get; set; }
        public int DeliveryDocumentId { get; set; }
        public List<DeliveryDocumentSn> DeliveryDocumentSns { get; set; } = new();
        /// <summary>
        /// A detail reaches Movement rows through two lists. Their names echo Movement's two keys,
        /// DeliveryDocumentDetailsId and EntranceGoodsDeliveryDetailId, so one movement can sit
        /// under a detail by either link.
        /// </summary>
        public List<Movement> MovementDeliveryDocumentDetails { get; set; } = new();
        public List<Movement> MovementEntranceGoodsDeliveryDetails { get; set; } = new();
    }

    public class DeliveryDocumentSn
    {
        public int DeliveryDocumentSnId { get; set; }
        public int DeliveryDocumentDetailId { get; set; }
    }

    public class EntranceGood
    {
        public int EntranceGoodsId { get; set; }
        public int? StoreId { get; set; }
        public int? SourceSupplierId { get; set; }
        public int? DeliveryDocumentId { get; set; }
        /// <summary>
        /// EntranceGood holds both the key and the DeliveryDocument object, and DeliveryDocument
        /// lists its EntranceGoods. Walking both navigations from either side therefore goes round
        /// in a circle unless one side is cut.
        /// </summary>
        public DeliveryDocument? DeliveryDocument { get; set; }
        public DateTime? CertifyTime { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public List<EntranceGoodsOrderDetail> EntranceGoodsOrderDetails { get; set; } = new();
    }

    public class EntranceGoodsOrderDetail
    {
        public int EntranceGoodsOrderDetailId { get; set; }
        public int EntranceGoodId { get; set; }
        public List<Movement> Movements { get; set; } = new();
    }

    public class StoreOrder
    {
        public int StoreOrderId { get; set; }
        public int? StoreId { get; set; }
        public int? CreateStoreId { get; set; }
        /// <summary>
        /// This points at PurchaseOrder's int PurchaseOrderId, not at its Guid, so a store order is
        /// matched to a purchase order by the integer alone.
        /// </summary>
        public int? PurchaseOrderId { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public DateTime? StoreCertifyTime { get; set; }
        public DateTime? TransferredTime { get; set; }
        public List<StoreOrderDetail> StoreOrderDetails { get; set; } = new();
        /// <summary>
        /// The sizes of each style that head office dispatches for the order; carried from the
        /// DTO, not stored.
        /// </summary>
        public List<StoreOrderDetail> StyleOrderSizeProducts { get; set; } = new();
    }

    public class StoreOrderDetail
    {
        public int StoreOrderDetailId { get; set; }
        public int StoreOrderId { get; set; }
        public int StyleId { get; set; }
        public decimal? DispatchedQuantity { get; set; }
    }

    public class BuyerPlan
    {
        public int BuyerPlanId { get; set; }
    }

    public class PurchaseOrder
    {
        /// <summary>
        /// A purchase order has both a Guid and an int key. Its products, and their styles, link
        /// back by Guid (PurchaseOrderGuid, then PurchaseOrderProductGuid) rather than by the int.
        /// </summary>
        public Guid PurchaseOrderGuid { get; set; }
        public int PurchaseOrderId { get; set; }
        public int? StoreId { get; set; }
        public int? BuyerPlanId { get; set; }
        public int? PurchaseOrderStateId { get; set; }
        /// <summary>
        /// The state is reachable both by id and as an object carrying its Code. The object is only
        /// present when something fills it, so reading Code needs a null check.
        /// </summary>
        public PurchaseOrderState? PurchaseOrderState { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferDate { get; set; }
        public DateTime? TransferTime { get; set; }
        public List<PurchaseOrderProduct> PurchaseOrderProducts { get; set; } = new();
    }

    public class PurchaseOrderProduct
    {
        public Guid PurchaseOrderProductGuid { get; set; }
        public Guid PurchaseOrderGuid { get; set; }
        public List<PurchaseOrderStyle> PurchaseOrderStyles { get; set; } = new();
    }

    public class PurchaseOrderStyle
    {
        public Guid PurchaseOrderStyleGuid { get; set; }
        public Guid PurchaseOrderProductGuid { get; set; }
        public int StyleId { get; set; }
        public decimal? DispatchedQuantity { get; set; }
    }

    public class Inventory
    {
        public int InventoryId { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// Detail and container rows each point back by InventoryId. MappingProfile maps Inventory
        /// and both child types only toward their DTOs.
        /// </summary>
        public List<InventoryDetail> InventoryDetails { get; set; } = new();
        public List<InventoryContainer> InventoryContainers { get; set; } = new();
    }

    public class InventoryDetail
    {
        public int InventoryDetailId { get; set; }
        public int InventoryId { get; set; }
    }

    public class InventoryContainer
    {
        public int InventoryContainerId { get; set; }
        public int InventoryId { get; set; }
    }

    public class Invoice
    {
        public int InvoiceId { get; set; }
        public int? ContactId { get; set; }
        public DateTime? TransferTime { get; set; }
        /// <summary>
        /// Detail rows point back by InvoiceId. Like Inventory, the invoice and its details map
        /// only toward DTOs.
        /// </summary>
        public List<InvoiceDetail> InvoiceDetails { get; set; } = new();
    }

    public class InvoiceDetail
    {
        public int InvoiceDetailId { get; set; }
        public int InvoiceId { get; set; }
    }
}

/*
 * Declares the till-side records. A Receipt owns its discounts, payments and Movements; a
 * StoreDayClose owns its money movements and VAT rows; a Movement owns its serial numbers and
 * discounts; and there are voucher rows. Movement is the shared stock line: its nullable source
 * keys let one class stand for a receipt line, a delivery line, a goods entrance or an inventory
 * count. MappingProfile maps most of these types to DTOs, some of them both ways.
 */
namespace Entities.Entities
{
    // What the tills record: receipts, day closes, stock movements and vouchers.

    public class Receipt
    {
        public int ReceiptId { get; set; }
        public int? StoreId { get; set; }
        public int? ContactId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public DateTime? SyncDateTime { get; set; }
        /// <summary>
        /// IsSynchronized is a plain bool and starts false on a new receipt, while SyncDateTime
        /// stays null until set.
        /// </summary>
        public bool IsSynchronized { get; set; }
        public DateTime? TransferredTime { get; set; }
        public List<ReceiptDiscount> ReceiptDiscounts { get; set; } = new();
        public List<ReceiptPayment> ReceiptPayments { get; set; } = new();
        /// <summary>
        /// Movements point back through Movement.ReceiptId, which is nullable, so a Movement row
        /// can exist without any receipt.
        /// </summary>
        public List<Movement> Movements { get; set; } = new();
    }

    public class ReceiptDiscount
    {
        public int ReceiptDiscountId { get; set; }
        public int ReceiptId { get; set; }
    }

    public class ReceiptPayment
    {
        public int ReceiptPaymentId { get; set; }
        public int ReceiptId { get; set; }
    }

    public class StoreDayClose
    {
        public int StoreDayCloseId { get; set; }
        public int? StoreId { get; set; }
        public bool? TranServerLocalNullTypetax1 { get; set; }
        public bool? ProcessTran { get; set; }
        public int? PosFiscalInvoice { get; set; }
        public DateTime? TransferTime { get; set; }
        public List<MoneyMovement> MoneyMovements { get; set; } = new();
        public List<StoreDayCloseVat> StoreDayCloseVats { get; set; } = new();
    }

    public class StoreDayCloseVat
    {
        public int StoreDayCloseVatId { get; set; }
        public int StoreDayCloseId { get; set; }
    }

    public class MoneyMovement
    {
        public int MoneyMovementId { get; set; }
        public int? StoreId { get; set; }
        /// <summary>
        /// StoreDayCloseId is nullable, so a money movement can be stored before any day close
        /// claims it.
        /// </summary>
        public int? StoreDayCloseId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class Movement : IModifyTime
    {
        public int MovementId { get; set; }
        public int? StoreId { get; set; }
        public string? ProductId { get; set; }
        public int? ColorId { get; set; }
        public int? SizeClassId { get; set; }
        /// <summary>
        /// Quantity is a decimal?, so a movement can carry fractional amounts and can also leave
        /// the quantity null.
        /// </summary>
        public decimal? Quantity { get; set; }
        public bool? UseCost { get; set; }
        public bool? VatCost { get; set; }
        /// <summary>
        /// Each source key is nullable, and nothing in the class stops more than one being set. A
        /// movement from a receipt fills ReceiptId and can leave the delivery, entrance and
        /// inventory keys null.
        /// </summary>
        public int? ReceiptId { get; set; }
        public int? DeliveryDocumentDetailsId { get; set; }
        public int? EntranceGoodsDeliveryDetailId { get; set; }
        public int? EntranceGoodsOrderDetailId { get; set; }
        public int? InventoryId { get; set; }
        public int? RelatedClientId { get; set; }
        /// <summary>
        /// ModifyTime is the member that makes Movement an IModifyTime, so it can be read as a
        /// change time through that interface.
        /// </summary>
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferredTime { get; set; }
        public List<MovementSn> MovementSns { get; set; } = new();
        public List<MovementDiscount> MovementDiscounts { get; set; } = new();
    }

    public class MovementSn
    {
        public int MovementSnId { get; set; }
        public int MovementId { get; set; }
    }

    public class MovementDiscount
    {
        public int MovementDiscountId { get; set; }
        public int MovementId { get; set; }
    }

    public class MovementsToDownload
    {
        /// <summary>
        /// Holds only a movement id and a time, not the movement itself.
        /// </summary>
        public int MovementId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class Voucher
    {
        public string VoucherCode { get; set; } = string.Empty;
    }

    public class VoucherMovement
    {
        /// <summary>
        /// VoucherMovement is keyed by a Guid and reaches its voucher through VoucherCode, matched
        /// by string against Voucher.VoucherCode. That code may be null.
        /// </summary>
        public Guid MovementGuid { get; set; }
        public string? VoucherCode { get; set; }
        public bool? IsOnline { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}

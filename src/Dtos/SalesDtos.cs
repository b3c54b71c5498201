/*
 * Shapes till data as headers that own their detail lists. A receipt owns discounts, payments and
 * movements; a day close owns money movements and its VAT rows; a movement owns serials and
 * discounts. Each child repeats its parent's key, and every child list starts empty and is
 * declared non-nullable.
 */
namespace Dtos
{
    // What the tills record, as the store sends it.

    public class ReceiptDto
    {
        public int ReceiptId { get; set; }
        public int? StoreId { get; set; }
        public int? ContactId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public List<ReceiptDiscountDto> ReceiptDiscounts { get; set; } = new();
        public List<ReceiptPaymentDto> ReceiptPayments { get; set; } = new();
        /// <summary>
        /// MovementDto also holds its own nullable ReceiptId, and nothing here keeps that id equal
        /// to this receipt's ReceiptId.
        /// </summary>
        public List<MovementDto> Movements { get; set; } = new();
    }

    public class ReceiptDiscountDto
    {
        public int ReceiptDiscountId { get; set; }
        public int ReceiptId { get; set; }
    }

    public class ReceiptPaymentDto
    {
        public int ReceiptPaymentId { get; set; }
        public int ReceiptId { get; set; }
    }

    public class StoreDayCloseDto
    {
        public int StoreDayCloseId { get; set; }
        public int? StoreId { get; set; }
        public bool? TranServerLocalNullTypetax1 { get; set; }
        public bool? ProcessTran { get; set; }
        public int? PosFiscalInvoice { get; set; }
        public List<MoneyMovementDto> MoneyMovements { get; set; } = new();
        public List<StoreDayCloseVatDto> StoreDayCloseVats { get; set; } = new();
    }

    public class StoreDayCloseVatDto
    {
        public int StoreDayCloseVatId { get; set; }
        public int StoreDayCloseId { get; set; }
    }

    public class MoneyMovementDto
    {
        public int MoneyMovementId { get; set; }
        public int? StoreId { get; set; }
        /// <summary>
        /// Nullable, unlike StoreDayCloseVatDto.StoreDayCloseId, so a money movement can exist
        /// outside any day close.
        /// </summary>
        public int? StoreDayCloseId { get; set; }
    }

    public class MovementDto
    {
        public int MovementId { get; set; }
        public int? StoreId { get; set; }
        public string? ProductId { get; set; }
        public int? ColorId { get; set; }
        public int? SizeClassId { get; set; }
        public decimal? Quantity { get; set; }
        public bool? UseCost { get; set; }
        public bool? VatCost { get; set; }
        /// <summary>
        /// ReceiptId and the four ids after it are all nullable and independent. The type therefore
        /// allows a movement tied to none, one or several of a receipt, a delivery detail, an
        /// entrance-goods detail or an inventory.
        /// </summary>
        public int? ReceiptId { get; set; }
        public int? DeliveryDocumentDetailsId { get; set; }
        public int? EntranceGoodsDeliveryDetailId { get; set; }
        public int? EntranceGoodsOrderDetailId { get; set; }
        public int? InventoryId { get; set; }
        public int? RelatedClientId { get; set; }
        public DateTime? ModifyTime { get; set; }
        public List<MovementSnDto> MovementSns { get; set; } = new();
        public List<MovementDiscountDto> MovementDiscounts { get; set; } = new();
    }

    public class MovementSnDto
    {
        public int MovementSnId { get; set; }
        public int MovementId { get; set; }
    }

    public class MovementDiscountDto
    {
        public int MovementDiscountId { get; set; }
        public int MovementId { get; set; }
    }

    public class MovementsToDownloadDto
    {
        /// <summary>
        /// Carries only the movement id, with none of the movement's data.
        /// </summary>
        public int MovementId { get; set; }
    }

    public class VoucherDto
    {
        public string VoucherCode { get; set; } = string.Empty;
    }

    public class VoucherMovementDto
    {
        public Guid MovementGuid { get; set; }
        /// <summary>
        /// A nullable string matching VoucherDto's string key VoucherCode. The movement itself is
        /// keyed by MovementGuid.
        /// </summary>
        public string? VoucherCode { get; set; }
        public bool? IsOnline { get; set; }
    }
}

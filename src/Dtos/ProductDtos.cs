/*
 * Flat shapes for catalogue data: products keyed by a string ProductId, styles keyed by an int,
 * and the price list, promotion, template and container rows that refer to them. Child rows point
 * to their parent through an id field. Only ItemTemplateDto and ProductContainerDto also carry
 * their details as nested lists.
 */
namespace Dtos
{
    // The catalogue as head office sends it.

    public class ProductDto
    {
        /// <summary>
        /// A string key that starts empty. The ProductId fields on styles, features, suppliers,
        /// images and price list details are nullable strings of the same kind.
        /// </summary>
        public string ProductId { get; set; } = string.Empty;
        public string? ExternalCode { get; set; }
        public string? Name { get; set; }
        public int? DistributionStoreClusterId { get; set; }
        public int? CreateCompanyId { get; set; }
        /// <summary>
        /// Raw image bytes carried inline in the record, as ProductImageDto.ProductImageIcon also
        /// does.
        /// </summary>
        public byte[]? ImageIcon { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class StyleDto
    {
        public int StyleId { get; set; }
        public string? ProductId { get; set; }
        public string? ExternalCode { get; set; }
        /// <summary>
        /// A required int beside the int StyleId key, so a style carries both. SizeId and ColorId
        /// are optional.
        /// </summary>
        public int StyleCode { get; set; }
        public int? SizeId { get; set; }
        public int? ColorId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class StyleBarcodeDto
    {
        /// <summary>
        /// The barcode string is the key and starts empty. Nothing here stops several barcodes from
        /// naming the same StyleId.
        /// </summary>
        public string Barcode { get; set; } = string.Empty;
        public int StyleId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class ProductFeatureDto
    {
        public int ProductFeatureId { get; set; }
        public string? ProductId { get; set; }
    }

    public class ProductSupplierDto
    {
        public int ProductSupplierId { get; set; }
        public string? ProductId { get; set; }
    }

    public class ProductImageDto
    {
        public int ProductImageId { get; set; }
        public string? ProductId { get; set; }
        public byte[]? ProductImageIcon { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class PriceListDto
    {
        public int PriceListId { get; set; }
    }

    public class PriceListsDetailDto
    {
        public int PriceListDetailId { get; set; }
        public int PriceListId { get; set; }
        public string? ProductId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class B2bpriceListDto
    {
        public int B2bpriceListId { get; set; }
    }

    public class B2bpriceListDetailDto
    {
        public int B2bpriceListDetailId { get; set; }
        public int B2bpriceListId { get; set; }
    }

    public class B2cpriceListDto
    {
        public int B2cpriceListId { get; set; }
    }

    public class PromotionDto
    {
        public int PromotionId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class PromotionDetailDto
    {
        public int PromotionDetailId { get; set; }
        public int PromotionId { get; set; }
    }

    /// <summary>
    /// Has no id of its own: a row is the pairing of one promotion with one store.
    /// </summary>
    public class PromotionStoreDto
    {
        public int PromotionId { get; set; }
        public int StoreId { get; set; }
    }

    public class PromotionDetailsExcludedDto
    {
        public int PromotionDetailExcludedId { get; set; }
        public int PromotionId { get; set; }
    }

    public class ReorderPointDto
    {
        public int ReorderPointId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class ItemTemplateDto
    {
        public int ItemTemplateId { get; set; }
        public string? Name { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Nullable but defaulted to an empty list. Each detail repeats the parent id in a nullable
        /// ItemTemplateId.
        /// </summary>
        public List<ItemTemplateDetailDto>? ItemTemplateDetails { get; set; } = new();
    }

    public class ItemTemplateDetailDto
    {
        public int ItemTemplateDetailId { get; set; }
        public int? ItemTemplateId { get; set; }
        public int? ItemTemplateDetailPrinting { get; set; }
    }

    public class ProductContainerDto
    {
        public int ProductContainerId { get; set; }
        public int? StoreId { get; set; }
        public int? ProductContainerTypeId { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Starts empty and is not nullable. Each detail repeats the container's id in a required
        /// ProductContainerId.
        /// </summary>
        public List<ProductContainerDetailDto> ProductContainerDetails { get; set; } = new();
    }

    public class ProductContainerDetailDto
    {
        public int ProductContainerDetailId { get; set; }
        public int ProductContainerId { get; set; }
    }
}

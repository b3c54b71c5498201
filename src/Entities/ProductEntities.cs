/*
 * Defines the catalogue's data classes: a Product keyed by a string ProductId, and its Styles,
 * each with an int StyleId and naming its ProductId, Size and Color. Barcodes point at a StyleId,
 * and price list, promotion, template and container rows hang off their parents by key. Promotion
 * implements ILastUpdateTime and ReorderPoint implements IModifyTime, so code written against
 * those interfaces can read their newest change time without knowing the class. The classes hold
 * data only and are mostly filled from head office DTOs by MappingProfile.
 */
namespace Entities.Entities
{
    // The catalogue: products, their styles and barcodes, prices and promotions.

    public class Product
    {
        /// <summary>
        /// ProductId starts as an empty string, not null, so every Product has a non-null key. The
        /// members on Style, ProductFeature, ProductSupplier, ProductImage and PriceListsDetail
        /// that point at it are string? and may be null.
        /// </summary>
        public string ProductId { get; set; } = string.Empty;
        public string? ExternalCode { get; set; }
        public string? Name { get; set; }
        public int? DistributionStoreClusterId { get; set; }
        public int? CreateCompanyId { get; set; }
        public byte[]? ImageIcon { get; set; }
        public DateTime? ModifyTime { get; set; }
        /// <summary>
        /// Product carries both ModifyTime and LastUpdateTime but implements neither interface, so
        /// code that picks rows through ILastUpdateTime or IModifyTime does not see it.
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }
        public DateTime? SyncDateTime { get; set; }
        /// <summary>
        /// IsSynchronized is a plain bool, so a new Product starts false, while SyncDateTime stays
        /// null until set.
        /// </summary>
        public bool IsSynchronized { get; set; }
    }

    public class Style
    {
        public int StyleId { get; set; }
        public string? ProductId { get; set; }
        public string? ExternalCode { get; set; }
        /// <summary>
        /// StyleCode is a non-nullable int kept apart from the StyleId key, so a style built
        /// without one holds 0.
        /// </summary>
        public int StyleCode { get; set; }
        public int? SizeId { get; set; }
        /// <summary>
        /// Size and Color are each reachable by a nullable id and by an object. The object is null
        /// unless something fills it, even when the id is set.
        /// </summary>
        public Size? Size { get; set; }
        public int? ColorId { get; set; }
        public Color? Color { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class StyleBarcode
    {
        /// <summary>
        /// The barcode string itself is the key and defaults to empty. A style with several
        /// barcodes has one row per barcode, each naming its StyleId.
        /// </summary>
        public string Barcode { get; set; } = string.Empty;
        public int StyleId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class ProductFeature
    {
        public int ProductFeatureId { get; set; }
        public string? ProductId { get; set; }
    }

    public class ProductSupplier
    {
        public int ProductSupplierId { get; set; }
        public string? ProductId { get; set; }
    }

    public class ProductImage
    {
        public int ProductImageId { get; set; }
        public string? ProductId { get; set; }
        public byte[]? ProductImageIcon { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class PriceList
    {
        public int PriceListId { get; set; }
    }

    public class PriceListsDetail
    {
        public int PriceListDetailId { get; set; }
        public int PriceListId { get; set; }
        public string? ProductId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class B2bpriceList
    {
        public int B2bpriceListId { get; set; }
    }

    public class B2bpriceListDetail
    {
        public int B2bpriceListDetailId { get; set; }
        public int B2bpriceListId { get; set; }
    }

    public class B2cpriceList
    {
        public int B2cpriceListId { get; set; }
    }

    public class Promotion : ILastUpdateTime
    {
        public int PromotionId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public List<PromotionDetail> PromotionDetails { get; set; } = new();
        public List<PromotionStore> PromotionStores { get; set; } = new();
    }

    public class PromotionDetail
    {
        public int PromotionDetailId { get; set; }
        public int PromotionId { get; set; }
    }

    public class PromotionStore
    {
        /// <summary>
        /// PromotionStore holds only the two ids, so one row stands for one store in one promotion,
        /// and the pair is all that tells rows apart.
        /// </summary>
        public int PromotionId { get; set; }
        public int StoreId { get; set; }
    }

    public class PromotionDetailsExcluded
    {
        public int PromotionDetailExcludedId { get; set; }
        public int PromotionId { get; set; }
    }

    public class ReorderPoint : IModifyTime
    {
        public int ReorderPointId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class ItemTemplate
    {
        public int ItemTemplateId { get; set; }
        public string? Name { get; set; }
        public DateTime? ModifyTime { get; set; }
        public List<ItemTemplateDetail> ItemTemplateDetails { get; set; } = new();
    }

    public class ItemTemplateDetail
    {
        public int ItemTemplateDetailId { get; set; }
        /// <summary>
        /// ItemTemplateId is nullable, so a detail row can exist with no template. A template
        /// reaches its rows through ItemTemplateDetails.
        /// </summary>
        public int? ItemTemplateId { get; set; }
        public int? ItemTemplateDetailPrinting { get; set; }
    }

    public class ProductContainer
    {
        public int ProductContainerId { get; set; }
        public int? StoreId { get; set; }
        /// <summary>
        /// The type is held both as a nullable id and as an object. That object carries
        /// IsSyncEnabled, which is itself nullable.
        /// </summary>
        public int? ProductContainerTypeId { get; set; }
        public ProductContainerType? ProductContainerType { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
        public List<ProductContainerDetail> ProductContainerDetails { get; set; } = new();
    }

    public class ProductContainerDetail
    {
        public int ProductContainerDetailId { get; set; }
        public int ProductContainerId { get; set; }
    }
}

/*
 * Flat reference tables, most holding only their key and, for some, a Name or Code. Keys are
 * mostly ints, but most security types use a Guid Oid, CompanyTypeDto uses a string Code,
 * FidelityCardTypeDto uses a Guid, and one table pairs two ids instead of having one. Key names do
 * not always follow the type name, so code that maps these types has to take each key as declared.
 */
namespace Dtos
{
    // Reference tables as head office sends them.

    public class WarehouseTypeDto
    {
        /// <summary>
        /// The only field is the int key. Many types below share this one-key shape and differ only
        /// in name.
        /// </summary>
        public int WarehouseTypeId { get; set; }
    }

    public class BarcodeTypeDto
    {
        public int BarcodeTypeId { get; set; }
    }

    public class AccountTypeDto
    {
        public int AccountTypeId { get; set; }
    }

    public class CauseGroupDto
    {
        public int CauseGroupId { get; set; }
        public string? Name { get; set; }
    }

    public class CauseDto
    {
        /// <summary>
        /// CauseDto carries no CauseGroupId, so a cause cannot be tied to its group from this type
        /// alone.
        /// </summary>
        public int CauseId { get; set; }
        public string? Name { get; set; }
    }

    public class CurrencyDto
    {
        public int CurrencyId { get; set; }
    }

    public class CurrenciesRateDto
    {
        public int CurrencyId { get; set; }
        /// <summary>
        /// No key of its own: a rate is identified by the pair of CurrencyId and RefCurrencyId,
        /// both required ints.
        /// </summary>
        public int RefCurrencyId { get; set; }
    }

    public class LanguageDto
    {
        public int LanguageId { get; set; }
    }

    public class CountryDto
    {
        public int CountryId { get; set; }
    }

    public class PaymentTypeDto
    {
        public int PaymentTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class VatDto
    {
        public int VatId { get; set; }
    }

    public class CompanyTypeDto
    {
        /// <summary>
        /// The key is this string, which starts empty rather than null, unlike the int keys around
        /// it.
        /// </summary>
        public string Code { get; set; } = string.Empty;
    }

    public class BankDto
    {
        public int BankId { get; set; }
    }

    public class CompanyDto
    {
        public int CompanyId { get; set; }
    }

    public class CurrencyDivisionDto
    {
        public int CurrencyDivisionId { get; set; }
    }

    public class DiscountCauseDto
    {
        public int DiscountCauseId { get; set; }
        public string? Name { get; set; }
    }

    public class ReturnProductReasonDto
    {
        public int ReturnProductReasonId { get; set; }
        public string? Name { get; set; }
    }

    public class ProducerTypeDto
    {
        public int ProducerTypeId { get; set; }
    }

    public class ProducerDto
    {
        public int ProducerId { get; set; }
    }

    public class ProducerLineDto
    {
        public int ProducerLineId { get; set; }
    }

    public class CountryVatDto
    {
        public int CountryVatId { get; set; }
    }

    public class SizeClassDto
    {
        public int SizeClassId { get; set; }
    }

    public class SizeDto
    {
        public int SizeId { get; set; }
        /// <summary>
        /// Required, so every size carries a size class id.
        /// </summary>
        public int SizeClassId { get; set; }
    }

    public class ProductFamilyDto
    {
        public int ProductFamilyId { get; set; }
        public string? Name { get; set; }
    }

    public class FiscalExpenseTypeDto
    {
        public int FiscalExpenseTypeId { get; set; }
    }

    public class ProductSubfamilyDto
    {
        public int ProductSubfamilyId { get; set; }
        /// <summary>
        /// There is no ProductFamilyId here, so a subfamily arrives without a link to its family.
        /// </summary>
        public string? Name { get; set; }
    }

    public class ProductTypeDto
    {
        public int ProductTypeId { get; set; }
    }

    public class SeasonalityDto
    {
        public int SeasonalityId { get; set; }
    }

    public class SeasonDto
    {
        public int SeasonId { get; set; }
        public string? Name { get; set; }
    }

    public class StoreDto
    {
        public int StoreId { get; set; }
        /// <summary>
        /// A required int, so every store record carries a company id. CompanyDto has a matching
        /// int key.
        /// </summary>
        public int CompanyId { get; set; }
    }

    public class StoreWarehouseDto
    {
        public int StoreWarehouseId { get; set; }
    }

    public class ColorGroupDto
    {
        public int ColorGroupId { get; set; }
    }

    public class ColorDto
    {
        /// <summary>
        /// There is no ColorGroupId here, so a color arrives without its group.
        /// </summary>
        public int ColorId { get; set; }
    }

    public class StyleAttributeDto
    {
        /// <summary>
        /// The key is named AttributeId, not StyleAttributeId.
        /// </summary>
        public int AttributeId { get; set; }
    }

    public class ProductContainerTypeDto
    {
        public int ProductContainerTypeId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        /// <summary>
        /// Nullable, so besides true and false a container type can carry no setting at all, and
        /// readers decide what null means.
        /// </summary>
        public bool? IsSyncEnabled { get; set; }
    }

    public class PosPaymentTypeDto
    {
        public int PosPaymentTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class PromotionTypeDto
    {
        public int PromotionTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class CityDto
    {
        public int CityId { get; set; }
    }

    public class SecuritySystemUserDto
    {
        /// <summary>
        /// A Guid key named Oid rather than an int id, the same shape as the other SecuritySystem
        /// user, role and permission types.
        /// </summary>
        public Guid Oid { get; set; }
    }

    public class SaleTargetDto
    {
        /// <summary>
        /// The key is SaleTargetsId, plural, though the type name is singular.
        /// </summary>
        public int SaleTargetsId { get; set; }
    }

    public class SecuritySystemRoleDto
    {
        public Guid Oid { get; set; }
    }

    public class SecuritySystemUserUsersSecuritySystemRoleRoleDto
    {
        /// <summary>
        /// Keyed by its own Guid Oid. No user id or role id is carried in this type.
        /// </summary>
        public Guid Oid { get; set; }
    }

    public class LinkageDto
    {
        public int LinkageId { get; set; }
    }

    public class ProductGroupDto
    {
        public int ProductGroupId { get; set; }
    }

    public class MaterialDto
    {
        public int MaterialId { get; set; }
        public string? Name { get; set; }
    }

    public class ThemeDto
    {
        public int ThemeId { get; set; }
    }

    public class EventDto
    {
        public int EventId { get; set; }
    }

    public class CompositionDto
    {
        public int CompositionId { get; set; }
    }

    public class OriginCountryDto
    {
        public int OriginCountryId { get; set; }
    }

    public class CustomsCodeDto
    {
        public int CustomsCodeId { get; set; }
    }

    public class SecuritySystemUserUsersStoreDto
    {
        public Guid Oid { get; set; }
    }

    public class AccountantKeysCategoryDto
    {
        /// <summary>
        /// The key name is the singular AccountantKeyCategoryId, while the type name says Keys.
        /// </summary>
        public int AccountantKeyCategoryId { get; set; }
    }

    public class AccountantKeyDto
    {
        public int AccountantKeyId { get; set; }
    }

    public class SecuritySystemPermissionsCategoryDto
    {
        /// <summary>
        /// Unlike the other SecuritySystem types, this one is keyed by an int CategoryId instead of
        /// a Guid Oid.
        /// </summary>
        public int CategoryId { get; set; }
    }

    public class SecuritySystemPermissionDto
    {
        public Guid Oid { get; set; }
    }

    public class SecuritySystemRolePermissionDto
    {
        public Guid Oid { get; set; }
    }

    public class MoneyMovementTypeDto
    {
        public int MoneyMovementTypeId { get; set; }
    }

    public class ZoneDto
    {
        public int ZoneId { get; set; }
    }

    public class UnitsOfMeasureDto
    {
        /// <summary>
        /// The key is UnitOfMeasureId, singular, while the type and FullProductAttributesDto's list
        /// are named UnitsOfMeasure.
        /// </summary>
        public int UnitOfMeasureId { get; set; }
    }

    public class CustomResourceDto
    {
        /// <summary>
        /// The key is the bare name Id.
        /// </summary>
        public int Id { get; set; }
    }

    public class AttachmentTypeDto
    {
        public int AttachmentTypeId { get; set; }
    }

    public class ClinicalParameterDto
    {
        public int ClinicalParameterId { get; set; }
    }

    public class CountryVatRuleDto
    {
        public int CountryVatRuleId { get; set; }
    }

    public class PurchaseOrderTypeDto
    {
        public int PurchaseOrderTypeId { get; set; }
    }

    public class OrderTypeDto
    {
        public int OrderTypeId { get; set; }
    }

    public class FidelityRedemptionTypeDto
    {
        public int FidelityRedemptionTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class FidelityCardTypeDto
    {
        /// <summary>
        /// A Guid key, while FidelityCardDto and ContactDto.FidelityCardId use int.
        /// </summary>
        public Guid FidelityCardTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class PurchaseOrderStateDto
    {
        public int PurchaseOrderStateId { get; set; }
        /// <summary>
        /// Code sits beside the int key. PurchaseOrderDto refers to a state through
        /// PurchaseOrderStateId, which is the int.
        /// </summary>
        public string? Code { get; set; }
    }

    public class FeatureDto
    {
        public int FeatureId { get; set; }
        public string? Name { get; set; }
    }

    public class FeatureValueDto
    {
        public int FeatureValueId { get; set; }
        /// <summary>
        /// Holds a Value rather than the Name most named tables here use. The type carries no
        /// FeatureId to tie a value to its feature.
        /// </summary>
        public string? Value { get; set; }
    }

    public class DefaultCauseDto
    {
        public int DefaultCauseId { get; set; }
    }

    public class LabelTypeDto
    {
        /// <summary>
        /// The key is IdLabelType, with Id placed first.
        /// </summary>
        public int IdLabelType { get; set; }
    }

    public class GoodsAppearanceDto
    {
        /// <summary>
        /// The key is GoodAppearanceId, with singular Good, while the type name says Goods.
        /// </summary>
        public int GoodAppearanceId { get; set; }
        public string? Name { get; set; }
    }

    public class ClusterCategoryDto
    {
        public int ClusterCategoryId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
    }

    public class StoreClusterDto
    {
        public int StoreClusterId { get; set; }
        /// <summary>
        /// Required, so every store cluster names a cluster category id.
        /// </summary>
        public int ClusterCategoryId { get; set; }
    }

    public class StoreClusterDetailDto
    {
        public int StoreClusterDetailId { get; set; }
        public int StoreClusterId { get; set; }
        /// <summary>
        /// Nullable, unlike the required StoreClusterId, so a detail row may name a cluster with no
        /// store.
        /// </summary>
        public int? StoreId { get; set; }
    }

    public class ContactClusterDto
    {
        public int ContactClusterId { get; set; }
    }

    public class CarrierDto
    {
        public int CarrierId { get; set; }
    }

    public class ReportDto
    {
        public int ReportId { get; set; }
    }

    public class ReportParameterDto
    {
        public int ReportParameterId { get; set; }
    }

    public class ProductAttributes0Dto
    {
        /// <summary>
        /// The ten ProductAttributesNDto types share one shape: an int key numbered after the type,
        /// plus a Name. Each is a separate type, so they are handled one by one.
        /// </summary>
        public int ProductAttribute0Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes1Dto
    {
        public int ProductAttribute1Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes2Dto
    {
        public int ProductAttribute2Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes3Dto
    {
        public int ProductAttribute3Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes4Dto
    {
        public int ProductAttribute4Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes5Dto
    {
        public int ProductAttribute5Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes6Dto
    {
        public int ProductAttribute6Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes7Dto
    {
        public int ProductAttribute7Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes8Dto
    {
        public int ProductAttribute8Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes9Dto
    {
        public int ProductAttribute9Id { get; set; }
        public string? Name { get; set; }
    }

    public class InvoiceNumberRuleDto
    {
        public int InvoiceNumberRuleId { get; set; }
    }

    public class VoucherGeneratorDto
    {
        public int VoucherGeneratorId { get; set; }
        public string? Name { get; set; }
    }

    public class FidelityRedemptionRuleDto
    {
        public int FidelityRedemptionRuleId { get; set; }
    }

    public class TileMenuCategoryDto
    {
        public int TileMenuCategoryId { get; set; }
    }

    public class TileMenuStyleDto
    {
        public int TileMenuStyleId { get; set; }
    }

    public class ItemTemplateRowTypeDto
    {
        /// <summary>
        /// The key is an int named RowType, with no Id suffix.
        /// </summary>
        public int RowType { get; set; }
    }
}

/*
 * Declares the reference rows the store keeps. Each is a small class, most with only an int key
 * and some with a Name or Code, and each is filled one way from a DTO of the same name plus "Dto"
 * by MappingProfile. Keys differ in kind: most are int, CompanyType uses a string Code, and the
 * Oid-keyed security tables and FidelityCardType use Guids. A few rows point at others by key,
 * such as Size to SizeClass, Store to Company and StoreCluster to ClusterCategory, with no
 * navigation objects between them.
 */
namespace Entities.Entities
{
    // Reference tables the store receives whole from head office.

    public class WarehouseType
    {
        public int WarehouseTypeId { get; set; }
    }

    public class BarcodeType
    {
        public int BarcodeTypeId { get; set; }
    }

    public class AccountType
    {
        public int AccountTypeId { get; set; }
    }

    public class CauseGroup
    {
        public int CauseGroupId { get; set; }
        /// <summary>
        /// Cause has no CauseGroupId member, so nothing in these classes ties a cause to its group.
        /// </summary>
        public string? Name { get; set; }
    }

    public class Cause
    {
        public int CauseId { get; set; }
        public string? Name { get; set; }
    }

    public class Currency
    {
        public int CurrencyId { get; set; }
    }

    public class CurrenciesRate
    {
        /// <summary>
        /// CurrenciesRate holds two currency ids and no key of its own. A row is told apart only by
        /// the pair, and 1 with 2 is a different pair from 2 with 1.
        /// </summary>
        public int CurrencyId { get; set; }
        public int RefCurrencyId { get; set; }
    }

    public class Language
    {
        public int LanguageId { get; set; }
    }

    public class Country
    {
        public int CountryId { get; set; }
    }

    public class PaymentType
    {
        public int PaymentTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class Vat
    {
        public int VatId { get; set; }
    }

    public class CompanyType
    {
        /// <summary>
        /// The key is a string that starts empty rather than null, so a CompanyType always has a
        /// non-null Code even before mapping sets it.
        /// </summary>
        public string Code { get; set; } = string.Empty;
    }

    public class Bank
    {
        public int BankId { get; set; }
    }

    public class Company
    {
        public int CompanyId { get; set; }
    }

    public class CurrencyDivision
    {
        public int CurrencyDivisionId { get; set; }
    }

    public class DiscountCause
    {
        public int DiscountCauseId { get; set; }
        public string? Name { get; set; }
    }

    public class ReturnProductReason
    {
        public int ReturnProductReasonId { get; set; }
        public string? Name { get; set; }
    }

    public class ProducerType
    {
        public int ProducerTypeId { get; set; }
    }

    public class Producer
    {
        public int ProducerId { get; set; }
    }

    public class ProducerLine
    {
        public int ProducerLineId { get; set; }
    }

    public class CountryVat
    {
        public int CountryVatId { get; set; }
    }

    public class SizeClass
    {
        public int SizeClassId { get; set; }
    }

    public class Size
    {
        public int SizeId { get; set; }
        /// <summary>
        /// SizeClassId is a non-nullable int, so every size names a class, with 0 until set. Style
        /// reaches a size by SizeId and gets the class only through this member.
        /// </summary>
        public int SizeClassId { get; set; }
    }

    public class ProductFamily
    {
        public int ProductFamilyId { get; set; }
        public string? Name { get; set; }
    }

    public class FiscalExpenseType
    {
        public int FiscalExpenseTypeId { get; set; }
    }

    public class ProductSubfamily
    {
        public int ProductSubfamilyId { get; set; }
        public string? Name { get; set; }
    }

    public class ProductType
    {
        public int ProductTypeId { get; set; }
    }

    public class Seasonality
    {
        public int SeasonalityId { get; set; }
    }

    public class Season
    {
        public int SeasonId { get; set; }
        public string? Name { get; set; }
    }

    public class Store
    {
        public int StoreId { get; set; }
        /// <summary>
        /// CompanyId is a non-nullable int, so every store names a company, with 0 until set. There
        /// is no Company object beside it.
        /// </summary>
        public int CompanyId { get; set; }
    }

    public class StoreWarehouse
    {
        public int StoreWarehouseId { get; set; }
    }

    public class ColorGroup
    {
        public int ColorGroupId { get; set; }
    }

    public class Color
    {
        public int ColorId { get; set; }
    }

    public class StyleAttribute
    {
        public int AttributeId { get; set; }
    }

    public class ProductContainerType
    {
        public int ProductContainerTypeId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        /// <summary>
        /// IsSyncEnabled is a bool?, so a container type can leave it null as well as true or
        /// false, and a reader must decide what null means.
        /// </summary>
        public bool? IsSyncEnabled { get; set; }
    }

    public class PosPaymentType
    {
        public int PosPaymentTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class PromotionType
    {
        public int PromotionTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class City
    {
        public int CityId { get; set; }
    }

    public class SecuritySystemUser
    {
        /// <summary>
        /// The security rows here are keyed by a Guid Oid rather than an int, so their keys come
        /// from the DTO and are not counted up.
        /// </summary>
        public Guid Oid { get; set; }
    }

    public class SaleTarget
    {
        public int SaleTargetsId { get; set; }
    }

    public class SecuritySystemRole
    {
        public Guid Oid { get; set; }
    }

    public class SecuritySystemUserUsersSecuritySystemRoleRole
    {
        public Guid Oid { get; set; }
    }

    public class Linkage
    {
        public int LinkageId { get; set; }
    }

    public class ProductGroup
    {
        public int ProductGroupId { get; set; }
    }

    public class Material
    {
        public int MaterialId { get; set; }
        public string? Name { get; set; }
    }

    public class Theme
    {
        public int ThemeId { get; set; }
    }

    public class Event
    {
        public int EventId { get; set; }
    }

    public class Composition
    {
        public int CompositionId { get; set; }
    }

    public class OriginCountry
    {
        public int OriginCountryId { get; set; }
    }

    public class CustomsCode
    {
        public int CustomsCodeId { get; set; }
    }

    public class SecuritySystemUserUsersStore
    {
        public Guid Oid { get; set; }
    }

    public class AccountantKeysCategory
    {
        public int AccountantKeyCategoryId { get; set; }
    }

    public class AccountantKey
    {
        public int AccountantKeyId { get; set; }
    }

    public class SecuritySystemPermissionsCategory
    {
        /// <summary>
        /// Unlike the Oid-keyed permission and role rows, the permission category keeps an int key
        /// named CategoryId.
        /// </summary>
        public int CategoryId { get; set; }
    }

    public class SecuritySystemPermission
    {
        public Guid Oid { get; set; }
    }

    public class SecuritySystemRolePermission
    {
        public Guid Oid { get; set; }
    }

    public class MoneyMovementType
    {
        public int MoneyMovementTypeId { get; set; }
    }

    public class Zone
    {
        public int ZoneId { get; set; }
    }

    public class UnitsOfMeasure
    {
        public int UnitOfMeasureId { get; set; }
    }

    public class CustomResource
    {
        /// <summary>
        /// The key is named plain Id, so code that expects a member named after the class will not
        /// find one here.
        /// </summary>
        public int Id { get; set; }
    }

    public class AttachmentType
    {
        public int AttachmentTypeId { get; set; }
    }

    public class ClinicalParameter
    {
        public int ClinicalParameterId { get; set; }
    }

    public class CountryVatRule
    {
        public int CountryVatRuleId { get; set; }
    }

    public class PurchaseOrderType
    {
        public int PurchaseOrderTypeId { get; set; }
    }

    public class OrderType
    {
        public int OrderTypeId { get; set; }
    }

    public class FidelityRedemptionType
    {
        public int FidelityRedemptionTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class FidelityCardType
    {
        /// <summary>
        /// FidelityCardType is keyed by a Guid, while FidelityRedemptionType beside it uses an int,
        /// so the two fidelity tables need different key handling.
        /// </summary>
        public Guid FidelityCardTypeId { get; set; }
        public string? Name { get; set; }
    }

    public class PurchaseOrderState
    {
        public int PurchaseOrderStateId { get; set; }
        /// <summary>
        /// PurchaseOrder reaches this row both by PurchaseOrderStateId and by a PurchaseOrderState
        /// object, which makes Code readable from the order once the object is filled.
        /// </summary>
        public string? Code { get; set; }
    }

    public class Feature
    {
        public int FeatureId { get; set; }
        public string? Name { get; set; }
    }

    public class FeatureValue
    {
        public int FeatureValueId { get; set; }
        /// <summary>
        /// FeatureValue has no FeatureId member, so nothing in these classes ties a value to its
        /// feature.
        /// </summary>
        public string? Value { get; set; }
    }

    public class DefaultCause
    {
        public int DefaultCauseId { get; set; }
    }

    public class LabelType
    {
        /// <summary>
        /// The key is named IdLabelType, so code looking for a member named LabelTypeId will not
        /// find it.
        /// </summary>
        public int IdLabelType { get; set; }
    }

    public class GoodsAppearance
    {
        public int GoodAppearanceId { get; set; }
        public string? Name { get; set; }
    }

    public class ClusterCategory
    {
        public int ClusterCategoryId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
    }

    public class StoreCluster
    {
        public int StoreClusterId { get; set; }
        /// <summary>
        /// ClusterCategoryId is non-nullable, so every store cluster names a category, with 0 until
        /// set.
        /// </summary>
        public int ClusterCategoryId { get; set; }
    }

    public class StoreClusterDetail
    {
        public int StoreClusterDetailId { get; set; }
        public int StoreClusterId { get; set; }
        /// <summary>
        /// StoreClusterId is required, but StoreId is nullable, so a detail always belongs to a
        /// cluster yet can leave the store unset.
        /// </summary>
        public int? StoreId { get; set; }
    }

    public class ContactCluster
    {
        public int ContactClusterId { get; set; }
    }

    public class Carrier
    {
        public int CarrierId { get; set; }
    }

    public class Report
    {
        public int ReportId { get; set; }
    }

    public class ReportParameter
    {
        public int ReportParameterId { get; set; }
    }

    public class ProductAttributes0
    {
        /// <summary>
        /// The ten ProductAttributes classes share one shape, an int key named after the class
        /// number plus a Name. Each keeps its own key name, so they cannot share one key member.
        /// </summary>
        public int ProductAttribute0Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes1
    {
        public int ProductAttribute1Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes2
    {
        public int ProductAttribute2Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes3
    {
        public int ProductAttribute3Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes4
    {
        public int ProductAttribute4Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes5
    {
        public int ProductAttribute5Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes6
    {
        public int ProductAttribute6Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes7
    {
        public int ProductAttribute7Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes8
    {
        public int ProductAttribute8Id { get; set; }
        public string? Name { get; set; }
    }

    public class ProductAttributes9
    {
        public int ProductAttribute9Id { get; set; }
        public string? Name { get; set; }
    }

    public class InvoiceNumberRule
    {
        public int InvoiceNumberRuleId { get; set; }
    }

    public class VoucherGenerator
    {
        public int VoucherGeneratorId { get; set; }
        public string? Name { get; set; }
    }

    public class FidelityRedemptionRule
    {
        public int FidelityRedemptionRuleId { get; set; }
    }

    public class TileMenuCategory
    {
        public int TileMenuCategoryId { get; set; }
    }

    public class TileMenuStyle
    {
        public int TileMenuStyleId { get; set; }
    }

    public class ItemTemplateRowType
    {
        /// <summary>
        /// The key is RowType itself, an int, so the row type value and the row's identity are the
        /// same number.
        /// </summary>
        public int RowType { get; set; }
    }
}

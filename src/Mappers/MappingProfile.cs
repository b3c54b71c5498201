/*
 * Registers AutoMapper maps between the store's entities and head office's DTOs, so one configured
 * mapper turns received DTO graphs into entities and the store's entities into DTOs to send. Most
 * maps rely on AutoMapper copying members of the same name and recursing into child lists and
 * objects through the other maps registered here, so each child type that travels needs its own
 * map. Maps fall into three groups: DTO to entity only, both ways through ReverseMap, and entity
 * to DTO only. Asking for a direction that is not registered throws at map time.
 */
using AutoMapper;
using AutoMapper.Internal;
using Dtos;
using Dtos.Dtos.Complex;
using Entities.Entities;

namespace SyncClient.Mappers
{
    /// <summary>
    /// Maps head office's DTOs to the store's entities and back. A DTO and its entity share member
    /// names, so the maps go by convention; the exceptions are spelled out.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>
        /// AutoMapper gathers these registrations and builds the configuration afterwards, so the
        /// order of the CreateMap calls does not matter and a child type may be registered after
        /// its parent.
        /// </summary>
        public MappingProfile()
        {
            // A null icon or image stays null; AutoMapper would make it an empty array. Lists keep
            // AutoMapper's default (null becomes empty).
            this.Internal().ForAllPropertyMaps(map => map.DestinationType == typeof(byte[]), (map, member) => member.AllowNull());

            // Reference tables, received from head office.
            CreateMap<WarehouseTypeDto, WarehouseType>();
            // These maps go from DTO to entity only, so mapping one of these entities back to its
            // DTO with this profile throws.
            CreateMap<BarcodeTypeDto, BarcodeType>();
            CreateMap<AccountTypeDto, AccountType>();
            CreateMap<CauseGroupDto, CauseGroup>();
            CreateMap<CauseDto, Cause>();
            CreateMap<CurrencyDto, Currency>();
            CreateMap<CurrenciesRateDto, CurrenciesRate>();
            CreateMap<LanguageDto, Language>();
            CreateMap<CountryDto, Country>();
            CreateMap<PaymentTypeDto, PaymentType>();
            CreateMap<VatDto, Vat>();
            CreateMap<CompanyTypeDto, CompanyType>();
            CreateMap<BankDto, Bank>();
            CreateMap<CompanyDto, Company>();
            CreateMap<CurrencyDivisionDto, CurrencyDivision>();
            CreateMap<DiscountCauseDto, DiscountCause>();
            CreateMap<ReturnProductReasonDto, ReturnProductReason>();
            CreateMap<ProducerTypeDto, ProducerType>();
            CreateMap<ProducerDto, Producer>();
            CreateMap<ProducerLineDto, ProducerLine>();
            CreateMap<CountryVatDto, CountryVat>();
            CreateMap<SizeClassDto, SizeClass>();
            // The non-nullable SizeClassId is copied by name. If the DTO has no member of that
            // name, it stays 0.
            CreateMap<SizeDto, Size>();
            CreateMap<ProductFamilyDto, ProductFamily>();
            CreateMap<FiscalExpenseTypeDto, FiscalExpenseType>();
            CreateMap<ProductSubfamilyDto, ProductSubfamily>();
            CreateMap<ProductTypeDto, ProductType>();
            CreateMap<SeasonalityDto, Seasonality>();
            CreateMap<SeasonDto, Season>();
            // CompanyId on Store is a non-nullable int, so a StoreDto without a matching member
            // yields 0 rather than null.
            CreateMap<StoreDto, Store>();
            CreateMap<StoreWarehouseDto, StoreWarehouse>();
            CreateMap<ColorGroupDto, ColorGroup>();
            CreateMap<ColorDto, Color>();
            CreateMap<StyleAttributeDto, StyleAttribute>();
            CreateMap<ProductContainerTypeDto, ProductContainerType>();
            CreateMap<PosPaymentTypeDto, PosPaymentType>();
            CreateMap<PromotionTypeDto, PromotionType>();
            CreateMap<CityDto, City>();
            CreateMap<SecuritySystemUserDto, SecuritySystemUser>();
            CreateMap<SaleTargetDto, SaleTarget>();
            CreateMap<SecuritySystemRoleDto, SecuritySystemRole>();
            CreateMap<SecuritySystemUserUsersSecuritySystemRoleRoleDto, SecuritySystemUserUsersSecuritySystemRoleRole>();
            CreateMap<LinkageDto, Linkage>();
            CreateMap<ProductGroupDto, ProductGroup>();
            CreateMap<MaterialDto, Material>();
            CreateMap<ThemeDto, Theme>();
            CreateMap<EventDto, Event>();
            CreateMap<CompositionDto, Composition>();
            CreateMap<OriginCountryDto, OriginCountry>();
            CreateMap<CustomsCodeDto, CustomsCode>();
            CreateMap<SecuritySystemUserUsersStoreDto, SecuritySystemUserUsersStore>();
            CreateMap<AccountantKeysCategoryDto, AccountantKeysCategory>();
            CreateMap<AccountantKeyDto, AccountantKey>();
            CreateMap<SecuritySystemPermissionsCategoryDto, SecuritySystemPermissionsCategory>();
            CreateMap<SecuritySystemPermissionDto, SecuritySystemPermission>();
            CreateMap<SecuritySystemRolePermissionDto, SecuritySystemRolePermission>();
            CreateMap<MoneyMovementTypeDto, MoneyMovementType>();
            CreateMap<ZoneDto, Zone>();
            CreateMap<UnitsOfMeasureDto, UnitsOfMeasure>();
            CreateMap<CustomResourceDto, CustomResource>();
            CreateMap<AttachmentTypeDto, AttachmentType>();
            CreateMap<ClinicalParameterDto, ClinicalParameter>();
            CreateMap<CountryVatRuleDto, CountryVatRule>();
            CreateMap<PurchaseOrderTypeDto, PurchaseOrderType>();
            CreateMap<OrderTypeDto, OrderType>();
            CreateMap<FidelityRedemptionTypeDto, FidelityRedemptionType>();
            CreateMap<FidelityCardTypeDto, FidelityCardType>();
            CreateMap<PurchaseOrderStateDto, PurchaseOrderState>();
            CreateMap<FeatureDto, Feature>();
            CreateMap<FeatureValueDto, FeatureValue>();
            CreateMap<DefaultCauseDto, DefaultCause>();
            CreateMap<LabelTypeDto, LabelType>();
            CreateMap<GoodsAppearanceDto, GoodsAppearance>();
            CreateMap<ClusterCategoryDto, ClusterCategory>();
            CreateMap<StoreClusterDto, StoreCluster>();
            CreateMap<StoreClusterDetailDto, StoreClusterDetail>();
            CreateMap<ContactClusterDto, ContactCluster>();
            CreateMap<CarrierDto, Carrier>();
            CreateMap<ReportDto, Report>();
            CreateMap<ReportParameterDto, ReportParameter>();
            // Each of the ten attribute maps matches its own numbered key name,
            // ProductAttribute0Id to ProductAttribute9Id, by convention.
            CreateMap<ProductAttributes0Dto, ProductAttributes0>();
            CreateMap<ProductAttributes1Dto, ProductAttributes1>();
            CreateMap<ProductAttributes2Dto, ProductAttributes2>();
            CreateMap<ProductAttributes3Dto, ProductAttributes3>();
            CreateMap<ProductAttributes4Dto, ProductAttributes4>();
            CreateMap<ProductAttributes5Dto, ProductAttributes5>();
            CreateMap<ProductAttributes6Dto, ProductAttributes6>();
            CreateMap<ProductAttributes7Dto, ProductAttributes7>();
            CreateMap<ProductAttributes8Dto, ProductAttributes8>();
            CreateMap<ProductAttributes9Dto, ProductAttributes9>();
            CreateMap<InvoiceNumberRuleDto, InvoiceNumberRule>();
            CreateMap<VoucherGeneratorDto, VoucherGenerator>();
            CreateMap<FidelityRedemptionRuleDto, FidelityRedemptionRule>();
            CreateMap<TileMenuCategoryDto, TileMenuCategory>();
            CreateMap<TileMenuStyleDto, TileMenuStyle>();
            CreateMap<ItemTemplateRowTypeDto, ItemTemplateRowType>();

            // Tables received from head office.
            CreateMap<TranslationDto, Translation>();
            // StoreSetup values arrive and are stored as strings, so this map copies them
            // unchanged with no type conversion.
            CreateMap<StoreSetupDto, StoreSetup>();
            CreateMap<LayoutDto, Layout>();
            CreateMap<StoreLayoutDto, StoreLayout>();
            // Members the ProductDto has no match for, such as IsSynchronized if absent, keep the
            // values a new Product starts with: false and null. ImageIcon follows the byte[] rule
            // set at the top.
            CreateMap<ProductDto, Product>();
            CreateMap<ProductFeatureDto, ProductFeature>();
            CreateMap<ProductSupplierDto, ProductSupplier>();
            CreateMap<StyleDto, Style>();
            CreateMap<StyleBarcodeDto, StyleBarcode>();
            CreateMap<PriceListDto, PriceList>();
            CreateMap<PriceListsDetailDto, PriceListsDetail>();
            CreateMap<B2bpriceListDto, B2bpriceList>();
            CreateMap<B2bpriceListDetailDto, B2bpriceListDetail>();
            CreateMap<B2cpriceListDto, B2cpriceList>();
            // PromotionDetails and PromotionStores are filled through the two maps that follow, so
            // both must stay registered for a promotion's child lists to come across.
            CreateMap<PromotionDto, Promotion>();
            CreateMap<PromotionDetailDto, PromotionDetail>();
            CreateMap<PromotionStoreDto, PromotionStore>();
            CreateMap<PromotionDetailsExcludedDto, PromotionDetailsExcluded>();
            CreateMap<ProductImageDto, ProductImage>();
            CreateMap<ReorderPointDto, ReorderPoint>();
            CreateMap<BuyerPlanDto, BuyerPlan>();
            CreateMap<ItemTemplateDto, ItemTemplate>();
            CreateMap<ItemTemplateDetailDto, ItemTemplateDetail>();
            CreateMap<StoreVisitorDto, StoreVisitor>();
            CreateMap<AlternativeAddressDto, AlternativeAddress>()
                .ForMember(d => d.AlternativeAddressesId, o => o.MapFrom(s => s.AlternativeAddressId));
            // These two map one DTO onto another DTO, copying only members whose names match, so a
            // full product or style can be reduced to the plain DTO before it reaches the
            // ProductDto or StyleDto maps.
            CreateMap<FullProductDto, ProductDto>();
            CreateMap<FullStyleDto, StyleDto>();
            CreateMap<PurchaseOrderDto, BuyerPlan>();

            // Tables that travel both ways.
            CreateMap<Prescriber, PrescriberDto>().ReverseMap();
            CreateMap<ClinicalStatus, ClinicalStatusDto>().ReverseMap();
            // An order's OrderDetails, OrderActions and CreateContact come across through the
            // OrderDetail, OrderAction and Contact pairs in this group. Dropping one of those
            // pairs breaks mapping an order that carries that member.
            CreateMap<Order, OrderDto>().ReverseMap();
            CreateMap<OrderDetail, OrderDetailDto>().ReverseMap();
            CreateMap<OrderAction, OrderActionDto>().ReverseMap();
            CreateMap<Movement, MovementDto>().ReverseMap();
            CreateMap<MovementSn, MovementSnDto>().ReverseMap();
            CreateMap<MovementDiscount, MovementDiscountDto>().ReverseMap();
            // A delivery document's EntranceGoods list maps through the EntranceGood pair at the
            // end of this group, which handles the loop back to the document.
            CreateMap<DeliveryDocument, DeliveryDocumentDto>().ReverseMap();
            CreateMap<DeliveryDocumentDetail, DeliveryDocumentDetailDto>().ReverseMap();
            CreateMap<DeliveryDocumentSn, DeliveryDocumentSnDto>().ReverseMap();
            CreateMap<EntranceGoodsOrderDetail, EntranceGoodsOrderDetailDto>().ReverseMap();
            // StyleOrderSizeProducts is a List<StoreOrderDetail> like StoreOrderDetails, so both
            // lists go through the StoreOrderDetail pair on the next line.
            CreateMap<StoreOrder, StoreOrderDto>().ReverseMap();
            CreateMap<StoreOrderDetail, StoreOrderDetailDto>().ReverseMap();
            // The Guid keys on purchase orders, products and styles are copied by name, so the
            // Guid links between parent and child survive the round trip as long as the DTOs carry
            // the same names.
            CreateMap<PurchaseOrder, PurchaseOrderDto>().ReverseMap();
            CreateMap<PurchaseOrderProduct, PurchaseOrderProductDto>().ReverseMap();
            CreateMap<PurchaseOrderStyle, PurchaseOrderStyleDto>().ReverseMap();
            CreateMap<ContactClusterDetail, ContactClusterDetailDto>().ReverseMap();
            CreateMap<ProductContainer, ProductContainerDto>().ReverseMap();
            CreateMap<ProductContainerDetail, ProductContainerDetailDto>().ReverseMap();
            CreateMap<Receipt, ReceiptDto>().ReverseMap();
            CreateMap<ReceiptDiscount, ReceiptDiscountDto>().ReverseMap();
            CreateMap<ReceiptPayment, ReceiptPaymentDto>().ReverseMap();
            CreateMap<Contact, ContactDto>().ReverseMap();
            CreateMap<FidelityCard, FidelityCardDto>().ReverseMap();
            // The delivery document is set on the DTO by the caller; mapping it here would loop
            // back through the document's own entrance goods.
            CreateMap<EntranceGood, EntranceGoodDto>().ForMember(d => d.DeliveryDocument, o => o.Ignore()).ReverseMap();

            // Tables the store sends to head office.
            CreateMap<ApplicationLog, ApplicationLogDto>();
            // From here on, maps go from entity to DTO only, so a received DTO of any of these
            // types cannot be turned back into an entity with this profile.
            CreateMap<StoreDayClose, StoreDayCloseDto>();
            CreateMap<StoreDayCloseVat, StoreDayCloseVatDto>();
            CreateMap<MoneyMovement, MoneyMovementDto>();
            CreateMap<Session, SessionDto>();
            CreateMap<Voucher, VoucherDto>();
            CreateMap<VoucherMovement, VoucherMovementDto>();
            CreateMap<StoreMonthClose, StoreMonthCloseDto>();
            CreateMap<StoreYearClose, StoreYearCloseDto>();
            CreateMap<MovementsToDownload, MovementsToDownloadDto>();
            CreateMap<Attachment, AttachmentDto>();
            CreateMap<Progressive, ProgressiveDto>();
            CreateMap<FidelityTransaction, FidelityTransactionDto>();
            CreateMap<Prospect, ProspectDto>();
            // Inventory's detail and container lists go through the two maps after it, which are
            // also one-way, so the whole inventory graph can only be sent.
            CreateMap<Inventory, InventoryDto>();
            CreateMap<InventoryDetail, InventoryDetailDto>();
            CreateMap<InventoryContainer, InventoryContainerDto>();
            CreateMap<Invoice, InvoiceDto>();
            CreateMap<InvoiceDetail, InvoiceDetailDto>();
            CreateMap<TransactionsSignature, TransactionsSignature>();
        }
    }
}

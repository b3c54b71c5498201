/*
 * Maps the store database for Entity Framework Core. Each DbSet property exposes one table, and by
 * convention the table takes the property's name. OnModelCreating corrects the model wherever
 * convention would guess wrong. It declares the primary keys that convention cannot find
 * (composite keys among them), renames tables, pairs navigations with their foreign keys, stops
 * one id from being generated and leaves one property unmapped. EF Core builds the model once per
 * context type and caches it, so this configuration applies to every instance and every query.
 */
using Entities.Entities;
using Microsoft.EntityFrameworkCore;

namespace Models
{
    /// <summary>
    /// The store's database. Each table carries the name the sync uses for it in its requests and
    /// its raw SQL.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// The options carry the provider and connection chosen by whoever builds the context. The
        /// context holds no other state of its own, so all tracking lives in the DbContext base.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Keyed by TableName in OnModelCreating, so a table has at most one row here. Tracking two
        /// objects with the same name in one context throws.
        /// </summary>
        public DbSet<TableUpdate> TableUpdates { get; set; }
        /// <summary>
        /// ApplicationLogWriteLogPOS adds rows here one at a time and saves each at once.
        /// </summary>
        public DbSet<ApplicationLog> ApplicationLogs { get; set; }
        public DbSet<IntegrationTimestamp> IntegrationTimestamps { get; set; }
        /// <summary>
        /// The table behind this set is StoreSetup, set in OnModelCreating. Without that ToTable
        /// call, EF Core would query a table named StoreSetups.
        /// </summary>
        public DbSet<StoreSetup> StoreSetups { get; set; }
        public DbSet<Translation> Translations { get; set; }
        public DbSet<Layout> Layouts { get; set; }
        public DbSet<StoreLayout> StoreLayouts { get; set; }
        public DbSet<ProducerLinesToDownload> ProducerLinesToDownloads { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<TransactionsSignature> TransactionsSignatures { get; set; }
        public DbSet<Attachment> Attachments { get; set; }
        public DbSet<Progressive> Progressives { get; set; }
        public DbSet<StoreMonthClose> StoreMonthCloses { get; set; }
        public DbSet<StoreYearClose> StoreYearCloses { get; set; }
        public DbSet<WarehouseType> WarehouseTypes { get; set; }
        public DbSet<BarcodeType> BarcodeTypes { get; set; }
        public DbSet<AccountType> AccountTypes { get; set; }
        public DbSet<CauseGroup> CauseGroups { get; set; }
        public DbSet<Cause> Causes { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<CurrenciesRate> CurrenciesRates { get; set; }
        public DbSet<Language> Languages { get; set; }
        public DbSet<Country> Countries { get; set; }
        public DbSet<PaymentType> PaymentTypes { get; set; }
        public DbSet<Vat> Vats { get; set; }
        public DbSet<CompanyType> CompanyTypes { get; set; }
        public DbSet<Bank> Banks { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<CurrencyDivision> CurrencyDivisions { get; set; }
        public DbSet<DiscountCause> DiscountCauses { get; set; }
        public DbSet<ReturnProductReason> ReturnProductReasons { get; set; }
        public DbSet<ProducerType> ProducerTypes { get; set; }
        public DbSet<Producer> Producers { get; set; }
        public DbSet<ProducerLine> ProducerLines { get; set; }
        public DbSet<CountryVat> CountryVats { get; set; }
        public DbSet<SizeClass> SizeClasses { get; set; }
        public DbSet<Size> Sizes { get; set; }
        public DbSet<ProductFamily> ProductFamilies { get; set; }
        public DbSet<FiscalExpenseType> FiscalExpenseTypes { get; set; }
        public DbSet<ProductSubfamily> ProductSubfamilies { get; set; }
        public DbSet<ProductType> ProductTypes { get; set; }
        public DbSet<Seasonality> Seasonalities { get; set; }
        public DbSet<Season> Seasons { get; set; }
        public DbSet<Store> Stores { get; set; }
        public DbSet<StoreWarehouse> StoreWarehouses { get; set; }
        public DbSet<ColorGroup> ColorGroups { get; set; }
        public DbSet<Color> Colors { get; set; }
        public DbSet<StyleAttribute> StyleAttributes { get; set; }
        public DbSet<ProductContainerType> ProductContainerTypes { get; set; }
        public DbSet<PosPaymentType> PosPaymentTypes { get; set; }
        public DbSet<PromotionType> PromotionTypes { get; set; }
        public DbSet<City> Cities { get; set; }
        /// <summary>
        /// The set name is singular, so the convention table name is SecuritySystemUser. The same
        /// holds for SecuritySystemRole below.
        /// </summary>
        public DbSet<SecuritySystemUser> SecuritySystemUser { get; set; }
        public DbSet<SaleTarget> SaleTargets { get; set; }
        public DbSet<SecuritySystemRole> SecuritySystemRole { get; set; }
        /// <summary>
        /// This set's table is not the set name but
        /// SecuritySystemUserUsers_SecuritySystemRoleRoles, mapped in OnModelCreating.
        /// </summary>
        public DbSet<SecuritySystemUserUsersSecuritySystemRoleRole> SecuritySystemUserUsersSecuritySystemRoleRoles { get; set; }
        public DbSet<Linkage> Linkages { get; set; }
        public DbSet<ProductGroup> ProductGroups { get; set; }
        public DbSet<Material> Materials { get; set; }
        public DbSet<Theme> Themes { get; set; }
        public DbSet<Event> Events { get; set; }
        public DbSet<Composition> Compositions { get; set; }
        public DbSet<OriginCountry> OriginCountries { get; set; }
        public DbSet<CustomsCode> CustomsCodes { get; set; }
        public DbSet<SecuritySystemUserUsersStore> SecuritySystemUserUsersStores { get; set; }
        public DbSet<AccountantKeysCategory> AccountantKeysCategories { get; set; }
        public DbSet<AccountantKey> AccountantKeys { get; set; }
        public DbSet<SecuritySystemPermissionsCategory> SecuritySystemPermissionsCategories { get; set; }
        public DbSet<SecuritySystemPermission> SecuritySystemPermissions { get; set; }
        public DbSet<SecuritySystemRolePermission> SecuritySystemRolePermissions { get; set; }
        public DbSet<MoneyMovementType> MoneyMovementTypes { get; set; }
        public DbSet<Zone> Zones { get; set; }
        /// <summary>
        /// The set name equals the type name, so the table is UnitsOfMeasure. Its key is
        /// UnitOfMeasureId, which convention does not match (see OnModelCreating).
        /// </summary>
        public DbSet<UnitsOfMeasure> UnitsOfMeasure { get; set; }
        public DbSet<CustomResource> CustomResources { get; set; }
        public DbSet<AttachmentType> AttachmentTypes { get; set; }
        public DbSet<ClinicalParameter> ClinicalParameters { get; set; }
        public DbSet<CountryVatRule> CountryVatRules { get; set; }
        public DbSet<PurchaseOrderType> PurchaseOrderTypes { get; set; }
        public DbSet<OrderType> OrderTypes { get; set; }
        public DbSet<FidelityRedemptionType> FidelityRedemptionTypes { get; set; }
        public DbSet<FidelityCardType> FidelityCardTypes { get; set; }
        public DbSet<PurchaseOrderState> PurchaseOrderStates { get; set; }
        public DbSet<Feature> Features { get; set; }
        public DbSet<FeatureValue> FeatureValues { get; set; }
        public DbSet<DefaultCause> DefaultCauses { get; set; }
        public DbSet<LabelType> LabelTypes { get; set; }
        public DbSet<GoodsAppearance> GoodsAppearances { get; set; }
        public DbSet<ClusterCategory> ClusterCategories { get; set; }
        public DbSet<StoreCluster> StoreClusters { get; set; }
        public DbSet<StoreClusterDetail> StoreClusterDetails { get; set; }
        public DbSet<ContactCluster> ContactClusters { get; set; }
        public DbSet<Carrier> Carriers { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<ReportParameter> ReportParameters { get; set; }
        /// <summary>
        /// Each of the ten attribute sets maps to its own table and has its own key line in
        /// OnModelCreating.
        /// </summary>
        public DbSet<ProductAttributes0> ProductAttributes0 { get; set; }
        public DbSet<ProductAttributes1> ProductAttributes1 { get; set; }
        public DbSet<ProductAttributes2> ProductAttributes2 { get; set; }
        public DbSet<ProductAttributes3> ProductAttributes3 { get; set; }
        public DbSet<ProductAttributes4> ProductAttributes4 { get; set; }
        public DbSet<ProductAttributes5> ProductAttributes5 { get; set; }
        public DbSet<ProductAttributes6> ProductAttributes6 { get; set; }
        public DbSet<ProductAttributes7> ProductAttributes7 { get; set; }
        public DbSet<ProductAttributes8> ProductAttributes8 { get; set; }
        public DbSet<ProductAttributes9> ProductAttributes9 { get; set; }
        public DbSet<InvoiceNumberRule> InvoiceNumberRules { get; set; }
        public DbSet<VoucherGenerator> VoucherGenerators { get; set; }
        public DbSet<FidelityRedemptionRule> FidelityRedemptionRules { get; set; }
        public DbSet<TileMenuCategory> TileMenuCategories { get; set; }
        public DbSet<TileMenuStyle> TileMenuStyles { get; set; }
        public DbSet<ItemTemplateRowType> ItemTemplateRowTypes { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<Style> Styles { get; set; }
        public DbSet<StyleBarcode> StyleBarcodes { get; set; }
        public DbSet<ProductFeature> ProductFeatures { get; set; }
        public DbSet<ProductSupplier> ProductSuppliers { get; set; }
        public DbSet<ProductImage> ProductImages { get; set; }
        public DbSet<PriceList> PriceLists { get; set; }
        public DbSet<PriceListsDetail> PriceListsDetails { get; set; }
        public DbSet<B2bpriceList> B2bpriceLists { get; set; }
        public DbSet<B2bpriceListDetail> B2bpriceListDetails { get; set; }
        public DbSet<B2cpriceList> B2cpriceLists { get; set; }
        public DbSet<Promotion> Promotions { get; set; }
        public DbSet<PromotionDetail> PromotionDetails { get; set; }
        public DbSet<PromotionStore> PromotionStores { get; set; }
        public DbSet<PromotionDetailsExcluded> PromotionDetailsExcluded { get; set; }
        public DbSet<ReorderPoint> ReorderPoints { get; set; }
        public DbSet<ItemTemplate> ItemTemplates { get; set; }
        public DbSet<ItemTemplateDetail> ItemTemplateDetails { get; set; }
        public DbSet<ProductContainer> ProductContainers { get; set; }
        /// <summary>
        /// ProductContainerDetailId is marked ValueGeneratedNever. EF Core therefore inserts
        /// whatever id the object carries and never asks the database for one. Every new detail
        /// must arrive with its id already set and unique. Two details tracked with the same id
        /// throw before anything is saved.
        /// </summary>
        public DbSet<ProductContainerDetail> ProductContainerDetails { get; set; }
        public DbSet<Contact> Contacts { get; set; }
        public DbSet<CustomerType> CustomerTypes { get; set; }
        public DbSet<FidelityCard> FidelityCards { get; set; }
        public DbSet<AlternativeAddress> AlternativeAddresses { get; set; }
        public DbSet<ContactClusterDetail> ContactClusterDetails { get; set; }
        public DbSet<Prescriber> Prescribers { get; set; }
        public DbSet<ClinicalStatus> ClinicalStatuses { get; set; }
        public DbSet<Prospect> Prospects { get; set; }
        public DbSet<FidelityTransaction> FidelityTransactions { get; set; }
        public DbSet<StoreVisitor> StoreVisitors { get; set; }
        public DbSet<Receipt> Receipts { get; set; }
        public DbSet<ReceiptDiscount> ReceiptDiscounts { get; set; }
        public DbSet<ReceiptPayment> ReceiptPayments { get; set; }
        public DbSet<StoreDayClose> StoreDayCloses { get; set; }
        public DbSet<StoreDayCloseVat> StoreDayCloseVats { get; set; }
        public DbSet<MoneyMovement> MoneyMovements { get; set; }
        /// <summary>
        /// Movements are reached from a delivery detail through two collections configured in
        /// OnModelCreating, one per foreign key.
        /// </summary>
        public DbSet<Movement> Movements { get; set; }
        public DbSet<MovementSn> MovementSns { get; set; }
        public DbSet<MovementDiscount> MovementDiscounts { get; set; }
        public DbSet<MovementsToDownload> MovementsToDownloads { get; set; }
        public DbSet<Voucher> Vouchers { get; set; }
        public DbSet<VoucherMovement> VoucherMovements { get; set; }
        public DbSet<Order> Orders { get; set; }
        public DbSet<OrderDetail> OrderDetails { get; set; }
        public DbSet<OrderAction> OrderActions { get; set; }
        public DbSet<DeliveryDocument> DeliveryDocuments { get; set; }
        /// <summary>
        /// DeliveryDocumentDetailsId is the key, set explicitly because convention looks for
        /// DeliveryDocumentDetailId. The detail also owns two movement collections wired by hand.
        /// </summary>
        public DbSet<DeliveryDocumentDetail> DeliveryDocumentDetails { get; set; }
        public DbSet<DeliveryDocumentSn> DeliveryDocumentSns { get; set; }
        public DbSet<EntranceGood> EntranceGoods { get; set; }
        public DbSet<EntranceGoodsOrderDetail> EntranceGoodsOrderDetails { get; set; }
        /// <summary>
        /// StyleOrderSizeProducts is ignored in OnModelCreating. It has no column, queries leave it
        /// empty, and SaveChanges does not write it.
        /// </summary>
        public DbSet<StoreOrder> StoreOrders { get; set; }
        public DbSet<StoreOrderDetail> StoreOrderDetails { get; set; }
        public DbSet<BuyerPlan> BuyerPlans { get; set; }
        /// <summary>
        /// PurchaseOrder, PurchaseOrderProduct and PurchaseOrderStyle form a chain keyed by Guid,
        /// linked in OnModelCreating.
        /// </summary>
        public DbSet<PurchaseOrder> PurchaseOrders { get; set; }
        public DbSet<PurchaseOrderProduct> PurchaseOrderProducts { get; set; }
        public DbSet<PurchaseOrderStyle> PurchaseOrderStyles { get; set; }
        public DbSet<Inventory> Inventories { get; set; }
        public DbSet<InventoryDetail> InventoryDetails { get; set; }
        public DbSet<InventoryContainer> InventoryContainers { get; set; }
        public DbSet<Invoice> Invoices { get; set; }
        public DbSet<InvoiceDetail> InvoiceDetails { get; set; }

        /// <summary>
        /// EF Core calls this once while building the model, before the first query or save on any
        /// instance. Calls on the same entity add to each other, and a later call for the same
        /// setting replaces an earlier one.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Keys that are not named Id or <Type>Id.
            modelBuilder.Entity<TableUpdate>().HasKey(x => x.TableName);
            // The composite key makes a rate unique per currency pair. Find takes the values in
            // declared order, for example Find(1, 2) for CurrencyId 1 against RefCurrencyId 2, and
            // the row (2, 1) is a separate rate.
            modelBuilder.Entity<CurrenciesRate>().HasKey(x => new { x.CurrencyId, x.RefCurrencyId });
            // A company type is identified by its Code alone, so Find takes the code value and two
            // types with the same code cannot be tracked together.
            modelBuilder.Entity<CompanyType>().HasKey(x => x.Code);
            modelBuilder.Entity<StyleAttribute>().HasKey(x => x.AttributeId);
            modelBuilder.Entity<SaleTarget>().HasKey(x => x.SaleTargetsId);
            // The security tables all use Oid as their key. Convention never picks this name, so
            // each of them needs its own HasKey line.
            modelBuilder.Entity<SecuritySystemUser>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemRole>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemUserUsersSecuritySystemRoleRole>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemUserUsersStore>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemPermission>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemRolePermission>().HasKey(x => x.Oid);
            modelBuilder.Entity<AccountantKeysCategory>().HasKey(x => x.AccountantKeyCategoryId);
            modelBuilder.Entity<SecuritySystemPermissionsCategory>().HasKey(x => x.CategoryId);
            // Convention would look for Id or UnitsOfMeasureId. The key drops one letter,
            // UnitOfMeasureId, so without this line building the model fails for lack of a key.
            modelBuilder.Entity<UnitsOfMeasure>().HasKey(x => x.UnitOfMeasureId);
            modelBuilder.Entity<LabelType>().HasKey(x => x.IdLabelType);
            modelBuilder.Entity<GoodsAppearance>().HasKey(x => x.GoodAppearanceId);
            // The same mismatch applies ten times. For ProductAttributes0, convention looks for
            // ProductAttributes0Id while the property is ProductAttribute0Id, so each numbered
            // table needs its own line.
            modelBuilder.Entity<ProductAttributes0>().HasKey(x => x.ProductAttribute0Id);
            modelBuilder.Entity<ProductAttributes1>().HasKey(x => x.ProductAttribute1Id);
            modelBuilder.Entity<ProductAttributes2>().HasKey(x => x.ProductAttribute2Id);
            modelBuilder.Entity<ProductAttributes3>().HasKey(x => x.ProductAttribute3Id);
            modelBuilder.Entity<ProductAttributes4>().HasKey(x => x.ProductAttribute4Id);
            modelBuilder.Entity<ProductAttributes5>().HasKey(x => x.ProductAttribute5Id);
            modelBuilder.Entity<ProductAttributes6>().HasKey(x => x.ProductAttribute6Id);
            modelBuilder.Entity<ProductAttributes7>().HasKey(x => x.ProductAttribute7Id);
            modelBuilder.Entity<ProductAttributes8>().HasKey(x => x.ProductAttribute8Id);
            modelBuilder.Entity<ProductAttributes9>().HasKey(x => x.ProductAttribute9Id);
            // An item template row type is identified by its RowType value, so there is one row
            // per row type.
            modelBuilder.Entity<ItemTemplateRowType>().HasKey(x => x.RowType);
            // One row per producer line id, so adding the same producer line twice in one context
            // throws on tracking.
            modelBuilder.Entity<ProducerLinesToDownload>().HasKey(x => x.ProducerLineId);
            // The barcode text itself is the key. Each barcode maps to exactly one StyleBarcode
            // row, and renaming a barcode means deleting and inserting rather than updating,
            // because EF Core does not allow a key value to change.
            modelBuilder.Entity<StyleBarcode>().HasKey(x => x.Barcode);
            modelBuilder.Entity<PriceListsDetail>().HasKey(x => x.PriceListDetailId);
            // One row per promotion and store pair. For example, promotion 7 in stores 1 and 2 is
            // the two rows (7, 1) and (7, 2), and Find takes PromotionId first.
            modelBuilder.Entity<PromotionStore>().HasKey(x => new { x.PromotionId, x.StoreId });
            modelBuilder.Entity<PromotionDetailsExcluded>().HasKey(x => x.PromotionDetailExcludedId);
            modelBuilder.Entity<AlternativeAddress>().HasKey(x => x.AlternativeAddressesId);
            modelBuilder.Entity<Prospect>().HasKey(x => x.ProspectsId);
            // Convention would expect FidelityTransactionId. This key is named TransactionId, so
            // without this line the type has no key.
            modelBuilder.Entity<FidelityTransaction>().HasKey(x => x.TransactionId);
            modelBuilder.Entity<TransactionsSignature>().HasKey(x => x.TransactionSignatureId);
            // Keyed by the movement's own id, so a movement can be listed at most once.
            modelBuilder.Entity<MovementsToDownload>().HasKey(x => x.MovementId);
            // Vouchers are identified by their code text, so Find takes the code and two vouchers
            // with one code cannot coexist.
            modelBuilder.Entity<Voucher>().HasKey(x => x.VoucherCode);
            modelBuilder.Entity<VoucherMovement>().HasKey(x => x.MovementGuid);
            modelBuilder.Entity<DeliveryDocumentDetail>().HasKey(x => x.DeliveryDocumentDetailsId);
            // Convention looks for EntranceGoodId, one letter short of EntranceGoodsId, so the key
            // must be named here.
            modelBuilder.Entity<EntranceGood>().HasKey(x => x.EntranceGoodsId);
            // The three purchase-order Guids declared here are the same properties the HasMany
            // calls below use as parent keys.
            modelBuilder.Entity<PurchaseOrder>().HasKey(x => x.PurchaseOrderGuid);
            modelBuilder.Entity<PurchaseOrderProduct>().HasKey(x => x.PurchaseOrderProductGuid);
            modelBuilder.Entity<PurchaseOrderStyle>().HasKey(x => x.PurchaseOrderStyleGuid);

            // Tables whose name is not the name of their set.
            modelBuilder.Entity<StoreSetup>().ToTable("StoreSetup");
            // The set is named ClinicalStatuses, so convention would map this type to a table of
            // that name rather than ClinicalStatus.
            modelBuilder.Entity<ClinicalStatus>().ToTable("ClinicalStatus");
            // The link tables have underscores in their names, which no set name or convention
            // produces, so each is mapped by hand.
            modelBuilder.Entity<SecuritySystemUserUsersSecuritySystemRoleRole>().ToTable("SecuritySystemUserUsers_SecuritySystemRoleRoles");
            modelBuilder.Entity<SecuritySystemUserUsersStore>().ToTable("SecuritySystemUserUsers_Stores");
            modelBuilder.Entity<SecuritySystemRolePermission>().ToTable("SecuritySystemRole_Permissions");

            // A delivery detail holds two sets of movements, told apart by their foreign key.
            modelBuilder.Entity<DeliveryDocumentDetail>().HasMany(x => x.MovementDeliveryDocumentDetails).WithOne().HasForeignKey(x => x.DeliveryDocumentDetailsId);
            // Both collections point at the same parent type, so convention cannot tell which
            // foreign key feeds which collection. Naming the key per collection keeps the first on
            // DeliveryDocumentDetailsId and the second on EntranceGoodsDeliveryDetailId. WithOne()
            // without a lambda means the child rows have no navigation back.
            modelBuilder.Entity<DeliveryDocumentDetail>().HasMany(x => x.MovementEntranceGoodsDeliveryDetails).WithOne().HasForeignKey(x => x.EntranceGoodsDeliveryDetailId);
            // Products belong to their order through PurchaseOrderGuid, and styles to their
            // product through PurchaseOrderProductGuid, giving order to product to style. Loading
            // an order with Include reaches its products and styles only along this chain.
            modelBuilder.Entity<PurchaseOrder>().HasMany(x => x.PurchaseOrderProducts).WithOne().HasForeignKey(x => x.PurchaseOrderGuid);
            modelBuilder.Entity<PurchaseOrderProduct>().HasMany(x => x.PurchaseOrderStyles).WithOne().HasForeignKey(x => x.PurchaseOrderProductGuid);
            // Head office's ids are stored as they come.
            modelBuilder.Entity<ProductContainerDetail>().Property(x => x.ProductContainerDetailId).ValueGeneratedNever();
            // Carried from head office's store order for the stock update, not stored.
            modelBuilder.Entity<StoreOrder>().Ignore(x => x.StyleOrderSizeProducts);
        }
    }
}

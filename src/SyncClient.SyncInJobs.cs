/*
 * Pulls data into the local database in two passes, one per public method, by awaiting a long,
 * fixed sequence of sync helpers defined elsewhere in this partial class. StartSyncInPOS first
 * runs SyncTableUpdates. It then syncs reference tables, products, price lists, promotions and
 * images, each group gated by a flag on syncStoreDto, and writes a completion log. StartSyncInSS
 * calls SyncTableUpdates only when the shared updatedTableNames is still empty, then runs its own
 * unconditional sequence. Every step is awaited before the next starts, so each table is synced
 * only after all tables listed before it.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Net.Http.Json;
using System.ComponentModel.Design;
using System;
using System.Data.Common;
using System.Xml.Serialization;
using System.IO.Compression;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Data.SqlClient;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Steps run strictly one after another and nothing here catches exceptions. A failure in
        /// any helper therefore ends the whole run, and the "SyncInPOS Ended" entries near the end
        /// are never written.
        /// </summary>
        public async Task StartSyncInPOS()
        {
            // Runs before any flag is checked, so every later helper starts only after this call
            // has completed, whichever flags are on.
            await SyncTableUpdates();

            // When IsSyncInRegistryTablesEnabled is false the whole block is skipped. Layouts,
            // prescribers, clinical status, the tile menu, vouchers, fidelity rules and
            // translations below still run. Each SyncUpdatedTable call gives the DTO type, the
            // entity type, the table name and a lambda that returns the key values of one DTO as
            // an object array.
            if (syncStoreDto.IsSyncInRegistryTablesEnabled)
            {
                // Tables that do not depend on external tables
                await SyncUpdatedTable<WarehouseTypeDto, WarehouseType>("WarehouseTypes",
                    dto => new object[] { dto.WarehouseTypeId });

                await SyncUpdatedTable<BarcodeTypeDto, BarcodeType>("BarcodeTypes",
                    dto => new object[] { dto.BarcodeTypeId });

                await SyncUpdatedTable<AccountTypeDto, AccountType>("AccountTypes",
                    dto => new object[] { dto.AccountTypeId });

                await SyncUpdatedTable<CauseGroupDto, CauseGroup>("CauseGroups",
                    dto => new object[] { dto.CauseGroupId });

                await SyncUpdatedTable<CauseDto, Cause>("Causes",
                    dto => new object[] { dto.CauseId });

                // Like the Languages, CompanyTypes, SecuritySystem and a few other calls, this one
                // passes false as an extra third argument, while most calls leave it out.
                await SyncUpdatedTable<CurrencyDto, Currency>("Currencies",
                    dto => new object[] { dto.CurrencyId }, false);

                // The key has two parts, so a rate row is matched by its pair. A DTO with
                // CurrencyId 1 and RefCurrencyId 2 yields the array {1, 2}. It runs right after
                // Currencies, whose key is one of those two values.
                await SyncUpdatedTable<CurrenciesRateDto, CurrenciesRate>("CurrenciesRates",
                    dto => new object[] { dto.CurrencyId, dto.RefCurrencyId }, false);

                await SyncUpdatedTable<LanguageDto, Language>("Languages",
                    dto => new object[] { dto.LanguageId }, false);

                await SyncUpdatedTable<CountryDto, Country>("Countries",
                    dto => new object[] { dto.CountryId });

                await SyncUpdatedTable<PaymentTypeDto, PaymentType>("PaymentTypes",
                    dto => new object[] { dto.PaymentTypeId });

                await SyncUpdatedTable<VatDto, Vat>("Vats",
                    dto => new object[] { dto.VatId });

                // The key is the Code property rather than an Id column, so rows of this table are
                // keyed by their code.
                await SyncUpdatedTable<CompanyTypeDto, CompanyType>("CompanyTypes",
                    dto => new object[] { dto.Code }, false);

                await SyncUpdatedTable<BankDto, Bank>("Banks",
                    dto => new object[] { dto.BankId });

                await SyncUpdatedTable<CompanyDto, Company>("Companies",
                    dto => new object[] { dto.CompanyId });

                await SyncUpdatedTable<CurrencyDivisionDto, CurrencyDivision>("CurrencyDivisions",
                    dto => new object[] { dto.CurrencyDivisionId });

                await SyncUpdatedTable<DiscountCauseDto, DiscountCause>("DiscountCauses",
                    dto => new object[] { dto.DiscountCauseId });

                await SyncUpdatedTable<ReturnProductReasonDto, ReturnProductReason>("ReturnProductReasons",
                    dto => new object[] { dto.ReturnProductReasonId });


                // Utilizada en CountryVat
                await SyncUpdatedTable<SizeClassDto, SizeClass>("SizeClasses",
                    dto => new object[] { dto.SizeClassId });

                // Utilizada en ProducerLine
                await SyncUpdatedTable<SizeDto, Size>("Sizes",
                    dto => new object[] { dto.SizeId });

                await SyncUpdatedTable<ProducerTypeDto, ProducerType>("ProducerTypes",
                    dto => new object[] { dto.ProducerTypeId });

                await SyncUpdatedTable<ProducerDto, Producer>("Producers",
                    dto => new object[] { dto.ProducerId });

                // Placed after Sizes, ProducerTypes and Producers, so all three are already synced
                // when producer lines arrive.
                await SyncUpdatedTable<ProducerLineDto, ProducerLine>("ProducerLines",
                    dto => new object[] { dto.ProducerLineId });

                await SyncUpdatedTable<CountryVatDto, CountryVat>("CountryVats",
                    dto => new object[] { dto.CountryVatId });

                await SyncUpdatedTable<ProductFamilyDto, ProductFamily>("ProductFamilies",
                    dto => new object[] { dto.ProductFamilyId });

                await SyncUpdatedTable<FiscalExpenseTypeDto, FiscalExpenseType>("FiscalExpenseTypes",
                    dto => new object[] { dto.FiscalExpenseTypeId });

                // Follows ProductFamilies, so family rows are already in place when subfamilies
                // are synced.
                await SyncUpdatedTable<ProductSubfamilyDto, ProductSubfamily>("ProductSubfamilies",
                    dto => new object[] { dto.ProductSubfamilyId });

                await SyncUpdatedTable<ProductTypeDto, ProductType>("ProductTypes",
                    dto => new object[] { dto.ProductTypeId });

                await SyncUpdatedTable<SeasonalityDto, Seasonality>("Seasonalities",
                    dto => new object[] { dto.SeasonalityId });

                await SyncUpdatedTable<SeasonDto, Season>("Seasons",
                    dto => new object[] { dto.SeasonId });

                await SyncUpdatedTable<StoreDto, Store>("Stores",
                    dto => new object[] { dto.StoreId });

                await SyncUpdatedTable<StoreWarehouseDto, StoreWarehouse>("StoreWarehouses",
                    dto => new object[] { dto.StoreWarehouseId });

                await SyncUpdatedTable<ColorGroupDto, ColorGroup>("ColorGroups",
                    dto => new object[] { dto.ColorGroupId });

                await SyncUpdatedTable<ColorDto, Color>("Colors",
                    dto => new object[] { dto.ColorId });

                await SyncUpdatedTable<StyleAttributeDto, StyleAttribute>("StyleAttributes",
                    dto => new object[] { dto.AttributeId });

                await SyncUpdatedTable<ProductContainerTypeDto, ProductContainerType>("ProductContainerTypes",
                    dto => new object[] { dto.ProductContainerTypeId });

                // Utilizada en CashDrawerOpening y CigarettesSold
                await SyncUpdatedTable<PosPaymentTypeDto, PosPaymentType>("PosPaymentTypes",
                    dto => new object[] { dto.PosPaymentTypeId });

                // Utilizado en Categories
                await SyncUpdatedTable<PromotionTypeDto, PromotionType>("PromotionTypes",
                    dto => new object[] { dto.PromotionTypeId });

                // Utilizado en Contacts
                await SyncUpdatedTable<CityDto, City>("Cities",
                    dto => new object[] { dto.CityId });


                // Tablas de seguridad
                // Actualiza la información de la tabla de seguridad dentro de la tabla, no crea usuarios nuevos
                await SyncUpdatedTable<SecuritySystemUserDto, SecuritySystemUser>("SecuritySystemUser",
                   dto => new object[] { dto.Oid }, false);

                // Utilizada en SaleTargetEmployee
                await SyncUpdatedTable<SaleTargetDto, SaleTarget>("SaleTargets",
                    dto => new object[] { dto.SaleTargetsId });

                // Roles are synced after users, and the user-role helper below waits until both of
                // these calls have finished.
                await SyncUpdatedTable<SecuritySystemRoleDto, SecuritySystemRole>("SecuritySystemRole",
                    dto => new object[] { dto.Oid }, false);

                // Needs both SecuritySystemUser and SecuritySystemRole to have been refreshed
                // above. Keep it below both calls when reordering.
                await SyncSecuritySystemUserUsers_SecuritySystemRoleRoles();

                // Utilizada en CountryVat
                await SyncUpdatedTable<LinkageDto, Linkage>("Linkages",
                    dto => new object[] { dto.LinkageId });

                //Utilizado en la relación muchos a muchos entre Product y ProductGroup
                await SyncUpdatedTable<ProductGroupDto, ProductGroup>("ProductGroups",
                    dto => new object[] { dto.ProductGroupId });

                await SyncUpdatedTable<MaterialDto, Material>("Materials",
                    dto => new object[] { dto.MaterialId });

                await SyncUpdatedTable<ThemeDto, Theme>("Themes",
                    dto => new object[] { dto.ThemeId });

                await SyncUpdatedTable<EventDto, Event>("Events",
                   dto => new object[] { dto.EventId });

                await SyncUpdatedTable<CompositionDto, Composition>("Compositions",
                    dto => new object[] { dto.CompositionId });

                await SyncUpdatedTable<OriginCountryDto, OriginCountry>("OriginCountries",
                    dto => new object[] { dto.OriginCountryId });

                // Runs after Stores, StoreWarehouses and every registry table listed before it,
                // and before the user-store helper that follows.
                await SyncStoreSetup();

                await SyncUpdatedTable<CustomsCodeDto, CustomsCode>("CustomsCodes",
                    dto => new object[] { dto.CustomsCodeId }, false);

                // Esta dependencia debe ir aquí interior a esta función
                await SyncSecuritySystemUserUsers_Store();


                await SyncUpdatedTable<AccountantKeysCategoryDto, AccountantKeysCategory>("AccountantKeysCategories",
                    dto => new object[] { dto.AccountantKeyCategoryId });

                // Follows AccountantKeysCategories, so categories are synced before the keys.
                await SyncUpdatedTable<AccountantKeyDto, AccountantKey>("AccountantKeys",
                    dto => new object[] { dto.AccountantKeyId });

                // Esta tabla va primero, debido a la relación con SecuritySystemPermission.
                await SyncUpdatedTable<SecuritySystemPermissionsCategoryDto, SecuritySystemPermissionsCategory>("SecuritySystemPermissionsCategories",
                    dto => new object[] { dto.CategoryId }, false);

                await SyncSecuritySystemPermission();

                await SyncUpdatedTable<MoneyMovementTypeDto, MoneyMovementType>("MoneyMovementTypes",
                    dto => new object[] { dto.MoneyMovementTypeId });

                //Utilizado en store
                await SyncUpdatedTable<ZoneDto, Zone>("Zones",
                    dto => new object[] { dto.ZoneId });

                await SyncUpdatedTable<UnitsOfMeasureDto, UnitsOfMeasure>("UnitsOfMeasure",
                   dto => new object[] { dto.UnitOfMeasureId });

                await SyncUpdatedTable<CustomResourceDto, CustomResource>("CustomResources",
                    dto => new object[] { dto.Id });

                await SyncUpdatedTable<AttachmentTypeDto, AttachmentType>("AttachmentTypes",
                    dto => new object[] { dto.AttachmentTypeId });

                await SyncUpdatedTable<ClinicalParameterDto, ClinicalParameter>("ClinicalParameters",
                    dto => new object[] { dto.ClinicalParameterId });

                await SyncUpdatedTable<CountryVatRuleDto, CountryVatRule>("CountryVatRules",
                    dto => new object[] { dto.CountryVatRuleId });

                await SyncUpdatedTable<PurchaseOrderTypeDto, PurchaseOrderType>("PurchaseOrderTypes",
                    dto => new object[] { dto.PurchaseOrderTypeId });

                await SyncUpdatedTable<OrderTypeDto, OrderType>("OrderTypes",
                    dto => new object[] { dto.OrderTypeId });

                await SyncUpdatedTable<FidelityRedemptionTypeDto, FidelityRedemptionType>("FidelityRedemptionTypes",
                    dto => new object[] { dto.FidelityRedemptionTypeId });

                await SyncUpdatedTable<FidelityCardTypeDto, FidelityCardType>("FidelityCardTypes",
                    dto => new object[] { dto.FidelityCardTypeId });

                await SyncUpdatedTable<PurchaseOrderStateDto, PurchaseOrderState>("PurchaseOrderStates",
                    dto => new object[] { dto.PurchaseOrderStateId });

                await SyncUpdatedTable<FeatureDto, Feature>("Features",
                    dto => new object[] { dto.FeatureId });

                // Follows Features, so each feature is already synced before its values.
                await SyncUpdatedTable<FeatureValueDto, FeatureValue>("FeatureValues",
                    dto => new object[] { dto.FeatureValueId });

                // Runs after CauseGroups and Causes, which were synced near the start of this
                // block.
                await SyncInDefaultCause();

                await SyncUpdatedTable<LabelTypeDto, LabelType>("LabelTypes",
                    dto => new object[] { dto.IdLabelType }, false);

                await SyncUpdatedTable<GoodsAppearanceDto, GoodsAppearance>("GoodsAppearances",
                    dto => new object[] { dto.GoodAppearanceId });

                await SyncUpdatedTable<ClusterCategoryDto, ClusterCategory>("ClusterCategories",
                    dto => new object[] { dto.ClusterCategoryId });

                await SyncUpdatedTable<StoreClusterDto, StoreCluster>("StoreClusters",
                    dto => new object[] { dto.StoreClusterId });

                // The detail helper runs only after both ClusterCategories and StoreClusters have
                // been synced.
                await SyncStoreClusterDetail();

                await SyncUpdatedTable<ContactClusterDto, ContactCluster>("ContactClusters",
                    dto => new object[] { dto.ContactClusterId });

                await SyncUpdatedTable<CarrierDto, Carrier>("Carriers",
                    dto => new object[] { dto.CarrierId });

                // POS

                // Parametrizacion de Informes contables
                await SyncUpdatedTable<ReportDto, Report>("Reports",
                   dto => new object[] { dto.ReportId });

                // Follows Reports, so reports are synced before their parameters.
                await SyncUpdatedTable<ReportParameterDto, ReportParameter>("ReportParameters",
                    dto => new object[] { dto.ReportParameterId });

                // The ten ProductAttributes0 to ProductAttributes9 calls share one pattern. The
                // table name equals the entity name, and the key is the matching
                // ProductAttributeNId property, for example ProductAttribute3Id for
                // ProductAttributes3.
                await SyncUpdatedTable<ProductAttributes0Dto, ProductAttributes0>("ProductAttributes0",
                   dto => new object[] { dto.ProductAttribute0Id });

                await SyncUpdatedTable<ProductAttributes1Dto, ProductAttributes1>("ProductAttributes1",
                   dto => new object[] { dto.ProductAttribute1Id });

                await SyncUpdatedTable<ProductAttributes2Dto, ProductAttributes2>("ProductAttributes2",
                   dto => new object[] { dto.ProductAttribute2Id });

                await SyncUpdatedTable<ProductAttributes3Dto, ProductAttributes3>("ProductAttributes3",
                   dto => new object[] { dto.ProductAttribute3Id });

                await SyncUpdatedTable<ProductAttributes4Dto, ProductAttributes4>("ProductAttributes4",
                   dto => new object[] { dto.ProductAttribute4Id });

                await SyncUpdatedTable<ProductAttributes5Dto, ProductAttributes5>("ProductAttributes5",
                   dto => new object[] { dto.ProductAttribute5Id });

                await SyncUpdatedTable<ProductAttributes6Dto, ProductAttributes6>("ProductAttributes6",
                   dto => new object[] { dto.ProductAttribute6Id });

                await SyncUpdatedTable<ProductAttributes7Dto, ProductAttributes7>("ProductAttributes7",
                   dto => new object[] { dto.ProductAttribute7Id });

                await SyncUpdatedTable<ProductAttributes8Dto, ProductAttributes8>("ProductAttributes8",
                   dto => new object[] { dto.ProductAttribute8Id });

                await SyncUpdatedTable<ProductAttributes9Dto, ProductAttributes9>("ProductAttributes9",
                   dto => new object[] { dto.ProductAttribute9Id });

                await SyncUpdatedTable<InvoiceNumberRuleDto, InvoiceNumberRule>("InvoiceNumberRules",
                   dto => new object[] { dto.InvoiceNumberRuleId });
            }

            // From here on, steps run whether or not the registry block above was executed.
            await SyncLayouts();

            await SyncUpdatedTable<PrescriberDto, Prescriber>("Prescribers",
                dto => new object[] { dto.PrescriberId }, false);

            // Uses SyncInBigModifyTime instead of SyncUpdatedTable, with the same key-selector
            // shape and a false third argument.
            await SyncInBigModifyTime<ClinicalStatusDto, ClinicalStatus>("ClinicalStatus",
               dto => new object[] { dto.ClinicalStatusId }, false);


            //Productos
            if (syncStoreDto.IsSyncInProductsEnabled)
            {
                // IsSyncInProductsEnabled is tested twice. It gates this call before price lists
                // and gates image sync later, after promotions. When both product and promotion
                // flags are on, images are synced only after promotions.
                await SyncProducts();
            }

            if (syncStoreDto.IsSyncInPriceListsEnabled)
            {
                // Gated only by its own flag, so price lists are synced even when product sync is
                // off. When both flags are on they run after products.
                await SyncPriceLists();
            }

            await SyncTileMenu();

            // Generadores de Cupones. Tabla pequeña actualizamos siempre todos.
            await SyncUpdatedTable<VoucherGeneratorDto, VoucherGenerator>("VoucherGenerators",
                dto => new object[] { dto.VoucherGeneratorId });

            // Always runs, with no flag around it, right after VoucherGenerators.
            await SyncUpdatedTable<FidelityRedemptionRuleDto, FidelityRedemptionRule>("FidelityRedemptionRules",
                dto => new object[] { dto.FidelityRedemptionRuleId });

            //Promociones
            if (syncStoreDto.IsSyncInPromotionsEnabled)
            {
                await SyncInPromotionsPOS();
            }

            //Images
            if (syncStoreDto.IsSyncInProductsEnabled)
            {
                await SyncInProductImagesPOS();
            }

            // Translations are synced in both entry points, so a run that calls both methods syncs
            // them twice.
            await SyncInTranslations();

            // Completion is logged before the optional SyncOutApplicationLogHQR call, so the Ended
            // entries already exist if that later call throws.
            _logger.LogInformation($"SyncInPOS Ended.");
            await ApplicationLogWriteLogPOS("SyncIn",
                    "SyncInPOS Ended", "SyncInPOS Ended", true);

            // StartSyncInSS runs this upload before its completion log; here it comes last.
            if (syncStoreDto.IsSyncInApplicationLogEnabled)
            {
                await SyncOutApplicationLogHQR();
            }

        }


        /// <summary>
        /// Runs its steps in a fixed sequence with no exception handling, and checks only the
        /// application-log flag. A failing step skips everything after it, including the final log
        /// entries.
        /// </summary>
        public async Task StartSyncInSS()
        {
            // SyncTableUpdates is called only when updatedTableNames is empty. If the field
            // already holds entries they are left as they are and no refresh is made.
            if (updatedTableNames.Count == 0)
            {
                // After this call, every following step works with whatever updatedTableNames
                // holds at this point.
                await SyncTableUpdates();
            }

            // The collection expression [dto.ReorderPointId] builds a one-element key array, the
            // same shape that the POS calls write as new object[] { ... }.
            await SyncInBigModifyTime<ReorderPointDto, ReorderPoint>("ReorderPoints", dto => [dto.ReorderPointId]);

            // Contacts and fidelity cards are synced before alternative addresses and every order
            // and movement step below.
            await SyncContactsAndFidelityCards();

            await SyncAlternativeAddresses();

            await SyncInWorkOrders();

            // Este de movimientos internos de mercancias
            await SyncInEntranceGoods();

            // Esta hay que agrupar solo por idOrder en el destino,
            // y colocar solo los productos con sus cantidades sumando por producto
            // esto solo hay que hacerlo para los datos nuevos o modificados al sincronizar.           
            await SyncInStoreOrders();

            // Purchase orders follow entrance goods and store orders, in that order.
            await SyncInPurchaseOrders();

            await SyncInTranslations();

            // SENCILLAMENTE REFRESCO, Porque puede ser que hayan habido cambios por ValdeVo
            await SyncInBigLastUpdateTime<ContactClusterDetailDto, ContactClusterDetail>("ContactClusterDetails", dto => [dto.ContactClusterDetailId]);

            // Item templates are synced after the contact cluster details and before product
            // containers.
            await SyncInItemTemplates();

            await SyncInProductContainers();

            // Uses the same modify-time helper as ReorderPoints, keyed by StoreVisitorId alone.
            await SyncInBigModifyTime<StoreVisitorDto, StoreVisitor>("StoreVisitors", dto => [dto.StoreVisitorId]);

            await SyncInExternalMovements();

            // Here the upload runs before the completion log, so if it throws, the SyncInSS Ended
            // entries are never written.
            if (syncStoreDto.IsSyncInApplicationLogEnabled)
            {
                await SyncOutApplicationLogHQR();
            }

            _logger.LogInformation($"SyncInSS Ended.");
            // Uses the same logging helper and "SyncIn" category as the POS pass; only the message
            // text names this pass.
            await ApplicationLogWriteLogPOS("SyncIn",
                    "SyncInSS Ended", "SyncInSS Ended", true);
        }

    }
}

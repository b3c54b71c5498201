/*
 * Pulls product master data and price lists from a remote service into the local database through
 * the shared EF Core context, and answers one store-cluster lookup. The product import reads a
 * stored timestamp row and asks the service, one producer line at a time, for products changed
 * since then. It flattens each nested reply into products, styles and barcodes, upserts them in
 * that order, and then moves the timestamp forward. The attribute import makes one HTTP request
 * for all lookup lists and upserts each list that is present, while the price list sync chains
 * four import steps. Each sync method catches its own exceptions, logs them and writes an entry
 * through ApplicationLogWriteLogPOS instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Dtos;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Entities.Entities;
using Dtos.Dtos.Complex;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Runs one incremental product import across every producer line in
        /// ProducerLinesToDownloads, using a single shared IntegrationTimestamp row as the lower
        /// bound for changes. Each line is downloaded and upserted in turn, and the row moves
        /// forward to the time this run began only when all lines finish. Because the row is
        /// shared, a failure on any line means every line, including ones that already succeeded,
        /// is asked again from the old timestamp on the next run.
        /// </summary>
        public async Task SyncProductsExternal()
        {
            // tableName is never assigned after this, so the error log and the application log
            // receive an empty table name for any failure in this method.
            string tableName = "";

            // Any failure, whether in one producer line or in saving the timestamp, ends the whole
            // method here; later lines are not attempted in that run.
            try
            {
                // Loaded in full before the loop; with no rows the loop is skipped, but the
                // timestamp below is still advanced and the execution counter incremented.
                var producerLines = await _context.ProducerLinesToDownloads.ToListAsync();

                // Looked up synchronously by the pair Partner "IPOS" and EntityName
                // "ImportByProducerLine"; if several rows match, only the first one returned is
                // read and updated.
                var integrationTimestamp = _context.IntegrationTimestamps.FirstOrDefault(x => x.Partner == "IPOS" && x.EntityName == "ImportByProducerLine");

                // On the first run a record is created with the current time and saved at once, so
                // the first import for each line asks only for changes made after this moment.
                if (integrationTimestamp == null)
                {
                    // The counter starts at 1 here and is raised once more after the loop, so a
                    // first run that succeeds leaves LastExecutionNumber at 2.
                    integrationTimestamp = new IntegrationTimestamp
                    {
                        Partner = "IPOS",
                        EntityName = "ImportByProducerLine",
                        Timestamp = DateTime.Now,
                        LastExecutionNumber = 1,
                        LastExecutionTime = DateTime.Now
                    };

                    // Set<IntegrationTimestamp>() reaches the same entity set as the
                    // IntegrationTimestamps property used for the lookup above.
                    _context.Set<IntegrationTimestamp>().Add(integrationTimestamp);
                    // Saving now means the row exists even if a producer line fails later, so the
                    // next run reuses it instead of creating another one, and starts from this
                    // creation time.
                    await _context.SaveChangesAsync();
                }

                // Captured before any download starts, so the next run's window opens at the start
                // of this run rather than at its end.
                var syncStartTime = DateTime.Now;
                foreach (var producerLine in producerLines)
                {
                    // The producer line id is converted to text with ToString and handed to
                    // SyncEntityAsync as an extra query parameter.
                    var queryParams = new List<KeyValuePair<string, string>>
                    {
                         new KeyValuePair<string, string>("producerLineId", producerLine.ProducerLineId.ToString())
                    };

                    // All producer lines share the same starting timestamp, read once from the
                    // record before the loop; the record is not updated until the loop ends.
                    var timestamp = integrationTimestamp.Timestamp;

                    // The "o" round-trip format keeps the full precision and any offset of the
                    // timestamp, for example 2024-05-01T10:15:30.1234567+02:00, and escaping turns
                    // characters such as ':' and '+' into percent codes so the value survives as a
                    // query string parameter.
                    var lastUpdateTimeUri = Uri.EscapeDataString(timestamp.ToString("o"));

                    // Products are fetched with their styles and barcodes nested, filtered by
                    // producer line and by the stored timestamp, and paged on lastProductId.
                    var fullProductDtos = await SyncEntityAsync<FullProductDto, Product>(
                        "Products/ExternalCode",
                        "lastProductId",
                        null,
                        dto => new object[] { dto.ProductId },
                        false,
                        lastUpdateTimeUri,
                        0,
                        null,
                        queryParams);

                    // These three lists are created anew for each producer line, so each set of
                    // upserts covers only the products returned for that line.
                    var allProductDtos = new List<ProductDto>();
                    var allStyleDtos = new List<StyleDto>();
                    var allStyleBarcodeDtos = new List<StyleBarcodeDto>();

                    // The nested result is flattened into three separate lists so that each level
                    // can be upserted with its own key and matching rule.
                    foreach (var fullProductDto in fullProductDtos)
                    {
                        // AutoMapper builds the flat ProductDto from the nested one; the styles
                        // are then read from fullProductDto directly rather than from the mapped
                        // result.
                        allProductDtos.Add(_mapper.Map<FullProductDto, ProductDto>(fullProductDto));
                        // Styles and barcodes may be null on the server payload; a null list is
                        // treated as having no children.
                        if (fullProductDto.Styles != null)
                        {
                            foreach (var style in fullProductDto.Styles)
                            {
                                // Each FullStyleDto is mapped to a StyleDto the same way, while
                                // its barcodes are collected from the unmapped style.
                                allStyleDtos.Add(_mapper.Map<FullStyleDto, StyleDto>(style));
                                if (style.StyleBarcodes != null)
                                {
                                    foreach (var barcode in style.StyleBarcodes)
                                    {
                                        // Barcodes already arrive as StyleBarcodeDto instances and
                                        // are added without mapping.
                                        allStyleBarcodeDtos.Add(barcode);
                                    }
                                }
                            }
                        }
                    }

                    // Products are written before styles, and styles before barcodes, so that
                    // parent rows exist when child rows are upserted.
                    await UpsertDtos<ProductDto, Product>(
                        "Products",

                        dto => new object[] { dto.ProductId },
                        false,
                        allProductDtos,
                        async dto => await _context.Products.FirstOrDefaultAsync(e => e.ExternalCode == dto.ProductId)
                    );

                    // Styles are found by comparing ExternalCode with StyleId converted to text,
                    // whereas products compare ExternalCode with ProductId directly. This call
                    // passes true for the flag that the product and barcode calls pass as false.
                    await UpsertDtos<StyleDto, Style>
                    (
                        "Styles",
                        dto => new object[] { dto.StyleId },
                        true,
                        allStyleDtos,
                        async dto => await _context.Styles.FirstOrDefaultAsync(e => e.ExternalCode == dto.StyleId.ToString())
                    );

                    // Unlike the product and style calls, no lookup function is passed here; the
                    // Barcode value is the only key given.
                    await UpsertDtos<StyleBarcodeDto, StyleBarcode>
                    (
                        "StyleBarcodes",
                        dto => new object[] { dto.Barcode },
                        false,
                        allStyleBarcodeDtos,
                        null
                    );
                }

                // The stored timestamp is the start of this sync, written only after every producer
                // line has been synced, so one failure leaves it unchanged and the next run
                // re-requests everything changed since the previous successful run.
                integrationTimestamp.Timestamp = syncStartTime;
                // The counter grows by one for each run that completes every producer line, so its
                // value is the initial 1 plus the number of successful runs.
                integrationTimestamp.LastExecutionNumber += 1;
                // Taken after every line has been saved, so LastExecutionTime is later than the
                // stored Timestamp by roughly the length of the run.
                integrationTimestamp.LastExecutionTime = DateTime.Now;

                // Update marks the row as modified, so the new timestamp, counter and execution
                // time are written together by the save below.
                _context.IntegrationTimestamps.Update(integrationTimestamp);
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName, ex);

                // The failure is recorded with false as the last argument. Unlike the other two
                // sync methods, this catch does not clear the change tracker, so entities tracked
                // before the failure stay on the context.
                await ApplicationLogWriteLogPOS("SyncIn", tableName, ex.Message, false);
            }
        }

        /// <summary>
        /// Downloads every product attribute list in one request and upserts each list that is
        /// present; a null list is skipped and leaves its local table untouched.
        /// </summary>
        public async Task SyncProductsAttributes()
        {
            // All lists share this one try block, so an exception in any upsert skips every list
            // after it, and nothing in this method undoes lists handled earlier.
            try
            {
                // The response can be null, hence the check that follows.
                var allFullProductAttributesDto = await client.GetFromJsonAsync<FullProductAttributesDto>("Products/AllAttributes");

                // When the body is null nothing is upserted and no application log entry is
                // written, since only the catch block writes one.
                if (allFullProductAttributesDto != null)
                {
                    // The order of these blocks is the write order; for example Producers are
                    // written before ProducerLines, SizeClasses before Sizes and ProductFamilies
                    // before ProductSubfamilies, so that lower lists can find the rows they refer
                    // to.
                    if (allFullProductAttributesDto.BarcodeTypes != null)
                    {
                        // Each block passes the table name, a key selector returning the list's
                        // own id, a flag, and the list itself; BarcodeTypes are written first.
                        await UpsertDtos<BarcodeTypeDto, BarcodeType>
                        (
                            "BarcodeTypes",
                            dto => new object[] { dto.BarcodeTypeId },
                            true,
                                allFullProductAttributesDto.BarcodeTypes
                        );
                    }

                    if (allFullProductAttributesDto.Vats != null)
                    {
                        await UpsertDtos<VatDto, Vat>
                        (
                            "Vats",
                            dto => new object[] { dto.VatId },
                            true,
                                allFullProductAttributesDto.Vats
                        );
                    }

                    if (allFullProductAttributesDto.Producers != null)
                    {
                        await UpsertDtos<ProducerDto, Producer>
                        (
                            "Producers",
                            dto => new object[] { dto.ProducerId },
                            true,
                                allFullProductAttributesDto.Producers
                        );
                    }

                    if (allFullProductAttributesDto.SizeClasses != null)
                    {
                        await UpsertDtos<SizeClassDto, SizeClass>
                        (
                            "SizeClasses",
                            dto => new object[] { dto.SizeClassId },
                            true,
                                allFullProductAttributesDto.SizeClasses
                        );
                    }


                    if (allFullProductAttributesDto.Sizes != null)
                    {
                        await UpsertDtos<SizeDto, Size>
                        (
                            "Sizes",
                            dto => new object[] { dto.SizeId },
                            true,
                                allFullProductAttributesDto.Sizes
                        );
                    }

                    // This ProducerLines table is filled from the attribute payload and is a
                    // different set from ProducerLinesToDownloads, which SyncProductsExternal
                    // reads.
                    if (allFullProductAttributesDto.ProducerLines != null)
                    {
                        await UpsertDtos<ProducerLineDto, ProducerLine>
                        (
                            "ProducerLines",
                            dto => new object[] { dto.ProducerLineId },
                            true,
                                allFullProductAttributesDto.ProducerLines
                        );
                    }

                    if (allFullProductAttributesDto.ProductFamilies != null)
                    {
                        await UpsertDtos<ProductFamilyDto, ProductFamily>
                        (
                            "ProductFamilies",
                            dto => new object[] { dto.ProductFamilyId },
                            true,
                                allFullProductAttributesDto.ProductFamilies
                        );
                    }

                    if (allFullProductAttributesDto.ProductSubfamilies != null)
                    {
                        await UpsertDtos<ProductSubfamilyDto, ProductSubfamily>
                        (
                            "ProductSubfamilies",
                            dto => new object[] { dto.ProductSubfamilyId },
                            true,
                                allFullProductAttributesDto.ProductSubfamilies
                        );
                    }

                    if (allFullProductAttributesDto.ProductTypes != null)
                    {
                        await UpsertDtos<ProductTypeDto, ProductType>
                        (
                            "ProductTypes",
                            dto => new object[] { dto.ProductTypeId },
                            true,
                                allFullProductAttributesDto.ProductTypes
                        );
                    }

                    if (allFullProductAttributesDto.Seasonalities != null)
                    {
                        await UpsertDtos<SeasonalityDto, Seasonality>
                        (
                            "Seasonalities",
                            dto => new object[] { dto.SeasonalityId },
                            true,
                                allFullProductAttributesDto.Seasonalities
                        );
                    }

                    if (allFullProductAttributesDto.Seasons != null)
                    {
                        await UpsertDtos<SeasonDto, Season>
                        (
                            "Seasons",
                            dto => new object[] { dto.SeasonId },
                            true,
                                allFullProductAttributesDto.Seasons
                        );
                    }

                    if (allFullProductAttributesDto.ColorGroups != null)
                    {
                        await UpsertDtos<ColorGroupDto, ColorGroup>
                        (
                            "ColorGroups",
                            dto => new object[] { dto.ColorGroupId },
                            true,
                                allFullProductAttributesDto.ColorGroups
                        );
                    }

                    // Colors follow ColorGroups, the same parent-then-child order used for the
                    // other pairs.
                    if (allFullProductAttributesDto.Colors != null)
                    {
                        await UpsertDtos<ColorDto, Color>
                        (
                            "Colors",
                            dto => new object[] { dto.ColorId },
                            true,
                                allFullProductAttributesDto.Colors
                        );
                    }

                    if (allFullProductAttributesDto.StyleAttributes != null)
                    {
                        // StyleAttributes are keyed by AttributeId rather than by a property named
                        // after the list.
                        await UpsertDtos<StyleAttributeDto, StyleAttribute>
                        (
                            "StyleAttributes",
                            dto => new object[] { dto.AttributeId },
                            true,
                                allFullProductAttributesDto.StyleAttributes
                        );
                    }

                    if (allFullProductAttributesDto.Linkages != null)
                    {
                        await UpsertDtos<LinkageDto, Linkage>
                        (
                            "Linkages",
                            dto => new object[] { dto.LinkageId },
                            true,
                                allFullProductAttributesDto.Linkages
                        );
                    }

                    if (allFullProductAttributesDto.ProductGroups != null)
                    {
                        await UpsertDtos<ProductGroupDto, ProductGroup>
                        (
                            "ProductGroups",
                            dto => new object[] { dto.ProductGroupId },
                            true,
                                allFullProductAttributesDto.ProductGroups
                        );
                    }

                    if (allFullProductAttributesDto.Materials != null)
                    {
                        await UpsertDtos<MaterialDto, Material>
                        (
                            "Materials",
                            dto => new object[] { dto.MaterialId },
                            true,
                                allFullProductAttributesDto.Materials
                        );
                    }

                    if (allFullProductAttributesDto.Themes != null)
                    {
                        await UpsertDtos<ThemeDto, Theme>
                        (
                            "Themes",
                            dto => new object[] { dto.ThemeId },
                            true,
                                allFullProductAttributesDto.Themes
                        );
                    }

                    if (allFullProductAttributesDto.Events != null)
                    {
                        await UpsertDtos<EventDto, Event>
                        (
                            "Events",
                            dto => new object[] { dto.EventId },
                            true,
                                allFullProductAttributesDto.Events
                        );
                    }

                    if (allFullProductAttributesDto.Compositions != null)
                    {
                        await UpsertDtos<CompositionDto, Composition>
                        (
                            "Compositions",
                            dto => new object[] { dto.CompositionId },
                            true,
                                allFullProductAttributesDto.Compositions
                        );
                    }

                    if (allFullProductAttributesDto.OriginCountries != null)
                    {
                        await UpsertDtos<OriginCountryDto, OriginCountry>
                        (
                            "OriginCountries",
                            dto => new object[] { dto.OriginCountryId },
                            true,
                                allFullProductAttributesDto.OriginCountries
                        );
                    }

                    if (allFullProductAttributesDto.CustomsCodes != null)
                    {
                        // CustomsCodes is the only list here passed false for the flag that every
                        // other attribute list passes as true.
                        await UpsertDtos<CustomsCodeDto, CustomsCode>
                        (
                            "CustomsCodes",
                            dto => new object[] { dto.CustomsCodeId },
                            false,
                                allFullProductAttributesDto.CustomsCodes
                        );
                    }

                    if (allFullProductAttributesDto.Zones != null)
                    {
                        await UpsertDtos<ZoneDto, Zone>
                        (
                            "Zones",
                            dto => new object[] { dto.ZoneId },
                            true,
                                allFullProductAttributesDto.Zones
                        );
                    }

                    if (allFullProductAttributesDto.UnitsOfMeasures != null)
                    {
                        // The table name is "UnitsOfMeasure" while the DTO property is
                        // UnitsOfMeasures; both spellings are used as they stand.
                        await UpsertDtos<UnitsOfMeasureDto, UnitsOfMeasure>
                        (
                            "UnitsOfMeasure",
                            dto => new object[] { dto.UnitOfMeasureId },
                            true,
                                allFullProductAttributesDto.UnitsOfMeasures
                        );
                    }

                    if (allFullProductAttributesDto.Features != null)
                    {
                        await UpsertDtos<FeatureDto, Feature>
                        (
                            "Features",
                            dto => new object[] { dto.FeatureId },
                            true,
                                allFullProductAttributesDto.Features
                        );
                    }

                    // FeatureValues are written directly after Features.
                    if (allFullProductAttributesDto.FeatureValues != null)
                    {
                        await UpsertDtos<FeatureValueDto, FeatureValue>
                        (
                            "FeatureValues",
                            dto => new object[] { dto.FeatureValueId },
                            true,
                                allFullProductAttributesDto.FeatureValues
                        );
                    }

                    // ProductAttributes0 through ProductAttributes9 are ten parallel lists, each
                    // keyed by its matching id from ProductAttribute0Id to ProductAttribute9Id and
                    // handled the same way; only the numeric suffix differs.
                    if (allFullProductAttributesDto.ProductAttributes0 != null)
                    {
                        await UpsertDtos<ProductAttributes0Dto, ProductAttributes0>
                        (
                            "ProductAttributes0",
                            dto => new object[] { dto.ProductAttribute0Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes0
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes1 != null)
                    {
                        await UpsertDtos<ProductAttributes1Dto, ProductAttributes1>
                        (
                            "ProductAttributes1",
                            dto => new object[] { dto.ProductAttribute1Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes1
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes2 != null)
                    {
                        await UpsertDtos<ProductAttributes2Dto, ProductAttributes2>
                        (
                            "ProductAttributes2",
                            dto => new object[] { dto.ProductAttribute2Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes2
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes3 != null)
                    {
                        await UpsertDtos<ProductAttributes3Dto, ProductAttributes3>
                        (
                            "ProductAttributes3",
                            dto => new object[] { dto.ProductAttribute3Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes3
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes4 != null)
                    {
                        await UpsertDtos<ProductAttributes4Dto, ProductAttributes4>
                        (
                            "ProductAttributes4",
                            dto => new object[] { dto.ProductAttribute4Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes4
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes5 != null)
                    {
                        await UpsertDtos<ProductAttributes5Dto, ProductAttributes5>
                        (
                            "ProductAttributes5",
                            dto => new object[] { dto.ProductAttribute5Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes5
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes6 != null)
                    {
                        await UpsertDtos<ProductAttributes6Dto, ProductAttributes6>
                        (
                            "ProductAttributes6",
                            dto => new object[] { dto.ProductAttribute6Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes6
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes7 != null)
                    {
                        await UpsertDtos<ProductAttributes7Dto, ProductAttributes7>
                        (
                            "ProductAttributes7",
                            dto => new object[] { dto.ProductAttribute7Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes7
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes8 != null)
                    {
                        await UpsertDtos<ProductAttributes8Dto, ProductAttributes8>
                        (
                            "ProductAttributes8",
                            dto => new object[] { dto.ProductAttribute8Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes8
                        );
                    }

                    if (allFullProductAttributesDto.ProductAttributes9 != null)
                    {
                        await UpsertDtos<ProductAttributes9Dto, ProductAttributes9>
                        (
                            "ProductAttributes9",
                            dto => new object[] { dto.ProductAttribute9Id },
                            true,
                                allFullProductAttributesDto.ProductAttributes9
                        );
                    }

                    // Companies are written last, after every other attribute list.
                    if (allFullProductAttributesDto.Companies != null)
                    {
                        await UpsertDtos<CompanyDto, Company>
                        (
                            "Companies",
                            dto => new object[] { dto.CompanyId },
                            true,
                            allFullProductAttributesDto.Companies
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Tracked entities are discarded so that pending or failed changes from this run
                // are not saved by a later SaveChanges on the same context.
                _context.ChangeTracker.Clear();
                // The exception is formatted into the message text rather than passed as the
                // exception argument, unlike the log call in SyncProductsExternal.
                _logger.LogError($"Error with exception: {ex}");
                // The entry uses the fixed name "ProductsAttributes" and false to mark a failure,
                // and carries only ex.Message, not the stack trace.
                await ApplicationLogWriteLogPOS("SyncIn", "ProductsAttributes", ex.Message, false);
            }
        }

        /// <summary>
        /// Returns the id of the first store cluster whose category code is "DST" and which lists
        /// the given store, or null when there is none.
        /// </summary>
        public int? GetDistributionStoreClusterId(int? storeId)
        {
            // StoreClusters are joined to their detail rows on StoreClusterId and then to
            // ClusterCategories on ClusterCategoryId, and the filter keeps rows whose category
            // code is "DST" for the given store. For example, a store listed in cluster 3 of
            // category "DST" and in cluster 5 of another category yields 3. With no OrderBy, if
            // the store appears in several "DST" clusters, the id returned depends on the order in
            // which the database returns rows. The query runs synchronously.
            return _context.StoreClusters
              .Join(_context.StoreClusterDetails,
                    sc => sc.StoreClusterId,
                    sdc => sdc.StoreClusterId,
                    (sc, sdc) => new { sc, sdc })
              .Join(_context.ClusterCategories,
                    x => x.sc.ClusterCategoryId,
                    cc => cc.ClusterCategoryId,
                    (x, cc) => new { x.sc, x.sdc, cc })
              .Where(x => x.cc.Code == "DST" &&
                          x.sdc.StoreId == storeId)
              .FirstOrDefault()?.sc.StoreClusterId;
        }

        /// <summary>
        /// Runs the price list imports in a fixed order and writes a success or failure entry to
        /// the application log.
        /// </summary>
        public async Task SyncPriceLists()
        {
            try
            {
                // The general price lists are synced first, then the B2B and B2C lists, and last
                // the B2B DTO step, so later steps can find the rows written by earlier ones.
                await SyncInPriceLists();

                // SyncIn receives the table name, a key selector returning B2bpriceListId, and a
                // flag, but no list of data, unlike the UpsertDtos calls elsewhere in this class.
                await SyncIn<B2bpriceListDto, B2bpriceList>
                  (
                    "B2BPriceLists",
                    dto => new object[] { dto.B2bpriceListId },
                    true
                  );

                // B2C price lists go through the same SyncIn call, keyed by B2cpriceListId.
                await SyncIn<B2cpriceListDto, B2cpriceList>
                   (
                     "B2CPriceLists",
                     dto => new object[] { dto.B2cpriceListId },
                     true
                   );

                // A failure in any step skips the steps after it as well as the success log entry.
                await SyncInB2BPriceListsDto();

                // The information message names PosSyncInPriceLists, while the application log
                // entry below uses "PriceLists" with true to mark success.
                _logger.LogInformation("Finished executing procedure PosSyncInPriceLists");
                await ApplicationLogWriteLogPOS("SyncIn", "PriceLists", "Finished PriceLists", true);
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops partially applied changes so that they do not leak
                // into the next sync on the same context.
                _context.ChangeTracker.Clear();
                // As in the attribute sync, the full exception is written into the message string,
                // and the application log receives only ex.Message.
                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "PriceLists", ex.Message, false);
            }
        }
    }
}

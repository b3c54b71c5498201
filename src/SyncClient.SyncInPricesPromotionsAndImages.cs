/*
 * Pulls price lists, promotions, product images, tile menus and translations from the HQ web API
 * into the local database, using the shared HTTP client and EF context. Each method fetches DTO
 * lists, filters or prunes local rows, then passes the results to shared upsert helpers keyed by
 * each DTO's id. Incremental fetches use a ModifyTime watermark read from the local table, with
 * 1900-01-01 when the table is empty. Most entry points catch exceptions, log them and write a
 * failed entry through ApplicationLogWriteLogPOS instead of rethrowing, so one failing area does
 * not stop its caller.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Models;
using System.Net.Http.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Fetches every B2B price list detail and keeps only those whose B2bpriceListId already
        /// exists locally, so details for unknown lists are dropped without error. There is no
        /// try/catch here, so failures reach the caller.
        /// </summary>
        private async Task SyncInB2BPriceListsDto()
        {
            var b2bPriceListsDetailDtos = await client.GetFromJsonAsync<List<B2bpriceListDetailDto>>("B2BPriceListDetails");
            var currentB2bPriceListsIds = _context.B2bpriceLists.Select(x => x.B2bpriceListId);
            var filteredB2bPriceListsDetailDtos = b2bPriceListsDetailDtos.Where(x => currentB2bPriceListsIds.Contains(x.B2bpriceListId)).ToList();
            await UpsertDtos<B2bpriceListDetailDto, B2bpriceListDetail>("B2BPriceListDetails", dto => new object[] { dto.B2bpriceListDetailId }, true, filteredB2bPriceListsDetailDtos);

        }

        /// <summary>
        /// Handles each store price list in turn: it fetches that list's newer details, rejects the
        /// batch if any detail names a product the store cannot see, then upserts the header and
        /// the details. An exception ends the loop, but lists handled earlier stay saved.
        /// </summary>
        private async Task SyncInPriceLists()
        {
            try
            {
                var (distributionStoreClusterId, companyId, dtoPriceList) = await GetPriceListsDtos();
                // Product ids visible to this store: the product's cluster equals the store's
                // cluster or is null, and its creating company is null or the store's company.
                // Example: with store cluster 5 and company 2, a product with cluster null and
                // company 2 passes, while one with cluster 6 does not.
                var productIds = _context.Products.Where(p => (p.DistributionStoreClusterId == distributionStoreClusterId ||
                p.DistributionStoreClusterId == null) && (p.CreateCompanyId == null || p.CreateCompanyId == companyId)).Select(x => x.ProductId);

                foreach (PriceListDto item in dtoPriceList)
                {
                    // Each price list has its own watermark, the newest detail saved for that list,
                    // so it asks only for its own rows newer than those. A list with no details
                    // falls back to 1900, which fetches everything.
                    var maxModifyTime = _context.PriceListsDetails.Where(x => x.PriceListId == item.PriceListId).Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                    _logger.LogInformation("Getting PriceListDetails");
                    await ApplicationLogWriteLogPOS("SyncIn", "PriceListDetails","Getting Price List Detials", true);
                    // The round-trip "o" format keeps fractional seconds, and escaping makes its
                    // colons and any offset sign safe inside the query string.
                    string url = $"PriceListDetails/{item.PriceListId}?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}";
                    
                    var dtoDetail = await GetBigDtos<PriceListsDetailDto, PriceListsDetail>(url);
                    // An empty batch skips the product check and still upserts the header.
                    if (dtoDetail.Count() > 0)
                    {
                        if (dtoDetail
                        .Any(x => !productIds.Contains(x.ProductId)))
                        {
                            // Thrown before either upsert, so neither this list's header nor any
                            // of its details is written.
                            throw new Exception("Unknown product found, exiting");
                        }
                    }
                    // UpsertDtos takes a list, so the single header is wrapped in a one-element
                    // list.
                    var priceListList = new List<PriceListDto>() {  item };
                    await UpsertDtos<PriceListDto, PriceList>("PriceLists", dto => new object[] { dto.PriceListId }, true, priceListList);
                    await UpsertDtos<PriceListsDetailDto, PriceListsDetail>("PriceListsDetails", dto => new object[] { dto.PriceListDetailId },true, dtoDetail);
                    
                }
            }
            catch (Exception ex)
            {

                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "PriceListsDetails", ex.Message, false);
            }
        }

        /// <summary>
        /// Resolves the store's cluster id and company id, then fetches the store's price lists.
        /// First() throws if the store row is missing, and the caller's catch logs that.
        /// </summary>
        private async Task<(int? distributionStoreClusterId, int companyId, List<PriceListDto> dtoPriceList)> GetPriceListsDtos()
        {
            var distributionStoreClusterId = GetDistributionStoreClusterId(storeId);
            var companyId = _context.Set<Store>().Where(s=>s.StoreId==storeId).Select(s=>s.CompanyId).First();
            _logger.LogInformation("Getting PriceLists");
            await ApplicationLogWriteLogPOS("SyncIn", "PriceLists", "Getting Price List",true);
            var dtoPriceList = await client.GetFromJsonAsync<List<PriceListDto>>($"PriceLists?storeId={storeId}");
            return (distributionStoreClusterId, companyId, dtoPriceList);
        }

        /// <summary>
        /// Runs only when either tile menu table is reported updated. It then wipes both local
        /// tables and refetches both in full, so the two always come from the same sync.
        /// </summary>
        private async Task SyncTileMenu()
        {
            if (IsTableUpdated("TileMenuCategories".ToLower()) || IsTableUpdated("TileMenuStyles".ToLower()))
            {

                // The ContainsKey guards keep Add from throwing on a key that is already recorded.
                if (updatedTableNames.ContainsKey("TileMenuCategories".ToLower()) == false)
                {
                    updatedTableNames.Add("TileMenuCategories".ToLower(), DateTime.Now);
                }
                if (updatedTableNames.ContainsKey("TileMenuStyles".ToLower()) == false)
                {
                    updatedTableNames.Add("TileMenuStyles".ToLower(), DateTime.Now);
                }
                await _context.TileMenuStyles.ExecuteDeleteAsync();
                await _context.TileMenuCategories.ExecuteDeleteAsync();
                await this.SyncUpdatedTable<TileMenuCategoryDto, TileMenuCategory>("TileMenuCategories", dto => new object[] { dto.TileMenuCategoryId }, true);
                await this.SyncUpdatedTable<TileMenuStyleDto, TileMenuStyle>("TileMenuStyles", dto => new object[] { dto.TileMenuStyleId }, true);
            }
        }

        public async Task SyncInPromotionsPOS()
        {
            try
            {
                _logger.LogInformation($"Getting Promotions ids");
                await ApplicationLogWriteLogPOS("SyncIn", "Promotions", $"Getting Promotions ids", true);
                var promotionsIds = await client.GetFromJsonAsync<List<int>>("Promotions\\Ids");
                // A null id list skips pruning. An empty list is passed on, but
                // DeletePromotionsNotPresentInHQ ignores an empty list, so nothing is deleted.
                if (promotionsIds != null)
                {
                    _logger.LogInformation("Deleting Promotions not present in HQ");
                    await DeletePromotionsNotPresentInHQ(promotionsIds);
                }
                await SyncInBigLastUpdateTime<PromotionDto, Promotion>("Promotions", dto => new object[] { dto.PromotionId }, false);
                // Reloaded after the header upsert, so the list includes new promotions and leaves
                // out pruned ones. These ids scope the excluded-detail sync.
                var promotionsList = _context.Promotions.ToList();
                var promotionsIdsList = promotionsList.Select(p => p.PromotionId).ToList();

                _logger.LogInformation("Getting Promotions Details");
                await SyncInPromotionDetails(promotionsList);

                await SyncInPromotionStores();
                await SyncPromotionDetailsExcluded(promotionsIdsList);

            }
            catch (Exception ex)
            {
                // Dropping tracked entities keeps half-applied changes from being saved by later
                // sync steps that share this context.
                _context.ChangeTracker.Clear();
                _logger.LogError($"Error in SyncPromotions: {ex}", ex);
                await ApplicationLogWriteLogPOS("SyncIn", "Promotions", ex.Message, false);
            }
        }

        /// <summary>
        /// For each local promotion, deletes its store and detail rows, saves, then fetches the
        /// details for this store and cash register and upserts them. Store rows are refetched
        /// afterwards by SyncInPromotionStores.
        /// </summary>
        private async Task SyncInPromotionDetails(List<Promotion> promotionsList)
        {
            foreach (var promotion in promotionsList)
            {
                //clean the detail lines before syncing
                _context.Entry(promotion).Collection(p => p.PromotionStores).Load();
                _context.RemoveRange(promotion.PromotionStores);

                _context.Entry(promotion).Collection(p => p.PromotionDetails).Load();
                _context.RemoveRange(promotion.PromotionDetails);
         
                await _context.SaveChangesAsync();
                // Clearing the tracker drops the loaded promotion graph, so the upsert that
                // follows does not meet tracked copies of rows with the same keys.
                _context.ChangeTracker.Clear();

                var dtos = await client.GetFromJsonAsync<List<PromotionDetailDto>>($"PromotionDetails\\{promotion.PromotionId}\\"
                    +$"?storeId={storeId}&cashregisterId={cashRegister}");
                await UpsertDtos<PromotionDetailDto, PromotionDetail>("PromotionDetails", dto => new object[] { dto.PromotionDetailId }, true, dtos);
            }

        }
        /// <summary>
        /// Deletes all local excluded rows for the given promotions, then fetches the full excluded
        /// list from HQ and upserts only the rows whose PromotionId is in that list. With an empty
        /// id list nothing is deleted and the filter keeps no rows.
        /// </summary>
        public async Task SyncPromotionDetailsExcluded(List<int> promotionsIds)
        {
            try
            {
                _logger.LogInformation("Deleting Promotions details excluded already present in HQ");
                if (promotionsIds.Count != 0)
                {
                    // Example: ids [3, 7] give "... WHERE PromotionId IN(3,7)".
                    string sqlCommand = "DELETE FROM dbo.PromotionDetailsExcluded WHERE PromotionId IN(" + string.Join(",", promotionsIds) + ")";
                    _context.Database.ExecuteSqlRaw(sqlCommand, "Inactive");
                }


                List<PromotionDetailsExcludedDto> dtos;

                _logger.LogInformation("Getting Promotions details excluded");
                dtos = await client.GetFromJsonAsync<List<PromotionDetailsExcludedDto>>("PromotionDetailsExcluded");
                if (dtos != null)
                {
                    if (dtos.Count > 0)
                    {
                        await UpsertDtos<PromotionDetailsExcludedDto, PromotionDetailsExcluded>("PromotionDetailsExcluded", dto => new object[] { dto.PromotionDetailExcludedId }, true, dtos.Where(dE => promotionsIds.Contains(dE.PromotionId)).ToList());
                    }
                }
            }
            catch (Exception ex)
            {

                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "PromotionDetails", ex.Message, false);
            }
        }
        /// <summary>
        /// Deletes, in one transaction, the detail, store and header rows of every promotion whose
        /// id is not in the HQ list. Children go first, before their parent rows.
        /// </summary>
        public async Task DeletePromotionsNotPresentInHQ(List<int> promotionIds)
        {
            try
            {

                // With an empty list the delete is skipped, so local promotions stay even when HQ
                // reports none.
                if (promotionIds.Count != 0)
                {
                    string sqlCommand;
                    sqlCommand = "BEGIN TRANSACTION ";
                    sqlCommand += "DELETE FROM PromotionDetails WHERE PromotionId NOT IN (" + string.Join(",", promotionIds) + ") ";
                    sqlCommand += "DELETE FROM PromotionStores WHERE PromotionId NOT IN (" + string.Join(",", promotionIds) + ") ";
                    sqlCommand += "DELETE FROM Promotions WHERE PromotionId NOT IN (" + string.Join(",", promotionIds) + ") ";
                    sqlCommand += "COMMIT TRANSACTION";
                    await _context.Database.ExecuteSqlRawAsync(sqlCommand, "Inactive");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "StoreSetup", ex.Message, false);
            }
        }

        /// <summary>
        /// Uses the newest local image ModifyTime as the watermark, fetches changed images for the
        /// store's cluster, upserts them, refreshes icons, then prunes images HQ no longer has. A
        /// failure in any step skips the steps after it.
        /// </summary>
        public async Task SyncInProductImagesPOS()
        {
            try
            {
                var lastModifyTime = _context.Set<ProductImage>().Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                string lastModifyTimeEncoded = Uri.EscapeDataString(lastModifyTime.ToString("o"));
                var distributionStoreClusterId = GetDistributionStoreClusterId(storeId);

                var productImages = await SyncEntityAsync<ProductImageDto, ProductImage>(
                    tableName: "ProductImages",
                    lastEntityKey: "lastProductImageId",
                    lastEntityValue: null,
                    getKey: dto => new object[] { dto.ProductImageId },
                    autoIdentity: true,
                    lastUpdateTimeUri: lastModifyTimeEncoded,
                    companyId: 0,
                    distributionStoreClusterId: distributionStoreClusterId);

                await UpsertDtos<ProductImageDto, ProductImage>("ProductImages", dto => new object[] { dto.ProductImageId }, true, productImages);
                await ProductsImageIcons();
                await DeleteProductImagesNotFoundInHQ();
            }
            catch (Exception ex)
            {

                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "ProductImages", ex.Message, false);
            }
        }
        /// <summary>
        /// Has no try/catch, so errors surface in SyncInProductImagesPOS's catch. A null or empty
        /// id list skips the delete, so local images are kept.
        /// </summary>
        public async Task DeleteProductImagesNotFoundInHQ()
        {
            var productImagesIds = await client.GetFromJsonAsync<List<int>>("ProductImages\\Ids");
            if (productImagesIds != null && productImagesIds.Count != 0)
            {
                string sqlCommand = "DELETE FROM ProductImages where ProductImageId NOT IN(" + string.Join(",", productImagesIds) +
                    ")";
                _context.Database.ExecuteSqlRaw(sqlCommand, "Inactive");
            }
        }

        /// <summary>
        /// Runs a full translation sync, then calls UpdateObjectName on every local translation
        /// row, not only on the rows just synced.
        /// </summary>
        public async Task SyncInTranslations()
        {
            try
            {
                await this.SyncIn<TranslationDto, Translation>("Translations", dto => new object[] { dto.TranslationId }, true);
                var translationsList = _context.Translations.ToList();
                foreach (var t in translationsList)
                {
                    UpdateObjectName(t);
                }
            }
            catch (Exception ex)
            {

                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "Translations", ex.Message, false);
            }
        }
    }
}

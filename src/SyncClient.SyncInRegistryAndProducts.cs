/*
 * Pulls store reference data from the server as JSON and writes it into the local database through
 * the shared EF Core context. It uses three patterns. Tables flagged by IsTableUpdated are emptied
 * with ExecuteDeleteAsync and refilled through SyncUpdatedTable. StoreSetup and PromotionStores
 * are downloaded whole and upserted row by row on their key columns. Layouts and the product
 * tables fetch only rows changed since the newest local timestamp and upsert them through
 * UpsertDtos. Methods with a try block log failures to the logger and to ApplicationLogWriteLogPOS
 * and do not rethrow them.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Models;
using NLog;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static System.Net.WebRequestMethods;
using Logger = NLog.Logger;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Empties the local user-to-role link table and refills it from the server, but only when
        /// IsTableUpdated reports the table; otherwise nothing is touched.
        /// </summary>
        private async Task SyncSecuritySystemUserUsers_SecuritySystemRoleRoles()
        {
            // The name is lowercased before lookup, matching the lowercase keys that
            // SyncSecuritySystemPermission adds to updatedTableNames.
            if (IsTableUpdated("SecuritySystemUserUsers_SecuritySystemRoleRoles".ToLower()))
            {
                await _context.SecuritySystemUserUsersSecuritySystemRoleRoles.ExecuteDeleteAsync();
                await SyncUpdatedTable<SecuritySystemUserUsersSecuritySystemRoleRoleDto, SecuritySystemUserUsersSecuritySystemRoleRole>("SecuritySystemUserUsers_SecuritySystemRoleRoles",
                dto => [dto.Oid], false);
            }
        }

        /// <summary>
        /// Deletes local setup rows whose ParameterName is absent from the download, plus every row
        /// flagged IsSystemSetting, then upserts each downloaded row matched on store, register,
        /// parameter name and attribute.
        /// </summary>
        private async Task SyncStoreSetup()
        {
            try
            {
                if (IsTableUpdated("StoreSetup".ToLower()))
                {
                    _logger.LogInformation("Getting StoreSetup");
                    await ApplicationLogWriteLogPOS("SyncIn", "StoreSetup", "Getting StoreSetup", true);

                    var dtos = await client.GetFromJsonAsync<List<StoreSetupDto>>($"StoreSetup?storeId={storeId}&cashregisterId={cashRegister}");
                    CheckDtos(dtos, "StoreSetup");
                    if (dtos != null)
                    {
                        // The statement uses {0}, {1}… placeholders, which ExecuteSqlRawAsync
                        // binds as parameters. For three downloaded names the clause becomes NOT
                        // IN ({0},{1},{2}).
                        string sqlRawCommand = "BEGIN TRANSACTION ";
                        // Null parameter names are sent as empty strings.
                        var parameterNames = dtos.Select(x => (object)(x.ParameterName ?? "")).ToList();
                        // An empty download would otherwise produce NOT IN (), which is invalid
                        // SQL. With a single "" value, every row with a non-empty name is deleted,
                        // while rows with a NULL name compare as unknown and are kept unless they
                        // are system settings.
                        if (parameterNames.Count == 0) parameterNames.Add("");
                        // The OR branch removes system-setting rows even when their name is still
                        // present, so they come back only from the download.
                        sqlRawCommand += "DELETE FROM StoreSetup WHERE ParameterName NOT IN (" + string.Join(",", parameterNames.Select((_, index) => "{" + index + "}")) + ") OR ISNULL(IsSystemSetting, 0) = 1";
                        sqlRawCommand += "COMMIT TRANSACTION";
                        await _context.Database.ExecuteSqlRawAsync(sqlRawCommand, parameterNames);
                        await _context.SaveChangesAsync();
                        // Clearing drops entities tracked before the raw delete, so the lookups
                        // below cannot return an instance of a row that no longer exists.
                        _context.ChangeTracker.Clear();
                    }

                    foreach (var dto in dtos)
                    {
                        StoreSetup c = null;
                        // A match on all four columns is updated in place. Any other combination
                        // is treated as a new row, so changing ParameterAttribute on the server
                        // produces an insert rather than an update.
                        c = await _context.Set<StoreSetup>().FirstOrDefaultAsync(x => x.StoreId == dto.StoreId && x.CashRegister == dto.CashRegister && x.ParameterName == dto.ParameterName
                        && x.ParameterAttribute == dto.ParameterAttribute);
                        var isAdded = false;
                        if (c == null)
                        {
                            c = new StoreSetup();
                            isAdded = true;
                        }
                        // Mapping onto the tracked instance lets the change tracker mark it
                        // Modified, which the count below relies on.
                        _mapper.Map(dto, c);
                        if (isAdded) _context.Set<StoreSetup>().Add(c);

                    }


                    // Added and Modified counts are read from the tracker before the save call, so
                    // the log reflects what this run queued.
                    var addedCount = _context.ChangeTracker.Entries<StoreSetup>().Count(e => e.State == EntityState.Added);
                    var updatedCount = _context.ChangeTracker.Entries<StoreSetup>().Count(e => e.State == EntityState.Modified);
                    await SaveIdentityInsertAsync("StoreSetup", true);
                    _logger.LogInformation("Saved changes for StoreSetup: {AddedCount} added, {UpdatedCount} updated",
                  addedCount, updatedCount);
                    await ApplicationLogWriteLogPOS("SyncIn", "StoreSetup", $"{updatedCount} StoreSetup rows updated, {addedCount} StoreSetup inserted.", true);
                }

            }
            catch (System.Exception ex)
            {
                // Discards half-mapped entities so a later save on the shared context does not
                // persist them.
                _context.ChangeTracker.Clear();
                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncIn", "StoreSetup", ex.Message, false);
            }
        }

        /// <summary>
        /// Runs on every call, with no IsTableUpdated check. It upserts promotion-store pairs
        /// matched on PromotionId and StoreId, and it never deletes local pairs that are missing
        /// from the download.
        /// </summary>
        public async Task SyncInPromotionStores()
        {
            try
            {
                _logger.LogInformation("Getting PromotionStores");
                await ApplicationLogWriteLogPOS("SyncIn", "PromotionStores", "Getting PromotionStores", true);

                var dtos = await client.GetFromJsonAsync<List<PromotionStoreDto>>("PromotionStores" + $"?storeId={storeId}&cashregisterId={cashRegister}");
                CheckDtos(dtos, "PromotionStores");

                foreach (var dto in dtos)
                {
                    var c = await _context.Set<PromotionStore>().FirstOrDefaultAsync(od => od.PromotionId == dto.PromotionId && od.StoreId == dto.StoreId);
                    var isAdded = false;
                    if (c == null)
                    {
                        c = new PromotionStore();
                        isAdded = true;
                    }
                    _mapper.Map(dto, c);
                    if (isAdded) _context.Set<PromotionStore>().Add(c);

                }


                // The counts are taken before SaveChangesAsync, which would reset the entry
                // states.
                var addedCount = _context.ChangeTracker.Entries<PromotionStore>().Count(e => e.State == EntityState.Added);
                var updatedCount = _context.ChangeTracker.Entries<PromotionStore>().Count(e => e.State == EntityState.Modified);
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear(); // Important!
                _logger.LogInformation("Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated", "PromotionStores",
              addedCount, updatedCount);
                await ApplicationLogWriteLogPOS("SyncIn", "PromotionStores", $"{updatedCount} rows updated, {addedCount} rows inserted.", true);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error downloading PromotionStores");
                await ApplicationLogWriteLogPOS("SyncIn", "PromotionStores", ex.Message, false);
            }
        }
        private async Task SyncSecuritySystemUserUsers_Store()
        {
            if (IsTableUpdated("SecuritySystemUserUsers_Stores".ToLower()))
            {
                await _context.SecuritySystemUserUsersStores.ExecuteDeleteAsync();
                await SyncUpdatedTable<SecuritySystemUserUsersStoreDto, SecuritySystemUserUsersStore>("SecuritySystemUserUsers_Stores",
                dto => [dto.Oid], false);
            }
        }
        private async Task SyncSecuritySystemPermission()
        {
            if (IsTableUpdated("SecuritySystemPermissions".ToLower()) ||
                IsTableUpdated("SecuritySystemRole_Permissions".ToLower()))
            {
                if (!updatedTableNames.ContainsKey("SecuritySystemPermissions".ToLower()))
                {
                    updatedTableNames.Add("SecuritySystemPermissions".ToLower(), DateTime.Now);
                }
                if (!updatedTableNames.ContainsKey("SecuritySystemRole_Permissions".ToLower()))
                {
                    updatedTableNames.Add("SecuritySystemRole_Permissions".ToLower(), DateTime.Now);
                }
               await _context.SecuritySystemRolePermissions.ExecuteDeleteAsync();
               await _context.SecuritySystemPermissions.ExecuteDeleteAsync();
                await SyncUpdatedTable<SecuritySystemPermissionDto, SecuritySystemPermission>("SecuritySystemPermissions", dto => [dto.Oid], false);
                await SyncUpdatedTable<SecuritySystemRolePermissionDto, SecuritySystemRolePermission>("SecuritySystemRole_Permissions", dto => [dto.Oid], false);
            }
        }
        private async Task SyncInDefaultCause()
        {
            if (IsTableUpdated("DefaultCauses".ToLower()))
            {
                await _context.DefaultCauses.ExecuteDeleteAsync();
                await SyncUpdatedTable<DefaultCauseDto, DefaultCause>("DefaultCauses", dto => [dto.DefaultCauseId], true);
            }
        }
        private async Task SyncStoreClusterDetail()
        {
            if (IsTableUpdated("StoreClusterDetails".ToLower()))
            {
                await _context.StoreClusterDetails.ExecuteDeleteAsync();
                await SyncUpdatedTable<StoreClusterDetailDto, StoreClusterDetail>("StoreClusterDetails", dto => [dto.StoreClusterDetailId], true);
            }
        }
        /// <summary>
        /// Downloads layouts and store layouts changed since the newest local
        /// Layouts.LastUpdateTime and upserts them by their ids. An empty Layouts table falls back
        /// to 1900-01-01, so everything is requested.
        /// </summary>
        public async Task SyncLayouts()
        {
            // Holds the step in progress, so the catch can log which table failed; it stays empty
            // if the timestamp query itself throws.
            var tableName = "";
            try
            {
                var lastLayoutUpdateTime = _context.Layouts.Max(x => x.LastUpdateTime) ?? new DateTime(1900, 1, 1);
                // The round-trip "o" format keeps the full precision and offset of the timestamp,
                // and escaping makes characters such as ':' and '+' safe in the query string.
                var lastUpdateTimeUri = Uri.EscapeDataString(lastLayoutUpdateTime.ToString("o"));

                tableName = "Layouts";
                _logger.LogInformation("Getting " + tableName);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, "Getting " + tableName, true);

                var layoutDtos = await GetBigDtos<LayoutDto, Layout>(tableName + "?lastUpdateTime=" + lastUpdateTimeUri);
                CheckDtos(layoutDtos, tableName);

                await UpsertDtos<LayoutDto, Layout>(tableName, dto => [dto.LayoutId], true, layoutDtos);

                tableName = "StoreLayouts";
                _logger.LogInformation("Getting " + tableName);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, "Getting " + tableName, true);

                // StoreLayouts reuses the Layouts timestamp rather than one of its own.
                var storeLayoutDtos = await GetBigDtos<StoreLayoutDto, StoreLayout>(tableName + "?lastUpdateTime=" + lastUpdateTimeUri);
                CheckDtos(storeLayoutDtos, tableName);

                await UpsertDtos<StoreLayoutDto, StoreLayout>(tableName, dto => [dto.StoreLayoutId], true, storeLayoutDtos);

            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                _logger.LogError(ex, "Error downloading " + tableName, ex);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, ex.Message, false);
            }
        }
        /// <summary>
        /// Syncs products, their features and suppliers, then styles and style barcodes, in that
        /// order. The first three use the newest local Products.ModifyTime, and styles and barcodes
        /// each use their own table's newest ModifyTime. A failure stops the sequence, so later
        /// tables are skipped for that run.
        /// </summary>
        public async Task SyncProducts()
        {
            var tableName = "";
            try
            {
                var lastProductUpdateTime = _context.Products.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                var lastUpdateTimeUri = Uri.EscapeDataString(lastProductUpdateTime.ToString("o"));

                // The distribution cluster and the company of the current store are passed to
                // every SyncEntityAsync call below.
                var distributionStoreClusterId = GetDistributionStoreClusterId(storeId);

                // First throws if the current store has no local row. That exception is logged
                // with an empty table name, because tableName is not set yet.
                var companyId = _context.Set<Store>()
                    .Where(s => s.StoreId == storeId)
                    .Select(s => s.CompanyId)
                    .First();

                tableName = "Products";
                var downloadedProducts = await SyncEntityAsync<ProductDto, Product>("Products", "lastProductId", lastEntityValue: null, dto => [dto.ProductId],
                    autoIdentity: false, lastUpdateTimeUri: lastUpdateTimeUri, companyId: companyId, distributionStoreClusterId: distributionStoreClusterId, additionalQueryParams: null);

                // Products are upserted on ProductId without identity insert, unlike features,
                // suppliers and styles.
                await UpsertDtos<ProductDto, Product>(tableName, dto => [dto.ProductId], useIdentityInsert: false, downloadedProducts);

                // Ids are deduplicated and deleted in groups of `top` per statement to bound the
                // number of SQL parameters. For example, 2,500 ids with top = 1,000 give three
                // deletes of 1,000, 1,000 and 500 ids. Null ids are bound as empty strings.
                var productIds = downloadedProducts.Select(p => p.ProductId).Distinct().ToList();
                var chunkSize = top;
                for (int i = 0; i < productIds.Count; i += chunkSize)
                {
                    var chunk = productIds.Skip(i).Take(chunkSize).ToList();
                    var placeholders = string.Join(",", chunk.Select((_, index) => "{" + index + "}"));
                    // Features of downloaded products are cleared before the fresh ProductFeatures
                    // download is inserted, so features removed on the server do not linger
                    // locally; the suppliers are cleared the same way below.
                    await _context.Database.ExecuteSqlRawAsync("DELETE FROM ProductFeatures WHERE ProductId IN (" + placeholders + ")", chunk.Select(id => (object)(id ?? "")));
                }
                // Only features of products downloaded in this run were cleared, so features of
                // other products are left as they are and are upserted on ProductFeatureId.
                tableName = "ProductFeatures";
                var productFeatureDtos = await SyncEntityAsync<ProductFeatureDto, ProductFeature>("ProductFeatures", "lastProductFeatureId", lastEntityValue: null, dto => [dto.ProductFeatureId], autoIdentity: true,
                    lastUpdateTimeUri: lastUpdateTimeUri, companyId: companyId, distributionStoreClusterId: distributionStoreClusterId, additionalQueryParams: null);
                await UpsertDtos<ProductFeatureDto, ProductFeature>(tableName, dto => [dto.ProductFeatureId], useIdentityInsert: true, productFeatureDtos);

                for (int i = 0; i < productIds.Count; i += chunkSize)
                {
                    var chunk = productIds.Skip(i).Take(chunkSize);
                    var placeholders = string.Join(",", chunk.Select((_, index) => "{" + index + "}"));
                    // Mirrors the feature cleanup for suppliers, chunked the same way, so
                    // suppliers removed on the server for these products disappear before the
                    // fresh download is upserted.
                    await _context.Database.ExecuteSqlRawAsync("DELETE FROM ProductSuppliers WHERE ProductId IN (" + placeholders + ")", chunk.Select(id => (object)(id ?? "")));
                }
                tableName = "ProductSuppliers";
                var productSupplierDtos = await SyncEntityAsync<ProductSupplierDto, ProductSupplier>("ProductSuppliers", "lastProductSupplierId", lastEntityValue: null, dto => [dto.ProductSupplierId],
                    autoIdentity: true, lastUpdateTimeUri: lastUpdateTimeUri, companyId: companyId, distributionStoreClusterId: distributionStoreClusterId, additionalQueryParams: null);
                await UpsertDtos<ProductSupplierDto, ProductSupplier>(tableName, dto => [dto.ProductSupplierId], useIdentityInsert: true, productSupplierDtos);


                // Styles are filtered by their own newest ModifyTime, so a style change is picked
                // up even when no product changed.
                var lastStyleUpdateTime = _context.Styles.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                var lastStyleUpdateTimeUri = Uri.EscapeDataString(lastStyleUpdateTime.ToString("o"));

                tableName = "Styles";
                var styleDtos = await SyncEntityAsync<StyleDto, Style>("Styles", "lastStyleId", null, dto => [dto.StyleId], autoIdentity: true, lastUpdateTimeUri: lastStyleUpdateTimeUri,
                    companyId: companyId, distributionStoreClusterId: distributionStoreClusterId, additionalQueryParams: null);
                await UpsertDtos<StyleDto, Style>(tableName, dto => [dto.StyleId], useIdentityInsert: true, styleDtos);

                var lastStyleBarcodeUpdateTime = _context.StyleBarcodes.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                var lastStyleBarcodeUpdateUri = Uri.EscapeDataString(lastStyleBarcodeUpdateTime.ToString("o"));

                tableName = "StyleBarcodes";
                // Barcodes are keyed by the barcode string itself, so the upsert matches existing
                // rows on Barcode without identity insert.
                var styleBarcodeDtos = await SyncEntityAsync<StyleBarcodeDto, StyleBarcode>("StyleBarcodes", "lastStyleBarcode", lastEntityValue: null, dto => [dto.Barcode], autoIdentity: false,
                    lastUpdateTimeUri: lastStyleBarcodeUpdateUri, companyId: companyId, distributionStoreClusterId: distributionStoreClusterId, additionalQueryParams: null);
                await UpsertDtos<StyleBarcodeDto, StyleBarcode>(tableName, dto => [dto.Barcode], useIdentityInsert: false, styleBarcodeDtos);

            }
            catch (Exception ex)
            {
                // Logs the step that failed. Products already saved by earlier steps in this run
                // stay in the database.
                _logger.LogError(ex, "Error downloading " + tableName, ex);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, ex.Message, false);
            }


        }

    }
}

/*
 * Downloads table data from a remote web API over HTTP with Basic authentication and writes it
 * into the local database through Entity Framework. The constructor reads the store and
 * cash-register numbers from database extended properties and then fetches the store's sync
 * attributes, so both numbers are known before any table request puts them in its query string.
 * SyncTableUpdates fills a shared dictionary of tables whose server update time is newer than the
 * local record. SyncUpdatedTable checks that dictionary, calls SyncIn to download and UpsertDtos
 * to insert or update entities in batches, and then records the new time. GetBigDtos pages larger
 * tables by skip count and SyncEntityAsync pages them by last key.
 */
using AutoMapper;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Microsoft.Extensions.Logging;
using System.Data;
using Dtos;
using Microsoft.Data.SqlClient;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Page size for the paged GET requests; a page with fewer rows than this ends the paging
        /// loop.
        /// </summary>
        private const int top = 1000;
        /// <summary>
        /// Number of processed DTOs after which UpsertDtos saves and clears the change tracker,
        /// which limits how many entities stay tracked in memory.
        /// </summary>
        private const int batchSize = 100000;
        /// <summary>
        /// Set by GetSyncStoreAttributes: an empty instance when the server body is null, and left
        /// null when the request throws.
        /// </summary>
        public SyncStoreDto syncStoreDto;
        private readonly HttpClient client;
        private readonly AppDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        /// <summary>
        /// Stays null when the extended property is missing or cannot be read; interpolated into
        /// query strings, where a null becomes empty text.
        /// </summary>
        public int? storeId;
        public int? cashRegister;
        /// <summary>
        /// Serializer settings that leave out null properties and indent the output.
        /// </summary>
        private JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };
        /// <summary>
        /// Keys are lower-case table names and values are server update times; SyncTableUpdates
        /// fills it, and IsTableUpdated and MarkTableAsUpdated read it.
        /// </summary>
        private Dictionary<string, DateTime?> updatedTableNames = new Dictionary<string, DateTime?>();

        public SyncClient(AppDbContext context, IConfiguration configuration, IMapper mapper, ILogger<SyncClient> logger)
        {
            _context = context;
            _configuration = configuration;
            _mapper = mapper;
            _logger = logger;

            var httpClientHandler = new HttpClientHandler();

            // A missing key throws here; an empty value passes this check and fails in the Uri
            // constructor instead.
            var endpoint = _configuration["SyncWebApiEndpoint"];
            if (endpoint == null)
            {
                throw new Exception("SyncWebApiEndpoint not configured in appsettings.json");
            }
            // The one-hour timeout leaves room for long downloads of whole tables.
            client = new HttpClient(httpClientHandler)
            {
                BaseAddress = new Uri(endpoint),
                Timeout = TimeSpan.FromHours(1)
            };

            // Basic credentials are user and password joined by a colon, ASCII-encoded, then
            // Base64-encoded; a missing setting joins in as empty text.
            var byteArray = Encoding.ASCII.GetBytes(_configuration["SyncWebApiUser"] + ":" + _configuration["SyncWebApiPassword"]);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

            _logger.LogDebug("Using Server Endpoint " + endpoint);
            // Order matters: GetSyncStoreAttributes sends storeId, so it must be read first.
            GetStoreAndCashRegister();
            GetSyncStoreAttributes();
        }

        /// <summary>
        /// Each value is converted with Convert.ToInt16 and then stored as int, so non-numeric text
        /// or a value outside the short range throws; the catch logs it and leaves that field
        /// unset.
        /// </summary>
        public void GetStoreAndCashRegister()
        {
            // The connection is opened explicitly so both queries share one connection, and
            // finally closes it even when a query fails.
            _context.Database.OpenConnection();
            try
            {
                // The query does not filter by object, so if several objects carry the property,
                // the first returned row is used.
                var storeID = _context.Database.SqlQueryRaw<string>($"select Convert(varchar(10),value) from sys.extended_properties where name = 'StoreId'").ToList().FirstOrDefault();
                if (storeID != null)
                {
                    storeId = Convert.ToInt16(storeID);
                }

                var cashregister = _context.Database.SqlQueryRaw<string>($"select Convert(varchar(10),value) from sys.extended_properties where name = 'CashRegister'").ToList().FirstOrDefault();
                if (cashregister != null)
                {
                    cashRegister = Convert.ToInt16(cashregister);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
            finally
            {
                _context.Database.CloseConnection();
            }
        }

        /// <summary>
        /// Waits on the task's Result, so the constructor blocks until the server answers; a
        /// failure arrives wrapped in an AggregateException, which is logged.
        /// </summary>
        private void GetSyncStoreAttributes()
        {
            try
            {
                var syncStorestask = client.GetFromJsonAsync<SyncStoreDto>($"SyncStores?storeId={storeId}");
                syncStoreDto = syncStorestask.Result ?? new SyncStoreDto();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// A server entry is added when no local row has the same name (case-insensitive) or the
        /// local time is older. Example: local 10:00 and server 11:00 adds the table; equal times
        /// skip it. A null on either side makes the lifted comparison false, so the table is added.
        /// </summary>
        public async Task SyncTableUpdates()
        {
            _logger.LogInformation("Start Loading Update Tables");
            try
            {
                var serverTableUpdateDtos = await client.GetFromJsonAsync<List<TableUpdateDto>>("TableUpdates");

                // A null body is treated as nothing to update, and the dictionary stays as it was.
                if (serverTableUpdateDtos == null)
                {
                    _logger.LogInformation("All small tables are up to date");
                    return;
                }

                var localTableUpdates = await _context.TableUpdates.ToListAsync();
                foreach (var serverTableUpdateDto in serverTableUpdateDtos)
                {
                    var localTableUpdate = localTableUpdates.FirstOrDefault(c => c.TableName.Equals(serverTableUpdateDto.TableName, StringComparison.CurrentCultureIgnoreCase));
                    if (localTableUpdate != null)
                    {
                        if (!(localTableUpdate.LastUpdateTime < serverTableUpdateDto.LastUpdateTime))
                        {
                            continue;
                        }
                    }
                    // Dictionary.Add throws on a key that is already present, for example a
                    // repeated call or two server names that differ only in case; the catch below
                    // logs it and the remaining entries are not processed.
                    updatedTableNames.Add(serverTableUpdateDto.TableName.ToLower(), serverTableUpdateDto.LastUpdateTime);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// For one specific configured endpoint, the table is downloaded every time and no update
        /// time is recorded. Otherwise only tables flagged by SyncTableUpdates are downloaded. The
        /// time is marked only after a successful SyncIn, so a failed table is still flagged on the
        /// next run.
        /// </summary>
        public async Task SyncUpdatedTable<TDto, TEntity>(string tableName, Func<TDto, object[]>? keySelector, bool useIdentityInsert = false) where TEntity : class
        {
            try
            {
                if (_configuration["SyncWebApiEndpoint"] == "https://10.5.6.224:5001/api/")
                {
                    await SyncIn<TDto, TEntity>(tableName, keySelector, useIdentityInsert);
                    return;
                }

                if (IsTableUpdated(tableName.ToLower()))
                {
                    var result = await SyncIn<TDto, TEntity>(tableName, keySelector, useIdentityInsert);
                    if (result)
                    {
                        await MarkTableAsUpdated(tableName.ToLower());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Callers pass the lower-cased name because the dictionary keys are lower case.
        /// </summary>
        public bool IsTableUpdated(string tableName)
        {
            if (updatedTableNames.ContainsKey(tableName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The name must already be a key in updatedTableNames, or the indexer throws
        /// KeyNotFoundException to the caller. The tracker is cleared after saving so that later
        /// batches start with no tracked entities.
        /// </summary>
        public async Task MarkTableAsUpdated(string tableName)
        {
            var tableUpdate = _context.TableUpdates.FirstOrDefault(x => x.TableName == tableName);
            if (tableUpdate == null)
            {
                tableUpdate = _context.Add(new TableUpdate { TableName = tableName.ToLower() }).Entity;
            }
            tableUpdate.LastUpdateTime = updatedTableNames[tableName];
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
        }

        /// <summary>
        /// A null list throws so that the caller's catch logs a failed download; an empty list only
        /// logs, and callers continue with it.
        /// </summary>
        public void CheckDtos<TDto>(List<TDto> dtos, string tableName)
        {
            if (dtos == null)
            {
                throw new Exception("Cannot deserialize the api response");
            }

            if (dtos.Count == 0)
            {
                _logger.LogInformation("No data returned");
                return;
            }

            _logger.LogDebug("Retrieved {Count} DTOs for {Url}", dtos.Count, tableName);
        }

        /// <summary>
        /// Downloads the whole table for this store and cash register in a single request. On any
        /// failure the tracker is cleared so that entities added but not yet saved are not written
        /// by a later SaveChanges, and false tells SyncUpdatedTable not to record the update time.
        /// </summary>
        public async Task<bool> SyncIn<TDto, TEntity>(string tableName, Func<TDto, object[]>? keySelector, bool useIdentityInsert = false) where TEntity : class
        {
            try
            {
                _logger.LogInformation("Getting " + tableName);

                await ApplicationLogWriteLogPOS("SyncIn", tableName, "Initializing " + tableName, true);

                var dtos = await client.GetFromJsonAsync<List<TDto>>(tableName + $"?storeId={storeId}&cashregisterId={cashRegister}");
                CheckDtos(dtos, tableName);

                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);

                return true;
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                _logger.LogError(ex, "Error downloading " + tableName);

                await ApplicationLogWriteLogPOS("SyncIn", tableName, ex.Message, false);

                return false;
            }
        }

        /// <summary>
        /// For each non-null DTO, an existing entity is looked up through customFinder or by key
        /// with FindAsync; if none is found, a new one is created. Without a keySelector every DTO
        /// is inserted as new, and the added and updated counts stay zero.
        /// </summary>
        public async Task UpsertDtos<TDto, TEntity>(string tableName, Func<TDto, object[]>? keySelector, bool useIdentityInsert, List<TDto> dtos, Func<TDto, Task<TEntity?>>? customFinder = null) where TEntity : class
        {
            var counter = 0;
            var addedCount = 0;
            var updatedCount = 0;
            foreach (var dto in dtos)
            {
                if (dto == null)
                {
                    continue;
                }

                TEntity? entity = null;
                if (keySelector != null)
                {
                    var keyValues = keySelector(dto);
                    if (customFinder != null)
                    {
                        entity = await customFinder(dto);
                    }
                    else
                    {
                        // FindAsync checks tracked entities first, so a key repeated within one
                        // batch maps onto the same instance instead of adding it twice.
                        entity = await _context.Set<TEntity>().FindAsync(keyValues);
                    }
                }

                var isNew = false;
                if (entity == null)
                {
                    entity = Activator.CreateInstance<TEntity>();
                    isNew = true;
                }

                // Maps onto the existing instance, so a tracked entity becomes Modified only for
                // the properties whose values change.
                _mapper.Map(dto, entity);

                // Counts every non-null DTO, new or existing; it is also the offset passed to
                // GetNextStyleId.
                counter++;

                if (isNew)
                {
                    // A new product that the mapping left without an id gets one from the stored
                    // procedure.
                    if (entity is Entities.Entities.Product product && string.IsNullOrEmpty(product.ProductId))
                    {
                        product.ProductId = await GetNextProductIdFromStoredProcedure();
                    }

                    // Styles added in this batch are not saved yet, so MaxAsync sees only saved
                    // rows and the counter supplies the offset. Example: a saved maximum of 500
                    // and the third DTO of the batch gives 503.
                    if (entity is Entities.Entities.Style style && style.StyleId == 0)
                    {
                        style.StyleId = await GetNextStyleId(counter);
                    }

                    _context.Set<TEntity>().Add(entity);
                }

                // The DTO carries the server's product id. It is resolved to the local ProductId
                // by matching Product.ExternalCode; with no such product it stays as sent.
                if (entity is Entities.Entities.Style styleObj && dto is StyleDto styleDto)
                {
                    var product = await _context.Products.FirstOrDefaultAsync(x => x.ExternalCode == styleDto.ProductId.ToString());
                    styleObj.ProductId = product?.ProductId ?? styleObj.ProductId;
                }

                if (entity is Entities.Entities.StyleBarcode styleBarcode && dto is StyleBarcodeDto styleBarcodeDto)
                {
                    var style = await _context.Styles.FirstOrDefaultAsync(x => x.ExternalCode == styleBarcodeDto.StyleId.ToString());
                    styleBarcode.StyleId = style?.StyleId ?? styleBarcode.StyleId;
                }

                // Counts are read before saving because SaveIdentityInsertAsync clears the
                // tracker, which would drop the entry states.
                if (counter == batchSize)
                {
                    if (keySelector != null)
                    {
                        addedCount += _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
                        updatedCount += _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);
                    }
                    await SaveIdentityInsertAsync(tableName, useIdentityInsert);
                    counter = 0;
                }
            }

            // Saves whatever the last, partial batch left behind.
            if (keySelector != null)
            {
                addedCount += _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
                updatedCount += _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);
            }
            await SaveIdentityInsertAsync(tableName, useIdentityInsert);
            _logger.LogInformation("Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated", tableName, addedCount, updatedCount);

            await ApplicationLogWriteLogPOS("SyncIn", tableName, $"{updatedCount} rows updated, {addedCount} rows inserted.", true);
        }

        /// <summary>
        /// The procedure returns the new id through a four-character output parameter, which is
        /// trimmed; a null or DBNull value becomes an empty string.
        /// </summary>
        private async Task<string> GetNextProductIdFromStoredProcedure()
        {
            SqlParameter productIdParam = new SqlParameter("@ProductId", SqlDbType.Char, 4)
            {
                Direction = ParameterDirection.Output
            };
            SqlParameter productCode = new SqlParameter("@ProductCode", SqlDbType.VarChar, 50)
            {
                Direction = ParameterDirection.Output
            };
            SqlParameter autoGenerateProductCode = new SqlParameter("@AutoGenerateProductCode", SqlDbType.Bit)
            {
                Value = 0
            };
            await _context.Database.ExecuteSqlRawAsync("EXEC [dbo].[HQRProductsGetNextProductId] @ProductId OUTPUT, @ProductCode OUTPUT, @AutoGenerateProductCode", productIdParam, productCode, autoGenerateProductCode);
            string productId = productIdParam.Value?.ToString()?.Trim() ?? string.Empty;
            return productId;
        }

        /// <summary>
        /// Adds the batch position to the largest saved StyleId; with no styles the maximum is null
        /// and counts as 0.
        /// </summary>
        private async Task<int> GetNextStyleId(int counter)
        {
            var maxStyleId = await _context.Styles.MaxAsync(x => (int?)x.StyleId);
            var nextId = (maxStyleId ?? 0) + counter;
            return nextId;
        }

        /// <summary>
        /// The url must already contain a query string, because every parameter is appended with
        /// "&amp;". Paging raises skip by top on each pass (0, 1000, 2000) and stops on a short
        /// page or a 404. A null body makes AddRange throw; that error is logged and rethrown like
        /// any other.
        /// </summary>
        public async Task<List<TDto>> GetBigDtos<TDto, TEntity>(string url) where TEntity : class
        {
            var dtos = new List<TDto>();
            var skipCount = 0;

            url += $"&top={top}&skip={skipCount}&storeId={storeId}";
            if (cashRegister != null)
            {
                url += $"&cashRegister={cashRegister}";
            }
            int rowCount;

            while (true)
            {
                try
                {
                    var results = await client.GetFromJsonAsync<List<TDto>>(url);
                    dtos.AddRange(results);
                    rowCount = results.Count;
                    if (rowCount < top)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException httpException && httpException.Message.Contains("404 (Not Found)"))
                    {
                        break;
                    }
                    else
                    {
                        _logger.LogError(ex, $"Failed to get DTOs for object {typeof(TEntity)}");
                        await ApplicationLogWriteLogPOS("SyncIn", $"Failed to get DTOs for object {typeof(TEntity)}", ex.Message, false);
                        throw;
                    }
                }
                url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                skipCount += top;
            }
            return dtos;
        }

        /// <summary>
        /// Keyset paging: after a full page, the first key component of the last DTO becomes the
        /// value of the lastEntityKey parameter for the next request. Paging only moves forward
        /// when the rows come back in that key's order.
        /// </summary>
        private async Task<List<TDto>> SyncEntityAsync<TDto, TEntity>(string tableName, string lastEntityKey, string lastEntityValue,
            Func<TDto, object[]> getKey, bool autoIdentity, string lastUpdateTimeUri, int companyId, int? distributionStoreClusterId,
            List<KeyValuePair<string, string>>? additionalQueryParams = null) where TEntity : class
        {
            var url = tableName + "?lastUpdateTime=" + lastUpdateTimeUri;
            if (distributionStoreClusterId != null)
            {
                url += $"&distributionStoreClusterId={distributionStoreClusterId}";
            }
            // A companyId of 0 leaves the parameter out.
            if (companyId != 0)
            {
                url += $"&companyId={companyId}";
            }
            url += $"&top={top}&{lastEntityKey}={lastEntityValue}&storeId={storeId}";
            if (cashRegister != null)
            {
                url += $"&cashRegister={cashRegister}";
            }
            if (additionalQueryParams != null)
            {
                foreach (var queryParam in additionalQueryParams)
                {
                    url += $"&{queryParam.Key}={queryParam.Value}";
                }
            }

            _logger.LogInformation("Getting " + tableName);

            await ApplicationLogWriteLogPOS("SyncIn", tableName, "Getting " + tableName, true);

            var allDtos = new List<TDto>();
            while (true)
            {
                try
                {
                    var dtos = await client.GetFromJsonAsync<List<TDto>>(url);
                    allDtos.AddRange(dtos);

                    if (dtos.Count < top)
                    {
                        break;
                    }

                    // Only the first element of the key array drives paging; any other key parts
                    // are ignored.
                    var entityValue = getKey(dtos.Last())[0].ToString();

                    // Swaps the old "key=value" text for the new value. Example: a page ending in
                    // key 4711 changes the parameter from its starting value to 4711.
                    url = url.Replace($"{lastEntityKey}=" + lastEntityValue, $"{lastEntityKey}=" + entityValue);
                    lastEntityValue = entityValue;
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException httpException && httpException.Message.Contains("404 (Not Found)"))
                    {
                        // A 404 ends paging and keeps the rows already collected.
                        break;
                    }
                    else
                    {
                        _logger.LogError(ex, $"Failed to get DTOs for object {typeof(TEntity)}");
                        await ApplicationLogWriteLogPOS("SyncIn", $"Failed to get DTOs for object {typeof(TEntity)}", ex.Message, false);
                        throw;
                    }
                }
            }
            // Checked after the loop, so an empty result is only logged and the empty list is
            // returned.
            CheckDtos(allDtos, tableName);
            return allDtos;
        }

        /// <summary>
        /// Without identity insert, this is a plain save followed by clearing the tracker.
        /// </summary>
        private async Task SaveIdentityInsertAsync(string tableName, bool useIdentityInsert)
        {
            if (!useIdentityInsert)
            {
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear();
            }
            else
            {
                // Bracket-quotes the name and doubles any closing bracket, so a]b becomes [a]]b].
                var quotedTableName = "[" + tableName.Replace("]", "]]") + "]";
                // IDENTITY_INSERT is a per-session setting, so the connection is held open to run
                // the SET statements and the save on the same session.
                await _context.Database.OpenConnectionAsync();
                try
                {
                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo." + quotedTableName + " ON");
                    await _context.SaveChangesAsync();
                }
                finally
                {
                    // Runs even when the save throws, so identity insert is switched off, the
                    // connection closed and the tracker cleared before the exception reaches the
                    // caller.
                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo." + quotedTableName + " OFF");
                    await _context.Database.CloseConnectionAsync();
                    _context.ChangeTracker.Clear();
                }
            }
        }
    }
}

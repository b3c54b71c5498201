using Entities.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SyncClient.Models;
using System.Net.Http.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        // The flows in SyncClient.RemoteFlows.cs read head office through the same client and
        // endpoint as the other steps, and take the values they pass to the store database's
        // procedures from the settings.
        private HttpClient _httpClient => client;
        private string _remoteBaseUrl => _configuration["SyncWebApiEndpoint"]!;
        private string? _masterDbName => _configuration["MasterDbName"];
        private string? _masterAlternativeAddressesName => _configuration["MasterAlternativeAddressesName"];
        private string? _masterContactClusterDetailName => _configuration["MasterContactClusterDetailName"];
        private ApplicationSettings _applicationSettings => _configuration.GetSection("ApplicationSettings").Get<ApplicationSettings>() ?? new ApplicationSettings();

        /// <summary>
        /// Reads the whole remote set of one table. A failed request throws, so the calling flow
        /// stops and logs it.
        /// </summary>
        private async Task<List<TDto>> GetRemoteData<TDto>(string tableName)
        {
            var response = await _httpClient.GetAsync(_remoteBaseUrl + tableName);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<List<TDto>>() ?? new List<TDto>();
        }

        /// <summary>
        /// Adds one ApplicationLogs row for this store and cash register and saves it;
        /// SyncOutApplicationLogHQR sends the rows that have no TransferTime. A failure's row
        /// (success false) first drops the unsaved changes of the step that failed, so they are
        /// neither saved with the row nor by a later step. A failure to write is logged, not
        /// rethrown, so logging never stops a sync.
        /// </summary>
        private async Task ApplicationLogWriteLogPOS(string process, string entity, string message, bool success)
        {
            try
            {
                if (!success)
                {
                    _context.ChangeTracker.Clear();
                }
                _context.ApplicationLogs.Add(new ApplicationLog
                {
                    StoreId = storeId,
                    CashRegister = cashRegister,
                    Process = process,
                    Entity = entity,
                    Message = message,
                    Success = success,
                    LogTime = DateTime.Now
                });
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }
    }
}

/*
 * Downloads server rows for one table that are newer than the local table's latest timestamp and
 * writes them into the local context. Two variants exist: one reads LastUpdateTime and one reads
 * ModifyTime as the watermark. Each variant builds a query URI from that value and fetches DTOs
 * through GetBigDtos. The DTOs then go to CheckDtos, and UpsertDtos writes them using the caller's
 * keySelector and identity-insert flag.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SyncClient.Mappers;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        #region サーバからクライアントへのインポート
        private async Task SyncInBigLastUpdateTime<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false)
            where TEntity : class, ILastUpdateTime
        {
            try
            {
                // When the table is empty, Max yields null, so the 1900-01-01 fallback requests
                // every row from the server.
                var lastUpdateTime = _context.Set<TEntity>().Max(x => x.LastUpdateTime) ?? new DateTime(1900, 1, 1);
                // The "o" round-trip format keeps sub-second precision, and escaping encodes its
                // ':' characters so the query string stays valid.
                string uri = tableName + "?lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTime.ToString("o")); /*ToString("o")で変換出来る*/

                _logger.LogInformation("Getting " + tableName);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, "Getting " + tableName, true);
                var dtos = await GetBigDtos<TDto, TEntity>(uri);

                CheckDtos(dtos, tableName);
                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);

            }
            catch (Exception ex)
            {
                // Discards entities tracked by a partly finished upsert so that a later
                // SaveChanges on this shared context won't save them; the exception is then logged
                // and not rethrown.
                _context.ChangeTracker.Clear();
                _logger.LogError(ex, "Error downloading " + tableName, ex);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, ex.Message, false);
            }
        }

        /// <summary>
        /// Mirrors SyncInBigLastUpdateTime but takes its watermark from ModifyTime, for entities
        /// implementing IModifyTime.
        /// </summary>
        private async Task SyncInBigModifyTime<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false)
           where TEntity : class, IModifyTime
        {
            try
            {
                var lastUpdateTime = _context.Set<TEntity>().Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                string uri = tableName + "?lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                _logger.LogInformation("Getting " + tableName);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, "Getting " + tableName, true);
                var dtos = await GetBigDtos<TDto, TEntity>(uri);

                CheckDtos(dtos, tableName);
                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                _logger.LogError(ex, "Error downloading " + tableName, ex);
                await ApplicationLogWriteLogPOS("SyncIn", tableName, ex.Message, false);
            }
        }

        #endregion
    }
}

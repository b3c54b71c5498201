/*
 * Pushes locally stored records to the central server over HTTP, one record at a time. Each sync
 * method selects rows whose transfer timestamp is still null, often limited to the current store.
 * It maps each row to a DTO with AutoMapper, posts it as JSON through the shared client, and
 * stamps the row's transfer time only when the response is successful. The stamps are saved with
 * one SaveChangesAsync after the loop, and the shared context's change tracker is then cleared
 * before the next step. SyncOutSS runs the individual steps in a fixed sequence and records start,
 * end or failure in the application log.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Models;
using System.Net.Http.Json;
using System.Text.Json;
using Attachment = Entities.Entities.Attachment;
using Session = Entities.Entities.Session;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Sends this store's standalone stock movements, together with their serial numbers and
        /// discounts, and marks each movement as transferred on success.
        /// </summary>
        private async Task SyncOutMovementsHQR()
        {
            _logger.LogInformation("Starting SyncOutMovementsHQR");

            // The ids of contacts already sent are loaded first. A movement tied to a client is
            // held back until that client has a transfer time. For example, a movement with
            // RelatedClientId 42 is skipped while contact 42 has none, and it is picked up on a
            // later run.
            var transferredContactIds = await _context.Contacts
                .Where(c => c.TransferTime != null)
                .Select(c => c.ContactId)
                .ToListAsync();

            // Only movements with no link to a delivery document detail, entrance goods delivery
            // or order detail, inventory or receipt are selected. The two includes load the child
            // collections, so the mapper can put them into the DTO and the count log can sum them.
            var entities = await _context.Movements
                .Where(m => m.TransferredTime == null
                            && m.StoreId == this.storeId
                            && m.DeliveryDocumentDetailsId == null 
                            && m.EntranceGoodsDeliveryDetailId == null 
                            && m.EntranceGoodsOrderDetailId == null 
                            && m.InventoryId == null 
                            && m.ReceiptId == null
                            && (m.RelatedClientId == null || transferredContactIds.Contains(m.RelatedClientId.Value)))
                .Include(m => m.MovementSns)
                .Include(m => m.MovementDiscounts)
                .ToListAsync();

            // The totals are summed across all selected movements; for example, three movements
            // with 2, 0 and 1 serial numbers log 3 movementSns.
            _logger.LogInformation($"Found {entities.Count} movements with {entities.Sum(x => x.MovementSns.Count)} movementSns and {entities.Sum(x => x.MovementDiscounts.Count)} movement discounts to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<MovementDto>(entity);
                    // The serialized JSON is only written to the debug log; the post below
                    // serializes the DTO again with the same options.
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    // The relative path is resolved against the shared client's base address. Only
                    // the status code decides success, and the response body is read only on
                    // failure.
                    var response = await client.PostAsJsonAsync("MovementsHQR", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Movement with id:{dto.MovementId} synced successfully with {dto.MovementDiscounts.Count} discounts and {dto.MovementSns.Count} serial numbers.");
                        // Local time is stored here. A non-null value is what removes the row from
                        // the next run's selection.
                        entity.TransferredTime = DateTime.Now;
                    }
                    else
                    {
                        // On a non-success status the row keeps a null transfer time, so it is
                        // selected and posted again on the next run.
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    // Catching the exception per entity lets the loop go on with the remaining
                    // movements after a mapping, serialization or network error.
                    _logger.LogError(ex.ToString());
                }
            }

            // The stamps are written only here. If this call throws, rows the server already
            // accepted keep a null time and are posted again on the next run.
            await _context.SaveChangesAsync();
            // Clearing detaches every loaded entity, so the shared context does not carry them
            // into the next sync step.
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutMovementsHQR");
        }

        private async Task SyncOutSessionsHQR()
        {
            _logger.LogInformation("Starting SyncOutSessionsHQR");

            // No store filter is applied, so every session without a transfer time is sent.
            var entities = await _context.Sessions.Where(x => x.TransferTime == null).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} sessions to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<SessionDto>(entity);
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("SessionsHQR", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Session with id:{dto.SessionId} synced successfully");
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }

                }
                catch (Exception ex)
                {

                    _logger.LogError(ex.ToString());
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();

            _logger.LogInformation("Ended SyncOutSessionsHQR");
        }

        /// <summary>
        /// Sends pending transaction signatures with no store filter, using the same per-row
        /// pattern as sessions.
        /// </summary>
        private async Task SyncOutTransactionSignatures()
        {
            _logger.LogInformation("Starting SyncOutTransactionSignatures");

            var entities = await _context.TransactionsSignatures.Where(x => x.TransferTime == null).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} transaction signatures to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    // The entity is mapped onto the TransactionsSignature type itself rather than
                    // a separate DTO class, and that result is what gets posted.
                    var dto = _mapper.Map<TransactionsSignature>(entity);
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("TransactionSignatures", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"TransactionSignature with id:{dto.TransactionSignatureId} synced successfully.");
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }

                }
                catch (Exception ex)
                {

                    _logger.LogError(ex.ToString());
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();

            _logger.LogInformation("Ended SyncOutTransactionSignatures");
        }

        /// <summary>
        /// Sends online voucher movements, each one preceded by a post of its parent voucher.
        /// </summary>
        private async Task SyncOutVouchersHQR()
        {
            _logger.LogInformation("Starting SyncOutVouchers");

            // Only voucher movements flagged IsOnline are selected. Other rows keep a null
            // transfer time and are never picked up by this method.
            var entities = await _context.VoucherMovements.Where(x => x.TransferTime == null && x.IsOnline == true).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} voucher movements to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    // The parent voucher is looked up by code, taking the first match.
                    var voucher = await _context.Vouchers.Where(x => x.VoucherCode == entity.VoucherCode).FirstOrDefaultAsync();

                    var voucherDto = _mapper.Map<VoucherDto>(voucher);
                    var json = JsonSerializer.Serialize(voucherDto, _jsonOptions);

                    var resp = await client.PostAsJsonAsync("Vocuhers", voucherDto, _jsonOptions);

                    // The outcome of the voucher post is only logged. The movement below is still
                    // posted and is stamped solely on its own response.
                    if (resp.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Voucher with code:{voucherDto.VoucherCode} synced successfully.");
                    }
                    else
                    {
                        _logger.LogError(await resp.Content.ReadAsStringAsync());
                    }

                    var dto = _mapper.Map<VoucherMovementDto>(entity);
                    json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("Vocuhers/VoucherMovements", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Voucher Movement with id:{dto.MovementGuid} synced successfully.");
                        // Only the voucher movement gets a transfer time. The voucher row is not
                        // stamped here, so the voucher is posted again whenever another of its
                        // movements is sent.
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutVouchers");
        }

        /// <summary>
        /// Runs the outbound steps in a fixed order, with start and end entries written to the
        /// application log around them.
        /// </summary>
        public async Task SyncOutSS()
        {
            // Per-row failures are handled inside each step. An exception that escapes a step,
            // such as a failed query or SaveChangesAsync, ends the whole run here, skips the later
            // steps and writes its message with a false flag.
            try
            {

                _logger.LogInformation("Starting SyncOutSS");
                // The final true flag marks a success entry; the catch below writes false instead.
                await ApplicationLogWriteLogPOS("SyncOut", "SyncOutSS", "Starting SyncOutSS", true);


                await SyncOutContacts();
                await SyncOutDeliveryDocuments();
                await SyncOutInvoicesHQR();
                await SyncOutStoreMonthClosesHQR();
                await SyncOutStoreYearClosesHQR();

                await SyncOutMoneyMovementsHQR();
                await SyncOutEntranceGoods();
                await SyncOutEntranceGoodsOrders();
                await SyncOutStoreOrdersHQR();
                await SyncOutAttachments();
                await SyncOutProgressives();
                await SyncOutContactClusterDetails();
                await SyncOutFidelityTransactions();
                await SyncOutProductContainers();

                // The setting is read synchronously. The optical steps run only if the parameter
                // row exists and its value is exactly the string True, so a missing row or a value
                // such as true skips them.
                var isOpticalClient = _context.StoreSetups.FirstOrDefault(x => x.ParameterName == "IsOpticalClient");
                if (isOpticalClient is not null && isOpticalClient.ParameterValue == "True")
                {
                    await SyncOutStorePrescribers();
                    await SyncOutClinicalStatusHQR();
                    await SyncOutProspects();
                    await SyncOutPurchaseOrders();
                }

                // These three steps run for every store, whether or not it is optical.
                await SyncOutWorkOrders();
                await SyncOutInventoriesProductContainers();
                await SyncOutInventories();

                _logger.LogInformation("Ended SyncOutSS");
                await ApplicationLogWriteLogPOS("SyncOut", "SyncOutSS", "Ended SyncOutSS", true);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
                await ApplicationLogWriteLogPOS("SyncOut", "SyncOutSS", ex.Message, false);
            }
        }

        public async Task SyncOutContacts()
        {
            _logger.LogInformation("Starting SyncOutContacts");

            // The included fidelity card is loaded so the mapper can carry it into the contact
            // DTO.
            var entities = await _context.Contacts.Where(x => x.TransferTime == null).Include(x => x.FidelityCard).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} contacts to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<ContactDto>(entity);
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    // The store id is passed as a query-string parameter alongside the contact
                    // body.
                    var response = await client.PostAsJsonAsync($"Contacts?storeId={storeId}", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Contact with ID {dto.ContactId} synced out");
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    // The exception is passed as the logger's exception argument, so its stack
                    // trace is kept with the entry.
                    _logger.LogError(ex, "Something went wrong when inserting Contacts into HQ DB");
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutContacts");
        }

        private async Task SyncOutStoreMonthClosesHQR()
        {
            _logger.LogInformation("Starting SyncOutStoreMonthClosesHQR");

            // Month closes are limited to this store, and a null transfer time marks them as
            // pending.
            var entities = await _context.StoreMonthCloses
                .Where(x => x.TransferTime == null)
                .Where(x => x.StoreId == storeId)
                .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} StoreMonthCloses to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<StoreMonthCloseDto>(entity);
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("StoreMonthCloses", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"StoreMonthClose with id:{dto.StoreMonthCloseId} synced out successfully");
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception syncing StoreMontheClose with id:{entity.StoreMonthCloseId}: {ex}");
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutStoreMonthClosesHQR");
        }

        private async Task SyncOutStoreYearClosesHQR()
        {
            _logger.LogInformation("Starting SyncOutStoreYearClosesHQR");

            // This follows the same flow as month closes, filtered to this store and posted to the
            // year-close endpoint.
            var entities = await _context.StoreYearCloses
                .Where(x => x.TransferTime == null)
                .Where(x => x.StoreId == storeId)
                .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} StoreYearCloses to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<StoreYearCloseDto>(entity);
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("StoreYearCloses", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"StoreYearCloses with id:{dto.StoreYearCloseId} synced out successfully");
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception syncing StoreYearClose with id:{entity.StoreYearCloseId}: {ex}");
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutStoreYearClosesHQR");
        }

        private async Task SyncOutMoneyMovementsHQR()
        {
            _logger.LogInformation("Starting SyncOutMoneyMovements");

            // Selects this store's money movements that still lack a transfer time. Each one is
            // posted separately, so a failure leaves only that row pending.
            var entities = await _context.MoneyMovements
                .Where(x => x.StoreId == storeId)
                .Where(x => x.TransferTime == null)
                .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} Money Movements to be synced out.");
            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<MoneyMovementDto>(entity);
                    var json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("MoneyMovements", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"MoneyMovement with ID {dto.MoneyMovementId} synced out");
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Something went wrong when inserting ProductContainers into HQ DB");
                }
            }

            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutMoneyMovements");
        }
    }
}

/*
 * Pulls purchase orders, store orders, item templates, product containers and external movements
 * from HQ into the local database, and pushes this store's unsent day closes, receipts,
 * application logs and other POS data back. Each sync-in method reads the newest local timestamp
 * of its table as a watermark, asks HQ for changes since then through GetBigDtos and writes them
 * with UpsertDtos. Where a DTO carries nested collections, the children are copied into their own
 * lists and nulled on the parents, so each level is upserted on its own, parents first. Each
 * sync-out method loads rows with no transfer time for storeId, posts them one at a time, stamps
 * the transfer time only on success, then saves once and clears the shared _context's change
 * tracker. Sync-in failures are logged and written through ApplicationLogWriteLogPOS instead of
 * being rethrown.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SyncClient.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;


namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Stores the fetched graph as four flat upserts: buyer plans, then orders, then order
        /// products, then order styles. Each parent level is written before the level beneath it.
        /// </summary>
        private async Task SyncInPurchaseOrders()
        {
            try
            {
                string url = $"PurchaseOrders";

                // Max over a nullable column gives null on an empty table, so the first run falls
                // back to 1900 and asks for everything.
                var lastUpdateTime = _context.PurchaseOrders.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                // The "o" round-trip format keeps fractional seconds and any offset. Escaping
                // encodes its colons, so the value travels as one query parameter.
                url += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
                _logger.LogInformation("Getting PurchaseOrders");

                await ApplicationLogWriteLogPOS("SyncIn", "PurchaseOrders", $"Getting PurchaseOrders", true);

                var dtos = await GetBigDtos<PurchaseOrderDto, PurchaseOrder>(url);
                CheckDtos(dtos, "PurchaseOrders");
                // There is one entry per order, so a buyer plan shared by several orders appears
                // once for each of them.
                var buyerPlans = dtos.Select(x => x.BuyerPlan).ToList();
                // An order whose product list is null makes SelectMany throw, which sends the
                // whole method to the catch below before anything is upserted.
                var purchaseOrderProducts = dtos.SelectMany(x => x.PurchaseOrderProducts).ToList();
                var purchaseOrderStyles = purchaseOrderProducts.SelectMany(x => x.PurchaseOrderStyles).ToList();
                await UpsertDtos<BuyerPlanDto, BuyerPlan>($"BuyerPlans", dto => [dto.BuyerPlanId], true, buyerPlans);
                // The child lists above hold the same objects, so nulling the navigations only
                // here leaves the children in their own lists while the orders go to UpsertDtos
                // without a nested graph.
                foreach (var dto in dtos)
                {
                    dto.BuyerPlan = null;
                    dto.PurchaseOrderProducts = null;
                }

                // Styles were already collected above, so clearing them leaves the products flat
                // for their own upsert.
                foreach (var dto in purchaseOrderProducts)
                {
                    dto.PurchaseOrderStyles = null;
                }
                await UpsertDtos<PurchaseOrderDto, PurchaseOrder>($"PurchaseOrders", dto => [dto.PurchaseOrderGuid], true, dtos);
                await UpsertDtos<PurchaseOrderProductDto, PurchaseOrderProduct>($"PurchaseOrderProducts", dto => [dto.PurchaseOrderProductGuid], true, purchaseOrderProducts);
                await UpsertDtos<PurchaseOrderStyleDto, PurchaseOrderStyle>($"PurchaseOrderStyles", dto => [dto.PurchaseOrderStyleGuid], true, purchaseOrderStyles);
            }
            catch (Exception e)
            {
                // Any failure in the fetch or in one of the four upserts lands here, and this
                // method does nothing to undo upserts that already ran.
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "PurchaseOrders", e.Message, false);
            }
        }

        /// <summary>
        /// Uses ReceivedTime rather than ModifyTime as the watermark, skips CheckDtos and upserts
        /// one flat list keyed by StoreOrderId with the flag false.
        /// </summary>
        private async Task SyncInStoreOrders()
        {
            try
            {
                string url = $"StoreOrders";

                var lastUpdateTime = _context.StoreOrders.Max(x => x.ReceivedTime) ?? new DateTime(1900, 1, 1);
                url += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
                _logger.LogInformation("Getting StoreOrders");

                await ApplicationLogWriteLogPOS("SyncIn", "StoreOrders", $"Getting StoreOrders", true);

                var dtos = await GetBigDtos<StoreOrderDto, StoreOrder>(url);
                await UpsertDtos<StoreOrderDto, StoreOrder>($"StoreOrders", dto => [dto.StoreOrderId], false, dtos);
            }
            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "StoreOrders", e.Message, false);
            }
        }

        /// <summary>
        /// Order matters here. Details are copied out and detached, templates missing from HQ's id
        /// list are deleted, row types are synced through SyncIn, and then templates are upserted
        /// before their details.
        /// </summary>
        private async Task SyncInItemTemplates()
        {
            try
            {
                string url = $"ItemTemplates";

                var lastUpdateTime = _context.ItemTemplates.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                url += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
                _logger.LogInformation("Getting ItemTemplates");

                await ApplicationLogWriteLogPOS("SyncIn", "ItemTemplates", $"Getting ItemTemplates", true);


                var dtos = await GetBigDtos<ItemTemplateDto, ItemTemplate>(url);
                CheckDtos(dtos, "ItemTemplates");

                var itemTemplateDetails = dtos.SelectMany(x => x.ItemTemplateDetails).ToList();

                foreach (var dto in dtos)
                {
                    dto.ItemTemplateDetails = null;
                }

                // This runs after the fetch, so the watermark above was read before any row was
                // deleted. A failed delete does not stop the upserts that follow.
                await DeleteItemTemplatesNotFoundInHQ();
                // Row types are keyed by RowType and synced before the templates and details are
                // written.
                await SyncIn<ItemTemplateRowTypeDto, ItemTemplateRowType>("ItemTemplateRowTypes", dto => [dto.RowType], false);
                await ApplicationLogWriteLogPOS("SyncIn", "ItemTemplates", $"Upserting ItemTemplates", true);
                await UpsertDtos<ItemTemplateDto, ItemTemplate>($"ItemTemplates", dto => [dto.ItemTemplateId], true, dtos);
                await ApplicationLogWriteLogPOS("SyncIn", "ItemTemplates", $"Upserting ItemTemplateDetails", true);
                await UpsertDtos<ItemTemplateDetailDto, ItemTemplateDetail>($"ItemTemplateDetails", dto => [dto.ItemTemplateDetailId], true, itemTemplateDetails);
            }

            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "ItemTemplates", e.Message, false);
            }

        }

        /// <summary>
        /// SyncInItemTemplates awaits it, so the delete is done before the upserts use the same
        /// context; its exceptions are handled only by its own catch.
        /// </summary>
        private async Task DeleteItemTemplatesNotFoundInHQ()
        {
            try
            {
                // GetFromJsonAsync throws on a non-success status, and the catch below logs it.
                var itemTemplateIds = await client.GetFromJsonAsync<List<int>>("ItemTemplates\\Ids");

                // A null or empty id list leaves both tables untouched instead of deleting every
                // template.
                if (itemTemplateIds != null && itemTemplateIds.Count != 0)
                {
                    // Details go first in the same batch, so no detail is left pointing at a
                    // removed template. For ids [3, 7] the batch is "DELETE FROM
                    // ItemTemplateDetails where ItemTemplateId NOT IN(3,7)" followed by the same
                    // statement for ItemTemplates.
                    var sqlQuery = "DELETE FROM ItemTemplateDetails where ItemTemplateId NOT IN(" + string.Join(",", itemTemplateIds.ToArray()) + ") ";
                    sqlQuery += "DELETE FROM ItemTemplates where ItemTemplateId NOT IN(" + string.Join(",", itemTemplateIds.ToArray()) + ")";

                    // ExecuteSqlRaw runs synchronously against the database and does not update
                    // entities already tracked by the context.
                    _context.Database.ExecuteSqlRaw(sqlQuery, "Inactive");
                }
            } catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "ItemTemplates", e.Message, false);
            }
            
        }

        /// <summary>
        /// Only containers returned in this batch lose their stored details, and containers HQ did
        /// not return keep theirs.
        /// </summary>
        private async Task SyncInProductContainers()
        {
            try
            {
                string url = $"ProductContainers";

                var lastUpdateTime = _context.ProductContainers.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                url += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
                _logger.LogInformation("Getting ProductContainers");

                await ApplicationLogWriteLogPOS("SyncIn", "ProductContainers", $"Getting ProductContainers", true);


                var dtos = await GetBigDtos<ProductContainerDto, ProductContainer>(url);
                CheckDtos(dtos, "ProductContainers");

                // The details of the containers in this batch are removed, as they come again with
                // them; the containers are then upserted without the true flag used for purchase
                // orders and item templates.
                await DeleteProductContainerDetails(dtos.Select(dto => dto.ProductContainerId).ToList());
                await UpsertDtos<ProductContainerDto, ProductContainer>($"ProductContainers", dto => [dto.ProductContainerId], false, dtos);
            }

            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "ProductContainers", e.Message, false);
            }

        }

        /// <summary>
        /// Exceptions are not caught here, so SyncInProductContainers' catch receives them and its
        /// upsert is skipped. An empty id list matches no rows, so nothing is deleted.
        /// </summary>
        private async Task DeleteProductContainerDetails(List<int> productContainerIds)
        {
            // The rows are loaded into memory and tracked before removal; the tracker is cleared
            // after saving so later upserts start from an empty context.
            var productContainerDetails = _context.Set<ProductContainerDetail>().Where(detail => productContainerIds.Contains(detail.ProductContainerId)).ToList();
            _context.RemoveRange(productContainerDetails);
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();

        }

        /// <summary>
        /// The watermark is the newest ModifyTime over all local Movements, not only external ones,
        /// so a recent locally created movement moves it forward too.
        /// </summary>
        private async Task SyncInExternalMovements()
        {
            try
            {
                string url = $"Movements/ExternalMovements";

                var lastUpdateTime = _context.Movements.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                url += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
                _logger.LogInformation("Getting Movements");

                await ApplicationLogWriteLogPOS("SyncIn", "External Movements", $"Getting External Movements", true);

                var dtos = await GetBigDtos<MovementDto, Movement>(url);
                CheckDtos(dtos, "Movements");

                await UpsertDtos<MovementDto, Movement>($"Movements", dto => [dto.MovementId], false, dtos);
            }
            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "External Movements", e.Message, false);
            }
        }

        /// <summary>
        /// Sends this store's untransferred logs to HQ one at a time. A failed post leaves
        /// TransferTime null, so the same log is loaded again on the next run.
        /// </summary>
        private async Task SyncOutApplicationLogHQR()
        {
            _logger.LogInformation("Starting SyncOutApplicationLog");
            var applicationLogs = await _context.ApplicationLogs.Where(x =>
                    x.TransferTime == null && x.StoreId == storeId)
                .ToListAsync();

            _logger.LogInformation($"Found {applicationLogs.Count} ApplicationLogs to be synced out.");
            foreach (var applicationLog in applicationLogs)
            {
                try
                {
                    var applicationLogDto = _mapper.Map<ApplicationLogDto>(applicationLog);
                    // The serialized string feeds only the debug log; PostAsJsonAsync serializes
                    // the DTO again with the same options.
                    string json = JsonSerializer.Serialize(applicationLogDto, _jsonOptions);
                    _logger.LogDebug(json);
                    var response = await client.PostAsJsonAsync("ApplicationLog", applicationLogDto, _jsonOptions);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"ApplicationLog with id:{applicationLogDto.ApplicationLogId} synced out successfully");
                        // Only the tracked entity is changed here, and nothing is written until
                        // the save after the loop.
                        applicationLog.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        // A non-success response logs only its body and leaves the log unstamped.
                        _logger.LogError($"{response.Content.ReadAsStringAsync().Result}");
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message);
                }
            }

            // One save for every log HQ accepted in this run.
            await _context.SaveChangesAsync();
            // Clearing the tracker keeps these entities from leaking into later steps that share
            // _context.
            _context.ChangeTracker.Clear();
        }

        /// <summary>
        /// Runs the outgoing steps in a fixed order. An exception escaping one step skips all later
        /// steps and goes to the catch. SyncOutStoreDayClose, SyncOutReceipts and
        /// SyncOutApplicationLogHQR catch per-item failures themselves, so from them only the load
        /// query or the final save can reach this catch.
        /// </summary>
        public async Task SyncOutPos()
        {
            try
            {
                _logger.LogInformation("Starting SyncOutPos");

                await ApplicationLogWriteLogPOS("SyncOut", "SyncOutPos", $"Starting SyncOutPos", true);
                await SyncOutStoreDayClose();
                await SyncOutReceipts();
                await SyncOutMovementsHQR();
                await SyncOutSessionsHQR();
                await SyncOutTransactionSignatures();
                await SyncOutVouchersHQR();
                await SyncOutApplicationLogHQR();

                _logger.LogInformation("Ended SyncOutPos");
                await ApplicationLogWriteLogPOS("SyncOut", "SyncOutPos", $"Ended SyncOutPos", true);
            }
            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncOut", "SyncOutPos", e.Message, false);
            }
        }
        /// <summary>
        /// Loads this store's untransferred day closes with their money movements and VAT rows. On
        /// a successful post the close and each of its money movements are stamped, while VAT rows
        /// get no stamp here.
        /// </summary>
        private async Task SyncOutStoreDayClose()
        {
            _logger.LogInformation("Starting SyncOutStoreDayClose");

            var storeDayCloses =
                await _context.StoreDayCloses.Include(x => x.MoneyMovements).Include(x => x.StoreDayCloseVats).Where(x => x.TransferTime == null && x.StoreId == storeId).ToListAsync();

            _logger.LogInformation($"Found {storeDayCloses.Count} store day closes with {storeDayCloses.Sum(x => x.MoneyMovements.Count)} money movements and {storeDayCloses.Sum(x => x.StoreDayCloseVats.Count)} store day close vats to be synced out.");

            foreach (var storeDayClose in storeDayCloses)
            {
                try
                {
                    var storeDayCloseDto = _mapper.Map<StoreDayCloseDto>(storeDayClose);

                    string json = JsonSerializer.Serialize(storeDayCloseDto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("StoreDayCloses", storeDayCloseDto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation(
                            $"StoreDayCloses with id:{storeDayCloseDto.StoreDayCloseId} synced successfully, with {storeDayCloseDto.StoreDayCloseVats.Count} vats and {storeDayCloseDto.MoneyMovements.Count} money movements");
                        // DateTime.Now is read separately for each row, so a close and its money
                        // movements can carry slightly different times.
                        storeDayClose.TransferTime = DateTime.Now;
                        foreach (var moneyMovement in storeDayClose.MoneyMovements)
                        {
                            moneyMovement.TransferTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        _logger.LogError($"{response.Content.ReadAsStringAsync().Result}");
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e.ToString());
                }
            }
            // One save commits every stamp set above. If it throws, none of this run's stamps
            // persist and the same closes are loaded again next run.
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutStoreDayClose");
        }
        /// <summary>
        /// A receipt is sent only when it has no contact or its contact already has a TransferTime,
        /// so a receipt waits until its contact is marked as transferred.
        /// </summary>
        public async Task SyncOutReceipts()
        {
            _logger.LogInformation("Starting SyncOutReceipts");

            // The ids are loaded into memory first and then used by Contains in the receipt query.
            // With contacts 5 and 9 transferred, receipts with ContactId 5, 9 or null are picked,
            // while one with 12 waits.
            var contacts = await _context.Contacts.Where(c => c.TransferTime != null).Select(c => c.ContactId).ToListAsync();

            var receipts = await _context.Receipts
                .Where(r => r.TransferredTime == null && r.StoreId == storeId && (r.ContactId == null || contacts.Contains(r.ContactId.Value)))
                .Include(r => r.ReceiptDiscounts)
                .Include(r => r.ReceiptPayments)
                .Include(r => r.Movements)
                .ToListAsync();

            _logger.LogInformation($"Found {receipts.Count} receipts with {receipts.Sum(x => x.ReceiptDiscounts.Count)} receipt discounts, {receipts.Sum(x => x.ReceiptPayments.Count)} receipt payments and {receipts.Sum(x => x.Movements.Count)} movements to be synced out.");
            foreach (var receipt in receipts)
            {
                try
                {
                    var receiptDto = _mapper.Map<ReceiptDto>(receipt);
                    string json = JsonSerializer.Serialize(receiptDto, _jsonOptions);
                    _logger.LogDebug(json);
                    var response = await client.PostAsJsonAsync("Receipts", receiptDto, _jsonOptions);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation(
                            $"Receipt with id:{receiptDto.ReceiptId} synced successfully, with {receiptDto.ReceiptPayments.Count} payments, {receiptDto.ReceiptDiscounts.Count} discounts and {receiptDto.Movements.Count} movements.");
                        // Only the receipt and its movements are stamped with TransferredTime, and
                        // discounts and payments are left as they are.
                        receipt.TransferredTime = DateTime.Now;
                        foreach (var movement in receipt.Movements)
                        {
                            movement.TransferredTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        // A rejected receipt keeps a null TransferredTime and is retried on the
                        // next run.
                        _logger.LogError($"{response.Content.ReadAsStringAsync().Result}");
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e.ToString());
                }
            }
            // If this save throws, no receipt or movement from this run keeps its stamp, and the
            // exception propagates to SyncOutPos.
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation("Ended SyncOutReceipts");
        }
    }
}

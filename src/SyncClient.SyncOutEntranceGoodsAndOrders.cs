/*
 * Pushes this store's pending local records to the HQ HTTP API, posting one record at a time. Each
 * method follows the same steps: it queries the shared EF context for untransferred rows, maps
 * each row to a DTO with AutoMapper, logs the JSON and posts it with the shared HttpClient. When
 * HQ accepts a row, the method stamps a transfer time on the tracked entity so the next query
 * skips it. A rejected or throwing row is only logged, keeps its null mark and is posted again on
 * the next call. Most methods end with one SaveChangesAsync that persists every mark, then clear
 * the change tracker.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient
{
	public partial class SyncClient
	{
		//Pentru HQR intrari marfa 
		async Task SyncOutEntranceGoods()
		{
			_logger.LogInformation("Starting SyncOutEntranceGoodsHQR");
			// Selects certified receipts of this store whose delivery document exists and has no
			// TransferTime yet, so the document's TransferTime is the "already sent" flag here.
			// The Include chain loads documents, details and their movements for both the mapper
			// and the marking loop below.
			List<EntranceGood> entities = await _context.EntranceGoods.Include(x => x.DeliveryDocument).ThenInclude(x => x.DeliveryDocumentDetails).ThenInclude(m => m.MovementEntranceGoodsDeliveryDetails).Where(x => x.CertifyTime != null ).Where(x => x.DeliveryDocument != null && x.DeliveryDocument.TransferTime == null ).Where(x => x.StoreId == storeId).ToListAsync();

			_logger.LogInformation($"Found {entities.Count} Entrance Goods to be synced out.");

			foreach (EntranceGood entity in entities)
			{
				try
				{
					EntranceGoodDto dto = _mapper.Map<EntranceGoodDto>(entity);

					// The delivery document is mapped on its own and assigned explicitly,
					// replacing whatever the EntranceGoodDto mapping put in that property.
					dto.DeliveryDocument = _mapper.Map<DeliveryDocumentDto>(entity.DeliveryDocument);
					string entranceGoodJson = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(entranceGoodJson);
					// HQ's clock is fetched before the post so ReceiveTime reflects server time,
					// while TransferTime uses the local clock. If this GET throws, the catch logs
					// the error and the receipt stays unmarked.
					DateTime serverTime = await client.GetFromJsonAsync<DateTime>("Server\\Time");
                    HttpResponseMessage response = await client.PostAsJsonAsync("EntranceGoods", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"EntranceGood with id:{dto.EntranceGoodsId} with {dto.DeliveryDocument.DeliveryDocumentId} delivery document and {dto.DeliveryDocument.DeliveryDocumentDetails.Count} delivery document details synced successfully");

						// ---> suntem siguri ca sincronizat deja data pe HQR, atunci adaugam datele de mai jos 
						entity.ReceiveTime = serverTime;
						// The query already requires a delivery document, so for these rows this
						// check always passes.
						if (entity.DeliveryDocument != null)
						{
							// These assignments only change tracked entities; nothing is written
							// until SaveChangesAsync after both loops. Setting the document's
							// TransferTime is what drops this receipt from the query above next
							// time.
							entity.DeliveryDocument.TransferTime = DateTime.Now;
							entity.DeliveryDocument.ReceiveTime = serverTime;
							entity.DeliveryDocument.LastUpdateTime = serverTime;
							foreach (DeliveryDocumentDetail ddt in entity.DeliveryDocument.DeliveryDocumentDetails)
							{
								foreach (Movement m in ddt.MovementEntranceGoodsDeliveryDetails)
								{
									// Every movement under every detail gets the same local
									// transfer stamp.
									m.TransferredTime = DateTime.Now;
								}
							}
						}

					}
					else
					{
						// On a non-success status the response body is logged and nothing is
						// marked, so the receipt is retried on the next call.
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing EntranceGood with id:{entity.EntranceGoodsId}: {e}");
				}
			}

			//sincornizam miscarile care sunt pregatite sa se insereze in tab intermediar
			List<MovementsToDownload> moveToDownload = await _context.MovementsToDownloads.Where(x => x.TransferTime == null).ToListAsync();
			// Intermediate movement rows with no TransferTime are posted one by one; this query
			// has no store filter.
			foreach(MovementsToDownload entity in moveToDownload)
			{
				try
				{
					var dto = _mapper.Map<MovementsToDownloadDto>(entity);
					string json = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(json);
					HttpResponseMessage response = await client.PostAsJsonAsync("MovementToDownload", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"MovementToDownload with id:{dto.MovementId} synced successfully ");
						entity.TransferTime = DateTime.Now;
					}
					else
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing MovementToDownload with id:{entity.MovementId}: {e}");
				}

			}
			// A single save persists the marks from both loops. If it throws, the marks for rows
			// HQ already accepted are not stored, and those rows are posted again next call.
			await _context.SaveChangesAsync();
			// Detaching every tracked entity makes the next sync method load fresh rows from the
			// shared context instead of reusing these instances.
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutEntranceGoodsHQR");
		}

		async Task SyncOutEntranceGoodsOrders()
		{
			_logger.LogInformation("Starting SyncOutEntranceGoodsOrders");

			// Supplier orders are selected by a non-null source supplier and a null transfer time;
			// an accepted order gets its receive and transfer times, so it is not posted again.
			List<Entities.Entities.EntranceGood> entities = await _context.EntranceGoods.Include(x=>x.EntranceGoodsOrderDetails).ThenInclude(egod=> egod.Movements).Where(x => x.CertifyTime != null).Where(x => x.TransferTime == null).Where(x => x.StoreId == storeId).Where(x => x.SourceSupplierId!=null).ToListAsync();
			_logger.LogInformation($"Found {entities.Count} entrance goods orders to be synced out.");
			foreach (EntranceGood entity in entities)
			{
				try
				{
					// Order details and their movements were included in the query so the mapper
					// can reach them. Unlike the receipt sync, no delivery document is attached.
					EntranceGoodDto dto = _mapper.Map<EntranceGoodDto>(entity);
					string entranceGoodsOrderJson = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(entranceGoodsOrderJson);
					DateTime serverTime = await client.GetFromJsonAsync<DateTime>("Server\\Time");
					// Orders go to a separate endpoint from plain receipts, which are posted to
					// "EntranceGoods".
					HttpResponseMessage response = await client.PostAsJsonAsync("EntranceGoods\\Orders", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"EntranceGoodOrders with id:{dto.EntranceGoodsId} successfully synced");
						entity.ReceiveTime = serverTime;
						// The entity's own TransferTime is the mark tested by the query, so
						// setting it stops the order from being sent again.
						entity.TransferTime = DateTime.Now;

					}
					else
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing EntranceGood with id:{entity.EntranceGoodsId}: {e}");
				}
			}
			await _context.SaveChangesAsync();
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutEntranceGoodsOrders");

		}

		async Task SyncOutStoreOrdersHQR()
		{
			_logger.LogInformation("Starting SyncOutStoreOrders");
			// Picks orders created by this store that the store has not yet certified and that
			// have not been transferred, together with their details.
			List<Entities.Entities.StoreOrder> entities = await _context.StoreOrders.Include(x => x.StoreOrderDetails).Where(x => x.StoreCertifyTime == null).Where(x => x.TransferredTime == null).Where(x => x.CreateStoreId == storeId).ToListAsync();
			_logger.LogInformation($"Found {entities.Count} store orders to be synced out.");
			foreach (StoreOrder entity in entities)
			{
				try
				{
					StoreOrderDto dto = _mapper.Map<StoreOrderDto>(entity);
					string storeOrderJson = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(storeOrderJson);
					HttpResponseMessage response = await client.PostAsJsonAsync("StoreOrders", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"StoreOrderDetails with id:{dto.StoreOrderId} successfully synced");

						// Only TransferredTime is stamped, which alone removes the order from
						// later runs even while StoreCertifyTime stays null.
						entity.TransferredTime = DateTime.Now;

					}
					else
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing StoreOder with id:{entity.StoreOrderId}: {e}");
				}
			}
			await _context.SaveChangesAsync();
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutStoreOrders");
		}

		async Task SyncOutAttachments()
		{
			_logger.LogInformation("Starting SyncOutAttachments");
			// Attachments are not filtered by store; every row with a null TransferTime is sent.
			List<Entities.Entities.Attachment> entities = await _context.Attachments.Where(x => x.TransferTime == null).ToListAsync();
			_logger.LogInformation($"Found {entities.Count} attachments to be synced out.");
			foreach (Entities.Entities.Attachment entity in entities)
			{
				try
				{
					AttachmentDto dto = _mapper.Map<AttachmentDto>(entity);
					string attachmentJson = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(attachmentJson);
					HttpResponseMessage response = await client.PostAsJsonAsync("Attachments", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"Attachment with id:{dto.AttachmentId} synced out successfully");
						entity.TransferTime = DateTime.Now;

					}
					else
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing Attachment with id:{entity.AttachmentId}: {e}");
				}
			}
			await _context.SaveChangesAsync();
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutAttachments");
		}

		async Task SyncOutProgressives()
		{

			_logger.LogInformation("Starting SyncOutProgressives");
			// No transfer filter is applied, and nothing is marked after a successful post, so
			// each matching progressive is posted on every call.
			List<Entities.Entities.Progressive> entities = await _context.Progressives.Where(x=>x.StoreId == storeId).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} progressives to be synced out.");
            foreach (Entities.Entities.Progressive entity in entities)
			{
				try
				{
					// The key-table name is upper-cased before the search, so "pos_receipts"
					// becomes "POS_RECEIPTS" and is skipped. A null KeyTable throws here and is
					// logged by the catch for that row.
					if(entity.KeyTable.ToUpper().Contains("RECEIPTS"))
					{
						continue;
					}
					ProgressiveDto entityDto = _mapper.Map<ProgressiveDto>(entity);
					string progressiveJson = JsonSerializer.Serialize(entityDto, _jsonOptions);
					_logger.LogDebug(progressiveJson);
					HttpResponseMessage response = await client.PostAsJsonAsync("Progressives", entityDto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"Progressive with id:{entityDto.ProgressiveId} synced out successfully");

					}
					else
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing Progressive with id:{entity.ProgressiveId}: {e}");
				}
			}
			// No entity is modified, so the method ends without saving or clearing the tracker.
			_logger.LogInformation("Ended SyncOutProgressives");
		}

		async Task SyncOutContactClusterDetails()
		{
            _logger.LogInformation("Starting SyncOutContactClusterDetails");
            // All contact cluster details with no TransferTime are selected, with no store filter.
            List<ContactClusterDetail> details = await _context.ContactClusterDetails.Where(ccd => ccd.TransferTime == null).ToListAsync();
            _logger.LogInformation($"Found {details.Count} contact cluster details to be synced out.");
            foreach(ContactClusterDetail detail in details)
			{
				try
				{
					ContactClusterDetailDto ccdDto = _mapper.Map<ContactClusterDetailDto>(detail);
					string ccdDtoJson = JsonSerializer.Serialize(ccdDto, _jsonOptions);
					// The JSON is logged at Information level, while the other methods log it at
					// Debug.
					_logger.LogInformation(ccdDtoJson);
					HttpResponseMessage ccdResponse = await client.PostAsJsonAsync($"ContactClusterDetails", ccdDto, _jsonOptions);
                    if (ccdResponse.IsSuccessStatusCode)
					{
						_logger.LogInformation($"ContactClusterDetail with id:{ccdDto.ContactClusterDetailId} synced successfully.");
						detail.TransferTime = DateTime.Now;
					} 
					else
					{
						// This branch logs a fixed message with the cluster id and does not read
						// the response body.
						_logger.LogError($"Something went wrong when inserting contact cluster details with id:{ccdDto.ContactClusterId} into HQ DB");
					}
				}
				catch (Exception ex)
				{
					_logger.LogError(ex.ToString());
				}
			}
			await _context.SaveChangesAsync();
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutContactClusterDetails");
        }

		async  Task SyncOutFidelityTransactions()
		{
            _logger.LogInformation("Starting SyncOutFidelityTransactions");
            // Fidelity transactions are selected only by a null TransferTime, regardless of store.
            List<FidelityTransaction> entities = await _context.FidelityTransactions.Where(x => x.TransferTime == null).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} FidelityTransactions to be synced out.");
            foreach (FidelityTransaction entity in entities)
			{
				try
				{
					FidelityTransactionDto dto = _mapper.Map<FidelityTransactionDto>(entity);
					string fidelityTransactionJson = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(fidelityTransactionJson);
					HttpResponseMessage response = await client.PostAsJsonAsync("FidelityTransactions", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"FidelityTransaction with id:{dto.TransactionId} synced out successfully");
						entity.TransferTime = DateTime.Now;

					}
					else
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception e)
				{
					_logger.LogError($"Exception syncing FidelityTransaction with id:{entity.TransactionId}: {e}");
				}
			}
			await _context.SaveChangesAsync();
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutFidelityTransactions");
		}

		async Task SyncOutProductContainers()
		{
			_logger.LogInformation("Starting SyncOutProductContainers");
			// Selects this store's untransferred containers whose type code is "PIL". EF Core
			// translates the navigation used in the filter into a join, so the type entity does
			// not need to be loaded.
			List<ProductContainer> entities = await _context.ProductContainers.Where(x => x.StoreId == storeId).Where(x => x.ProductContainerType.Code == "PIL").Where(x => x.TransferTime == null).ToListAsync();
            _logger.LogInformation($"Found {entities.Count} Product Containers to be synced out.");
			foreach (ProductContainer entity in entities)
			{
				try
				{
					ProductContainerDto dto = _mapper.Map<ProductContainerDto>(entity);
					string productContainerJson = JsonSerializer.Serialize(dto, _jsonOptions);
					_logger.LogDebug(productContainerJson);
					HttpResponseMessage response = await client.PostAsJsonAsync("ProductContainers", dto, _jsonOptions);
					if (response.IsSuccessStatusCode)
					{
						_logger.LogInformation($"ProductContainer with ID {dto.ProductContainerId} synced out");
						entity.TransferTime = DateTime.Now;
					}
					else if (response.StatusCode == HttpStatusCode.NotFound)
					{
						_logger.LogError(response.Content.ReadAsStringAsync().Result);
					}
					else
					{
						_logger.LogInformation($"Something went wrong with syncing ProductContainer {dto.ProductContainerId}");

					}
				}
				catch (Exception e)
				{
					// The exception object is passed to the logger directly, so its details are
					// kept with the fixed message.
					_logger.LogError(e, $"Something went wrong when inserting ProductContainers into HQ DB");
				}
			}
			await _context.SaveChangesAsync();
			_context.ChangeTracker.Clear();
			_logger.LogInformation("Ended SyncOutProductContainers");
		}
	}
}

/*
 * Pushes locally created records of several kinds (prescribers, clinical statuses, prospects,
 * purchase orders, work orders, product containers and inventories) to a remote HTTP service. Each
 * method queries the EF context for rows whose TransferTime is null, maps each row to a DTO with
 * AutoMapper and posts it as JSON through the shared client with _jsonOptions. When the post
 * succeeds, the method stamps TransferTime on the tracked entity. Stamps are saved once after the
 * loop, and the change tracker is then cleared so the next method starts with nothing tracked. A
 * row that fails keeps a null TransferTime and is selected again on the next run. Clinical
 * statuses and work orders with a creating contact are only picked up once that contact already
 * has a TransferTime.
 */
using System.Text.Json;
using Entities.Entities;
using AutoMapper;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace SyncClient;

public partial class SyncClient
{
    private async Task SyncOutStorePrescribers()
    {
        
        _logger.LogInformation("Starting SyncOutStorePrescribers");
        // Both conditions must hold: the row is untransferred and belongs to this.storeId. A
        // prescriber that has been stamped is not selected again.
        List<Prescriber> prescribers = await _context.Prescribers.Where(x => x.TransferTime == null).Where(x=>x.StoreId==this.storeId).ToListAsync();
        _logger.LogInformation($"Found {prescribers.Count} Prescribers to be synced out.");
        foreach (Prescriber prescriber in prescribers)
        {
            try
            {
                var prescriberDto = _mapper.Map<Dtos.PrescriberDto>(prescriber);
                // This string is only written to the debug log; PostAsJsonAsync serializes the DTO
                // again for the request body.
                var json = JsonSerializer.Serialize(prescriberDto, _jsonOptions);
                _logger.LogDebug(json);
                // The relative path "Prescribers" is resolved against the client's base address.
                var response = await client.PostAsJsonAsync("Prescribers", prescriberDto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Prescriber with id:{prescriberDto.PrescriberId} synced out successfully");
                    // The stamp exists only in memory until SaveChangesAsync runs after the loop.
                    // If that save throws, rows the service already accepted stay unstamped
                    // locally and are posted again on the next run.
                    prescriber.TransferTime = DateTime.Now;
                    // continue skips the error log below, so only a non-success status reaches it.
                    continue;
                }

                // The response body is logged and the entity keeps a null TransferTime, so it is
                // retried next run.
                _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                // Mapping, serialization and network exceptions are caught per record, so the
                // remaining records are still sent.
                _logger.LogError($"Exception syncing Prescriber with id:{prescriber.PrescriberId}: {ex}");
            }
        }
        
        // A single save persists every TransferTime set in the loop; when no row succeeded,
        // nothing changes.
        await _context.SaveChangesAsync();
        // Detaching everything keeps these entities out of later queries and saves in the same
        // context.
        _context.ChangeTracker.Clear();
        _logger.LogInformation($"Ended SyncOutStorePrescribers");
    }
    private async Task SyncOutClinicalStatusHQR()
    {

        _logger.LogInformation("Starting SyncOutClinicalStatusHQR");
        // A status is held back while its Contact has no TransferTime, so the service gets the
        // contact before its status. The Include loads the contact for mapping.
        List<ClinicalStatus> clinicalStatuses = await _context.ClinicalStatuses
            .Include(x=>x.Contact)
            .Where(x => x.TransferTime == null)
            .Where(x => x.StoreId == this.storeId)
            .Where(x=>x.Contact.TransferTime!=null).ToListAsync();
        _logger.LogInformation($"Found {clinicalStatuses.Count} ClinicalStatuses to be synced out.");
        foreach (ClinicalStatus clinicalStatus in clinicalStatuses)
        {
            try
            {
                var clinicalStatusDto = _mapper.Map<Dtos.ClinicalStatusDto>(clinicalStatus);
                var json = JsonSerializer.Serialize(clinicalStatusDto, _jsonOptions);
                _logger.LogDebug(json);
                var response = await client.PostAsJsonAsync("ClinicalStatus", clinicalStatusDto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"ClinicalStatus with id:{clinicalStatusDto.ClinicalStatusId} synced out successfully");
                    clinicalStatus.TransferTime = DateTime.Now;
                    continue;
                }

                _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing ClinicalStatus with id:{clinicalStatus.ClinicalStatusId}: {ex}");
            }
        }
        
        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
        _logger.LogInformation($"Ended SyncOutClinicalStatus");
    }
    private async Task SyncOutProspects()
    {
        
        _logger.LogInformation("Starting SyncOutProspects");
        // The only filter is a null TransferTime, with no store condition, so untransferred
        // prospects of any StoreId in the local database are selected.
        List<Prospect> prospects = await _context.Prospects.Where(x => x.TransferTime == null).ToListAsync();
        _logger.LogInformation($"Found {prospects.Count} Prospects to be synced out.");
        foreach (Prospect prospect in prospects)
        {
            try
            {
                var prospectDTO = _mapper.Map<Dtos.ProspectDto>(prospect);
                var json = JsonSerializer.Serialize(prospectDTO, _jsonOptions);
                _logger.LogDebug(json);
                var response = await client.PostAsJsonAsync("Prospects", prospectDTO, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Prospect with id:{prospectDTO.ProspectsId} synced out successfully");
                    prospect.TransferTime = DateTime.Now;
                    continue;
                }

                _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing Prospect with id:{prospect.ProspectsId}: {ex}");
            }
        }
        
        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
        _logger.LogInformation($"Ended SyncOutProspects");
    }
    private async Task SyncOutPurchaseOrders()
    {
        
        _logger.LogInformation("Starting SyncOutPurchaseOrders");
        // State, products and their styles are loaded so the mapper can fill the nested DTO. Only
        // orders whose state Code is "CRT" are sent; orders with no state or another code wait.
        // After an order is stamped, this method does not resend it, even if its state changes
        // later.
        List<PurchaseOrder> purchaseOrders = await _context.PurchaseOrders
            .Include(x=>x.PurchaseOrderState)
            .Include(x=>x.PurchaseOrderProducts)
            .ThenInclude(p=>p.PurchaseOrderStyles)
            .Where(x=>x.TransferTime==null)
            .Where(x => x.StoreId == this.storeId)
            .Where(x=>x.PurchaseOrderState != null && x.PurchaseOrderState.Code=="CRT")
            .ToListAsync();
        _logger.LogInformation($"Found {purchaseOrders.Count} PurchasOrders to be synced out.");
        foreach (PurchaseOrder purchaseOrder in purchaseOrders)
        {
            try
            {
                var purchaseOrderDTO = _mapper.Map<Dtos.PurchaseOrderDto>(purchaseOrder);
                var json = JsonSerializer.Serialize(purchaseOrderDTO, _jsonOptions);
                _logger.LogDebug(json);

                // Each purchase order is posted whole, including its products and styles, in one
                // request.
                var response = await client.PostAsJsonAsync("PurchaseOrders", purchaseOrderDTO, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"PurchaseOrder with id:{purchaseOrderDTO.PurchaseOrderId} synced out successfully");
                    purchaseOrder.TransferTime = DateTime.Now;
                    continue;
                }

                _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing PurchaseOrder with id:{purchaseOrder.PurchaseOrderId}: {ex}");
            }
        }
        
        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
        _logger.LogInformation($"Ended SyncOutPurchaseOrders");
    }
    private async Task SyncOutWorkOrders()
    {
        // An exception on one order is logged and the loop goes on, so the TransferTime values
        // set for the orders HQ accepted are still saved.
        try
        {
            _logger.LogInformation("Starting SyncOutWorkOrders");
            // An order qualifies when it was created or delivered by this store, its ReceivedState
            // is null or 1, and it has no creating contact or that contact is already transferred.
            // For example, an order with another CreateStoreId, DeliveryStoreId equal to this
            // store and ReceivedState 1 is sent.
            List<Entities.Entities.Order> workOrders = await _context.Orders
                .Include(x => x.OrderActions)
                .Include(x => x.OrderDetails)
                .Where(x => x.TransferTime == null)
                .Where(x => x.ReceivedState == null || x.ReceivedState == 1)
                .Where(x => x.CreateStoreId == this.storeId || x.DeliveryStoreId == this.storeId)
                .Where(x => x.CreateContact == null || x.CreateContact.TransferTime != null)
                .ToListAsync();
            _logger.LogInformation($"Found {workOrders.Count} Orders to be synced out.");
            // The loop body is the try/catch itself, so each order gets its own handler and a
            // failure moves on to the next order.
            foreach (Entities.Entities.Order order in workOrders)
            try
            {
                var orderDTO = _mapper.Map<Dtos.OrderDto>(order);
                var json = JsonSerializer.Serialize(orderDTO, _jsonOptions);
                // The relative path "Orders" is resolved against the client's base address.
                var response = await client.PostAsJsonAsync("Orders", orderDTO, _jsonOptions);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Order with ID {order.OrderId} synced out");
                    if (order != null)
                    {
                        order.TransferTime = DateTime.Now;
                    }
                }
                else
                {
                    // A non-success status is logged at information level without the response
                    // body, and the order stays unstamped.
                    _logger.LogInformation($"Something went wrong with syncing Order {order.OrderId}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Something went wrong when inserting WorkOrders into HQ DB");
            }

            // All stamps from the loop are saved together after every order has been tried.
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation($"Ended SyncOutWorkOrders");
        }
        catch (Exception ex)
        {
            // This outer handler covers the query and the save. If either throws, no stamps from
            // this call are persisted and the change tracker is not cleared.
            _logger.LogError(ex, "Something went wrong when inserting WorkOrders into HQ DB");
        }
    }
    private async Task SyncOutInventoriesProductContainers()
    {
        try
        {
            _logger.LogInformation("Starting SyncOut InventoriesProductContainers");
            // A container qualifies by its type: Code "IB" or "AR", or a type with IsSyncEnabled
            // true. The type navigation is used only inside the filter and is not included; only
            // ProductContainerDetails is loaded.
            List<ProductContainer> productContainers = await _context.ProductContainers
                .Include(pc => pc.ProductContainerDetails)
                .Where(pc => pc.TransferTime == null)
                .Where(pc => pc.StoreId == this.storeId)
                .Where(pc => pc.ProductContainerType.Code == "IB" || pc.ProductContainerType.Code == "AR" || pc.ProductContainerType.IsSyncEnabled == true)
                .ToListAsync();
            _logger.LogInformation($"Found {productContainers.Count} Inventories Product Containers to be synced out.");
            List<Dtos.ProductContainerDto> productContainerDtos = new List<Dtos.ProductContainerDto>();
            _mapper.Map(productContainers, productContainerDtos);
            foreach (ProductContainer productContainer in productContainers)
            try
            {
                var productContainerDTO = _mapper.Map<Dtos.ProductContainerDto>(productContainer);
                var json = JsonSerializer.Serialize(productContainerDTO, _jsonOptions);
                // Inventory containers are posted to the
                // "ProductContainers/InventoryProductContainers" path, one request per container.
                var response = await client.PostAsJsonAsync("ProductContainers/InventoryProductContainers", productContainerDTO, _jsonOptions);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"ProductContainer with ID {productContainer.ProductContainerId} synced out");
                    if (productContainer != null)
                    {
                        productContainer.TransferTime = DateTime.Now;
                    }
                }
                else
                {
                    // The container keeps a null TransferTime, so it is selected again on the next
                    // run.
                    _logger.LogInformation($"Something went wrong with syncing ProductContainer {productContainer.ProductContainerId}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Something went wrong when inserting ProductContainers into HQ DB");
            }

            // If this save throws, the outer catch logs it and the stamps set in the loop are not
            // persisted.
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            _logger.LogInformation($"Ended SyncOutProductContainers");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Something went wrong when inserting ProductContainers into HQ DB");
        }
    }
    
    private async Task SyncOutInventories()
    {
        
        _logger.LogInformation("Starting SyncOutInventories");
        // Details and containers are loaded so they are mapped into the DTO. The only filter is
        // TransferTime, with no store condition.
        List<Inventory> inventories = await _context.Inventories
            .Include(x => x.InventoryDetails)
            .Include(x => x.InventoryContainers)
            .Where(x => x.TransferTime == null).ToListAsync();
        _logger.LogInformation($"Found {inventories.Count} Inventories to be synced out.");
        foreach (Inventory inventory in inventories)
        {
            try
            {
                var inventoryDTO = _mapper.Map<Dtos.InventoryDto>(inventory);
                var json = JsonSerializer.Serialize(inventoryDTO, _jsonOptions);
                _logger.LogDebug(json);
                // The relative path "Inventories" is resolved against the client's base address.
                var response = await client.PostAsJsonAsync("Inventories", inventoryDTO, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Inventory with ID {inventory.InventoryId} synced out");
                    inventory.TransferTime = DateTime.Now;
                    continue;
                }
                // The body of the failed response is logged, and the inventory is retried on a
                // later run.
                _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                // The exception is logged without the inventory id and the loop continues with the
                // next inventory.
                _logger.LogError(ex, "Something went wrong when inserting Inventories into HQ DB");
            }
        }
        
        // The save and clear follow the same pattern as the other methods; an exception here is
        // not caught inside this method.
        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
        _logger.LogInformation($"Ended SyncOutInventories");
    }
}

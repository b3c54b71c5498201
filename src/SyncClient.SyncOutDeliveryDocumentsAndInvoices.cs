/*
 * Pushes pending local delivery documents and invoices to a remote HTTP API and stamps them as
 * transferred once the server accepts them. Each method loads candidate rows through the shared EF
 * context, maps each entity to a DTO with AutoMapper and sends it with the shared HttpClient. A
 * success status sets TransferTime, while a failure is logged and leaves the row unstamped, so the
 * next run selects it again. All stamps are saved in one SaveChangesAsync after the loop, then the
 * change tracker is cleared so later queries on the same context start from fresh data.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace SyncClient;

public partial class SyncClient
{
    /// <summary>
    /// Selects this store's documents that are certified and received but not yet transferred; the
    /// detail includes load the movement collections that the success path walks to stamp them.
    /// </summary>
    private async Task SyncOutDeliveryDocuments()
    {
        _logger.LogInformation("Starting SyncOutDeliveryDocuments");
        var deliveryDocuments =
            await _context.DeliveryDocuments.Include(x => x.DeliveryDocumentDetails)
                    .ThenInclude(d => d.DeliveryDocumentSns)
                    .Include(x => x.DeliveryDocumentDetails)
                    .ThenInclude(d => d.MovementDeliveryDocumentDetails)
                    .Include(x => x.DeliveryDocumentDetails)
                    .ThenInclude(d => d.MovementEntranceGoodsDeliveryDetails)
                    .Include(x => x.EntranceGoods)
                    .Where(x => x.StoreId == storeId && x.CertifyTime != null && x.ReceiveTime != null &&
                                x.TransferTime == null).ToListAsync();
        _logger.LogInformation($"Found {deliveryDocuments.Count} delivery documents to be synced out.");
        foreach (var deliveryDocument in deliveryDocuments)
            try
            {
                var deliveryDocumentDto = _mapper.Map<DeliveryDocumentDto>(deliveryDocument);
                var json = JsonSerializer.Serialize(deliveryDocumentDto, _jsonOptions);
                _logger.LogDebug(json);
                switch (deliveryDocumentDto.DeleteTime)
                {
                    // A deleted document goes to HQ as a DELETE.
                    case not null:
                    {
                        // HttpClient.DeleteAsync takes no body, so the request is built by hand to
                        // carry the JSON document, with the store id passed in the query string.
                        var httpRequestMessage = new HttpRequestMessage
                        {
                            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
                            Method = HttpMethod.Delete,
                            RequestUri = new Uri(client.BaseAddress!, $"DeliveryDocuments?storeid={storeId}")
                        };
                        var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                        if (httpResponseMessage.IsSuccessStatusCode)
                        {
                            _logger.LogInformation(
                                $"DeliveryDocument with id:{deliveryDocumentDto.DeliveryDocumentId}");
                            // Only the document itself is stamped here; its movement rows keep
                            // their TransferredTime, unlike in the POST branch.
                            deliveryDocument.TransferTime = DateTime.Now;
                        }
                        else
                            _logger.LogError(httpResponseMessage.Content.ReadAsStringAsync().Result);
                        break;
                    }
                    default:
                    {
                        // The returned time is discarded, but GetFromJsonAsync throws on a
                        // non-success status, which jumps to the catch and skips the POST for this
                        // document.
                        await client.GetFromJsonAsync<DateTime>("Server\\Time");
                        var httpResponseMessage =
                            await client.PostAsJsonAsync("DeliveryDocuments", deliveryDocumentDto, _jsonOptions);
                        if (httpResponseMessage.IsSuccessStatusCode)
                        {
                            _logger.LogInformation(
                                $"DeliveryDocument with id:{deliveryDocumentDto.DeliveryDocumentId}");
                            // Every movement row under every detail is stamped, each with its own
                            // DateTime.Now call, so the times can differ slightly from each other
                            // and from the document's.
                            foreach (var deliveryDocumentDetail in deliveryDocument.DeliveryDocumentDetails)
                            {
                                foreach (var movement in deliveryDocumentDetail.MovementDeliveryDocumentDetails)
                                    movement.TransferredTime = DateTime.Now;
                                foreach (var movement in deliveryDocumentDetail.MovementEntranceGoodsDeliveryDetails)
                                    movement.TransferredTime = DateTime.Now;
                            }

                            deliveryDocument.TransferTime = DateTime.Now;
                        }
                        else
                        {
                            _logger.LogError(httpResponseMessage.Content.ReadAsStringAsync().Result);
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // One failing document is logged and the loop moves on; it keeps a null
                // TransferTime and is retried next run.
                _logger.LogError(e.ToString());
            }

        // Stamps from all successful sends are persisted together here, so a crash before this
        // line leaves them unstamped and they are sent again next run.
        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
        _logger.LogInformation("Ended SyncOutDeliveryDocuments");
    }
    /// <summary>
    /// GroupJoin with FirstOrDefault acts as a left join: an invoice passes when no contact row
    /// matches its ContactId, or when the matched contact is already transferred, so an invoice is
    /// never sent ahead of its pending contact.
    /// </summary>
    private async Task SyncOutInvoicesHQR()
    {
        _logger.LogInformation("Starting SyncOutInvoicesHQR");
        var invoices = 
                    await _context.Invoices.Include(x => x.InvoiceDetails)
                    .Where(x => x.TransferTime == null)
                        .GroupJoin(_context.Contacts, i => i.ContactId, c => c.ContactId,
                        (Invoice, Contact) => new {Invoice, Contact = Contact.FirstOrDefault()})
                        .Where(x => x.Contact == null || x.Contact.TransferTime != null)
                        .Select(x => x.Invoice).ToListAsync();
        
        
        _logger.LogInformation($"Found {invoices.Count} invoices to be synced out.");
        foreach (var invoice in invoices)
            try
            {
                var invoiceDto = _mapper.Map<InvoiceDto>(invoice);
                var json = JsonSerializer.Serialize(invoiceDto, _jsonOptions);
                _logger.LogDebug(json);
                // Invoices have no delete branch; every selected invoice is posted, whatever its
                // state.
                var response =
                    await client.PostAsJsonAsync("Invoices", invoiceDto, _jsonOptions);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation(
                        $"Invoice with id:{invoiceDto.InvoiceId} with {invoiceDto.InvoiceDetails.Count} invoice details synced successfully.");
                    // Only the invoice is stamped; its details carry no transfer time of their own
                    // in this method.
                    invoice.TransferTime = DateTime.Now;
                }
                else
                {
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
            }

        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
        _logger.LogInformation("Ended SyncOutInvoicesHQR");
    }
}

/*
 * Applies incoming sync data to the local database, using the shared _context, _mapper, HTTP
 * client and logging helpers. UpdateObjectName takes a translation, picks an entity type from its
 * category, looks the row up by key, overwrites its display text, then saves and clears the change
 * tracker. SyncContactsAndFidelityCards runs three steps in a fixed order: alternative addresses,
 * then work orders with their details, actions and movements, then delivery documents with
 * details, entrance goods and movements. Each step fetches DTOs page by page or through shared
 * helpers, writes them to the database, reports to both the logger and the POS application log,
 * and catches its own exceptions.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Updates the name of an entity in the database based on the specified translation.
        /// </summary>
        /// <param name="translation">The translation containing the information about the entity to be updated.</param>
        public void UpdateObjectName(Translation translation)
        {
            // Category selects the entity type. A category that matches no case changes nothing,
            // but the save after the switch still runs. Most categories parse the key with
            // Convert.ToInt32, so a non-numeric key throws FormatException before any lookup, and
            // the save is then skipped as well.
            switch (translation.Category)
            {
                case "CauseGroups":
                    // Find looks for an already tracked instance first and only then queries by
                    // primary key. A null result means there is no local row, so the translation
                    // is dropped without an error. Every case below follows this same look-up,
                    // null-check and assign pattern.
                    var causeGroup = _context.Find<CauseGroup>(Convert.ToInt32(translation.Key));
                    if (causeGroup is null)
                        break;
                    causeGroup.Name = translation.Name;
                    break;
                case "Causes":
                    var cause = _context.Find<Entities.Entities.Cause>(Convert.ToInt32(translation.Key));
                    if (cause is null)
                        break;
                    cause.Name = translation.Name;
                    break;
                case "ClusterCategories":
                    var clusterCategories = _context.Find<ClusterCategory>(Convert.ToInt32(translation.Key));
                    if (clusterCategories is null)
                        break;
                    clusterCategories.Name = translation.Name;
                    break;
                case "DiscountCauses":
                    var discountCauses  = _context.Find<DiscountCause>(Convert.ToInt32(translation.Key));
                    if (discountCauses is null)
                        break;
                    discountCauses.Name = translation.Name;
                    break;
                case "Features":
                    var features = _context.Find<Feature>(Convert.ToInt32(translation.Key));
                    if (features is null)
                        break;
                    features.Name = translation.Name;
                    break;
                case "FeatureValues":
                    var featureValues = _context.Find<FeatureValue>(Convert.ToInt32(translation.Key));
                    if (featureValues is null)
                        break;
                    // FeatureValue keeps its text in Value rather than Name, so the translated
                    // text goes there.
                    featureValues.Value = translation.Name;
                    break;
                case "FidelityCardTypes":
                    // This category is keyed by Guid instead of int. new Guid throws
                    // FormatException when the key string is not a valid Guid.
                    var fidelityCardTypes = _context.Find<FidelityCardType>(new Guid(translation.Key));
                    if (fidelityCardTypes is null)
                        break;
                    fidelityCardTypes.Name = translation.Name;
                    break;
                case "FidelityRedemptionTypes":
                    var fidelityRedemptionTypes = _context.Find<FidelityRedemptionType>(Convert.ToInt32(translation.Key));
                    if (fidelityRedemptionTypes is null)
                        break;
                    fidelityRedemptionTypes.Name = translation.Name;
                    break;
                case "GoodsAppearances":
                    var goodsAppearances = _context.Find<GoodsAppearance>(Convert.ToInt32(translation.Key));
                    if (goodsAppearances is null)
                        break;
                    goodsAppearances.Name = translation.Name;
                    break;
                case "ItemTemplates":
                    var itemTemplates = _context.Find<ItemTemplate>(Convert.ToInt32(translation.Key));
                    if (itemTemplates is null)
                        break;
                    itemTemplates.Name = translation.Name;
                    break;
                case "Materials":
                    var materials = _context.Find<Material>(Convert.ToInt32(translation.Key));
                    if (materials is null)
                        break;
                    materials.Name = translation.Name;
                    break;
                case "PaymentTypes":
                    var paymentTypes = _context.Find<PaymentType>(Convert.ToInt32(translation.Key));
                    if (paymentTypes is null)
                        break;
                    paymentTypes.Name = translation.Name;
                    break;
                case "PosPaymentTypes":
                    var posPaymentTypes = _context.Find<PosPaymentType>(Convert.ToInt32(translation.Key));
                    if (posPaymentTypes is null)
                        break;
                    posPaymentTypes.Name = translation.Name;
                    break;
                case "ProductAttributes0":
                    var productAttributes0 = _context.Find<ProductAttributes0>(Convert.ToInt32(translation.Key));
                    if (productAttributes0 is null)
                        break;
                    productAttributes0.Name = translation.Name;
                    break;
                case "ProductAttributes1":
                    var productAttributes1 = _context.Find<ProductAttributes1>(Convert.ToInt32(translation.Key));
                    if (productAttributes1 is null)
                        break;
                    productAttributes1.Name = translation.Name;
                    break;
                case "ProductAttributes2":
                    var productAttributes2 = _context.Find<ProductAttributes2>(Convert.ToInt32(translation.Key));
                    if (productAttributes2 is null)
                        break;
                    productAttributes2.Name = translation.Name;
                    break;
                case "ProductAttributes3":
                    var productAttributes3 = _context.Find<ProductAttributes3>(Convert.ToInt32(translation.Key));
                    if (productAttributes3 is null)
                        break;
                    productAttributes3.Name = translation.Name;
                    break;
                case "ProductAttributes4":
                    var productAttributes4 = _context.Find<ProductAttributes4>(Convert.ToInt32(translation.Key));
                    if (productAttributes4 is null)
                        break;
                    productAttributes4.Name = translation.Name;
                    break;
                case "ProductAttributes5":
                    var productAttributes5 = _context.Find<ProductAttributes5>(Convert.ToInt32(translation.Key));
                    if (productAttributes5 is null)
                        break;
                    productAttributes5.Name = translation.Name;
                    break;
                case "ProductAttributes6":
                    var productAttributes6 = _context.Find<ProductAttributes6>(Convert.ToInt32(translation.Key));
                    if (productAttributes6 is null)
                        break;
                    productAttributes6.Name = translation.Name;
                    break;
                case "ProductAttributes7":
                    var productAttributes7 = _context.Find<ProductAttributes7>(Convert.ToInt32(translation.Key));
                    if (productAttributes7 is null)
                        break;
                    productAttributes7.Name = translation.Name;
                    break;
                case "ProductAttributes8":
                    var productAttributes8 = _context.Find<ProductAttributes8>(Convert.ToInt32(translation.Key));
                    if (productAttributes8 is null)
                        break;
                    productAttributes8.Name = translation.Name;
                    break;
                case "ProductAttributes9":
                    var productAttributes9 = _context.Find<ProductAttributes9>(Convert.ToInt32(translation.Key));
                    if (productAttributes9 is null)
                        break;
                    productAttributes9.Name = translation.Name;
                    break;
                case "ProductContainerTypes":
                    var productContainersTypes = _context.Find<ProductContainerType>(Convert.ToInt32(translation.Key));
                    if (productContainersTypes is null)
                        break;
                    productContainersTypes.Name = translation.Name;
                    break;
                case "ProductFamilies":
                    var productFamilies = _context.Find<ProductFamily>(Convert.ToInt32(translation.Key));
                    if (productFamilies is null)
                        break;
                    productFamilies.Name = translation.Name;
                    break;
                case "ProductSubfamilies":
                    var productSubfamilies = _context.Find<ProductSubfamily>(Convert.ToInt32(translation.Key));
                    if (productSubfamilies is null)
                        break;
                    productSubfamilies.Name = translation.Name;
                    break;
                case "Products":
                    // Products are looked up by the raw key string with no conversion, so the
                    // product primary key is a string.
                    var product = _context.Find<Product>(translation.Key);
                    if (product is null)
                        break;
                    product.Name = translation.Name;
                    break;
                case "PromotionTypes":
                    var promotionTypes = _context.Find<PromotionType>(Convert.ToInt32(translation.Key));
                    if (promotionTypes is null)
                        break;
                    promotionTypes.Name = translation.Name;
                    break;
                case "ReturnProductReasons":
                    var returnProductReasons = _context.Find<ReturnProductReason>(Convert.ToInt32(translation.Key));
                    if (returnProductReasons is null)
                        break;
                    returnProductReasons.Name = translation.Name;
                    break;
                case "Seasons":
                    var seasons = _context.Find<Season>(Convert.ToInt32(translation.Key));
                    if (seasons is null)
                        break;
                    seasons.Name = translation.Name;
                    break;
                case "VoucherGenerators":
                    var voucherGenerators = _context.Find<VoucherGenerator>(Convert.ToInt32(translation.Key));
                    // This is the same null guard with the condition inverted: the name is
                    // assigned only when a row is found.
                    if (voucherGenerators is not null)
                        voucherGenerators.Name = translation.Name;
                    break;
            }
            // Saves whatever the switch modified, which is at most one entity. Clearing afterwards
            // detaches it, so the next call's Find reads from the database instead of returning a
            // stale tracked instance.
            _context.SaveChanges();
            _context.ChangeTracker.Clear();
        }

        /// <summary>
        /// Synchronizes contacts and fidelity cards.
        /// </summary>
        public async Task SyncContactsAndFidelityCards()
        {
            // The three steps are awaited one after another. Each one catches every exception
            // itself, so a failure in addresses or orders still lets the later steps run.
            await SyncAlternativeAddresses();
            await SyncInWorkOrders();
            await SyncInEntranceGoods();
        }

        /// <summary>
        /// Synchronizes alternative addresses in database between source and destination.
        /// </summary>
        private async Task SyncAlternativeAddresses()
        {
            try
            {
                // The whole step is skipped unless IsTableUpdated reports a change for the
                // lower-cased table name. MarkTableAsUpdated at the end is reached only after a
                // successful fetch and upsert, so any exception leaves that call out.
                if (IsTableUpdated("AlternativeAddresses".ToLower()))
                {
                    await _context.Set<Contact>().Select(x => x.ContactId).ToListAsync();

                    _logger.LogInformation("Getting AlternativeAddresses");
                    await ApplicationLogWriteLogPOS("SyncIn", "AlternativeAddresses", "Getting AlternativeAddresses", true);

                    List<AlternativeAddressDto> alternativeAddressDtos = new List<AlternativeAddressDto>();

                    // Keyset paging: the id of the last DTO in each page becomes the cursor for
                    // the next request. Example with top = 100: a page of 100 ending at id 250
                    // leads to a request with lastAlternativeAddressId=250. A following page of 40
                    // is shorter than top, so the loop stops.
                    int lastAlternativeAddressId = 0;
                    while (true)
                    {
                        try
                        {
                            var dtos = await client.GetFromJsonAsync<List<AlternativeAddressDto>>($"AlternativeAddresses?storeId={storeId}&cashregisterId={cashRegister}&top={top}&lastAlternativeAddressId={lastAlternativeAddressId}");
                            alternativeAddressDtos.AddRange(dtos);
                            // A short page ends the loop. When the final page happens to be
                            // exactly full, one more request is made, and an empty list (0 < top)
                            // or a 404 ends it. A null body makes AddRange throw, and the general
                            // catch below rethrows that.
                            if (dtos.Count < top)
                                break;
                            lastAlternativeAddressId = dtos.Last().AlternativeAddressId;
                        }
                        catch (HttpRequestException ex) when (ex.Message.Contains("404 (Not Found)"))
                        {
                            // A 404 is treated as "no more data", not as an error. The test
                            // matches on the exception message text.
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to get DTOs for object {typeof(Entities.Entities.AlternativeAddress)}", ex);
                            await ApplicationLogWriteLogPOS("SyncIn", $"Failed to get DTOs for object {typeof(Entities.Entities.AlternativeAddress)}", ex.Message, false);
                            // Rethrowing sends the error to the outer catch. That catch logs it a
                            // second time and skips MarkTableAsUpdated.
                            throw;
                        }
                    }
                    CheckDtos(alternativeAddressDtos, "AlternativeAdresses");

                    // The key selector returns AlternativeAddressId as the only key value
                    // UpsertDtos uses to match existing rows.
                    await UpsertDtos<AlternativeAddressDto, Entities.Entities.AlternativeAddress>("AlternativeAddresses", dto => [dto.AlternativeAddressId], true, alternativeAddressDtos);

                    await MarkTableAsUpdated("AlternativeAddresses".ToLower());
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "AlternativeAddresses", e.Message, false);
            }
        }

        /// <summary>
        /// Synchronizes work orders between the source and destination databases.
        /// </summary>
        private async Task SyncInWorkOrders()
        {
            try
            {
                _logger.LogInformation("Getting Orders");
                await ApplicationLogWriteLogPOS("SyncIn", "WorkOrders", "Getting WorkOrders", true);
                string endpointUrl = "Orders";
                // The newest local ModifyTime is the watermark, so only orders changed since then
                // are requested. When Orders has no rows, or every ModifyTime is null, Max yields
                // null and a fixed early date is used, which fetches everything.
                DateTime modifyTimeLastOrder = _context.Set<Entities.Entities.Order>().Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                // The round-trip "o" format keeps fractional seconds and any offset. It is escaped
                // because its colons, and a '+' in an offset, would otherwise be misread in the
                // query string.
                endpointUrl += "?lastUpdateTime=" + Uri.EscapeDataString(modifyTimeLastOrder.ToString("o"));

                List<OrderDto> orderDtos = await GetBigDtos<OrderDto, Entities.Entities.Order>(endpointUrl);

                // Children are collected from every order before the order graphs are stripped
                // below. SelectMany throws if any order arrives with a null OrderDetails or
                // OrderActions collection.
                var orderDetailsDtos = orderDtos.SelectMany(x => x.OrderDetails).ToList();
                var orderActionsDtos = orderDtos.SelectMany(x => x.OrderActions).ToList();

                // Nulling the child collections makes the Orders upsert write only order rows.
                // Details and actions are upserted separately afterwards, so the parent orders
                // already exist when rows that refer to them are written.
                foreach (var orderDto in orderDtos)
                {
                    orderDto.OrderDetails = null;
                    orderDto.OrderActions = null;
                }

                await UpsertDtos<OrderDto, Entities.Entities.Order>("Orders", dto => [dto.OrderId], false, orderDtos);

                await UpsertDtos<OrderDetailDto, Entities.Entities.OrderDetail>("OrderDetails", dto => [dto.OrderDetailId], false, orderDetailsDtos);

                await UpsertDtos<OrderActionDto, Entities.Entities.OrderAction>("OrderActions", dto => [dto.OrderActionId], false, orderActionsDtos);

                // Order-related movements are fetched and upserted last, through the shared
                // modify-time helper, after the orders they belong to are in place.
                await SyncInBigModifyTime<MovementDto, Entities.Entities.Movement>("Movements/OrderMovements", dto => [dto.MovementId], false);

            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so SyncContactsAndFidelityCards continues
                // with entrance goods. Anything UpsertDtos already completed before the failure is
                // not undone here.
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "Orders", e.Message, false);
            }
        }

        /// <summary>
        /// Syncs DeliveryDocuments, EntranceGoods and DeliveryDocumentDetails.
        /// </summary>
        private async Task SyncInEntranceGoods()
        {
            try
            {
                _logger.LogInformation("Getting EntranceGoods");
                await ApplicationLogWriteLogPOS("SyncIn", "EntranceGoods", "Getting EntranceGoods", true);
                // The watermark comes from the IntegrationTimestamps row for this partner and
                // entity. When no row exists, the request goes back 300 days from local time.
                var integrationTimestamp = await _context.IntegrationTimestamps.FirstOrDefaultAsync(x => x.Partner == "IPOS" && x.EntityName == "EntranceGoods");
                DateTime lastUpdateTime = (integrationTimestamp == null) ? DateTime.Now.AddDays(-300) : integrationTimestamp.Timestamp;
                string url = "DeliveryDocuments?lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                List<DeliveryDocumentDto> deliveryDocumentDtos = new List<DeliveryDocumentDto>();
                int skipCount = 0;

                // Offset paging: the URL is built once with skip=0, and the optional cashRegister
                // filter is appended after skip, so skip stays in the URL for the replacement
                // below.
                url += $"&top={top}&skip={skipCount}&storeId={storeId}";
                if (cashRegister is not null) url += $"&cashRegister={cashRegister}";

                while (true)
                {
                    try
                    {
                        var dtos = await client.GetFromJsonAsync<List<DeliveryDocumentDto>>(url);
                        // A null or empty page means the server has nothing left. This also covers
                        // the case where the previous page was exactly full.
                        if (dtos is null || dtos.Count == 0) break;
                        deliveryDocumentDtos.AddRange(dtos);
                        if (dtos.Count < top) break;
                        skipCount += top;
                        // Advances the offset by rewriting the skip parameter in place. Example
                        // with top = 50: after a full first page skipCount becomes 50, and
                        // "skip=0" becomes "skip=50". The next full page turns "skip=50" into
                        // "skip=100".
                        url = url.Replace($"skip={skipCount - top}", $"skip={skipCount}");
                    }
                    catch (Exception ex)
                    {
                        // A 404 ends paging the same way as an empty page. Any other error is
                        // rethrown to the outer catch, so nothing from this run is saved, and the
                        // finally block still clears the tracker.
                        if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                            break;
                        _logger.LogError($"Failed to get DTOs for object DeliveryDocument", ex);
                        throw;
                    }
                }

                foreach (var deliveryDocumentDto in deliveryDocumentDtos)
                {
                    // The existence check uses AsNoTracking so the document is not tracked. The
                    // later Update can then attach a freshly mapped instance with the same key
                    // without a duplicate-tracking conflict.
                    var deliveryDocument = await _context.DeliveryDocuments.AsNoTracking().FirstOrDefaultAsync(x => x.DeliveryDocumentId == deliveryDocumentDto.DeliveryDocumentId);
                    if (deliveryDocument is null)
                    {
                        // For a new document, the whole mapped graph is added. Add walks the
                        // navigation properties, so related entities reachable from the document
                        // are inserted with it.
                        deliveryDocument = _mapper.Map<DeliveryDocument>(deliveryDocumentDto);
                        await _context.DeliveryDocuments.AddAsync(deliveryDocument);
                    }
                    else
                    {
                        // For an existing document, each child is checked on its own and either
                        // added or updated. Existing and new children can then arrive in the same
                        // document.
                        foreach (var detailDto in deliveryDocumentDto.DeliveryDocumentDetails)
                        {
                            var entranceGoodsDetail = await _context.DeliveryDocumentDetails.AsNoTracking().FirstOrDefaultAsync(x => x.DeliveryDocumentDetailsId == detailDto.DeliveryDocumentDetailsId);
                            if (entranceGoodsDetail is null)
                            {
                                entranceGoodsDetail = _mapper.Map<DeliveryDocumentDetail>(detailDto);
                                _context.DeliveryDocumentDetails.Add(entranceGoodsDetail);
                            }
                            else
                            {
                                // Both movement collections of an existing detail get the same
                                // add-or-update treatment. Update marks every mapped column as
                                // modified, so the DTO's values overwrite the stored row.
                                foreach (var movementDto in detailDto.MovementDeliveryDocumentDetails)
                                {
                                    var existingMovement = await _context.Movements.AsNoTracking()
                                        .FirstOrDefaultAsync(m => m.MovementId == movementDto.MovementId);

                                    if (existingMovement == null)
                                    {
                                        var movement = _mapper.Map<Movement>(movementDto);
                                        _context.Movements.Add(movement);
                                    }
                                    else
                                    {
                                        var movement = _mapper.Map<Movement>(movementDto);
                                        _context.Movements.Update(movement);
                                    }
                                }
                                foreach (var movementDto in detailDto.MovementEntranceGoodsDeliveryDetails)
                                {
                                    var existingMovement = await _context.Movements.AsNoTracking()
                                        .FirstOrDefaultAsync(m => m.MovementId == movementDto.MovementId);

                                    if (existingMovement == null)
                                    {
                                        var movement = _mapper.Map<Movement>(movementDto);
                                        _context.Movements.Add(movement);
                                    }
                                    else
                                    {
                                        var movement = _mapper.Map<Movement>(movementDto);
                                        _context.Movements.Update(movement);
                                    }
                                }

                                // The detail is mapped again and its movement collections are
                                // emptied before Update. Update traverses the graph and would
                                // otherwise try to attach movement instances whose keys are
                                // already tracked from the loops above, and EF Core throws when it
                                // attaches the same key twice.
                                entranceGoodsDetail = _mapper.Map<DeliveryDocumentDetail>(detailDto);
                                entranceGoodsDetail.MovementDeliveryDocumentDetails.Clear();
                                entranceGoodsDetail.MovementEntranceGoodsDeliveryDetails.Clear();
                                _context.DeliveryDocumentDetails.Update(entranceGoodsDetail);
                            }
                        }

                        // Entrance goods of an existing document are added or updated one by one,
                        // using the same AsNoTracking existence check as details and movements.
                        foreach (var entranceGoodDto in deliveryDocumentDto.EntranceGoods)
                        {
                            var entranceGood = await _context.EntranceGoods.AsNoTracking().FirstOrDefaultAsync(x => x.EntranceGoodsId == entranceGoodDto.EntranceGoodsId);
                            if (entranceGood is null)
                            {
                                entranceGood = _mapper.Map<EntranceGood>(entranceGoodDto);
                                _context.EntranceGoods.Add(entranceGood);
                            }
                            else
                            {
                                entranceGood = _mapper.Map<EntranceGood>(entranceGoodDto);
                                _context.EntranceGoods.Update(entranceGood);
                            }
                        }

                        // The document itself is mapped last, with its child collections emptied.
                        // Update then marks only the document row, because its details and
                        // entrance goods were already attached individually above.
                        deliveryDocument = _mapper.Map<DeliveryDocument>(deliveryDocumentDto);
                        deliveryDocument.DeliveryDocumentDetails.Clear();
                        deliveryDocument.EntranceGoods.Clear();
                        _context.DeliveryDocuments.Update(deliveryDocument);
                    }
                }

                // The counts are taken before saving because SaveChangesAsync resets entry states
                // to Unchanged. Only DeliveryDocument entries are counted, so details, entrance
                // goods and movements are not part of these numbers.
                int addedCount = _context.ChangeTracker.Entries<DeliveryDocument>().Count(e => e.State == EntityState.Added);
                int updatedCount = _context.ChangeTracker.Entries<DeliveryDocument>().Count(e => e.State == EntityState.Modified);


                // A single SaveChangesAsync writes every collected document. EF Core wraps the
                // save in one transaction by default, so one bad row stops the whole batch, and
                // the catch below logs the failure.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for EntranceGoods: {AddedCount} added, {UpdatedCount} updated", addedCount, updatedCount);
                await ApplicationLogWriteLogPOS("SyncIn", "EntranceGoods", $"{updatedCount} rows updated, {addedCount} rows inserted.", true);
            }
            catch (Exception e)
            {
                _logger.LogError($"Error with exception: {e}");
                await ApplicationLogWriteLogPOS("SyncIn", "EntranceGoods", e.Message, false);
            }
            finally
            {
                // Clearing in finally runs on success and on failure alike. Leftover Added or
                // Modified entries would otherwise be carried into later operations that share
                // _context.
                _context.ChangeTracker.Clear();
            }
        }
    }
}

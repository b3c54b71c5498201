/*
 * Runs the inbound sync jobs end to end against a StoreFixture. Each test writes HQ's side with
 * Table, puts local rows in place with Seed, runs one job by name with RunAsync, then opens the
 * store database with Db to check what was inserted, updated, deleted or logged. Catalogue builds
 * the product, style, barcode and price-list rows that every product step needs. The files Table
 * writes under store.Data stand for HQ's data, and the second test shows that their write times
 * decide whether a table is fetched again. Received shows what the store posted back to HQ.
 */
using Entities.Entities;
using Microsoft.EntityFrameworkCore;

namespace SyncClient.Tests
{
    public class InboundTests
    {
        private static readonly object[] NoRows = [];

        /// <summary>
        /// Calls row with 1 through count, in order, so ids start at 1. For example, Rows(3, f)
        /// returns [f(1), f(2), f(3)].
        /// </summary>
        private static object[] Rows(int count, Func<int, object> row) => Enumerable.Range(1, count).Select(row).ToArray();

        /// <summary>
        /// The catalogue HQ sends to store 7: one product per id, each with a style, a barcode and
        /// a price, in distribution cluster 4.
        /// </summary>
        private static void Catalogue(StoreFixture store, params int[] products)
        {
            // The next three lines put store 7, of company 1, into cluster 4 under category "DST".
            // Cluster 4 is the distribution cluster that every catalogue product names.
            store.Table("Stores", new[] { new { StoreId = 7, CompanyId = 1 } });
            store.Table("ClusterCategories", new[] { new { ClusterCategoryId = 1, Code = "DST" } });
            store.Table("StoreClusters", new[] { new { StoreClusterId = 4, ClusterCategoryId = 1 } });
            store.Table("StoreClusterDetails", new[] { new { StoreClusterDetailId = 1, StoreClusterId = 4, StoreId = 7 } });
            // Ids are padded to four digits, so product 7 is "0007" and its external code is the
            // same. Each product's ModifyTime is one more minute past the base time, so no two
            // products share a time.
            store.Table("Products", products.Select(i => new { ProductId = $"{i:D4}", ExternalCode = $"{i:D4}", Name = $"Product {i}", DistributionStoreClusterId = 4, ModifyTime = new DateTime(2026, 3, 1).AddMinutes(i) }));
            store.Table("ProductFeatures", products.Select(i => new { ProductFeatureId = i, ProductId = $"{i:D4}", ModifyTime = new DateTime(2026, 3, 1) }));
            store.Table("ProductSuppliers", products.Select(i => new { ProductSupplierId = i, ProductId = $"{i:D4}", ModifyTime = new DateTime(2026, 3, 1) }));
            store.Table("Styles", products.Select(i => new { StyleId = 100 + i, ProductId = $"{i:D4}", ExternalCode = $"{100 + i}", StyleCode = i, ModifyTime = new DateTime(2026, 3, 1) }));
            store.Table("StyleBarcodes", products.Select(i => new { Barcode = $"84{i:D6}", StyleId = 100 + i, ModifyTime = new DateTime(2026, 3, 1) }));
            store.Table("PriceLists", new[] { new { PriceListId = 1 } });
            // Price-list details are served per list, under a path that ends in the list id.
            store.Table("PriceListDetails/1", products.Select(i => new { PriceListDetailId = i, PriceListId = 1, ProductId = $"{i:D4}", ModifyTime = new DateTime(2026, 3, 1) }));
        }

        /// <summary>
        /// Turns on every sync-in part and runs StartSyncInPOS once. It then checks each area:
        /// registry tables, translations, store setup, the product catalogue, price lists with an
        /// unknown product, promotions, images, rows HQ no longer has, table stamps and the
        /// application log sent back to HQ.
        /// </summary>
        [Fact]
        public async Task StartSyncInPOSBringsHqDataIntoTheStore()
        {
            await using var store = await StoreFixture.StartAsync();
            // All five sync-in flags are on, so no part of the job is skipped.
            store.Table("SyncStores", new { IsSyncInRegistryTablesEnabled = true, IsSyncInProductsEnabled = true, IsSyncInPriceListsEnabled = true, IsSyncInPromotionsEnabled = true, IsSyncInApplicationLogEnabled = true });
            store.Table("WarehouseTypes", Rows(2, i => new { WarehouseTypeId = i }));
            store.Table("Causes", Rows(2, i => new { CauseId = i, Name = $"Cause {i}" }));
            store.Table("StoreSetup", new[] { new { StoreSetupId = 1, StoreId = 7, ParameterName = "IsOpticalClient", ParameterValue = "True" } });
            store.Table("Prescribers", Rows(2, i => new { PrescriberId = i }));
            Catalogue(store, 1, 2);
            // No local product or style has these external codes: styles and barcodes keep HQ's ids.
            store.Table("Products", Rows(2, i => new { ProductId = $"{i:D4}", ExternalCode = $"X{i}", DistributionStoreClusterId = 4, ModifyTime = new DateTime(2026, 3, 1) }));
            store.Table("Styles", Rows(2, i => new { StyleId = 100 + i, ProductId = $"{i:D4}", ExternalCode = $"S{i}", ModifyTime = new DateTime(2026, 3, 1) }));
            // List 2's detail is older than list 1's; list 3 names a product the store doesn't have.
            store.Table("PriceLists", Rows(3, i => new { PriceListId = i }));
            store.Table("PriceListDetails/2", new[] { new { PriceListDetailId = 3, PriceListId = 2, ProductId = "0001", ModifyTime = new DateTime(2026, 1, 1) } });
            // List 3 gets detail 4 for "0001" and detail 5 for "0099", because the id is 4 plus
            // the index. Product "0099" is not in the catalogue, and the asserts further down
            // expect neither of list 3's details to be saved.
            store.Table("PriceListDetails/3", new[] { "0001", "0099" }.Select((id, i) => new { PriceListDetailId = 4 + i, PriceListId = 3, ProductId = id, ModifyTime = new DateTime(2026, 1, 1) }));
            store.Table("Promotions/Ids", new[] { 1 });
            store.Table("Promotions", new[] { new { PromotionId = 1, LastUpdateTime = new DateTime(2026, 3, 1) } });
            store.Table("PromotionDetails/1", new[] { new { PromotionDetailId = 1, PromotionId = 1 } });
            store.Table("PromotionStores", new[] { new { PromotionId = 1, StoreId = 7 } });
            // Excluded detail 2 names promotion 9, which HQ's promotion set does not include. Only
            // detail 1, for promotion 1, is expected to remain.
            store.Table("PromotionDetailsExcluded", new[] { new { PromotionDetailExcludedId = 1, PromotionId = 1 }, new { PromotionDetailExcludedId = 2, PromotionId = 9 } });
            store.Table("ProductImages", new[] { new { ProductImageId = 1, ProductId = "0001", ProductImageIcon = new byte[] { 1, 2 }, ModifyTime = new DateTime(2026, 3, 1) } });
            store.Table("ProductImages/Ids", new[] { 1 });
            // This translation gives cause 2 the name "Rotura", so the causes are expected to read
            // "Cause 1" and "Rotura".
            store.Table("Translations", new[] { new { TranslationId = 1, Category = "Causes", Key = "2", Name = "Rotura" } });
            // Rows HQ no longer has.
            store.Seed(new Promotion { PromotionId = 9, PromotionDetails = { new PromotionDetail { PromotionDetailId = 9 } } }, new ProductImage { ProductImageId = 9 },
                new ProductFeature { ProductFeatureId = 9, ProductId = "0002" }, new ProductFeature { ProductFeatureId = 8, ProductId = "0005" });

            await store.RunAsync("StartSyncInPOS");

            using var db = store.Db();
            Assert.Equal(2, db.WarehouseTypes.Count());
            Assert.Equal(["Cause 1", "Rotura"], db.Causes.OrderBy(c => c.CauseId).Select(c => c.Name));
            Assert.Equal("True", db.StoreSetups.Single().ParameterValue);
            Assert.Equal(2, db.Prescribers.Count());
            // HQ's image 1 for product "0001" carries the icon bytes, and they are expected on the
            // product row itself.
            Assert.Equal(new byte[] { 1, 2 }, db.Products.Find("0001")!.ImageIcon);
            Assert.Equal([1, 2, 8], db.ProductFeatures.Select(f => f.ProductFeatureId).Order());
            Assert.Equal(2, db.ProductSuppliers.Count());
            // Styles 101 and 102 keep HQ's ids and point at products "0001" and "0002". The
            // barcodes on the next line point at those same ids.
            Assert.Equal(["0001", "0002"], db.Styles.OrderBy(s => s.StyleId).Select(s => s.ProductId));
            Assert.Equal([101, 102], db.StyleBarcodes.OrderBy(b => b.Barcode).Select(b => b.StyleId));
            // Details 1 and 2 come from list 1, and detail 3 comes from list 2 even though it is
            // older. Detail 4 and detail 5 of list 3 are absent, and the log entry below records
            // why.
            Assert.Equal([1, 2, 3], db.PriceListsDetails.Select(d => d.PriceListDetailId).Order());
            Assert.Contains(db.ApplicationLogs, l => l.Message == "Unknown product found, exiting");
            Assert.Equal(1, db.PromotionDetails.Single().PromotionId);
            Assert.Equal(7, db.PromotionStores.Single().StoreId);
            Assert.Equal(1, db.PromotionDetailsExcluded.Single().PromotionId);
            Assert.Equal(1, db.Promotions.Single().PromotionId);
            Assert.Equal(1, db.ProductImages.Single().ProductImageId);
            // The stamp row uses the lowercased table name, and its time equals the HQ file's last
            // write time. The second test relies on this to tell whether the table is newer.
            var stamp = db.TableUpdates.Single(t => t.TableName == "warehousetypes").LastUpdateTime;
            Assert.Equal(File.GetLastWriteTime(Path.Combine(store.Data, "WarehouseTypes.json")), stamp);
            // The end entry is written before the logs go out, so every log reached HQ and is stamped.
            Assert.Equal(db.ApplicationLogs.Count(), store.Received("ApplicationLog").Count);
            Assert.Contains(db.ApplicationLogs, l => l.Message == "SyncInPOS Ended");
            Assert.DoesNotContain(db.ApplicationLogs, l => l.TransferTime == null);
        }

        /// <summary>
        /// Runs StartSyncInPOS three times with only registry tables enabled. The Products table
        /// stays empty even though the catalogue is served. The second run sees HQ's file at its
        /// old write time and keeps one warehouse type. The third run sees the time one minute
        /// later and loads both.
        /// </summary>
        [Fact]
        public async Task ATableIsFetchedAgainOnlyWhenHqHasANewerOneAndAFlagSkipsItsPart()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("SyncStores", new { IsSyncInRegistryTablesEnabled = true });
            store.Table("WarehouseTypes", Rows(1, i => new { WarehouseTypeId = i }));
            Catalogue(store, 1);
            await store.RunAsync("StartSyncInPOS");

            var file = Path.Combine(store.Data, "WarehouseTypes.json");
            var written = File.GetLastWriteTime(file);
            store.Table("WarehouseTypes", Rows(2, i => new { WarehouseTypeId = i }));
            // Table has just rewritten the file, so its write time is set back to make the second
            // run see it as unchanged.
            File.SetLastWriteTime(file, written);
            await store.RunAsync("StartSyncInPOS");
            using (var db = store.Db())
            {
                Assert.Equal(1, db.WarehouseTypes.Count());
                Assert.Empty(db.Products);
            }

            // The time is now one minute newer than the stamp saved by the first run, so the table
            // is downloaded again.
            File.SetLastWriteTime(file, written.AddMinutes(1));
            await store.RunAsync("StartSyncInPOS");
            using (var db = store.Db())
            {
                Assert.Equal(2, db.WarehouseTypes.Count());
            }
        }

        /// <summary>
        /// Uses 1001 rows so that each paged download needs a second page. It also checks that a
        /// table HQ has no file for is treated as an empty last page rather than an error.
        /// </summary>
        [Fact]
        public async Task PagesAreFollowedToTheEndAndAMissingTableEndsPaging()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("SyncStores", new { IsSyncInProductsEnabled = true });
            // Offset paging: 1000, then 1; keyset paging: 1000, then 1 after the last key.
            store.Table("Layouts", Rows(1001, i => new { LayoutId = i, LastUpdateTime = new DateTime(2026, 3, 1) }));
            // 1001 products also give 1001 styles and barcodes, so barcode paging crosses the
            // 1000-row boundary as well.
            Catalogue(store, Enumerable.Range(1, 1001).ToArray());
            store.Seed(new Store { StoreId = 7, CompanyId = 1 });

            // RunAsync returns the job's log text, which the last two asserts search.
            var log = await store.RunAsync("StartSyncInPOS");

            using var db = store.Db();
            Assert.Equal(1001, db.Layouts.Count());
            Assert.Equal(1001, db.Products.Count());
            Assert.Equal(1001, db.StyleBarcodes.Count());
            // StoreLayouts has no file at HQ.
            Assert.DoesNotContain("Error downloading StoreLayouts", log);
            Assert.Contains("Saved changes for StoreLayouts: 0 added, 0 updated", log);
        }

        /// <summary>
        /// HQ sends two styles with StyleId 0 and external codes "71" and "72". Their barcodes name
        /// style ids 71 and 72, which match those external codes rather than any saved id. The new
        /// styles are expected to get 501 and 502, which follow the highest saved style, 500, and
        /// the barcodes are expected to follow them.
        /// </summary>
        [Fact]
        public async Task ANewStyleWithoutIdTakesTheNextIdsAndItsBarcodesFindItThroughTheExternalCode()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("SyncStores", new { IsSyncInProductsEnabled = true });
            Catalogue(store, 1);
            store.Table("Styles", Rows(2, i => new { StyleId = 0, ProductId = "0001", ExternalCode = $"{70 + i}", ModifyTime = new DateTime(2026, 3, 1) }));
            store.Table("StyleBarcodes", Rows(2, i => new { Barcode = $"B{i}", StyleId = 70 + i, ModifyTime = new DateTime(2026, 3, 1) }));
            store.Seed(new Store { StoreId = 7, CompanyId = 1 }, new Style { StyleId = 500, ExternalCode = "old" }, new Style { StyleId = 900 });
            // The database's own counter is now past 900; new ids follow the highest saved style.
            store.Db().Styles.Where(s => s.StyleId == 900).ExecuteDelete();

            await store.RunAsync("StartSyncInPOS");

            using var db = store.Db();
            // Saved styles above 500 are expected to be exactly the two new ones, in the order HQ
            // sent them: "71" first, then "72".
            Assert.Equal(["71", "72"], db.Styles.Where(s => s.StyleId > 500).OrderBy(s => s.StyleId).Select(s => s.ExternalCode));
            Assert.Equal([501, 502], db.StyleBarcodes.OrderBy(b => b.Barcode).Select(b => b.StyleId));
        }

        /// <summary>
        /// Runs StartSyncInSS twice over the store's documents. These include orders, delivery
        /// documents with nested movements, purchase orders keyed by guid, templates, containers
        /// and visitors. It checks nested children, parent links, the removal of a template HQ
        /// dropped, and the replacement of a changed container's details.
        /// </summary>
        [Fact]
        public async Task StartSyncInSSBringsTheStoresDocumentsIn()
        {
            await using var store = await StoreFixture.StartAsync();
            var time = new DateTime(2026, 3, 1);
            // Builds a movement row for store 7 that can link to a delivery-document detail, an
            // entrance-goods detail, or neither. The expected tuples further down mirror these
            // three links.
            object Movement(int id, int? detail = null, int? entrance = null) =>
                new { MovementId = id, StoreId = 7, DeliveryDocumentDetailsId = detail, EntranceGoodsDeliveryDetailId = entrance, ModifyTime = time };
            store.Table("AlternativeAddresses", Rows(2, i => new { AlternativeAddressId = i, ContactId = 1 }));
            store.Table("ReorderPoints", Rows(2, i => new { ReorderPointId = i, ModifyTime = time }));
            store.Table("Orders", new[] { new { OrderId = 1, ModifyTime = time, OrderDetails = new[] { new { OrderDetailId = 1, OrderId = 1, StyleId = 11 } }, OrderActions = new[] { new { OrderActionId = 1, OrderId = 1 } } } });
            store.Table("Movements/OrderMovements", new[] { Movement(1) });
            store.Table("DeliveryDocuments", new[] { new { DeliveryDocumentId = 1, StoreId = 7, LastUpdateTime = time,
                DeliveryDocumentDetails = new[] { new { DeliveryDocumentDetailsId = 1, DeliveryDocumentId = 1, MovementDeliveryDocumentDetails = new[] { Movement(2, detail: 1) }, MovementEntranceGoodsDeliveryDetails = new[] { Movement(3, entrance: 1) } } },
                EntranceGoods = new[] { new { EntranceGoodsId = 1, DeliveryDocumentId = 1 } } } });
            store.Table("StoreOrders", new[] { new { StoreOrderId = 1, ReceivedTime = time } });
            // Each guid differs only in its first field, which is 1, 2 or 3. That gives three
            // distinct keys for the order, its product and its style.
            var guid = Enumerable.Range(1, 3).Select(i => new Guid(i, 0, 0, new byte[8])).ToArray();
            store.Table("PurchaseOrders", new[] { new { PurchaseOrderGuid = guid[0], PurchaseOrderId = 1, BuyerPlanId = 3, ModifyTime = time, BuyerPlan = new { BuyerPlanId = 3 },
                PurchaseOrderProducts = new[] { new { PurchaseOrderProductGuid = guid[1], PurchaseOrderGuid = guid[0], PurchaseOrderStyles = new[] { new { PurchaseOrderStyleGuid = guid[2], PurchaseOrderProductGuid = guid[1], StyleId = 11 } } } } } });
            store.Table("ContactClusterDetails", Rows(2, i => new { ContactClusterDetailId = i, ContactClusterId = 1, LastUpdateTime = time }));
            store.Table("ItemTemplates", Rows(2, i => new { ItemTemplateId = i, ModifyTime = time, ItemTemplateDetails = new[] { new { ItemTemplateDetailId = i, ItemTemplateId = i } } }));
            store.Table("ItemTemplates/Ids", new[] { 1, 2 });
            store.Table("ItemTemplateRowTypes", Rows(2, i => new { RowType = i }));
            // Container 1 always has ModifyTime time and detail 1. Container 2 takes the given
            // time and detail id, so a call with a later time and another detail stands for HQ
            // changing that container.
            void Containers(DateTime changed, int detail) => store.Table("ProductContainers", new[] { (Id: 1, Time: time, Detail: 1), (Id: 2, Time: changed, Detail: detail) }.Select(c =>
                new { ProductContainerId = c.Id, ModifyTime = c.Time, ProductContainerDetails = new[] { new { ProductContainerDetailId = c.Detail, ProductContainerId = c.Id } } }));
            Containers(time, 2);
            store.Table("StoreVisitors", Rows(2, i => new { StoreVisitorId = i, ModifyTime = time }));
            // Movement 4 comes from a separate external-movements endpoint and has no document
            // links. It is expected as (4, null, null).
            store.Table("Movements/ExternalMovements", new[] { new { MovementId = 4, ModifyTime = time.AddDays(1) } });
            // A template HQ no longer has.
            store.Seed(new ItemTemplate { ItemTemplateId = 9, ItemTemplateDetails = { new ItemTemplateDetail { ItemTemplateDetailId = 9 } } });

            await store.RunAsync("StartSyncInSS");
            // HQ changes container 2; container 1 keeps its details, and the next step still saves.
            Containers(time.AddDays(1), 3);
            // A third visitor, with a later time, is added for the second run. Three visitors are
            // expected afterwards.
            store.Table("StoreVisitors", Rows(3, i => new { StoreVisitorId = i, ModifyTime = time.AddDays(1) }));
            await store.RunAsync("StartSyncInSS");

            using var db = store.Db();
            Assert.Equal(2, db.ReorderPoints.Count());
            Assert.Equal(2, db.AlternativeAddresses.Count());
            var order = db.Orders.Include(o => o.OrderDetails).Include(o => o.OrderActions).Single();
            Assert.Equal((1, 1), (order.OrderDetails.Count, order.OrderActions.Count));
            Assert.Equal(1, db.DeliveryDocumentDetails.Single().DeliveryDocumentId);
            Assert.Equal(1, db.EntranceGoods.Single().DeliveryDocumentId);
            Assert.Equal([(1, null, null), (2, 1, null), (3, null, 1), (4, null, null)],
                db.Movements.OrderBy(m => m.MovementId).AsEnumerable().Select(m => (m.MovementId, m.DeliveryDocumentDetailsId, m.EntranceGoodsDeliveryDetailId)));
            Assert.Equal(1, db.StoreOrders.Count());
            Assert.Equal(3, db.BuyerPlans.Single().BuyerPlanId);
            Assert.Equal(3, db.PurchaseOrders.Single().BuyerPlanId);
            Assert.Equal(guid[1], db.Set<PurchaseOrderStyle>().Single().PurchaseOrderProductGuid);
            Assert.Equal(2, db.ContactClusterDetails.Count());
            Assert.Equal([1, 2], db.ItemTemplates.OrderBy(t => t.ItemTemplateId).Select(t => t.ItemTemplateId));
            Assert.Equal([1, 2], db.ItemTemplateDetails.OrderBy(t => t.ItemTemplateId).Select(t => t.ItemTemplateId!.Value));
            Assert.Equal(2, db.Set<ItemTemplateRowType>().Count());
            // After the second run, container 1 still has detail 1, and container 2's detail 2 has
            // been replaced by detail 3.
            Assert.Equal([(1, 1), (2, 3)], db.Set<ProductContainerDetail>().OrderBy(d => d.ProductContainerId).AsEnumerable().Select(d => (d.ProductContainerId, d.ProductContainerDetailId)));
            Assert.Equal(3, db.StoreVisitors.Count());
            // Two runs leave a single stamp row for alternativeaddresses, so the second run
            // updates the stamp instead of adding a new row.
            Assert.Equal(1, db.TableUpdates.Count(t => t.TableName == "alternativeaddresses"));
        }

        /// <summary>
        /// Runs SyncProductsExternal twice against product "E1" and its nested style and barcode.
        /// The second payload is dated a day after now, so it is newer than anything the first run
        /// could have stamped. The product is expected to be updated in place rather than
        /// duplicated, and the integration timestamp is expected to count two executions and move
        /// past its seeded time.
        /// </summary>
        [Fact]
        public async Task SyncProductsExternalInsertsThenUpdatesOnTheExternalCode()
        {
            await using var store = await StoreFixture.StartAsync();
            // A producer line to download and an "IPOS" timestamp for "ImportByProducerLine" are
            // seeded. The timestamp starts at the start of 2026.
            store.Seed(new ProducerLinesToDownload { ProducerLineId = 1 },
                new IntegrationTimestamp { Partner = "IPOS", EntityName = "ImportByProducerLine", Timestamp = new DateTime(2026, 1, 1) });
            void External(string name, DateTime modified) => store.Table("Products/ExternalCode", new[] { new { ProductId = "E1", ExternalCode = "E1", Name = name, ModifyTime = modified,
                Styles = new[] { new { StyleId = 50, ProductId = "E1", ExternalCode = "50", ModifyTime = modified, StyleBarcodes = new[] { new { Barcode = "990", StyleId = 50 } } } } } });

            External("First", new DateTime(2026, 3, 1));
            await store.RunAsync("SyncProductsExternal");
            External("Second", DateTime.Now.AddDays(1));
            await store.RunAsync("SyncProductsExternal");

            using var db = store.Db();
            Assert.Equal(("E1", "Second"), db.Products.AsEnumerable().Select(p => (p.ExternalCode, p.Name)).Single());
            Assert.Equal(("E1", "50"), db.Styles.AsEnumerable().Select(s => (s.ProductId, s.ExternalCode)).Single());
            Assert.Equal(50, db.StyleBarcodes.Single().StyleId);
            var stamp = db.IntegrationTimestamps.Single();
            Assert.Equal(2, stamp.LastExecutionNumber);
            Assert.True(stamp.Timestamp > new DateTime(2026, 1, 1));
        }

        /// <summary>
        /// HQ's attribute payload has lists for VATs, units of measure and attribute 3, but none
        /// for zones. So seeded zone 5 is expected to stay, and attribute 3 id 1 is expected to
        /// change from "Old" to "New". A second run with the file deleted is expected to log
        /// exactly one failed "ProductsAttributes" entry and leave the saved rows as they were.
        /// </summary>
        [Fact]
        public async Task SyncProductsAttributesUpsertsEachListPresentAndLeavesTheOthers()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Products/AllAttributes", new { Vats = Rows(2, i => new { VatId = i }), UnitsOfMeasures = Rows(1, i => new { UnitOfMeasureId = i }), ProductAttributes3 = Rows(1, i => new { ProductAttribute3Id = i, Name = "New" }) });
            store.Seed(new Zone { ZoneId = 5 }, new ProductAttributes3 { ProductAttribute3Id = 1, Name = "Old" });

            await store.RunAsync("SyncProductsAttributes");
            // A failed download is logged as a failure.
            File.Delete(Path.Combine(store.Data, "Products", "AllAttributes.json"));
            await store.RunAsync("SyncProductsAttributes");

            using var db = store.Db();
            Assert.False(db.ApplicationLogs.Single(l => l.Entity == "ProductsAttributes").Success);
            Assert.Equal(2, db.Vats.Count());
            Assert.Equal(1, db.UnitsOfMeasure.Count());
            Assert.Equal("New", db.ProductAttributes3.Single().Name);
            Assert.Equal(5, db.Zones.Single().ZoneId);
        }
    }
}

/*
 * End-to-end checks of the sync flows. Each test starts a StoreFixture, gives it rows through
 * Table and local entities through Seed, runs one or more named flows with RunAsync, then opens a
 * fresh context with Db to assert the resulting rows. The text RunAsync returns is searched for
 * the "EXEC name Name=Value, ..." lines that Procedures.Run logs, so calls to procedures that
 * change nothing in SQLite can still be checked. Tests that run a flow twice change the Table rows
 * between runs, which shows which local rows are replaced, updated or kept. Style11 and
 * OpenDepositOfStyle11 hold the style rows and the expected spOpenDeposit prefix shared by the
 * tests that take stock.
 */
using Entities.Entities;
using Microsoft.EntityFrameworkCore;

namespace SyncClient.Tests
{
    public class FlowTests
    {
        private const string OpenDepositOfStyle11 = "EXEC spOpenDeposit @EntryTypeModel=9, @StoreId=1, @DepositId=0, @ColorId=1, @SizeClassId=1, @StyleCode=11, @Quantity=";

        /// <summary>
        /// Style 11 (style code 11) of product 0001, in size class 1 and color 1.
        /// </summary>
        private static object[] Style11() =>
            [new Size { SizeId = 1, SizeClassId = 1 }, new Color { ColorId = 1 }, new Style { StyleId = 11, StyleCode = 11, ProductId = "0001", SizeId = 1, ColorId = 1 }];

        private static long ActiveContact(StoreFixture store)
        {
            using var db = store.Db();
            // EF Core's SqlQueryRaw maps a scalar result from a column named Value, hence the
            // alias.
            var table = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE name LIKE '%ActiveContact'").Single();
            // The table is named only by its suffix here; its name is an identifier, not a value.
            return db.Database.SqlQueryRaw<long>("SELECT ActiveContact AS Value FROM [" + table + "]").Single();
        }

        [Fact]
        public async Task ContactsFlowUpsertsDirectContactsAndMovesTheActiveContactCounter()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Store", new[] { new { StoreId = 7 } });
            // Contact 2, a business partner of the store, is listed but not updated.
            void Contacts(int company) => store.Table("Contacts", new object[] { new { ContactId = 1, CompanyId = 2, IsFinal = true },
                new { ContactId = 2, CompanyId = 2, BussinessPartner = true, IsFinal = false }, new { ContactId = 3, CompanyId = company, IsFinal = true } });
            // Direct contacts 4 and 6 are no longer at HQ; contact 5's type is not final.
            store.Seed(new Contact { ContactId = 1, CompanyId = 1, IsFinal = true }, new Contact { ContactId = 2, BussinessPartner = true }, new Contact { ContactId = 4 },
                new Contact { ContactId = 5, CustomerType = new CustomerType { CustomerTypeId = 1, IsFinal = false } }, new Contact { ContactId = 6, CustomerType = new CustomerType { CustomerTypeId = 2, IsFinal = true } });

            // The first run lists contact 3 under company 2 and the second under company 4, so a
            // final CompanyId of 4 shows that a contact added by one run is updated by the next.
            Contacts(2);
            var log = await store.RunAsync("ContactsFlow");
            Contacts(4);
            await store.RunAsync("ContactsFlow");

            using var db = store.Db();
            // Contact 1 takes company 2 in place of its local 1, contact 2 keeps its null company,
            // contact 3 carries the second run's 4, contact 5 stays, and contacts 4 and 6 are
            // gone.
            Assert.Equal([(1, 2), (2, null), (3, 4), (5, null)], db.Contacts.OrderBy(c => c.ContactId).AsEnumerable().Select(c => (c.ContactId, c.CompanyId)));
            Assert.Equal(2, ActiveContact(store));
            // log holds only the first run's output; the argument names and values are those
            // Procedures.Run writes for the call.
            Assert.Contains("EXEC spGetContactTables @masterDbName=Master, @masterAlternativeAddressesName=AlternativeAddresses, @masterContactClusterDetailName=ContactClusterDetails", log);
        }

        [Fact]
        public async Task ContactsGeneralFlowReservesDocumentIdsAndSetsTheActiveContact()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Store", new[] { new { StoreId = 7 } });
            store.Table("Contacts", new[] { new { ContactId = 5, CompanyId = 2 }, new { ContactId = 6, CompanyId = 2 } });
            // A direct contact HQ no longer has.
            store.Seed(new Contact { ContactId = 4, CompanyId = 1 });

            var log = await store.RunAsync("ContactsGeneralFlow");
            Assert.Equal(5, ActiveContact(store));
            // The second run leaves the non-final contacts it added as they are.
            store.Table("Contacts", new[] { new { ContactId = 6, CompanyId = 3 }, new { ContactId = 5, CompanyId = 3 } });
            await store.RunAsync("ContactsGeneralFlow");

            using var db = store.Db();
            // Contact 4, which HQ does not list, is removed, and contacts 5 and 6 keep company 2
            // from the first run although the second run listed company 3.
            Assert.Equal([(5, 2), (6, 2)], db.Contacts.OrderBy(c => c.ContactId).AsEnumerable().Select(c => (c.ContactId, c.CompanyId!.Value)));
            // The second run moves the counter from 5 to 6.
            Assert.Equal(6, ActiveContact(store));
            Assert.Equal(2, log.Split("EXEC spSetupUpdateNewDocumentIds @DocumentIds=" + Environment.NewLine).Length - 1);
        }

        [Fact]
        public async Task AFlowStopsWhenHqListsNoStore()
        {
            await using var store = await StoreFixture.StartAsync();
            // An empty Store list: HQ still lists contact 5, yet neither flow adds it.
            store.Table("Store", Array.Empty<object>());
            store.Table("Contacts", new[] { new { ContactId = 5, CompanyId = 2 } });

            await store.RunAsync("ContactsFlow");
            await store.RunAsync("ContactsGeneralFlow");

            using var db = store.Db();
            Assert.Empty(db.Contacts);
        }

        [Fact]
        public async Task AlternativeAddressesFlowReplacesFinalContactsAddressesAndClearsOrders()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Contact", new[] { new { ContactId = 1, CompanyId = 1 } });
            store.Table("AlternativeAddresses", new[] { new { AlternativeAddressId = 10, ContactId = 1 }, new { AlternativeAddressId = 12, ContactId = 9 } });
            store.Seed(new Contact { ContactId = 1, CompanyId = 1, IsFinal = true }, new Contact { ContactId = 2, CompanyId = 1 },
                new AlternativeAddress { AlternativeAddressesId = 1, ContactId = 1 }, new AlternativeAddress { AlternativeAddressesId = 2, ContactId = 2 },
                new Order { OrderId = 7, ContactId = 1, AlternativeAddressesId = 1 });

            await store.RunAsync("AlternativeAddressesFlow");

            using var db = store.Db();
            // Contact 1 is final, so its local address 1 gives way to HQ's address 10; address 2,
            // of the non-final contact 2, stays; HQ's address 12, for contact 9, which no list or
            // seed holds, is not added.
            Assert.Equal([2, 10], db.AlternativeAddresses.Select(a => a.AlternativeAddressesId).Order());
            // Order 7 pointed at the removed address 1; the order stays, with that reference
            // cleared.
            Assert.Null(db.Orders.Single().AlternativeAddressesId);
        }

        [Fact]
        public async Task ReceiptsFlowOpensTheDayAndReplacesTheReceipts()
        {
            await using var store = await StoreFixture.StartAsync();
            // StoreId 7 matches the receipts' StoreId, and both values return as the arguments of
            // the logged spapsCreateStoreOpenCashRegisterDay call.
            string[] settings = ["--ApplicationSettings:StoreId=7", "--ApplicationSettings:StoreSetupId=3"];
            void Receipts(params int[] discounts) => store.Table("Receipts", new[] { new { ReceiptId = 5, StoreId = 7,
                ReceiptPayments = new[] { new { ReceiptPaymentId = 50, ReceiptId = 5 } }, ReceiptDiscounts = discounts.Select(id => new { ReceiptDiscountId = id, ReceiptId = 5 }) } });
            // Local receipt 1, with discount 10, is not sent by HQ; the day close starts with
            // ProcessTran true and PosFiscalInvoice 9 so that the flow's changes to it show.
            store.Seed(new Receipt { ReceiptId = 1, ReceiptDiscounts = { new ReceiptDiscount { ReceiptDiscountId = 10 } } }, new StoreDayClose { StoreDayCloseId = 1, ProcessTran = true, PosFiscalInvoice = 9 });

            Receipts();
            var log = await store.RunAsync("ReceiptsFlow", settings);
            // The receipts' payments and discounts go with them; HQ's come again.
            Receipts(51);
            await store.RunAsync("ReceiptsFlow", settings);

            using var db = store.Db();
            var receipt = db.Receipts.Include(r => r.ReceiptPayments).Single();
            Assert.Equal((5, 50, true), (receipt.ReceiptId, receipt.ReceiptPayments.Single().ReceiptPaymentId, receipt.IsSynchronized));
            // Discount 10 left with local receipt 1, and only the second run's 51 is present, so
            // receipt 5 was replaced rather than merged with the first run's copy.
            Assert.Equal(51, db.ReceiptDiscounts.Single().ReceiptDiscountId);
            Assert.NotNull(receipt.SyncDateTime);
            var close = db.StoreDayCloses.Single();
            // The flow sets TranServerLocalNullTypetax1, clears ProcessTran and resets
            // PosFiscalInvoice from 9 to 0.
            Assert.Equal((true, false, 0), (close.TranServerLocalNullTypetax1, close.ProcessTran, close.PosFiscalInvoice));
            Assert.Contains("EXEC spapsCreateStoreOpenCashRegisterDay @StoreId=7, @StoreSetupId=3", log);
        }

        [Fact]
        public async Task AFlowThatFailsInItsSaveLogsTheFailureAndKeepsNoneOfItsChanges()
        {
            await using var store = await StoreFixture.StartAsync();
            // The receipt's movement names a delivery detail the store doesn't have: the save is refused.
            store.Table("Receipts", new[] { new { ReceiptId = 5, Movements = new[] { new { MovementId = 1, ReceiptId = 5, DeliveryDocumentDetailsId = 99 } } } });
            store.Seed(new StoreDayClose { StoreDayCloseId = 1, ProcessTran = true });

            await store.RunAsync("ReceiptsFlow");

            using var db = store.Db();
            Assert.Empty(db.Receipts);
            Assert.True(db.StoreDayCloses.Single().ProcessTran);
            // No receipt is kept and ProcessTran is still true, yet one log row records the
            // failure, so that row outlives the discarded changes.
            Assert.False(db.ApplicationLogs.Single().Success);
        }

        /// <summary>
        /// ProductsFlow marks the products it adds as synchronized and ProductsPackFlow does not;
        /// stamped gives the expected flag for product 0009.
        /// </summary>
        [Theory]
        [InlineData("ProductsFlow", true)]
        [InlineData("ProductsPackFlow", false)]
        public async Task AProductsFlowReplacesTheProductsHqSends(string flow, bool stamped)
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Products", new[] { new { ProductId = "0001", Name = "Remote", ImageIcon = (byte[]?)null }, new { ProductId = "0009", Name = "New", ImageIcon = (byte[]?)null } });
            store.Seed(new Product { ProductId = "0001", Name = "Local" }, new Product { ProductId = "0002", Name = "Kept" });

            var log = await store.RunAsync(flow);

            using var db = store.Db();
            // HQ's 0001 replaces the local one, 0002, which HQ does not send, stays, and 0009 is
            // added.
            Assert.Equal([("0001", "Remote"), ("0002", "Kept"), ("0009", "New")], db.Products.OrderBy(p => p.ProductId).AsEnumerable().Select(p => (p.ProductId, p.Name)));
            Assert.Equal(stamped, db.Products.Find("0009")!.IsSynchronized);
            Assert.Null(db.Products.Find("0009")!.ImageIcon);
            // The value is exactly '0001', the one id both HQ and the store had; neither 0009 nor
            // 0002 is listed.
            Assert.Contains("EXEC spDeleteProducts @Values='0001'", log);
        }

        [Fact]
        public async Task ProductsFlowKeepsTheLocalProductsWhenHqSendsNone()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Products", Array.Empty<object>());
            store.Seed(new Product { ProductId = "0001" });

            var log = await store.RunAsync("ProductsFlow");

            using var db = store.Db();
            Assert.Single(db.Products);
            // With nothing from HQ, no delete call is made and the local product stays.
            Assert.DoesNotContain("spDeleteProducts", log);
        }

        [Fact]
        public async Task OrdersFlowReplacesRecentFinalCustomerOrdersAndTakesStockForNewOnes()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Contact", new[] { new { ContactId = 1, CompanyId = 1 } });
            // Order 1 is a recent final-customer order with a detail of two of style 11; order 2
            // is not final and three months old; order 3, ten days old, carries ReceivedState 1.
            store.Table("Orders", new object[]
            {
                new { OrderId = 1, ContactId = 1, IsFinalCustomer = true, OrderDate = DateTime.Now, OrderDetails = new[] { new { OrderDetailId = 1, OrderId = 1, StyleId = 11, Quantity = 2 } } },
                new { OrderId = 2, IsFinalCustomer = false, OrderDate = DateTime.Now.AddMonths(-3) },
                new { OrderId = 3, IsFinalCustomer = false, OrderDate = DateTime.Now.AddDays(-10), ReceivedState = 1 },
            });
            store.Seed([new Contact { ContactId = 1, CompanyId = 1, IsFinal = true },
                new Order { OrderId = 8, ContactId = 1, IsFinalCustomer = true, OrderDate = DateTime.Now.AddDays(-2) },
                new Order { OrderId = 3, IsFinalCustomer = false }, .. Style11()]);

            var log = await store.RunAsync("OrdersFlow");

            using var db = store.Db();
            // Local order 8, a final customer's order from two days ago that HQ does not send, is
            // removed, and order 2 is not added.
            Assert.Equal([1, 3], db.Orders.Select(o => o.OrderId).Order());
            // Local order 3 takes HQ's ReceivedState of 1.
            Assert.Equal(1, db.Orders.Find(3)!.ReceivedState);
            Assert.Equal(2, db.OrderDetails.Single().Quantity);
            // A bool parameter is logged through its ToString, hence "True".
            Assert.Contains("EXEC spOneOrAllDetails @OrderId=1, @OneOrAllDetails=True", log);
            Assert.Contains("EXEC spRearrangeDetails @OrderId=1", log);
            // New order 1's detail takes stock: its quantity 2 appears in the spOpenDeposit call
            // for style 11.
            Assert.Contains(OpenDepositOfStyle11 + "2, @Year=", log);
        }

        [Fact]
        public async Task IventoryMovementsFlowUpdatesKnownMovementsAndTakesStockForNewOnes()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("Movements", new[] { 1, 2 }.Select(id => new { MovementId = id, StoreId = 7, ProductId = "0006", ColorId = 4, SizeClassId = 2, Quantity = id == 1 ? 3m : -2.5m, UseCost = false, VatCost = true }));
            store.Seed(new Movement { MovementId = 1, Quantity = 1 });

            var log = await store.RunAsync("IventoryMovementsFlow");

            using var db = store.Db();
            // Known movement 1 goes from 1 to 3 and new movement 2 is added.
            Assert.Equal([3m, -2.5m], db.Movements.OrderBy(m => m.MovementId).AsEnumerable().Select(m => m.Quantity!.Value));
            // Colour, size class and style, in the places the procedure takes them.
            Assert.Contains("EXEC spOpenDeposit @EntryTypeModel=9, @StoreId=7, @DepositId=0, @ColorId=4, @SizecId=2, @StyleCode=0006, @Quantity=-2.5,", log);
            // Movement 1 was already in the store, so its quantity of 3 brings no spOpenDeposit
            // call. The expected call spells its size argument @SizecId, not @SizeClassId, so
            // OpenDepositOfStyle11 does not fit here.
            Assert.DoesNotContain("@Quantity=3,", log);
        }

        [Fact]
        public async Task BuyerPlanFlowAddsPlansAndNewPurchaseOrdersAndTakesTheirStock()
        {
            await using var store = await StoreFixture.StartAsync();
            // Puts i in the Guid's first field and zeros elsewhere, giving a distinct id per
            // number, such as Id(11) for order 1's product.
            Guid Id(int i) => new(i, 0, 0, new byte[8]);
            // Orders 1 and 2 of one new plan; order 2, transferred yesterday, is replaced on each run.
            object Order(int i, int quantity, DateTime? transferred) => new { PurchaseOrderGuid = Id(i), PurchaseOrderId = i, StoreId = 7, BuyerPlanId = 3, BuyerPlan = new { BuyerPlanId = 3 }, TransferDate = transferred,
                PurchaseOrderProducts = new[] { new { PurchaseOrderProductGuid = Id(10 + i), PurchaseOrderGuid = Id(i), PurchaseOrderStyles = new[] { new { PurchaseOrderStyleGuid = Id(20 + i), PurchaseOrderProductGuid = Id(10 + i), StyleId = 11, DispatchedQuantity = quantity } } } } };
            store.Table("PurchaseOrders", new[] { Order(1, 4, null), Order(2, 1, DateTime.Now.AddDays(-1)) });
            // Local order 9 was transferred yesterday and order 8 sixty days ago; Style11 supplies
            // the style the order styles name.
            store.Seed([new PurchaseOrder { PurchaseOrderGuid = Id(9), PurchaseOrderId = 9, TransferDate = DateTime.Now.AddDays(-1) },
                new PurchaseOrder { PurchaseOrderGuid = Id(8), PurchaseOrderId = 8, TransferDate = DateTime.Now.AddDays(-60) }, .. Style11()]);

            var log = await store.RunAsync("BuyerPlanFlow");
            // The second run sends order 2 with 6 dispatched in place of 1.
            store.Table("PurchaseOrders", new[] { Order(1, 4, null), Order(2, 6, DateTime.Now.AddDays(-1)) });
            await store.RunAsync("BuyerPlanFlow");

            using var db = store.Db();
            Assert.Equal(3, db.BuyerPlans.Single().BuyerPlanId);
            // Order 9, recent and not sent by HQ, is gone; order 8, sixty days old, stays; orders
            // 1 and 2 come from HQ.
            Assert.Equal([1, 2, 8], db.PurchaseOrders.Select(p => p.PurchaseOrderId).Order());
            // One style row per order: order 1's 4 is not doubled by the second run, and order 2's
            // 1 is replaced by 6, told apart by the product guids Id(11) and Id(12).
            Assert.Equal([(Id(11), 4m), (Id(12), 6m)], db.Set<PurchaseOrderStyle>().OrderBy(s => s.DispatchedQuantity).AsEnumerable().Select(s => (s.PurchaseOrderProductGuid, s.DispatchedQuantity!.Value)));
            Assert.Contains(OpenDepositOfStyle11 + "4, @Year=", log);
        }

        [Fact]
        public async Task StoreOrderFlowReplacesTheStoreOrdersHqSendsAndTakesTheDispatchedStock()
        {
            await using var store = await StoreFixture.StartAsync();
            object StoreOrder(int id, int purchaseOrder) => new { StoreOrderId = id, StoreId = 7, PurchaseOrderId = purchaseOrder, StyleOrderSizeProducts = new[] { new { StoreOrderDetailId = id, StyleId = 11, DispatchedQuantity = 6 } } };
            store.Table("StoreOrders", new[] { StoreOrder(1, 1) });
            store.Seed([new PurchaseOrder { PurchaseOrderGuid = Guid.NewGuid(), PurchaseOrderId = 9 }, new StoreOrder { StoreOrderId = 8, CreateStoreId = 7 }, .. Style11()]);

            var log = await store.RunAsync("StoreOrderFlow");
            // The second run moves store order 1 to purchase order 3 and adds store order 2.
            store.Table("StoreOrders", new[] { StoreOrder(1, 3), StoreOrder(2, 2) });
            await store.RunAsync("StoreOrderFlow");

            using var db = store.Db();
            // Purchase order 9 is left as it was.
            Assert.Equal(9, db.PurchaseOrders.Single().PurchaseOrderId);
            // Store order 8, created by store 7 and not sent by HQ, stays, with no purchase order.
            Assert.Equal([(1, 3), (2, 2), (8, null)], db.StoreOrders.OrderBy(o => o.StoreOrderId).AsEnumerable().Select(o => (o.StoreOrderId, o.PurchaseOrderId)));
            // The dispatched 6 of the first run's store order is taken as stock.
            Assert.Contains(OpenDepositOfStyle11 + "6, @Year=", log);
        }

        [Fact]
        public async Task LabelsProductFlowReplacesTheLabelTemplates()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Table("ItemTemplates", new[] { new { ItemTemplateId = 1, Name = "Remote", ItemTemplateDetails = new[] { new { ItemTemplateDetailId = 1, ItemTemplateId = 1 } } } });
            store.Seed(new ItemTemplate { ItemTemplateId = 1, Name = "Local" },
                new ItemTemplate { ItemTemplateId = 2, ItemTemplateDetails = { new ItemTemplateDetail { ItemTemplateDetailId = 2 } } });

            await store.RunAsync("LabelsProductFlow");

            using var db = store.Db();
            Assert.Equal("Remote", db.ItemTemplates.Single().Name);
            // Template 2 and its detail 2 are gone; the only detail left is HQ's detail 1, whose
            // ItemTemplateDetailPrinting, not given in HQ's row, reads 0.
            Assert.Equal((1, 0), db.ItemTemplateDetails.AsEnumerable().Select(d => (d.ItemTemplateId, d.ItemTemplateDetailPrinting)).Single());
        }

        [Fact]
        public async Task ProductsImageIconsCopiesEachImagesIconOntoItsProduct()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Seed(new Product { ProductId = "0001" }, new Product { ProductId = "0002" }, new ProductImage { ProductImageId = 1, ProductId = "0001", ProductImageIcon = [7] });

            await store.RunAsync("ProductsImageIcons");

            using var db = store.Db();
            // Product 0001 takes icon [7] from image 1; 0002, which has no image, keeps a null
            // icon.
            Assert.Equal(new byte[] { 7 }, db.Products.Find("0001")!.ImageIcon);
            Assert.Null(db.Products.Find("0002")!.ImageIcon);
        }
    }
}

/*
 * Runs the outbound jobs SyncOutPos and SyncOutSS against a StoreFixture and checks both sides of
 * each send. Each test seeds local rows: some already stamped with Sent, some for another store,
 * some referring to a contact HQ lacks or refuses. It then runs the job, reads the JSON that HQ
 * received per endpoint through Received, and queries the database for which rows got transfer
 * stamps. Together the tests show which rows go, which children travel nested in their parent, and
 * which rows are held back.
 */
using Entities.Entities;
using System.Text.Json.Nodes;

namespace SyncClient.Tests
{
    public class OutboundTests
    {
        /// <summary>
        /// Seeded as a transfer time, this marks a row as already at HQ. Contact 1 has it and
        /// contact 2 does not.
        /// </summary>
        private static readonly DateTime Sent = new(2026, 1, 1);

        /// <summary>
        /// Reads one integer field from each received object and sorts the values. The checks
        /// therefore do not depend on the order in which rows were sent.
        /// </summary>
        private static int[] Ids(JsonArray received, string key) => received.Select(r => (int)r![key]!).Order().ToArray();

        /// <summary>
        /// Contact 2 has no transfer time, so receipt 2 and movement 11, which refer to it, are
        /// expected to stay behind. Receipt 3 has no contact and goes. Day close 2 belongs to store
        /// 8, and movement 12 belongs to an inventory; neither is expected at HQ. Movement 1
        /// travels inside receipt 1 and is stamped along with it. Only the online voucher movement
        /// is expected to be sent and stamped.
        /// </summary>
        [Fact]
        public async Task SyncOutPosSendsEachPendingRowWithItsChildrenAndStampsIt()
        {
            await using var store = await StoreFixture.StartAsync();
            store.Seed(
                new Contact { ContactId = 1, TransferTime = Sent },
                new Contact { ContactId = 2 },
                new StoreDayClose { StoreDayCloseId = 1, StoreId = 7, MoneyMovements = { new MoneyMovement { MoneyMovementId = 1, StoreId = 7 } }, StoreDayCloseVats = { new StoreDayCloseVat { StoreDayCloseVatId = 1 } } },
                new StoreDayClose { StoreDayCloseId = 2, StoreId = 8 },
                new Receipt { ReceiptId = 1, StoreId = 7, ContactId = 1, ReceiptDiscounts = { new ReceiptDiscount { ReceiptDiscountId = 1 } }, ReceiptPayments = { new ReceiptPayment { ReceiptPaymentId = 1 } }, Movements = { new Movement { MovementId = 1, StoreId = 7 } } },
                new Receipt { ReceiptId = 2, StoreId = 7, ContactId = 2 },
                new Receipt { ReceiptId = 3, StoreId = 7 },
                new Movement { MovementId = 10, StoreId = 7, RelatedClientId = 1, MovementSns = { new MovementSn { MovementSnId = 1 } }, MovementDiscounts = { new MovementDiscount { MovementDiscountId = 1 } } },
                new Movement { MovementId = 11, StoreId = 7, RelatedClientId = 2 },
                new Movement { MovementId = 12, StoreId = 7, InventoryId = 1 },
                new Session { SessionId = 1 },
                new TransactionsSignature { TransactionSignatureId = 1 },
                new Voucher { VoucherCode = "V1" },
                new VoucherMovement { MovementGuid = Guid.NewGuid(), VoucherCode = "V1", IsOnline = true },
                new VoucherMovement { MovementGuid = Guid.NewGuid(), VoucherCode = "V1", IsOnline = false });

            await store.RunAsync("SyncOutPos");

            var close = store.Received("StoreDayCloses").Single()!;
            Assert.Equal((1, 1, 1), ((int)close["StoreDayCloseId"]!, close["MoneyMovements"]!.AsArray().Count, close["StoreDayCloseVats"]!.AsArray().Count));
            var receipts = store.Received("Receipts");
            Assert.Equal([1, 3], Ids(receipts, "ReceiptId"));
            var receipt = receipts.Single(r => (int)r!["ReceiptId"]! == 1)!;
            Assert.Equal((1, 1, 1), (receipt["ReceiptDiscounts"]!.AsArray().Count, receipt["ReceiptPayments"]!.AsArray().Count, receipt["Movements"]!.AsArray().Count));
            var movement = store.Received("MovementsHQR").Single()!;
            Assert.Equal((10, 1, 1), ((int)movement["MovementId"]!, movement["MovementSns"]!.AsArray().Count, movement["MovementDiscounts"]!.AsArray().Count));
            Assert.Single(store.Received("SessionsHQR"));
            Assert.Single(store.Received("TransactionSignatures"));
            // The endpoint name is matched as the job posts it.
            Assert.Equal("V1", (string)store.Received("Vocuhers").Single()!["VoucherCode"]!);
            Assert.True((bool)store.Received("Vocuhers/VoucherMovements").Single()!["IsOnline"]!);

            using var db = store.Db();
            Assert.Equal([1], db.StoreDayCloses.Where(c => c.TransferTime != null).Select(c => c.StoreDayCloseId));
            Assert.NotNull(db.MoneyMovements.Single().TransferTime);
            Assert.Equal([1, 3], db.Receipts.Where(r => r.TransferredTime != null).Select(r => r.ReceiptId).Order());
            // Movement 1 is stamped through its receipt and movement 10 is stamped on its own.
            // Movements 11 and 12 stay pending.
            Assert.Equal([1, 10], db.Movements.Where(m => m.TransferredTime != null).Select(m => m.MovementId).Order());
            Assert.NotNull(db.Sessions.Single().TransferTime);
            Assert.NotNull(db.TransactionsSignatures.Single().TransferTime);
            Assert.Single(db.VoucherMovements, m => m.TransferTime != null);
            // Every log entry is expected to be stamped except the closing "Ended SyncOutPos"
            // entry.
            Assert.DoesNotContain(db.ApplicationLogs, l => l.TransferTime == null && l.Message != "Ended SyncOutPos");
        }

        /// <summary>
        /// HQ refuses contacts, so contact 2 stays unstamped, and invoice 2, clinical status 2 and
        /// order 2, which refer to it, are not sent. Delivery document 3 is not posted itself but
        /// comes along as the parent of entrance goods 1 and is still stamped. Progressive 2, keyed
        /// "receipts", is not sent. The "PIL" container goes to ProductContainers, while the "IB"
        /// container goes with its details to InventoryProductContainers, and both are stamped.
        /// </summary>
        [Fact]
        public async Task SyncOutSSSendsTheStoresDocumentsAndStampsThoseHqAccepts()
        {
            await using var store = await StoreFixture.StartAsync();
            var now = DateTime.Now;
            store.Seed(
                new StoreSetup { ParameterName = "IsOpticalClient", ParameterValue = "True" },
                new Contact { ContactId = 1, TransferTime = Sent },
                new Contact { ContactId = 2 },
                new DeliveryDocument { DeliveryDocumentId = 1, StoreId = 7, CertifyTime = now, ReceiveTime = now,
                    DeliveryDocumentDetails = { new DeliveryDocumentDetail { DeliveryDocumentDetailsId = 1, DeliveryDocumentSns = { new DeliveryDocumentSn { DeliveryDocumentSnId = 1 } },
                        MovementDeliveryDocumentDetails = { new Movement { MovementId = 1, StoreId = 7 } }, MovementEntranceGoodsDeliveryDetails = { new Movement { MovementId = 2, StoreId = 7 } } } } },
                new DeliveryDocument { DeliveryDocumentId = 2, StoreId = 7, CertifyTime = now, ReceiveTime = now, DeleteTime = now },
                new DeliveryDocument { DeliveryDocumentId = 3, StoreId = 7, EntranceGoods = { new EntranceGood { EntranceGoodsId = 1, StoreId = 7, CertifyTime = now } } },
                new EntranceGood { EntranceGoodsId = 2, StoreId = 7, CertifyTime = now, SourceSupplierId = 5,
                    EntranceGoodsOrderDetails = { new EntranceGoodsOrderDetail { EntranceGoodsOrderDetailId = 1, Movements = { new Movement { MovementId = 3, StoreId = 7 } } } } },
                new MovementsToDownload { MovementId = 4 },
                new Invoice { InvoiceId = 1, ContactId = 1, InvoiceDetails = { new InvoiceDetail { InvoiceDetailId = 1 } } },
                new Invoice { InvoiceId = 2, ContactId = 2 },
                new StoreMonthClose { StoreMonthCloseId = 1, StoreId = 7 },
                new StoreYearClose { StoreYearCloseId = 1, StoreId = 7 },
                new MoneyMovement { MoneyMovementId = 1, StoreId = 7 },
                new StoreOrder { StoreOrderId = 1, CreateStoreId = 7, StoreOrderDetails = { new StoreOrderDetail { StoreOrderDetailId = 1, StyleId = 11 } } },
                new Attachment { AttachmentId = 1 },
                new Progressive { ProgressiveId = 1, StoreId = 7, KeyTable = "Orders" },
                new Progressive { ProgressiveId = 2, StoreId = 7, KeyTable = "receipts" },
                new ContactClusterDetail { ContactClusterDetailId = 1 },
                new FidelityTransaction { TransactionId = 1 },
                new ProductContainerType { ProductContainerTypeId = 1, Code = "PIL" },
                new ProductContainerType { ProductContainerTypeId = 2, Code = "IB" },
                new ProductContainer { ProductContainerId = 1, StoreId = 7, ProductContainerTypeId = 1 },
                new ProductContainer { ProductContainerId = 2, StoreId = 7, ProductContainerTypeId = 2, ProductContainerDetails = { new ProductContainerDetail { ProductContainerDetailId = 1 } } },
                new Prescriber { PrescriberId = 1, StoreId = 7 },
                new ClinicalStatus { ClinicalStatusId = 1, StoreId = 7, ContactId = 1 },
                new ClinicalStatus { ClinicalStatusId = 2, StoreId = 7, ContactId = 2 },
                new Prospect { ProspectsId = 1 },
                new PurchaseOrderState { PurchaseOrderStateId = 1, Code = "CRT" },
                new PurchaseOrder { PurchaseOrderGuid = Guid.NewGuid(), PurchaseOrderId = 1, StoreId = 7, PurchaseOrderStateId = 1,
                    PurchaseOrderProducts = { new PurchaseOrderProduct { PurchaseOrderProductGuid = Guid.NewGuid(), PurchaseOrderStyles = { new PurchaseOrderStyle { PurchaseOrderStyleGuid = Guid.NewGuid(), StyleId = 11 } } } } },
                new Order { OrderId = 1, CreateStoreId = 7, CreateContactId = 1, OrderDetails = { new OrderDetail { OrderDetailId = 1 } } },
                new Order { OrderId = 2, CreateStoreId = 7, CreateContactId = 2 },
                new Order { OrderId = 3, DeliveryStoreId = 7 },
                new Inventory { InventoryId = 1, InventoryDetails = { new InventoryDetail { InventoryDetailId = 1 } }, InventoryContainers = { new InventoryContainer { InventoryContainerId = 1 } } });
            // HQ cannot take contact 2, so what refers to it is held back.
            store.Refuse("Contacts");

            await store.RunAsync("SyncOutSS");

            var document = store.Received("DeliveryDocuments");
            // Documents 1 and 2 are both certified and received, and document 2 is also deleted.
            // The line after picks document 1 as the one without DeleteTime.
            Assert.Equal([1, 2], Ids(document, "DeliveryDocumentId"));
            var detail = document.Single(d => d!["DeleteTime"] == null)!["DeliveryDocumentDetails"]!.AsArray().Single()!;
            Assert.Equal((1, 1, 1), (detail["DeliveryDocumentSns"]!.AsArray().Count, detail["MovementDeliveryDocumentDetails"]!.AsArray().Count, detail["MovementEntranceGoodsDeliveryDetails"]!.AsArray().Count));
            // Entrance goods 1 carries its parent, delivery document 3, so document 3 reaches HQ
            // through it.
            Assert.Equal(3, (int)store.Received("EntranceGoods").Single()!["DeliveryDocument"]!["DeliveryDocumentId"]!);
            Assert.Single(store.Received("EntranceGoods/Orders").Single()!["EntranceGoodsOrderDetails"]![0]!["Movements"]!.AsArray());
            Assert.Single(store.Received("MovementToDownload"));
            Assert.Equal([1], Ids(store.Received("Invoices"), "InvoiceId"));
            Assert.Single(store.Received("Invoices")[0]!["InvoiceDetails"]!.AsArray());
            Assert.Single(store.Received("StoreMonthCloses"));
            Assert.Single(store.Received("StoreYearCloses"));
            Assert.Single(store.Received("MoneyMovements"));
            Assert.Single(store.Received("StoreOrders")[0]!["StoreOrderDetails"]!.AsArray());
            Assert.Single(store.Received("Attachments"));
            Assert.Equal([1], Ids(store.Received("Progressives"), "ProgressiveId"));
            Assert.Single(store.Received("ContactClusterDetails"));
            Assert.Single(store.Received("FidelityTransactions"));
            Assert.Equal([1], Ids(store.Received("ProductContainers"), "ProductContainerId"));
            Assert.Single(store.Received("ProductContainers/InventoryProductContainers").Single()!["ProductContainerDetails"]!.AsArray());
            Assert.Single(store.Received("Prescribers"));
            Assert.Equal([1], Ids(store.Received("ClinicalStatus"), "ClinicalStatusId"));
            Assert.Single(store.Received("Prospects"));
            Assert.Single(store.Received("PurchaseOrders")[0]!["PurchaseOrderProducts"]![0]!["PurchaseOrderStyles"]!.AsArray());
            Assert.Equal([1, 3], Ids(store.Received("Orders"), "OrderId"));
            Assert.Single(store.Received("Inventories")[0]!["InventoryContainers"]!.AsArray());

            using var db = store.Db();
            Assert.Equal([1, 2, 3], db.DeliveryDocuments.Where(d => d.TransferTime != null).Select(d => d.DeliveryDocumentId).Order());
            // Movements 1 and 2, nested in document 1's detail, are stamped. Movement 3 is sent
            // inside entrance goods 2 but is not expected to be stamped.
            Assert.Equal([1, 2], db.Movements.Where(m => m.TransferredTime != null).Select(m => m.MovementId).Order());
            // Entrance goods 1 and 2 are expected to have a receive time set by the job, and
            // entrance goods 2 also a transfer time.
            Assert.Equal([1, 2], db.EntranceGoods.Where(e => e.ReceiveTime != null).Select(e => e.EntranceGoodsId).Order());
            Assert.NotNull(db.EntranceGoods.Find(2)!.TransferTime);
            Assert.Equal([1], db.Invoices.Where(i => i.TransferTime != null).Select(i => i.InvoiceId));
            Assert.Equal([1, 2], db.ProductContainers.Where(c => c.TransferTime != null).Select(c => c.ProductContainerId).Order());
            // Order 3 has no creating contact and is sent because store 7 is its delivery store.
            // Order 2 waits for contact 2.
            Assert.Equal([1, 3], db.Orders.Where(o => o.TransferTime != null).Select(o => o.OrderId).Order());
            Assert.Null(db.Contacts.Find(2)!.TransferTime);
            Assert.NotNull(db.Inventories.Single().TransferTime);
            Assert.NotNull(db.PurchaseOrders.Single().TransferTime);
            Assert.NotNull(db.StoreOrders.Single().TransferredTime);
        }

        /// <summary>
        /// Only the exact value "True" sends the prescriber and the prospect. "true" in lower case
        /// sends nothing, and so does a store with no IsOpticalClient row at all.
        /// </summary>
        [Theory]
        [InlineData("True", 1)]
        [InlineData("true", 0)]
        [InlineData(null, 0)]
        public async Task TheOpticalSetGoesOnlyWhenTheStoreIsAnOpticalClient(string? isOpticalClient, int sent)
        {
            await using var store = await StoreFixture.StartAsync();
            store.Seed(new Prescriber { PrescriberId = 1, StoreId = 7 }, new Prospect { ProspectsId = 1 });
            // When the value is null, no setup row is seeded, which covers a store with no
            // parameter at all.
            if (isOpticalClient != null)
            {
                store.Seed(new StoreSetup { ParameterName = "IsOpticalClient", ParameterValue = isOpticalClient });
            }

            await store.RunAsync("SyncOutSS");

            Assert.Equal(sent, store.Received("Prescribers").Count);
            Assert.Equal(sent, store.Received("Prospects").Count);
        }
    }
}

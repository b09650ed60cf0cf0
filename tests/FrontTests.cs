/*
 * Drives the plug-in through Front console commands: "order" opens an order with a sum, "add" puts
 * a payment type on it, and "pay" and "return" act on its items. Any customer QR payment is posted
 * to the test server before the command that looks for it. Assertions check the order's items, its
 * ExternalData and the printed output.
 */
using System.Linq;
using Resto.Front.Api.IdramPlugin.Properties;
using Xunit;
using static IdramPlugin.Tests.IdramFixture;

namespace IdramPlugin.Tests
{
    [Collection("Idram")]
    public class FrontTests
    {
        [Fact]
        public void StartRegistersThePaymentSystemsAndKeepsTheLocalId()
        {
            // Clearing localId checks that Start creates and stores a new one.
            Settings.Default.localId = "";
            var (front, _) = Start();

            Assert.NotEmpty(Settings.Default.localId);
            // The three processors are registered in this order, and disposing the plug-in removes
            // them again.
            Assert.Equal(new[] { "Idram", "IdramCashlink", "IdramCashback" },
                front.PaymentTypes.Select(type => type.Processor.PaymentSystemKey));
            front.Plugin.Dispose();
            Assert.Empty(front.PaymentTypes);
        }

        [Fact]
        public void IdramQrPaymentIsAccepted()
        {
            var (front, output) = Start();
            Run(front, output, "order 1500\n");
            // The QR payment is matched to the order through its id in detail, and its memberCode
            // ends up on the order as partner data.
            Customer("PayQr", new { detail = front.Order.Id.ToString(), amount = 1500, memberCode = "M-77" });

            Run(front, output, "add Idram\npay\n");

            var item = front.Order.Items.Single();
            Assert.Equal(("Idram", 1500m, true), (item.Type.Name, item.Sum, item.IsPaid));
            Assert.Equal("M-77", front.Order.ExternalData["Resto.Front.PartnerTech"]);
        }

        [Fact]
        public void IdramQrPaymentIsRefused()
        {
            var (front, output) = Start();
            Run(front, output, "order 1500\n");
            // A paid amount of 1000 against a 1500 order is not accepted, and no item is added.
            Customer("PayQr", new { detail = front.Order.Id.ToString(), amount = 1000, memberCode = "M-77" });

            Assert.Contains("Payment not accepted", Run(front, output, "add Idram\n"));
            Assert.Empty(front.Order.Items);
            // A fresh order with no QR payment of its own finds no transaction.
            Assert.Contains("Transaction not found", Run(front, output, "order 1500\nadd Idram\n"));
            Assert.Empty(front.Order.Items);

            var qrServer = Settings.Default.qr_server;
            // The indexer writes qr_server; an unknown path makes the server answer 401, and the
            // original value is put back before asserting.
            Settings.Default["qr_server"] = qrServer + "/missing";
            var refused = Run(front, output, "add Idram\n");
            Settings.Default["qr_server"] = qrServer;
            Assert.Contains("(401) Unauthorized", refused);
            Assert.Empty(front.Order.Items);
        }

        [Fact]
        public void IdramItemTakesTheOrderSumAndReturnsOnlyWhereEnabled()
        {
            var (front, output) = Start();
            Run(front, output, "order 1500\nadd IdramCashlink\n");
            Customer("PayQr", new { detail = front.Order.Id.ToString(), amount = 1500, memberCode = "M-77" });
            Run(front, output, "add Idram\n");
            var idram = front.Order.Items.Single(item => item.Type.Name == "Idram");
            // The Idram item takes the full order sum of 1500, even though a CashLink item is
            // already on the order.
            Assert.Equal(1500m, idram.Sum);

            idram.IsPaid = true;
            // With enable_return off the return is refused and the item stays paid; with it on the
            // item is unpaid, and the flag is switched off again before asserting.
            Settings.Default["enable_return"] = false;
            Assert.Contains("Not supprted", Run(front, output, "return\n"));
            Assert.True(idram.IsPaid);
            Settings.Default["enable_return"] = true;
            Run(front, output, "return\n");
            Settings.Default["enable_return"] = false;
            Assert.False(idram.IsPaid);
        }

        [Fact]
        public void CashbackCardEndsOnTheOrder()
        {
            var (front, output) = Start();

            // The card number typed after the command is stored as partner data, and no payment
            // item is added.
            Run(front, output, "order 1500\nadd IdramCashback\n7001002003\n");
            Assert.Equal("7001002003", front.Order.ExternalData["Resto.Front.PartnerTech"]);
            Assert.Empty(front.Order.Items);

            // An empty card line cancels and leaves the earlier card as the only ExternalData
            // entry.
            Assert.Contains("Cancelled", Run(front, output, "add IdramCashback\n\n"));
            Assert.Equal("7001002003", front.Order.ExternalData.Single().Value);
            Assert.Empty(front.Order.Items);
        }
    }
}

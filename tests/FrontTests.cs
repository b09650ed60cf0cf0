using System.IO;
using System.Linq;
using FrontHost;
using Resto.Front.Api.IdramPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IdramPlugin.Tests
{
    public class FrontTests
    {
        public FrontTests()
        {
            // Nothing listens here: the plug-in's calls to Idram fail to connect.
            Settings.Default["qr_server"] = Settings.Default["cashlink_server"] = "http://localhost:9/";
        }

        internal static (Front front, string output) Run(string commands)
        {
            var output = new StringWriter();
            var front = new Front(new StringReader(commands), output);
            front.Start();
            front.Run();
            return (front, output.ToString());
        }

        [Fact]
        public void StartRegistersTheThreePaymentSystems()
        {
            var (front, _) = Run("");

            Assert.Equal(new[] { "Idram", "IdramCashlink", "IdramCashback" },
                front.PaymentTypes.Select(type => type.Processor.PaymentSystemKey));
            front.Plugin.Dispose();
            Assert.Empty(front.PaymentTypes);
        }

        [Fact]
        public void IdramPaymentTakesTheOrderSum()
        {
            var (front, _) = Run("order 1500\nadd IdramCashlink\nadd Idram\n");

            Assert.Equal(1500m, front.Order.Items.Single(item => item.Type.Name == "Idram").Sum);
        }

        [Fact]
        public void IdramReturnPassesOnlyWhereEnabled()
        {
            Settings.Default["enable_return"] = false;
            var (refused, output) = Run("order 1500\nadd Idram\npay\nreturn\n");
            Settings.Default["enable_return"] = true;
            var (returned, _) = Run("order 1500\nadd Idram\npay\nreturn\n");
            Settings.Default["enable_return"] = false;

            Assert.Contains("Not supprted", output);
            Assert.True(refused.Order.Items.Single().IsPaid);
            Assert.False(returned.Order.Items.Single().IsPaid);
        }

        [Fact]
        public void CashbackCardEndsOnTheOrder()
        {
            var (front, output) = Run("order 1500\nadd IdramCashback\n7001002003\nadd IdramCashback\n\n");

            Assert.Equal("7001002003", front.Order.ExternalData["Resto.Front.PartnerTech"]);
            Assert.Empty(front.Order.Items);
            Assert.Contains("Cancelled", output);
        }
    }
}

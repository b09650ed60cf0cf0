/*
 * Exercises the CashLink flow against the test server, with the customer side driven through
 * Customer calls and the cashier side through the Idram methods or Front commands. A payment needs
 * its steps in order: a scan makes the client visible to GetClientInfo, that client's docId then
 * receives the amount and the customer's confirm or decline, and CheckPayment reports the outcome.
 * Some tests set a changed setting back before asserting, so a failing assert leaves no stray
 * value in the shared Settings.Default.
 */
using System;
using System.Linq;
using Resto.Front.Api.IdramPlugin;
using Resto.Front.Api.IdramPlugin.Properties;
using Xunit;
using static IdramPlugin.Tests.IdramFixture;

namespace IdramPlugin.Tests
{
    [Collection("Idram")]
    public class CashLinkTests
    {
        // The calls that CashLink Pay makes once the customer has scanned and then confirms.
        private static CheckPaymentResponse Paid(decimal amount)
        {
            Customer("Scan", new { memberNumber = "M-1" });
            // The docId of the scanned payment ties the amount, the confirm and the check that
            // follow to the same document.
            var docId = Idram.GetClientInfo(out _).value.docId.ToString();
            Idram.SaveOrderAmount(docId, amount, out _);
            Customer("Confirm", new { docId });
            // The returned response carries idramTransactionId, which the refund tests use as
            // rollback data or as typed input.
            return Idram.CheckPayment(docId, out _);
        }

        [Fact]
        public void PaymentFollowsTheCustomer()
        {
            Start();
            Customer("Scan", new { memberNumber = "M-1" });
            var client = Idram.GetClientInfo(out var error);
            Assert.Equal("M-1", client.value.memberNumber);
            var docId = client.value.docId.ToString();
            Assert.True(Idram.SaveOrderAmount(docId, 1500m, out error).succeeded);
            // Before the customer confirms, the status must be neither 7 nor 8, the two outcomes
            // checked further down.
            Assert.DoesNotContain(Idram.CheckPayment(docId, out error).value.paymentStatusId, new[] { 7, 8 });
            Customer("Confirm", new { docId });
            var paid = Idram.CheckPayment(docId, out error).value;
            // After Confirm the status reads 8 and a transaction id is present; after Decline
            // below it reads 7.
            Assert.Equal(8, paid.paymentStatusId);
            Assert.NotNull(paid.idramTransactionId);

            Customer("Scan", new { memberNumber = "M-2" });
            docId = Idram.GetClientInfo(out error).value.docId.ToString();
            Idram.SaveOrderAmount(docId, 700m, out error);
            Customer("Decline", new { docId });
            Assert.Equal(7, Idram.CheckPayment(docId, out error).value.paymentStatusId);

            // With no new scan waiting, the client lookup is expected not to succeed.
            Assert.False(Idram.GetClientInfo(out error).succeeded);
            // An unknown docId comes back as a server message while the out error stays null, so a
            // caller has to check both.
            Assert.Equal("PaymentNotFound", Idram.SaveOrderAmount("999", 1500m, out error).message);
            Assert.Null(error);
        }

        [Fact]
        public void TokenIsTakenThenRefreshed()
        {
            var (_, output) = Start();
            // Empty tokens force the first call to obtain a token, which the output shows as
            // InitToken.
            Settings.Default.jwt_token = Settings.Default.refresh_token = "";

            Idram.GetClientInfo(out var error);
            Assert.Null(error);
            Assert.Contains("InitToken", output.ToString());
            var first = Settings.Default.jwt_token;
            // Moving the expiry into the past makes the next call refresh the token instead of
            // reusing it.
            Settings.Default.token_valid_time = DateTime.Now.AddMinutes(-1);
            Idram.GetClientInfo(out error);
            Assert.Null(error);
            Assert.Contains("RefreshToken", output.ToString());
            Assert.NotEqual(first, Settings.Default.jwt_token);

            // Even a refused refresh token must end without an error for the caller.
            Settings.Default.refresh_token = "revoked";
            Settings.Default.token_valid_time = DateTime.Now.AddMinutes(-1);
            Idram.GetClientInfo(out error);
            Assert.Null(error);

            Settings.Default.jwt_token = "unknown";
            Idram.GetClientInfo(out error);
            Idram.SaveOrderAmount("1", 1500m, out var saveError);
            // The bad token is cleared before asserting, so a failing assert cannot leave it for
            // later tests.
            Settings.Default.jwt_token = "";
            Assert.Contains("(401) Unauthorized", error);
            Assert.Contains("(401) Unauthorized", saveError);
        }

        [Fact]
        public void ReturnRefundsThePaidTransaction()
        {
            var (front, output) = Start();
            Run(front, output, "order 1500\nadd IdramCashlink\n");
            var item = front.Order.Items.Single();
            item.IsPaid = true;
            // A paid item without rollback data has nothing to refund.
            Assert.Contains("No data for refund", Run(front, output, "return\n"));

            // The paid CheckPayment response becomes the item's rollback data, which the return
            // uses to refund.
            item.Context.SetRollbackData(Paid(1500m));
            Assert.Contains("RefundSuccessful", Run(front, output, "return\n"));
            Assert.False(item.IsPaid);

            item.IsPaid = true;
            // Returning the same item again after the refund is expected to be refused.
            Assert.Contains("Refund is not succesful", Run(front, output, "return\n"));
        }

        [Fact]
        public void RefundWithoutOrderTakesTheTypedTransaction()
        {
            var (front, output) = Start();
            var transactionId = Paid(1500m).value.idramTransactionId;

            // Without an order, the refund reads the transaction id from the next input line; an
            // empty line leaves no data to refund.
            Assert.Contains("RefundSuccessful", Run(front, output, $"refund IdramCashlink 500\n{transactionId}\n"));
            Assert.Contains("No data for refund", Run(front, output, "refund IdramCashlink 500\n\n"));
        }
    }
}

/*
 * Implements the host's payment-processor contract for an "Idram" payment type, with the real work
 * done in CollectData and in the order edits of SetType. CollectData posts the order id as JSON to
 * a configured QR server and reads back a list of transactions. It accepts the payment only when
 * the first entry with status "0" has a debit equal to the order total, and every failure reaches
 * the host as PaymentActionFailedException. OnPaymentAdded goes through SetType to pin the new
 * payment item to the order's full result sum. Returns succeed or fail purely on a setting, and
 * silent operations throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.IdramPlugin.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.IdramPlugin
{
    public class IdramPaymentProcessor: IPaymentProcessor
    {
       
        public string PaymentSystemKey
        {
            get { return "Idram"; }
        }

        public string PaymentSystemName
        {
            get { return "Idram"; }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("Collect data. Order id {0}", orderId);
                // Detail carries the order Guid as hyphenated text; nothing else in the request
                // identifies the order.
                var request = new QrRequest
                {
                    Detail = PluginContext.Operations.GetOrderById(orderId).Id.ToString(),
                };
                string data = JsonConvert.SerializeObject(request);
                PluginContext.Log.Info(data);
              
                // The session id header comes from settings and the encryption-method header is a
                // fixed "NONE". UploadString sends the JSON as the body of a POST and blocks until
                // the reply arrives.
                var wb = new MyWebClient();
                wb.Headers.Add("_SessionId_", Settings.Default.session);
                wb.Headers.Add("_EncMethod_", "NONE");
              
                var response = wb.UploadString(Settings.Default.qr_server, data);
                PluginContext.Log.Info(response);
                
                // A body that deserializes to null makes the Result access throw, and the general
                // catch below converts that like any other error.
                var qrResponse = JsonConvert.DeserializeObject<QrResponse>(response);
               
                if (qrResponse.Result != null)
                {
                    // Only the first entry with SRC_STATUS "0" is examined; later matches are
                    // ignored even if their debit would fit.
                    var findTransaction = qrResponse.Result.FirstOrDefault(a => a.SRC_STATUS == "0");
                    if (findTransaction == null)
                        throw new PaymentActionFailedException("Transaction not found");
                    if (findTransaction.SRC_STATUS == "0")
                    {
                        
                        // DEBIT is parsed with the invariant culture, so the decimal separator
                        // must be '.', and a missing DEBIT counts as 0, which matches only a
                        // zero-total order. Example: "1500.00" parses to 1500.00 and equals a
                        // ResultSum of 1500 because decimal equality ignores trailing zeros, while
                        // "1499.99" falls through to "Payment not accepted".
                        var sum = decimal.Parse(findTransaction.DEBIT ?? "0", CultureInfo.InvariantCulture);
                        var order = PluginContext.Operations.GetOrderById(orderId);
                        if (sum == order.ResultSum)
                        {
                            PluginContext.Log.Info("Success");
                            // The member code is attached to the order as external data only when
                            // the server supplied one; the payment succeeds either way. The call
                            // authenticates by a PIN given in the code, not with the cashier
                            // argument.
                            if (findTransaction.MEMBER_CODE != null)
                                PluginContext.Operations.AddOrderExternalData("Resto.Front.PartnerTech",
                                    findTransaction.MEMBER_CODE, true, PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.AuthenticateByPin("<CASHIER_PIN>"));
                            return;
                        }
                    }

                    // Reached when the matching transaction's debit differs from the order total.
                    throw new PaymentActionFailedException("Payment not accepted");
                }
                // Reached when the reply has no Result list at all.
                throw new PaymentActionFailedException("Transaction not found");
            }
            catch (WebException e)
            {
                
                PluginContext.Log.Error(e.ToString());
                if (e.Response is { })
                {
                    
                    // An HTTP error reply may carry a body, which is read and logged before the
                    // failure is re-raised as PaymentActionFailedException, so callers see one
                    // exception type.
                    var stream = e.Response.GetResponseStream();
                    if (stream is { })
                    {
                        var errorText = new StreamReader(stream).ReadToEnd();
                        PluginContext.Log.Error(errorText);
                    }
                }
               
                throw new PaymentActionFailedException(e.Message);
            }
            catch (PaymentActionFailedException e)
            {
                // Failures raised inside the try are logged by message and rethrown unchanged;
                // without this clause the general catch below would wrap them a second time.
                PluginContext.Log.Error(e.Message);

                throw;
            }
            catch (Exception e)
            {
                // Any other error, such as a malformed DEBIT value or invalid JSON, is logged in
                // full and converted with its message.
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
            finally
            {
                PluginContext.Log.InfoFormat("Finally for collect data. Order id {0}", orderId);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Emergency cancellation goes through ReturnPayment, so the enable_return setting
            // decides whether it succeeds or throws.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Reconciles the order's payment item of the given type with a target sum. Zero deletes an
        /// existing item, and a nonzero sum changes the item or adds one, with min and max handed
        /// to ChangePaymentItemSum alongside the sum. Changes are submitted once per call; when no
        /// item exists and the sum is zero, nothing is edited or submitted.
        /// </summary>
        public static void SetType(Api.Data.Payments.IPaymentType type, Guid orderId, decimal sum, 
            decimal min, decimal max,
            IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            // Items are matched by payment type id, and only the first item of that type is
            // touched.
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item is { })
            {
                
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", item.Type.Name);
                    session.DeletePaymentItem(item, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", item.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, item, order);
                }

                operations.SubmitChanges(operations.AuthenticateByPin("<CASHIER_PIN>"), session);
            }
            else
            {
                if (sum != 0)
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    // The new item is passed through ChangePaymentItemSum, the same call used for
                    // existing items, so min and max are applied to it as well.
                    var newItem = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, newItem, order);
                    operations.SubmitChanges(operations.AuthenticateByPin("<CASHIER_PIN>"), session);
                }
            }
        }
        
        /// <summary>
        /// Pins the just-added payment to the order total by passing ResultSum as sum, min and max.
        /// For example, a 2000 order gets a 2000 item with min 2000 and max 2000, and a zero total
        /// deletes the item. Errors are logged and not propagated to the caller.
        /// </summary>
        public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, 
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                SetType(paymentItem.Type, order.Id, order.ResultSum, order.ResultSum, order.ResultSum, operationService);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("Pay. Order id {0}", order.Id);

            }
            catch (WebException e)
            {
                PluginContext.Log.Error(e.ToString());
                if (e.Response is { })
                {
                        var stream = e.Response.GetResponseStream();
                        if (stream is { })
                        {
                            var errorText = new StreamReader(stream).ReadToEnd();
                            PluginContext.Log.Error(errorText);
                        }
                }
                
                return;
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.Message);

                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
            finally {
                PluginContext.Log.InfoFormat("Finally for collect data. Order id {0}", order.Id);
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // With enable_return on, a return succeeds without contacting any server; with it off,
            // every return and emergency cancellation fails.
            if (Settings.Default.enable_return)
                return;
            throw new PaymentActionFailedException("Not supprted");
        }

        public void Dispose()
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Silent payment is reported as unavailable, in line with PaySilently and
        /// EmergencyCancelPaymentSilently, which throw NotSupportedException.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }
    }
}

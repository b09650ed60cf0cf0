/*
 * Implements an Idram QR payment type for the host POS plugin API; the real work is in the
 * interactive Pay flow and in refunds. Pay polls Idram until a client who scanned the QR code is
 * found, then registers the order amount against that client's docId. It then polls the payment
 * status while a wait window is shown on the UI thread, and stops on success, failure, an
 * exhausted retry or the cashier closing the window. On success it stores the final
 * CheckPaymentResponse as rollback data. ReturnPayment and EmergencyCancelPayment later read that
 * data to refund by Idram transaction id, so they need a completed Pay first.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using System.Threading;
using Resto.Front.Api.UI.Dialogs;

namespace Resto.Front.Api.IdramPlugin
{
    public class IdramCashLinkPaymentProcessor : IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Key and display name are the same string.
        /// </summary>
        public string PaymentSystemKey { get { return "IdramCashlink"; } }

        public string PaymentSystemName { get { return "IdramCashlink"; } }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            
        }

        /// <summary>
        /// Delegates to ReturnPayment, so an emergency cancel refunds with the same rollback data
        /// and fails the same way when Pay stored none.
        /// </summary>
        public void EmergencyCancelPayment(Decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Adds, resizes or removes the first payment item of the given type on the order, then
        /// submits the edit session. A sum of 0 means "remove": for example, SetType(t, id, 0, 0,
        /// 0, ops) deletes an existing item of type t and does nothing if there is none.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, Decimal sum, Decimal min, Decimal max, IOperationService operations)
        {
            // The order is read again by id through PluginContext.Operations, while the edits go
            // through the service that was passed in.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();

            // Only the first item of a matching type is touched; any further items of the same
            // type are left as they are.
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item != null)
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
                // The session is submitted only in the branches that changed something, so a zero
                // sum with no existing item submits nothing.
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
            else if (sum != 0)
            {
                PluginContext.Log.InfoFormat("add type {0}", type.Name);
                // The item is created with the sum, then resized so that the min and max bounds
                // also apply to it.
                var stub = session.AddPaymentItem(sum, null, type, order);
                session.ChangePaymentItemSum(sum, min, max, stub, order);
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(Decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Shared by this worker thread and the UI-thread lambdas below; whichever window it
            // points to last is closed in finally.
            WaitWindow wait_window = null;
            try
            {
                PluginContext.Log.InfoFormat("Pay. Order id {0}", order.Id);
                GetClientResponse client_info = null;
                string answer;
                // Set by the wait window's Closing handler on the UI thread and read here between
                // sleeps, so closing the window is how the cashier cancels.
                var cancel = false;
                // Client lookup is retried up to amount_getclient times; with values of 5 and
                // 2000, for example, the client has about ten seconds to scan before the lookup
                // gives up.
                for (int i = 0; i <
                Properties.Settings.Default.amount_getclient && !cancel; i++)
                {
                    client_info = Idram.GetClientInfo(out answer);
                    // A non-empty answer means the request itself failed; it aborts Pay at once
                    // without any retry.
                    if (!string.IsNullOrEmpty(answer))
                    {
                        throw new PaymentActionFailedException(answer);
                    }
                    // A null response aborts, but a response that is unsuccessful or has no value
                    // only means "not scanned yet" and the loop keeps polling.
                    if (client_info == null)
                    {
                        throw new PaymentActionFailedException("Клиент не обнаружен.Пожалуйста, убедитесь, что клиент сканировал QR - код.");
                    }
                    if (client_info.succeeded && client_info.value != null)
                    {
                        break;
                    }
                    // The window is built through the dispatcher because UI objects belong to the
                    // UI thread; Invoke blocks until that is done. It is created only on the first
                    // miss.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (wait_window == null)
                        {
                            wait_window = new WaitWindow(client_info.message ?? "Клиент не обнаружен.Пожалуйста, убедитесь, что клиент сканировал QR - код.");
                            wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                            {
                                cancel = true;
                            };
                            wait_window.Show();
                        }
                    }));
                    // The wait also runs after the last miss, before the loop condition ends it.
                    Thread.Sleep(Properties.Settings.Default.getclient_interval);
                }
                // A cashier cancel wins over the "client not found" failure below.
                if (cancel)
                {
                    throw new PaymentActionCancelledException();
                }
                if (client_info == null || !client_info.succeeded || client_info.value == null)
                {
                    throw new PaymentActionFailedException("Клиент не обнаружен.Пожалуйста, убедитесь, что клиент сканировал QR - код.");
                }
                // The amount is attached to the docId of the client found above; later status
                // checks and cancels use the same docId.
                var saveOrder = Idram.SaveOrderAmount(client_info.value.docId.ToString(), sum, out answer);
                if (!string.IsNullOrEmpty(answer))
                {
                    throw new PaymentActionFailedException(answer);
                }
                // The "PaymentNotFound" code gets the scan-again message; any other failure shows
                // the service's own message.
                if (!saveOrder.succeeded && saveOrder.message == "PaymentNotFound")
                {
                    throw new PaymentActionFailedException("Клиент не обнаружен. Пожалуйста, убедитесь, что клиент сканировал QR-код.");
                }
                if (!saveOrder.succeeded)
                {
                    throw new PaymentActionFailedException(saveOrder.message);
                }
                // Each pass shows a fresh "waiting for payment" window and polls the status up to
                // amount_check times before asking the cashier whether to go on.
                do
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                        // Reset after the old window is closed, so a flag set by that window's
                        // Closing handler is not taken as a cancel.
                        cancel = false;
                        wait_window = new WaitWindow("Ожидание оплаты от клиента");
                        wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                          {
                              cancel = true;
                          };
                        wait_window.Show();
                    }));
                    for (int i = 0; i < Properties.Settings.Default.amount_check; i++)
                    {
                        // Checked before each sleep. A cancel asks Idram to cancel the operation
                        // for this docId and order; the answer of that call is not examined.
                        if (cancel)
                        {
                            Idram.CancelOperation(client_info.value.docId.ToString(), order.Id.ToString(), out answer);
                            throw new PaymentActionCancelledException();
                        }
                        // The first status request goes out only after one check_interval.
                        Thread.Sleep(Properties.Settings.Default.check_interval);
                        CheckPaymentResponse payment = Idram.CheckPayment(client_info.value.docId.ToString(), out answer);
                        if (!string.IsNullOrEmpty(answer))
                        {
                            throw new PaymentActionFailedException(answer);
                        }
                        // Status 8 is treated as success. The whole response is saved because
                        // ReturnPayment later needs value.idramTransactionId from it, and the
                        // return passes through finally, which closes the window.
                        if (payment.value?.paymentStatusId == 8)
                        {
                            PluginContext.Log.Info("PaymentSuccessful");
                            context.SetRollbackData(payment);
                            return;
                        }
                        else if (payment.value?.paymentStatusId == 7)
                        {
                            throw new PaymentActionFailedException(payment.message ?? "Ошибка оплаты\r\nДля повторной оплаты необходимо отсканировать QR заново");
                        }
                    }
                    // After amount_check polls with no final status, the window is closed before
                    // the modal popup is shown.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                    }));
                    // Retry clears the flag, which closing the window may have set through its
                    // handler, and loops again with a new window. Cancel cancels the Idram
                    // operation and aborts Pay.
                    if (viewManager.ShowRetryCancelPopup("Idram", "Время ожидания подтверждения платежа истекло. Платеж не был завершен. Продолжить проверку?"))
                    {
                        cancel = false;
                    } else
                    {
                        Idram.CancelOperation(client_info.value.docId.ToString(), order.Id.ToString(), out answer);
                        throw new PaymentActionCancelledException();
                    }
                } while (!cancel);
                Idram.CancelOperation(client_info.value.docId.ToString(), order.Id.ToString(), out answer);
                throw new PaymentActionCancelledException();
            }
            catch (WebException e)
            {
                PluginContext.Log.Error(e.ToString());
                if (e.Response != null)
                {
                    Stream input_stream = e.Response.GetResponseStream();
                    if (input_stream != null)
                    {
                        string errorText = new StreamReader(input_stream).ReadToEnd();
                        PluginContext.Log.Error(errorText);
                    }
                }
                throw new PaymentActionFailedException(e.Message);
            }
            catch (PaymentActionCancelledException e)
            {
                PluginContext.Log.Error(e.Message);
                throw;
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
            finally
            {
                // The window is closed on the UI thread; errors here are logged, not thrown, so
                // they cannot replace the exception already under way.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }));
                PluginContext.Log.InfoFormat("Finally for collect data. Order id {0}", order.Id);
            }
        }

        public void ReturnPayment(Decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Null when Pay did not store a response for this payment, in which case no refund
            // request is sent.
            CheckPaymentResponse response = context.GetRollbackData<CheckPaymentResponse>();
            if (response == null)
            {
                throw new PaymentActionFailedException("No data for refund");
            }
            // With refund_tries_count at 3, up to three refund requests are sent, each after a
            // refund_retry_interval sleep. With 0, the loop is skipped and the failure at the end
            // is thrown at once.
            for (int i = 0;i < Properties.Settings.Default.refund_tries_count;i++)
            {
                Thread.Sleep(Properties.Settings.Default.refund_retry_interval);
                string answer;
                var result = Idram.Refund(response.value.idramTransactionId, sum, out answer);
                // A request error ends the refund at once; only an unsuccessful result goes on to
                // the next try.
                if (!string.IsNullOrEmpty(answer))
                {
                    throw new PaymentActionFailedException(answer);
                }
                if (result.succeeded)
                {
                    PluginContext.Log.Info("RefundSuccessful");
                    return;
                }
            }
            throw new PaymentActionFailedException("Refund is not succesful");
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// This overload does nothing; the one below, which takes an order id, does the manual
        /// refund.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Silent payment is always reported as unavailable; the two silent methods above only
        /// throw.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Refunds without rollback data. The cashier types the Idram transaction id, which then
        /// goes through the same retry loop as ReturnPayment.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            var idramTransactionId = viewManager.ShowKeyboard("Enter idramTransactionId", "", true);

            // A null result from the keyboard fails the refund before any request is sent.
            if (idramTransactionId == null)
            {
                throw new PaymentActionFailedException("No data for refund");
            }
            for (int i = 0; i < Properties.Settings.Default.refund_tries_count; i++)
            {
                Thread.Sleep(Properties.Settings.Default.refund_retry_interval);
                string answer;
                var result = Idram.Refund(idramTransactionId, sum, out answer);
                if (!string.IsNullOrEmpty(answer))
                {
                    throw new PaymentActionFailedException(answer);
                }
                if (result.succeeded)
                {
                    PluginContext.Log.Info("RefundSuccessful");
                    return;
                }
            }
            throw new PaymentActionFailedException("Refund is not succesful");
        }
    }
}

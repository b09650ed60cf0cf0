/*
 * Collects a cashback card number and attaches it to the order, with no money taken or returned.
 * CollectData reads the number from a barcode, typed entry or card track and stores it as rollback
 * data. OnPaymentAdded writes that data to the order as external data, then calls SetType with a
 * zero sum to delete the cashback payment item again. Pay, ReturnPayment and
 * EmergencyCancelPayment always throw, so the payment type serves only to carry the card number.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.UI.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Resto.Front.Api.IdramPlugin
{
    public class IdramCashbackPaymentProcessor : IPaymentProcessor, IDisposable
    {
        public string PaymentSystemKey { get { return "IdramCashback"; } }

        /// <summary>
        /// Unlike the key, the display name contains a space.
        /// </summary>
        public string PaymentSystemName { get { return "Idram Cashback"; } }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("Collect data. Order id {0}", orderId);
                // One dialog offers barcode, card-swipe and numeric-string entry; which one the
                // cashier used decides the result type handled below.
                IInputDialogResult input_result = viewManager.ShowExtendedInputDialog("Enter cashback card number", "",
                    new ExtendedInputDialogSettings
                    {
                        EnableBarcode = true,
                        EnableCardSlider = true,
                        TabTitleBarcode = "Cashback barcode",
                        EnableNumericString = true,
                        TabTitleNumericString = "Cashback card number"
                    });
                // A dismissed dialog is raised as a failure with the text "Cancelled", not as a
                // cancel exception.
                if (input_result == null) throw new PaymentActionFailedException("Cancelled");
                // Takes the first non-null of barcode, typed string or track 2; any other result
                // type gives null and is treated as cancelled.
                var number = (input_result as BarcodeInputDialogResult)?.Barcode ?? (input_result as StringInputDialogResult)?.Result ?? (input_result as CardInputDialogResult)?.Track2;
                if (number == null)
                {
                    throw new PaymentActionFailedException("Cancelled");
                }
                PluginContext.Log.Info(number);
                // The raw number is kept for OnPaymentAdded, which reads it back from the context.
                context.SetRollbackData(number);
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
                        throw new PaymentActionFailedException(errorText);
                    }
                }
                throw new PaymentActionFailedException(e.Message);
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
                PluginContext.Log.InfoFormat("Finally for collect data. Order id {0}", orderId);
            }
        }

        /// <summary>
        /// Calls ReturnPayment, which always throws, so an emergency cancel of this type always
        /// fails.
        /// </summary>
        public void EmergencyCancelPayment(Decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }
        /// <summary>
        /// Saves the collected card number on the order and then removes this payment item.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // The rollback data from CollectData is stored on the order under the
                // "Resto.Front.PartnerTech" key.
                operationService.AddOrderExternalData("Resto.Front.PartnerTech", context.GetRollbackData(), true, order, operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                PluginContext.Operations.AddNotificationMessage("Cashback card saved", "IDram");
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage(e.Message, "IDram");
            }
            finally
            {
                // Runs even when saving failed. The zero sum takes SetType's delete branch, so the
                // cashback item never remains as a payment on the order.
                SetType(paymentItem.Type, order.Id, 0m, 0m, 0m, operationService);
            }
        }
        /// <summary>
        /// Same logic as IdramCashLinkPaymentProcessor.SetType: a zero sum deletes the first item
        /// of the type, a non-zero sum resizes it or adds it, and a zero sum with no item does
        /// nothing.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, Decimal sum, Decimal min, Decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();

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
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
            else if (sum != 0)
            {
                PluginContext.Log.InfoFormat("add type {0}", type.Name);
                var stub = session.AddPaymentItem(sum, null, type, order);
                session.ChangePaymentItemSum(sum, min, max, stub, order);
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns true, whereas the cash-link processor returns false.
            return true;
        }

        public void Pay(Decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always fails; this type is never meant to settle an amount.
            throw new PaymentActionFailedException("Payment not supported");
        }

        public void ReturnPayment(Decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new PaymentActionFailedException("Not supprted");
        }

        public void Dispose()
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }
        
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }
    }
}

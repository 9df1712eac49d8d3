/*
 * Takes card payments and refunds for orders through the RalberelDevice. Pay sends the sum under
 * an operation number built from the order number and the time, retries when the device answers
 * with another reference, stores the result in the payment context and prints a slip. Refunds read
 * back the invoice number that Pay saved as rollback data. When a payment times out, the order and
 * its operation number go into InvalidOrderCache, and the next Pay for that order first asks the
 * device for the last transaction status before charging again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Newtonsoft.Json;
using LormeDor.Devices.Ralberel;
using LormeDor.Devices.Ralberel.Exceptions;
using LormeDor.Front.Plugins.RalberelPayment.Properties;

namespace LormeDor.Front.Plugins.RalberelPayment
{
    internal sealed class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private readonly RalberelDevice _device;
        /// <summary>
        /// Written by Pay with each invoice number and its sum; Dictionary.Add throws on an invoice
        /// number it already holds.
        /// </summary>
        private Dictionary<string, decimal> _invoceDict = new Dictionary<string, decimal>();
        public string PaymentSystemKey { get; } = "Ralberel";

        public string PaymentSystemName { get; } = "Ralberel Payment API";

        public PaymentProcessor(ref RalberelDevice device)
        {
            PluginContext.Log.Info("Initializing Payment Processor");
            _device = device;
            PluginContext.Log.Info("Payment Processor is initialized");
        }

        /// <summary>
        /// Collects nothing; Pay needs no extra data from the cashier.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Refunds the sum against the invoice number saved by Pay; device payment errors become
        /// PaymentActionFailedException, an uninitialized device is initialized and tried once
        /// more, and a false result also fails.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, 
            IViewManager viewManager, IPaymentDataContext context)
        {
            var invoiceNumber = context.GetRollbackData();
            bool result = false;
            try
            {
                result = _device.MakePaymentReturn(sum, invoiceNumber);
            }
            catch (PaymentException exc)
            {
                throw new PaymentActionFailedException(exc.Message);
            }
            catch (UninitializedException)
            {
                _device.Initialize();
                try
                {
                    result = _device.MakePaymentReturn(sum, invoiceNumber);
                }
                catch (PaymentException exc)
                {
                    throw new PaymentActionFailedException(exc.Message);
                }
            }
            if (!result)
            {
                throw new PaymentActionFailedException("Couldn`t return Payment. Contact Ralberel");
            }
        }

        /// <summary>
        /// Same refund flow as EmergencyCancelPayment: invoice number from rollback data, one retry
        /// after initializing, and failure on a false result.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, 
            IViewManager viewManager, IPaymentDataContext context)
        {
            var invoiceNumber = context.GetRollbackData();
            bool result = false;
            try
            {
                result = _device.MakePaymentReturn(sum, invoiceNumber);
            }
            catch (PaymentException exc)
            {
                throw new PaymentActionFailedException(exc.Message);
            }
            catch (UninitializedException)
            {
                _device.Initialize();
                try
                {
                    result = _device.MakePaymentReturn(sum, invoiceNumber);
                }
                catch (PaymentException exc)
                {
                    throw new PaymentActionFailedException(exc.Message);
                }
            }
            if (!result)
            {
                throw new PaymentActionFailedException("Couldn`t return Payment. Contact Ralberel");
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, 
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Throws on every call, so a preliminary payment of this type is never edited here.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            throw new OperationCanceledException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Silent payment is refused for every sum, matching PaySilently being empty and
        /// EmergencyCancelPaymentSilently unsupported.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Asks the device for the status of the transaction under mref and returns true when that
        /// call does not throw, so the earlier charge is treated as paid. A timeout is rethrown as
        /// a plain Exception and keeps the order in the cache; every other error removes the order
        /// from the cache and returns false so the caller charges again.
        /// </summary>
        private bool CheckLastTransaction(IOrder order, IViewManager viewManager, string mref)
        {
            try
            {
                // With a blank mref the cache is left untouched; from Pay this branch is reached
                // only if an empty reference was cached.
                if (string.IsNullOrWhiteSpace(mref))
                {
                    PluginContext.Log.Info("Checking last transaction without mref...");
                    _device.LastTransactionStatus(mref);
                    PluginContext.Log.Info("Checked");
                    return true;
                }
                else
                {
                    PluginContext.Log.Warn($"Order: {order.Number} id: {order.Id} contains in bad orders cache, try to check last transaction status...");
                    _device.LastTransactionStatus(mref);
                    InvalidOrderCache.Items.Remove(order.Id);
                    PluginContext.Log.Info($"Order: {order.Number} id: {order.Id} successfully paid, and removed from bad orders cache!");
                    return true;
                }
            }
            catch (DeviceTimeOutException)
            {
                PluginContext.Log.Warn($"Got error {nameof(DeviceTimeOutException)} order: {order.Number} id: {order.Id} after check last transaction");
                throw new Exception("DeviceTimeOutException");
            }
            catch (AggregateException)
            {
                PluginContext.Log.Warn($"Got {nameof(AggregateException)} order: {order.Number} id: {order.Id}  ...");
                PluginContext.Log.Info($"Order: {order.Number} id: {order.Id} removed from bad orders cache");
                InvalidOrderCache.Items.Remove(order.Id);
            }
            catch (DeviceException)
            {
                PluginContext.Log.Warn($"Got error {nameof(DeviceException)} order: {order.Number} id: {order.Id} after check last transaction");
                PluginContext.Log.Info($"Order: {order.Number} id: {order.Id} removed from bad orders cache");
                InvalidOrderCache.Items.Remove(order.Id);
            }
            catch (PaymentException)
            {
                PluginContext.Log.Warn($"Got {nameof(PaymentException)} order: {order.Number} id: {order.Id} has not successfully paid status after last transaction, try to repeat pay...");
                PluginContext.Log.Info($"Order: {order.Number} id: {order.Id} removed from bad orders cache");
                InvalidOrderCache.Items.Remove(order.Id);
            }
            catch (Exception)
            {
                PluginContext.Log.Warn($"Got {nameof(Exception)} {typeof(Exception)} order: {order.Number} id: {order.Id} has not successfully paid status after last transaction, try to repeat pay...");
                PluginContext.Log.Info($"Order: {order.Number} id: {order.Id} removed from bad orders cache");
                InvalidOrderCache.Items.Remove(order.Id);
            }
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, 
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A cached entry means an earlier attempt timed out; if the device confirms it,
                // Pay returns at once without setting context data or printing a slip.
                if (InvalidOrderCache.Items.TryGetById(order.Id, out string mref))
                {
                    if (CheckLastTransaction(order, viewManager, mref))
                        return;
                }
                string paymentInfoJson = string.Empty;
                RalberelPaymentInfo paymentInfo = null;
                // The order number followed by twelve digits of the current time to the minute,
                // e.g. order 42 yields "42" plus yyyyMMddHHmm; two calls in the same minute
                // produce the same value.
                var operationNumber = order.Number + DateTime.Now.ToString("yyyyMMddHHmm");
                // Counts device calls: a popup before the second and third calls shows 2 and then
                // 1 remaining, and a fourth pass with attempt equal to 3 ends in the shutdown
                // branch.
                int attempt = 0;
                while (true)
                {
                    if (attempt > 0 && attempt < 3) 
                    {
                        PluginContext.Log.Info($"The number of attempts remaining: {3 - attempt}.");
                        viewManager.ShowOkPopup("Attention!", $"An error occurred during the operation. Please try again.\nThe number of attempts remaining: {3 - attempt}.");
                    }
                        

                    if (attempt < 3)
                    {
                        attempt++;
                        try
                        {
                            paymentInfoJson = _device.MakePayment(sum, operationNumber);
                            paymentInfo = JsonConvert.DeserializeObject<RalberelPaymentInfo>(paymentInfoJson);
                            // A successful device call clears any stale cache entry for the order.
                            if (InvalidOrderCache.Items.Contains(order.Id))
                            {
                                InvalidOrderCache.Items.Remove(order.Id);
                            }
                        }
                        catch (PaymentException sysEx) when (sysEx.Message.Contains("Call last transaction status"))
                        {
                            Thread.Sleep(1000);
                            if (CheckLastTransaction(order, viewManager, operationNumber))
                                return;
                            Thread.Sleep(1000);
                            PluginContext.Log.Info($"Try to re-pay Order: {order.Number} id: {order.Id}...");
                            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, operationService, printer, viewManager, context);
                            return;
                        }
                        catch (DeviceTimeOutException ex)
                        {
                            PluginContext.Log.Error($"Got {nameof(DeviceTimeOutException)} order: {order.Number} id: {order.Id} mref: {operationNumber} was added in bad orders cache");
                            InvalidOrderCache.Items.AddOrUpdate(order.Id, operationNumber);
                            throw new PaymentActionFailedException(ex.Message);
                        }
                        catch (UninitializedException)
                        {
                            _device.Initialize();
                            try
                            {
                                paymentInfoJson = _device.MakePayment(sum, operationNumber);
                                paymentInfo = JsonConvert.DeserializeObject<RalberelPaymentInfo>(paymentInfoJson);
                            }
                            catch (PaymentException exc)
                            {
                                throw new PaymentActionFailedException("Got Error while trying to pay. \n " + Settings.Default.ErrorMessage + " \n" + exc.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new PaymentActionFailedException(ex.Message);
                        }
                    }
                    else
                    {
                        // After three calls whose reference never matched, the plugin shuts itself
                        // down and the payment fails.
                        PluginContext.Log.Error("There were 3 attempts to pay for the order, which were unsuccessful.");
                        PluginContext.Log.Error($" operationNumber: {operationNumber}, paymentInfo.MREFValue: {paymentInfo.MREFValue}, Order Sum: {sum}");
                        PluginContext.Operations.AddErrorMessage("Please restart POS to restore Ralberel Plugin to work.", "Ralberel Plugin");
                        PluginContext.Shutdown();
                        throw new PaymentActionFailedException("There were 3 attempts to pay for the order, which were unsuccessful.");
                    }
                    // Leaves the loop only when the returned reference equals the one sent;
                    // otherwise the same operation number is sent again.
                    if (operationNumber == paymentInfo.MREFValue)
                        break;
                }
                if (paymentInfo != null)
                {
                    // The full JSON is kept as custom data, and the invoice number as rollback
                    // data for ReturnPayment and EmergencyCancelPayment.
                    context.SetCustomData(paymentInfoJson);
                    context.SetRollbackData(paymentInfo.InvoceNumber);
                    context.SetInfoForReports(paymentInfo.CardScheme ?? "", paymentInfo.MaskedCardNumber ?? "");
                    PluginContext.Log.Info("Card number: " + paymentInfo.MaskedCardNumber);
                    PluginContext.Log.Info("Card type: " + paymentInfo.CardScheme);
                    // PrintCheque catches its own errors, so a slip failure does not undo the
                    // payment.
                    Helpers.PrintCheque(paymentInfo);
                    _invoceDict.Add(paymentInfo.InvoceNumber, sum);
                }
                else
                {
                    PluginContext.Log.Error("No payment information received");
                    throw new PaymentActionFailedException("No payment information received.");
                }

                // Repeats the cache cleanup for the path where the device was initialized and
                // retried, which skips the removal inside the loop.
                if (InvalidOrderCache.Items.Contains(order.Id))
                {
                    InvalidOrderCache.Items.Remove(order.Id);
                    PluginContext.Log.Info("Order paid successfully, removed from bad orders cache!");
                } 
            }
            catch(Exception exc)
            {
                throw new PaymentActionFailedException(exc.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, 
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Refunds without an order are rejected on every call.
            throw new InvalidOperationException("Возвраты оплаты без заказа запрещены.");
        }


        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }


        public void Dispose()
        {
        }
    }
}

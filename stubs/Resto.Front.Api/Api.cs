// Stand-in for iiko Front's plug-in API: only the types and members that the Ralberel plug-in and its start use.
// iiko Front is the host program that loads the plug-in and can't be had here.
using System;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static IIntegrationService Integration { get; set; }

        // The host's reaction to a plug-in that asks to be stopped.
        public static Action ShutdownRequested { get; set; }

        public static void Shutdown()
        {
            ShutdownRequested?.Invoke();
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action callback);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        IReceiptPrinter TryGetReceiptChequePrinter(bool withFiscal);
        void Print(IReceiptPrinter printer, XElement document);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);
    }

    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
    }

    public interface IPaymentItem { }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentDataContext
    {
        string GetRollbackData();
        void SetRollbackData(string data);
        void SetCustomData(string data);
        void SetInfoForReports(string cardType, string cardNumber);
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }
}

namespace Resto.Front.Api.Devices
{
    public interface ICashRegisterInfo { }
}

namespace Resto.Front.Api.Data.Device
{
    public class CashRegisterChequeExtensions { }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult { }

    public class BeforeDoCheckActionResult { }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask { }
}

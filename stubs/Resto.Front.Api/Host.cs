// Stand-in for iiko Front's side of the plug-in API: what the host program gives a plug-in, kept in memory and written to the console.
// Shared by the host example and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Warn(string message) => Console.WriteLine("WARN  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);
        public void Error(string message, Exception exception) => Console.WriteLine("ERROR " + message + Environment.NewLine + exception);
    }

    public class HostOperationService : IOperationService
    {
        private sealed class Registration : IDisposable
        {
            private readonly Action _remove;
            public Registration(Action remove) => _remove = remove;
            public void Dispose() => _remove();
        }

        private sealed class ReceiptPrinter : IReceiptPrinter { }

        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public Dictionary<string, Action> PluginsMenuButtons { get; } = new Dictionary<string, Action>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public List<string[]> PrintedDocuments { get; } = new List<string[]>();

        public IDisposable AddButtonToPluginsMenu(string caption, Action callback)
        {
            PluginsMenuButtons.Add(caption, callback);
            return new Registration(() => PluginsMenuButtons.Remove(caption));
        }

        public void AddErrorMessage(string message, string source)
        {
            ErrorMessages.Add(message);
            Console.WriteLine($"[error from {source}] {message}");
        }

        public void AddNotificationMessage(string message, string source)
        {
            NotificationMessages.Add(message);
            Console.WriteLine($"[notification from {source}] {message}");
        }

        public IReceiptPrinter TryGetReceiptChequePrinter(bool withFiscal) => new ReceiptPrinter();

        public void Print(IReceiptPrinter printer, XElement document)
        {
            var lines = document.Elements().Select(line => line.Value).ToArray();
            PrintedDocuments.Add(lines);
            Console.WriteLine("---- receipt ----" + Environment.NewLine + string.Join(Environment.NewLine, lines) + Environment.NewLine + "-----------------");
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor);
            return new Registration(() => PaymentSystems.Remove(paymentProcessor));
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            ChequeTaskProcessors.Add(chequeTaskProcessor);
            return new Registration(() => ChequeTaskProcessors.Remove(chequeTaskProcessor));
        }
    }

    public class HostIntegrationService : IIntegrationService
    {
        private readonly string _dataStorageDirectory;

        public HostIntegrationService(string dataStorageDirectory) => _dataStorageDirectory = dataStorageDirectory;

        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(_dataStorageDirectory).FullName;
    }

    public class HostOrder : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
    }

    public class HostPaymentDataContext : IPaymentDataContext
    {
        public string RollbackData { get; set; }
        public string CustomData { get; private set; }
        public string ReportCardType { get; private set; }
        public string ReportCardNumber { get; private set; }

        public string GetRollbackData() => RollbackData;
        public void SetRollbackData(string data) => RollbackData = data;
        public void SetCustomData(string data) => CustomData = data;

        public void SetInfoForReports(string cardType, string cardNumber)
        {
            ReportCardType = cardType;
            ReportCardNumber = cardNumber;
        }
    }

    public class ConsoleViewManager : IViewManager
    {
        public List<string> Popups { get; } = new List<string>();
        public List<string> ProgressBarMessages { get; } = new List<string>();

        public void ShowOkPopup(string title, string message)
        {
            Popups.Add(message);
            Console.WriteLine($"[popup] {title} {message}");
        }

        public void ChangeProgressBarMessage(string message)
        {
            ProgressBarMessages.Add(message);
            Console.WriteLine($"[progress] {message}");
        }
    }
}

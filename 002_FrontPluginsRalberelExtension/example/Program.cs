// Host example: does iiko Front's part for the Ralberel plug-in on the stand-in of stubs/Resto.Front.Api.
// Reads the cashier's commands from standard input: pay ORDER SUM, return ORDER, cancel ORDER, zreport, menu, quit.
using System.Globalization;
using LormeDor.Front.Plugins.RalberelPayment;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;

// PluginContext is filled with host services before the plug-in object is created below.
var operations = new HostOperationService();
PluginContext.Log = new ConsoleLog();
PluginContext.Operations = operations;
PluginContext.Integration = new HostIntegrationService(Path.Combine(AppContext.BaseDirectory, "PluginData"));
PluginContext.ShutdownRequested = () => Console.WriteLine("The plug-in asks iiko Front to shut down.");
var viewManager = new ConsoleViewManager();
// Orders are keyed by the number text the cashier typed, and each is created on its first payment.
var orders = new Dictionary<string, HostOrder>();
// Keeps the latest sum and context per order, so a second pay replaces the first.
var payments = new Dictionary<string, (decimal Sum, HostPaymentDataContext Context)>();

using var plugin = new RalberelPaymentPlugin();
Console.WriteLine("Commands: pay ORDER SUM, return ORDER, cancel ORDER, zreport, menu, quit");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Runs of spaces are collapsed; a blank line gives no words, so FirstOrDefault returns null
    // and the default branch reports it.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            // The when guard sends a pay command with the wrong word count to the default branch.
            case "pay" when words.Length == 3:
                if (!orders.TryGetValue(words[1], out var order))
                {
                    orders[words[1]] = order = new HostOrder { Id = Guid.NewGuid(), Number = int.Parse(words[1]) };
                }
                // Invariant culture means the decimal separator is a dot, as in 12.50.
                var sum = decimal.Parse(words[2], CultureInfo.InvariantCulture);
                var context = new HostPaymentDataContext();
                // Single throws unless exactly one payment system is registered, and that
                // exception is not caught by this loop.
                operations.PaymentSystems.Single().Pay(sum, order, null, Guid.NewGuid(), null, null, operations, null, viewManager, context);
                payments[words[1]] = (sum, context);
                Console.WriteLine($"paid: rollback data {context.RollbackData}, report info {context.ReportCardType} {context.ReportCardNumber}");
                break;
            // The guard applies to both words; the stored entry is not removed afterwards, so
            // repeats reuse it.
            case "return" or "cancel" when words.Length == 2:
                if (!payments.TryGetValue(words[1], out var payment))
                {
                    Console.WriteLine($"order {words[1]} was not paid");
                    break;
                }
                var processor = operations.PaymentSystems.Single();
                if (words[0] == "return")
                {
                    processor.ReturnPayment(payment.Sum, orders[words[1]].Id, Guid.Empty, Guid.NewGuid(), null, null, null, viewManager, payment.Context);
                }
                else
                {
                    processor.EmergencyCancelPayment(payment.Sum, orders[words[1]].Id, Guid.Empty, Guid.NewGuid(), null, null, null, viewManager, payment.Context);
                }
                Console.WriteLine($"{words[0]} done: invoice {payment.Context.RollbackData}");
                break;
            case "zreport":
                // Calls BeforeZReport on each registered cheque task processor.
                operations.ChequeTaskProcessors.ForEach(processor => processor.BeforeZReport(null, 0, null, viewManager));
                break;
            case "menu":
                operations.PluginsMenuButtons.Values.ToList().ForEach(button => button());
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (PaymentActionFailedException e)
    {
        Console.WriteLine("refused: " + e.Message);
    }
    catch (FormatException e)
    {
        Console.WriteLine(e.Message);
    }
}

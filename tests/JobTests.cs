/*
 * Exercises the Ralberel payment plug-in end to end. Each test builds a Rig, which wires the host
 * services and, unless told otherwise, a socat serial pair with a simulated pin pad behind it, and
 * then loads the plug-in. The test drives what the plug-in registered: the payment processor, the
 * reconciliation menu button or the cheque task processor. It then checks both sides: the frames
 * the pin pad received, and the notifications, errors, printed slips and payment context the host
 * recorded. The `using` on each Rig tears down the plug-in, the pin pad and socat before the next
 * test.
 */
using System.Xml.Linq;
using LormeDor.Devices.Ralberel;
using LormeDor.Front.Plugins.RalberelPayment;
using RalberelPinPad;
using Resto.Front.Api.Exceptions;

namespace Ralberel.Tests;

// One test a job, through the plug-in as RalberelPaymentPlugin loads it on the stand-in host.
public class JobTests
{
    [Fact]
    public void StartRegistersThePluginAndItsButtonReportsAnAbsentPinPad()
    {
        // With serial false no port pair exists, so the plug-in's device cannot initialize and the
        // button reports Fail with an error.
        using var rig = new Rig(serial: false).Load();

        Assert.Equal("Ralberel", rig.Processor.PaymentSystemKey);
        Assert.Single(rig.Operations.ChequeTaskProcessors);
        rig.Operations.PluginsMenuButtons["Ralberel: Reconciliation"]();
        Assert.Equal(["Reconciliation result: Fail"], rig.Operations.NotificationMessages);
        Assert.Equal(["Device is not initialized"], rig.Operations.ErrorMessages);
    }

    [Fact]
    public void PayKeepsTheInvoiceAndPrintsTheSlip()
    {
        using var rig = new Rig().Load();

        var context = rig.Pay(Rig.NewOrder(17), 12.50m);

        // RollbackData holds the invoice number, which the return and cancel paths later send back
        // as InvoiceNo.
        Assert.Equal("000001", context.RollbackData);
        Assert.Equal(("VISA", "476173******0119"), (context.ReportCardType, context.ReportCardNumber));
        Assert.Contains("\"InvoceNumber\":\"000001\"", context.CustomData);
        Assert.Contains("\"RawEmvData\":\"<AID>A0000000031010</AID><AC>", context.CustomData);
        Assert.Equal(2, rig.Operations.PrintedDocuments.Count);
        // The slip shows 12.50 as 12.5, while the purchase frame below carries 1250, the sum times
        // 100.
        Assert.Contains(rig.Operations.PrintedDocuments[0], line => line.StartsWith("AMOUNT AED") && line.EndsWith(" 12.5"));
        Assert.Contains("AID              : A0000000031010", rig.Operations.PrintedDocuments[0]);
        Assert.Contains("TVR              : 0000008000", rig.Operations.PrintedDocuments[0]);
        var purchase = rig.PinPad.Received.Single(r => (string)r.Element("CommandType") == "100");
        Assert.Equal("1250", (string)purchase.Element("Amount"));
        // The merchant reference begins with the order number, here 17.
        Assert.StartsWith("17", (string)purchase.Element("MREFValue"));
    }

    [Fact]
    public void ReturnAndEmergencyCancelVoidTheInvoice()
    {
        using var rig = new Rig().Load();
        var returned = rig.Pay(Rig.NewOrder(1), 5m);
        var cancelled = rig.Pay(Rig.NewOrder(2), 7m);

        rig.Processor.ReturnPayment(5m, null, Guid.Empty, Guid.Empty, null, null, null, rig.ViewManager, returned);
        rig.Processor.EmergencyCancelPayment(7m, null, Guid.Empty, Guid.Empty, null, null, null, rig.ViewManager, cancelled);

        var voids = rig.PinPad.Received.Where(r => (string)r.Element("CommandType") == "119").Select(r => (string)r.Element("InvoiceNo"));
        // Voids arrive in call order, each carrying its own payment's invoice.
        Assert.Equal([returned.RollbackData, cancelled.RollbackData], voids);
        // Returning the same payment a second time is refused by the pin pad.
        var again = Assert.Throws<PaymentActionFailedException>(() =>
            rig.Processor.ReturnPayment(5m, null, Guid.Empty, Guid.Empty, null, null, null, rig.ViewManager, returned));
        Assert.Equal("Return not Approved", again.Message);
    }

    [Fact]
    public async Task TimedOutPaymentIsRecoveredByItsMref()
    {
        using var rig = new Rig(standIn: false).Load();
        var order = Rig.NewOrder(30);

        // Pay blocks until the pin pad replies, so it runs on another thread while the test plays
        // the pin pad here.
        var pay = Task.Run(() => rig.Pay(order, 3m));
        var purchase = rig.Request("100");
        // The purchase response is built but never sent, so the driver sees only a 001 frame and
        // the payment fails.
        rig.PinPad.Answer(purchase);
        rig.PinPad.Send(new XElement("EFTData", new XElement("CommandType", "001")));
        await Assert.ThrowsAsync<PaymentActionFailedException>(() => pay);
        // The failed order is cached with the merchant reference its purchase used.
        Assert.True(InvalidOrderCache.Items.TryGetById(order.Id, out var mref));
        Assert.Equal((string)purchase.Element("MREFValue"), mref);

        pay = Task.Run(() => rig.Pay(order, 3m));
        // The retry sends a 106 status query with that cached reference instead of a second
        // purchase, as the last assertion confirms.
        var status = rig.Request("106");
        Assert.Equal(mref, (string)status.Element("MREFValue"));
        rig.PinPad.Send(rig.PinPad.Answer(status).Single());
        await pay;
        // A recovered payment removes its order from the cache.
        Assert.False(InvalidOrderCache.Items.Contains(order.Id));
        Assert.Single(rig.PinPad.Received, r => (string)r.Element("CommandType") == "100");
    }

    [Fact]
    public void ReconciliationBeforeZReportShowsStatusesAndNotifiesSuccess()
    {
        using var rig = new Rig().Load();
        rig.Pay(Rig.NewOrder(4), 1m);

        rig.Operations.ChequeTaskProcessors.Single().BeforeZReport(null, 0, null, rig.ViewManager);

        Assert.Equal(["Waiting a response from the pin-pad"], rig.ViewManager.ProgressBarMessages);
        Assert.Equal(["Reconciliation result: Success"], rig.Operations.NotificationMessages);
    }

    [Fact]
    public void MenuButtonOnEmptyBatchNotifiesBatchEmpty()
    {
        using var rig = new Rig().Load();

        // With no payment made, the batch is empty.
        rig.Operations.PluginsMenuButtons["Ralberel: Reconciliation"]();

        Assert.Equal(["Reconciliation result: Success, Batch Empty"], rig.Operations.NotificationMessages);
    }

    [Fact]
    public void DriverTestsTheConnection()
    {
        using var rig = new Rig(standIn: false);
        using var device = new RalberelDevice(Rig.EcrPort, 115200, 30, 1500, 3);
        // The pin pad shows a status after the port opens and before the driver's first request.
        new Thread(() =>
        {
            // The delay lets the driver open the port first, so the status frame arrives before
            // its first request.
            Thread.Sleep(700);
            rig.PinPad.Write(PinPad.Frame(new XElement("EFTData", new XElement("CommandType", "001"))));
            rig.PinPad.Run();
        }) { IsBackground = true }.Start();

        Assert.True(device.Initialize());
        Assert.Equal("", device.LastTransactionStatus(""));
        Assert.True(device.TestConnection());
    }
}

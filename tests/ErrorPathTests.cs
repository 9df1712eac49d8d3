/*
 * xUnit tests that start a payment on a background task while the test reads the driver's requests
 * and answers them through the PinPad helpers. The tests then check the exception, popups, error
 * messages or rollback data that result.
 */
using System.Diagnostics;
using System.Xml.Linq;
using RalberelPinPad;
using Resto.Front.Api.Exceptions;

namespace Ralberel.Tests;

// The driver's and the payment's error paths, with the test playing the pin pad where the stand-in never fails that way.
public class ErrorPathTests
{
    private static XElement Declined(string errorCode) => new XElement("EFTData",
        new XElement("CommandType", "100"), new XElement("ErrorCode", errorCode), new XElement("ResponseCode", "DECLINED"));

    /// <summary>
    /// The rows cover these cases: the request refused with NAK, or answered with a byte that is
    /// neither ACK nor NAK. They also cover a request that is acknowledged but followed by a
    /// corrupt frame, or by a declined reply with a known or an unknown error code.
    /// </summary>
    [Theory]
    [InlineData(PinPad.NAK, null, "Got NAK")]
    [InlineData((byte)'?', null, "Didn't get ACK")]
    [InlineData(PinPad.ACK, "wrong check byte", "Invalid CRC")]
    [InlineData(PinPad.ACK, "E014", "Customer Cancellation")]
    [InlineData(PinPad.ACK, "E099", "Unknown error code E099")]
    public async Task PinPadFaultFailsThePayment(byte answer, string reply, string message)
    {
        using var rig = new Rig(standIn: false).Load();

        var pay = Task.Run(() => rig.Pay(Rig.NewOrder(5), 2m));
        rig.Request("100", answer);
        if (reply == "wrong check byte")
        {
            // This builds a valid frame and flips the low bit of its last byte, the check byte,
            // then sends it after the same 150 ms pause that Send uses.
            var frame = PinPad.Frame(Declined("E000"));
            frame[^1] ^= 1;
            Thread.Sleep(150);
            rig.PinPad.Write(frame);
        }
        else if (reply != null)
        {
            rig.PinPad.Send(Declined(reply));
        }

        var failure = await Assert.ThrowsAsync<PaymentActionFailedException>(() => pay);
        Assert.Equal(message, failure.Message);
    }

    [Fact]
    public async Task RefusedRequestsLeaveNoTimeOutToCutTheNextPaymentShort()
    {
        using var rig = new Rig(standIn: false).Load();
        // The clock is started before both refusals, so the sleeps below are measured from the
        // start of the first refusal.
        var clock = Stopwatch.StartNew();
        var refused = Task.Run(() => rig.Pay(Rig.NewOrder(8), 2m));
        rig.Request("100", PinPad.NAK);
        await Assert.ThrowsAsync<PaymentActionFailedException>(() => refused);
        refused = Task.Run(() => rig.Pay(Rig.NewOrder(9), 2m));
        rig.Request("100");
        var wrong = PinPad.Frame(Declined("E000"));
        wrong[^1] ^= 1;
        Thread.Sleep(150);
        rig.PinPad.Write(wrong);
        await Assert.ThrowsAsync<PaymentActionFailedException>(() => refused);

        // The next payment outlasts the driver's 30 s time-out of both refusals, the pin pad showing a status on the way.
        var pay = Task.Run(() => rig.Pay(Rig.NewOrder(10), 2m));
        var frames = rig.PinPad.Answer(rig.Request("100")).ToList();
        // The first status frame goes out 20 s after the clock started. The remaining frames go
        // out at 33 s, later than 30 s after either refusal began.
        Thread.Sleep(TimeSpan.FromSeconds(20) - clock.Elapsed);
        rig.PinPad.Send(frames[0]);
        Thread.Sleep(TimeSpan.FromSeconds(33) - clock.Elapsed);
        foreach (var frame in frames.Skip(1))
        {
            rig.PinPad.Send(frame);
        }

        Assert.Equal("000001", (await pay).RollbackData);
    }

    [Fact]
    public void AmountOfMoreThanNineDigitsIsRefusedBeforeThePinPad()
    {
        using var rig = new Rig().Load();

        var failure = Assert.Throws<PaymentActionFailedException>(() => rig.Pay(Rig.NewOrder(18), 15000000m));

        Assert.Equal("Payment amount too big", failure.Message);
        // Received holds only the frames read with a correct check byte, so this shows that no
        // purchase request reached the pin pad.
        Assert.DoesNotContain(rig.PinPad.Received, r => (string)r.Element("CommandType") == "100");
    }

    [Fact]
    public async Task MrefMismatchIsRetriedThriceThenThePluginAsksForRestart()
    {
        using var rig = new Rig(standIn: false).Load();

        var pay = Task.Run(() => rig.Pay(Rig.NewOrder(6), 2m));
        for (var i = 0; i < 3; i++)
        {
            // The last frame from Answer is the purchase reply. Changing its MREFValue makes it no
            // longer match the request that was sent.
            var reply = rig.PinPad.Answer(rig.Request("100")).Last();
            reply.Element("MREFValue").Value = "other";
            rig.PinPad.Send(reply);
        }

        await Assert.ThrowsAsync<PaymentActionFailedException>(() => pay);
        // Three mismatches give two remaining-attempt popups, then one restart error message and
        // one shutdown.
        Assert.Equal(2, rig.ViewManager.Popups.Count(p => p.Contains("attempts remaining")));
        Assert.Equal(["Please restart POS to restore Ralberel Plugin to work."], rig.Operations.ErrorMessages);
        Assert.Equal(1, rig.Shutdowns);
    }

    // paid: the pin pad approved the purchase before it asked for the status.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CallLastTransactionStatusAsksTheStatusThenPaysAgainUnlessPaid(bool paid)
    {
        using var rig = new Rig(standIn: false).Load();

        var pay = Task.Run(() => rig.Pay(Rig.NewOrder(7), 2m));
        var purchase = rig.Request("100");
        if (paid)
        {
            rig.PinPad.Answer(purchase);
        }
        // As the test's name says, this E067 decline makes the driver ask for the last
        // transaction's status with command 106.
        rig.PinPad.Send(Declined("E067"));
        rig.PinPad.Send(rig.PinPad.Answer(rig.Request("106")).Single());
        if (!paid)
        {
            foreach (var frame in rig.PinPad.Answer(rig.Request("100")))
            {
                rig.PinPad.Send(frame);
            }
        }

        var context = await pay;
        Assert.Equal(paid ? 1 : 2, rig.PinPad.Received.Count(r => (string)r.Element("CommandType") == "100"));
        if (!paid)
        {
            Assert.Equal("000001", context.RollbackData);
        }
    }
}

using System.Diagnostics;
using System.Xml.Linq;
using LormeDor.Front.Plugins.RalberelPayment;
using RalberelPinPad;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralberel.Tests;

// The stand-in host with the plug-in loaded, its driver on one end of a socat pair and the pin pad stand-in on the other.
public sealed class Rig : IDisposable
{
    /// <summary>
    /// Every Rig uses these fixed paths and the static PluginContext, which is why test
    /// parallelization is disabled for the assembly.
    /// </summary>
    public const string EcrPort = "/tmp/ralberel-test-ecr", PinPadPort = "/tmp/ralberel-test-pinpad";

    public HostOperationService Operations { get; } = new HostOperationService();
    public ConsoleViewManager ViewManager { get; } = new ConsoleViewManager();
    public PinPad PinPad { get; }
    public RalberelPaymentPlugin Plugin { get; private set; }
    public int Shutdowns { get; private set; }
    private readonly Process _socat;

    // serial: whether the pair exists; standIn: whether the pin pad stand-in answers by itself (else the test plays it).
    public Rig(bool serial = true, bool standIn = true)
    {
        // PluginContext is static, so each Rig must set it before Load creates the plug-in.
        PluginContext.Log = new ConsoleLog();
        PluginContext.Operations = Operations;
        PluginContext.Integration = new HostIntegrationService(Path.Combine(AppContext.BaseDirectory, "PluginData"));
        PluginContext.ShutdownRequested = () => Shutdowns++;
        // Old links are removed so the wait below can only see links made by this socat.
        File.Delete(EcrPort);
        File.Delete(PinPadPort);
        if (serial)
        {
            _socat = Process.Start("socat", $"pty,rawer,link={EcrPort} pty,rawer,link={PinPadPort}");
            // The wait gives up after 5 s without throwing, and its result is not checked.
            SpinWait.SpinUntil(() => File.Exists(EcrPort) && File.Exists(PinPadPort), 5000);
            PinPad = new PinPad(PinPadPort);
            if (standIn)
            {
                new Thread(PinPad.Run) { IsBackground = true }.Start();
            }
        }
    }

    public Rig Load()
    {
        Plugin = new RalberelPaymentPlugin();
        return this;
    }

    /// <summary>
    /// Throws unless exactly one payment system is registered.
    /// </summary>
    public IPaymentProcessor Processor => Operations.PaymentSystems.Single();

    public HostPaymentDataContext Pay(IOrder order, decimal sum)
    {
        var context = new HostPaymentDataContext();
        Processor.Pay(sum, order, null, Guid.NewGuid(), null, null, Operations, null, ViewManager, context);
        return context;
    }

    // Plays the pin pad: the driver's next request with this command, answered (by default acknowledged).
    public XElement Request(string command, byte answer = PinPad.ACK)
    {
        XElement request;
        // Frames with other commands are read and dropped without an answer.
        while ((string)(request = PinPad.ReadFrame(60000))?.Element("CommandType") != command)
        {
        }
        PinPad.Write(answer);
        return request;
    }

    public static HostOrder NewOrder(int number) => new HostOrder { Id = Guid.NewGuid(), Number = number };

    public void Dispose()
    {
        // The plug-in goes first, while its port's pair still exists, and socat last.
        Plugin?.Dispose();
        PinPad?.Dispose();
        _socat?.Kill();
        _socat?.WaitForExit();
    }
}

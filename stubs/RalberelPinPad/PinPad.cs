// Stand-in for the Ralberel pin pad: the terminal's side of the protocol that RalberelDevice speaks, on the far end of a serial line.
// All it answers is computed from what the driver sends and from the batch it keeps; the card is one fixed test card.
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace RalberelPinPad;

public sealed class PinPad : IDisposable
{
    public const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
    private const string TID = "10203040", MID = "000000012345678", Pan = "476173******0119";

    private sealed class Purchase
    {
        public string Invoice, Amount, Mref;
        public bool Voided, Closed;
    }

    private readonly SerialPort _port;
    private readonly List<Purchase> _purchases = new List<Purchase>();

    public List<XElement> Received { get; } = new List<XElement>();

    public PinPad(string portName)
    {
        _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
        _port.Open();
    }

    // Answers the driver until the port is closed.
    public void Run()
    {
        while (_port.IsOpen)
        {
            try
            {
                var request = ReadFrame();
                Write(request == null ? NAK : ACK);
                foreach (var reply in request == null ? [] : Answer(request))
                {
                    if (!Send(reply))
                    {
                        break;
                    }
                }
            }
            catch (Exception e) when (_port.IsOpen)
            {
                Console.WriteLine("error: " + e.Message);
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    // The next frame from the driver, or null when its check byte is wrong.
    public XElement ReadFrame(int timeout = SerialPort.InfiniteTimeout)
    {
        _port.ReadTimeout = timeout;
        while (_port.ReadByte() != STX)
        {
        }
        var frame = new List<byte> { STX };
        while (frame[^1] != ETX)
        {
            frame.Add((byte)_port.ReadByte());
        }
        var xml = Encoding.UTF8.GetString(frame.ToArray(), 1, frame.Count - 2);
        if (_port.ReadByte() != CheckByte(frame))
        {
            Console.WriteLine("got (wrong check byte) " + xml);
            return null;
        }
        Console.WriteLine("got  " + xml);
        var request = XElement.Parse(xml);
        Received.Add(request);
        return request;
    }

    // Sends a frame after a short pause, again when the driver does not acknowledge it, and tells whether it did.
    public bool Send(XElement reply)
    {
        var xml = reply.ToString(SaveOptions.DisableFormatting);
        var frame = Frame(reply);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Thread.Sleep(150);
            Console.WriteLine("sent " + xml);
            Write(frame);
            _port.ReadTimeout = 2000;
            try
            {
                int answer;
                while ((answer = _port.ReadByte()) != ACK && answer != NAK)
                {
                }
                if (answer == ACK)
                {
                    return true;
                }
            }
            catch (TimeoutException)
            {
            }
        }
        return false;
    }

    public static byte[] Frame(XElement reply)
    {
        var frame = new List<byte> { STX };
        frame.AddRange(Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting)));
        frame.Add(ETX);
        frame.Add(CheckByte(frame));
        return frame.ToArray();
    }

    public void Write(params byte[] bytes) => _port.Write(bytes, 0, bytes.Length);

    public static byte CheckByte(IEnumerable<byte> frame) => frame.Aggregate((byte)0x02, (check, b) => (byte)(check ^ b));

    public IEnumerable<XElement> Answer(XElement request)
    {
        var command = (string)request.Element("CommandType");
        var mref = (string)request.Element("MREFValue");
        switch (command)
        {
            case "109":
                return [Reply(command, "E000", new XElement("TID", TID), new XElement("MID", MID))];
            case "100":
                var purchase = new Purchase { Invoice = (_purchases.Count + 1).ToString("D6"), Amount = (string)request.Element("Amount"), Mref = mref };
                _purchases.Add(purchase);
                return [Status("001"), Status("044"), Status("008"), Status("013"), PurchaseReply(command, purchase)];
            case "119":
                var voided = _purchases.Find(p => !p.Closed && p.Invoice == (string)request.Element("InvoiceNo"));
                var error = voided == null ? "E028" : voided.Voided ? "E027" : "E000";
                if (voided != null)
                {
                    voided.Voided = true;
                }
                return [Reply(command, error, request.Element("InvoiceNo"), request.Element("Amount"))];
            case "112":
                var batch = _purchases.Where(p => !p.Closed).ToList();
                batch.ForEach(p => p.Closed = true);
                return [Reply(command, batch.Count == 0 ? "E041" : "E000")];
            case "106":
                var last = string.IsNullOrEmpty(mref) ? _purchases.LastOrDefault() : _purchases.FindLast(p => p.Mref == mref);
                if (last != null)
                {
                    return [PurchaseReply(command, last)];
                }
                return [string.IsNullOrEmpty(mref) ? new XElement("EFTData", new XElement("CommandType", command), new XElement("ErrorCode", "E000")) : Reply(command, "E028")];
            default:
                return [Reply(command, "E005")];
        }
    }

    private static XElement Status(string code) => new XElement("EFTData", new XElement("CommandType", code));

    private static XElement Reply(string command, string error, params object[] fields) =>
        new XElement("EFTData", new XElement("CommandType", command), new XElement("ErrorCode", error),
            new XElement("ResponseCode", error == "E000" ? "APPROVED" : "DECLINED"), fields);

    private static XElement PurchaseReply(string command, Purchase purchase)
    {
        var amount = long.Parse(purchase.Amount);
        var authCode = ((long.Parse(purchase.Invoice) * 7919 + amount) % 1000000).ToString("D6");
        var cryptogram = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(purchase.Mref + purchase.Amount + purchase.Invoice)), 0, 8);
        return Reply(command, "E000",
            new XElement("Amount", purchase.Amount),
            new XElement("MREFValue", purchase.Mref),
            new XElement("InvoiceNo", purchase.Invoice),
            new XElement("MaskCardNumber", Pan),
            new XElement("CardSchemeName", "VISA"),
            new XElement("CardHolderName", "TEST CARDHOLDER"),
            new XElement("AuthCode", authCode),
            new XElement("MID", MID),
            new XElement("TID", TID),
            new XElement("EntryMode", "C"),
            new XElement("ReceiptDataCustomer", $"VISA {Pan} AMOUNT AED {amount / 100m:0.00} INV {purchase.Invoice} AUTH {authCode}"),
            new XElement("EMVData",
                new XElement("AID", "A0000000031010"),
                new XElement("AC", cryptogram),
                new XElement("CID", "40"),
                new XElement("TSI", "E800"),
                new XElement("TVR", "0000008000")));
    }

    public void Dispose() => _port.Dispose();
}

/*
 * Drives a payment terminal over a serial port, one blocking request at a time, after Initialize
 * has opened the port and attached the data handler. Each public operation sleeps, checks the
 * initialized flag and that _currentOperation is Idle, creates a TaskCompletionSource, arms a
 * one-shot timer, writes a framed request and blocks on the task's Result. OnDataRecieved runs on
 * the port's event thread. It consumes the ACK, gathers a frame from STX to ETX, parses it into a
 * field dictionary and sends ACK. It then either reports progress or completes the task according
 * to _currentOperation. OnTimer fails the pending task and resets the shared state when replies
 * stop.
 */
namespace LormeDor.Devices.Ralberel
{
    using LormeDor.Devices.Ralberel.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.IO.Ports;
    using Newtonsoft.Json;

    public class RalberelDevice : IDisposable
    {
        /// <summary>
        /// Frame control bytes: a reply frame begins at STX and counts as complete when its
        /// second-to-last byte is ETX; ACK and NAK answer a request, and ACK is also sent back for
        /// each frame that gets parsed.
        /// </summary>
        static readonly byte STX = 0x02;
        static readonly byte ETX = 0x03;
        static readonly byte ACK = 0x06;
        static readonly byte NAK = 0x15;

        /// <summary>
        /// Command codes placed in the request XML; the last-transaction-status code is also
        /// searched for among reply values to spot a bare status answer.
        /// </summary>
        static readonly string _commandGetTerminalInfo = "109";
        static readonly string _commandPurchase = "100";
        static readonly string _commandVoid = "119";
        static readonly string _commandReconciliation = "112";
        static readonly string _commandLastTransactionStatus = "106";

        /// <summary>
        /// Reply values compared against: ResponseCode must equal APPROVED, E000 means no error,
        /// and E041 on a reconciliation still counts as success.
        /// </summary>
        static readonly string _responseApproved = "APPROVED";
        static readonly string _noErrorCode = "E000";
        static readonly string _batchEmpty = "E041";

        /// <summary>
        /// Created in the constructor but opened only by Initialize, which also attaches
        /// OnDataRecieved to it.
        /// </summary>
        private SerialPort _serial;
        /// <summary>
        /// Replaced by a new one-shot timer in every operation; its callback is OnTimer, and the
        /// data handler re-arms it to _timeout on each byte it reads.
        /// </summary>
        private Timer _timer;

        private bool _initialized = false;
        /// <summary>
        /// Set right after a request is written and cleared by the first reply byte; while it is
        /// set, that byte must be ACK or NAK.
        /// </summary>
        private bool _waitingForACK = false;
        /// <summary>
        /// Set when a frame has started but its ETX has not arrived yet, so the next DataReceived
        /// event appends its bytes without looking for STX.
        /// </summary>
        private bool _waitingMoreData = false;
        private readonly int _timeout;
        private readonly int _timeoutBetweenOperations;
        /// <summary>
        /// All three are milliseconds: _timeout is the gap allowed once bytes flow,
        /// _firstResponseTimeout is the wait for the first byte, and _timeoutBetweenOperations is
        /// the sleep before each request.
        /// </summary>
        private readonly int _firstResponseTimeout;

        /// <summary>
        /// Static, so it is shared by every instance. It is true after a payment or return request
        /// is written, until any byte arrives; while it is true, a timeout fails the task with
        /// DeviceException instead of DeviceTimeOutException.
        /// </summary>
        private static bool _isFirstPaymentRequest = false;
        /// <summary>
        /// Holds the caller's number for a purchase or a generated one for a return; OnTimer sets
        /// it to null.
        /// </summary>
        private string _currentOperationNumber = "";

        /// <summary>
        /// Acts as the busy flag: public operations throw while it is not Idle, and the data
        /// handler uses it to decide how to finish a final reply.
        /// </summary>
        private DeviceOperation _currentOperation = DeviceOperation.Idle;
        
        /// <summary>
        /// Completed by OnDataRecieved, OnTimer or the handler's catch block while the calling
        /// thread blocks on its Result; because TrySet calls are used, only the first completion
        /// counts.
        /// </summary>
        private TaskCompletionSource<object> _currentOperationTask = null;

        /// <summary>
        /// GotStatus carries progress text, GotLog carries diagnostics, and GotNotify carries only
        /// the empty-batch reconciliation notice. Handlers may run on the caller's thread, the
        /// serial event thread or the timer thread.
        /// </summary>
        public event StringEvent GotStatus;
        public event StringEvent GotLog;
        public event StringEvent GotNotify;

        public delegate void StringEvent(string status);

        /// <summary>
        /// Progress codes arrive in a reply that holds only CommandType; a code missing from this
        /// table is reported as "Unkown status: " followed by the code.
        /// </summary>
        private readonly Dictionary<string, string> _statusesDesc = new Dictionary<string, string>()
        {
            { "001", "Enter card Displayed" },
            { "002", "Card Inserted" },
            { "003", "FallBack happened" },
            { "004", "Display Swipe Card" },
            { "005", "Card Swiped" },
            { "006", "Enter PIN" },
            { "007", "PIN Entered" },
            { "008", "Online Processing" },
            { "009", "Response received from the host" },
            { "010", "Printing of Receipt" },
            { "011", "Remove Card displayed" },
            { "012", "Card Removed" },
            { "015", "Transaction Being Reversed" },
            { "014", "Transaction Failed" },
            { "013", "Transaction Successful" },
            { "016", "Waiting for Logo" },
            { "017", "Displaying EPP Menu" },
            { "018", "Sending EPP Inq" },
            { "019", "EPP Inq Response Received from Host" },
            { "020", "Print EPP Plan" },
            { "021", "Displaying Salaam Menu" },
            { "022", "Sending Salaam Inq" },
            { "023", "Salaam Inq Received from Host" },
            { "024", "Print Salam Inq" },
            { "025", "DCC Rate Look up" },
            { "026", "DCC Offer Screen" },
            { "027", "DCC OPT IN" },
            { "028", "DCC OPT OUT" },
            { "029", "DCC Selection Cancelled" },
            { "030", "DCC Selection Wait" },
            { "031", "Fallback Contactless to Contact" },
            { "032", "Out of Paper, replace paper roll" },
            { "033", "Enter Tip Amount" },
            { "034", "Display New Amount" },
            { "035", "Enter Original Amount" },
            { "036", "Send Auth Completion Verification" },
            { "037", "Display Auth verification screen" },
            { "038", "Auth Completion Amount entered" },
            { "039", "Enter Auth Code" },
            { "040", "Purchase Transaction to Auto EPP" },
            { "041", "Display Auto EPP (if the card or amount is eligible for EPP)" },
            { "042", "PIN ByPass Entered" },
            { "043", "Manual Entry" },
            { "044", "Contactless (Tap card)" },
            { "045", "Max Tip Exceeded" },
            { "046", "Terminal Removed from Base" },
            { "047", "Check Last Txn Status" },
            { "048", "Enter MREF" },
            { "049", "MREF Entered" },
            { "052", "GPRS Communication" },
            { "053", "Ethernet Communication" },
            { "055", "Serial Communication" },
            { "056", "EDW Scan QR" },
            { "057", "EDW Customer app notification received" },
            { "058", "EDW Transaction History query sent" },
            { "059", "EDW Response timeout" }
        };

        /// <summary>
        /// Error codes for final replies: a code found here becomes a PaymentException with its
        /// description, and a code not found becomes a DeviceException naming the code.
        /// </summary>
        private readonly Dictionary<string, string> _errorsDesc = new Dictionary<string, string>()
        {
            { "E000", "No Error" },
            { "E001", "Terminal Not Initialized" },
            { "E002", "Batch Full" },
                {"E003", "Card Not removed from Card Reader"},{"E004","Incorrect Amount Received"},{"E005", "Invalid Message Type Received"},{"E007", "XML Format Error"},{"E008", "Expired Card"},{"E009", "Card Not Supported"},{
                "E010", "Transaction Not Permitted"},{"E011", "Low Battery (In IWL Terminal only)"},{"E012", "Data Base Error Exception"},{"E013", "Invalid Track" },{
                "E014", "Customer Cancellation" },{"E015", "Card Reader Time Out" },{"E016", "Pin Timeout" },{"E017", "Invalid Expiry" },{"E018", "Card not supported (Bin Not found)" },{
                "E019", "AID Not Supported" },{"E020", "Wrong Password (Need to check)" },{"E021", "Chip Read Error" },{"E022", "Service Code Check Error" },{"E023", "Connection Error" },{
                "E024", "Send Exception" },{"E025", "Receive Exception" },{"E026", "Invalid Receipt Number" },{"E027", "Transaction already voided" },{"E028", "Transaction not found" },{
                "E029", "Wrong N Digits" },{"E030", "Maximum Amount Digits Exceeded" },{"E031", "ATM Only Exception" },{"E032", "Amount Not Matching" },{"E033", "Disk Exception (Remote Program Download)" },{
                "E034", "Decompression Exception" },{"E035", "reversal Incomplete" },{"E036", "Card Removed during Transaction" },{"E037", "Response parse Error" },{"E038", "Reversal Send Exception" },{
                "E039", "Reversal Receive Exception" },{"E040", "Crypto Error" },{"E041", "Batch Empty" },{"E042", "Swipe Card Only" },{"E043", "Run Time Exception" },{
                "E044", "Host/EMV Response Code Error" },{"E045", "Date Time Sync Error" },{"E046", "ECR DB Error" },
                {"E055", "ICC Exception error"},{"E057", "Permission Exception"},{"E058", "Exceed Max Amount Exception"},{"E059", "Operation Cancellation"},{"E063", "Miss Match Data"},{
                "E064", "Sim Configuration Error/ Sim Slot Exception"},{"E065", "Gprs Restart Exception"},{"E067", "Call last transaction status"},{"E069", "Mref value is Mismatch"},{
                "E070", "Mref not Valid"},{"E071", "EMV Processing Error"},{"E072", "The order has not been paid"},{"E073", "Connection Interface Exhausted"},{"E074", "EDW: Limit of transaction count per Terminal ID in 24 hours exceeded"},{
                "E075", "EDW: Limit of transaction count per Terminal ID in 1 hour exceeded"},{"E076", "EDW: Max transaction amount exceeded"}
        };

        /// <summary>
        /// Bytes of the frame being received, built up by Concat across DataReceived events; reset
        /// at the start of each operation, after each progress frame and by OnTimer.
        /// </summary>
        private IEnumerable<byte> _data = new byte[] { };

        /// <summary>
        /// Sets up an 8-N-1 port without opening it. timeout is in seconds with a floor of 30, so
        /// 10 gives 30000 ms and 45 gives 45000 ms. firstResponseTimeoutPerSecond is in seconds
        /// with no floor, so 5 gives 5000 ms. timeoutBetweenOperations is in milliseconds with a
        /// floor of 100.
        /// </summary>
        public RalberelDevice(string port, int baudRate, int timeout, int timeoutBetweenOperations, int firstResponseTimeoutPerSecond)
        {
            _serial = new SerialPort(port, baudRate, Parity.None, 8, StopBits.One);
            _firstResponseTimeout = firstResponseTimeoutPerSecond * 1000;
            _timeout = (timeout < 30 ? 30 : timeout) * 1000;
            _timeoutBetweenOperations = timeoutBetweenOperations < 100 ? 100 : timeoutBetweenOperations;
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread when the armed interval passes with no
        /// re-arm. It sets Idle first so a new request can start, then fails the pending task and
        /// clears the operation number, the partial frame and both wait flags. The task reference
        /// is kept, so a fire after completion only makes a TrySetException call that has no
        /// effect.
        /// </summary>
        public void OnTimer(object stateInfo)
        {
            _currentOperation = DeviceOperation.Idle;
            if (_currentOperationTask != null)
            {
                GotLog?.Invoke("Operation has timed out");
                // Logs whatever part of a frame had arrived, decoded as UTF-8.
                GotLog?.Invoke($"Current data {Encoding.UTF8.GetString(_data.ToArray())}");
                // True only if a payment or return request was written and no byte has come back
                // since.
                if (_isFirstPaymentRequest)
                {
                    _currentOperationTask.TrySetException(new DeviceException($"Timed out"));
                }
                else
                {
                    _currentOperationTask.TrySetException(new DeviceTimeOutException($"Timed out"));
                }
            }
            _currentOperationNumber = null;
            _data = new byte[] { };
            _waitingForACK = false;
            _waitingMoreData = false;
        }

        /// <summary>
        /// Opens the port and subscribes OnDataRecieved only when the port is not open yet, so
        /// repeated calls do not attach the handler twice. Returns false only when a step before
        /// the status query throws; a failing status query still leaves the result true.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                GotLog?.Invoke($"Initializing Device DLL v_{Assembly.GetExecutingAssembly().GetName().Version}");

                if (!_serial.IsOpen)
                {
                    _serial.Open();
                    Thread.Sleep(250);
                    _serial.DataReceived += OnDataRecieved;
                }

                // Set before the query below because LastTransactionStatus throws
                // UninitializedException while this is false.
                _initialized = true;
                try
                {
                    // Queries the last transaction with an empty MREF and discards any result or
                    // exception, but the call still blocks until a reply arrives or the timer
                    // fires.
                    LastTransactionStatus(string.Empty);
                }
                catch (Exception) { }
            }
            catch (Exception)
            {
                _initialized = false;
            }
            return _initialized;
        }

        /// <summary>
        /// Asks the terminal for its last transaction, optionally matched by mref. Returns
        /// RalberelPaymentInfo JSON when the transaction was approved. Returns an empty string when
        /// the reply is just CommandType 106 with E000, or when a required field is missing. Throws
        /// PaymentException or DeviceException for a refusal or an error code.
        /// </summary>
        public string LastTransactionStatus(string mref)
        {
            // The sleep comes before the state checks, so even a call that is then rejected waits
            // _timeoutBetweenOperations milliseconds.
            Thread.Sleep(_timeoutBetweenOperations);
            // Clears the static flag so that a timeout here yields DeviceTimeOutException.
            _isFirstPaymentRequest = false;

            _data = new byte[] { };
            if (!_initialized)
            {
                throw new UninitializedException("Device is not initialized");
            }

            if (_currentOperation != DeviceOperation.Idle)
            {
                throw new DeviceException("The Device is Busy");
            }

            // Task and operation are set before the packet is written, so the data handler already
            // sees Status when the reply arrives.
            _currentOperationTask = new TaskCompletionSource<object>();
            _currentOperation = DeviceOperation.Status;

            var request = Helper.CreateCommandXml(_commandLastTransactionStatus, mref);
            GotLog?.Invoke("request: " + request);

            var packet = Helper.ConstructPacket(request);
            GotLog?.Invoke("packet: " + BitConverter.ToString(packet).Replace("-", " ").ToLower());

            // One-shot: fires once after _firstResponseTimeout ms unless the data handler moves it
            // to _timeout or disposes it.
            _timer = new Timer(OnTimer);
            _timer.Change(_firstResponseTimeout, Timeout.Infinite);

            _serial.Write(packet, 0, packet.Length);
            _waitingForACK = true;

            // Blocks the calling thread until the handler or the timer completes the task. The
            // AggregateException thrown by Result is unwrapped, so callers catch the inner
            // exception type directly.
            try
            {
                return (string)_currentOperationTask.Task.Result;
            }
            catch (AggregateException ae)
            {
                throw ae.InnerExceptions.First();
            }
        }

        /// <summary>
        /// Sends the terminal-info command and returns true once any final reply carrying an
        /// ErrorCode arrives, whatever that code is. A reply without ErrorCode ends in a
        /// KeyNotFoundException from the handler.
        /// </summary>
        public bool TestConnection()
        {
            Thread.Sleep(_timeoutBetweenOperations);
            _isFirstPaymentRequest = false;

            _data = new byte[] { };
            if (!_initialized)
            {
                throw new UninitializedException("Device is not initialized");
            }

            if (_currentOperation != DeviceOperation.Idle)
            {
                throw new DeviceException("The Device is Busy");
            }

            _currentOperationTask = new TaskCompletionSource<object>();
            _currentOperation = DeviceOperation.TestConnection;

            var request = Helper.CreateCommandXml(_commandGetTerminalInfo);
            GotLog?.Invoke("request: " + request);

            var packet = Helper.ConstructPacket(request);
            GotLog?.Invoke("packet: " + BitConverter.ToString(packet).Replace("-", " ").ToLower());

            _timer = new Timer(OnTimer);
            _timer.Change(_firstResponseTimeout, Timeout.Infinite);

            _serial.Write(packet, 0, packet.Length);
            _waitingForACK = true;

            try
            {
                return (bool)_currentOperationTask.Task.Result;
            }
            catch (AggregateException ae)
            {
                throw ae.InnerExceptions.First();
            }
        }

        /// <summary>
        /// Starts a purchase for amount with the caller's operationNumber and blocks until the
        /// terminal finishes. Returns RalberelPaymentInfo JSON on approval. Throws PaymentException
        /// for a refusal or a listed error code, DeviceException for NAK, unknown codes or a
        /// timeout before any reply byte, and DeviceTimeOutException for a later timeout.
        /// </summary>
        public string MakePayment(decimal amount, string operationNumber)
        {
            Thread.Sleep(_timeoutBetweenOperations);
            _data = new byte[] { };
            if (!_initialized)
            {
                throw new UninitializedException("Device is not initialized");
            }

            if (_currentOperation != DeviceOperation.Idle)
            {
                throw new DeviceException("The Device is Busy");
            }

            // Amount in minor units as text: 12.50 becomes "1250". Math.Round on decimal rounds
            // halves to even, so 12.345 gives 1234 and 12.355 gives 1236. The int cast throws
            // OverflowException above int.MaxValue minor units, before the length check is
            // reached. Otherwise more than nine digits, meaning 10,000,000.00 or more, is
            // rejected.
            var amountAsString = ((int)Math.Round(amount * 100)).ToString();
            if (amountAsString.Length > 9)
            {
                throw new DeviceException("Payment amount too big");
            }

            GotStatus?.Invoke("Waiting a response from the pin-pad");

            _currentOperationTask = new TaskCompletionSource<object>();
            _currentOperation = DeviceOperation.Payment;
            _currentOperationNumber = operationNumber;

            var request = Helper.CreateTransactionCommandXml(_commandPurchase, amountAsString, _currentOperationNumber);
            GotLog?.Invoke("request: " + request);
            var packet = Helper.ConstructPacket(request);
            GotLog?.Invoke("packet: " + BitConverter.ToString(packet).Replace("-", " ").ToLower());

            _timer = new Timer(OnTimer);
            _timer.Change(_firstResponseTimeout, Timeout.Infinite);

            _serial.Write(packet, 0, packet.Length);
            _waitingForACK = true;
            // Set only after the write, so until the first reply byte clears it, OnTimer fails
            // this payment with DeviceException rather than DeviceTimeOutException.
            _isFirstPaymentRequest = true;

            try
            {
                return (string)_currentOperationTask.Task.Result;
            }
            catch (AggregateException ae)
            {
                // Logs the first inner message before rethrowing that exception unwrapped.
                GotLog?.Invoke($"Error message from device: {ae.InnerExceptions.FirstOrDefault()?.Message}");
                throw ae.InnerExceptions.First();
            }
        }
        /// <summary>
        /// Voids or returns against invoiceNumber for amount, using the same amount rules as
        /// MakePayment. Returns true only when the reply's ResponseCode, or TxnDescription when
        /// ResponseCode is absent, equals APPROVED. The reply's ErrorCode must be present, but its
        /// value is not checked.
        /// </summary>
        public bool MakePaymentReturn(decimal amount, string invoiceNumber)
        {
            Thread.Sleep(_timeoutBetweenOperations);
            _data = new byte[] { };
            if (!_initialized)
            {
                throw new UninitializedException("Device is not initialized");
            }

            if (_currentOperation != DeviceOperation.Idle)
            {
                throw new DeviceException("The Device is Busy");
            }

            var amountAsString = ((int)Math.Round(amount * 100)).ToString();
            if (amountAsString.Length > 9)
            {
                throw new DeviceException("Payment amount too big");
            }

            GotStatus?.Invoke("Waiting a response from the pin-pad");

            _currentOperationTask = new TaskCompletionSource<object>();
            _currentOperation = DeviceOperation.ReturnPayment;
            // Generated operation number: the first 7 hex digits of a new GUID followed by local
            // time as yyyyMMddHHmm, 19 characters in all.
            _currentOperationNumber = Guid.NewGuid().ToString().Substring(0, 7) + DateTime.Now.ToString("yyyyMMddHHmm");

            var request = Helper.CreateVoidCommandXml(_commandVoid, amountAsString, _currentOperationNumber, invoiceNumber);
            GotLog?.Invoke("request: " + request);
            var packet = Helper.ConstructPacket(request);
            GotLog?.Invoke("packet: " + BitConverter.ToString(packet).Replace("-", " ").ToLower());

            _timer = new Timer(OnTimer);
            _timer.Change(_firstResponseTimeout, Timeout.Infinite);

            _serial.Write(packet, 0, packet.Length);
            _waitingForACK = true;
            _isFirstPaymentRequest = true;

            try
            {
                return (bool)_currentOperationTask.Task.Result;
            }
            catch (AggregateException ae)
            {
                // Here the logged text is the AggregateException's own message, not the inner
                // exception's.
                GotLog?.Invoke($"Error message from device: {ae.Message}");
                throw ae.InnerExceptions.First();
            }
        }

        /// <summary>
        /// Runs a reconciliation and returns true for E000 or E041 (empty batch); other codes throw
        /// as in MakePayment. Unlike TestConnection and LastTransactionStatus, it leaves
        /// _isFirstPaymentRequest unchanged.
        /// </summary>
        public bool MakeReconciliation()
        {
            Thread.Sleep(_timeoutBetweenOperations);
            _data = new byte[] { };
            if (!_initialized)
            {
                throw new UninitializedException("Device is not initialized");
            }

            if (_currentOperation != DeviceOperation.Idle)
            {
                throw new DeviceException("The Device is Busy");
            }

            GotStatus?.Invoke("Waiting a response from the pin-pad");

            _currentOperationTask = new TaskCompletionSource<object>();
            _currentOperation = DeviceOperation.Reconciliation;

            var request = Helper.CreateCommandXml(_commandReconciliation);
            GotLog?.Invoke("request: " + request);
            var packet = Helper.ConstructPacket(request);
            GotLog?.Invoke("packet: " + BitConverter.ToString(packet).Replace("-", " ").ToLower());

            _timer = new Timer(OnTimer);
            _timer.Change(_firstResponseTimeout, Timeout.Infinite);

            _serial.Write(packet, 0, packet.Length);
            _waitingForACK = true;
            try
            {
                return (bool)_currentOperationTask.Task.Result;
            }
            catch (AggregateException ae)
            {
                GotLog?.Invoke($"Error message from device: {ae.Message}\n{ae}");
                throw ae.InnerExceptions.First();
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread each time bytes arrive, possibly several times per
        /// frame. It first consumes the ACK for the request and skips ahead to STX. It then appends
        /// the rest of the buffer to _data until the frame ends with ETX plus one byte. A complete
        /// frame is parsed and acknowledged, then either reported as progress or used to complete
        /// the task.
        /// </summary>
        private void OnDataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            // Bytes arriving with no operation running are drained and the timer is stopped. The
            // method does not return here, so bytes received during the sleep go through the
            // normal path below.
            if (_currentOperation == DeviceOperation.Idle)
            {
                _serial.ReadExisting();
                _timer?.Dispose();
                GotLog?.Invoke("TimeOut after operationa[Idle1]");
                Thread.Sleep(_timeoutBetweenOperations);
            }

            GotLog?.Invoke($"Got {_serial.BytesToRead} bytes");

            // Count taken once; bytes that arrive after this wait for the next event.
            var bytesToRead = _serial.BytesToRead;
            GotLog?.Invoke($"Message from device: bytesToRead: {bytesToRead}");

            // Any arriving byte ends the first-response phase, so later timeouts become
            // DeviceTimeOutException.
            _isFirstPaymentRequest = false;
            try
            {
                // Scans one byte at a time only at the start of a frame; in the middle of a frame
                // the loop exits at once and the whole chunk is appended below.
                while (bytesToRead > 0)
                {
                    if (!_waitingMoreData)
                    {
                        // Each byte read re-arms the timer to the full _timeout, replacing the
                        // shorter first-response wait.
                        _timer.Change(_timeout, Timeout.Infinite);
                        GotLog?.Invoke($"Got bytes to read, changing timer interval to {_timeout}");

                        var nextByte = _serial.ReadByte();
                        GotLog?.Invoke($"Message from device: nextByte: {nextByte}");
                        bytesToRead--;

                        // The first byte after a request decides the path. ACK alone ends this
                        // event, while ACK followed by more bytes carries on scanning for STX in
                        // the same chunk. NAK stops the timer, fails the task and returns to Idle.
                        if (_waitingForACK)
                        {
                            if (nextByte == ACK)
                            {
                                _waitingForACK = false;
                                if (bytesToRead == 0)
                                {
                                    _serial.DiscardInBuffer();
                                    return;
                                }
                                // continue to process data
                            }
                            else if (nextByte == NAK)
                            {
                                _serial.DiscardInBuffer();
                                _timer.Dispose();
                                _currentOperationTask.TrySetException(new DeviceException($"Got NAK"));
                                _waitingForACK = false;
                                _currentOperation = DeviceOperation.Idle;
                                return;
                            }
                            else
                            {
                                // Any other first byte discards the buffer and fails the task, but
                                // _currentOperation and the timer are left as they are, so the
                                // device goes Idle only when OnTimer fires.
                                _serial.DiscardInBuffer();
                                _currentOperationTask.TrySetException(new DeviceException($"Didn't get ACK"));
                                return;
                            }
                        }

                        // Bytes before STX are dropped; STX starts _data and the loop stops, so
                        // the remaining bytes are read in one block.
                        if (nextByte != STX)
                        {
                            continue;
                        }

                        _data = _data.Concat(new[] { STX });
                        break;
                    }
                    else
                    {
                        // Continuation of a frame started in an earlier event.
                        _waitingMoreData = false;
                        break;
                    }
                }

                // No STX was seen in this chunk and no frame is in progress, for example a lone
                // ACK followed by other bytes.
                if (!_data.Any())
                {
                    return;
                }

                // Reads exactly the bytes counted at entry, minus those consumed by the scan.
                var bytes = new byte[bytesToRead];
                _serial.Read(bytes, 0, bytesToRead);
                _data = _data.Concat(bytes);

                bytesToRead = 0;

                // The frame is complete when the byte before last is ETX, so exactly one byte must
                // follow ETX. A chunk ending in ETX itself, or a frame of only STX and one byte,
                // waits for more data.
                if (_data.Count() <= 2 || _data.ElementAt(_data.Count() - 2) != ETX)
                {
                    GotLog?.Invoke("Waiting for more data");
                    _waitingMoreData = true;
                    return;
                }

                // Anything that arrived after the complete frame is logged and discarded, not kept
                // for the next frame.
                if (_serial.BytesToRead != 0)
                {
                    GotLog?.Invoke($"Serial has more data: {_serial.ReadExisting()}");
                    _serial.DiscardInBuffer();
                }

                _timer.Change(_timeout, Timeout.Infinite);

                var allData = Encoding.UTF8.GetString(_data.ToArray());
                GotLog?.Invoke($"---> {allData}");

                var packet = Helper.ParsePacket(_data.ToArray());
                // An empty packet fails the task here, but processing goes on. The dictionary
                // stays empty and ACK is still sent. The ErrorCode lookup further down then
                // throws, so the outer catch returns the device to Idle.
                if (!packet.Any())
                {
                    _currentOperationTask.TrySetException(new ParsingException("Could not parse packet"));
                }

                var content = new Dictionary<string, string>();
                // A decode error is likewise recorded on the task without stopping; content keeps
                // its empty initial value.
                try
                {
                    content = Helper.DecomposeReplyXml(packet);
                    GotLog?.Invoke($"content:{Newtonsoft.Json.JsonConvert.SerializeObject(content)}");
                }
                catch (Exception parseException)
                {
                    GotLog?.Invoke($"Error message from device: {parseException.Message}");
                    _currentOperationTask.TrySetException(new ParsingException(parseException.Message));
                }

                if (!content.Any())
                {
                    _currentOperationTask.TrySetException(new ParsingException("Could not parse packet"));
                }

                // Every frame that gets this far is acknowledged, progress frames and final
                // replies alike, and the timer is re-armed for the next frame.
                GotLog?.Invoke("<--- ACK");
                _serial.Write(new[] { ACK }, 0, 1);
                _timer.Change(_timeout, Timeout.Infinite);

                // A reply whose only field is CommandType is a progress update: "008" reports
                // "Online Processing", and an unlisted "099" reports "Unkown status: 099". The
                // operation stays active, and _data is cleared so the next frame starts empty.
                if (content.Count() == 1 && content.ContainsKey("CommandType"))
                {
                    string statusCode = content["CommandType"];
                    string statusDescription;
                    if (_statusesDesc.ContainsKey(statusCode))
                    {
                        statusDescription = _statusesDesc[statusCode];
                    }
                    else
                    {
                        statusDescription = $"Unkown status: {statusCode}";
                    }

                    GotStatus?.Invoke(statusDescription);
                    _data = new byte[] { };
                }
                else
                {
                    // All data received, stop the timer
                    _timer.Dispose();

                    // A two-field reply whose values include 106 and E000, such as CommandType 106
                    // with ErrorCode E000, finishes the pending task with an empty string whatever
                    // operation is running. ContainsValue checks all values, not a particular key.
                    if (content.Count() == 2 && content.ContainsKey("CommandType") && content.ContainsValue(_commandLastTransactionStatus) && content.ContainsValue(_noErrorCode))
                    {
                        _currentOperation = DeviceOperation.Idle;
                        _currentOperationTask.TrySetResult(string.Empty);
                        GotLog?.Invoke("Is command 106 and no error");
                        return;
                    }

                    // Every other final reply needs an ErrorCode field; without it this throws
                    // KeyNotFoundException and the outer catch fails the task.
                    var error = content["ErrorCode"];
                    switch (_currentOperation)
                    {
                        // No task is completed for a reply that arrives while Idle.
                        case DeviceOperation.Idle:
                            GotLog?.Invoke("Got data in Idle mode");
                            break;

                        // Any final reply counts as a successful test, whatever its error code.
                        case DeviceOperation.TestConnection:
                            _currentOperationTask.TrySetResult(true);
                            _currentOperation = DeviceOperation.Idle;
                            break;

                        // E000 with ResponseCode APPROVED builds the payment info; a missing
                        // ResponseCode throws to the outer catch.
                        case DeviceOperation.Status:
                            _currentOperation = DeviceOperation.Idle;
                            if (error == _noErrorCode)
                            {
                                if (content["ResponseCode"] == _responseApproved)
                                {
                                    // InvoiceNo, MaskCardNumber, CardSchemeName,
                                    // ReceiptDataCustomer, Amount, MID, TID and EntryMode are
                                    // required, and if one is missing the task completes with an
                                    // empty string. EMVData, AuthCode and CardHolderName become
                                    // null when absent.
                                    try
                                    {
                                        var invoceNumber = content["InvoiceNo"];
                                        var hiddenCardNumber = content["MaskCardNumber"];
                                        var cardScheme = content["CardSchemeName"];
                                        var receiptCustomer = content["ReceiptDataCustomer"];

                                        content.TryGetValue("EMVData", out string emvDataString);

                                        var amount = content["Amount"];
                                        content.TryGetValue("AuthCode", out string authCode);
                                        var mid = content["MID"];
                                        var tid = content["TID"];
                                        var entryMode = content["EntryMode"];

                                        content.TryGetValue("CardHolderName", out string card_holder_name);

                                        var resultProperties = new RalberelPaymentInfo
                                        {
                                            InvoceNumber = invoceNumber,
                                            MaskedCardNumber = hiddenCardNumber,
                                            CardScheme = cardScheme,
                                            ReceiptDataCustomer = receiptCustomer,
                                            RawEmvData = emvDataString,
                                            Amount = amount,
                                            AuthCode = authCode,
                                            MID = mid,
                                            TID = tid,
                                            RawEntryMode = entryMode,
                                            CardHolderName = card_holder_name
                                        };

                                        _currentOperationTask.TrySetResult(JsonConvert.SerializeObject(resultProperties));
                                    }
                                    catch (Exception)
                                    {
                                        _currentOperationTask.TrySetResult("");
                                    }
                                }
                                else
                                {
                                    _currentOperationTask.TrySetException(new PaymentException("Payment not Approved"));
                                }
                            }
                            else
                            {
                                // Listed error codes become PaymentException with the table text,
                                // for example E014 gives "Customer Cancellation"; unlisted codes
                                // become DeviceException.
                                if (!_errorsDesc.ContainsKey(error))
                                {
                                    _currentOperationTask.TrySetException(new DeviceException("Unknown error code " + error));
                                    return;
                                }
                                var errorDesc = _errorsDesc[error];

                                _currentOperationTask.TrySetException(new PaymentException(errorDesc));
                            }
                            break;

                        // Same as Status, except that MREFValue is added (empty when absent). A
                        // missing required field is not caught here, so the KeyNotFoundException
                        // reaches the outer catch and fails the task.
                        case DeviceOperation.Payment:
                            _currentOperation = DeviceOperation.Idle;
                            if (error == _noErrorCode)
                            {
                                if (content["ResponseCode"] == _responseApproved)
                                {
                                    var invoceNumber = content["InvoiceNo"];
                                    var hiddenCardNumber = content["MaskCardNumber"];
                                    
                                    var cardScheme = content["CardSchemeName"];
                                    
                                    var receiptCustomer = content["ReceiptDataCustomer"];

                                    content.TryGetValue("EMVData", out string emvDataString);
                                    
                                    var amount = content["Amount"];
                                    
                                    content.TryGetValue("AuthCode", out string authCode);
                                    
                                    var mid = content["MID"];
                                    
                                    var tid = content["TID"];
                                    
                                    var entryMode = content["EntryMode"];

                                    string mref = content.TryGetValue("MREFValue", out var tempMref) ? tempMref : string.Empty;

                                    content.TryGetValue("CardHolderName", out string card_holder_name);

                                    var resultProperties = new RalberelPaymentInfo
                                    {
                                        InvoceNumber = invoceNumber,
                                        MaskedCardNumber = hiddenCardNumber,
                                        CardScheme = cardScheme,
                                        ReceiptDataCustomer = receiptCustomer,
                                        RawEmvData = emvDataString,
                                        Amount = amount,
                                        AuthCode = authCode,
                                        MID = mid,
                                        TID = tid,
                                        RawEntryMode = entryMode,
                                        CardHolderName = card_holder_name,
                                        MREFValue = mref
                                    };

                                    // Returned to MakePayment as JSON; absent optional fields
                                    // serialize as null under Json.NET's default settings.
                                    _currentOperationTask.TrySetResult(JsonConvert.SerializeObject(resultProperties));
                                }
                                else
                                {
                                    _currentOperationTask.TrySetException(new PaymentException("Payment not Approved"));
                                }
                            }
                            else
                            {
                                if (!_errorsDesc.ContainsKey(error))
                                {
                                    _currentOperationTask.TrySetException(new DeviceException("Unknown error code " + error));
                                    return;
                                }
                                var errorDesc = _errorsDesc[error];
                                _currentOperationTask.TrySetException(new PaymentException(errorDesc));
                            }
                            break;

                        // Approval is read from ResponseCode, falling back to TxnDescription when
                        // ResponseCode is absent; the error code is not consulted. If both fields
                        // are absent, the exception reaches the outer catch.
                        case DeviceOperation.ReturnPayment:
                            {
                                _currentOperation = DeviceOperation.Idle;
                                string txnDescription = "";
                                try
                                {
                                    txnDescription = content["ResponseCode"];
                                }
                                catch (Exception)
                                {
                                    txnDescription = content["TxnDescription"];
                                }
                                
                                if (txnDescription == _responseApproved)
                                {
                                    _currentOperationTask.TrySetResult(true);
                                }
                                else
                                {
                                    _currentOperationTask.TrySetException(new PaymentException("Return not Approved"));
                                }
                            }
                            break;
                        // E000 and E041 both complete with true; other codes follow the same table
                        // lookup as payments.
                        case DeviceOperation.Reconciliation:
                            _currentOperation = DeviceOperation.Idle;
                            if (error == _noErrorCode)
                            {
                                _currentOperationTask.TrySetResult(true);
                            }
                            else if (error == _batchEmpty)
                            {
                                GotNotify?.Invoke(_errorsDesc[_batchEmpty]);         // let the world know if we've done a reconciliation on an empty batch
                                GotStatus?.Invoke(_errorsDesc[_batchEmpty]);         // update the getStatus
                                _currentOperationTask.TrySetResult(true);     // succeeded. but sending the message to the world as well
                            }
                            else
                            {
                                if (!_errorsDesc.ContainsKey(error))
                                {
                                    _currentOperationTask.TrySetException(new DeviceException("Unknown error code " + error));
                                    return;
                                }
                                var errorDesc = _errorsDesc[error];
                                _currentOperationTask.TrySetException(new PaymentException(errorDesc));
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the handler, such as a missing reply field or a port error,
                // stops the timer, frees the device and fails the task with that exception, which
                // the caller receives unwrapped.
                GotLog?.Invoke("Got Error while getting data from device");
                GotLog?.Invoke(ex.Message);
                GotLog?.Invoke(ex.Source);
                GotLog?.Invoke(ex.StackTrace);
                _timer?.Dispose();
                _currentOperation = DeviceOperation.Idle;
                _currentOperationTask.TrySetException(ex);
            }
        }

        /// <summary>
        /// Stops the timer, detaches the data handler and disposes the port if it is open; a
        /// pending operation's task is not completed here.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            if (_serial != null)
            {
                _serial.DataReceived -= OnDataRecieved;
                if (_serial.IsOpen)
                {
                    _serial?.Dispose();
                }
            }
        }
    }
}

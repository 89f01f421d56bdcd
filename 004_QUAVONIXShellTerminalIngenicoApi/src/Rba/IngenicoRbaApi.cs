/*
 * Drives a pinpad over a communication port with a framed text protocol: each command is wrapped
 * in STX and ETX, held in a queue, and written with an XOR LRC by a background thread that ticks
 * every 10 ms and sends the next command only after the pinpad ACKs the current one, resending on
 * NAK. Port data arrives in OnDataReceived, which handles ACK and NAK, assembles frames, flags an
 * ACK for the queue thread and hands each frame to AnalyzeResponseCommand. That dispatcher updates
 * card, EMV, PIN and signature state and queues follow-up commands. Both paths share one lock, and
 * Connect must run before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Utils;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Rba
{
    /// <summary>
    /// Subclasses supply CreatePort and set CommunicationPortType before Connect builds the port.
    /// Public methods only queue commands; all writes happen on the queue thread or in the receive
    /// callback.
    /// </summary>
    public abstract class IngenicoRbaApi : IngenicoApiBase, IPinPadApi, IDisposable
    {
        /// <summary>
        /// Health Stat command code
        /// </summary>
        public const int HealthStatCommand = 8;

        /// <summary>
        /// Offline command code
        /// </summary>
        public const int OfflineCommand = 0;

        /// <summary>
        /// Online command code
        /// </summary>
        public const int OnlineCommand = 1;

        /// <summary>
        /// Payment type command code
        /// </summary>
        public const int SetPaymentTypeCommand = 4;

        /// <summary>
        /// Reset command code
        /// </summary>
        public const int ResetCommand = 10;

        /// <summary>
        /// Status command code
        /// </summary>
        public const int StatusCommand = 11;

        /// <summary>
        /// Transaction amount command code
        /// </summary>
        public const int AmountMessage = 13;

        /// <summary>
        /// Transaction type command code
        /// </summary>
        public const int SetTransactionTypeCommand = 14;

        /// <summary>
        /// Signature request command code
        /// </summary>
        public const int SignatureRequestCommand = 20;

        /// <summary>
        /// Set variable command code
        /// </summary>
        public const int SetVariableCommand = 28;

        /// <summary>
        /// Get variable command code
        /// </summary>
        public const int GetVariableCommand = 29;

        /// <summary>
        /// Auth command code
        /// </summary>
        public const int AuthCommand = 50;

        /// <summary>
        /// Set UpdateScreenCommand
        /// </summary>
        public const int UpdateScreenCommand = 70;

        /// <summary>
        /// Set DisplayCustomForm
        /// </summary>
        public const int DisplayCustomForm = 24;

        /// <summary>
        /// Set return type of transaction
        /// 14.03
        /// </summary>
        public static readonly decimal SetReturnTransactionType = 14.03m;

        /// <summary>
        /// 15.1
        /// </summary>
        public static readonly decimal SoftResetCancelSigCapture = 15.1m;

        /// <summary>
        /// 15.8
        /// </summary>
        public static readonly decimal ClearDisplayCommand = 15.8m;

        /// <summary>
        /// Transaction amount message format
        /// </summary>
        private const string ShortCommandFormat = "00'.'";
        /// <summary>
        /// Renders a decimal with exactly eight decimals, e.g. SsnInputRequest 21.00010205m becomes
        /// "21.00010205".
        /// </summary>
        private const string LongCommandFormat = "00.00000000";
        /// <summary>
        /// Renders OfflineCommand 0 as "00.0000".
        /// </summary>
        private const string OfflineCommandFormat = "00.0000";
        /// <summary>
        /// Keeps at least one and at most nine decimals: int 4 gives "04.0", ResetCommand 10 gives
        /// "10.0", 15.1m gives "15.1", and 29.00000406m gives "29.00000406".
        /// </summary>
        private const string CommandFormat = "00.0########";
        
        /// <summary>
        /// SendAmount and SendTotalAmount use a right-padded layout only while DisplayCharsWidth
        /// still equals this value.
        /// </summary>
        private const int DefaultDisplayCharsWidth = 21;

        /// <summary>
        /// Formatted with the invariant culture and no format string, so the decimal's scale is
        /// kept and the prefix is "28.91000104".
        /// </summary>
        public static readonly decimal LineItemDisplay = 28.91000104m;
        public static readonly decimal BottomLineDisplay = 28.91000120m;

        /// <summary>
        /// Get track1 command
        /// 29.406
        /// </summary>
        public static readonly decimal GetVariableTrack1 = 29.00000406m;

        /// <summary>
        /// Get track2 command
        /// 29.407
        /// </summary>
        public static readonly decimal GetVariableTrack2 = 29.00000407m;

        /// <summary>
        /// Get pin block command
        /// 29.408
        /// </summary>
        public static readonly decimal GetVariablePinBlock = 29.00000408m;

        /// <summary>
        /// Get amount of signature blocks command
        /// 29.712
        /// </summary>
        public static readonly decimal GetVariableAmountOfSignatureBlocks = 29.00000712m;

        /// <summary>
        /// Get signature block command
        /// 29.700 => 29.709
        /// </summary>
        public static readonly decimal GetVariableSignatureBlock = 29.000007m;

        /// <summary>
        /// Sent by SendSsnInputRequest through LongCommandFormat, so the frame text starts
        /// "21.00010205".
        /// </summary>
        public static readonly decimal SsnInputRequest = 21.00010205m;
        
        /// <summary>
        /// Amount of repeats a command to pinpad after NAK responce is received
        /// </summary>
        private const int MaxAmountOfCommandRepeat = 3;

        /// <summary>
        /// Stores the queue of commands to be executed in the pinpad
        /// </summary>
        private readonly Queue<byte[]> _commandQueue;
        /// <summary>
        /// Gets synchronization object for the command queue
        /// </summary>
        private readonly object _commandQueueSync;

        /// <summary>
        /// Shared by the queue thread's tick and OnDataReceived, so ACK/NAK handling, frame
        /// analysis and sending never interleave.
        /// </summary>
        private readonly object _deviceIsReadyLock;

        /// <summary>
        /// Defaults used only when the pinpad itself asks for a signature with a "24.0C" message.
        /// </summary>
        private readonly int BaseSignatureHeight = 50;
        private readonly int BaseSignatureWidth = 270;
        private readonly float BigSignatureScaleRatio = 2.0F;

        /// <summary>
        /// Set by the signature request methods; ProcessSignature raises the signature event only
        /// when both sizes are above zero, so they stay zero until one of those methods has run.
        /// </summary>
        private int _baseSignatureHeight;
        private int _baseSignatureWidth;
        private float _bigSignatureScaleRatio;
        /// <summary>
        /// Stores if the pinpad device is in operation
        /// </summary>
        private volatile bool _deviceIsInOperation;

        /// <summary>
        /// Stores any command response
        /// </summary>
        private volatile bool _deviceIsReady;

        /// <summary>
        /// Stores how many times a command was repeated after NAK response receiving.
        /// </summary>
        private int _amountOfCommandRepeat = 1;
        /// <summary>
        /// Stores any command response
        /// </summary>
        private byte[] _deviceResponse;

        /// <summary>
        /// Set by a "24.0C" message; it lets SendSignatureRequestIfRequired send the request even
        /// when IsRequiredSignatureCapture is false.
        /// </summary>
        private bool _forceRequestSignature;

        /// <summary>
        /// True while the "Insert card in chip reader" hint is on screen; after about 5 s of empty
        /// queue HideHint puts back the normal prompt.
        /// </summary>
        private bool _isHintShown;

        /// <summary>
        /// Delay used by the queue thread: once the queue has stayed empty for this many seconds it
        /// calls SendOffline and zeroes the delay, so it fires once. _goOffline makes the first
        /// idle tick after scheduling reset the tick counter, so the delay is counted from then.
        /// </summary>
        private int _offlineDelayInSeconds;
        private bool _goOffline;

        /// <summary>
        /// Manual-reset; every enqueue resets it and the queue thread sets it on each tick that
        /// finds the queue empty, so it means "queue drained". StartPayment waits on it.
        /// </summary>
        private EventWaitHandle _onlineWaitHandle;
        private Thread _queueThread;

        /// <summary>
        /// Auto-reset and created signaled; SendCommandToDevice consumes it before peeking and each
        /// removal from the queue sets it again. On a NAK resend no removal has set it since the
        /// first send, so that wait runs to its 3 s timeout.
        /// </summary>
        private EventWaitHandle _queueWaitHandle;

        /// <summary>
        /// Raised by OnDataReceived when a complete frame arrives; the queue thread writes a single
        /// ACK byte on its next tick ahead of any queued command.
        /// </summary>
        private volatile bool _sendAck;
        /// <summary>
        /// Subclasses may change this; only the value 21 selects the padded amount layout.
        /// </summary>
        protected int DisplayCharsWidth = DefaultDisplayCharsWidth;

        /// <summary>
        /// Handed to the CommunicationPort constructor in Connect, so it must be set before
        /// Connect.
        /// </summary>
        protected CommunicationPortType CommunicationPortType;
        protected PinPadActivityLog Logger;

        /// <summary>
        /// ShowPrompt invokes it with 6 after every prompt; a null delegate is skipped.
        /// </summary>
        public Action<int> SetStatus { get; set; }

        /// <summary>
        /// Required, together with a credit payment, a matching capability entry with a debit card
        /// type and online PIN, for the "Press Cancel to bypass Pin" line to be shown.
        /// </summary>
        public bool IsPinBypassedAllowed { get; set; }

        #region pinpad actions

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cardDataReceived"></param>
        /// <param name="canceled"></param>
        /// <param name="signatureReceived"></param>
        /// <param name="statusChanged"></param>
        protected IngenicoRbaApi(CardDataReceived cardDataReceived,
            TransactionCanceled canceled,
            SignatureReceived signatureReceived,
            DeviceStatusChanged statusChanged,
            PinPadActivityLog logger)
        {
            // The logger is used on the next line and in nearly every method, so a null logger
            // fails here.
            Logger = logger;
            Logger.WriteToEventLog("(ecr#1) IngenicoECR Constructor 1");
            OnCardDataReceived += cardDataReceived;
            OnCancel += canceled;
            OnSignatureReceived += signatureReceived;
            OnDeviceStatusChange += statusChanged;

            _commandQueue = new Queue<byte[]>();
            _commandQueueSync = new object();
            _deviceIsReadyLock = new object();

            // The queue handle starts signaled so the first send does not wait; the online handle
            // starts unsignaled so StartPayment waits until the queue thread has seen an empty
            // queue.
            _queueWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset);
            _onlineWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            Logger.WriteToEventLog("(ecr#2) IngenicoECR Constructor 2");
        }

        /// <summary>
        /// Runs only when Dispose was not called, since Dispose suppresses finalization; Disconnect
        /// copes with a port and thread that are already null.
        /// </summary>
        ~IngenicoRbaApi()
        {
            Logger.WriteToEventLog("(ecr#30) ~IngenicoECR()");
            Disconnect();
        }

        /// <summary>
        ///     Disposing.Disconnect it
        /// </summary>
        public void Dispose()
        {
            // Disconnect runs first so the queue thread and port stop before the wait handles they
            // use are disposed.
            Disconnect();
            if (ResponseWaitHandle != null)
            {
                ResponseWaitHandle.Dispose();
                ResponseWaitHandle = null;
            }

            if (_onlineWaitHandle != null)
            {
                _onlineWaitHandle.Dispose();
                _onlineWaitHandle = null;
            }

            if (_queueWaitHandle != null)
            {
                _queueWaitHandle.Dispose();
                _queueWaitHandle = null;
            }

            ClearEvents();
            // Keeps the finalizer from calling Disconnect a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called by Connect after Port has been built and before it is opened.
        /// </summary>
        protected abstract void CreatePort();

        /// <summary>
        /// Connects to the device
        /// </summary>
        public virtual bool Connect()
        {
            try
            {
                Logger.WriteToEventLog("(ecr#3) Connect");
                // Calling Connect while already connected tears the connection down and returns
                // false; a further Connect is needed to reconnect.
                if ((Port != null) || (_queueThread != null))
                {
                    Disconnect();
                    return false;
                }

                // The port reports incoming bytes to OnDataReceived and cancellations to
                // OnCancelEvent.
                Port = new CommunicationPort(CommunicationPortType, OnCancelEvent, OnDataReceived, Logger);
                CreatePort();

                // The thread takes the caller's cultures, so any culture-sensitive formatting done
                // on it matches the caller's.
                _queueThread = new Thread(QueueProcessingThread);
                _queueThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
                _queueThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;

                // The thread is created but not started until the port is open; its loop ends as
                // soon as the port is null or closed.
                if (!Port.Open())
                {
                    Logger.WriteToEventLog("Can not open port");
                    Disconnect();
                    return false;
                }

                // _deviceIsReady is set after the thread starts so the first queued command is
                // sent on the first non-empty tick.
                _queueThread.Start();

                _deviceIsReady = true;
                _deviceIsInOperation = false;

                Logger.WriteToEventLog("(ecr#4) Connect 2");

                // May block the caller for up to 20 s while waiting for any data from the pinpad.
                return CheckIsDeviceInOperation();
            }
            catch (Exception e)
            {
                Logger.WriteToEventLog("(ecr#4.1) Connect error:" + e);
                return false;
            }
        }

        /// <summary>
        /// Queued as a raw frame; WriteToDevice adds the LRC when it is sent.
        /// </summary>
        public void ClearTextLines()
        {
            var data = new List<byte>();
            data.Add(STX);
            data.AddRange(Encoding.ASCII.GetBytes("15.8")); // Command: Clear to "" All 4 Lines on Text Screen
            data.Add(ETX);
            var command = data.ToArray();
            AddCommandToQueue(command);
        }

        /// <summary>
        /// Text goes through Encoding.ASCII, so characters outside ASCII are sent as '?'.
        /// </summary>
        public void AddTextLine(string text)
        {
            var data = new List<byte>();
            data.Add(STX);
            data.AddRange(Encoding.ASCII.GetBytes("28.9000104"));
            data.AddRange(Encoding.ASCII.GetBytes(text));
            data.Add(ETX);
            var command = data.ToArray();
            AddCommandToQueue(command);
        }

        /// <summary>
        /// Splits the file into 200-byte packets before escaping, flagging the first and last.
        /// Example: 450 bytes gives packets 0–199 (first), 200–399 (middle) and 400–449 (last); 400
        /// bytes gives two packets of 200; an empty array gives one packet with no data.
        /// </summary>
        private void WriteFile(string fileName, byte[] bytes)
        {
            if (bytes.Length <= 200)
            {
                WriteFile(true, true, fileName, bytes);
            }
            else if (bytes.Length <= 400)
            {
                var bytesSplit1 = new byte[200];
                Array.Copy(bytes, bytesSplit1, 200);
                WriteFile(true, false, fileName, bytesSplit1);
                var bytesSplit2 = new byte[bytes.Length - 200];
                Array.Copy(bytes, 200, bytesSplit2, 0, bytes.Length - 200);
                WriteFile(false, true, fileName, bytesSplit2);
            }
            else
            {
                var bytesSplitf = new byte[200];
                Array.Copy(bytes, bytesSplitf, 200);
                WriteFile(true, false, fileName, bytesSplitf);
                int i;
                // The loop stops while at least one byte remains, so the last packet holds 1 to
                // 200 bytes.
                for (i = 200; i + 200 < bytes.Length; i += 200)
                {
                    var bytesSplit = new byte[200];
                    Array.Copy(bytes, i, bytesSplit, 0, 200);
                    WriteFile(false, false, fileName, bytesSplit);
                }

                var bytesSplitl = new byte[bytes.Length - i];
                Array.Copy(bytes, i, bytesSplitl, 0, bytes.Length - i);
                WriteFile(false, true, fileName, bytesSplitl);
            }
        }

        /// <summary>
        /// Frame text is "61.", group, GS, index, FS.
        /// </summary>
        private void ReadConfigParam(string idnGroup, string idnIndex)
        {
            var data = new List<byte>();
            data.Add(STX);
            data.AddRange(Encoding.ASCII.GetBytes("61.")); // Command: Read a Configuration Parameter
            data.AddRange(Encoding.ASCII.GetBytes(idnGroup)); // Command: IDN-group
            data.Add(Gs);
            data.AddRange(Encoding.ASCII.GetBytes(idnIndex)); // Command: IDN-index
            data.Add(Fs);
            data.Add(ETX);
            var command = data.ToArray();
            AddCommandToQueue(command);
        }

        /// <summary>
        /// Frame text is "60.", group, GS, index, GS, value, FS.
        /// </summary>
        private void WriteConfigParam(string idnGroup, string idnIndex, string idnValue)
        {
            var data = new List<byte>();
            data.Add(STX);
            data.AddRange(Encoding.ASCII.GetBytes("60.")); // Command: Write a Configuration Parameter
            data.AddRange(Encoding.ASCII.GetBytes(idnGroup)); // Command: IDN-group
            data.Add(Gs);
            data.AddRange(Encoding.ASCII.GetBytes(idnIndex)); // Command: IDN-index
            data.Add(Gs);
            data.AddRange(Encoding.ASCII.GetBytes(idnValue)); // Command: IDN-value
            data.Add(Fs);
            data.Add(ETX);
            var command = data.ToArray();
            AddCommandToQueue(command);
        }

        private void Reboot()
        {
            var data = new List<byte>();
            data.Add(STX);
            data.AddRange(Encoding.ASCII.GetBytes("97.")); // Command: Reboot
            data.Add(ETX);
            var command = data.ToArray();
            AddCommandToQueue(command);
        }

        /// <summary>
        /// Packet type digit: 0 for a single packet, 1 first, 2 middle, 3 last; all four flag
        /// combinations are covered, so exactly one digit is written. The fixed fields that follow
        /// are copied as they stand.
        /// </summary>
        private void WriteFile(bool firstPacket, bool lastPacket, string fileName, byte[] bytes)
        {
            var data = new List<byte>();
            data.Add(STX);
            data.AddRange(Encoding.ASCII.GetBytes("62.")); // Command: Save File
            if (firstPacket & lastPacket)
            {
                data.AddRange(Encoding.ASCII.GetBytes("0"));
            }
            else if (firstPacket && !lastPacket)
            {
                data.AddRange(Encoding.ASCII.GetBytes("1"));
            }
            else if (!firstPacket && !lastPacket)
            {
                data.AddRange(Encoding.ASCII.GetBytes("2"));
            }
            else if (!firstPacket & lastPacket)
            {
                data.AddRange(Encoding.ASCII.GetBytes("3"));
            }

            data.AddRange(Encoding.ASCII.GetBytes("8"));
            data.AddRange(Encoding.ASCII.GetBytes("00"));
            data.AddRange(Encoding.ASCII.GetBytes("0000"));
            // These two raw zero bytes sit inside the frame and are included in the LRC.
            data.Add(0);
            data.Add(0);
            data.AddRange(Encoding.ASCII.GetBytes(fileName));
            data.Add(Fs);
            // Escaping keeps every control byte, including STX, ETX and FS, out of the payload, so
            // the frame's ETX stays the only one; an escaped packet can be up to twice the 200 raw
            // bytes.
            data.AddRange(Get8BitEncodedFile(bytes));
            data.Add(ETX);
            var command = data.ToArray();
            AddCommandToQueue(command);
        }

        /// <summary>
        /// Each byte with value of 00h through 1Fh inclusive must be replaced by two bytes: FFh followed by value + 20h.
        /// Each byte with a value of FFh must be replaced by two bytes: FFh followed by FFh.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private byte[] Get8BitEncodedFile(byte[] bytes)
        {
            // Examples: 0x02 becomes FF 22, 0x41 stays 41, 0xFF becomes FF FF. The three branches
            // cover all 256 byte values.
            var resultList = new List<byte>();
            foreach (var b in bytes)
            {
                if ((0 <= b) && (b <= 0x1F))
                {
                    resultList.Add(0xFF);
                    resultList.Add(unchecked((byte)(b + 0x20)));
                }
                else if ((0x20 <= b) && (b <= 0xFE))
                {
                    resultList.Add(b);
                }
                else if (b == 0xFF)
                {
                    resultList.Add(0xFF);
                    resultList.Add(0xFF);
                }
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// Disconnects from the device
        /// </summary>
        public virtual void Disconnect()
        {
            try
            {
                Logger.WriteToEventLog("(ecr#5) Disconnect 1");
                // Cleared first so nothing treats the device as ready while the port and thread
                // are torn down.
                _deviceIsReady = false;

                if (Port != null)
                {
                    Port.Close();
                    Port = null;
                }

                Logger.WriteToEventLog("(ecr#5) Disconnect 1_0");
                if (_queueThread != null)
                {
                    _queueThread.Abort();
                    _queueThread = null;
                }

                // Pending commands are dropped, so none of them is sent after a later Connect.
                if (_commandQueue != null)
                {
                    lock (_commandQueueSync)
                    {
                        _commandQueue.Clear();
                    }
                }

                // The port is set to null as it is released, so repeated calls (finalizer after
                // Dispose or after Connect failure) skip it. The wait handles and the caller's
                // events stay for a later Connect; Dispose releases them.
                ClearState();
                Logger.WriteToEventLog("(ecr#6) Disconnect 2");
            }
            catch (Exception e)
            {
                Logger.WriteToEventLog("(ecr#6) Disconnect Error: " + e.Message);
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the value indicating whether the pinpad device is in operation
        /// </summary>
        public bool DeviceIsInOperation
        {
            get { return _deviceIsInOperation; }
            set { _deviceIsInOperation = value; }
        }

        /// <summary>
        /// Gets the communication port
        /// </summary>
        internal CommunicationPort Port { get; private set; }

        #endregion

        #region family of SendCommand methods

        /// <summary>
        /// Adds a command to the commands queue
        /// </summary>
        /// <param name="code"></param>
        protected void AddCommandToQueue(decimal code)
        {
            // Example: 15.8m is queued as "15.8" and 14.03m as "14.03"; an int such as
            // ResetCommand converts to decimal and becomes "10.0".
            AddCommandToQueue(code.ToString(CommandFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Adds a command to the commands queue
        /// </summary>
        /// <param name="str"></param>
        protected void AddCommandToQueue(string str)
        {
            if (string.IsNullOrEmpty(str))
                return;

            // Two extra bytes for STX and ETX; Encoding.ASCII writes one byte per char, so the
            // text fills indexes 1 to Length. Null or empty text was ignored above.
            var commandBytes = new byte[Encoding.ASCII.GetByteCount(str) + 2];
            commandBytes[0] = STX;
            Encoding.ASCII.GetBytes(str, 0, str.Length, commandBytes, 1);
            commandBytes[commandBytes.Length - 1] = ETX;
            AddCommandToQueue(commandBytes);
        }

        /// <summary>
        /// Adds a command to the commands queue
        /// </summary>
        /// <param name="command">Command to be added to the queue</param>
        protected void AddCommandToQueue(byte[] command)
        {
            if (command == null)
                return;

            // Queuing new work invalidates both signals: the response handle set by the "33.05"
            // handling and the "queue drained" handle StartPayment waits on.
            if (ResponseWaitHandle != null)
                ResponseWaitHandle.Reset();
            if (_onlineWaitHandle != null)
                _onlineWaitHandle.Reset();

            lock (_commandQueueSync)
            {
                // Enqueuing does not send; the queue thread picks the head within about 10 ms once
                // the device is ready.
                _commandQueue.Enqueue(command);
            }
        }

        /// <summary>
        /// Returns command queue count
        /// </summary>
        /// <returns></returns>
        private int GetCommandQueueCount()
        {
            lock (_commandQueueSync)
            {
                return _commandQueue.Count;
            }
        }

        /// <summary>
        /// Runs until Disconnect closes and nulls the port. Each tick either sends an ACK, does
        /// idle work on an empty queue, or sends the queue head.
        /// </summary>
        private void QueueProcessingThread()
        {
            var count = 0;

            var pingCounter = 0;
            while (Port != null && Port.IsOpen)
            {
                
                // The loop ticks every 10 milliseconds, and every counter below is
                // in ticks. Example: 100 ticks is about one second, 500 is about 5 s and 5000 is
                // about 50 s.
                Thread.Sleep(10);
                lock (_deviceIsReadyLock)
                {
                    // Acknowledging a received frame takes priority over sending and restarts the
                    // idle count.
                    if (_sendAck)
                    {
                        count = 0;
                        _sendAck = false;
                        WriteToDevice(new byte[] { ACK });
                        continue;
                    }

                    // Idle branch: the empty queue signals _onlineWaitHandle and counts ticks for
                    // the delayed offline, the hint timeout and the idle timeout.
                    if (GetCommandQueueCount() == 0)
                    {
                        count++;
                        pingCounter = 0;
                        _onlineWaitHandle.Set();

                        // First idle tick after SendOffline(delay): restarts the count so the
                        // delay is measured from here.
                        if (_goOffline)
                        {
                            _goOffline = false;
                            count = 0;
                            continue;
                        }

                        // Example: SendOffline(3) fires when count reaches 300, about 3 s of empty
                        // queue. Any sent command or ACK sets count back to 0 and pushes the
                        // deadline out.
                        if ((_offlineDelayInSeconds > 0) &&
                            (count == _offlineDelayInSeconds * 100))
                        {
                            _offlineDelayInSeconds = 0;
                            SendOffline();
                        }

                        // About 5 s of empty queue removes the fallback hint.
                        if (count == 500)
                        {
                            HideHint();
                        }

                        // About 50 s of empty queue runs Idle and restarts the count, so the 5 s
                        // hint check repeats in each 50 s cycle.
                        if (count >= 10 * 500)
                        {
                            count = 0;
                            Idle();
                        }
                        continue;
                    }

                    // Sends when the previous command was ACKed, or after 200 ticks (about 2 s) of
                    // waiting, when the head is written again; that rewrite passes false, so the
                    // NAK repeat count restarts at 1.
                    if (_deviceIsReady || pingCounter == 200)
                    {
                        count = 0;
                        pingCounter = 0;
                        SendCommandToDevice(false);
                        continue;
                    }

                    // Counts only while a command is waiting for its ACK.
                    pingCounter++;
                }
            }
        }

        /// <summary>
        /// Sends command to the pinpad device
        /// </summary>
        /// <param name="resendLastCommand"></param>
        private void SendCommandToDevice(bool resendLastCommand)
        {
            // The queue count is checked again inside the lock because OnDataReceived or a caller
            // may have emptied the queue in between.
            if (GetCommandQueueCount() == 0)
            {
                return;
            }
            _deviceIsReady = false;

            byte[] command;
            lock (_commandQueueSync)
            {
                if (_commandQueue.Count == 0)
                    return;
                // The head is only peeked; it stays queued until an ACK removes it, so a resend
                // finds the same bytes.
                _queueWaitHandle.WaitOne(TimeSpan.FromSeconds(3));
                // Wait until the command is deleted from the queue
                command = _commandQueue.Peek();
            }
            // Example: the first send sets the count to 1, each NAK adds 1 and writes again, so
            // the command is written three times; the third NAK drives the count to 4 and the
            // command is removed without a fourth write, which also marks the device ready.
            _amountOfCommandRepeat = (resendLastCommand) ? (_amountOfCommandRepeat + 1) : 1;
            if (_amountOfCommandRepeat <= MaxAmountOfCommandRepeat)
                WriteToDevice(command);
            else
                DeleteCommandFromTheQueue(false);
        }

        /// <summary>
        /// Deletes the last command from the commands queue
        /// </summary>
        private void DeleteCommandFromTheQueue(bool gotAsk)
        {
            // When the queue is already empty the handle is still set so a waiting send is not
            // held for its timeout.
            if (GetCommandQueueCount() == 0)
            {
                _queueWaitHandle.Set();
                return;
            }
            lock (_commandQueueSync)
            {
                if (_commandQueue.Count == 0)
                {
                    _queueWaitHandle.Set();
                    return;
                }
                // An ACK does not remove a queued "01." command; it stays at the head until the
                // pinpad sends its own "01." message, which AnalyzeResponseCommand uses to remove
                // it. Meanwhile the device stays not ready, so the queue thread rewrites it after
                // each 2 s wait.
                if (gotAsk &&
                    MessageHasCommand(_commandQueue.Peek(), OnlineCommand))
                {
                    return;
                }
                // Only a removal marks the device ready for the next command.
                _commandQueue.Dequeue();
                _deviceIsReady = true;
            }
            _queueWaitHandle.Set();
        }

        /// <summary>
        /// Writes the command encoded in bytes to the pinpad device
        /// </summary>
        /// <param name="command">Command to be written to the pinpad device</param>
        private void WriteToDevice(byte[] command)
        {
            // Writes are dropped when there is no open port.
            if (Port == null || !Port.IsOpen)
            {
                return;
            }

            // A lone ACK or NAK byte is written as is, with no LRC.
            if (command.Length == 1)
            {
                if (command[0] == ACK || command[0] == NAK)
                {
                    Port.Write(command);
                    return;
                }
            }

            // The LRC goes on a copy, so the queued command stays without it and a resend computes
            // it again.
            command = AddLrc(command);

            Logger.WriteToEventLog("(ecr#18) Posting command to the pinpad\n Command: " + Encoding.ASCII.GetString(command, 0, Math.Min(command.Length, 6)), false);

            Port.Write(command);
        }

        #endregion

        private void OnDataReceived(byte[] res)
        {
            lock (_deviceIsReadyLock)
            {
                // Any incoming data marks the device as working, which ends the wait in
                // CheckIsDeviceInOperation.
                _deviceIsInOperation = true;

                // An ACK confirms the queue head; buffered partial response bytes are discarded as
                // well.
                if (MessageHasAsk(res))
                {
                    DeleteCommandFromTheQueue(true);
                    _deviceResponse = null;
                    return;
                }

                // A NAK writes the head again and raises the repeat count.
                if (MessageHasNak(res))
                {
                    SendCommandToDevice(true);
                    _deviceResponse = null;
                    return;
                }

                // Data longer than one byte is buffered, because a frame may arrive split over
                // several calls.
                if (MessageHasCommand(res))
                {
                    // If we got any command from the pinpad, trying to get some answers and checking if there is any potential answer
                    // on the previously sent command we process it

                    AddToDeviceResponse(res);

                    var startpos = -1;
                    var endpos = -1;
                    // Finds the first STX and the first ETX after it; an ETX seen before any STX
                    // is dropped when the STX resets endpos. Example: STX at 0 and ETX at 7 gives
                    // a copy of 8 bytes, STX through ETX.
                    for (var i = 0; ((startpos == -1) || (endpos == -1)) && (i <= _deviceResponse.Length - 1); i++)
                    {
                        if (_deviceResponse[i] == STX && startpos == -1)
                        {
                            startpos = i;
                            endpos = -1;
                        }

                        if (_deviceResponse[i] == ETX && endpos == -1)
                        {
                            endpos = i + 1; // Include LRC
                        }
                    }

                    // With no complete frame yet the buffer is kept for the next call.
                    if (startpos != -1 && endpos != -1)
                    {
                        // The frame is acknowledged even if analysis later finds it unusable.
                        _sendAck = true;

                        var command = new byte[endpos - startpos];
                        Array.Copy(_deviceResponse, startpos, command, 0, endpos - startpos);

                        _deviceResponse = null;
                        // Runs under _deviceIsReadyLock, so follow-up commands it queues are sent
                        // only after this returns.
                        AnalyzeResponseCommand(command);
                    }
                }
            }
        }
        

        /// <summary>
        /// Returns true if the command contains a command
        /// </summary>
        /// <param name="message">Byte array to be investigated</param>
        /// <returns></returns>
        protected static bool MessageHasCommand(byte[] message)
        {
            return (message.Length > 1);
        }

        /// <summary>
        /// Returns true if the first byte contains a command
        /// </summary>
        /// <param name="message">Byte array to be investigated</param>
        /// <param name="command"></param>
        /// <returns></returns>
        protected static bool MessageHasCommand(byte[] message, int command)
        {
            // Checks the bytes after STX. Example: code 50 gives "50.", which matches "\x0250.0…";
            // the message needs at least four bytes.
            if (message == null)
                return false;

            var commandStr = command.ToString("00") + ".";
            var commandB = Encoding.ASCII.GetBytes(commandStr);

            // A null message was rejected above; a shorter one cannot hold STX plus the prefix.
            if (message.Length < commandB.Length + 1)
            {
                return false;
            }

            for (var i = 0; i < commandB.Length; i++)
            {
                if (message[i + 1] != commandB[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true if the first byte contains an ACK command
        /// </summary>
        /// <param name="message">Byte array to be investigated</param>
        /// <returns></returns>
        protected static bool MessageHasAsk(byte[] message)
        {
            return ((message.Length != 0) && (message[0] == ACK));
        }

        /// <summary>
        /// Returns true if the first byte contains a NAK command
        /// </summary>
        /// <param name="message">Byte array to be investigated</param>
        /// <returns></returns>
        protected static bool MessageHasNak(byte[] message)
        {
            return ((message.Length != 0) && (message[0] == NAK));
        }

        /// <summary>
        /// Adds received bytes to the device response buffer
        /// </summary>
        /// <param name="res"></param>
        private void AddToDeviceResponse(byte[] res)
        {
            // The first chunk is stored as is; later chunks are copied after it, e.g. 5 bytes then
            // 3 bytes gives an 8-byte buffer.
            if (res == null || res.Length == 0)
                return;

            if ((_deviceResponse == null) || (_deviceResponse.Length == 0))
            {
                _deviceResponse = res;
                return;
            }

            var newResponse = new byte[_deviceResponse.Length + res.Length];
            Array.Copy(_deviceResponse, 0, newResponse, 0, _deviceResponse.Length);
            Array.Copy(res, 0, newResponse, _deviceResponse.Length, res.Length);

            _deviceResponse = newResponse;
        }

        /// <summary>
        /// Analyze the pinpad response command
        /// </summary>
        /// <param name="bcommand">Command to be analyzed</param>
        private void AnalyzeResponseCommand(byte[] bcommand)
        {
            // A frame of two bytes or fewer has no text between STX and ETX.
            if (bcommand == null || bcommand.Length <= 2)
                return;

            // Drops STX and the final byte, e.g. "\x0211.03…\x03" becomes "11.03…".
            var scommand = Encoding.ASCII.GetString(bcommand, 1, bcommand.Length - 2);

            Logger.WriteToEventLog("(ecr#19) Got a command from the pinpad\n Command: " + scommand.Substring(0, Math.Min(scommand.Length, 5)), false);

            var commandNum = GetResponseCommandNum(scommand);

            if (commandNum == -1) // Incorrect command
            {
                return;
            }

            // Every parsed command is reported before any specific handling.
            OnDeviceCommandReceivedEvent(commandNum, bcommand);

            if (commandNum == StatusCommand)
            {
                ProcessCurrentStatus(scommand);
                return;
            }
            else if ((commandNum == OnlineCommand) && (GetCommandQueueCount() > 0))
            {
                byte[] cmdonqueue = null;
                lock (_commandQueueSync)
                {
                    if (_commandQueue.Count > 0)
                    {
                        cmdonqueue = _commandQueue.Peek();
                    }
                }
                if (MessageHasCommand(cmdonqueue, OnlineCommand))
                {
                    DeleteCommandFromTheQueue(false);
                }
                return;
            }
            else if ((commandNum == AuthCommand) && AllowedToProcessCommand50)
            {
                var cardDataProcessed = false;
                // For returns that already hold EMV track 2 data, the card is processed at once
                // without reading track variables.
                if ((TransactionType == TransactionType.Return) || (TransactionType == TransactionType.VoidReturn) || (TransactionType == TransactionType.SplitReturn))
                {
                    if (CheckEmvTrack2())
                    {
                        ProcessCardData();

                        if (PaymentType == PaymentType.Credit)
                        {
                            TransactionNumber = scommand.Substring(55, 4);
                        }
                        cardDataProcessed = true;
                    }
                }

                // Otherwise the stored card data is cleared and the chain track 1, track 2, then
                // for debit the PIN block, is started; each reply queues the next read and the
                // last one calls ProcessCardData.
                if (!cardDataProcessed)
                {
                    ClearCardData();

                    // Serial number and transaction number are read from fixed offsets in the
                    // message and are echoed back by SendTransactionResponse.
                    TerminalSerialNumber = scommand.Substring(46, 8);
                    TransactionNumber = scommand.Substring(55, 4);

                    // The payment counts as contactless when the character after the first '@' is
                    // 'd'.
                    var contactlessPos = scommand.IndexOf('@');
                    ContactlessPayment = scommand.Substring(contactlessPos + 1, 1) == "d";
                    AddCommandToQueue(GetVariableTrack1);
                }

                // The text is split on '@' and ':'; the fourth part up to the first FS is the key
                // id and the second part without its first character is the encrypted block.
                var ta = scommand.Split('@', ':');

                if (ta.Length >= 4)
                {
                    TAKeyId = ta[3].Split((char)Fs)[0];
                    if (TAKeyId == "12345678901")
                    {
                        TAKeyId = "66257982464"; //very bad hack but it works
                    }

                    TAEncryptedBlock = ta[1].Substring(1);
                }

                return;
            }

            // Clear the Display and Reset the Timer to a Non-expiring State
            // let's select the payment type (Credit or Debit)
            if (scommand.StartsWith("04.0") && EmvFlowStarted)
            {
                // Reached after a "04.0" message during an EMV flow: a credit return first gets
                // the return type, then the amount is sent.
                if (IsCreditReturn())
                {
                    SendTransactionTypeReturn();
                }
                SendTransactionAmount();
                return;
            }

            // Capture Card,Check Card Insertion or Swipe
            if (scommand.StartsWith("09."))
            {
                // Text from index 9 on: "R" marks the card as removed, "I" as inserted.
                var textLine = scommand.Substring(9);
                if (textLine == "R")
                {
                    // When a removal was awaited and signature capture is supported, only the
                    // flags are cleared and the state resets at the end of this branch are
                    // skipped.
                    if (NeedRemoveCard && SupportsSignatureCapture == true)
                    {
                        CardInserted = false;
                        NeedRemoveCard = false;
                        return;
                    }
                    CardInserted = false;
                    NeedRemoveCard = false;

                    // Three or more chip failures switch the prompt and read handling to magnetic
                    // stripe.
                    if (EmvFallbackCount >= 3)
                    {
                        EmvToMsrFallback = true;
                    }

                    // For split returns a restart happens only after a chip error with a fallback
                    // under way; otherwise the removal is ignored.
                    if (IsCreditSplitReturn())
                    {
                        if (TransactionType == TransactionType.SplitReturn)
                        {
                            if (ChipError && PaymentStarted && !Processing)
                            {
                                if (EmvFallbackCount > 0 || EmvToMsrFallback == true)
                                {
                                    ReStartPayment();
                                    return;
                                }
                            }
                            return;
                        }
                        // A credit return restarts if a payment is under way and not processing;
                        // otherwise a pending "offline after removal" goes offline after 3 s.
                        if (PaymentStarted && !Processing)
                        {
                            ReStartPayment();
                            return;
                        }

                        if (OfflineAfterCardRemoved)
                        {
                            OfflineAfterCardRemoved = false;
                            SendOffline(3);
                        }
                        return;
                    }

                    // After a chip error the payment restarts, or if that is not possible the
                    // pinpad goes offline after 1 s.
                    if (ChipError)
                    {
                        if (PaymentStarted && !Processing)
                        {
                            ReStartPayment();
                        }
                        else
                        {
                            SendOffline(1); // to stop pinging the PP while compl tran is not sent yet
                        }
                    }
                    else
                    {
                        //Reset command
                        AddCommandToQueue(SoftResetCancelSigCapture);
                        // Without a chip error a soft reset is queued first, then an offline after
                        // 1 s if one was pending.
                        if (OfflineAfterCardRemoved)
                        {
                            SendOffline(1);
                        }
                    }
                }
                else if (textLine == "I")
                {
                    CardInserted = true;
                }
                // Reached for "I", other text and the non-return "R" paths; the credit and split
                // return paths returned earlier and keep these flags.
                Processing = false;
                OfflineAfterCardRemoved = false;
                ChipError = false;
                return;
            }

            // Check Card Read Status
            if (scommand.StartsWith("19."))
            {
                // Fields are split on FS and at least three are needed; the track text starts at
                // index 7, the entry mode at 11, and a 'd' at index 3 marks contactless.
                var dataa = scommand.Split((char)Fs);
                if (dataa.Length < 3)
                {
                    return;
                }
                var track = dataa[0].Substring(7);
                var posEntryMode = dataa[0].Substring(11);
                var isContactless = dataa[0][3] == 'd';

                var sb = new StringBuilder();
                sb.Append("19.");

                var changedFallback = false;
                // A fourth field starting with '2' or '6' makes the swipe count as a chip card.
                var emvpayment = dataa.Length > 3 && (dataa[3].StartsWith("2") || dataa[3].StartsWith("6"));

                if (!emvpayment)
                {
                    PosEntryMode = "";
                }

                // Reply text is "19." plus one decision character plus the track. Chip card
                // without fallback: '-' if chip cards are allowed, else '0' with a cancel.
                // Contactless chip card during fallback: '-'. Fallback with an entry mode not
                // allowed: '0' with a cancel.
                if (!(EmvToMsrFallback) & emvpayment)
                {
                    if (AllowEmvCards)
                    {
                        sb.Append("-");
                    }
                    else
                    {
                        sb.Append("0");
                        OnCancelEvent(CancelReasons.EmvCardNotAllowed);
                    }
                }
                else if ((EmvToMsrFallback) && isContactless && emvpayment)
                {
                    sb.Append("-");
                    EmvToMsrFallback = false;
                    changedFallback = true;
                }
                else if ((EmvToMsrFallback) && emvpayment && !AllowedEmvFallback(posEntryMode))
                {
                    sb.Append("0");
                    OnCancelEvent(CancelReasons.FallbackIsNotSupported);
                    changedFallback = true;
                }
                else
                {
                    // Otherwise the payment letter is used, e.g. credit with track "xyz" sends
                    // "19.Bxyz"; an undefined payment type adds no letter.
                    if (!EmvToMsrFallback)
                        PosEntryMode = "";
                    switch (PaymentType)
                    {
                        case PaymentType.Debit:
                            sb.Append("A");
                            break;
                        case PaymentType.Credit:
                            sb.Append("B");
                            break;
                    }
                }
                // Fallback state is cleared after every read reply, whatever the decision.
                EmvFallbackCount = 0;
                ChipError = false;
                EmvToMsrFallback = false;

                sb.Append(track);
                AddCommandToQueue(sb.ToString());
                // After a fallback decision the normal prompt is put back.
                if (changedFallback)
                {
                    ShowPrompt(true);
                }

                if (IsCreditReturn())
                {
                    SendTransactionTypeReturn();
                }
                return;
            }

            // Start of an EMV card read: fallback state is cleared and the card data tags are
            // read.
            if (scommand.StartsWith("33.02"))
            {
                EmvFlowStarted = true;
                EmvFallbackCount = 0;
                ChipError = false;
                EmvToMsrFallback = false;
                PosEntryMode = "";
                var emvTags = scommand.Split(new[] { (char)Fs }, StringSplitOptions.RemoveEmptyEntries);
                // Key is the text before the first ':'; value is the third ':' field, or empty
                // when there is none.
                var emvTagsDict = emvTags.ToDictionary(s => s.Split(':')[0], s => s.Split(':').Length > 2 ? s.Split(':')[2] : "");
                string tag;
                emvTagsDict.TryGetValue("T57", out tag);
                if (tag != null)
                {
                    // The value's first character is dropped; the card number runs up to 'D' and
                    // the rest after 'D' is kept, minus a trailing 'F'. Example: "h1234D5678F"
                    // gives card number "1234" and "5678".
                    CardNumber = tag.Substring(1, tag.IndexOf('D') - 1);
                    var expDate = tag.Substring(tag.IndexOf('D') + 1, tag.Length - CardNumber.Length - 2);
                    if (expDate.EndsWith("F"))
                    {
                        expDate = expDate.Substring(0, expDate.Length - 1);
                    }

                    string account;
                    emvTagsDict.TryGetValue("T5F20", out account);
                    // Builds a track 1 string from the cardholder name tag, dropping a leading
                    // 'a', e.g. "%1234^NAME^5678?".
                    if (account != null)
                    {
                        //track 1 for vivotech
                        if (account.StartsWith("a"))
                        {
                            account = account.Substring(1);
                        }
                        Track1 = "%" + CardNumber + "^" + account + "^" + expDate + "?";
                    }

                    // Returns also get a track 2 built from the same tag value.
                    if ((TransactionType == TransactionType.Return) || (TransactionType == TransactionType.VoidReturn) || (TransactionType == TransactionType.SplitReturn))
                    {
                        Track2 = Tag57ToTrack2(tag.Substring(1));
                    }
                }

                // The parsed tags are kept so the "33.03" handling can copy tag 5F24 from them.
                var tags = ParseEmvTags(emvTags, false);
                Emv3302ReceivedTags = tags;
                // In tag FF21 the value split on '@' and ':' gives the key id at index 2 and the
                // encrypted block at index 0.
                var aidtag = tags.FirstOrDefault(t => t.Item1 == "FF21");
                if (aidtag != null)
                {
                    var taTag = aidtag.Item3.Split(new[] { '@', ':' });
                    if (taTag.Length >= 3)
                    {
                        TAKeyId = taTag[2];
                        if (TAKeyId == "12345678901")
                        {
                            TAKeyId = "66257982464"; //very bad hack but it works
                        }

                        TAEncryptedBlock = taTag[0];
                    }
                }

                // Credit and split returns are approved locally; a split return also sends "33.09"
                // and goes offline after 1 s. Other payments answer with the payment type and
                // amount.
                if (IsCreditSplitReturn())
                {
                    if (TransactionType == TransactionType.SplitReturn)
                    {
                        NeedRemoveCard = true;
                    }
                    ProcessEmvTags(tags);
                    CardResponse = TransactionResponse.Approved;
                    if(TransactionType == TransactionType.SplitReturn)
                    {
                        SendNonFullEmv();
                        SendOffline(1);
                    }
                    return;
                }
                Emv3302ReceivedTags = tags;
                SendPaymentType();
                return;
            }

            if (scommand.StartsWith("33.03"))
            {
                // Credit and split returns ignore this message.
                if (IsCreditSplitReturn())
                {
                    return;
                }
                var tags = ParseEmvTags(scommand.Split(new[] { (char)Fs }, StringSplitOptions.RemoveEmptyEntries), false);
                // Tag 9F53 is dropped when a card number is known and the card-detection check
                // rejects it; with an empty card number it is kept.
                if (!string.IsNullOrEmpty(CardNumber) && !IngenicoECR.CardDetection.IsMasterCardNumber(CardNumber))
                {
                    tags.RemoveAll(x => x.Item1 == "9F53");
                }
                // Tag 5F24 from the earlier "33.02" message is added to the data sent on.
                if (Emv3302ReceivedTags != null)
                {
                    var receivedtags = Emv3302ReceivedTags.FindAll(x => x.Item1 == "5F24");
                    tags.AddRange(receivedtags);
                }

                // The first byte of tag 9F34 is masked with 0x3F and its low five bits are
                // compared. Example: "1E…" gives 0x1E and sets IsPinBypassed; "42…" gives 0x02 and
                // does not.
                if (IsPinCanBeBypassed)
                {
                    var list57 = tags.FindAll(x => x.Item1 == "9F34");
                    if (list57.Count > 0)
                    {
                        // Throws when the 9F34 value is shorter than two hex digits.
                        var byte0tag57 = int.Parse(list57[0].Item3.Substring(0, 2), NumberStyles.HexNumber);
                        var b1tag57 = byte0tag57 & 0x3F;
                        if (((b1tag57 & 0x1F) == 0x1F) || ((b1tag57 & 0x1F) == 0x1E)) // no cvm required or signature required
                        {
                            IsPinBypassed = true;
                        }
                    }
                }
                ProcessEmvTags(tags);
                return;
            }

            if (scommand.StartsWith("33.05"))
            {
                // Final EMV result. Tag D1003's value without its first character equal to "A"
                // keeps online values; tag D1010 carries an error code.
                var emvTags = scommand.Split(new[] { (char)Fs }, StringSplitOptions.RemoveEmptyEntries);
                var tags = ParseEmvTags(emvTags, false);

                // With no D1003 tag the online values are used.
                var transactionResponseTag = emvTags.FirstOrDefault(x => x.StartsWith("D1003"));
                var useOnlineEncryptionValues = true;
                if (transactionResponseTag != null)
                {
                    useOnlineEncryptionValues = transactionResponseTag.Split(':')[2].Substring(1) == "A";
                }
                var errCodeTag = emvTags.FirstOrDefault(x => x.StartsWith("D1010"));

                string errCode;
                if (errCodeTag != null)
                {
                    errCode = errCodeTag.Split(':')[2].Substring(1);

                    // CDIV and CNSUP count a chip failure; the third one resets the count and
                    // switches to magnetic stripe. CABLK, CRPRE and ARRT cancel the payment, ARRT
                    // only when not processing.
                    switch (errCode)
                    {
                        case "CDIV":
                            ChipError = true;
                            PosEntryMode = "80";
                            EmvFallbackCount++;
                            if (EmvFallbackCount >= 3)
                            {
                                EmvFallbackCount = 0;
                                EmvToMsrFallback = true;
                            }
                            break;
                        case "CNSUP":
                            ChipError = true;
                            PosEntryMode = "80";
                            EmvFallbackCount++;
                            if (EmvFallbackCount >= 3)
                            {
                                EmvFallbackCount = 0;
                                EmvToMsrFallback = true;
                            }
                            break;
                        case "CABLK":
                            ChipError = true;
                            EmvFallbackCount = 0;
                            EmvToMsrFallback = false;
                            OnCancelEvent(CancelReasons.CardBlocked);
                            break;
                        case "CRPRE":
                            ChipError = false;
                            EmvFallbackCount = 0;
                            EmvToMsrFallback = false;
                            OnCancelEvent(CancelReasons.CardRemoved);
                            break;
                        case "ARRT":
                            ChipError = true;
                            EmvFallbackCount = 0;
                            EmvToMsrFallback = false;
                            if (!Processing)
                            {
                                OnCancelEvent(CancelReasons.UserAction);
                            }
                            break;
                        case "CAN":
                            // A CAN with no transaction or payment type only waits for card
                            // removal.
                            if ((TransactionType == TransactionType.Undefined) && (PaymentType == PaymentType.Undefined))
                            {
                                NeedRemoveCard = true;
                                break;
                            }
                            ChipError = true;
                            EmvFallbackCount = 0;
                            EmvToMsrFallback = false;
                            OnCancelEvent(CancelReasons.UserAction);
                            break;
                        // An unknown error code goes offline at once and cancels with an
                        // unexpected error.
                        default:
                            ChipError = false;
                            EmvFallbackCount = 0;
                            EmvToMsrFallback = false;
                            SendOffline();
                            OnCancelEvent(CancelReasons.UnexpectedError);
                            break;
                    }
                }
                else
                {
                    // A credit or split return is approved and "33.09" sent, returning without
                    // setting the response handle.
                    if (IsCreditSplitReturn())
                    {
                        CardResponse = TransactionResponse.Approved;
                        OfflineAfterCardRemoved = false;
                        SendNonFullEmv();
                        return;
                    }
                    // Tag 8A decides the result: "00" or "3030" approve only when online values
                    // are in use, any other value declines, and a missing tag declines.
                    EmvData = TlvUtils.FormatTlv(tags, false);
                    var item = tags.FirstOrDefault(x => x.Item1 == "8A");
                    if (item != null && item.Item3 != null)
                    {
                        switch (item.Item3)
                        {
                            case "00":
                            case "3030":
                                CardResponse = useOnlineEncryptionValues ? TransactionResponse.Approved : TransactionResponse.Failed;
                                break;
                            default:
                                CardResponse = TransactionResponse.Declined;
                                break;
                        }
                    }
                    else
                    {
                        CardResponse = TransactionResponse.Declined;
                    }
                    // The pinpad goes offline after 3 s, and the offline after card removal is
                    // armed.
                    OfflineAfterCardRemoved = true;
                    SendOffline(3);
                }
                // Releases any waiter after an error code as well as after a result.
                ResponseWaitHandle.Set();
                return;
            }

            if (scommand.StartsWith("33.07"))
            {
                // After answering with the capabilities this branch does not return, so the
                // message also passes the trailing checks.
                var terminalCapabilitesTags = ParseEmvTags(scommand, true);

                var t84 = terminalCapabilitesTags.Find(x => x.Item1 == "84");
                var t9F33 = terminalCapabilitesTags.Find(x => x.Item1 == "9F33" || (x.Item1 == "1016" && x.Item3 == "01"));
                if (t84 != null && t9F33 != null)
                {
                    SendTerminalCapabilities(t84.Item3, t9F33.Item3);
                }
                else
                {
                    SendTerminalCapabilities(DefaultEmvTerminalCapabilities);
                }
            }

            // Any message reaching this point re-enables "50." handling.
            if (!AllowedToProcessCommand50)
            {
                AllowedToProcessCommand50 = true;
            }

            // The signature is read by first asking for the number of blocks.
            if (commandNum == SignatureRequestCommand)
            {
                AllowedToProcessCommand50 = false;
                AddCommandToQueue(GetVariableAmountOfSignatureBlocks);
            }

            else if (commandNum == ResetCommand)
            {
                // A reset from the pinpad sends it offline and cancels the payment.
                SendOffline();

                Logger.WriteToEventLog("(ecr#21) OnCancel (AnalyzeResponseCommand)", false);
                OnCancelEvent(CancelReasons.UserAction);
            }

            else if (scommand.StartsWith("24.0C"))
            {
                // Requests the signature with the default 270 x 50 size and 2.0 scale.
                _forceRequestSignature = true;
                SendSignatureRequestIfRequired(BaseSignatureWidth, BaseSignatureHeight, BigSignatureScaleRatio);
            }
            else if (scommand.StartsWith("24.0S"))
            {
                SendSsnInputRequest();
            }
            else if (scommand.StartsWith("21."))
            {
                // The entered text starts at index 4.
                OnSsnReceivedEvent(scommand.Substring(4));
            }
            else if (commandNum == GetVariableCommand)
            {
                // Variable replies carry the value from index 11 on.
                var variableID = GetResponseVariableId(scommand);
                if (variableID == -1)
                {
                    return;
                }
                // Track 1 is wrapped as "%…?" and checked, then track 2 is requested.
                if (variableID == 406) // Track1 received
                {
                    Track1 = "%" + scommand.Substring(11) + "?";
                    CheckTrack1();
                    AddCommandToQueue(GetVariableTrack2);
                }
                else if (variableID == 407) // Track2 received
                {
                    // Track 2 is wrapped as ";…?"; debit payments then ask for the PIN block,
                    // others process the card, and an invalid track cancels and clears the queue.
                    Track2 = ";" + scommand.Substring(11) + "?";
                    if (CheckTrack2())
                    {
                        if (PaymentType == PaymentType.Debit)
                        {
                            AddCommandToQueue(GetVariablePinBlock);
                        }
                        else
                        {
                            ProcessCardData();
                        }
                    }
                    else
                    {
                        CancelAndClearQueue();
                    }
                }
                else if (variableID == 408) // PIN Block received
                {
                    // The card is processed only when all four PIN fields were filled.
                    ParsePinBlock(scommand.Substring(11));
                    if (CheckPinValues())
                    {
                        ProcessCardData();
                    }
                    else
                    {
                        CancelAndClearQueue();
                    }
                }
                else if (variableID == 712) // Amount of signature blocks
                {
                    // Count reply: clears earlier blocks and asks for the highest block. Example:
                    // 3 blocks requests 702, then 701, then 700, each reply inserted at the front,
                    // giving 700, 701, 702 in order.
                    AmountOfSignatureBlocks = 0;
                    if (SignatureBlocks != null)
                        SignatureBlocks.Clear();
                    short samount;
                    if (short.TryParse(scommand.Substring(11), out samount))
                    {
                        AmountOfSignatureBlocks = samount;
                        // More than 10 blocks is treated as none, so variables
                        // 700–709 are the only ones requested.
                        if (AmountOfSignatureBlocks > 10)
                            AmountOfSignatureBlocks = 0;
                    }
                    ProcessSignature();
                }
                else if (variableID >= 700 && variableID <= 709) // Signature block
                {
                    // The reply is inserted without checking which block number it carries.
                    if (SignatureBlocks == null)
                        SignatureBlocks = new List<string>();
                    SignatureBlocks.Insert(0, scommand.Substring(11));
                    AmountOfSignatureBlocks--;
                    ProcessSignature();
                }
            }
        }

        #region Send command methods

        /// <summary>
        /// Sends the transaction amount
        /// </summary>
        private void SendTransactionAmount()
        {
            // Amount is sent in cents, e.g. 12.34 gives "13.1234"; Convert.ToInt32 rounds half to
            // even.
            var command = AmountMessage.ToString(ShortCommandFormat, CultureInfo.InvariantCulture) +
                Convert.ToInt32(TransactionAmount * 100).ToString(CultureInfo.InvariantCulture);  // erase display and sent transaction amount, reset Pinpad timer

            AddCommandToQueue(command);
        }

        private void SendPaymentType()
        {
            // Example: credit with 1234.5 gives "04.0B1,234.50"; an undefined payment type adds no
            // letter.
            var sb = new StringBuilder();
            sb.Append(SetPaymentTypeCommand.ToString(CommandFormat, CultureInfo.InvariantCulture));
            switch (PaymentType)
            {
                case PaymentType.Debit:
                    sb.Append("A");
                    break;
                case PaymentType.Credit:
                    sb.Append("B");
                    break;
            }
            // Set Amount
            sb.Append(TransactionAmount.ToString("n", new CultureInfo("en-US")));

            // The amount uses en-US grouping and two decimals whatever the current culture.
            AddCommandToQueue(sb.ToString());
        }

        private void SendTerminalCapabilities(string aid, string capabilities)
        {
            ForceEmvIsRequiredSignature = false;
            TerminalCapability tc = null;
            // Entries are matched by AID prefix and the loop does not stop, so the last matching
            // entry wins.
            foreach (var pair in PaymentType == PaymentType.Credit ? _emvTerminalCapabilitiesCredit : _emvTerminalCapabilitiesDebit)
            {
                if (aid.StartsWith(pair.Key))
                {
                    // A clone is changed so the configured entry stays as it was.
                    tc = (TerminalCapability)pair.Value.Clone();
                    if (pair.Value.NeedSignatureLimit.HasValue)
                    {
                        if (pair.Value.NeedSignatureLimit.GetValueOrDefault() > 0
                            && pair.Value.NeedSignatureLimit.HasValue)
                        {
                            // At or above the signature limit, a card without online PIN but with
                            // no-CVM is forced to signature; below the limit signature is turned
                            // off.
                            if (TransactionAmount >= tc.NeedSignatureLimit.GetValueOrDefault()
                                && tc.NeedSignatureLimit.HasValue)
                            {
                                if (!tc.HasOnlinePIN && tc.HasNoCVM)
                                {
                                    ForceEmvIsRequiredSignature = true;
                                    tc.HasSignature = true;
                                }
                            }
                            else
                            {
                                ForceEmvIsRequiredSignature = false;
                                tc.HasSignature = false;
                            }
                        }
                    }
                    // Offline PIN follows online PIN, set before Tags is read.
                    tc.HasOfflinePIN = tc.HasOnlinePIN;
                    capabilities = tc.Tags;
                }
            }

            // With no match and no value from the pinpad the default capabilities are sent.
            if (string.IsNullOrEmpty(capabilities))
            {
                capabilities = DefaultEmvTerminalCapabilities;
            }
            SendTerminalCapabilities(capabilities);

            // The bypass line is added only once; its flag keeps later calls from adding it again.
            if (IsPinBypassedAllowed && tc != null && !string.IsNullOrEmpty(tc.USCommonDebitCardType) && PaymentType == PaymentType.Credit && tc.HasOnlinePIN && tc.HasOfflinePIN)
            {
                if (!IsUSCommonDebitMessageAdded)
                {
                    AddTextLine(" Press Cancel to bypass Pin");
                    IsUSCommonDebitMessageAdded = true;
                    IsPinCanBeBypassed = true;
                }
            }
        }

        /// <summary>
        /// Sends the terminal capabilities
        /// </summary>
        private void SendTerminalCapabilities(string capabilities)
        {
            // Frame text is "33.07.0000", FS, "T9F33:03:h" plus the capabilities, FS.
            var sb = new StringBuilder();

            sb.Append("33.07.0000");
            sb.Append((char)Fs);
            sb.Append("T9F33:03:h" + capabilities);
            sb.Append((char)Fs);
            AddCommandToQueue(sb.ToString());
        }

        private void SendNonFullEmv()
        {
            // Frame text is "33.09.0000", FS, "A", FS.
            var sb = new StringBuilder();
            sb.Append("33.09.0000");
            sb.Append((char)Fs);
            sb.Append("A");
            sb.Append((char)Fs);
            AddCommandToQueue(sb.ToString());
        }

        /// <summary>
        /// Returns a command code 02 from a screen message received from the pinpad
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private int GetResponseCommandNum(string response)
        {
            // Example: "50.0…" gives 50; "X1.…" or "501…" gives -1.
            int num;
            if (response != null && response.Length > 2 && response[2] == '.' && int.TryParse(response.Substring(0, 2), out num))
            {
                return num;
            }
            return -1;
        }

        /// <summary>
        /// Returns variable id
        /// </summary>
        private int GetResponseVariableId(string scommand)
        {
            // "29." may appear anywhere in the text; the character at index 3 must be 2 or 6.
            var rc = -1;
            if (scommand.IndexOf("29.", StringComparison.Ordinal) == -1)
            {
                return rc;
            }

            try
            {
                // Example: "29.20000406…" gives 406 from the six characters at 5–10; a non-digit
                // throws, is logged, and -1 is returned.
                var ercode = Convert.ToInt16(scommand[3].ToString());
                if (ercode == 2 || ercode == 6)
                {
                    rc = Convert.ToInt32(scommand.Substring(5, 6));
                }
            }
            catch (Exception e)
            {
                Logger.WriteToEventLog("(ecr) GetResponseVariableID Error: " + e.Message);
            }

            return rc;
        }

        private bool CheckPinValues()
        {
            // All four PIN values must be non-empty.
            PinDataIsReady =
                (((!string.IsNullOrEmpty(Pin)) && (!string.IsNullOrEmpty(Ksi))) &&
                 (!string.IsNullOrEmpty(DeviceId))) &&
                (!string.IsNullOrEmpty(EncryptCounter));

            if (!PinDataIsReady)
            {
                OnlinePin = false;
                Pin = string.Empty;
                Ksi = string.Empty;
                DeviceId = string.Empty;
                EncryptCounter = string.Empty;
            }

            return PinDataIsReady;
        }

        private void CheckTrack1()
        {
            // Track 1 needs more than 17 characters and must contain '%', '^' and '?'.
            Track1IsReady =
                ((((!string.IsNullOrEmpty(Track1)) && (Track1.Length > 17))
                  && (Track1.IndexOf('%') != -1)) && (Track1.IndexOf('^') != -1)) &&
                (Track1.IndexOf('?') != -1);

            // An invalid track 1 is cleared, yet a debit payment still counts it as ready because
            // track 2 is enough.
            if (!Track1IsReady)
            {
                Track1 = string.Empty;
                if (PaymentType == PaymentType.Debit)
                    Track1IsReady = true;
            }
        }

        private bool CheckTrack2()
        {
            var pos = Track2.IndexOf('=');
            // Needs '=', ';' and '?', more than 11 characters and at least eight characters after
            // '='. Example: ";1234567890=2512101?" has '=' at 11 and length 20, so it passes.
            Track2IsReady =
                (((((!string.IsNullOrEmpty(Track2)) && (Track2.Length > 11)) &&
                   (Track2.Length > pos + 8)) && (pos != -1)) && (Track2.IndexOf(';') != -1)) &&
                (Track2.IndexOf('?') != -1);

            if (!Track2IsReady)
            {
                Track2 = string.Empty;
            }

            return Track2IsReady;
        }

        protected override void ProcessCardData()
        {
            // Non-EMV payments need a ready track; EMV payments need EMV track 2; non-EMV debit
            // also needs the PIN data.
            if ((!(Track1IsReady || Track2IsReady) && !EmvFlowStarted) ||
                (EmvFlowStarted && !EmvTrack2IsReady))
                return;
            if (PaymentType == PaymentType.Debit && !PinDataIsReady && !EmvFlowStarted)
                return;

            Logger.WriteToEventLog("(ecr#20) OnCardDataReceived (ProcessCardDara)", false);

            // For non-EMV payments a stored entry mode is sent as tag 9F39.
            if (!EmvPayment && !string.IsNullOrEmpty(PosEntryMode))
            {
                var tagAndValue = new Tuple<string, string, string>("9F39", "01", PosEntryMode);
                EmvData = TlvUtils.FormatTlv(new[] { tagAndValue }, false);
            }

            // Track 1 and track 2 are passed joined into one string.
            OnCardDataReceivedEvent(
                Track1 + Track2,
                Pin,
                Ksi,
                DeviceId,
                EncryptCounter,
                ContactlessPayment,
                EmvPayment,
                EmvData,
                TAKeyId,
                TAEncryptedBlock,
                IsPinBypassed);
        }

        /// <summary>
        /// Parses signature blocks if they were received
        /// </summary>
        private void ProcessSignature()
        {
            // Requests block "29.000007" plus the index in two digits, e.g. 3 remaining gives
            // "29.00000702".
            if (AmountOfSignatureBlocks > 0)
            {
                AddCommandToQueue(
                    GetVariableSignatureBlock.ToString(CommandFormat, CultureInfo.InvariantCulture) +
                    (AmountOfSignatureBlocks - 1).ToString("00"));
            }
            else
            {
                // With no width or height the blocks are read but no event is raised.
                if (_baseSignatureWidth > 0 && _baseSignatureHeight > 0)
                {
                    Logger.WriteToEventLog("(ecr#23) OnSignatureReceived (ProcessSignature)", false);
                    OnSignatureReceivedEvent(GetSignatureImage(true), GetSignatureImage(false));
                }
            }
        }

        /// <summary>
        /// Returns signature image
        /// </summary>
        /// <param name="smallVariant"></param>
        /// <returns></returns>
        private byte[] GetSignatureImage(bool smallVariant)
        {
            var width = _baseSignatureWidth;
            var height = _baseSignatureHeight;
            // The large variant is scaled, e.g. 270 x 50 at 2.0 gives 540 x 100.
            if (!smallVariant)
            {
                width = (int)Math.Round(width * _bigSignatureScaleRatio);
                height = (int)Math.Round(height * _bigSignatureScaleRatio);
            }
            if (SignatureBlocks == null || SignatureBlocks.Count == 0)
                return null;

            var ascii = string.Empty;
            foreach (var blk in SignatureBlocks)
            {
                ascii += blk;
            }
            // Blocks are joined in list order before decoding.
            return Signature.Decode3ByteAsciiSignature(ascii).GetNormalizedImage(width, height);
        }

        /// <summary>
        /// Processes a command string in order to receive the pinpad current status
        /// </summary>
        /// <param name="scommand"></param>
        private void ProcessCurrentStatus(string scommand)
        {
            // Status is the two characters after "11."; non-digits give 111. Only status 3 raises
            // the event, with the text from six characters after "11.".
            var pos = scommand.IndexOf("11.", StringComparison.Ordinal);
            if (pos == -1)
                return;

            short status;
            if (!short.TryParse(scommand.Substring(pos + 3, 2), out status))
                status = 111;

            if (status != 3) // PIN Pad is ready
                return;

            var message = scommand.Substring(pos + 6);

            Logger.WriteToEventLog("(ecr#24) OnDeviceStatusChange (ProcessCurrentStatus)", false);
            OnDeviceStatusChangeEvent((DeviceStatus)status, message);
        }

        #endregion

        #region utils methods

        /// <summary>
        /// Calculates LRC for the command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private byte CalcLRC(byte[] command)
        {
            // XOR of every byte after STX, ETX included. Example: STX "15.8" ETX gives 0x31 ^ 0x35
            // ^ 0x2E ^ 0x38 ^ 0x03 = 0x11.
            byte check = 0;
            for (var i = 1; i <= command.Length - 1; i++)
            {
                check ^= command[i];
            }
            return check;
        }

        private byte[] AddLrc(byte[] command)
        {
            // Returns a new array one byte longer; the input is left unchanged.
            var rc = new byte[command.Length + 1];
            Buffer.BlockCopy(command, 0, rc, 0, command.Length);
            rc[rc.Length - 1] = CalcLRC(command);
            return rc;
        }

        private bool CheckIsDeviceInOperation()
        {
            // Any data already received counts as alive.
            if (_deviceIsInOperation)
            {
                return true;
            }

            // With nothing queued an offline command is sent to draw a reply.
            if (GetCommandQueueCount() == 0)
            {
                SendOffline();
            }

            // Polls once per second, up to 20 times.
            for (var i = 1; !_deviceIsInOperation && i <= 20; i++)
            {
                // Check if there is any response from the pinpad for 20 seconds
                Thread.Sleep(1000);
            }
            return _deviceIsInOperation;
        }

        /// <summary>
        /// Cancels with UnexpectedData and raises the cancel event.
        /// </summary>
        protected override void CancelAndClearQueue()
        {
            CancelAndClearQueue(true);
        }
        private void CancelAndClearQueue(bool fireEvent)
        {
            CancelAndClearQueue(CancelReasons.UnexpectedData, fireEvent);
        }

        private void CancelAndClearQueue(CancelReasons reason, bool fireEvent)
        {
            lock (_commandQueueSync)
            {
                _commandQueue.Clear();
            }

            // The awaited command is gone, so the device is marked ready for the offline command
            // that follows.
            _deviceIsReady = true;

            SendOffline();

            if (fireEvent)
            {
                Logger.WriteToEventLog("(ecr#22) OnCancel (CancelAndClearQueue)");
                OnCancelEvent(reason);
            }
        }

        #endregion

        #region Methods which can be called from the app

        /// <summary>
        /// Sends the pinpad back to the loop state
        /// </summary>
        public void SendOnline()
        {
            // Frame text is "01.00000000"; its ACK does not remove it from the queue.
            Logger.WriteToEventLog("(ecr#10) SendOnline");
            ClearState();

            AddCommandToQueue(OnlineCommand.ToString(ShortCommandFormat, CultureInfo.InvariantCulture) + "00000000");
        }

        public void SendReset()
        {
            Logger.WriteToEventLog("(ecr#10) SendReset");
            ClearState();

            // Queued as "10.0" through the decimal overload.
            AddCommandToQueue(ResetCommand);
        }

        public override void SendOffline()
        {
            // Cancels any delayed offline before going offline now.
            _offlineDelayInSeconds = 0;
            _goOffline = false;

            Logger.WriteToEventLog("(ecr#11) SendOffline");
            ClearState();

            AddCommandToQueue(
                OfflineCommand.ToString(OfflineCommandFormat, CultureInfo.InvariantCulture));  // 0.0, 0.1, 0.2, 0.3, 0.4

            // Set when the command is queued, before it is sent.
            PinPadOffline = true;
        }

        public override void SendOffline(int delayInSeconds)
        {
            Logger.WriteToEventLog("(ecr#12) SendOffline(int delay)");

            // A positive delay is only scheduled and replaces any earlier one; zero or less goes
            // offline now.
            if (delayInSeconds > 0)
            {
                _goOffline = true;
                _offlineDelayInSeconds = delayInSeconds;
                return;
            }

            SendOffline();
        }

        public void SendAmount(decimal amount)
        {
            Logger.WriteToEventLog("(ecr#13) SendAmount");

            // At the default width the line shows "TRANSACTION AMOUNT:" padded to 21 characters
            // with the amount left out; other widths show the amount, e.g. "$1,234.50".
            if (DisplayCharsWidth == DefaultDisplayCharsWidth)
            {
                var amountString = "";
                var st = "TRANSACTION AMOUNT:";
                AddCommandToQueue(LineItemDisplay.ToString(CultureInfo.InvariantCulture) + st +
                                  amountString.PadLeft(DisplayCharsWidth - st.Length, ' '));
            }
            else
            {
                var amountString = "$" + amount.ToString("n", new CultureInfo("en-US"));
                AddCommandToQueue(LineItemDisplay.ToString(CultureInfo.InvariantCulture) + "TRANSACTION AMOUNT: " +
                                  amountString);
            }

            // The amount is then sent in cents, e.g. 12.34 gives "13.1234".
            var command = AmountMessage.ToString(ShortCommandFormat, CultureInfo.InvariantCulture) +
                          Convert.ToInt32(amount * 100).ToString(CultureInfo.InvariantCulture); // send amount and reset timeout
            AddCommandToQueue(command);
        }

        public void SendTotalAmount(decimal amount)
        {
            Logger.WriteToEventLog("(ecr#13) SendTotalAmount");

            // At the default width the amount is right-aligned in 21 characters, e.g. "$12.34"
            // after 15 spaces.
            if (DisplayCharsWidth == DefaultDisplayCharsWidth)
            {
                var amountString = "$" + amount.ToString("n", new CultureInfo("en-US"));
                var st = "";
                AddCommandToQueue(LineItemDisplay.ToString(CultureInfo.InvariantCulture) + st +
                                      amountString.PadLeft(DisplayCharsWidth - st.Length, ' '));
            }
            else
            {
                var amountString = "$" + amount.ToString("n", new CultureInfo("en-US"));
                AddCommandToQueue(LineItemDisplay.ToString(CultureInfo.InvariantCulture) + "TOTAL DUE: " + amountString);
            }

            var command = AmountMessage.ToString(ShortCommandFormat, CultureInfo.InvariantCulture) +
                          Convert.ToInt32(amount * 100).ToString(CultureInfo.InvariantCulture); // send amount and reset timeout
            AddCommandToQueue(command);
        }

        private void SendTransactionTypeReturn()
        {
            Logger.WriteToEventLog("(ecr#14.1) SendTransactionTypeReturn");
            // Queued as "14.03".
            AddCommandToQueue(SetReturnTransactionType);
        }

        public void StartPayment(PaymentType pType, TransactionType tType, decimal amount, bool enableEmv, bool allowEmvCards, bool sendConfig)
        {
            Logger.WriteToEventLog("(ecr#14.2) SendPayment");

            // The waited-for handle is the "queue drained" signal; if it is not set within 1 s or
            // a command still waits for its ACK, the queue is dropped and the flags are reset.
            NeedRemoveCard = false;
            Processing = false;

            // wait while pinpad is getting ready and will be online
            if(!_onlineWaitHandle.WaitOne(1000) || !_deviceIsReady)
            {
                // An ACK is still sent and pending delayed offlines are cancelled.
                lock (_commandQueueSync)
                {
                    _commandQueue.Clear();
                }
                _sendAck = true;
                _deviceIsReady = true;
                _deviceIsInOperation = false;
                _offlineDelayInSeconds = 0;
                _goOffline = false;
            }

            // Order matters: offline first, then configuration, then the restart that shows the
            // prompt and amounts.
            SendOffline();

            if (sendConfig)
            {
                SendConfig(enableEmv, allowEmvCards, pType);
            }

            // State is set before ReStartPayment, which reads the amount and the transaction type.
            TransactionAmount = amount;
            PaymentType = pType;
            TransactionType = tType;
            PrevTransactionType = tType;
            EmvFallbackCount = 0;
            ChipError = false;
            EmvToMsrFallback = false;
            PaymentStarted = true;
            AllowEmvCards = allowEmvCards;
            ReStartPayment();

            // Without EMV but with chip cards allowed, the payment type is sent at once.
            if (!enableEmv & allowEmvCards)
            {
                SendPaymentType();
            }
        }

        public void SendConfig(bool enableEmv, bool allowEmvCards, PaymentType? pType = null)
        {
            Logger.WriteToEventLog("(ecr#31) SendConfig");
            ClearState();

            // Each parameter is group, GS, index, GS, value, as in WriteConfigParam but without
            // the trailing FS.
            if (enableEmv)
            {
                AddCommandToQueue("60.05" + (char)Gs + "2" + (char)Gs + "1");
                AddCommandToQueue("60.19" + (char)Gs + "1" + (char)Gs + "1");
                // A missing payment type is treated like credit or debit.
                if (!pType.HasValue || pType == PaymentType.Credit || pType == PaymentType.Debit)
                {
                    AddCommandToQueue("60.22" + (char)Gs + "1" + (char)Gs + "1");
                    AddCommandToQueue("60.22" + (char)Gs + "2" + (char)Gs + "1");
                }
            }
            else // disable EMV
            {
                // With EMV off, the first parameter depends on whether chip cards are allowed.
                if (allowEmvCards)
                {
                    AddCommandToQueue("60.05" + (char)Gs + "2" + (char)Gs + "0");
                }
                else
                {
                    AddCommandToQueue("60.05" + (char)Gs + "2" + (char)Gs + "1");
                }
                AddCommandToQueue("60.19" + (char)Gs + "1" + (char)Gs + "0");
            }
        }

        public void SendSignatureConfig(bool enableEmv, bool allowEmvCards, PaymentType? pType = null)
        {
            Logger.WriteToEventLog("(ecr#31) SendConfig");
            ClearState();

            // Only queues a read of a configuration parameter, and only with EMV on.
            if (enableEmv)
            {
                AddCommandToQueue("61.91" + (char)Gs + "37");
            }
        }

        private void HideHint()
        {
            // Restores the normal prompt only while the hint is showing.
            if (_isHintShown == true)
            {
                ShowPrompt(false);
            }
        }

        private void Idle()
        {
            // After about 50 s idle, any fallback is cleared and the normal prompt shown.
            if (EmvToMsrFallback == true || EmvFallbackCount > 0)
            {
                EmvFallbackCount = 0;
                EmvToMsrFallback = false;
                ShowPrompt(true);
            }
        }

        private void SendPrompt(string prompt, int num)
        {
            // Example: prompt 312 gives "70.TPROMPT312,Insert, Swipe or Tap Card".
            AddCommandToQueue(UpdateScreenCommand.ToString(ShortCommandFormat, CultureInfo.InvariantCulture) + "TPROMPT" + num + "," + prompt);
        }

        private void ShowPrompt(bool showHint)
        {
            // Hiding the hint clears its flag; the fallback prompt takes precedence over the hint.
            if (showHint == false)
            {
                _isHintShown = false;
            }
            // Fallback shows "Use Mag Stripe"; otherwise the hint may replace the default.
            var prompt = "Insert, Swipe or Tap Card";
            if (EmvToMsrFallback)
            {
                prompt = "Use Mag Stripe";
            }
            else if (showHint)
            {
                OnShowHint(ref prompt);
            }
            SendPrompt(prompt, 312); // display emv prompts
            SetStatus?.Invoke(6);
        }

        private void OnShowHint(ref string prompt)
        {
            // The hint appears only after at least one chip failure.
            if (EmvFallbackCount > 0)
            {
                _isHintShown = true;
                prompt = "Insert card in chip reader";
            }
        }

        private void ReStartPayment()
        {
            // Online command, prompt, return type, amount line and total line are queued and sent
            // in this order.
            var command = OnlineCommand.ToString(ShortCommandFormat, CultureInfo.InvariantCulture) + "00000000";
            AddCommandToQueue(command);

            NeedRemoveCard = false;
            ShowPrompt(true);

            //SendTransactionTypeReturn
            if (IsCreditReturn())
            {
                SendTransactionTypeReturn();
            }

            //Send amount
            SendAmount(TransactionAmount);
            SendTotalAmount(TransactionAmount);
        }

        #region senders tran responses

        /// <summary>
        /// Sends transaction response
        /// </summary>
        /// <param name="tranResponse"></param>
        public void SendTransactionResponse(TransactionResponse tranResponse)
        {
            // Also schedules going offline 3 s after the queue empties.
            SendTransactionResponse(tranResponse, true);
        }

        public void SendTransactionResponse(TransactionResponse tranResponse, bool sendOffline)
        {
            Logger.WriteToEventLog("(ecr#15) SendTransResponse");
            // Serial and transaction number come from the last "50." message; empty strings append
            // nothing.
            var cmd = new StringBuilder();
            //The format is 
            //ERC 1 (YES or NO)ERC 2 6byte TermChrl in ascii + TexTran2 + ¦ + LocalDateAdTexTran1 + US
            //0console ZZZZZZZZ EERREEEqqqq..qqwwwwwwxxyyzz NNNNNNNNNNNN0 
            //where: qqqq..qq should be the TransactionNumber in ascii zero filled.
            //          wwwwwwxxyyzz should be the LocalDate in ascii zero filled
            //          NNNNNNNNNNNN should be the amount in ascii zero filled

            var approved = (tranResponse == TransactionResponse.Approved);
            // The field order here forms the response layout: the 50. code, status, serial, unit,
            // transaction number, A? or N?, reserved digits, date as yyMMdd, then text and FS.
            cmd.Append(AuthCommand.ToString(ShortCommandFormat, CultureInfo.InvariantCulture));  //50. Authorization response
            // Example approved text: "50.0" + serial + "0" + number + "A?100001" + date +
            // "Approved" + FS.
            cmd.Append('0');  //Confirmation Status ERC 1
            cmd.Append(TerminalSerialNumber);  //MAC
            cmd.Append('0');  //Normal termination unit number ERC 2 is ( [0to9][AtoZ] )
            cmd.Append(TransactionNumber);  //TransNumber  Associated with the contabilization and Closeserve command.
            cmd.Append(approved ? "A?" : "N?");
            cmd.Append(100001);  //Reserved for expansion
            cmd.Append(DateTime.Now.ToString("yyMMdd"));  //Transaction Date: 6 Bytes, ASCII – Fill with '0' if not used Not currently transmitted, Reserved for expansion
                                                          //TexTran2
            cmd.Append(approved ? "Approved" : "Declined");
            //The currently transmitted data ends here! Be Very careful editing anything below this line because Any 
            //Input should be added to the code above and should conform to the exact format given above!
            cmd.Append((char)Fs);

            AddCommandToQueue(cmd.ToString());
            // Offline after 3 s of empty queue.
            if (sendOffline)
            {
                SendOffline(3);
            }
        }

        public void SendEmvTransactionResponse(TransactionResponse tranResponse, string emvData = null)
        {
            // Credit and split returns answer with a "50." response instead of EMV tags.
            if (IsCreditSplitReturn())
            {
                SendTransactionResponse(tranResponse, false);
                // Unless the host was unreachable, the payment is closed and goes offline after
                // card removal.
                if(tranResponse != TransactionResponse.UnableToGoOnline)
                {
                    OfflineAfterCardRemoved = true;
                    PaymentStarted = false;
                    ChipError = false;
                }
                SendOffline(3);
                return;
            }
            Logger.WriteToEventLog("(ecr#15) SendEmvTransResponse");
            var cmd = new StringBuilder();

            // Host tags are sent in the order given by AuthResEmvTags, each as
            // "T<tag>:<len>:h<value>".
            cmd.Append("33.04.0000");
            // With no host data a fixed 8A value is sent; other responses send only FS.
            if (!string.IsNullOrEmpty(emvData))
            {
                var receivedTags = TlvUtils.ParseTlv(emvData);
                if (receivedTags.Count > 0)
                {
                    var sendingTags = TlvUtils.GetTagSequence(receivedTags, AuthResEmvTags);
                    foreach (var sendingTag in sendingTags)
                    {
                        cmd.Append((char)Fs);
                        cmd.AppendFormat("T{0}:{1}:h{2}", sendingTag.Item1, sendingTag.Item2, sendingTag.Item3);
                    }
                }
            }
            else
            {
                // Unreachable host also adds tag 9F10.
                cmd.Append((char)Fs);
                switch (tranResponse)
                {
                    case TransactionResponse.Approved:
                        cmd.Append("T8A:02:h3030");
                        break;
                    case TransactionResponse.Declined:
                        cmd.Append("T8A:02:h3035");
                        break;
                    case TransactionResponse.UnableToGoOnline:
                        cmd.Append("T8A:02:h5A33");
                        cmd.Append((char)Fs);
                        cmd.Append("T9F10:05:h0000000001");
                        break;
                    default:
                        break;
                }
            }
            AddCommandToQueue(cmd.ToString());
            // Declined host data with online PIN queues "15.0" and ends the payment.
            if (tranResponse == TransactionResponse.Declined && !string.IsNullOrEmpty(emvData) && OnlinePin)
            {
                AddCommandToQueue(15.0m);
                PaymentStarted = false;
            }
        }

        /// <summary>
        /// Sends signature request command
        /// </summary>
        public void SendSignatureRequestIfRequired(int sigwidth, int sigheight, float scaleratio)
        {
            Logger.WriteToEventLog("(ecr#16) SendSignatureRequest");
            // Nothing is sent while the card must still be removed.
            if (NeedRemoveCard)
                return;
            if (IsRequiredSignatureCapture || _forceRequestSignature)
            {
                _baseSignatureWidth = sigwidth;
                _baseSignatureHeight = sigheight;
                _bigSignatureScaleRatio = scaleratio;
                // "20." is formed with the current culture, but the quoted '.' keeps it literal.
                AddCommandToQueue(SignatureRequestCommand.ToString(ShortCommandFormat));
            }
        }

        public void SendSignatureRequest(int sigwidth, int sigheight, float scaleratio)
        {
            Logger.WriteToEventLog("(ecr#16) SendSignatureRequest");
            // Sends unconditionally and stores the sizes used by ProcessSignature.
            _baseSignatureWidth = sigwidth;
            _baseSignatureHeight = sigheight;
            _bigSignatureScaleRatio = scaleratio;
            AddCommandToQueue(SignatureRequestCommand.ToString(ShortCommandFormat));
        }

        public void SendDisplayCustomFormRequest(string formName)
        {
            Logger.WriteToEventLog("(ecr#24) SendDisplayCustomFormRequest");
            // DisplayCustomForm is 24, sent as "24." followed by the form name
            // in upper case.
            AddCommandToQueue(DisplayCustomForm.ToString(ShortCommandFormat) + formName.ToUpper());
        }

        public void SendSsnInputRequest()
        {
            SendClearDisplay();
            Logger.WriteToEventLog("(ecr#24) SendSSNInputRequest");
            // Clears the display first; the frame text becomes "21.00010205input.K3Z".
            AddCommandToQueue(SsnInputRequest.ToString(LongCommandFormat, CultureInfo.InvariantCulture) + "input.K3Z");
        }

        public void SendStopSignatureCaptureProcess()
        {
            SendClearDisplay();
            Logger.WriteToEventLog("(ecr#17) SendStopSignatureCaptureProcess");
            // "50." messages are ignored until the next message passes the trailing checks.
            AllowedToProcessCommand50 = false;
            AddCommandToQueue(SoftResetCancelSigCapture);
        }

        public void SendClearDisplay()
        {
            // Queued as "15.8".
            AddCommandToQueue(ClearDisplayCommand);
        }

        #endregion

        /// <summary>
        /// Sends a command to the pinpad device
        /// </summary>
        /// <param name="code"></param>
        public void SendCommand(decimal code)
        {
            // Example: 29.00000406m is sent as "29.00000406".
            SendCommand(code.ToString(CommandFormat, CultureInfo.InvariantCulture));
        }

        public void SendCommand(string strCommand)
        {
            Logger.WriteToEventLog("(ecr#25) SendCommand");
            // ClearState runs before queueing.
            ClearState();

            AddCommandToQueue(strCommand);
        }

        public void SendCommand(byte[] command)
        {
            Logger.WriteToEventLog("(ecr#26) SendCommand");
            ClearState();

            AddCommandToQueue(command);
        }

        public void CancelOperation(bool stop)
        {
            // Clears the queue and goes offline without raising the cancel event.
            CancelAndClearQueue(false);
            if (stop)
                PaymentStarted = false;
        }

        #endregion

        protected override void ClosePort()
        {
            // Port must not be null here.
            Port.Close();
        }

        public override bool IsPortOpen
        {
            // False after Disconnect, which nulls the port.
            get { return Port != null && Port.IsOpen; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Utils;

namespace QUAVONIX.Shell.Terminal.IngenicoApi
{
    /// <summary>
    /// Base for a card-reader link. Subclasses own the port; this class turns chip, swipe and PIN
    /// data into card fields and a CardResponse, and raises the events the sales screen listens to.
    /// </summary>
    public abstract class IngenicoApiBase
    {
        protected const string DefaultEmvTerminalCapabilities = "E0F8C8";
        protected const string NoCvmEmvTerminalCapabilities = "E008C8";
        protected const byte ACK = 6;
        protected const byte NAK = 21;
        protected const byte STX = 2;
        protected const byte ETX = 3;
        protected const byte Fs = 28;
        protected const byte Gs = 29;

        protected readonly Dictionary<string, TerminalCapability> _emvTerminalCapabilitiesCredit;
        protected readonly Dictionary<string, TerminalCapability> _emvTerminalCapabilitiesDebit;

        private bool _processing;
        protected string AccountNumber;
        protected bool IsUSCommonDebitMessageAdded;
        protected bool IsPinCanBeBypassed;
        protected bool AllowEmvCards;

        protected int AmountOfSignatureBlocks;

        protected bool ChipError;
        protected bool ContactlessPayment;
        protected string DeviceId;

        protected string EmvData;
        protected int EmvFallbackCount;

        protected bool EmvIsRequiredSignature;

        protected bool ForceEmvIsRequiredSignature;

        protected bool EmvPayment;
        protected bool EmvToMsrFallback;
        protected bool EmvTrack2IsReady;

        protected string EncryptCounter;

        protected string Ksi;
        protected bool OfflineAfterCardRemoved;

        protected bool OnlinePin;

        protected bool PaymentStarted;
        protected string Pin;
        protected bool PinDataIsReady;
        protected string PosEntryMode;
        protected string TAKeyId;
        protected string TAEncryptedBlock;

        protected bool IsPinBypassed;
        protected EventWaitHandle ResponseWaitHandle;

        protected List<string> SignatureBlocks;

        protected string TerminalSerialNumber;

        protected string Track1;
        protected bool Track1IsReady;

        protected string Track2;

        protected string Track3;

        protected bool Track2IsReady;

        protected decimal TransactionAmount;
        protected string TransactionNumber;

        /// <summary>
        /// Filled once by the static constructor of a Debug build and then only read. It is keyed by
        /// the account digits taken from Track2; a hit replaces the PIN block passed to ParsePinBlock.
        /// </summary>
        private static readonly Dictionary<string, string> _pinData;
        protected static int[] AuthResEmvTags = { 0x8A, 0x71, 0x72, 0x91, 0x9F36 };

        private TransactionType _transactionType = TransactionType.Undefined;
        protected bool AllowedToProcessCommand50 = true;
        protected TransactionType PrevTransactionType = TransactionType.Undefined;
        protected string CardNumber = string.Empty;

        static IngenicoApiBase()
        {
            _pinData = new Dictionary<string, string>();
#if DEBUG
            try
            {
                // Only a Debug build reads the file, so a released build always keeps the card's
                // own PIN block. The file is looked for next to the first module of this
                // assembly. If the directory name is null, Path.Combine falls back to a relative
                // "PinData.txt".
                var pinDataFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) ?? string.Empty, "PinData.txt");
                if (File.Exists(pinDataFile))
                {
                    foreach (var line in File.ReadAllLines(pinDataFile))
                    {
                        if (string.IsNullOrEmpty(line))
                            continue;
                        // Only lines with exactly one '=' are kept. A line whose value itself
                        // holds '=' is skipped without a message.
                        var parts = line.Split('=');
                        if (parts.Length == 2)
                            _pinData.Add(parts[0], parts[1]);
                    }
                }
            }
            catch
            {
                // Any read or parse failure leaves the table empty, which turns the PIN lookup
                // off.
                _pinData.Clear();
            }
#endif
        }

        protected IngenicoApiBase()
        {
            _emvTerminalCapabilitiesCredit = new Dictionary<string, TerminalCapability>();
            _emvTerminalCapabilitiesDebit = new Dictionary<string, TerminalCapability>();
            // Manual reset: once OnAc2Received sets the handle it stays signalled until a subclass
            // resets it, so a later WaitResponse would return at once.
            ResponseWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        public bool SupportsSignatureCapture { get; protected set; }
        public bool CardInserted { get; set; }

        public bool PinPadOffline { get; set; }

        /// <summary>
        /// True means the screen must collect a signature. The checks run in priority order:
        /// without capture support the answer is always false, a credit return always asks, an EMV
        /// flow follows the card's CVM result, and anything else asks for credit only.
        /// </summary>
        public bool IsRequiredSignatureCapture
        {
            get
            {
                if (!SupportsSignatureCapture)
                    return false;

                // Return should always be required for Split Return
                if (IsCreditSplitReturn())
                    return true;

                if (EmvFlowStarted)
                    return EmvIsRequiredSignature;

                return PaymentType == PaymentType.Credit;
            }
        }

        public Dictionary<string, TerminalCapability> EmvTerminalCapabilitiesCredit
        {
            get { return _emvTerminalCapabilitiesCredit; }
        }

        public Dictionary<string, TerminalCapability> EmvTerminalCapabilitiesDebit
        {
            get { return _emvTerminalCapabilitiesDebit; }
        }

        public bool Processing
        {
            get { return _processing; }
            set
            {
                _processing = value;
                // Subclasses hear every assignment through SetProcessing, even when the value is
                // unchanged.
                SetProcessing(value);
            }
        }

        protected virtual void SetProcessing(bool value) {}

        public bool NeedRemoveCard { get; protected set; }

        public bool EmvFlowStarted { get; protected set; }

        public PaymentType PaymentType { get; set; }

        public TransactionType TransactionType
        {
            get { return _transactionType; }
            protected set { _transactionType = value; }
        }

        public TransactionResponse CardResponse { get; protected set; }

        public virtual bool IsPortOpen
        {
            get { return true; }
        }


        #region Events

        public event CardDataReceived OnCardDataReceived;

        public event SignatureReceived OnSignatureReceived;

        public event DeviceStatusChanged OnDeviceStatusChange;

        public event TransactionCanceled OnCancel;

        public event DeviceCommandReceived OnDeviceCommandReceived;

        public event EmvFallback OnEmvFallback;

        public event SsnReceived OnSsnReceived;

        #endregion

        /// <summary>
        /// OnDeviceCommandReceived, OnEmvFallback and OnSsnReceived are left subscribed.
        /// </summary>
        protected void ClearEvents()
        {
            OnCardDataReceived = null;
            OnSignatureReceived = null;
            OnCancel = null;
            OnDeviceStatusChange = null;
        }

        #region EMV

        protected List<Tuple<string, string, string>> Emv3302ReceivedTags { get; set; }

        /// <summary>
        /// Each tuple is (tag, length in hex, value). Serial number and counter are reset first, so
        /// a missing tag gives an empty string rather than the previous card's value.
        /// </summary>
        protected void ProcessEmvTags(List<Tuple<string, string, string>> emvTags)
        {
            TerminalSerialNumber = "";
            var item = emvTags.FirstOrDefault(ii => ii.Item1 == "9F1E");
            if (item != null)
                TerminalSerialNumber = item.Item3;
            TransactionNumber = "";
            var item1 = emvTags.FirstOrDefault(ii => ii.Item1 == "9F36");
            if (item1 != null)
                TransactionNumber = item1.Item3;
            // The signature flag starts from the forced setting; a signature CVM can only turn it
            // on, never off.
            EmvIsRequiredSignature = ForceEmvIsRequiredSignature;
            var cvmIsOnDevice = false;
            var tagCvm = emvTags.FirstOrDefault(a => a.Item1 == "9F34");
            int cvmResults;
            // Only the first byte of 9F34 is read, and bits 6 and 7 are masked off with 0x3F
            // before it is compared. For example, 0x5E & 0x3F = 0x1E, which sets the signature
            // flag; 0x42 & 0x3F = 0x02, which sets the online PIN flag.
            if ((tagCvm != null) && int.TryParse(tagCvm.Item3.Substring(0, 2), NumberStyles.HexNumber, null, out cvmResults))
            {
                if (((cvmResults & 0x3F) == 0x1E)) 
                    EmvIsRequiredSignature = true;
                if (((cvmResults & 0x3F) >= 0x01) && ((cvmResults & 0x3F) <= 0x05))
                    cvmIsOnDevice = true;
                if ((cvmResults & 0x3F) == 0x02)
                    OnlinePin = true;
            }
            var tag57 = emvTags.FirstOrDefault(a => a.Item1 == "57");
            if (tag57 != null)
            {
                // A Track2 that is already set, for example from a swipe, wins over the chip's tag
                // 57.
                if (string.IsNullOrEmpty(Track2))
                {
                    var strLen = tag57.Item2;
                    if (!string.IsNullOrEmpty(strLen))
                    {
                        // The length is in bytes and the value is hex text, so 0x13 = 19 bytes
                        // gives 38 characters. If the value is shorter than that, Substring
                        // throws.
                        int len = int.Parse(strLen, NumberStyles.HexNumber);
                        Track2 = Tag57ToTrack2(tag57.Item3.Substring(0, len*2));
                    }
                }
            }

            var tag99 = emvTags.FirstOrDefault(a => a.Item1 == "99");
            if (tag99 != null)
            {
                if (OnlinePin && !string.IsNullOrEmpty(tag99.Item2))
                    ParsePinBlock(tag99.Item3);
            }

            // For debit with a CVM handled on the device and no PIN captured, an all-F block fills
            // Pin, Ksi, DeviceId and EncryptCounter with placeholder fields. Because Pin is all F,
            // OnlinePin is not set.
            if (cvmIsOnDevice && String.IsNullOrEmpty(Pin) && PaymentType == PaymentType.Debit)
                ParsePinBlock("FFFFFFFFFFFFFFFF00000000000000000000");
            EmvPayment = EmvFlowStarted;
            EmvData = TlvUtils.FormatTlv(emvTags);
            // Without Track2 the card cannot be processed, so the queue is cancelled instead.
            if (CheckEmvTrack2())
                ProcessCardData();
            else
                CancelAndClearQueue();
        }

        protected bool CheckEmvTrack2()
        {
            EmvTrack2IsReady = !string.IsNullOrEmpty(Track2);

            if (!EmvTrack2IsReady)
                Track2 = string.Empty;
            return EmvTrack2IsReady;
        }

        protected void ParsePinBlock(string pinBlock)
        { 
            // When the account number is found in PinData.txt (read by a Debug build only), the
            // stored block replaces the card's block before the length check below.
            if ((_pinData.Count > 0) && (Track2 != null))
            {
                var secondSeparatorIndex = Track2.IndexOf('=');
                if (secondSeparatorIndex > 1)
                {
                    // Skips the start sentinel at index 0 and keeps the digits up to the first
                    // '='. For example, ";4111=2512?" gives "4111".
                    var pinKey = Track2.Substring(1, secondSeparatorIndex - 1);
                    string pin;
                    if (_pinData.TryGetValue(pinKey, out pin))
                        pinBlock = pin;
                }
            }
            // A block must be exactly 36 characters: 16 for the PIN, 10 for the KSI, 5 for the
            // device id and 5 for the counter. Any other length leaves the earlier PIN fields
            // untouched.
            if ((pinBlock == null) || (pinBlock.Length != 36))
                return;
            Pin = pinBlock.Substring(0, 16);
            Ksi = pinBlock.Substring(16, 10);
            DeviceId = pinBlock.Substring(26, 5);
            EncryptCounter = pinBlock.Substring(31, 5);

            if (Pin != "FFFFFFFFFFFFFFFF")
                OnlinePin = true;
        }

        /// <summary>
        /// Handles the card's final answer. An error code maps to a cancel reason and fallback
        /// state; otherwise tag 8A decides the response.
        /// </summary>
        public virtual void OnAc2Received(string scommand)
        {
            var emvCardData = scommand.Split(new [] { (char)Fs }, StringSplitOptions.RemoveEmptyEntries);

            string castOrStandIn = GetConfirmationResponseCode(emvCardData);
            string errorResponseCode = GetErrorResponseCode(emvCardData);
            if (!string.IsNullOrEmpty(errorResponseCode))
            {
                switch (errorResponseCode)
                {
                    case "CDIV":
                        ChipError = true;
                        PosEntryMode = "80";
                        ++EmvFallbackCount;
                        break;
                    case "CNSUP":
                        ChipError = true;
                        EmvToMsrFallback = true;
                        break;
                    case "CABLK":
                        ChipError = true;
                        EmvFallbackCount = 0;
                        EmvToMsrFallback = false;
                        CardResponse = TransactionResponse.Declined;
                        OnCancelEvent(CancelReasons.CardBlocked, string.Empty);
                        break;
                    case "CRPRE":
                        ChipError = false;
                        EmvFallbackCount = 0;
                        EmvToMsrFallback = false;
                        CardResponse = TransactionResponse.Declined;
                        OnCancelEvent(CancelReasons.CardRemoved, string.Empty);
                        break;
                    case "ARRT":
                        ChipError = true;
                        EmvFallbackCount = 0;
                        EmvToMsrFallback = false;
                        if (!Processing)
                        {
                            CardResponse = TransactionResponse.Declined;
                            OnCancelEvent(CancelReasons.UserAction, string.Empty);
                        }
                        break;
                    // A cancel that arrives with no transaction in progress only asks for the card
                    // to be removed. No decline is set and no event is raised.
                    case "CAN":
                        if (TransactionType == TransactionType.Undefined && PaymentType == PaymentType.Undefined)
                        {
                            NeedRemoveCard = true;
                            break;
                        }
                        ChipError = true;
                        EmvFallbackCount = 0;
                        EmvToMsrFallback = false;
                        CardResponse = TransactionResponse.Declined;
                        OnCancelEvent(CancelReasons.UserAction, string.Empty);
                        break;
                    default:
                        ChipError = false;
                        EmvFallbackCount = 0;
                        EmvToMsrFallback = false;
                        CardResponse = TransactionResponse.Declined;
                        OnCancelEvent(CancelReasons.UnexpectedError, string.Empty);
                        break;
                }
            }
            else
            {
                // A credit return is approved without reading the tags. This path returns before
                // ResponseWaitHandle.Set, but WaitResponse short-circuits for these returns
                // anyway.
                if (IsCreditSplitReturn())
                {
                    CardResponse = TransactionResponse.Approved;
                    OfflineAfterCardRemoved = false;
                    return;
                }
                else
                {
                    var tags = ParseEmvTags(emvCardData);
                    EmvData = TlvUtils.FormatTlv(tags);
                    var item = tags.FirstOrDefault(x => x.Item1 == "8A");
                    if (item != null && item.Item3 != null)
                    {
                        switch (item.Item3)
                        {
                            // Both forms of the approval code are accepted: "00" as plain text and
                            // "3030" as its hex-encoded ASCII. The value of D1003 then decides
                            // between Approved and Offline.
                            case "00":
                            case "3030":
                            CardResponse = castOrStandIn == "A" ? TransactionResponse.Approved : TransactionResponse.Offline;
                            break;
                            default:
                            CardResponse = TransactionResponse.Declined;
                            break;
                        }
                    }
                    else
                        CardResponse = TransactionResponse.Declined;
                    OfflineAfterCardRemoved = true;
                }
            }
            // Also reached after the error branch, so a waiting WaitResponse wakes for declines as
            // well.
            ResponseWaitHandle.Set();
        }

        /// <summary>
        /// Returns the text after the one-character prefix in the third ':'-separated field of
        /// D1003. When the field is missing the result defaults to "A", which means approved.
        /// </summary>
        private static string GetConfirmationResponseCode(string[] emvCardData)
        {
            var confirmationResponseCode = emvCardData.FirstOrDefault(x => x.StartsWith("D1003"));
            if (confirmationResponseCode != null)
            {
                var tmp = confirmationResponseCode.Split(':');
                if (tmp.Length > 2)
                    return tmp[2].Substring(1);
            }
            // Note that "A" is returned only when D1003 is missing or has fewer than three fields.
            // A present but empty value makes Substring throw.
            return "A"; 
        }

        /// <summary>
        /// An error code is read only when the confirmation value is "E".
        /// </summary>
        private static string GetErrorResponseCode(string[] emvCardData)
        {
            if (GetConfirmationResponseCode(emvCardData) == "E")
            {
                var errorResponseCode = emvCardData.FirstOrDefault(x => x.StartsWith("D1010"));
                if (errorResponseCode != null)
                {
                    var tmp = errorResponseCode.Split(':');
                    if (tmp.Length > 2)
                        return tmp[2].Substring(1);
                }
            }
            return null;
        }

        public virtual void WaitResponse()
        {
            if (IsCreditSplitReturn())
            {
                CardResponse = TransactionResponse.Approved;
                return;
            }
            if (!IsPortOpen)
            {
                CardResponse = TransactionResponse.Declined;
                return;
            }
            // Fifteen seconds with no answer closes the port and declines the transaction.
            if (!ResponseWaitHandle.WaitOne(TimeSpan.FromSeconds(15)))
            {
                ClosePort();
                CardResponse = TransactionResponse.Declined;
            }
        }

        /// <summary>
        /// Fallback is refused when there is no account number or no subscriber. Otherwise the
        /// subscriber's cancel flag decides.
        /// </summary>
        protected bool AllowedEmvFallback(string accNum)
        {
            if (string.IsNullOrEmpty(accNum)) 
                return false;
            bool cancel;
            OnEmvFallbackEvent(accNum, out cancel);
            return !cancel;
        }

        #endregion

        protected void ClearCardData()
        {
            Track1 = string.Empty;
            Track2 = string.Empty;
            CardNumber = string.Empty;

            OnlinePin = false;
            Pin = string.Empty;
            Ksi = string.Empty;
            DeviceId = string.Empty;
            EncryptCounter = string.Empty;
            EmvData = string.Empty;
            EmvPayment = false;
            PinDataIsReady = false;
            Track1IsReady = false;
            Track2IsReady = false;
            TerminalSerialNumber = string.Empty;
            TransactionNumber = string.Empty;
            AmountOfSignatureBlocks = 0;
            if (SignatureBlocks != null)
                SignatureBlocks.Clear();
            EmvIsRequiredSignature = false;
            AllowedToProcessCommand50 = true;
            ContactlessPayment = false;
            TAKeyId = null;
            TAEncryptedBlock = null;
            IsPinBypassed = false;
            IsUSCommonDebitMessageAdded = false;
            IsPinCanBeBypassed = false;
        }

        /// <summary>
        /// Order matters here: the type is saved into PrevTransactionType before it is reset.
        /// </summary>
        protected void ClearState()
        {
            ClearCardData();
            EmvPayment = false;

            PrevTransactionType = TransactionType;
            TransactionType = TransactionType.Undefined;
            PaymentType = PaymentType.Undefined;
            EmvFlowStarted = false;
        }

        protected virtual void ClosePort() {}

        protected virtual void CancelAndClearQueue() {}

        protected virtual void ProcessCardData() {}

        protected bool IsCreditSplitReturn()
        {
            return (TransactionType == TransactionType.Return || TransactionType == TransactionType.SplitReturn) && 
                PaymentType == PaymentType.Credit;
        }

        protected bool IsCreditReturn()
        {
            return (TransactionType == TransactionType.Return) &&
                PaymentType == PaymentType.Credit;
        }

        protected void OnCancelEvent(CancelReasons reason, string comment = "")
        {
            if (null != OnCancel)
                OnCancel(reason, comment);
        }

        protected void OnDeviceStatusChangeEvent(DeviceStatus deviceStatus, string msg)
        {
            if (null != OnDeviceStatusChange)
                OnDeviceStatusChange(deviceStatus, msg);
        }

        protected void OnSignatureReceivedEvent(byte[] image, byte[] bigImage)
        {
            if (null != OnSignatureReceived)
                OnSignatureReceived(image, bigImage);
        }

        protected void OnCardDataReceivedEvent(string swipeString, string pin, string ksi, string deviceId, string encryptCounter,
            bool cless, bool emvPayment, string emvData, string taKeyId, string taEncryptedBlock, bool isPinBypassed)
        {
            if (null != OnCardDataReceived)
                OnCardDataReceived(swipeString, pin, ksi, deviceId, encryptCounter, cless, emvPayment, emvData,
                    taKeyId, taEncryptedBlock, isPinBypassed);
        }

        protected void OnSsnReceivedEvent(string input)
        {            
            if (null != OnSsnReceived)
                OnSsnReceived(input);
        }    

        protected void OnDeviceCommandReceivedEvent(int commandNum, byte[] bcommand)
        {
            if (null != OnDeviceCommandReceived)
            {
                var scommand = ParseCommandArgs(bcommand);
                OnDeviceCommandReceived(commandNum, scommand);
            }
        }

        protected void OnEmvFallbackEvent(string accNum, out bool cancel)
        {
            if (null != OnEmvFallback)
                OnEmvFallback(accNum, out cancel);
            else
                cancel = true;
        }

        /// <summary>
        /// Text before the first FS is dropped, and so is any text after the last FS. For example,
        /// "X&lt;FS&gt;a&lt;FS&gt;b&lt;FS&gt;" gives ["a", "b"]. bPos &gt; 0 is true after any FS,
        /// because bPos becomes i + 1.
        /// </summary>
        private string[] ParseCommandArgs(byte[] bcommand)
        {
            int bPos = -1;
            var list = new List<string>();
            for (int i = 0; i < bcommand.Length; ++i)
            {
                if (bcommand[i] != Fs)
                    continue;
                if (bPos > 0)
                    list.Add(Encoding.ASCII.GetString(bcommand, bPos, i - bPos));
                bPos = i + 1;
            }
            return list.ToArray();
        }

        /// <summary>
        /// The hex padding 'F' is dropped, the value is capped at 37 characters, the separator 'D'
        /// becomes '=', and the ';' and '?' sentinels are added. For example, "4111D2512F" becomes
        /// ";4111=2512?".
        /// </summary>
        protected static string Tag57ToTrack2(string val)
        {
            if (val.EndsWith("F"))
                val = val.Substring(0, val.Length - 1);
            if (val.Length == 38)
                val = val.Substring(0, 37);
            return ";" + val.Replace('D', '=') + "?";
        }

        public static List<Tuple<string, string, string>> ParseEmvTags(string str, bool usCommonDebit = false)
        {
            return ParseEmvTags(str.Split(new [] { (char)Fs }, StringSplitOptions.RemoveEmptyEntries), usCommonDebit);
        }

        /// <summary>
        /// A field has the form "&lt;prefix&gt;&lt;tag&gt;:&lt;len&gt;:&lt;kind&gt;&lt;value&gt;".
        /// The first character of the tag and of the value are dropped, and any ':' inside the
        /// value is put back. Fields beginning with T are kept, and D fields are also kept when
        /// usCommonDebit is set.
        /// </summary>
        protected static List<Tuple<string, string, string>> ParseEmvTags(string[] emvCardData, bool usCommonDebit = false)
        {
            var tags = new List<Tuple<string, string, string>>();
            foreach (var x in emvCardData)
            {
                var fields = x.Split(':');
                if (fields.Length < 3)
                    continue;
                if (!usCommonDebit && !fields[0].StartsWith("T"))
                    continue;
                if (usCommonDebit && !fields[0].StartsWith("T") && !fields[0].StartsWith("D"))
                    continue;
                var v = fields[2].Substring(1);
                for (var i = 3; i < fields.Length; ++i)
                {
                    v += ":" + fields[i];
                }
                var tag = new Tuple<string, string, string>(fields[0].Substring(1), fields[1], v);
                tags.Add(tag);
            }
            return tags;
        }

        public abstract void SendOffline();

        public abstract void SendOffline(int delayInSeconds);

        public virtual void Wait4Processing() {}
    }
}

/*
 * Wraps four OPOS control objects (a line display, a magnetic stripe reader, a PIN pad and a
 * signature capture device) behind a static facade that reports results as integer status codes.
 * Each control object is created on first access to its property; if creation throws, NotInit
 * records the failure and Healthy stays false, so most public methods return InitErrCode at once.
 * Ready brings every device in AllTypes up through Open, Claim and Enable, plus EMV config upload
 * and RSA key injection for the reader; ReleaseAll takes them down in the same order. Prompts,
 * forms and device properties are driven through DirectIO calls on the reader, and the On...
 * methods pass control-object events on to static events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography;
using FW.Helper;
using OposLineDisplay_CCO;
using OposMSR_CCO;
using OposPINPad_CCO;
using OposSigCap_CCO;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public static partial class IngenicoPa
    {
        #region --  Definitions  -----------------------------------------------

        /// <summary>
        /// Status codes returned alongside raw OPOS results; EReady is 0, and Status turns most of
        /// them into user-facing text.
        /// </summary>
        public const int EFailure = 999;
        public const int ENotEnabled = 991;
        public const int EnoUia = 997;
        public const int ENotClaimed = 103;
        public const int ENotInit = 998;

        public const int EClaimed = 102;
        public const int EClosed = 101;
        public const int EOpened = 100;

        public const int EOffLine = 108;

        public const int ENoDevice = 111;
        public const int EKeys = 112;
        public const int ENoKeys = 992;

        public const int EBadProfile = 109;

        /// <summary>
        /// Zero means success both for these codes and for the OPOS result codes passed through
        /// unchanged, so callers can test any result against EReady.
        /// </summary>
        public const int EReady = 0;

        /// <summary>
        /// Codes above 1000 come from the EMV config upload and the profile checks in Open.
        /// UploadingEmvConfig is returned after a fresh upload, and Up treats it as a failure of
        /// Open.
        /// </summary>
        public const int ECannotUploadEmvConfig = 1001;
        public const int UploadingEmvConfig = 1002;
        public const int EEmptyProfileName = 1003;
        public const int EBadProfileName = 1004;
        public const int EWrongJposFile = 1005;

        /// <summary>
        /// Device name passed to Open for the line display, PIN pad and signature capture; the
        /// reader opens by profile name instead.
        /// </summary>
        public const string DeviceName = "iSC250";

        #endregion
        #region --  Точки входа  -----------------------------------------------

        /// <summary>
        /// Only PublicKey and SigKeys are read in this code, as the inputs to
        /// Crypto.GetKeyInjection when FindRsaKeys looks for a key the reader accepts.
        /// </summary>
        public static string PublicKey { get; set; }
        public static string PrivateKey { get; set; }

        public static List<string> SigKeys { get; set; }

        /// <summary>
        /// Swipe prompt chosen by the EMV and contactless flags, e.g. EnableEmv true with
        /// contactless gives "Insert, Swipe or Tap Card", and both false gives "Please Swipe card".
        /// Reading it can query the device through SupportContactless.
        /// </summary>
        public static string PleaseSwipe
        {
            get
            {
                if (EnableEmv)
                {
                    if (SupportContactless)
                    {
                        return "Insert, Swipe or Tap Card";
                    }
                    return "Insert or Swipe Card";
                }
                return "Please Swipe card" + (SupportContactless ? " or Tap" : "");
            }
        }

        /// <summary>
        /// Milliseconds; ShowResponse also uses it as the time a response message stays on screen
        /// before the alternate prompt returns.
        /// </summary>
        public const int ClaimTimeout = 3000;

        /// <summary>
        /// Set only by NotInit, so it is ENotInit whenever a control object failed to construct;
        /// until then it keeps its default of 0.
        /// </summary>
        public static int InitErrCode { get; private set; }
        public static string InitErrText { get; private set; }
        
        /// <summary>
        /// Reading this calls each device getter in turn and stops at the first null, so the first
        /// read also creates the control objects. It can only be false after a constructor threw,
        /// which means InitErrCode is ENotInit at that point.
        /// </summary>
        public static bool Healthy
        {
            get
            {
                return LineDisplay != null && Msr != null && PinPad != null && SigCap != null;
            }
        }

        /// <summary>
        /// Volatile because ShowResponse resets and reads it on a background thread while other
        /// callers set it to show that a new flow has started.
        /// </summary>
        private static volatile bool _flowStarted;

        public static bool FlowStarted
        {
            get { return _flowStarted; }
            set { _flowStarted = value; }
        }

        private static volatile bool _enableEmv;

        public static bool EnableEmv
        {
            get { return _enableEmv; }
            set { _enableEmv = value; }
        }
        
        /// <summary>
        /// Created once and cached; a failed construction leaves the field null, so every later
        /// access tries again and calls NotInit again.
        /// </summary>
        private static OPOSLineDisplay _lineDisplay = null;

        public static OPOSLineDisplay LineDisplay
        {
            get
            {
                if (_lineDisplay != null) return _lineDisplay;

                try { return _lineDisplay = new OPOSLineDisplayClass(); }
                catch (Exception) { NotInit(); }

                return null;
               
            }
        }
        
        /// <summary>
        /// The device's CLESS property is cached only once a non-empty value comes back; an empty
        /// reply (e.g. device not healthy) is not cached, so the next read queries again.
        /// </summary>
        private static string _supportContactless = "";

        public static bool SupportContactless
        {
            get
            {
                if (string.IsNullOrEmpty(_supportContactless))
                {
                    _supportContactless = GetAProp("CLESS").Trim();
                }
                // Only the exact text "1" counts as contactless support; any other value,
                // including empty, means no.
                return _supportContactless == "1";
            }
        }

        /// <summary>
        /// Cached the same way as the contactless flag, from the APP_VERS property; it stays empty
        /// and is re-queried while the device cannot report it.
        /// </summary>
        private static string _firmwareVersion;

        public static string FirmwareVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_firmwareVersion))
                {
                    _firmwareVersion = GetAProp("APP_VERS").Trim();
                }
                return _firmwareVersion;
            }
        }

        /// <summary>
        /// The reader object is also reached through _msr directly in DirectIO helpers below, so
        /// those need this getter to have run first (Healthy does that).
        /// </summary>
        private static OPOSMSR _msr = null;

        public static OPOSMSR Msr
        {
            get
            {
                if (_msr != null) return _msr;
                
                try { return _msr = new OPOSMSRClass(); }
                catch (Exception) { NotInit(); }

                return null;
            }
        }

        private static OPOSPINPad _pinPad = null;

        public static OPOSPINPad PinPad
        {
            get
            {
                if (_pinPad != null) return _pinPad; 
                
                try { return _pinPad = new OPOSPINPadClass(); }
                catch (Exception) { NotInit(); }

                return null;
            }
        }

        private static OPOSSigCap _sigCap = null;

        public static OPOSSigCap SigCap
        {
            get
            {
                if (_sigCap != null) return _sigCap; 

                try { return _sigCap = new OPOSSigCapClass(); }
                catch (Exception) { NotInit(); }

                return null;
            }
        }

        /// <summary>
        /// Invoked by Ready after all devices are up; Ready also treats a null value as the device
        /// being in no UIA mode and returns EnoUia.
        /// </summary>
        public static Action OnSubscribe { get; set; }

        public static string TranzInfo { get; set; }
        
        public static event StatusUpdateEvent DeviceStatusUpdated;
        /// <summary>
        /// Each On... method below forwards a control-object event to the matching static event,
        /// and does nothing when no handler is attached.
        /// </summary>
        public static void OnStatusUpdate(int status)
        {
            if (DeviceStatusUpdated != null) DeviceStatusUpdated(status);
        }

        public static event StatusUpdateEvent LineDisplayStatusUpdated;
        public static void OnLineDisplayStatusUpdated(int status)
        {
            if (LineDisplayStatusUpdated != null) LineDisplayStatusUpdated(status);
        }

        public static event StatusUpdateEvent MsrStatusUpdated;
        public static void OnMsrStatusUpdated(int status)
        {
            if (MsrStatusUpdated != null) MsrStatusUpdated(status);
        }

        public static event StatusUpdateEvent PinPadStatusUpdated;
        public static void OnPinPadStatusUpdated(int status)
        {
            if (PinPadStatusUpdated != null) PinPadStatusUpdated(status);
        }

        public static event StatusUpdateEvent SigCapStatusUpdated;
        public static void OnSigCapStatusUpdated(int status)
        {
            if (SigCapStatusUpdated != null) SigCapStatusUpdated(status);
        }

        public static event StatusUpdateEvent DataRecieved;
        public static void OnDataRecieved(int status)
        {
            if (DataRecieved != null) DataRecieved(status);
        }

        public static event StatusUpdateEvent MsrDataRecieved;
        /// <summary>
        /// OPOS clears DataEventEnabled after it delivers a data event, so it is set back before
        /// forwarding to let the next card read raise another event.
        /// </summary>
        public static void OnMsrDataRecieved(int status)
        {
            Msr.DataEventEnabled = true;
            if (MsrDataRecieved != null) MsrDataRecieved(status);
        }

        public static event StatusUpdateEvent PinPadDataRecieved;
        public static void OnPinPadDataRecieved(int status)
        {
            if (PinPadDataRecieved != null) PinPadDataRecieved(status);
        }

        public static event StatusUpdateEvent SigCapDataRecieved;
        public static void OnSigCapDataRecieved(int status)
        {
            if (SigCapDataRecieved != null) SigCapDataRecieved(status);
        }

        public static event DirectIoEvent DirectIoHappened;
        public static void OnDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            if (DirectIoHappened != null) DirectIoHappened(eventnumber, ref pdata, ref pstring);
        }

        public static event DirectIoEvent LineDisplayDirectIoHappened;
        public static void OnLineDisplayDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            if (LineDisplayDirectIoHappened != null) LineDisplayDirectIoHappened(eventnumber, ref pdata, ref pstring);
        }

        public static event DirectIoEvent MsrDirectIoHappened;
        /// <summary>
        /// Re-enables reader data events for the same reason as OnMsrDataRecieved, since a DirectIO
        /// event may arrive during a card read.
        /// </summary>
        public static void OnMsrDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            Msr.DataEventEnabled = true;
            if (MsrDirectIoHappened != null) MsrDirectIoHappened(eventnumber, ref pdata, ref pstring);
        }

        public static event DirectIoEvent PinPadDirectIoHappened;
        public static void OnPinPadDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            if (PinPadDirectIoHappened != null) PinPadDirectIoHappened(eventnumber, ref pdata, ref pstring);
        }

        public static event DirectIoEvent SigCapDirectIoHappened;
        public static void OnSigCapDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            if (SigCapDirectIoHappened != null) SigCapDirectIoHappened(eventnumber, ref pdata, ref pstring);
        }

        public static event ErrorEvent DeviceErrorOccured;
        public static void OnDeviceError(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse)
        {
            if (DeviceErrorOccured != null)
            {
                DeviceErrorOccured(resultcode, resultcodeextended, errorlocus, ref perrorresponse);
            }
        }

        public static event ErrorEvent MsrErrorOccured;
        /// <summary>
        /// The error prompt is shown only when a handler is attached; ShowResponse then swaps the
        /// screen back to the swipe prompt after ClaimTimeout unless a new flow starts first.
        /// </summary>
        public static void OnMsrErrorOccured(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse)
        {
            if (MsrErrorOccured != null)
            {
                ShowResponse("Card Read Error. Try Again",PleaseSwipe);
                MsrErrorOccured(resultcode, resultcodeextended, errorlocus, ref perrorresponse);
            }
        }

        public static event ErrorEvent PinPadErrorOccured;
        public static void OnPinPadErrorOccured(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse)
        {
            if (PinPadErrorOccured != null)
            {
                PinPadErrorOccured(resultcode, resultcodeextended, errorlocus, ref perrorresponse);
            }
        }

        public static event ErrorEvent SigCapErrorOccured;
        public static void OnSigCapErrorOccured(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse)
        {
            if (SigCapErrorOccured != null)
            {
                SigCapErrorOccured(resultcode, resultcodeextended, errorlocus, ref perrorresponse);
            }
        }

        /// <summary>
        /// Returns the empty string on success, otherwise the init error text or the message from
        /// ReleaseAll, logging either failure.
        /// </summary>
        public static string Release()
        {
            if (!Healthy)
            {
                Log("#Ecr Initilatization failed: " + InitErrText);
                return InitErrText;
            }
            var ret = ReleaseAll();
            if (string.IsNullOrEmpty(ret)) return "";
            Log("#Ecr Releasing failed: " + ret);
            return ret;
        }

        /// <summary>
        /// Order used by Ready and ReleaseAll. Signature capture comes first, so the ijpos.xml
        /// profile check in Open runs before any device is opened, and the reader is brought up
        /// before the PIN pad.
        /// </summary>
        public static List<CcoTypes> AllTypes = new List<CcoTypes> { CcoTypes.CcoTypeSigCap, CcoTypes.CcoTypeLineDisplay, CcoTypes.CcoTypeMsr, CcoTypes.CcoTypePinPad };

        public static PinPadActivityLog ActLogger { get; set; }

        /// <summary>
        /// Silently drops the message when no ActLogger has been set.
        /// </summary>
        public static void Log(string e)
        {
            if (ActLogger != null)
            {
                ActLogger.WriteToEventLog(e);
            }
        }

        /// <summary>
        /// Asks the reader for its health status over DirectIO and parses the reply as key=value
        /// pairs; returns null when the call fails. Uses the Msr getter, so callers check Healthy
        /// first.
        /// </summary>
        private static Dictionary<string, string> GetProps()
        {
            int p1 = 0;
            string p2 = "";
            if (Msr.DirectIO((int)DirectIoFunctions.DioGetHealthStat, ref p1, ref p2) == 0)
            {
                return DictionaryExtension.Parse2Dict(p2, "=");
            }
            return null;
        }

        /// <summary>
        /// Re-enables signature capture when either data events or the device is off; returns
        /// ENotEnabled only if enabling reports false.
        /// </summary>
        public static int ResetSigCap()
        {
            if (!SigCap.DataEventEnabled || !SigCap.DeviceEnabled)
            {
                if (Enable(CcoTypes.CcoTypeSigCap, true)) 
                { 
                    return 0; 
                }
                return ENotEnabled;
            }
            return 0;
        }

        /// <summary>
        /// Walks AllTypes in order, releasing and closing each device, and stops at the first
        /// non-zero result, e.g. "CcoTypeMsr Releasing failed: 106". The attention screen is shown
        /// just before the line display goes down.
        /// </summary>
        public static string ReleaseAll()
        {
            if (!Healthy)
            {
                return InitErrText;
            }
            foreach (var cco in AllTypes)
            {
                if (cco == CcoTypes.CcoTypeLineDisplay)
                {
                    AttScreen();
                }
                var res = Down(cco);
                if (res != 0)
                {
                    return string.Format("{0} Releasing failed: {1}", cco, res);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the service object version for a device, InitErrCode when unhealthy, or -1 for a
        /// type outside the four handled.
        /// </summary>
        public static int Version(CcoTypes type)
        {
            if (!Healthy) { return InitErrCode; }
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.ServiceObjectVersion;
                case CcoTypes.CcoTypeMsr:
                    return Msr.ServiceObjectVersion;
                case CcoTypes.CcoTypePinPad:
                    return PinPad.ServiceObjectVersion;
                case CcoTypes.CcoTypeSigCap:
                    return SigCap.ServiceObjectVersion;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Maps a status code to user text; EReady gives "", and codes not listed here (such as
        /// EOpened, ENotClaimed, ENoKeys or raw OPOS results) give "Unknown error". profileName is
        /// used only for EBadProfileName.
        /// </summary>
        public static string Status(int code, string profileName)
        {
            switch (code)
            {
                case EReady:
                    return "";
                case EnoUia:
                    return "Device is configured in no UIA mode";
                case ENotInit:
                    return InitErrText;
                case EClaimed:
                    return "Device is used by other device";
                case EClosed:
                case EOffLine:
                    return "Device is disconnected";
                case ENoDevice:
                    return "Device error";
                case EKeys:
                    return "Key injection error";
                case EBadProfile:
                    return "Bad Profile";
                case ECannotUploadEmvConfig:
                    return "Cannot upload Emv config";
                case EWrongJposFile:
                    return "Can't read 'ijpos.xml' file";
                case EBadProfileName:
                    return string.Format("Jpos entry with logical name '{0}' is absent in ijpos.xml", profileName);
                case EEmptyProfileName:
                    return "The property PinPadProfileName is not defined";
                default:
                    return "Unknown error";
            }
        }

        /// <summary>
        /// With justCheck only the reader's State is compared with 2 and nothing is opened.
        /// Otherwise every device is brought up in AllTypes order, then OnSubscribe runs and the
        /// attention screen is shown.
        /// </summary>
        public static int Ready(string profileName, bool justCheck = false)
        {
            if (justCheck)
            {
                return Msr.State == 2 ? EReady : EClosed;
            }

            var onSubscribe = OnSubscribe;
            if (onSubscribe == null) return EnoUia;
            if (!Healthy) { return InitErrCode; }

            // Select is lazy and FirstOrDefault stops at the first non-zero result, so devices
            // after a failure are not brought up; if all return 0, FirstOrDefault yields 0, which
            // is EReady.
            var result = AllTypes.Select(x => Up(profileName, x, justCheck)).FirstOrDefault(res => res != 0);
            if (result != EReady) return result;

            onSubscribe();
            if (!justCheck)
            {
                AttScreen();
            }
            return EReady;
        }

        /// <summary>
        /// Uploads the EMV config embedded in this assembly to the reader when EnableEmv is set. It
        /// claims the reader without enabling it, skips the upload when the device file already
        /// matches in size, and returns UploadingEmvConfig after a successful upload.
        /// </summary>
        public static int UploadEmvConfig(string profileName)
        {
            if (!EnableEmv) return EReady;

            string config;
            // The resource name is the assembly name plus ".Uia.EMVCNTB2B.XML"; a missing resource
            // gives a null stream and ECannotUploadEmvConfig.
            var resourceName = Assembly.GetExecutingAssembly().GetName().Name + ".Uia.EMVCNTB2B.XML";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return ECannotUploadEmvConfig;
                using (var reader = new StreamReader(stream))
                {
                    config = reader.ReadToEnd();
                }
            }
            // The character count of the embedded text is the value compared with the size the
            // device reports for its copy.
            var size = config.Length;

            // Runs from Open right after the reader opened, so on a failed claim the reader is
            // closed again, leaving it as before Open.
            if (Claim(CcoTypes.CcoTypeMsr, false) != 0)
            {
                Close(CcoTypes.CcoTypeMsr);
                return ECannotUploadEmvConfig;
            }

            // Equal sizes are taken to mean the device already has this config, so the reader is
            // only released and EReady returned, which lets Up go on to claim and enable it.
            if (GetFileSize("EMVCNTB2B.XML") == size)
            {
                Release(CcoTypes.CcoTypeMsr);
                return EReady;
            }

            // A fresh GUID-named folder keeps the file name EMVCNTB2B.XML, which is the name the
            // size check above asks the device about.
            var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var fPath = Path.Combine(tempDir, "EMVCNTB2B.XML");
            File.WriteAllText(fPath, config);

            // p1 is 1 and p2 carries the local file path for the save-file DirectIO call.
            int p1 = 1;
            string p2 = fPath;
            // The MSR is released and the temporary file and its directory are deleted whether or
            // not the upload succeeded.
            int res;
            try
            {
                res = _msr.DirectIO((int)DirectIoFunctions.DioSaveFile, ref p1, ref p2);
            }
            finally
            {
                Release(CcoTypes.CcoTypeMsr);
                File.Delete(fPath);
                Directory.Delete(tempDir);
            }
            if (res != 0) return ECannotUploadEmvConfig;

            // After a fresh upload the reader is closed and UploadingEmvConfig returned, so Up
            // hits its default branch, logs it as an open failure and Ready stops there.
            Close(CcoTypes.CcoTypeMsr);
            return UploadingEmvConfig;
        }

        /// <summary>
        /// Asks the reader for a file's status and reads the size from the reply: the last column
        /// split on three spaces, then the first word of that column. For a reply ending in "
        /// 4096 bytes" the result is 4096. Returns -1 when the call fails or the text does not
        /// parse.
        /// </summary>
        public static int GetFileSize(string fileName)
        {
            int p1 = 0;
            string p2 = fileName;
            if (_msr.DirectIO((int)DirectIoFunctions.DioFileStatus, ref p1, ref p2) != 0) return -1;

            var columns = p2.Split(new[] { "   " }, StringSplitOptions.None);
            if (columns.Length == 0) return -1;

            var parts = columns[columns.Length - 1].Split(' ');
            if (parts.Length == 0) return -1;

            int size;
            if (!int.TryParse(parts[0], out size)) return -1;
            return size;
        }

        /// <summary>
        /// Brings one device up: opens it unless already claimed, then claims and enables it. Only
        /// the reader goes on to key injection, whose result becomes the result for that device.
        /// </summary>
        private static int Up(string profileName, CcoTypes type, bool justCheck)
        {
            int result = 0;
            
            if (!Claimed(type))
            {
                result = Open(profileName, type);
            }

            // A claimed device skips Open and keeps result 0, so it passes through the EReady case
            // and is claimed and enabled again.
            switch (result)
            {
                case EOpened:
                case EReady:
                    result = Claim(type, true);
                    if (result != IngenicoPa.EReady) return result;

                    //processing
                    result = IngenicoPa.Enable(type, true) ? IngenicoPa.EReady : result;
                    if (result != IngenicoPa.EReady) return result;
                    switch (type)
                    {
                        case CcoTypes.CcoTypeLineDisplay:
                            break;
                        case CcoTypes.CcoTypeMsr:
                            return InjectRsaKeys();
                        default:
                            return IngenicoPa.EReady;
                    }
                    break;
                default:
                    Log("#ingPA Open failed = " + result.ToString());
                    return result;
            }

            return result;
        }

        /// <summary>
        /// Releases and then closes a device; when closing, the release result is dropped and
        /// Close's result is returned.
        /// </summary>
        private static int Down(CcoTypes type, bool needClose = true)
        {
            var result = Release(type);
            if (!needClose) return result;
            return Close(type);
        }

        /// <summary>
        /// Returns the value applied. For the reader only data events and decoding flags are set
        /// and value is returned as is; DeviceEnabled is not touched here.
        /// </summary>
        public static bool Enable(CcoTypes type, bool value)
        {
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.DeviceEnabled = value;
                case CcoTypes.CcoTypeMsr:
                    Msr.DataEventEnabled = value;
                    Msr.DecodeData = value;
                    Msr.ParseDecodeData = value;
                    Msr.ParseDecodedData = value;
                    return value;
                case CcoTypes.CcoTypePinPad:
                    PinPad.DataEventEnabled = value;
                    return PinPad.DeviceEnabled = value;
                case CcoTypes.CcoTypeSigCap:
                    SigCap.DataEventEnabled = value;
                    return SigCap.DeviceEnabled = value;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Opens one device. For signature capture it first requires ijpos.xml under the common
        /// application data folder to hold a JposEntry with logicalName "MSR_" plus the profile
        /// name, e.g. "MSR_Store1" for profile "Store1".
        /// </summary>
        private static int Open(string profileName, CcoTypes type)
        {
            if (type == CcoTypes.CcoTypeSigCap)
            {
                string fPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                "Ingenico", "TeliumOPOS", "res", "ijpos.xml");
                if (!File.Exists(fPath)) return EWrongJposFile;
                var doc = new XmlDocument();
                // XmlDocument.Load throws on a malformed file; no exception is caught here.
                doc.Load(fPath);
                var node = doc.SelectSingleNode(string.Format("/JposEntries/JposEntry[@logicalName='MSR_{0}']", profileName));
                if (node == null) return EBadProfileName;
            }

            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.Open(DeviceName);
                case CcoTypes.CcoTypeMsr:
                    // An empty profile name is reported as EEmptyProfileName before any open call.
                    if (string.IsNullOrEmpty(profileName))
                    {
                        return EEmptyProfileName;
                    }
                    var res = Msr.Open(profileName);
                    // The EMV config upload happens only after a successful open, and its code
                    // replaces the open result.
                    if (res == 0)
                    {
                        res = UploadEmvConfig(profileName);
                    }
                    return res;
                case CcoTypes.CcoTypePinPad:
                    return PinPad.Open(DeviceName);
                case CcoTypes.CcoTypeSigCap:
                    return SigCap.Open(DeviceName);
                default:
                    return EFailure;
            }
        }

        private static int Close(CcoTypes type)
        {
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.Close();
                case CcoTypes.CcoTypeMsr:
                    return Msr.Close();
                case CcoTypes.CcoTypePinPad:
                    return PinPad.Close();
                case CcoTypes.CcoTypeSigCap:
                    return SigCap.Close();
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Returns false for a type outside the four handled, which makes Up try Open and get
        /// EFailure.
        /// </summary>
        private static bool Claimed(CcoTypes aType)
        {
            switch (aType)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.Claimed;
                case CcoTypes.CcoTypeMsr:
                    return Msr.Claimed;
                case CcoTypes.CcoTypePinPad:
                    return PinPad.Claimed;
                case CcoTypes.CcoTypeSigCap:
                    return SigCap.Claimed;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tries the key saved by an earlier success first; if none is saved or the device rejects
        /// it, falls back to searching candidates.
        /// </summary>
        private static int InjectRsaKeys()
        {
            var p1 = CryptoKeyConfig.Instance.GetKey();
            if (string.IsNullOrEmpty(p1)) return FindRsaKeys();
            var res = InjectKey(p1);
            return res == 0 ? res : FindRsaKeys();
        }

        /// <summary>
        /// Tries each candidate key in turn and saves the first the reader accepts, so later calls
        /// reuse it. With no candidates the result is ENoKeys; otherwise it is the last failure
        /// code.
        /// </summary>
        private static int FindRsaKeys()
        {
            var res = ENoKeys;
            foreach (var cert in Crypto.GetKeyInjection(PublicKey, SigKeys))
            {
                res = InjectKey(cert);
                if (res == 0)
                {
                    CryptoKeyConfig.Instance.SaveKey(cert);
                    return 0;
                }
            }
            return res;
        }

        /// <summary>
        /// Loads a key into the reader with the "RSAOAEP" type; a result of ENoDevice (111) is
        /// turned into EKeys (112) so Status reports a key injection error.
        /// </summary>
        private static int InjectKey(string key)
        {
            int result = IngenicoPa.Msr.UpdateKey(key, "RSAOAEP");
            if (result != 0)
            {
                if (result == ENoDevice) result = EKeys;

                Log("#ingPA Key injection failed = " + result.ToString());
            }
            return result;
        }

        /// <summary>
        /// Sets BinaryConversion on one device; a type outside the four handled is ignored.
        /// </summary>
        private static void SetBinaryConversion(CcoTypes type, int value)
        {
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    LineDisplay.BinaryConversion = value;
                    break;
                case CcoTypes.CcoTypeMsr:
                    Msr.BinaryConversion = value;
                    break;
                case CcoTypes.CcoTypePinPad:
                    PinPad.BinaryConversion = value;
                    break;
                case CcoTypes.CcoTypeSigCap:
                    SigCap.BinaryConversion = value;
                    break;
            }
        }

        /// <summary>
        /// Clears buffered reader input; returns InitErrCode when a device failed to initialise.
        /// </summary>
        public static int CLearMsr()
        {
            if (!Healthy) { return InitErrCode; }
            return Msr.ClearInput();
        }

        /// <summary>
        /// Sends a DirectIO command to the chosen device and returns its result, or -1 for an
        /// unknown type.
        /// </summary>
        private static int DirectIo(int command, ref int pData, ref string pString, CcoTypes type)
        {
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.DirectIO(command, ref pData, ref pString);
                case CcoTypes.CcoTypeMsr:
                    return Msr.DirectIO(command, ref pData, ref pString);
                case CcoTypes.CcoTypePinPad:
                    return PinPad.DirectIO(command, ref pData, ref pString);
                case CcoTypes.CcoTypeSigCap:
                    return SigCap.DirectIO(command, ref pData, ref pString);
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Releases the claim on one device without closing it; returns InitErrCode when unhealthy
        /// and EFailure for an unknown type.
        /// </summary>
        private static int Release(CcoTypes aType)
        {
            if (!Healthy)
            {
                return InitErrCode;
            }
            switch (aType)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    return LineDisplay.ReleaseDevice();
                case CcoTypes.CcoTypeMsr:
                    return Msr.ReleaseDevice();
                case CcoTypes.CcoTypePinPad:
                    return PinPad.ReleaseDevice();
                case CcoTypes.CcoTypeSigCap:
                    return SigCap.ReleaseDevice();
                default:
                    return EFailure;
            }
        }

        /// <summary>
        /// Called whenever a control-object constructor throws; records the code and text that
        /// Healthy-guarded methods and Status then report.
        /// </summary>
        private static void NotInit()
        {
            InitErrCode = IngenicoPa.ENotInit;
            InitErrText = "PinPad Initializing failed";
        }

        /// <summary>
        /// Shows res at once, and after ClaimTimeout (3000 ms) shows alt unless FlowStarted was set
        /// meanwhile; alt "ATT" means the attention screen. It runs on a background thread so the
        /// caller is not blocked, and any exception is only logged.
        /// </summary>
        public static void ShowResponse(string res, string alt = "")
        {
            var thread = new Thread(
                    () =>
                    {
                        try
                        {
                            // Reset before the wait so any flow started during the 3 seconds keeps
                            // its own screen instead of being overwritten.
                            IngenicoPa.FlowStarted = false;
                            
                            DisplayPrompt(res);
                            Thread.Sleep(ClaimTimeout);
                            if (!IngenicoPa.FlowStarted)
                            {
                                if (alt == "ATT")
                                {
                                    AttScreen();
                                }
                                else
                                {
                                    DisplayPrompt(alt);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log(string.Format("(IngenicoPa) ShowResponse error ={0}", e.Message));
                        }
                    })
            {
                IsBackground = true
            };
            thread.Start();
        }

        /// <summary>
        /// Writes message into the PROMPTLINE1 variable through reader DirectIO and returns p1
        /// after the call, not the DirectIO result. Uses _msr directly, so the reader must already
        /// exist.
        /// </summary>
        private static int DisplayPrompt(string message)
        {
            int p1 = 0;
            string p2 = "PROMPTLINE1=" + message;
            _msr.DirectIO((int)DirectIoFunctions.DioSetUiaVariable, ref p1, ref p2);
            return p1;
        }

        /// <summary>
        /// Shows the form "msg.k3z" with a fixed waiting prompt; the result of ShowForm is dropped.
        /// </summary>
        public static void Processing()
        {
            ShowForm("msg.k3z", "Processing... Please wait");
        }

        /// <summary>
        /// Sends a smartcard DirectIO command with p1 = 0x08 and a string made of the
        /// field-separator character (0x1C), 'E', another separator and the file name.
        /// </summary>
        public static int SetKernelConfiguration(string fileName)
        {
            int p1 = 0x08;
            string p2 = "" + '\u001C' + 'E' + '\u001C' + fileName;
            return IngenicoPa.Msr.DirectIO((int)DirectIoFunctions.DioSmartcard, ref p1, ref p2);
        }

        /// <summary>
        /// Runs a form file on the reader, then sets PROMPTLINE1 and linedisplay1 when those texts
        /// are given. It stops at the first non-zero result and throws ArgumentException for an
        /// empty form name.
        /// </summary>
        public static int ShowForm(string formName, string promptLine = null, string line = null)
        {
            if (string.IsNullOrEmpty(formName))
            {
                throw new ArgumentException("FormName cannot be null or empty.");
            }

            int p1 = 0;
            string p2 = formName;
            int result = _msr.DirectIO((int)DirectIoFunctions.DioRunFile, ref p1, ref p2);
            if (result != 0)
            {
                return result;
            }

            if (promptLine != null)
            {
                p2 = "PROMPTLINE1=" + promptLine;
                result = _msr.DirectIO((int)DirectIoFunctions.DioSetUiaVariable, ref p1, ref p2);

                if (result != 0)
                    return result;
            }

            if (line != null)
            {
                p2 = "linedisplay1=" + line;
                result = _msr.DirectIO((int)DirectIoFunctions.DioSetUiaVariable, ref p1, ref p2);
                return result;
            }

            return result;
        }

        #endregion
        #region --  Приватные методы и свойства  -------------------------------

        /// <summary>
        /// Gives InitErrText a value before any device is touched; InitErrCode keeps its default of
        /// 0 until NotInit runs.
        /// </summary>
        static IngenicoPa()
        {
            InitErrText = "Unknown error";
        }

        /// <summary>
        /// Returns one property from the reader's health status, or the empty string when devices
        /// are not healthy, the query fails or the key is missing.
        /// </summary>
        public static string GetAProp(string code)
        {
            if (!Healthy)
                return string.Empty;
            var dic = GetProps();
            if (dic == null) return string.Empty;
            if (dic.ContainsKey(code))
            {
                return dic[code];
            }
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Sends a clear-screen DirectIO command to the given device.
        /// </summary>
        public static int ClearScreen(CcoTypes type)
        {
            if (!Healthy) { return InitErrCode; }
            int p1 = 0;
            string p2 = "";
            return DirectIo((int)DirectIoFunctions.DioClearScreen, ref p1, ref p2, type);
        }

        /// <summary>
        /// Shows the form "OFFLINE.K3Z", used here as the idle or attention screen by Ready,
        /// ReleaseAll, ShowResponse and CLearAll.
        /// </summary>
        public static int AttScreen()
        {
            if (!Healthy) { return InitErrCode; }
            return ShowForm("OFFLINE.K3Z");
        }

        /// <summary>
        /// PIN pad properties must be set before BeginEFTTransaction, which reads them when the
        /// transaction starts.
        /// </summary>
        public static int BeginEftTransaction(int pinPrompt, int pinPromptLang, string accountNumber, string encryptionType, int keyIndex)
        {
            if (!Healthy) { return InitErrCode; }
            PinPad.Prompt = pinPrompt;
            PinPad.PromptLanguage = pinPromptLang;
            PinPad.AccountNumber = accountNumber;
            return PinPad.BeginEFTTransaction(encryptionType, keyIndex);
        }

        /// <summary>
        /// Returns true only when the PIN pad accepted the request to start PIN entry.
        /// </summary>
        public static bool EnablePinEntry()
        {
            if (!Healthy) { return false; }
            return PinPad.EnablePINEntry() == 0;
        }

        public static int EndEftTransaction(int cc)
        {
            if (!Healthy) { return InitErrCode; }
            return PinPad.EndEFTTransaction(cc);
        }

        /// <summary>
        /// Starts signature capture on a form, then sets the prompt and line text through reader
        /// DirectIO. It stops at the first non-zero result, so a failed capture start leaves the
        /// texts unchanged.
        /// </summary>
        public static int BeginCapture(string formName, string promptLine, string lineDisplay)
        {
            if (!Healthy) { return InitErrCode; }
            int result = SigCap.BeginCapture(formName);
            if (result != 0)
            {
                return result;
            }

            int p1 = 0;
            string p2 = "PROMPTLINE1=" + promptLine;
            result = _msr.DirectIO((int)DirectIoFunctions.DioSetUiaVariable, ref p1, ref p2);
            if (result != 0)
            {
                return result;
            }

            p2 = "linedisplay1=" + lineDisplay;
            result = _msr.DirectIO((int)DirectIoFunctions.DioSetUiaVariable, ref p1, ref p2);
            return result;
        }

        /// <summary>
        /// Reads the captured signature from the signature capture device; unlike most members
        /// here, no Healthy check runs first.
        /// </summary>
        public static string PointArray()
        {
            return SigCap.PointArray;
        }

        public static string RawData()
        {
            return SigCap.RawData;
        }

        public static int EndCapture()
        {
            if (!Healthy) { return InitErrCode; }
            return SigCap.EndCapture();
        }

        /// <summary>
        /// Does nothing beyond showing the attention screen, and nothing at all when showAttScreen
        /// is false or devices are not healthy.
        /// </summary>
        public static void CLearAll(bool showAttScreen = true)
        {
            if (!Healthy) { return; }

            if (showAttScreen)
            {
                AttScreen();
            }
        }

        /// <summary>
        /// Exceptions from the display are logged and reported as EFailure instead of being thrown.
        /// </summary>
        public static int ClearText()
        {
            if (!Healthy) { return InitErrCode; }
            int result = EFailure;
            try
            {
                result = LineDisplay.ClearText();
            }
            catch (Exception e)
            {
                Log("#ingPA" + e);
            }
            return result;
        }

        /// <summary>
        /// Writes text at the current cursor position of the line display with the given attribute;
        /// returns InitErrCode when unhealthy.
        /// </summary>
        public static int DisplayText(string data, int attribute = 0)
        {
            if (!Healthy) { return InitErrCode; }
            return LineDisplay.DisplayText(data, attribute);
        }

        /// <summary>
        /// Writes text at a given row and column of the line display; returns InitErrCode when
        /// unhealthy.
        /// </summary>
        public static int DisplayTextAt(int row, int column, string data, int attribute = 0)
        {
            if (!Healthy) { return InitErrCode; }
            return LineDisplay.DisplayTextAt(row, column, data, attribute);
        }
    }
}

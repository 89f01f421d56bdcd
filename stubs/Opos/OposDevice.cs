// Plain device stand-ins for the OPOS Common Control Objects (OposLineDisplay_CCO, OposMSR_CCO,
// OposPINPad_CCO, OposSigCap_CCO): COM interop that comes with a device's driver and cannot be had
// here. Only the members the Ingenico UIA driver calls: operations answer success (0), properties
// keep what is set, strings read empty until set, and the events are declared but never raised.
namespace OposStubs
{
    public delegate void DataEventHandler(int Status);

    public delegate void StatusUpdateEventHandler(int Data);

    public delegate void DirectIOEventHandler(int EventNumber, ref int pData, ref string pString);

    public delegate void ErrorEventHandler(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse);

    /// <summary>
    /// The members every CCO shares.
    /// </summary>
    public interface IOposDevice
    {
        int Open(string DeviceName);

        int Close();

        int ClaimDevice(int Timeout);

        int ReleaseDevice();

        int DirectIO(int Command, ref int pData, ref string pString);

        bool Claimed { get; }

        int State { get; }

        int ServiceObjectVersion { get; }

        bool DeviceEnabled { get; set; }

        bool DataEventEnabled { get; set; }

        int BinaryConversion { get; set; }

        event DataEventHandler DataEvent;

        event StatusUpdateEventHandler StatusUpdateEvent;

        event DirectIOEventHandler DirectIOEvent;

        event ErrorEventHandler ErrorEvent;
    }

    public class OposDevice : IOposDevice
    {
        private const int StateClosed = 1;
        private const int StateIdle = 2;

        public int Open(string DeviceName)
        {
            State = StateIdle;
            return 0;
        }

        public int Close()
        {
            Claimed = false;
            State = StateClosed;
            return 0;
        }

        /// <summary>
        /// ClaimDevice succeeds here even before Open, and the Timeout is ignored. A real control
        /// object answers a closed-device error in that case.
        /// </summary>
        public int ClaimDevice(int Timeout)
        {
            Claimed = true;
            return 0;
        }

        public int ReleaseDevice()
        {
            Claimed = false;
            return 0;
        }

        /// <summary>
        /// Nothing is passed on and pData and pString stay unchanged, while a real control object
        /// hands DirectIO to the device's service object.
        /// </summary>
        public int DirectIO(int Command, ref int pData, ref string pString)
        {
            return 0;
        }

        public bool Claimed { get; private set; }

        public int State { get; private set; } = StateClosed;

        /// <summary>
        /// Settable here, while the real control objects only report this value.
        /// </summary>
        public int ServiceObjectVersion { get; set; }

        /// <summary>
        /// Enabling is accepted here whether or not the device is open or claimed. A real control
        /// object refuses it for an exclusive device that is not claimed.
        /// </summary>
        public bool DeviceEnabled { get; set; }

        public bool DataEventEnabled { get; set; }

        public int BinaryConversion { get; set; }

        public event DataEventHandler DataEvent;

        public event StatusUpdateEventHandler StatusUpdateEvent;

        public event DirectIOEventHandler DirectIOEvent;

        public event ErrorEventHandler ErrorEvent;
    }
}

namespace OposLineDisplay_CCO
{
    public interface OPOSLineDisplay : OposStubs.IOposDevice
    {
        int ClearText();

        int DisplayText(string Data, int Attribute);

        int DisplayTextAt(int Row, int Column, string Data, int Attribute);
    }

    public class OPOSLineDisplayClass : OposStubs.OposDevice, OPOSLineDisplay
    {
        public int ClearText() => 0;

        public int DisplayText(string Data, int Attribute) => 0;

        public int DisplayTextAt(int Row, int Column, string Data, int Attribute) => 0;
    }
}

namespace OposMSR_CCO
{
    public interface OPOSMSR : OposStubs.IOposDevice
    {
        int ClearInput();

        int UpdateKey(string Key, string KeyName);

        bool DecodeData { get; set; }

        bool ParseDecodeData { get; set; }

        bool ParseDecodedData { get; set; }

        string Track2Data { get; }

        string Track3Data { get; }

        string ServiceCode { get; }
    }

    public class OPOSMSRClass : OposStubs.OposDevice, OPOSMSR
    {
        public int ClearInput() => 0;

        public int UpdateKey(string Key, string KeyName) => 0;

        public bool DecodeData { get; set; }

        public bool ParseDecodeData { get; set; }

        public bool ParseDecodedData { get; set; }

        public string Track2Data { get; set; } = "";

        public string Track3Data { get; set; } = "";

        public string ServiceCode { get; set; } = "";
    }
}

namespace OposPINPad_CCO
{
    public interface OPOSPINPad : OposStubs.IOposDevice
    {
        int BeginEFTTransaction(string PINPadSystem, int TransactionHost);

        int EnablePINEntry();

        int EndEFTTransaction(int CompletionCode);

        int Prompt { get; set; }

        int PromptLanguage { get; set; }

        string AccountNumber { get; set; }

        string AdditionalSecurityInformation { get; }

        string EncryptedPIN { get; }
    }

    public class OPOSPINPadClass : OposStubs.OposDevice, OPOSPINPad
    {
        public int BeginEFTTransaction(string PINPadSystem, int TransactionHost) => 0;

        public int EnablePINEntry() => 0;

        public int EndEFTTransaction(int CompletionCode) => 0;

        public int Prompt { get; set; }

        public int PromptLanguage { get; set; }

        public string AccountNumber { get; set; } = "";

        public string AdditionalSecurityInformation { get; set; } = "";

        public string EncryptedPIN { get; set; } = "";
    }
}

namespace OposSigCap_CCO
{
    public interface OPOSSigCap : OposStubs.IOposDevice
    {
        int BeginCapture(string FormName);

        int EndCapture();

        string PointArray { get; }

        string RawData { get; }
    }

    public class OPOSSigCapClass : OposStubs.OposDevice, OPOSSigCap
    {
        public int BeginCapture(string FormName) => 0;

        public int EndCapture() => 0;

        public string PointArray { get; set; } = "";

        public string RawData { get; set; } = "";
    }
}

/*
 * Pin pad settings sent as a DataContract, with camelCase wire names that must match the receiver.
 * No field is validated or cross-checked here. For example, ComPortName is not tied to IsComPort
 * or AutoDetect, and the EMV flags do not constrain each other.
 */
using System.Runtime.Serialization;

namespace TorveRia.Terminal.Contracts
{
    [DataContract]
    public class PinPadConfig
    {

        [DataMember(Name = "autoDetect")]
        public bool AutoDetect { get; set; }

        [DataMember(Name = "isComPort")]
        public bool IsComPort { get; set; }

        [DataMember(Name = "comPortName")]
        public string ComPortName { get; set; }

        [DataMember(Name = "isPinBypassedAllowed")]
        public bool IsPinBypassedAllowed { get; set; }

        [DataMember(Name = "isEmvEnabled")]
        public bool IsEmvEnabled { get; set; }

        [DataMember(Name = "isEmvCardsAllowed")]
        public bool IsEmvCardsAllowed { get; set; }

        /// <summary>
        /// The by-AID settings are opaque strings whose format is not checked in this class.
        /// </summary>
        [DataMember(Name = "emvOnlinePinCapabilityByAid")]
        public string EmvOnlinePinCapabilityByAid { get; set; }

        [DataMember(Name = "emvTerminalCapabilityForCreditByAid")]
        public string EmvTerminalCapabilityForCreditByAid { get; set; }

        /// <summary>
        /// The no-CVM limits are decimals, so an absent member deserializes to 0 rather than null.
        /// </summary>
        [DataMember(Name = "emvVisaCommonDebitNoCVMLimit")]
        public decimal EmvVisaCommonDebitNoCVMLimit { get; set; }

        [DataMember(Name = "emvMasterCardCommonDebitNoCVMLimit")]
        public decimal EmvMasterCardCommonDebitNoCVMLimit { get; set; }

        [DataMember(Name = "emvFallbackEnabledBrands")]
        public string EmvFallbackEnabledBrands { get; set; }
    }
}

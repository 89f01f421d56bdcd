/*
 * Card data read from a pin pad, mapped to camelCase wire names by DataContract serialization.
 * Changing a DataMember Name breaks matching with the other side, while renaming a property does
 * not. Track data, PIN, key and counter fields are all kept as opaque strings with no parsing
 * here.
 */
using System.Runtime.Serialization;

namespace TorveRia.Terminal.Contracts
{
    [DataContract]
    public class CardResponse
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "cardTrack1")]
        public string CardTrack1 { get; set; }

        [DataMember(Name = "cardTrack2")]
        public string CardTrack2 { get; set; }

        [DataMember(Name = "cardNumber")]
        public string CardNumber { get; set; }

        [DataMember(Name = "cardExpDate")]
        public string CardExpDate { get; set; }

        [DataMember(Name = "cardHolderName")]
        public string CardHolderName { get; set; }

        [DataMember(Name = "cardType")]
        public string CardType { get; set; }

        [DataMember(Name = "pin")]
        public string Pin { get; set; }

        [DataMember(Name = "ksi")]
        public string Ksi { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "encryptCounter")]
        public string EncryptCounter { get; set; }

        /// <summary>
        /// These two flags are independent, so a deserialized object may carry both, either or
        /// neither. A flag that is missing from the input stays false.
        /// </summary>
        [DataMember(Name = "isContactlessPayment")]
        public bool IsContactlessPayment { get; set; }

        [DataMember(Name = "isEmvPayment")]
        public bool IsEmvPayment { get; set; }

        [DataMember(Name = "emvData")]
        public string EmvData { get; set; }

        [DataMember(Name = "taKeyId")]
        public string TaKeyId { get; set; }

        [DataMember(Name = "taEncryptedBlock")]
        public string TaEncryptedBlock { get; set; }

        /// <summary>
        /// Also stays false when absent, so a missing member reads the same as "not bypassed".
        /// </summary>
        [DataMember(Name = "isPinBypassed")]
        public bool IsPinBypassed { get; set; }
    }
}

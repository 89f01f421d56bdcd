/*
 * Signature capture result with a code and two image strings, a normal one and a big one, under
 * camelCase wire names.
 */
using System.Runtime.Serialization;

namespace TorveRia.Terminal.Contracts
{
    [DataContract]
    public class SignatureResponse
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "signatureImage")]
        public string SignatureImage { get; set; }

        [DataMember(Name = "bigSignatureImage")]
        public string BigSignatureImage { get; set; }
    }
}

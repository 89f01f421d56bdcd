/*
 * Transaction status with a code, a numeric TransactionResponse and a message. An absent
 * TransactionResponse reads as 0.
 */
using System.Runtime.Serialization;

namespace TorveRia.Terminal.Contracts
{
    [DataContract]
    public class TransactionStatus
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "transactionResponse")]
        public int TransactionResponse { get; set; }

        [DataMember(Name= "statusMessage")]
        public string StatusMessage { get; set; }
    }
}

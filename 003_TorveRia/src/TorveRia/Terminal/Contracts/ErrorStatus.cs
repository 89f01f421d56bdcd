/*
 * Wire contract that carries only a status code string.
 */
using System.Runtime.Serialization;

namespace TorveRia.Terminal.Contracts
{
    [DataContract]
    public class ErrorStatus
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }
    }
}

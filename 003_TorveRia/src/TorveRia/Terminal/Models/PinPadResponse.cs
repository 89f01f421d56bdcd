/*
 * Common result of a terminal call: a success flag, error text, a DCVersion value and the raw
 * reply.
 */
namespace TorveRia.Terminal.Models
{
    public class PinPadResponse
    {
        public bool IsSuccessful { get; set; }

        public string ErrorMessage { get; set; }

        public string DCVersion { get; set; }

        public string Response { get; set; }
    }
}

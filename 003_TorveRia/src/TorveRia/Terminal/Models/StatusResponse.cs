/*
 * Adds the status object that the device methods copy from the wrapper.
 */
namespace TorveRia.Terminal.Models
{
    public class StatusResponse : PinPadResponse
    {
        public object Status { get; set; }
    }
}

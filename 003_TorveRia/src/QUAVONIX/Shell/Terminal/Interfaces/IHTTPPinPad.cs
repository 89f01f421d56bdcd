/*
 * Contract that sends one request to a host with an HTTP method, an optional body, and returns a
 * string.
 */
namespace QUAVONIX.Shell.Terminal.Interfaces
{
    public interface IHTTPPinPad
    {
        string Request(string host, string httpMethod, string data = null);
    }
}

/*
 * Contract that sends a message to a host and port; the message defaults to empty.
 */
namespace QUAVONIX.Shell.Terminal.Interfaces
{
    public interface IPinPad
    {
        string Request(string host, int port, string message = "");
    }
}

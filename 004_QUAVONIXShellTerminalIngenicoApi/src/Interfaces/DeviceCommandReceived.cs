/*
 * Reports a numeric device command together with its string arguments.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void DeviceCommandReceived(int command, string[] args);
}

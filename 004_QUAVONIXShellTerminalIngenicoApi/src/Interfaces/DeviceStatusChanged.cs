/*
 * Reports a new device status along with its current screen text.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void DeviceStatusChanged(DeviceStatus currentStatus, string textOnTheScreen);
}

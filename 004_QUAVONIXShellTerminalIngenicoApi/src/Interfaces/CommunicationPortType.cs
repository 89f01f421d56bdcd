/*
 * Selects COM port or HID transport; the default zero value means None.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public enum CommunicationPortType
    {
        None = 0,
        ComPort = 1,
        Hid = 2
    }
}

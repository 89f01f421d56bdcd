/*
 * Contract for each drawer driver: give it a target by printer name or by port, then call Open.
 */
namespace QUAVONIX.Shell.CashDrawer.Interfaces
{
    public interface ICashDrawer
    {
        void Initialize(string deviceName);

        void Open();

        string DeviceName { get; }
        string GetPrinterPort(string printerName);

        void SetPort(string port);
    }
}

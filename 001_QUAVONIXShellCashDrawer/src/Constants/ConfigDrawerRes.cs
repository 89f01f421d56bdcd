/*
 * Holds one drawer's resolved port, implementing type name and open signal.
 */
namespace QUAVONIX.Shell.CashDrawer.Constants
{
    public class ConfigDrawerRes
    {
        public string Port { get; set; }

        public string InstanceType { get; set; }

        public string OpenSignal { get; set; }    
    }
}

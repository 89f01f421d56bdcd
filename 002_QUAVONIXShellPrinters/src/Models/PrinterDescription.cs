/*
 * One installed printer: name, resolution, default paper width in centimetres, and a small-printer
 * flag.
 */
namespace QUAVONIX.Shell.Printers.Models
{
    public class PrinterDescription
    {
        public string name { get; set; }
        public int dpiX { get; set; }
        public int dpiY { get; set; }
        public bool isSmall { get; set; }
        public float printableAreaInCentimeter { get; set; }
    }
}

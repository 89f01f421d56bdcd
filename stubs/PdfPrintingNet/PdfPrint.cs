// Stand-in for PdfPrintingNet, which no package registry serves: prints the file with CUPS
// (`lp -d <PrinterName>`). It makes no licence decision.
using System.Diagnostics;

namespace PdfPrintingNet
{
    public class PdfPrint
    {
        public enum Status
        {
            Ok,
            Failed
        }

        public PdfPrint(string licensee, string licenseKey)
        {
        }

        public bool SettingDialog { get; set; }

        public string PrinterName { get; set; }

        public Status Print(string fileName)
        {
            var destination = string.IsNullOrEmpty(PrinterName) ? "" : $"-d \"{PrinterName}\" ";
            using (var process = Process.Start(new ProcessStartInfo("lp", $"{destination}\"{fileName}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? Status.Ok : Status.Failed;
            }
        }
    }
}

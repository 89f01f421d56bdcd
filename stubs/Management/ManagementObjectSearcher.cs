// Stand-in for WMI (System.Management), which Mono does not implement. It answers only the
// Win32_Printer class, from the local CUPS queues that `lpstat -v` lists: Name is the queue name,
// PortName the host of a socket:// device URI (otherwise the URI), and HorizontalResolution and
// VerticalResolution the queue's default resolution where CUPS gives one, else null. The queues are
// listed through Mono's PrinterSettings.InstalledPrinters, which also makes Mono reload each
// printer's settings: it forgets a printer's default paper size after the first load otherwise.
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            if (_query.IndexOf("Win32_Printer", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new NotSupportedException("Only Win32_Printer is answered: " + _query);
            }
            var printers = new List<ManagementObject>();
            var devices = Run("lpstat", "-v");
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                var uri = Regex.Match(devices, "^device for " + Regex.Escape(name) + @": (\S+)", RegexOptions.Multiline).Groups[1].Value;
                var resolution = Regex.Match(Run("lpoptions", "-p " + name + " -l"), @"^Resolution/.*\*(\d+)(?:x(\d+))?dpi", RegexOptions.Multiline);
                object dpiX = null, dpiY = null;
                if (resolution.Success)
                {
                    dpiX = int.Parse(resolution.Groups[1].Value);
                    dpiY = resolution.Groups[2].Success ? int.Parse(resolution.Groups[2].Value) : dpiX;
                }
                printers.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "Name", name },
                    { "PortName", uri.StartsWith("socket://") ? new Uri(uri).Host : uri },
                    { "HorizontalResolution", dpiX },
                    { "VerticalResolution", dpiY },
                }));
            }
            return printers;
        }

        private static string Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["LANG"] = "C";
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    public class ManagementObject
    {
        public ManagementObject(Dictionary<string, object> values)
        {
            Properties = new Dictionary<string, PropertyData>();
            foreach (var value in values)
            {
                Properties[value.Key] = new PropertyData { Value = value.Value };
            }
        }

        public Dictionary<string, PropertyData> Properties { get; }

        public object this[string propertyName] => Properties[propertyName].Value;
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }
}

// Device stand-in for the Reliance printer library (PTIRelianceLib), which no package registry
// serves. No Reliance printer is attached to these machines, so IsDeviceReady is false, unless the
// environment variable RELIANCE_PRINTER names the sensor flags of a simulated one (for example
// "PaperPresent", or "None" for a printer out of paper).
using System;
using PTIRelianceLib.Protocol;

namespace PTIRelianceLib
{
    public class ReliancePrinter : IDisposable
    {
        private readonly string _sensors = Environment.GetEnvironmentVariable("RELIANCE_PRINTER");

        public bool IsDeviceReady => !string.IsNullOrEmpty(_sensors);

        public Status GetStatus()
        {
            return new Status { SensorStatus = (SensorStatuses)Enum.Parse(typeof(SensorStatuses), _sensors) };
        }

        public void Dispose()
        {
        }
    }
}

namespace PTIRelianceLib.Protocol
{
    [Flags]
    public enum SensorStatuses
    {
        None = 0,
        PaperPresent = 1
    }

    public class Status
    {
        public SensorStatuses SensorStatus { get; set; }
    }
}

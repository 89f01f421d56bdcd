using System;
using System.Threading;
using HidSharp;

namespace QUAVONIX.Shell.Terminal.UsbLibrary
{
    /// <summary>
    /// One USB HID device, found by vendor and product id: input reports go to
    /// DataRecievedCallback as they arrive, and SendData writes output reports.
    /// </summary>
    public class SpecifiedDevice : IDisposable
    {
        private readonly HidDevice _device;
        private readonly HidStream _stream;
        private readonly Thread _readThread;

        private SpecifiedDevice(HidDevice device)
        {
            _device = device;
            _stream = device.Open();
            _stream.ReadTimeout = Timeout.Infinite;
            _readThread = new Thread(ReadReports) { IsBackground = true };
            _readThread.Start();
        }

        public Action<byte[]> DataRecievedCallback { get; set; }

        /// <summary>
        /// Null when no such device is attached.
        /// </summary>
        public static SpecifiedDevice FindSpecifiedDevice(int vendorId, int productId)
        {
            var device = DeviceList.Local.GetHidDeviceOrNull(vendorId, productId);
            return device == null ? null : new SpecifiedDevice(device);
        }

        /// <summary>
        /// Writes one output report; its first byte is the report id, and the rest is zero-padded
        /// to the device's report length.
        /// </summary>
        public void SendData(byte[] data)
        {
            var report = new byte[Math.Max(data.Length, _device.GetMaxOutputReportLength())];
            Array.Copy(data, report, data.Length);
            _stream.Write(report);
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        private void ReadReports()
        {
            var buffer = new byte[_device.GetMaxInputReportLength()];
            try
            {
                while (true)
                {
                    var count = _stream.Read(buffer, 0, buffer.Length);
                    var report = new byte[count];
                    Array.Copy(buffer, report, count);
                    DataRecievedCallback?.Invoke(report);
                }
            }
            catch (Exception)
            {
                // The stream was closed or the device removed.
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using QUAVONIX.Shell.CashDrawer;
using QUAVONIX.Shell.CashDrawer.Constants;
using Tests.Shared;
using Xunit;

namespace CashDrawer.Tests
{
    /// <summary>
    /// Needs the CUPS queue "Drawer" whose device is socket://127.0.0.1:9100 (the test script adds it).
    /// </summary>
    public class CashDrawerTests
    {
        private const string DrawerQueue = "Drawer";

        /// <summary>
        /// Returns the bytes that reach port 9100 while the action runs, waiting up to ten seconds.
        /// Each open call is placed inside the action so that it happens while the receiver is
        /// running.
        /// </summary>
        private static byte[] ReceiveOnPort9100(Action action)
        {
            return TcpReceiver.Receive(9100, action, TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void DrawerProgramRunsToTheEnd()
        {
            // The program is expected next to the test assembly. Standard output is read to the
            // end before WaitForExit, so a full output pipe cannot stall the child process.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QUAVONIX.Shell.CashDrawer.exe");
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Hello World!", output);
            }
        }

        [Fact]
        public void ConfiguredNetworkDrawerSendsItsOpenSignal()
        {
            var config = CashDrawerIntegration.ConfigureCashDrawer("Network Printer Cash Drawer", DrawerQueue);
            Assert.Equal("TCP:127.0.0.1", config.Port);

            var received = ReceiveOnPort9100(() =>
                Assert.True(CashDrawerIntegration.OpenCashDrawer(new[] { "16″ Cash Drawer" }, config).IsSuccessful));

            // The same five bytes come out whether the printer names are given or null, because
            // the configuration, not the name, decides which drawer is opened.
            Assert.Equal(new byte[] { 27, 112, 0, 25, 250 }, received);

            // Without printer names the preset drawer is opened all the same.
            received = ReceiveOnPort9100(() => Assert.True(CashDrawerIntegration.OpenCashDrawer(null, config).IsSuccessful));
            Assert.Equal(new byte[] { 27, 112, 0, 25, 250 }, received);
        }

        [Fact]
        public void PrinterNameOpensTheDrawerThroughThePrintersPort()
        {
            var received = ReceiveOnPort9100(() =>
                Assert.True(CashDrawerIntegration.OpenCashDrawer(new[] { DrawerQueue }).IsSuccessful));

            // Opening by a queue name sends a single byte, 7, through CUPS to the queue's device.
            // This differs from the five-byte command of the configured network drawer.
            Assert.Equal(new byte[] { 7 }, received);
        }

        [Fact]
        public void ConfigureCashDrawerResolvesModelAndPrinter()
        {
            var config = CashDrawerIntegration.ConfigureCashDrawer("APG Vasario Cash Drawer", DrawerQueue);
            // A Vasario model resolves to the Star printer class with the queue's TCP address. A
            // 16″ model with a queue that does not exist still gets a usbprn: port made from the
            // name, while an unknown model gives null instead of a configuration.
            Assert.Equal("QUAVONIX.Shell.CashDrawer.Services.StarPrinterWithCashDrawer", config.InstanceType);
            Assert.Equal("TCP:127.0.0.1", config.Port);

            Assert.Equal("usbprn:No Such Printer", CashDrawerIntegration.ConfigureCashDrawer("16″ Cash Drawer", "No Such Printer").Port);
            Assert.Null(CashDrawerIntegration.ConfigureCashDrawer("Unknown Drawer", DrawerQueue));
        }

        [Fact]
        public void UnreachableNetworkDrawerFailsWithTheMessage()
        {
            // Nothing listens on port 9100 here.
            var config = CashDrawerIntegration.ConfigureCashDrawer("Network Printer Cash Drawer", DrawerQueue);
            // The connection failure comes back in the response, with IsSuccessful false and a
            // non-empty message, rather than as an exception.
            var response = CashDrawerIntegration.OpenCashDrawer(new[] { "16″ Cash Drawer" }, config);
            Assert.False(response.IsSuccessful);
            Assert.False(string.IsNullOrEmpty(response.ErrorMessage));

            // StarIO's own port errors end the open quietly.
            Assert.True(CashDrawerIntegration.OpenCashDrawer(new[] { "No Such Printer" }).IsSuccessful);
        }
    }
}

/*
 * Integration tests drive PrinterIntegration against real CUPS queues. Print calls run inside
 * ReceiveJob, which listens on the loopback port the narrow queue delivers to and returns the raw
 * job text, so each test can check that PostScript came out. Image, HTML and PDF input are all
 * passed as base64. One test changes the narrow queue's page size through lpoptions and restores
 * it in a finally block, and another sets the RELIANCE_PRINTER environment variable and clears it
 * afterwards, so the machine and process state stay as the other tests expect.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using QUAVONIX.Shell.Printers;
using QUAVONIX.Shell.Printers.Models;
using Tests.Shared;
using Xunit;

namespace Printers.Tests
{
    /// <summary>
    /// Needs the narrow CUPS queue "Receipt" that delivers to socket://127.0.0.1:9101, and the wide
    /// queue "Drawer" (the test script adds both).
    /// </summary>
    public class PrintersTests
    {
        /// <summary>
        /// The queue name serves both to pick the printer and as the target whose PageSize
        /// lpoptions changes.
        /// </summary>
        private const string Receipt = "Receipt";

        /// <summary>
        /// Runs the print call and returns the job CUPS delivers to the queue's listener.
        /// </summary>
        private static string ReceiveJob(Func<PrintReceiptModel> print)
        {
            // The listener starts before print runs, so the connection the queue opens is accepted
            // within 60 s. The bytes are decoded as ASCII because only the PostScript header is
            // checked. A failed print result fails the assertion inside the action, and Receive's
            // finally block still stops the listener.
            return Encoding.ASCII.GetString(TcpReceiver.Receive(9101, () =>
            {
                var result = print();
                Assert.True(result.isSuccess, result.errorMessage);
            }, TimeSpan.FromSeconds(60)));
        }

        private static string Base64Png()
        {
            // Builds a 200 by 100 white image with a black 180 by 20 bar and returns the PNG as
            // bare base64. Callers add a data URL prefix themselves when they want one.
            using (var bitmap = new Bitmap(200, 100))
            using (var png = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.FillRectangle(Brushes.Black, 10, 10, 180, 20);
                }
                bitmap.Save(png, ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
        }

        private static void SetReceiptPageSize(string pageSize)
        {
            // Sets the Receipt queue's default PageSize through the CUPS lpoptions command. The
            // exit code is not checked.
            using (var process = Process.Start(new ProcessStartInfo("lpoptions", "-p " + Receipt + " -o PageSize=" + pageSize) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full redirected pipe
                // cannot stall lpoptions.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        [Fact]
        public void AvailablePrintersGiveWidthAndNarrowness()
        {
            var printers = PrinterIntegration.GetAvailablePrinters();

            var receipt = printers.Single(p => p.name == Receipt);
            // The narrow queue must report a printable width between 9.8 and 9.9 cm and be flagged
            // small, while Drawer must not be flagged small.
            Assert.InRange(receipt.printableAreaInCentimeter, 9.8f, 9.9f);
            Assert.True(receipt.isSmall);
            Assert.False(printers.Single(p => p.name == "Drawer").isSmall);
        }

        [Fact]
        public void PrintImageWithoutNameGoesToTheNarrowPrinter()
        {
            // With an empty printer name, PrintImage must pick the narrow queue by itself, so the
            // job has to reach Receipt's listener. The image goes in here as a data URL.
            var job = ReceiveJob(() => PrinterIntegration.PrintImage("data:image/png;base64," + Base64Png(), ""));

            Assert.StartsWith("%!PS", job);
        }

        [Fact]
        public void PrintHtmlDeliversAJob()
        {
            var html = Convert.ToBase64String(Encoding.UTF8.GetBytes("<html><body><h1>Receipt</h1><p>Total $1.00</p></body></html>"));

            Assert.StartsWith("%!PS", ReceiveJob(() => PrinterIntegration.PrintHTML(html, Receipt)));
        }

        [Fact]
        public void PrintPdfDeliversAJob()
        {
            var pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
                      "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Contents 4 0 R>>endobj\n" +
                      "4 0 obj<</Length 21>>stream\n0 0 m 100 50 l S\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

            // The hand-written one-page PDF is turned into ASCII bytes and then base64, and the
            // queue must still produce PostScript from it.
            Assert.StartsWith("%!PS", ReceiveJob(() => PrinterIntegration.PrintPDF(Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf)), Receipt)));
        }

        [Fact]
        public void NoNarrowPrinterIsOffline()
        {
            // With a Letter page size the Receipt queue no longer counts as narrow, so no printer
            // qualifies when no name is given.
            SetReceiptPageSize("Letter");
            try
            {
                // A whitespace name finds no narrow queue and must fail with Offline instead of
                // printing. A null name to the status call must report Offline the same way.
                var result = PrinterIntegration.PrintImage(Base64Png(), " ");
                Assert.False(result.isSuccess);
                Assert.Equal(PrinterStatusCode.Offline, result.printerStatusCode);
                Assert.Equal(PrinterStatusCode.Offline, PrinterIntegration.GetStatusOfPrinter(null));
            }
            finally
            {
                // Runs in finally so the other tests, which expect Receipt to be narrow, see it
                // that way again even when an assertion above fails.
                SetReceiptPageSize("MonarchEnvelope");
            }
        }

        [Fact]
        public void StatusComesFromThePrintersHandler()
        {
            // A printer without a handler cannot be asked, so it reads as offline.
            Assert.Equal(PrinterStatusCode.Offline, PrinterIntegration.GetStatusOfPrinter(Receipt));
            try
            {
                // The Reliance status follows RELIANCE_PRINTER: unset reads as Offline,
                // PaperPresent as OnlineAndReady and None as NoPaper.
                Environment.SetEnvironmentVariable("RELIANCE_PRINTER", null);
                Assert.Equal(PrinterStatusCode.Offline, PrinterIntegration.GetStatusOfPrinter("Reliance"));

                Environment.SetEnvironmentVariable("RELIANCE_PRINTER", "PaperPresent");
                Assert.Equal(PrinterStatusCode.OnlineAndReady, PrinterIntegration.GetStatusOfPrinter("Reliance"));

                Environment.SetEnvironmentVariable("RELIANCE_PRINTER", "None");
                Assert.Equal(PrinterStatusCode.NoPaper, PrinterIntegration.GetStatusOfPrinter("Reliance"));
                // Data that is not even base64 still yields the NoPaper status, so the printer's
                // status decides the refusal rather than the payload.
                var refused = PrinterIntegration.PrintPDF("not even base64", "Reliance");
                Assert.False(refused.isSuccess);
                Assert.Equal(PrinterStatusCode.NoPaper, refused.printerStatusCode);
            }
            finally
            {
                // Environment variables are process-wide, so clearing this one keeps later tests
                // from seeing a leftover value.
                Environment.SetEnvironmentVariable("RELIANCE_PRINTER", null);
            }
        }
    }
}

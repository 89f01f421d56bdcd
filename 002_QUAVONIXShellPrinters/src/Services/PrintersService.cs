/*
 * Lists installed printers through WMI and prints base64 receipts as HTML, image or PDF. Each
 * print method first resolves a printer: an empty name falls back to the first printer whose
 * default paper is narrower than 20 cm, and a name with a registered status checker must report
 * ready before anything prints. HTML is rendered to a JPEG bitmap and images are decoded, and both
 * are then drawn on one page by Print, scaled to fit. PDFs go through PrintPDFReceipt, which
 * writes them to a temp file and sends that file to the shared PdfPrint instance while holding a
 * lock on the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;
using QUAVONIX.Shell.Printers.Interfaces;
using QUAVONIX.Shell.Printers.Models;
using CoreHtmlToImage;
using PdfPrintingNet;

namespace QUAVONIX.Shell.Printers.Services
{
    public class PrintersService : IPrintersService
    {
        /// <summary>
        /// One instance is shared by every call, and PrintPDFReceipt sets and clears its
        /// PrinterName per job, so PDF prints run one at a time.
        /// </summary>
        private readonly PdfPrint _pdfPrint = new PdfPrint("YOUR_LICENSEE_NAME", "YOUR_LICENSE_KEY")
        {
            SettingDialog = false
        };

        /// <summary>
        /// Maps exact printer names to status checkers; only names listed here get a status check
        /// before printing, and the lookup is case-sensitive because the dictionary uses the
        /// default string comparer.
        /// </summary>
        private readonly Dictionary<string, IPrintersStatusChecker> _printerNameHandlers =
            new Dictionary<string, IPrintersStatusChecker>
            {
                {"Reliance", new ReliancePrinterService()},
            };

        /// <summary>
        /// Builds descriptions from every Win32_Printer entry; an entry whose properties fail to
        /// read or parse is dropped by the catch and the loop moves on to the next printer.
        /// </summary>
        public List<PrinterDescription> GetAvailablePrinters()
        {
            List<PrinterDescription> printers = new List<PrinterDescription>();
            // Printers whose default paper is narrower than this many centimetres are marked
            // small, and the print methods fall back to the first of them.
            int smallPrinterMaxWidthCm = 20;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "root\\CIMV2", "SELECT * FROM Win32_Printer");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {
                    var printerDescription = new PrinterDescription();
                    printerDescription.name = queryObj.Properties["Name"].Value.ToString();
                    // A missing resolution leaves dpiX or dpiY at zero.
                    if (queryObj.Properties["HorizontalResolution"].Value != null)
                    {
                        printerDescription.dpiX = int.Parse(queryObj.Properties["HorizontalResolution"].Value.ToString());
                    }

                    if (queryObj.Properties["VerticalResolution"].Value != null)
                    {
                        printerDescription.dpiY = int.Parse(queryObj.Properties["VerticalResolution"].Value.ToString());
                    }

                    PrinterSettings printerSettings = new PrinterSettings
                    {
                        PrinterName = printerDescription.name
                    };
                    // PaperSize.Width is in hundredths of an inch, so 80 mm roll paper reported as
                    // 315 gives 315 * 2.54 / 100 = 8.0 cm (small), while A4 at 827 gives 21.0 cm
                    // (not small).
                    printerDescription.printableAreaInCentimeter =
                        (float) (printerSettings.DefaultPageSettings.PaperSize.Width * 2.54 / 100);
                    printerDescription.isSmall = printerDescription.printableAreaInCentimeter < smallPrinterMaxWidthCm;
                    printers.Add(printerDescription);
                }
                catch (Exception)
                {
                }
            }

            return printers;
        }

        /// <summary>
        /// Resolves the printer, checks its status if a checker is registered, then decodes and
        /// prints the PDF; a bad or null base64 string throws out of this method, since only
        /// PrintPDFReceipt catches exceptions.
        /// </summary>
        public PrintReceiptModel PrintPDF(string receiptDataBase64, string printerName)
        {
            // The fallback re-runs the full WMI listing on every call and takes the first small
            // printer in the order WMI returns them.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                var printer = GetAvailablePrinters()
                .FirstOrDefault(p => p.isSmall);

                if (printer != null)
                    printerName = printer.name;
            }

            // With no name and no small printer, the result is Offline and carries no error
            // message.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return new PrintReceiptModel
                {
                    isSuccess = false,
                    printerStatusCode = PrinterStatusCode.Offline
                };
            }

            // A printer with no registered checker goes straight to printing.
            if (_printerNameHandlers.TryGetValue(printerName, out IPrintersStatusChecker handler))
            {
                var checkStatusResult = handler.GetPrinterStatus();
                if (checkStatusResult != PrinterStatusCode.OnlineAndReady)
                {
                    return new PrintReceiptModel
                    {
                        isSuccess = false,
                        printerStatusCode = checkStatusResult
                    };
                }
            }

            byte[] receiptData = Convert.FromBase64String(receiptDataBase64);
            return PrintPDFReceipt(receiptData, printerName);
        }

        /// <summary>
        /// Resolves the printer the same way the print methods do, but a printer with no registered
        /// checker is reported Offline even when it is installed.
        /// </summary>
        public PrinterStatusCode GetStatusOfPrinter(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                var printer = GetAvailablePrinters()
                    .FirstOrDefault(p => p.isSmall);

                if (printer != null)
                    printerName = printer.name;
            }

            if (string.IsNullOrWhiteSpace(printerName))
            {
                
                return PrinterStatusCode.Offline;
            }

            if (_printerNameHandlers.TryGetValue(printerName, out IPrintersStatusChecker handler))
            {
                return handler.GetPrinterStatus();
            }
            return  PrinterStatusCode.Offline;
        }

        /// <summary>
        /// Decodes the base64 text as UTF-8 HTML, renders it to an image and prints that image
        /// scaled to one page.
        /// </summary>
        public PrintReceiptModel PrintHTML(string receiptDataBase64, string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                var printer = GetAvailablePrinters()
                    .FirstOrDefault(p => p.isSmall);

                if (printer != null)
                    printerName = printer.name;
            }

            if (string.IsNullOrWhiteSpace(printerName))
            {
                return new PrintReceiptModel
                {
                    isSuccess = false,
                    printerStatusCode = PrinterStatusCode.Offline
                };
            }

            if (_printerNameHandlers.TryGetValue(printerName, out IPrintersStatusChecker handler))
            {
                var checkStatusResult = handler.GetPrinterStatus();
                if (checkStatusResult != PrinterStatusCode.OnlineAndReady)
                {
                    return new PrintReceiptModel
                    {
                        isSuccess = false,
                        printerStatusCode = checkStatusResult
                    };
                }
            }

            byte[] receiptData = Convert.FromBase64String(receiptDataBase64);
            string html = Encoding.UTF8.GetString(receiptData);
            // Renders the HTML 1024 pixels wide as a JPEG at quality 100, and the returned bytes
            // back the stream that the Bitmap reads.
            using (var ms = new MemoryStream(new HtmlConverter().FromHtmlString(html, 1024, ImageFormat.Jpg, 100)))
            {
                // The Bitmap is built and printed inside the using block, while the stream is
                // still open, and disposed after.
                using (var image = new Bitmap(ms))
                    return Print(image, printerName);
            }
        }

        /// <summary>
        /// Uses the same resolution and status steps as PrintHTML, then decodes the base64 straight
        /// into an image.
        /// </summary>
        public PrintReceiptModel PrintImage(string receiptDataBase64, string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                var printer = GetAvailablePrinters()
                    .FirstOrDefault(p => p.isSmall);

                if (printer != null)
                    printerName = printer.name;
            }

            if (string.IsNullOrWhiteSpace(printerName))
            {
                return new PrintReceiptModel
                {
                    isSuccess = false,
                    printerStatusCode = PrinterStatusCode.Offline
                };
            }

            if (_printerNameHandlers.TryGetValue(printerName, out IPrintersStatusChecker handler))
            {
                var checkStatusResult = handler.GetPrinterStatus();
                if (checkStatusResult != PrinterStatusCode.OnlineAndReady)
                {
                    return new PrintReceiptModel
                    {
                        isSuccess = false,
                        printerStatusCode = checkStatusResult
                    };
                }
            }
            
            // Only the exact PNG data-URL prefix is removed; plain base64 for any format GDI+ can
            // read passes through unchanged.
            var base64data = receiptDataBase64.Replace("data:image/png;base64,","");
            using(var ms = new MemoryStream(Convert.FromBase64String(base64data)))
            {
                // Printed while the stream is still open, as the image needs it.
                using (var image = Image.FromStream(ms))
                    return Print(image, printerName);
            }
        }

        /// <summary>
        /// Synchronized takes a lock on this service instance for the whole call, covering the set,
        /// print and reset of PrinterName.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public PrintReceiptModel PrintPDFReceipt(byte[] pdf, string printerName = null)
        {
            _pdfPrint.PrinterName = printerName;
            // GetTempFileName creates an empty file that the PDF bytes then overwrite, and the
            // finally block deletes it on success, failure and exception alike.
            var tempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(tempFile, pdf);
                // Any status other than Ok gives isSuccess false with no error message, whereas an
                // exception carries its message.
                var status = _pdfPrint.Print(tempFile);
                return new PrintReceiptModel
                {
                    isSuccess = status == PdfPrint.Status.Ok
                };
            }
            catch (Exception e)
            {
                return new PrintReceiptModel
                {
                    isSuccess = false,
                    errorMessage = e.Message
                };
            }
            finally
            {
                _pdfPrint.PrinterName = null;
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Prints the image as a single page, scaled to fit the printable area with its aspect
        /// ratio kept. Success only means that spooling did not throw, and printerStatusCode stays
        /// at its default value, OnlineAndReady.
        /// </summary>
        public PrintReceiptModel Print(Image image, string printerName = null)
        {
            PrintDocument printDocument = new PrintDocument
            {
                PrinterSettings =
                {
                    PrinterName = printerName
                }
            };
            // Runs for each page during Print; it never sets HasMorePages, so exactly one page is
            // printed.
            PrintPageEventHandler printPageHandler = delegate(object sender, PrintPageEventArgs args)
            {
                PrinterSettings printerSettings = new PrinterSettings
                {
                    PrinterName = printerName
                };
                args.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                args.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                args.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                args.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                // Prepended, so this resolution correction acts on drawing coordinates before the
                // fit scale that is appended below.
                args.Graphics.ScaleTransform(image.HorizontalResolution / args.Graphics.DpiX,
                    image.VerticalResolution / args.Graphics.DpiY, MatrixOrder.Prepend);
                // Image size in hundredths of an inch at the device resolution, the same unit as
                // the printable area.
                PointF pdfSize = new PointF(image.Size.Width / args.Graphics.DpiX * 100f,
                    image.Size.Height / args.Graphics.DpiY * 100f);
                // Mono leaves PrintableArea empty; there the page bounds, in the same unit, stand in.
                var printableArea = args.PageSettings.PrintableArea.IsEmpty ? args.PageBounds : args.PageSettings.PrintableArea;
                // Example: a 576 x 1200 px image at 203 dpi is 283.7 x 591.1; on a printable area
                // of 283 x 1100 the ratios are 0.9975 and 1.86.
                pdfSize.X = (float) Math.Floor(printableArea.Width) / pdfSize.X;
                pdfSize.Y = (float) Math.Floor(printableArea.Height) / pdfSize.Y;
                // The smaller ratio makes both dimensions fit, so in that example 0.9975 is used
                // and the image is bound by its width.
                float scale = Math.Min(pdfSize.X, pdfSize.Y);
                args.Graphics.ScaleTransform(scale, scale, MatrixOrder.Append);
                args.Graphics.DrawImageUnscaled(image, 0, 0);
            };

            printDocument.PrintPage += printPageHandler;
            try
            {
                // Set before Print so the page settings that reach the handler carry zero margins.
                printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                printDocument.Print(); 
                return new PrintReceiptModel
                {
                    isSuccess = true
                };
            }
            catch (Exception e)
            {
                // The message also goes to trace listeners, in addition to being returned to the
                // caller.
                Trace.WriteLine(e.Message);
                return new PrintReceiptModel
                {
                    isSuccess = false,
                    errorMessage = e.Message
                };
            }
            finally
            {
                // Disposed on every path, including after an exception.
                printDocument.Dispose();
            }
        }
    }
}

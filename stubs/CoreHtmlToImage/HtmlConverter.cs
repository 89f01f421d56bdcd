// Stand-in for CoreHtmlToImage, which no package registry serves: renders HTML to an image with
// wkhtmltoimage (Debian package wkhtmltopdf).
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CoreHtmlToImage
{
    public enum ImageFormat
    {
        Jpg,
        Png
    }

    public class HtmlConverter
    {
        public byte[] FromHtmlString(string html, int width = 1024, ImageFormat format = ImageFormat.Jpg, int quality = 100)
        {
            var startInfo = new ProcessStartInfo("wkhtmltoimage",
                $"--quiet --width {width} --quality {quality} --format {format.ToString().ToLowerInvariant()} - -")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            using (var image = new MemoryStream())
            {
                var input = Encoding.UTF8.GetBytes(html);
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                process.StandardOutput.BaseStream.CopyTo(image);
                process.WaitForExit();
                return image.ToArray();
            }
        }
    }
}

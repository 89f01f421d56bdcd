// Plain stand-in for the vendor's ActiveX signature renderer that FakeSignHostForm hosts. It keeps
// the points it is given and renders nothing: ConvertSignatureToImageBuffer gives an empty image.
using System.Windows.Forms;

namespace SignatureDisplay
{
    public class SigDisplayControl : Control
    {
        public string SignatureData { get; private set; } = "";

        public void SetOPOSBCNIBBLESignatureData(string signatureData)
        {
            SignatureData = signatureData ?? "";
        }

        public string ConvertSignatureToImageBuffer(int imageFormat, int width, int height, bool keepAspectRatio)
        {
            return "";
        }
    }
}

using System.Windows.Forms;
using SignatureDisplay;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    /// <summary>
    /// A form that is never shown: it only hosts the signature display control, an ActiveX
    /// control, which needs a parent window.
    /// </summary>
    public class FakeSignHostForm : Form
    {
        public FakeSignHostForm()
        {
            SigDisplay = new SigDisplayControl();
            Controls.Add(SigDisplay);
        }

        public SigDisplayControl SigDisplay { get; }
    }
}

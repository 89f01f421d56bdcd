/*
 * Renders a stored signature point string into two image buffers through the signature display of
 * a temporary host form, one at the base size and one enlarged. GetSignatureImage reads the size,
 * ratio and points that SetRatio and SetPoints store.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public class SignProc
    {
        public System.Tuple<byte[], byte[]> GetSignatureImage()
        {
            var w = _baseSignatureWidth;
            var h = _baseSignatureHeight;

            using (FakeSignHostForm form = new FakeSignHostForm())
            {
                form.SigDisplay.SetOPOSBCNIBBLESignatureData(_points);

                var baseframe = form.SigDisplay.ConvertSignatureToImageBuffer(1, w, h, false);
                // The casts truncate, so with the defaults 270x50 and ratio 2 the large frame is
                // 540x100.
                var bigframe = form.SigDisplay.ConvertSignatureToImageBuffer(1, (int) (w * _bigSignatureScaleRatio),
                    (int) (h * _bigSignatureScaleRatio), false);

                // The text buffers become bytes with the platform's default encoding.
                var encoding = System.Text.Encoding.Default;
                var baseImage = encoding.GetBytes(baseframe);
                var bigimage = encoding.GetBytes(bigframe);

                return new System.Tuple<byte[], byte[]>(baseImage, bigimage);
            }
        }

        public void SetRatio(int sigwidth, int sigheight, float scaleratio)
        {
            _baseSignatureWidth = sigwidth;
            _baseSignatureHeight = sigheight;
            _bigSignatureScaleRatio = scaleratio;
        }

        public void SetPoints(string pointArray)
        {
            _points = pointArray;
        }

        private string _points;
        private int _baseSignatureHeight = 50;
        private int _baseSignatureWidth = 270;
        private float _bigSignatureScaleRatio = 2;
    }
}

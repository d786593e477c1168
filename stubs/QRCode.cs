// Stand-in for the ThoughtWorks QR code library.
using System;
using System.Drawing;
using System.Text;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { ALPHA_NUMERIC, NUMERIC, BYTE }
        public enum ERROR_CORRECTION { L, M, Q, H }
        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; }
        public int QRCodeVersion { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }
        public Bitmap Encode(string content, Encoding encoding) { throw new NotImplementedException("QR codes"); }
    }

    public class QRCodeDecoder
    {
        public string decode(Data.QRCodeBitmapImage image, Encoding encoding) { throw new NotImplementedException("QR codes"); }
    }
}

namespace ThoughtWorks.QRCode.Codec.Data
{
    public class QRCodeBitmapImage
    {
        public readonly Bitmap Image;
        public QRCodeBitmapImage(Bitmap image) { Image = image; }
    }
}

// Stand-in for the ThoughtWorks QR code library, handing the work to ZXing.Net.
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { ALPHA_NUMERIC, NUMERIC, BYTE }
        public enum ERROR_CORRECTION { L, M, Q, H }
        /// <summary>
        /// Never read here: ZXing picks the mode from the content, while the ThoughtWorks encoder
        /// encodes in the mode that is set.
        /// </summary>
        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; } = 4;
        /// <summary>
        /// 0 lets the encoder choose the smallest version that holds the content.
        /// </summary>
        public int QRCodeVersion { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.M;

        public Bitmap Encode(string content, Encoding encoding)
        {
            QrCodeEncodingOptions options = new QrCodeEncodingOptions
            {
                CharacterSet = encoding.WebName,
                ErrorCorrection = new[] { ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H }[(int)QRCodeErrorCorrect],
                Margin = 1,
            };
            if (QRCodeVersion > 0) options.QrVersion = QRCodeVersion;
            int modules = new QRCodeWriter().encode(content, BarcodeFormat.QR_CODE, 0, 0, options.Hints).Width;
            options.Width = options.Height = modules * QRCodeScale;
            return new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = options }.Write(content);
        }
    }

    public class QRCodeDecoder
    {
        public string decode(Data.QRCodeBitmapImage image, Encoding encoding)
        {
            BarcodeReader reader = new BarcodeReader { Options = { CharacterSet = encoding.WebName, PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }, TryHarder = true } };
            Result result = reader.Decode(image.Image);
            if (result == null) throw new System.Exception("no QR code found");
            return result.Text;
        }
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

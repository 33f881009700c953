using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace EsBarcode
{
    /// <summary>
    /// Draws the picture of a 2-D barcode standard with ZXing.Net: a QR code, or a linear barcode
    /// (Code 128) for any other code type, of the given size, with the standard's logo in the
    /// middle of a QR code, and saves it as a PNG file.
    /// </summary>
    public class BarcodeHelper
    {
        /// <summary>
        /// Encodes content into savePath (a PNG). errorCorrectionLevel is 0..3 (L, M, Q, H) and is
        /// used by QR codes only; pureBarcode leaves the text out under a linear barcode. The
        /// logo, when hasLogo and the file exists, covers a fifth of the side of a QR code, and
        /// a high level lets the code still be read. textStyle and protectiveStrip are kept with
        /// the standard for the clients that draw them; they do not change the encoded picture.
        /// Throws when the content cannot be encoded (e.g. empty) or the file cannot be written.
        /// </summary>
        public void EncodeAndSaveFile(string content, CESEnum_CodeType codeType, int width, int height, bool hasLogo, string logoPath,
            string savePath, bool pureBarcode, string textStyle, int errorCorrectionLevel, bool protectiveStrip)
        {
            bool qr = codeType == CESEnum_CodeType.kQRCode;
            var options = new EncodingOptions { Width = width, Height = height, Margin = 1, PureBarcode = pureBarcode };
            options.Hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
            if (qr)
            {
                ErrorCorrectionLevel[] levels = { ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H };
                options.Hints[EncodeHintType.ERROR_CORRECTION] = levels[Math.Max(0, Math.Min(3, errorCorrectionLevel))];
            }
            var writer = new BarcodeWriter { Format = qr ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128, Options = options };
            using (Bitmap bmp = writer.Write(content))
            {
                if (qr && hasLogo && File.Exists(logoPath))
                {
                    using (Image logo = Image.FromFile(logoPath))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        int side = Math.Min(bmp.Width, bmp.Height) / 5;
                        g.DrawImage(logo, (bmp.Width - side) / 2, (bmp.Height - side) / 2, side, side);
                    }
                }
                string dir = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                bmp.Save(savePath, ImageFormat.Png);
            }
        }
    }
}

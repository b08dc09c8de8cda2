/*
 * Turns text into a QR code image for printed documents (the verification code in a document's
 * header), with QRCoder's PNG renderer, frozen so any thread may use it.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace pos_app.Shared.Helpers
{
    public static class CodeImageHelper
    {
        /// <summary>The QR code of <paramref name="text"/>, <paramref name="scale"/> pixels a module; null when it cannot be made.</summary>
        public static ImageSource? GenerateQr(string text, int scale)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
                var png = new PngByteQRCode(data).GetGraphic(System.Math.Max(1, scale));
                var image = new BitmapImage();
                using (var stream = new MemoryStream(png))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}

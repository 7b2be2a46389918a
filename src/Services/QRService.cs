/*
 * Turns text into a frozen WPF BitmapImage of its QR code. QRCoder encodes the text at
 * error-correction level Q and renders PNG bytes at 20 pixels per module, and LoadImage decodes
 * those bytes. Blank input or any error gives null.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Sysavan.Services
{
    public class QRService
    {
        public BitmapImage GenerateQR(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;

            try 
            {
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q))
                // Use PngByteQRCode to avoid System.Drawing dependency
                using (PngByteQRCode qrCode = new PngByteQRCode(qrCodeData))
                {
                    // Get the PNG bytes directly, 20 pixels per module
                    byte[] imageData = qrCode.GetGraphic(20); 
                    return LoadImage(imageData);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error generando QR: " + ex.Message);
                return null;
            }
        }

        private BitmapImage LoadImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0) return null;
            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            // Freezing makes the image immutable, so it can be used on threads other than the one
            // that created it.
            image.Freeze();
            return image;
        }
    }
}

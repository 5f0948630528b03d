using Avalonia.Media.Imaging;
using QRCoder;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Generates QR code bitmaps for the invite modal, rendered by QRCoder as PNG and loaded as an Avalonia
/// Bitmap.
/// </summary>
internal static class QrCodeGenerator
{
    public static Bitmap GenerateQrCode(string text, int pixelsPerModule = 8)
    {
        using var qrGenerator = new QRCodeGenerator();
        // Error correction level M recovers about 15% of damaged modules; a higher level would
        // make the code denser at the same size.
        using var qrCodeData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var pngQrCode = new PngByteQRCode(qrCodeData);
        // Each module is pixelsPerModule pixels square, so the default 8 gives a 25-module code as
        // 200 pixels plus the quiet zone.
        var pngBytes = pngQrCode.GetGraphic(pixelsPerModule);
        using var stream = new System.IO.MemoryStream(pngBytes);
        return new Bitmap(stream);
    }
}

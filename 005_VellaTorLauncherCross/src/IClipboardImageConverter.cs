using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Turns clipboard image bytes of any platform format (DIB, TIFF, BMP, ...) into PNG bytes.
/// </summary>
public interface IClipboardImageConverter
{
    /// <summary>
    /// Returns the PNG encoding of the image, or null when no converter could decode it.
    /// </summary>
    Task<byte[]?> ConvertToPngAsync(byte[] bytes);
}

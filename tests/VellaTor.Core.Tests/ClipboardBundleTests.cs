/*
 * Exercises ClipboardBundle's round trip through its serialized bytes, Decode's refusal of altered
 * input, image creation and disposal, and the text size limit.
 */
using VellaTor.Core.Clipboard;

namespace VellaTor.Core.Tests;

public class ClipboardBundleTests
{
    [Fact]
    public void PlainBundle_RoundTripsThroughItsCanonicalBytes()
    {
        using var bundle = ClipboardBundle.Create("line one\r\nline two");
        // Decode reads the bytes from Serialize, and the equal BundleSha256 shows the hash follows
        // the normalized content, with CRLF already turned into LF by Create.
        using var decoded = ClipboardBundle.Decode(bundle.Serialize());

        Assert.Equal("line one\nline two", decoded.PlainText);
        Assert.False(decoded.IsRich);
        Assert.Equal(bundle.BundleSha256, decoded.BundleSha256);
    }

    [Fact]
    public void Decode_RefusesBadMagicAndTrailingBytes()
    {
        using var bundle = ClipboardBundle.Create("text");
        var bytes = bundle.Serialize();
        var badMagic = (byte[])bytes.Clone();
        badMagic[0] = (byte)'X';

        Assert.Throws<ClipboardBundleFormatException>(() => ClipboardBundle.Decode(badMagic));
        // One zero byte appended to otherwise valid bytes is enough to fail, so Decode expects the
        // input to end exactly where the bundle does.
        Assert.Throws<ClipboardBundleFormatException>(() => ClipboardBundle.Decode(bytes.Append((byte)0).ToArray()));
    }

    [Fact]
    public void ImageBundle_RequiresPng_AndClearedBundleRefusesUse()
    {
        Assert.Throws<ClipboardBundleFormatException>(() => ClipboardBundle.CreateImage(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }));
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0];
        var image = ClipboardBundle.CreateImage(png);
        Assert.True(image.IsImage);
        image.Dispose();
        Assert.Throws<ObjectDisposedException>(() => image.Serialize());
    }

    [Fact]
    public void Create_RefusesOversizedText()
    {
        var ex = Assert.Throws<ClipboardBundleTooLargeException>(() => ClipboardBundle.Create(new string('a', 2_000_000)));
        Assert.Equal(1048576L, ex.LimitBytes);
    }
}

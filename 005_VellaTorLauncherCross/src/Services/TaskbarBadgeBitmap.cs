/*
 * Fills a 32x32, 32-bit icon image in memory: a bitmap info header, then bottom-up color rows,
 * then a 1-bit transparency mask. A circle of one fixed color is drawn, everything outside it is
 * masked, and the count is printed on top in white, scaled-up 3x5 block glyphs.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Builds a 32x32 icon bitmap of a round badge with the count drawn as block digits, capped at "9+".</summary>
internal static class TaskbarBadgeBitmap
{
    /// <summary>
    /// Ten glyphs indexed by digit value; each string holds 5 rows of 3 cells, read row by row,
    /// where '1' is a lit cell.
    /// </summary>
    private static readonly string[] Digits =
    {
        "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001010010010", "111101111101111", "111101111001111"
    };

    internal static byte[] Create(int count)
    {
        // Zero and negative counts throw, so there is always something to draw.
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // 4264 bytes = 40 header + 4096 color (32 x 32 x 4) + 128 mask (32 rows x 4 bytes); the
        // mask starts at offset 4136.
        var raw = new byte[4264];
        BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(0), 40);
        BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(4), 32);
        // Height 64 counts the color rows and the mask rows together, as an icon image expects.
        BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(8), 64);
        BinaryPrimitives.WriteInt16LittleEndian(raw.AsSpan(12), 1);
        BinaryPrimitives.WriteInt16LittleEndian(raw.AsSpan(14), 32);
        BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(20), 4096);

        // Opaque circular fill; pixels outside the circle are set in the AND mask.
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // The pixel is inside when its distance from the center (15.5, 15.5) is at most
                // 15.5, since 15.5 squared is 240.25.
                bool fill = Math.Pow(x - 15.5, 2) + Math.Pow(y - 15.5, 2) <= 240.25;
                // Rows are stored bottom-up, so top row y = 0 is written at stored row 31.
                int source = 31 - y;
                if (fill)
                {
                    int pixel = 40 + (source * 32 + x) * 4;
                    raw[pixel] = 0x3a; raw[pixel + 1] = 0x43; raw[pixel + 2] = 0xcd; raw[pixel + 3] = 0xff;
                }
                else raw[4136 + source * 4 + x / 8] |= (byte)(0x80 >> x % 8);
            }

        // Counts above 9 are shown as "9+", so at most two glyphs are drawn.
        string text = count > 9 ? "9+" : count.ToString(CultureInfo.InvariantCulture);
        // Each glyph is 9 pixels wide; one glyph starts at x = 11 (spans 11 to 19), two start at 5
        // and 17.
        int left = text.Length == 1 ? 11 : 5;
        foreach (char character in text)
        {
            string glyph = character == '+' ? "000010111010000" : Digits[character - '0'];
            for (int row = 0; row < 5; row++)
                for (int column = 0; column < 3; column++)
                    if (glyph[row * 3 + column] == '1')
                        for (int y = 0; y < 3; y++)
                            for (int x = 0; x < 3; x++)
                            {
                                // Each lit cell becomes a 3x3 block; rows 8 through 22 hold the
                                // 15-pixel glyph height, again flipped bottom-up.
                                int pixel = 40 + ((31 - (8 + row * 3 + y)) * 32 + left + column * 3 + x) * 4;
                                raw[pixel] = raw[pixel + 1] = raw[pixel + 2] = raw[pixel + 3] = 255;
                            }
            left += 12;
        }
        return raw;
    }
}

using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Collision-safe escaping for untrusted identifiers (for example a relative path)
/// before they are interpolated into a log field, so a hostile value cannot forge
/// additional <c>key=value</c> fields or line-feed the event stream. Escapes control
/// characters, DEL, the C1 controls, and the Unicode line/paragraph separators. Other
/// non-ASCII text is preserved verbatim.
/// </summary>
public static class LogValue
{
    public static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        StringBuilder? builder = null;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c < 32 || c == 127 || (c >= 128 && c <= 159) || c == '\u2028' || c == '\u2029')
            {
                // Created on the first escape with the clean prefix copied, so input that needs no
                // escaping is returned unchanged without allocating.
                builder ??= new StringBuilder(value, 0, i, value.Length + 8);
                builder.Append(c <= 0xFF ? $"\\x{(int)c:x2}" : $"\\u{(int)c:x4}");
            }
            else
            {
                builder?.Append(c);
            }
        }

        return builder is null ? value : builder.ToString();
    }
}

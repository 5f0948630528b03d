using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using VellaTor.Core.Diagnostics;

namespace VellaTor;

/// <summary>
/// Resolves an IP address to the two-letter country that hosts it, using the db-ip "IP to Country Lite"
/// database shipped gzipped under <c>geo/</c> next to the relay binary.
///
/// Built once per process: the csv is read, turned into two sorted range arrays, and the lookup is then a
/// binary search — no per-request file access. If the database is missing or unreadable we fall back to
/// null rather than guessing a country.
/// </summary>
internal sealed class IpCountryLookup
{
    /// <summary>Path of the database file the relay looks for, relative to the relay binary's directory.</summary>
    internal const string RelativePath = "geo/dbip-country-lite.csv.gz";

    /// <summary>
    /// Lazy with the default thread-safe mode runs the factory once, so concurrent first callers
    /// share a single load task, and a load that returned null is never retried for the life of the
    /// process.
    /// </summary>
    private static readonly Lazy<Task<IpCountryLookup?>> Shared = new(
        static () => Task.Run(TryLoadDefault));

    /// <summary>
    /// The three v4 arrays are parallel: index i of each describes one range, with starts in
    /// ascending order as Find requires.
    /// </summary>
    private readonly uint[] _v4Start;
    private readonly uint[] _v4End;
    private readonly ushort[] _v4Country;

    private readonly UInt128[] _v6Start;
    private readonly UInt128[] _v6End;
    private readonly ushort[] _v6Country;

    private IpCountryLookup(
        uint[] v4Start, uint[] v4End, ushort[] v4Country,
        UInt128[] v6Start, UInt128[] v6End, ushort[] v6Country)
    {
        _v4Start = v4Start;
        _v4End = v4End;
        _v4Country = v4Country;
        _v6Start = v6Start;
        _v6End = v6End;
        _v6Country = v6Country;
    }

    internal int RangeCount => _v4Start.Length + _v6Start.Length;

    /// <summary>
    /// Starts loading the database off the request path. It is shared with <see cref="LookupShared"/>,
    /// so whatever is loaded stays loaded. Idempotent.
    /// </summary>
    internal static void Warm() => _ = Shared.Value;

    /// <summary>
    /// Looks <paramref name="address"/> up against the process-wide database, or returns <c>null</c> when
    /// the database has not been loaded yet or could not be read.
    ///
    /// Non-blocking on purpose: a connect that arrives while the file is still being read is answered
    /// without a country rather than held up.
    /// </summary>
    internal static string? LookupShared(IPAddress address)
    {
        var load = Shared.Value;
        // Result is read only once the task has completed successfully, so this never blocks; a
        // failed or null load gives null for every address.
        return load.IsCompletedSuccessfully ? load.Result?.Lookup(address) : null;
    }

    private static IpCountryLookup? TryLoadDefault()
    {
        var path = Path.Combine(AppContext.BaseDirectory, RelativePath);
        try
        {
            if (!File.Exists(path))
            {
                Telemetry.CaptureNotice(
                    $"IP country database missing at {path}; public IP is shown without a country.",
                    "client-address-echo",
                    ["ip-country-db-missing"]);
                return null;
            }
            using var input = File.OpenRead(path);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            // Load reads the whole stream before returning, so disposing the streams afterwards is
            // safe.
            return Load(gzip);
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError($"IP country database at {path} could not be loaded", ex);
            return null;
        }
    }

    /// <summary>Parses dbip-country-lite.csv (<c>start,end,COUNTRY</c>), dropping ranges with no country.</summary>
    internal static IpCountryLookup Load(Stream csv)
    {
        var v4 = new List<(uint Start, uint End, ushort Country)>(capacity: 400_000);
        var v6 = new List<(UInt128 Start, UInt128 End, ushort Country)>(capacity: 400_000);

        using var reader = new StreamReader(csv);
        while (reader.ReadLine() is { } line)
        {
            // A plain comma split assumes no field contains a comma; a line with fewer than three
            // fields is skipped.
            var fields = line.Split(',');
            if (fields.Length < 3)
            {
                continue;
            }
            if (!IPAddress.TryParse(fields[0].Trim('"'), out var start)
                || !IPAddress.TryParse(fields[1].Trim('"'), out var end)
                || start.AddressFamily != end.AddressFamily)
            {
                continue;
            }
            // Ranges with no usable country are dropped, so an address inside one is answered as
            // having no country rather than "ZZ".
            var code = EncodeCountry(fields[2].Trim('"'));
            if (code is not { } packed)
            {
                continue;
            }

            if (start.AddressFamily == AddressFamily.InterNetwork)
            {
                v4.Add((ToUInt32(start), ToUInt32(end), packed));
            }
            else
            {
                v6.Add((ToUInt128(start), ToUInt128(end), packed));
            }
        }

        // The file is sorted, but a sort is cheap next to the file read and removes any trust in it.
        v4.Sort(static (a, b) => a.Start.CompareTo(b.Start));
        // Only the start is compared, so ranges that share a start keep no defined order between
        // them.
        v6.Sort(static (a, b) => a.Start.CompareTo(b.Start));

        return new IpCountryLookup(
            [.. v4.Select(static r => r.Start)],
            [.. v4.Select(static r => r.End)],
            [.. v4.Select(static r => r.Country)],
            [.. v6.Select(static r => r.Start)],
            [.. v6.Select(static r => r.End)],
            [.. v6.Select(static r => r.Country)]);
    }

    /// <summary>
    /// The country hosting <paramref name="address"/>, or <c>null</c> when the database has no range for it.
    /// </summary>
    internal string? Lookup(IPAddress? address)
    {
        if (address is null)
        {
            return null;
        }
        if (address.IsIPv4MappedToIPv6)
        {
            // An IPv4-mapped IPv6 address, as a dual-stack socket reports IPv4 clients, is looked
            // up in the v4 table; otherwise it would miss every range.
            address = address.MapToIPv4();
        }

        return address.AddressFamily switch
        {
            AddressFamily.InterNetwork => Find(_v4Start, _v4End, _v4Country, ToUInt32(address)),
            AddressFamily.InterNetworkV6 => Find(_v6Start, _v6End, _v6Country, ToUInt128(address)),
            _ => null,
        };
    }

    private static string? Find<T>(T[] starts, T[] ends, ushort[] countries, T value) where T : IComparable<T>
    {
        var index = Array.BinarySearch(starts, value);
        if (index < 0)
        {
            // No range starts at this address: take the last one that starts before it.
            index = ~index - 1;
        }
        // index is -1 when the address is below the first start; the end check catches addresses
        // falling in a gap between ranges that were dropped or never listed.
        if (index < 0 || value.CompareTo(ends[index]) > 0)
        {
            return null;
        }
        return DecodeCountry(countries[index]);
    }

    /// <summary>
    /// Two ASCII uppercase letters packed into a <c>ushort</c>; <c>ZZ</c> (unknown) and anything else is
    /// treated as no country.
    /// </summary>
    private static ushort? EncodeCountry(string code) =>
        code.Length == 2 && char.IsAsciiLetterUpper(code[0]) && char.IsAsciiLetterUpper(code[1]) && code != "ZZ"
            ? (ushort)((code[0] << 8) | code[1])
            : null;

    private static string DecodeCountry(ushort packed)
    {
        Span<char> chars = stackalloc char[2] { (char)(packed >> 8), (char)(packed & 0xFF) };
        return new string(chars);
    }

    private static uint ToUInt32(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static UInt128 ToUInt128(IPAddress address)
    {
        var b = address.GetAddressBytes();
        UInt128 value = 0;
        foreach (var octet in b)
        {
            // Shifts the 16 bytes in network order, so the most significant byte comes first,
            // matching the order of the IPv4 packing.
            value = (value << 8) | octet;
        }
        return value;
    }
}

namespace VellaTor.Core.Transfers;

public static partial class TransferFileAccess
{
    /// <summary>
    /// Opens the path the way a send will and reads its first byte, so a lock, a permission
    /// problem or a cloud-only placeholder shows up now. Any failure becomes an unreadable result
    /// with its reason; nothing is thrown.
    /// </summary>
    public static ReadProbe Probe(string path)
    {
        try
        {
            using var stream = OpenSequentialRead(path);
            var length = stream.Length;
            if (length > 0) _ = stream.ReadByte();
            return new ReadProbe(Readable: true, Length: length, Reason: null!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException or System.Security.SecurityException)
        {
            return new ReadProbe(Readable: false, Length: 0, Reason: DescribeFailure(ex)) { ReasonKey = FailureReasonKey(ex) };
        }
    }
}

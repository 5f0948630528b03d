/// <summary>
/// An upload session's stored recovery fields can no longer be read (for example its chunk list is
/// not valid JSON), so the session cannot be recovered from them. The message is the reason code.
/// </summary>
internal sealed class UploadSessionRecoveryFieldsLostException : Exception
{
    internal UploadSessionRecoveryFieldsLostException(string reasonCode, Exception innerException)
        : base(reasonCode, innerException)
    {
    }
}

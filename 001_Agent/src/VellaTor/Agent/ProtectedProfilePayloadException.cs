namespace VellaTor.Agent;

/// <summary>
/// A file's content is an account session (access and refresh tokens), which the agent never
/// publishes or uploads, whatever its name or place.
/// </summary>
internal sealed class ProtectedProfilePayloadException : IOException
{
    public ProtectedProfilePayloadException()
        : base("The content is a protected account session payload.")
    {
    }
}

namespace VellaTor.Server;

/// <summary>Whether this relay process is the primary or one of its shard workers.</summary>
public enum ServerRole
{
    Primary,
    Worker
}

namespace VellaTor.Core.Data;

/// <summary>Which database backend a connection talks to.</summary>
public enum DbBackend
{
    /// <summary>
    /// Sqlite is 0, which is also default(DbBackend).
    /// </summary>
    Sqlite = 0,
    Postgres = 1,

    /// <summary>The server's name for <see cref="Postgres"/>.</summary>
    PostgreSql = Postgres
}

using System.Data.Common;

namespace VellaTor.Core.Data;

/// <summary>
/// Hands out <see cref="DbConnection"/> instances for whichever backend this deployment is
/// wired to. Callers touch the returned connection only through <c>System.Data.Common</c>.
/// </summary>
public interface IDbConnectionFactory
{
    /// <summary>Which backend this deployment is wired to.</summary>
    DbBackend Backend { get; }

    /// <summary>
    /// A new connection to the default database. The caller owns the
    /// connection and disposes it (or wraps it in <c>await using</c>) when done.
    /// </summary>
    DbConnection Create();

    /// <summary>
    /// A new connection used for migrations, with the same ownership rules as <see cref="Create"/>.
    /// </summary>
    DbConnection CreateForMigrations();
}

using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Contract for numbered database migrations.
/// </summary>
public interface IMigration
{
    /// <summary>
    /// This is the migration's number. Up and Down both receive the caller's DbConnection.
    /// </summary>
    int Version { get; }
    string Description { get; }
    Task UpAsync(DbConnection db);
    Task DownAsync(DbConnection db);
}

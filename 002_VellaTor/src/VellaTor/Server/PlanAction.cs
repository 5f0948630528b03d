using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;
using VellaTor.Core.Data;
using System.Text.Json.Serialization;

namespace VellaTor.Server;

/// <summary>
/// Product-free manifest item consumed by the storage manager. Selection is durable;
/// <see cref="UploadState.Skipped"/> means the item should not be uploaded.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PlanAction>))]
public enum PlanAction
{
    Upload,
    Delta,
    Skip,
    CreateFolder,
    Delete,
    Rename,
    /// <summary>
    /// Kept so older values still deserialize, since enum values are read and written as their
    /// names as strings.
    /// </summary>
    Conflict,  // deprecated compatibility spelling
    Error
}

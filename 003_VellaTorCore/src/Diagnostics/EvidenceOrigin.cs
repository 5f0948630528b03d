using System.Text.Json.Serialization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Serialized by member name, so renaming a member changes the JSON, but renumbering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EvidenceOrigin
{
    /// <summary>Observed directly by the local installation; proves the daemon/UI path, not the peer.</summary>
    Client = 0,
    /// <summary>Observed by the authoritative server/relay.</summary>
    Server = 1,
    /// <summary>Created by daemon recovery logic (for example a new attempt for an old failed operation). It never invents peer success.</summary>
    Reconciler = 2,
    /// <summary>Historical or partner-supplied data without a local authenticated record body.</summary>
    SummaryOnly = 3,

    // Other names the parts use: a device's own report (launcher and relay intake) is Client; a
    // health summary is SummaryOnly. Aliases keep the serialized names above unchanged.
    DevicePush = Client,
    System0 = Client,
    Health = SummaryOnly
}

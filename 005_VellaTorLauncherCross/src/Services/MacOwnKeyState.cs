/*
 * Immutable records describe per-device key state serialized with System.Text.Json. A generation
 * state holds device slots, partitions keyed by name, quarantined entries and lists of retired
 * identifiers, while the seal record holds the fixed values of a generation.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The flag is left out of the JSON while false, so only partitions with it set to true carry the
/// property.
/// </summary>
internal sealed record MacOwnKeyPartition(
    MacOwnKeyBinding Binding,
    string Enrollment,
    Dictionary<string, MacOwnKeySlot> Slots,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool UnresolvedLegacyContent = false);

internal sealed record MacOwnKeyQuarantine(
    string Service,
    string Name,
    string Value,
    string SourceDigest);

internal sealed record MacOwnKeyGenerationSeal(
    int SchemaVersion,
    string ProfileRoot,
    string DeviceId,
    string Generation,
    MacCustodyDirectoryIdentity DirectoryIdentity,
    string InitialStateSha256,
    string InitialRevision,
    string DeviceIdentitySha256);

/// <summary>
/// Both nullable lists are omitted from the JSON when null, and they stay null when the input lacks
/// them.
/// </summary>
internal sealed record MacOwnKeyGenerationState(
    int SchemaVersion,
    string Generation,
    string Revision,
    string ActivePartition,
    Dictionary<string, MacOwnKeySlot> DeviceSlots,
    Dictionary<string, MacOwnKeyPartition> Partitions,
    List<MacOwnKeyQuarantine> Quarantine,
    List<string> RetiredEnrollments,
    List<string> RetiredSourceDigests,
    string ContentSha256 = "",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    List<string>? RetiredSlotFingerprints = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    List<string>? RetiredPartitionEnrollments = null);

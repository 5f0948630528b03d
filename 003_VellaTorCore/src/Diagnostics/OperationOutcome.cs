using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Immutable operational-outcome report shared across VellaTor programs.
///
/// Contains NO user content: no file names, paths, device identifiers, message
/// bodies, or user identifiers of any kind. Only stable reason codes and
/// digests/hashes that are safe to report only on explicit operator request.
///
/// This type describes an outcome. Only <c>Verified</c> means delivery was
/// proven through a concrete integrity/readback gate. Every other outcome
/// — skipped, deferred, failed, timed out or cancelled — is reported for
/// what it is and is never suppressed.
/// </summary>
/// <param name="ReasonCode">
/// Stable, documented code. Never a raw exception message or user content.
/// </param>
/// <param name="ReportSequence">
/// Monotonic per-report sequence assigned by the sink. It orders diagnostic
/// reports only; the numeric value is outside the canonical operation key.
/// </param>
/// <param name="Component">Component emitting the report.</param>
/// <param name="Release">Release or build identifier of the emitting component.</param>
/// <param name="BuildSha">Build SHA of the emitting component, when known.</param>
/// <param name="OperatingSystem">Stable OS family (e.g. "Windows", "Linux", "MacOS"), no raw machine identifiers.</param>
/// <param name="Transport">Transport the operation used.</param>
/// <param name="Capabilities">
/// Capability tokens the emitting peer advertised for this event. The
/// concrete set is owned by the parent contract; this field carries it.
/// </param>
/// <param name="Eligibility">
/// Why this outcome is or is not eligible to advance vehicle state. Example:
/// a peer can observe <c>Skipped</c> while eligibility remains
/// <c>IneligibleUnsupportedPeer</c>; emission never changes eligibility.
/// </param>
/// <param name="EvidenceOrigin">Where the evidence behind this report came from.</param>
/// <param name="IntegrityCode">Stable code for the integrity (hash/digest) gate result.</param>
/// <param name="ReadbackCode">Stable code for the outcome/readback gate result.</param>
public sealed record OperationOutcome(
    int SchemaVersion,
    string ReportId,
    string OperationId,
    OperationKind OperationKind,
    OperationStage Stage,
    OperationOutcomeState Outcome,
    string? ReasonCode,
    long ReportSequence,
    DateTimeOffset OccurredAtUtc,
    long? ElapsedMs,
    long? ProgressSequence,
    string Component,
    string? Release,
    string? BuildSha,
    string OperatingSystem,
    string? Transport,
    IReadOnlyList<string>? Capabilities,
    OperationEligibility Eligibility,
    EvidenceOrigin EvidenceOrigin,
    int AttemptCount,
    long? QueueDepth,
    string? IntegrityCode,
    string? ReadbackCode,
    string? EpisodeId = null,
    string? RecipientRef = null,
    string? FolderEpoch = null,
    long? OperationGeneration = null,
    string? AttemptId = null)
{
    public const int CurrentSchemaVersion = 1;
    public const string ConsentScope = "outcome-diagnostics-v1";

    /// <summary>
    /// Canonical tuple-projection identity: operation, recipient, folder epoch
    /// and generation. Report/progress sequence and free-form component prose
    /// are deliberately excluded.
    /// </summary>
    public string CanonicalIdentity
    {
        get
        {
            // For example, OperationId "a|b" with no recipient, no epoch and generation 7 gives
            // "3:a|b|-1:|-1:|1:7".
            const string sep = "|";
            return string.Join(
                sep,
                CanonicalPart(OperationId),
                CanonicalPart(RecipientRef),
                CanonicalPart(FolderEpoch),
                CanonicalPart(OperationGeneration?.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Enums travel as their member
    /// names, so renaming a member changes the JSON and breaks reading older payloads.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
    };

    /// <summary>True once the outcome has reached a terminal state.</summary>
    public bool IsTerminal => Outcome is OperationOutcomeState.Verified
        or OperationOutcomeState.Skipped
        or OperationOutcomeState.Deferred
        or OperationOutcomeState.Failed
        or OperationOutcomeState.TimedOut
        or OperationOutcomeState.Cancelled
        or OperationOutcomeState.Rejected;

    /// <summary>
    /// Deterministic contract gate. Useful in tests and for rejecting a
    /// malformed emission before it can be stored or forwarded.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // All failures are collected rather than stopping at the first one. An empty list means
        // the report meets the contract.
        var errors = new List<string>();

        // Raising CurrentSchemaVersion makes every report built with the old version fail here.
        if (SchemaVersion != CurrentSchemaVersion) errors.Add("unsupported_schema_version");
        if (string.IsNullOrWhiteSpace(ReportId) || ReportId.Length > 128 ||
            ContainsRawIdentifier(ReportId)) errors.Add("invalid_report_id");
        if (string.IsNullOrWhiteSpace(OperationId) || OperationId.Length > 128)
            errors.Add("invalid_operation_id");
        // Optional identifiers may be null. Only their length and raw-identifier content are
        // checked.
        if (EpisodeId is { Length: > 128 } || ContainsRawIdentifier(EpisodeId))
            errors.Add("invalid_episode_id");
        if (AttemptId is { Length: > 128 } || ContainsRawIdentifier(AttemptId))
            errors.Add("invalid_attempt_id");
        if (FolderEpoch is { Length: > 128 } || ContainsRawIdentifier(FolderEpoch))
            errors.Add("invalid_folder_epoch");
        if (ReportSequence < 0) errors.Add("negative_report_sequence");
        // A null nullable count compares as not less than zero, so absent values pass.
        if (ProgressSequence is < 0) errors.Add("negative_progress_sequence");
        if (ElapsedMs is < 0) errors.Add("negative_elapsed_ms");
        if (AttemptCount < 0) errors.Add("negative_attempt_count");
        if (QueueDepth is < 0) errors.Add("negative_queue_depth");

        // Component, operating system and identifiers aside from the three
        // strongly typed domains are bounded to reject free-form content.
        if (string.IsNullOrWhiteSpace(Component) || Component.Length > 64)
            errors.Add("invalid_component");
        if (string.IsNullOrWhiteSpace(OperatingSystem) || OperatingSystem.Length > 64)
            errors.Add("invalid_operating_system");
        if (ReasonCode is { Length: > 128 }) errors.Add("invalid_reason_code");
        if (RecipientRef is { Length: > 128 } || ContainsRawIdentifier(RecipientRef))
            errors.Add("invalid_recipient_ref");
        // A raw-identifier hit on OperationId reports this code rather than invalid_operation_id.
        // Consumers matching on codes see the two separately.
        if (ContainsRawIdentifier(OperationId)) errors.Add("raw_identifier_forbidden");
        // Null capabilities pass. A present list may hold at most 32 tokens, each non-blank and at
        // most 64 characters.
        if (Capabilities is { Count: > 32 })
            errors.Add("too_many_capabilities");
        if (Capabilities?.Any(static capability =>
                string.IsNullOrWhiteSpace(capability) || capability.Length > 64) == true)
            errors.Add("invalid_capability");

        // default(DateTimeOffset) is taken to mean the timestamp was never set.
        if (OccurredAtUtc == default) errors.Add("missing_occurred_at");

        // The "is ... or ..." pattern binds tighter than "&&", so this reads (Skipped or Deferred)
        // and a non-terminal stage.
        if (Outcome is OperationOutcomeState.Skipped or OperationOutcomeState.Deferred
            && !IsTerminalStage(Stage))
        {
            errors.Add("inconsistent_success_stage");
        }

        return errors;
    }

    private static bool IsTerminalStage(OperationStage stage) =>
        stage is OperationStage.Verified
            or OperationStage.Completed or OperationStage.Cancelled
            or OperationStage.TimedOut;

    /// <summary>
    /// Rejects values with slashes, backslashes, "@" or control characters, so path-like or
    /// address-like content cannot pass as an opaque identifier. Null passes, which leaves optional
    /// fields optional.
    /// </summary>
    private static bool ContainsRawIdentifier(string? value) =>
        value is not null && (value.Contains('/') || value.Contains('\\')
                              || value.Contains('@') || value.Any(char.IsControl));

    /// <summary>
    /// Each part is prefixed with its length, so a "|" inside a value cannot shift the boundaries
    /// between parts. Null becomes "-1:", which stays distinct from an empty string's "0:".
    /// </summary>
    private static string CanonicalPart(string? value) =>
        value is null ? "-1:" : $"{value.Length}:{value}";

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static OperationOutcome? FromJson(string json)
    {
        try
        {
            // A JSON "null" literal also yields null here.
            return JsonSerializer.Deserialize<OperationOutcome>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null. Other exceptions still reach the caller.
            return null;
        }
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("OperationOutcome");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // formatting is reached through deep nesting.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("SchemaVersion = ");
        builder.Append(SchemaVersion.ToString());
        builder.Append(", ReportId = ");
        builder.Append((object?)ReportId);
        builder.Append(", OperationId = ");
        builder.Append((object?)OperationId);
        builder.Append(", OperationKind = ");
        builder.Append(this.OperationKind.ToString());
        builder.Append(", Stage = ");
        builder.Append(Stage.ToString());
        builder.Append(", Outcome = ");
        builder.Append(Outcome.ToString());
        builder.Append(", ReasonCode = ");
        builder.Append((object?)ReasonCode);
        builder.Append(", ReportSequence = ");
        builder.Append(ReportSequence.ToString());
        builder.Append(", OccurredAtUtc = ");
        builder.Append(OccurredAtUtc.ToString());
        builder.Append(", ElapsedMs = ");
        builder.Append(ElapsedMs.ToString());
        builder.Append(", ProgressSequence = ");
        builder.Append(ProgressSequence.ToString());
        builder.Append(", Component = ");
        builder.Append((object?)Component);
        builder.Append(", Release = ");
        builder.Append((object?)Release);
        builder.Append(", BuildSha = ");
        builder.Append((object?)BuildSha);
        builder.Append(", OperatingSystem = ");
        builder.Append((object?)OperatingSystem);
        builder.Append(", Transport = ");
        builder.Append((object?)Transport);
        builder.Append(", Capabilities = ");
        // This appends the collection's own ToString, not its tokens.
        builder.Append((object?)Capabilities);
        builder.Append(", Eligibility = ");
        builder.Append(Eligibility.ToString());
        builder.Append(", EvidenceOrigin = ");
        builder.Append(this.EvidenceOrigin.ToString());
        builder.Append(", AttemptCount = ");
        builder.Append(AttemptCount.ToString());
        builder.Append(", QueueDepth = ");
        builder.Append(QueueDepth.ToString());
        builder.Append(", IntegrityCode = ");
        builder.Append((object?)IntegrityCode);
        builder.Append(", ReadbackCode = ");
        builder.Append((object?)ReadbackCode);
        builder.Append(", EpisodeId = ");
        builder.Append((object?)EpisodeId);
        builder.Append(", RecipientRef = ");
        builder.Append((object?)RecipientRef);
        builder.Append(", FolderEpoch = ");
        builder.Append((object?)FolderEpoch);
        builder.Append(", OperationGeneration = ");
        builder.Append(OperationGeneration.ToString());
        builder.Append(", AttemptId = ");
        builder.Append((object?)AttemptId);
        // Computed members are printed alongside the stored ones, so the text shows the identity
        // key and terminal flag that were derived.
        builder.Append(", CanonicalIdentity = ");
        builder.Append((object?)CanonicalIdentity);
        builder.Append(", IsTerminal = ");
        builder.Append(IsTerminal.ToString());
        return true;
    }
}

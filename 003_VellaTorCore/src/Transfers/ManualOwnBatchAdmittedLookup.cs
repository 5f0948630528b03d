/*
 * Immutable records hold a lookup outcome with an optional binding, and indexed admission digests.
 */
namespace VellaTor.Core.Transfers;

public sealed record ManualOwnBatchAdmittedLookup(
    string Outcome,
    ManualOwnBatchAdmittedBinding? Binding);

public sealed record ManualOwnBatchAdmittedItem(int Index, string AdmissionDigest);

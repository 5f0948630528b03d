/*
 * Pairs a payload stage with a failure kind in an immutable value compared by its two fields.
 */
namespace VellaTor.Core.Transfers;

public readonly record struct ManualTransferPayloadDiagnostic(
    ManualTransferPayloadStage Stage,
    ManualTransferPayloadFailureKind Kind);

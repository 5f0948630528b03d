/*
 * Pairs a payload stage with a failure kind as one immutable value.
 */
namespace VellaTor.Core.Transfers;

/// <summary>
/// Two diagnostics are equal when both stage and kind match.
/// </summary>
public readonly record struct ManualTransferPayloadDiagnostic(
    ManualTransferPayloadStage Stage,
    ManualTransferPayloadFailureKind Kind);

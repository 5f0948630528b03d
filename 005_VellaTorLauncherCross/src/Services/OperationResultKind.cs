namespace VellaTor.Launcher.Cross.Services;

/// <summary>Why a receive operation failed for good rather than waiting for a retry.</summary>
internal enum OperationResultKind
{
    /// <summary>The relay or the local journal gave data that failed validation.</summary>
    InvalidData,
}

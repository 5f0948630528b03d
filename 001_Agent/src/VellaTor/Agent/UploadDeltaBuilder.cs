using FastRsync.Delta;
using FastRsync.Signature;

namespace VellaTor.Agent;

/// <summary>
/// Builds the delta an upload sends instead of the whole file: the new content against the
/// signature of the version last synced, written as copy and data commands.
/// </summary>
internal static class UploadDeltaBuilder
{
    internal static void Build(
        Stream newContent,
        ISignatureReader basisSignature,
        IDeltaWriter deltaWriter,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(newContent);
        ArgumentNullException.ThrowIfNull(basisSignature);
        ArgumentNullException.ThrowIfNull(deltaWriter);
        cancellationToken.ThrowIfCancellationRequested();
        new DeltaBuilder().BuildDelta(newContent, basisSignature, deltaWriter, cancellationToken);
    }
}

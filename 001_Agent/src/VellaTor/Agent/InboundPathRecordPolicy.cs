/*
 * Classifies an inbound path record as preserved (removal or unknown operation), applied
 * (parseable relative path) or blocked (name that cannot be parsed).
 */
namespace VellaTor.Agent;

internal static class InboundPathRecordPolicy
{
    public static InboundPathRecordDisposition Decide(
        string relativePath,
        bool isRemovalShaped,
        bool isUnknownOperation)
    {
        // The removal and unknown checks run first, so such records are preserved even when their
        // path would not parse.
        if (isRemovalShaped || isUnknownOperation) return InboundPathRecordDisposition.PreserveRemovalOrUnknown;
        return RelativeInboundPath.TryParse(relativePath, out _)
            ? InboundPathRecordDisposition.Apply
            : InboundPathRecordDisposition.BlockIncompatibleName;
    }
}

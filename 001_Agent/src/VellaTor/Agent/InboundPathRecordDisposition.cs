namespace VellaTor.Agent;

/// <summary>What <see cref="InboundPathRecordPolicy" /> decides for one inbound change record.</summary>
internal enum InboundPathRecordDisposition
{
    /// <summary>The name is safe here; the change is applied.</summary>
    Apply,
    /// <summary>The name cannot exist safely on this machine; the change is blocked, not applied.</summary>
    BlockIncompatibleName,
    /// <summary>Removals and unknown operations are kept as they are, without parsing the name.</summary>
    PreserveRemovalOrUnknown
}

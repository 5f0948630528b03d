namespace VellaTor.Agent;

/// <summary>
/// What an inbound candidate file is for. Content headed for the visible sync folder is checked
/// for account session data; a copy the agent keeps for itself (a retained or replaced original)
/// is not published and so is not checked.
/// </summary>
internal enum InboundProfileCandidateUse
{
    VisiblePublication,
    OwnedRetention
}

/// <summary>
/// Outcome of looking up the relay's head for a path during an upload conflict check: no head
/// matched, a confirmed head holds the path, the heads could not be read, the head could not be
/// verified, or the content must be restaged before the upload can go on.
/// </summary>
internal enum RelayHeadLookupState
{
    NoMatch,
    Holds,
    Unreadable,
    Unverifiable,
    RestageRequired
}

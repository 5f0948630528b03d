/// <summary>
/// Outcome of confirming a candidate relay head: confirmed for the current authority, confirmed
/// but its content must be restaged, or not verifiable (and so not trusted).
/// </summary>
internal enum RelayHeadConfirmationState
{
    Satisfied,
    RestageRequired,
    Unverifiable
}

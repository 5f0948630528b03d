/// <summary>
/// Which fixed token credential kind applies, with None as the default value.
/// </summary>
internal enum FixedTokenCredentialKind
{
    None,
    ApiToken,
    Bearer
}

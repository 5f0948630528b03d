namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What the native tester's manual route answers: the tester identity proof the transfer is
/// proven under, and the product of the manual transfer (operation, relay lookup, sent and
/// recipient-journal evidence).
/// </summary>
internal sealed record NativeTesterManualProof(
    NativeTesterIdentityProof Proof,
    NativeTesterManualProduct Product);

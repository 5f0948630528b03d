namespace VellaTor.Core.Transfers;

/// <summary>Which recipient-binding check a binding diagnostic describes.</summary>
public enum ManualTransferBindingStage
{
    /// <summary>The preflight's recipient account against the one the sender chose.</summary>
    PreflightOwner,

    /// <summary>The preflight's device certificate against the chosen device and epoch.</summary>
    PreflightDevice,

    /// <summary>The preflight's account capability against the recipient epoch.</summary>
    PreflightAccount,

    /// <summary>The signature and lifetime of a device certificate.</summary>
    DeviceCertificate,

    /// <summary>The signature and lifetime of an account capability.</summary>
    AccountCapability,
}

namespace VellaTor.Server;

/// <summary>What the QA fault-injection arm gate decided (<see cref="QaFaultInjection"/>).</summary>
internal enum QaFaultGateResult
{
    /// <summary>The flag is not set: no faults, nothing to report.</summary>
    Unarmed,
    /// <summary>The flag is set but the environment is not a safe place to arm it.</summary>
    Refused,
    /// <summary>Fault injection is armed.</summary>
    Armed
}

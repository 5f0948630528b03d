using System;
using System.Security.Cryptography;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Distinguishes an absent protected value from a protected store that could
/// not be read. A failed operating-system read must never authorise identity
/// replacement.
/// </summary>
internal readonly struct SecureStoreRead<T> where T : class
{
    private SecureStoreRead(SecureStoreState state, T? value)
    {
        State = state;
        Value = value;
    }

    public SecureStoreState State { get; }
    public T? Value { get; }

    public bool IsFailure => State is SecureStoreState.Unavailable or SecureStoreState.Corrupt;

    /// <summary>
    /// Found never carries null, so a Found read always has a Value; the other states never do.
    /// </summary>
    public static SecureStoreRead<T> Found(T value) => new(SecureStoreState.Found, value ?? throw new ArgumentNullException(nameof(value)));
    public static SecureStoreRead<T> NotFound() => new(SecureStoreState.NotFound, null);
    public static SecureStoreRead<T> Unavailable() => new(SecureStoreState.Unavailable, null);
    public static SecureStoreRead<T> Corrupt() => new(SecureStoreState.Corrupt, null);

    // Deliberately none of the private key bytes.
    public override string ToString() => State.ToString();
}

/// <summary>
/// Fail-closed protected-store fault. No protected material is deleted on a
/// store fault; callers stop session-dependent work rather than changing keys.
/// </summary>
internal sealed class SecureStoreException : CryptographicException
{
    /// <summary>
    /// Corrupt and Unavailable get different messages; any other state is given the unavailable
    /// wording.
    /// </summary>
    public SecureStoreException(SecureStoreState state)
        : base(state == SecureStoreState.Corrupt
            ? "The protected key is unreadable; existing identity was preserved."
            : "The protected key store is unavailable; no new identity was activated.")
    {
        State = state;
    }

    public SecureStoreState State { get; }

    /// <summary>
    /// The slot already holds a <i>different</i> value, so publishing ours
    /// would silently repoint whatever rooted itself to the existing one.
    /// </summary>
    public bool IsSlotConflict { get; private init; }

    /// <summary>
    /// Reported as Corrupt so callers that only check the state fail closed, and IsSlotConflict
    /// separates this case.
    /// </summary>
    public static SecureStoreException SlotHoldsDifferentValue()
        => new(SecureStoreState.Corrupt) { IsSlotConflict = true };
}

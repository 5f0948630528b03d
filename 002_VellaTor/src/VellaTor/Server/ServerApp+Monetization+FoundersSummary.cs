/*
 * Two exception types for monetization failures, each with a fixed message; both derive from
 * InvalidOperationException, so a handler catching that base type also catches them.
 */
using System.Text.Json;

namespace VellaTor.Server;

internal sealed class FounderLifetimeSoldOutException : InvalidOperationException
{
    internal FounderLifetimeSoldOutException()
        : base("Founder Lifetime is sold out.")
    {
    }
}

internal sealed class PaddleCheckoutIdempotencyConflictException : InvalidOperationException
{
    internal PaddleCheckoutIdempotencyConflictException()
        : base("Checkout idempotency key is already bound to a different immutable intent.")
    {
    }
}

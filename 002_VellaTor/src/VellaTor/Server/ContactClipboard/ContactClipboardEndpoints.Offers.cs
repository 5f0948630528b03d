namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// POST /contact-clipboard/v1/offers: a bound device stages a sealed clipboard offer for a
    /// mutual contact (<see cref="CreateOfferAsync"/>); the route answers 404 while the feature is off.
    /// </summary>
    internal static WebApplication MapContactClipboardOfferRoutes(this WebApplication app, OfferDependencies dependencies)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(dependencies);
        app.MapPost(Prefix + "/offers", async (HttpRequest request, CancellationToken cancellationToken) =>
            await WithOfferDeviceAsync(request, dependencies, requireEnabled: true,
                session => CreateOfferAsync(request, session, dependencies, cancellationToken)));
        return app;
    }
}

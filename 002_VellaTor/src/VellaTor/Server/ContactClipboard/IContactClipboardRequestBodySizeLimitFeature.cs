namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// A request feature through which the contact-clipboard authority names the largest body a
/// request may carry; null leaves the server's own limit in force.
/// </summary>
internal interface IContactClipboardRequestBodySizeLimitFeature
{
    long? BodySizeLimit { get; }
}

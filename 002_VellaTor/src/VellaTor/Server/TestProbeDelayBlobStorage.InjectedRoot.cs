namespace VellaTor.Server;

internal sealed partial class TestProbeDelayBlobStorage
{
    /// <summary>
    /// Names the wrapped store in injected-failure messages (its type, since staged stores do not
    /// expose a root path), so a test log shows which backend the fault was injected over.
    /// </summary>
    private string InjectedStorageRoot => _inner.GetType().Name;
}

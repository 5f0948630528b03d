/*
 * Stores, reads, lists and deletes text secrets in the Linux Secret Service through libsecret,
 * reached by P/Invoke into libsecret, GLib, GIO and GObject. Each public call goes through Run,
 * which checks its input and builds one NativeOperation. That operation creates a cancellable
 * bound to a ten-second deadline, connects to the service, builds a GLib attribute table, runs a
 * single action and then releases every native handle. Errors, exceptions and a deadline that
 * passes all become the caller's failure value: Unavailable, false, and so on.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class NativeLinuxSecretServiceApi : ILinuxSecretServiceApi
{
    /// <summary>
    /// Per-call budget: each NativeOperation starts its own timer from this value when it is
    /// constructed.
    /// </summary>
    internal static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so malformed secret bytes raise
    /// DecoderFallbackException, which ReadItem reports as Corrupt.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Every setup or native failure yields Unavailable. NotFound, Corrupt and Found come only from
    /// ReadItem.
    /// </summary>
    public SecureStoreRead<string> Read(IReadOnlyDictionary<string, string> attributes) =>
        Run(attributes, context => context.ReadItem(), SecureStoreRead<string>.Unavailable());

    /// <summary>
    /// Lists accounts across every item tagged application=VellaTor, regardless of what the
    /// caller's other attributes would be.
    /// </summary>
    public SecureStoreRead<IReadOnlyList<string>> Enumerate() =>
        Run(new Dictionary<string, string>(StringComparer.Ordinal) { ["application"] = "VellaTor" },
            static context => context.EnumerateAccounts(),
            SecureStoreRead<IReadOnlyList<string>>.Unavailable());

    /// <summary>
    /// secret_value_new is later given length -1, so the native side reads the value up to its
    /// first NUL. A NUL inside the value or label would cut it short, so such input is refused, as
    /// are blank values.
    /// </summary>
    public bool Write(IReadOnlyDictionary<string, string> attributes, string label, string value, bool createOnly) =>
        !string.IsNullOrWhiteSpace(value) && !value.Contains('\0') && !label.Contains('\0')
            && Run(attributes, context => context.Write(label, value, createOnly), false);

    /// <summary>
    /// A missing item counts as success here, because NativeOperation.Clear returns true on
    /// NotFound.
    /// </summary>
    public bool Clear(IReadOnlyDictionary<string, string> attributes) =>
        Run(attributes, static context => context.Clear(), false);

    /// <summary>
    /// Shared gate for all four operations. If the deadline passes while the action is running, its
    /// result is thrown away even if it was complete, so callers never see output from a cut-short
    /// native call.
    /// </summary>
    private static T Run<T>(IReadOnlyDictionary<string, string> attributes, Func<NativeOperation, T> action, T failure)
    {
        // Keys must be non-blank and free of NUL. Values may be empty, but they may not contain
        // NUL, because both are copied as NUL-terminated C strings.
        if (!OperatingSystem.IsLinux() || attributes.Count == 0 || attributes.Any(static pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Contains('\0') || pair.Value.Contains('\0')))
        {
            return failure;
        }

        try
        {
            using var context = new NativeOperation();
            if (!context.Initialize(attributes))
            {
                return failure;
            }

            var result = action(context);
            // The deadline may fire after the native calls return. That case is also reported as
            // failure.
            return context.IsCancelled ? failure : result;
        }
        catch
        {
            return failure;
        }
    }

    /// <summary>
    /// Owns every native handle of one call. Initialize must run first and fill _service,
    /// _attributes and _cancellable. One action then uses them, and Dispose frees whatever was set.
    /// </summary>
    private sealed class NativeOperation : IDisposable
    {
        /// <summary>
        /// The countdown starts at construction, so connecting to the service is counted too.
        /// </summary>
        private readonly CancellationTokenSource _deadline = new(OperationTimeout);
        /// <summary>
        /// The table from g_hash_table_new has no destroy functions, so the UTF-8 copies put into
        /// it are tracked here and freed in Dispose.
        /// </summary>
        private readonly List<nint> _strings = [];
        private CancellationTokenRegistration _registration;
        /// <summary>
        /// _item is borrowed from the _items list and is released when that list is freed, not on
        /// its own.
        /// </summary>
        private nint _cancellable, _service, _attributes, _items, _item;
        public bool IsCancelled => _deadline.IsCancellationRequested;

        public bool Initialize(IReadOnlyDictionary<string, string> attributes)
        {
            _cancellable = g_cancellable_new();
            if (_cancellable == 0)
            {
                return false;
            }

            // When the deadline fires, this cancels the GCancellable, so a blocking *_sync call
            // returns with an error instead of hanging.
            _registration = _deadline.Token.Register(() => g_cancellable_cancel(_cancellable));
            _service = secret_service_get_sync(0, _cancellable, out var error);
            if (Failed(error) || _service == 0)
            {
                return false;
            }

            // g_str_hash and g_str_equal make the table compare keys by content, as libsecret
            // expects for attribute lookups.
            _attributes = g_hash_table_new(NativeFunctions.StringHash, NativeFunctions.StringEqual);
            if (_attributes == 0)
            {
                return false;
            }

            foreach (var pair in attributes)
            {
                // Keys come from a dictionary, so no insert replaces an earlier entry.
                g_hash_table_insert(_attributes, Utf8(pair.Key), Utf8(pair.Value));
            }

            // A setup that finishes after the deadline is still reported as failed.
            return !IsCancelled;
        }

        private nint Utf8(string value) { var ptr = Marshal.StringToCoTaskMemUTF8(value); _strings.Add(ptr); return ptr; }

        /// <summary>
        /// Frees any GError it receives. A cancelled operation counts as failed even when no error
        /// was set.
        /// </summary>
        private bool Failed(nint error)
        {
            if (error != 0) g_error_free(error);
            return error != 0 || IsCancelled;
        }

        public SecureStoreRead<string> ReadItem()
        {
            // Flag 2, the value of SearchAll, asks libsecret for every matching item. The result
            // is a GList that Dispose frees.
            _items = secret_service_search_sync(_service, 0, _attributes, 2, _cancellable, out var error);
            if (Failed(error)) return SecureStoreRead<string>.Unavailable();
            // A null list means nothing matched.
            if (_items == 0) return SecureStoreRead<string>.NotFound();

            var list = Marshal.PtrToStructure<NativeList>(_items);
            _item = list.Data;
            // Exactly one match is required. With two matching items, list.Next is non-zero and
            // the read is Corrupt, not an arbitrary pick.
            if (_item == 0 || list.Next != 0) return SecureStoreRead<string>.Corrupt();
            // The search flags do not ask for unlocking, so a locked item is reported as
            // Unavailable.
            if (secret_item_get_locked(_item) != 0)
            {
                return SecureStoreRead<string>.Unavailable();
            }

            if (secret_item_load_secret_sync(_item, _cancellable, out error) == 0 || Failed(error))
            {
                return SecureStoreRead<string>.Unavailable();
            }

            // This returns a new reference to the SecretValue, which the finally block releases.
            var value = secret_item_get_secret(_item);
            if (value == 0)
            {
                return SecureStoreRead<string>.Unavailable();
            }

            byte[]? bytes = null;
            try
            {
                var pointer = secret_value_get(value, out var length);
                // Empty secrets and secrets over 1 MiB (1,048,576 bytes) are rejected before
                // allocation.
                if (pointer == 0 || length == 0 || length > 1024 * 1024)
                {
                    return SecureStoreRead<string>.Corrupt();
                }

                bytes = new byte[checked((int)length)];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                // Trailing line breaks are stripped: "token\r\n" becomes "token". Text that is
                // blank after trimming is Corrupt.
                var text = StrictUtf8.GetString(bytes).TrimEnd('\r', '\n');
                return string.IsNullOrWhiteSpace(text) ? SecureStoreRead<string>.Corrupt() : SecureStoreRead<string>.Found(text);
            }
            catch (DecoderFallbackException)
            {
                return SecureStoreRead<string>.Corrupt();
            }
            finally
            {
                // Clears the managed byte copy. The decoded string that was returned is not
                // affected.
                if (bytes is not null)
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }

                secret_value_unref(value);
            }
        }

        /// <summary>
        /// Unlike ReadItem, no matches here is a valid empty result. One item without an account
        /// attribute makes the whole listing Corrupt. Blank accounts are skipped, and duplicates
        /// collapse: accounts "b", "a", "b" give ["a", "b"] in ordinal order.
        /// </summary>
        public SecureStoreRead<IReadOnlyList<string>> EnumerateAccounts()
        {
            _items = secret_service_search_sync(_service, 0, _attributes, 2, _cancellable, out var error);
            if (Failed(error))
            {
                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
            }

            if (_items == 0)
            {
                return SecureStoreRead<IReadOnlyList<string>>.Found(Array.Empty<string>());
            }

            var values = new HashSet<string>(StringComparer.Ordinal);
            for (var node = _items; node != 0;)
            {
                var list = Marshal.PtrToStructure<NativeList>(node);
                if (list.Data == 0)
                {
                    return SecureStoreRead<IReadOnlyList<string>>.Corrupt();
                }

                var account = ReadAttribute(list.Data, "account");
                if (account is null)
                {
                    return SecureStoreRead<IReadOnlyList<string>>.Corrupt();
                }

                if (!string.IsNullOrWhiteSpace(account))
                {
                    values.Add(account);
                }

                node = list.Next;
            }

            return SecureStoreRead<IReadOnlyList<string>>.Found(values.OrderBy(static account => account, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Returns null when the item has no attribute table or the key is absent. The value is
        /// copied into a managed string before the table reference is dropped.
        /// </summary>
        private static string? ReadAttribute(nint item, string name)
        {
            var table = secret_item_get_attributes(item);
            if (table == 0)
            {
                return null;
            }

            var key = Marshal.StringToCoTaskMemUTF8(name);
            try
            {
                var value = g_hash_table_lookup(table, key);
                return value == 0 ? null : Marshal.PtrToStringUTF8(value);
            }
            finally
            {
                Marshal.FreeCoTaskMem(key);
                g_hash_table_unref(table);
            }
        }

        /// <summary>
        /// ReadItem runs first. It rejects ambiguous or unreadable entries, and on Found it leaves
        /// _item pointing at the single match. With createOnly, only NotFound lets the write go
        /// ahead.
        /// </summary>
        public bool Write(string label, string value, bool createOnly)
        {
            var existing = ReadItem();
            if (existing.IsFailure || createOnly && existing.State != SecureStoreState.NotFound)
            {
                return false;
            }

            // Length -1 tells libsecret the value is NUL-terminated, which is why Write refuses
            // embedded NULs.
            var secret = secret_value_new(value, -1, "text/plain");
            if (secret == 0)
            {
                return false;
            }

            nint collection = 0, item = 0;
            try
            {
                // Updates the existing item's secret in place, keeping its label and attributes.
                if (existing.State == SecureStoreState.Found)
                {
                    var updated = secret_item_set_secret_sync(_item, secret, _cancellable, out var updateError);
                    return !Failed(updateError) && updated != 0;
                }

                // New items go to the collection under the "default" alias. A locked collection
                // ends the write without any attempt to unlock it.
                collection = secret_collection_for_alias_sync(_service, "default", 0, _cancellable, out var collectionError);
                if (Failed(collectionError) || collection == 0 || secret_collection_get_locked(collection) != 0)
                {
                    return false;
                }

                // The item is created with the same attribute table used for searching, so a later
                // Read with those attributes finds it.
                item = secret_item_create_sync(collection, 0, _attributes, label, secret, 0, _cancellable, out var error);
                return !Failed(error) && item != 0;
            }
            finally
            {
                // The new item and collection references are released here. The secret value is
                // released whether or not the write succeeded.
                if (item != 0) g_object_unref(item);
                if (collection != 0) g_object_unref(collection);
                secret_value_unref(secret);
            }
        }

        /// <summary>
        /// Clearing is idempotent: if no item exists, that is success. Otherwise the single matched
        /// item found by ReadItem is deleted.
        /// </summary>
        public bool Clear()
        {
            var read = ReadItem();
            if (read.State == SecureStoreState.NotFound)
            {
                return true;
            }

            if (read.IsFailure)
            {
                return false;
            }

            var deleted = secret_item_delete_sync(_item, _cancellable, out var error);
            return !Failed(error) && deleted != 0;
        }

        /// <summary>
        /// The registration is disposed first. Its Dispose waits for a running callback, so
        /// g_cancellable_cancel cannot run after the cancellable is unreferenced below. Freeing the
        /// list also unreferences _item.
        /// </summary>
        public void Dispose()
        {
            _registration.Dispose();
            _deadline.Dispose();
            if (_items != 0) g_list_free_full(_items, NativeFunctions.ObjectUnref);
            if (_attributes != 0) g_hash_table_unref(_attributes);
            foreach (var value in _strings) Marshal.FreeCoTaskMem(value);
            if (_service != 0) g_object_unref(_service);
            if (_cancellable != 0) g_object_unref(_cancellable);
        }
    }

    /// <summary>
    /// Function pointers handed to GLib as callbacks. If a library fails to load, the exception
    /// surfaces inside Run's try block and becomes its failure value.
    /// </summary>
    private static class NativeFunctions
    {
        private static readonly IntPtr GlibHandle = NativeLibrary.Load("libglib-2.0.so.0");
        private static readonly IntPtr ObjectHandle = NativeLibrary.Load("libgobject-2.0.so.0");
        internal static readonly nint StringHash = NativeLibrary.GetExport(GlibHandle, "g_str_hash");
        internal static readonly nint StringEqual = NativeLibrary.GetExport(GlibHandle, "g_str_equal");
        internal static readonly nint ObjectUnref = NativeLibrary.GetExport(ObjectHandle, "g_object_unref");
    }

    private const string Secret = "libsecret-1.so.0";
    private const string Glib = "libglib-2.0.so.0";
    private const string Gio = "libgio-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    /// <summary>
    /// Same value as libsecret's SECRET_SEARCH_ALL flag.
    /// </summary>
    private const int SearchAll = 2;

    /// <summary>
    /// Pointers are passed as nint. The int results of the libsecret calls are gboolean values,
    /// where zero means false or failure.
    /// </summary>
    [DllImport(Gio)] private static extern nint g_cancellable_new();
    [DllImport(Gio)] private static extern void g_cancellable_cancel(nint cancellable);
    [DllImport(GObject)] private static extern void g_object_unref(nint obj);
    [DllImport(Glib)] private static extern nint g_hash_table_new(nint hash, nint equal);
    [DllImport(Glib)] private static extern int g_hash_table_insert(nint table, nint key, nint value);
    [DllImport(Glib)] private static extern void g_hash_table_unref(nint table);
    [DllImport(Glib)] private static extern nint g_hash_table_lookup(nint table, nint key);
    [DllImport(Glib)] private static extern void g_list_free_full(nint list, nint destroy);
    [DllImport(Glib)] private static extern void g_error_free(nint error);
    [DllImport(Secret)] private static extern nint secret_service_get_sync(int flags, nint cancellable, out nint error);
    [DllImport(Secret)] private static extern nint secret_service_search_sync(nint service, nint schema, nint attributes, int flags, nint cancellable, out nint error);
    [DllImport(Secret)] private static extern int secret_item_get_locked(nint item);
    [DllImport(Secret)] private static extern nint secret_item_get_attributes(nint item);
    [DllImport(Secret)] private static extern int secret_item_load_secret_sync(nint item, nint cancellable, out nint error);
    [DllImport(Secret)] private static extern nint secret_item_get_secret(nint item);
    [DllImport(Secret)] private static extern nint secret_value_get(nint value, out nuint length);
    [DllImport(Secret)] private static extern void secret_value_unref(nint value);
    /// <summary>
    /// Managed strings are marshalled as temporary UTF-8 buffers that live only for the call.
    /// </summary>
    [DllImport(Secret)] private static extern nint secret_value_new([MarshalAs(UnmanagedType.LPUTF8Str)] string value, nint length, [MarshalAs(UnmanagedType.LPUTF8Str)] string contentType);
    [DllImport(Secret)] private static extern nint secret_collection_for_alias_sync(nint service, [MarshalAs(UnmanagedType.LPUTF8Str)] string alias, int flags, nint cancellable, out nint error);
    [DllImport(Secret)] private static extern int secret_collection_get_locked(nint collection);
    [DllImport(Secret)] private static extern nint secret_item_create_sync(nint collection, nint schema, nint attributes, [MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint value, int flags, nint cancellable, out nint error);
    [DllImport(Secret)] private static extern int secret_item_set_secret_sync(nint item, nint value, nint cancellable, out nint error);
    [DllImport(Secret)] private static extern int secret_item_delete_sync(nint item, nint cancellable, out nint error);

    /// <summary>
    /// Mirrors GLib's GList node layout: data pointer, then next and previous links.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeList { public nint Data; public nint Next; public nint Previous; }
}

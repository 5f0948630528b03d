/*
 * Reads, writes, deletes and lists macOS Keychain generic-password items through the Security
 * framework's SecKeychain C API, turning each native status into launcher result types. Each
 * public operation hands a lambda to WithUserInteraction, which takes a static lock, saves the
 * process-wide interaction flag, sets it, runs the lambda and then restores the flag. Lookups by
 * service and account go through Find, and ReleaseFindResult frees the native password buffer and
 * item reference that Find returns. Listing steps a search reference with
 * SecKeychainSearchCopyNext, and ReadAttribute copies each item's account or service out as strict
 * UTF-8. Interop exceptions from missing libraries or checked casts become failure results instead
 * of propagating.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Native adapter for generic-password Keychain items of one service/account pair. Every security
/// call runs inside a process-serialized window with user interaction switched off (or explicitly
/// switched on for authorization). Password bytes are copied out and zeroed, and the pinned UTF-8
/// buffers handed to the Security framework are freed right after each call.
/// </summary>
internal sealed class NativeMacNoPromptGenericPasswordApi : IMacGenericPasswordApi
{
    /// <summary>
    /// Absolute framework paths make DllImport load the system copies by path. Where they are
    /// absent, the first call throws DllNotFoundException, which IsInteropFailure turns into a
    /// failure result.
    /// </summary>
    private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Only these three OSStatus codes are told apart; MapStatus folds every other code into
    /// Unavailable.
    /// </summary>
    private const int ErrSecSuccess = 0;
    private const int ErrSecDuplicateItem = -25299;
    private const int ErrSecItemNotFound = -25300;
    private const uint KSecGenericPasswordItemClass = 0x67656E70u; // 'genp'
    private const uint KSecServiceItemAttr = 0x73766365u; // 'svce'
    private const uint KSecAccountItemAttr = 0x61636374u; // 'acct'

    /// <summary>
    /// Throws DecoderFallbackException on invalid byte sequences instead of substituting U+FFFD, so
    /// Read and ReadAttribute can report malformed data as Corrupt rather than return an altered
    /// string.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    // SecKeychain interaction is process-global. Serialize every short no-UI operation so no
    // unrelated nested call can temporarily re-enable UI or change the saved interaction mode.
    private static readonly object UserInteractionGate = new();

    /// <summary>
    /// Stays zero when the public constructor is used. The Security calls then receive a null
    /// keychain handle, which the API reads as the default keychain or search list.
    /// </summary>
    private readonly nint _keychain;

    public NativeMacNoPromptGenericPasswordApi()
    {
    }

    /// <summary>
    /// A zero handle is rejected here, since inside this class zero means the default keychains
    /// rather than one separate keychain.
    /// </summary>
    internal NativeMacNoPromptGenericPasswordApi(nint keychain)
    {
        if (keychain == System.IntPtr.Zero)
        {
            throw new ArgumentException("An isolated keychain reference is required.", nameof(keychain));
        }
        _keychain = keychain;
    }

    public MacKeychainReadResult Read(string service, string account)
    {
        try
        {
            // If the interaction flag cannot be read or set, the lookup never runs and the failure
            // value Failed(0) is returned.
            return WithoutUserInteraction(() =>
            {
                NativeFindResult found = Find(service, account);
                try
                {
                    // Not-found is checked before the general failure test, so an absent item
                    // reports Missing rather than Failed.
                    if (found.Status == ErrSecItemNotFound)
                    {
                        return MacKeychainReadResult.Missing();
                    }
                    if (found.Status != ErrSecSuccess || found.PasswordData == System.IntPtr.Zero)
                    {
                        return MacKeychainReadResult.Failed(found.Status);
                    }

                    // The checked cast throws OverflowException for lengths above int.MaxValue;
                    // IsInteropFailure catches it and the method returns Failed(0).
                    byte[] bytes = new byte[checked((int)found.PasswordLength)];
                    try
                    {
                        if (bytes.Length != 0)
                        {
                            Marshal.Copy(found.PasswordData, bytes, 0, bytes.Length);
                        }
                        // An empty stored password counts as Corrupt. The check comes after the
                        // copy, which is skipped for zero bytes.
                        if (bytes.Length == 0)
                        {
                            return MacKeychainReadResult.Corrupt();
                        }
                        string password = StrictUtf8.GetString(bytes);
                        // A password that decodes to only whitespace is also Corrupt: three stored
                        // space bytes decode to three spaces, IsNullOrWhiteSpace is true, and no
                        // Found result is made.
                        return string.IsNullOrWhiteSpace(password)
                            ? MacKeychainReadResult.Corrupt()
                            : MacKeychainReadResult.Found(password);
                    }
                    catch (DecoderFallbackException)
                    {
                        return MacKeychainReadResult.Corrupt();
                    }
                    finally
                    {
                        // Wipes the managed byte copy on every path, including decode failure; the
                        // native buffer is freed separately in ReleaseFindResult.
                        CryptographicOperations.ZeroMemory(bytes);
                    }
                }
                finally
                {
                    // Runs after the byte copy has finished, so the native pointer is still valid
                    // while Marshal.Copy reads it.
                    ReleaseFindResult(found);
                }
            }, MacKeychainReadResult.Failed(0));
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return MacKeychainReadResult.Failed(0);
        }
    }


    /// <summary>
    /// Looks up an item with user interaction switched on, so the system may show its authorization
    /// dialog. Only own-key services with a non-blank account are accepted; anything else returns
    /// Unavailable without touching the Keychain.
    /// </summary>
    internal MacKeychainStatus AuthorizeExistingItem(string service, string account)
    {
        if (!MacOwnKeyMigration.IsOwnKeyService(service) || string.IsNullOrWhiteSpace(account))
        {
            return MacKeychainStatus.Unavailable;
        }
        try
        {
            return WithUserInteraction(true, () =>
            {
                NativeFindResult found = Find(service, account);
                // Success needs a non-null password pointer and a positive length, and an item
                // found with empty data is Corrupt. Other statuses go through MapStatus, so a
                // missing item gives NotFound.
                try { return found.Status == ErrSecSuccess ? (found.PasswordData != System.IntPtr.Zero && found.PasswordLength > 0 ? MacKeychainStatus.Success : MacKeychainStatus.Corrupt) : MapStatus(found.Status); }
                finally { ReleaseFindResult(found); }
            }, MacKeychainStatus.Unavailable);
        }
        catch (Exception error) when (IsInteropFailure(error)) { return MacKeychainStatus.Unavailable; }
    }
    /// <summary>
    /// Creates a new item and does not overwrite one: for an existing service/account pair the
    /// native call returns the duplicate code, which MapStatus reports as Duplicate.
    /// </summary>
    public MacKeychainStatus Add(string service, string account, string value)
    {
        try
        {
            return WithoutUserInteraction(() =>
            {
                using PinnedUtf8Buffer serviceBuffer = new(service, clearOnDispose: false);
                using PinnedUtf8Buffer accountBuffer = new(account, clearOnDispose: false);
                using PinnedUtf8Buffer passwordBuffer = new(value, clearOnDispose: true);
                // Starts at zero so the finally block can tell whether the call produced an item
                // reference that must be released.
                nint item = System.IntPtr.Zero;
                try
                {
                    // The three buffers stay pinned until the lambda ends, after this call has
                    // returned. Only the password buffer is zeroed on dispose.
                    int status = SecKeychainAddGenericPassword(
                        _keychain,
                        serviceBuffer.Length,
                        serviceBuffer.Pointer,
                        accountBuffer.Length,
                        accountBuffer.Pointer,
                        passwordBuffer.Length,
                        passwordBuffer.Pointer,
                        out item);
                    return MapStatus(status);
                }
                finally
                {
                    if (item != System.IntPtr.Zero)
                    {
                        CFRelease(item);
                    }
                }
            }, MacKeychainStatus.Unavailable);
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return MacKeychainStatus.Unavailable;
        }
    }

    /// <summary>
    /// Replaces the password of an existing item and keeps its attributes. The item is found first,
    /// and only a successful find with a non-zero item reference goes on to the modify call.
    /// </summary>
    public MacKeychainStatus Update(string service, string account, string value)
    {
        try
        {
            return WithoutUserInteraction(() =>
            {
                NativeFindResult found = Find(service, account);
                try
                {
                    // A missing item stops here as NotFound, so Update never creates an item.
                    MacKeychainStatus foundStatus = MapFoundItemStatus(found.Status, found.Item);
                    if (foundStatus != MacKeychainStatus.Success)
                    {
                        return foundStatus;
                    }

                    using PinnedUtf8Buffer passwordBuffer = new(value, clearOnDispose: true);
                    // A zero attribute list leaves service and account unchanged, and the new
                    // bytes replace the stored data. The password buffer is disposed at the end of
                    // the try block, before the found item is released.
                    return MapStatus(SecKeychainItemModifyAttributesAndData(
                        found.Item,
                        System.IntPtr.Zero,
                        passwordBuffer.Length,
                        passwordBuffer.Pointer));
                }
                finally
                {
                    ReleaseFindResult(found);
                }
            }, MacKeychainStatus.Unavailable);
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return MacKeychainStatus.Unavailable;
        }
    }

    /// <summary>
    /// Finds the item and deletes through that reference. A missing item returns NotFound without
    /// calling delete, and a successful find without an item reference returns Unavailable.
    /// </summary>
    public MacKeychainStatus Delete(string service, string account)
    {
        try
        {
            return WithoutUserInteraction(() =>
            {
                NativeFindResult found = Find(service, account);
                try
                {
                    MacKeychainStatus foundStatus = MapFoundItemStatus(found.Status, found.Item);
                    return foundStatus == MacKeychainStatus.Success
                        ? MapStatus(SecKeychainItemDelete(found.Item))
                        : foundStatus;
                }
                finally
                {
                    ReleaseFindResult(found);
                }
            }, MacKeychainStatus.Unavailable);
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return MacKeychainStatus.Unavailable;
        }
    }

    /// <summary>
    /// Lists the distinct account names stored under one service, in ordinal order. Any bad item
    /// ends the enumeration with a failure instead of being skipped, so a Found result covers every
    /// item the search returned.
    /// </summary>
    public MacKeychainEnumerationResult Enumerate(string service)
    {
        try
        {
            return WithoutUserInteraction(() =>
            {
                using PinnedUtf8Buffer serviceBuffer = new(service, clearOnDispose: false);
                // The one-entry attribute list lives in unmanaged memory because the native search
                // reads it by pointer. Both blocks are freed in the outer finally, after the
                // search reference has been released.
                nint attribute = Marshal.AllocHGlobal(Marshal.SizeOf<NativeKeychainAttribute>());
                nint attributeList = Marshal.AllocHGlobal(Marshal.SizeOf<NativeKeychainAttributeList>());
                try
                {
                    // The attribute points into serviceBuffer, which stays pinned until the lambda
                    // ends and so covers the search creation.
                    var filter = new NativeKeychainAttribute(KSecServiceItemAttr, serviceBuffer.Length, serviceBuffer.Pointer);
                    Marshal.StructureToPtr(filter, attribute, fDeleteOld: false);
                    Marshal.StructureToPtr(
                        new NativeKeychainAttributeList(count: 1, attributes: attribute),
                        attributeList,
                        fDeleteOld: false);

                    int status = SecKeychainSearchCreateFromAttributes(
                        _keychain,
                        KSecGenericPasswordItemClass,
                        attributeList,
                        out nint search);
                    // If search creation itself reports not-found, the result is Missing; a
                    // not-found from SecKeychainSearchCopyNext only ends the loop.
                    if (status == ErrSecItemNotFound)
                    {
                        return MacKeychainEnumerationResult.Missing();
                    }
                    if (status != ErrSecSuccess || search == System.IntPtr.Zero)
                    {
                        return MacKeychainEnumerationResult.Failed(status);
                    }
                    try
                    {
                        var accounts = new HashSet<string>(StringComparer.Ordinal);
                        while (true)
                        {
                            // Each copied item is a new reference, released in the inner finally
                            // even when a check below returns early.
                            status = SecKeychainSearchCopyNext(search, out nint item);
                            if (status == ErrSecItemNotFound)
                            {
                                break;
                            }
                            if (status != ErrSecSuccess || item == System.IntPtr.Zero)
                            {
                                return MacKeychainEnumerationResult.Failed(status);
                            }
                            try
                            {
                                MacKeychainReadResult account = ReadAccount(item);
                                // An Unavailable read result passes its own OS status on. The
                                // Corrupt case and any other non-success, such as a Missing
                                // account attribute or a blank name, fail with status 0.
                                if (account.Status == MacKeychainStatus.Unavailable)
                                {
                                    return MacKeychainEnumerationResult.Failed(account.OsStatus);
                                }
                                if (account.Status == MacKeychainStatus.Corrupt)
                                {
                                    // An account name that cannot be decoded fails the whole enumeration.
                                    return MacKeychainEnumerationResult.Failed(0);
                                }
                                if (account.Status != MacKeychainStatus.Success || string.IsNullOrWhiteSpace(account.Value))
                                {
                                    return MacKeychainEnumerationResult.Failed(0);
                                }
                                if (!accounts.Add(account.Value!))
                                {
                                    // The same account appearing twice under one service is treated as a failure.
                                    return MacKeychainEnumerationResult.Failed(0);
                                }
                            }
                            finally
                            {
                                CFRelease(item);
                            }
                        }
                        // For example, items with accounts "b" and "a" give ["a", "b"]. A
                        // successful search whose first step already reports not-found gives Found
                        // with an empty array.
                        return MacKeychainEnumerationResult.Found(accounts.OrderBy(static account => account, StringComparer.Ordinal).ToArray());
                    }
                    finally
                    {
                        CFRelease(search);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(attributeList);
                    Marshal.FreeHGlobal(attribute);
                }
            }, MacKeychainEnumerationResult.Failed(0));
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return MacKeychainEnumerationResult.Failed(0);
        }
    }

    /// <summary>
    /// Enumerates every generic-password service name owned by VellaTor. Items of other services
    /// are ignored; an unreadable service or account, or a repeated service/account pair, makes
    /// the whole result unavailable.
    /// </summary>
    public SecureStoreRead<IReadOnlyList<string>> EnumerateOwnKeyServices()
    {
        // This is the only method with a platform check: elsewhere it returns Unavailable before
        // any native call, whereas the other methods rely on IsInteropFailure catching the load
        // failure.
        if (!OperatingSystem.IsMacOS())
        {
            return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
        }
        try
        {
            return WithoutUserInteraction(() =>
            {
                // A zero attribute list matches every generic-password item in the keychain, so
                // items of all services are visited and filtered below.
                int status = SecKeychainSearchCreateFromAttributes(_keychain, KSecGenericPasswordItemClass, System.IntPtr.Zero, out nint search);
                if (status == ErrSecItemNotFound)
                {
                    // No items at all is a successful empty result, unlike Enumerate, which
                    // reports Missing.
                    return SecureStoreRead<IReadOnlyList<string>>.Found(Array.Empty<string>());
                }
                if (status != ErrSecSuccess || search == System.IntPtr.Zero)
                {
                    return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
                }
                try
                {
                    var services = new HashSet<string>(StringComparer.Ordinal);
                    var identities = new HashSet<(string Service, string Account)>();
                    while (true)
                    {
                        status = SecKeychainSearchCopyNext(search, out nint item);
                        if (status == ErrSecItemNotFound)
                        {
                            break;
                        }
                        if (status != ErrSecSuccess || item == System.IntPtr.Zero)
                        {
                            return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
                        }
                        try
                        {
                            // The service is read from every item, so a single unreadable or
                            // missing service attribute, even on an unrelated item, makes the
                            // whole result Unavailable.
                            MacKeychainReadResult service = ReadAttribute(item, KSecServiceItemAttr);
                            if (service.Status != MacKeychainStatus.Success)
                            {
                                return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
                            }
                            // Accounts are read and checked only for own-key services. The
                            // identities set catches a repeated pair, while the services set
                            // collapses several accounts: ("s","x") and ("s","y") yield ["s"], but
                            // ("s","x") twice yields Unavailable.
                            if (MacOwnKeyMigration.IsOwnKeyService(service.Value))
                            {
                                MacKeychainReadResult account = ReadAccount(item);
                                if (account.Status != MacKeychainStatus.Success
                                    || string.IsNullOrWhiteSpace(account.Value)
                                    || !identities.Add((
                                        service.Value!,
                                        account.Value!)))
                                {
                                    return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
                                }
                                services.Add(service.Value!);
                            }
                        }
                        finally
                        {
                            CFRelease(item);
                        }
                    }
                    return SecureStoreRead<IReadOnlyList<string>>.Found(services.OrderBy(static value => value, StringComparer.Ordinal).ToArray());
                }
                finally
                {
                    CFRelease(search);
                }
            }, SecureStoreRead<IReadOnlyList<string>>.Unavailable());
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
        }
    }

    /// <summary>
    /// Reads the account attribute through ReadAttribute. The caller keeps ownership of the item
    /// reference and must release it.
    /// </summary>
    internal static MacKeychainReadResult ReadAccount(nint item)
    {
        return ReadAttribute(item, KSecAccountItemAttr);
    }

    /// <summary>
    /// Reads one attribute of a Keychain item as strict UTF-8 without modifying the item.
    /// </summary>
    private static MacKeychainReadResult ReadAttribute(nint item, uint tag)
    {
        // The attribute is written with zero length and null data so the framework allocates and
        // fills in the value; PtrToStructure later reads the updated entry back.
        nint attribute = Marshal.AllocHGlobal(Marshal.SizeOf<NativeKeychainAttribute>());
        nint attributeList = Marshal.AllocHGlobal(Marshal.SizeOf<NativeKeychainAttributeList>());
        // Set only after a successful copy, so SecKeychainItemFreeContent is called only when the
        // framework has allocated data to free.
        bool copied = false;
        try
        {
            Marshal.StructureToPtr(
                new NativeKeychainAttribute(tag, length: 0, data: System.IntPtr.Zero),
                attribute,
                fDeleteOld: false);
            Marshal.StructureToPtr(
                new NativeKeychainAttributeList(count: 1, attributes: attribute),
                attributeList,
                fDeleteOld: false);
            int status = SecKeychainItemCopyContent(
                item,
                System.IntPtr.Zero,
                attributeList,
                System.IntPtr.Zero,
                System.IntPtr.Zero);
            if (status != 0)
            {
                return status == ErrSecItemNotFound
                    ? MacKeychainReadResult.Missing()
                    : MacKeychainReadResult.Failed(status);
            }
            copied = true;
            NativeKeychainAttribute returned = Marshal.PtrToStructure<NativeKeychainAttribute>(attribute);
            // A zero-length attribute is a valid empty string; Enumerate and
            // EnumerateOwnKeyServices reject blank account names themselves.
            if (returned.Length == 0)
            {
                return MacKeychainReadResult.Found(string.Empty);
            }
            // Values over 16384 bytes are treated as Corrupt rather than copied, which also keeps
            // the checked cast below in range.
            if (returned.Data == System.IntPtr.Zero || returned.Length > 16384)
            {
                return MacKeychainReadResult.Corrupt();
            }
            byte[] bytes = new byte[checked((int)returned.Length)];
            try
            {
                Marshal.Copy(returned.Data, bytes, 0, bytes.Length);
                return MacKeychainReadResult.Found(StrictUtf8.GetString(bytes));
            }
            catch (DecoderFallbackException)
            {
                return MacKeychainReadResult.Corrupt();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (Exception error) when (IsInteropFailure(error))
        {
            return MacKeychainReadResult.Failed(0);
        }
        finally
        {
            if (copied)
            {
                // Frees the framework-owned attribute data before the unmanaged list that
                // describes it is released.
                SecKeychainItemFreeContent(attributeList, System.IntPtr.Zero);
            }
            Marshal.FreeHGlobal(attributeList);
            Marshal.FreeHGlobal(attribute);
        }
    }

    /// <summary>
    /// Returns a framework-allocated password copy, freed with SecKeychainItemFreeContent, and a
    /// retained item reference, released with CFRelease; ReleaseFindResult handles both.
    /// </summary>
    [DllImport(SecurityFramework, EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int SecKeychainFindGenericPassword(
        nint keychainOrArray,
        uint serviceNameLength,
        nint serviceName,
        uint accountNameLength,
        nint accountName,
        out uint passwordLength,
        out nint passwordData,
        out nint itemRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainSearchCreateFromAttributes")]
    private static extern int SecKeychainSearchCreateFromAttributes(
        nint keychainOrArray, uint itemClass, nint attrList, out nint searchRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainSearchCopyNext")]
    private static extern int SecKeychainSearchCopyNext(nint searchRef, out nint itemRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemCopyContent")]
    private static extern int SecKeychainItemCopyContent(
        nint itemRef, nint itemClass, nint attrList, nint length, nint outData);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemFreeContent")]
    private static extern int SecKeychainItemFreeContent(nint attrList, nint data);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainAddGenericPassword")]
    private static extern int SecKeychainAddGenericPassword(
        nint keychain,
        uint serviceNameLength,
        nint serviceName,
        uint accountNameLength,
        nint accountName,
        uint passwordLength,
        nint passwordData,
        out nint itemRef);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
    private static extern int SecKeychainItemModifyAttributesAndData(
        nint itemRef,
        nint attrList,
        uint length,
        nint data);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemDelete")]
    private static extern int SecKeychainItemDelete(nint itemRef);

    /// <summary>
    /// The interaction flag is a byte boolean shared by the whole process. Within this class only
    /// WithUserInteraction changes it.
    /// </summary>
    [DllImport(SecurityFramework, EntryPoint = "SecKeychainGetUserInteractionAllowed")]
    private static extern int SecKeychainGetUserInteractionAllowed(out byte state);

    [DllImport(SecurityFramework, EntryPoint = "SecKeychainSetUserInteractionAllowed")]
    private static extern int SecKeychainSetUserInteractionAllowed(byte state);

    /// <summary>
    /// Releases Core Foundation references. Every call here passes a non-zero value, since
    /// CFRelease does not accept null.
    /// </summary>
    [DllImport(CoreFoundationFramework, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// Looks up one item by its exact service and account bytes. The pinned name buffers are needed
    /// only during the call. The result owns the password pointer and item reference, and each
    /// caller passes it to ReleaseFindResult in a finally block.
    /// </summary>
    private NativeFindResult Find(string service, string account)
    {
        using var serviceBuffer = new PinnedUtf8Buffer(service, clearOnDispose: false);
        using var accountBuffer = new PinnedUtf8Buffer(account, clearOnDispose: false);
        uint passwordLength;
        nint passwordData;
        int status = SecKeychainFindGenericPassword(
            _keychain,
            serviceBuffer.Length,
            serviceBuffer.Pointer,
            accountBuffer.Length,
            accountBuffer.Pointer,
            out passwordLength,
            out passwordData,
            out nint item);
        return new NativeFindResult(status, passwordLength, passwordData, item);
    }

    /// <summary>
    /// Frees only the parts of a find result that are non-zero, so it also works for a failed
    /// lookup where both pointers are zero.
    /// </summary>
    private static void ReleaseFindResult(NativeFindResult found)
    {
        if (found.PasswordData != System.IntPtr.Zero)
        {
            SecKeychainItemFreeContent(System.IntPtr.Zero, found.PasswordData);
        }
        if (found.Item != System.IntPtr.Zero)
        {
            CFRelease(found.Item);
        }
    }

    /// <summary>
    /// Any code other than the three named ones, positive or negative, maps to Unavailable.
    /// </summary>
    private static MacKeychainStatus MapStatus(int status)
        => status switch
        {
            ErrSecSuccess => MacKeychainStatus.Success,
            ErrSecDuplicateItem => MacKeychainStatus.Duplicate,
            ErrSecItemNotFound => MacKeychainStatus.NotFound,
            _ => MacKeychainStatus.Unavailable
        };

    /// <summary>
    /// Catches a success status without an item reference, which would otherwise reach the modify
    /// or delete call with a zero handle.
    /// </summary>
    internal static MacKeychainStatus MapFoundItemStatus(int status, nint item)
        => status == ErrSecSuccess && item == System.IntPtr.Zero
            ? MacKeychainStatus.Unavailable
            : MapStatus(status);

    private static T WithoutUserInteraction<T>(Func<T> operation, T failure)
    {
        return WithUserInteraction(false, operation, failure);
    }

    /// <summary>
    /// The lock makes the get, set, operation and restore steps one unit against other calls in
    /// this process. If the flag cannot be read or set, the operation does not run and the given
    /// failure value is returned. An exception from the operation still passes through the finally
    /// that restores the flag.
    /// </summary>
    private static T WithUserInteraction<T>(bool allowed, Func<T> operation, T failure)
    {
        lock (UserInteractionGate)
        {
            if (SecKeychainGetUserInteractionAllowed(out byte previous) != ErrSecSuccess)
            {
                return failure;
            }
            // Writes 1 to allow and 0 to forbid UI. The previous byte is kept exactly as read, so
            // the restore gives back the prior state unchanged.
            if (SecKeychainSetUserInteractionAllowed(allowed ? (byte)1 : (byte)0) != ErrSecSuccess)
            {
                return failure;
            }

            try
            {
                return operation();
            }
            finally
            {
                // Restore the interaction state that was in effect before this operation.
                SecKeychainSetUserInteractionAllowed(previous);
            }
        }
    }

    /// <summary>
    /// OverflowException comes from the checked casts on native lengths and buffer sizes. Only
    /// these types are caught, so other exceptions still reach the caller.
    /// </summary>
    private static bool IsInteropFailure(Exception error)
        => error is DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException
            or OverflowException
            or SEHException;

    /// <summary>
    /// Holds raw native pointers. Each value must go to ReleaseFindResult once, because copies of
    /// the struct share the same pointers.
    /// </summary>
    private readonly record struct NativeFindResult(
        int Status,
        uint PasswordLength,
        nint PasswordData,
        nint Item);

    // Matches macOS' SecKeychainAttribute layout on the LP64 ABI; only tag/length/data are read.
    private readonly struct NativeKeychainAttribute
    {
        public readonly uint Tag;
        public readonly uint Length;
        public readonly nint Data;

        public NativeKeychainAttribute(uint tag, uint length, nint data)
        {
            Tag = tag;
            Length = length;
            Data = data;
        }
    }

    /// <summary>
    /// Under the default sequential layout on 64-bit, the four-byte Count is followed by four bytes
    /// of padding and then the pointer, matching SecKeychainAttributeList.
    /// </summary>
    private readonly struct NativeKeychainAttributeList
    {
        public readonly uint Count;
        public readonly nint Attributes;

        public NativeKeychainAttributeList(uint count, nint attributes)
        {
            Count = count;
            Attributes = attributes;
        }
    }

    /// <summary>
    /// Pins the UTF-8 bytes of a string so native code can read them by address without the GC
    /// moving them. The bytes carry no terminating zero, so Length is passed alongside.
    /// </summary>
    private sealed class PinnedUtf8Buffer : IDisposable
    {
        private readonly byte[] _bytes;
        private readonly bool _clearOnDispose;
        private GCHandle _handle;

        public PinnedUtf8Buffer(string value, bool clearOnDispose)
        {
            // Encoding.UTF8 is not the strict encoder, so invalid surrogates in the input are
            // replaced rather than rejected.
            _bytes = Encoding.UTF8.GetBytes(value);
            _clearOnDispose = clearOnDispose;
            _handle = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
        }

        public uint Length => checked((uint)_bytes.Length);

        public nint Pointer => _handle.AddrOfPinnedObject();

        /// <summary>
        /// Zeroing happens before the pin is released, while the array is still fixed. The
        /// IsAllocated check makes a second Dispose skip the Free.
        /// </summary>
        public void Dispose()
        {
            if (_clearOnDispose)
            {
                CryptographicOperations.ZeroMemory(_bytes);
            }
            if (_handle.IsAllocated)
            {
                _handle.Free();
            }
        }
    }
}

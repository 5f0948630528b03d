/*
 * Checks that macOS keychain items for a launcher profile are readable again and, when an account
 * is supplied, prepares their migration to own keys. RecoverAsync holds a profile epoch lease only
 * long enough to confirm the legacy custody fence and capture its identity. It then calls the
 * injected authorization delegate, reacquires a lease for that identity, and reads every
 * inventoried item on a worker thread. CheckExistingAccess reads the whole inventory and takes it
 * again afterwards to detect concurrent change. Failures come back as result values, not
 * exceptions.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacKeyRecoveryAccount(string AccountId, string DeviceId, string ServerUrl);
internal readonly record struct MacKeyRecoveryItem(string Service, string Account);

internal sealed class MacKeyAccessRecovery {
  internal const string PreparationDirectory = "mac-own-key-preparations-v1";
  private readonly IMacGenericPasswordApi _keys;
  private readonly ISecureTokenStore _legacy;
  /// <summary>
  /// Gets the captured lease identity; only ConfirmationRequired or AccessRestored lets recovery
  /// continue, and any other result is returned to the caller unchanged.
  /// </summary>
  private readonly Func<ProfileEpochLeaseIdentity, CancellationToken,
    Task<MacKeyRecoveryResult>> _authorize;

  internal MacKeyAccessRecovery(IMacGenericPasswordApi keys, ISecureTokenStore legacy,
    Func<ProfileEpochLeaseIdentity, CancellationToken, Task<MacKeyRecoveryResult>> authorize) {
    _keys = keys;
    _legacy = legacy;
    _authorize = authorize;
  }

  internal async Task<MacKeyRecoveryResult> RecoverAsync(string profile,
    MacKeyRecoveryAccount? account, Func<bool> isCurrent,
    Func<Func<bool>, bool> commitIfCurrent, CancellationToken cancellationToken) {
    try {
      cancellationToken.ThrowIfCancellationRequested();
      // Stale requests exit here before any lease is acquired.
      if (!isCurrent()) return MacKeyRecoveryResult.Changed;
      ProfileEpochLeaseIdentity identity;
      using (ProfileEpochGuard.ProfileEpochLease lease = await ProfileEpochGuard.AcquireAsync(
          profile, cancellationToken)) {
        RequireLegacyCustody(lease);
        identity = lease.CaptureIdentity();
      }
      // The first lease is already disposed here, so authorization runs without holding it.
      MacKeyRecoveryResult authorized = await _authorize(identity, cancellationToken);
      if (authorized is not (MacKeyRecoveryResult.ConfirmationRequired
          or MacKeyRecoveryResult.AccessRestored)) return authorized;
      cancellationToken.ThrowIfCancellationRequested();
      // Checked again because the caller's state may have moved while authorization was awaited.
      if (!isCurrent()) return MacKeyRecoveryResult.Changed;
      using ProfileEpochGuard.ProfileEpochLease recovered = await ProfileEpochGuard.AcquireAsync(
          identity, cancellationToken);
      RequireLegacyCustody(recovered);
      MacKeyRecoveryResult existing = await Task.Run(() =>
        CheckExistingAccess(_keys, (service, name) => _keys.Read(service, name).Status,
          cancellationToken), cancellationToken);
      cancellationToken.ThrowIfCancellationRequested();
      if (existing is not (MacKeyRecoveryResult.ConfirmationRequired
          or MacKeyRecoveryResult.AccessRestored)) return existing;
      // Confirms that the reacquired lease still carries the identity that was authorized, after
      // the keychain reads.
      recovered.ValidateExpectedIdentity(identity);
      if (!isCurrent()) return MacKeyRecoveryResult.Changed;
      // Without an account, recovery ends after the access check with ConfirmationRequired or
      // AccessRestored.
      if (account is null) return existing;
      if (string.IsNullOrWhiteSpace(account.AccountId)
          || string.IsNullOrWhiteSpace(account.DeviceId)
          || string.IsNullOrWhiteSpace(account.ServerUrl))
        return MacKeyRecoveryResult.Changed;
      var preparations = new OwnerOnlyFileContactSecretStore(
        PreparationPath(profile, account));
      var migration = new MacOwnKeyMigration(_keys, _legacy, preparations, profile);
      // The publish callback does nothing and returns false if cancellation was requested or the
      // request is stale. Otherwise it checks custody and identity before publishing and checks
      // identity again afterwards, so a publish that overlaps an identity change throws instead of
      // reporting success.
      MacOwnKeyPreparation prepared = await Task.Run(() => migration.Prepare(
        account.AccountId, account.DeviceId,
        publish => commitIfCurrent(() => {
          if (cancellationToken.IsCancellationRequested || !isCurrent()) return false;
          RequireLegacyCustody(recovered);
          recovered.ValidateExpectedIdentity(identity);
          bool published = publish();
          recovered.ValidateExpectedIdentity(identity);
          return published;
        }), negotiate: true), cancellationToken);
      // Interrupted becomes Cancelled only when the token was cancelled, and Changed otherwise.
      if (prepared == MacOwnKeyPreparation.Interrupted)
        return cancellationToken.IsCancellationRequested
          ? MacKeyRecoveryResult.Cancelled : MacKeyRecoveryResult.Changed;
      // For any outcome other than Prepared, a pending cancellation wins and the catch below turns
      // it into Cancelled. A Prepared result is still returned if cancellation arrives afterwards.
      if (prepared != MacOwnKeyPreparation.Prepared)
        cancellationToken.ThrowIfCancellationRequested();
      return prepared switch {
        MacOwnKeyPreparation.Prepared => MacKeyRecoveryResult.Prepared,
        MacOwnKeyPreparation.NoExistingKeys => MacKeyRecoveryResult.NoExistingKeys,
        MacOwnKeyPreparation.Conflict or MacOwnKeyPreparation.WrongBinding or MacOwnKeyPreparation.Corrupt =>
          MacKeyRecoveryResult.Conflict,
        _ => MacKeyRecoveryResult.Unavailable
      };
    } catch (OperationCanceledException) {
      return MacKeyRecoveryResult.Cancelled;
    } catch {
      // Any other exception, including the InvalidDataException from RequireLegacyCustody, becomes
      // Unavailable.
      return MacKeyRecoveryResult.Unavailable;
    }
  }

  internal static void RequireLegacyCustody(ProfileEpochGuard.ProfileEpochLease lease) {
    // Only a fence state that is exactly "missing" (ordinal comparison) is accepted.
    if (lease.ReadFence().State != "missing")
      throw new InvalidDataException(
        "Native key recovery requires unchanged legacy custody.");
  }

  internal static string PreparationPath(string profile, MacKeyRecoveryAccount account) {
    // Serializing the fields as a JSON array keeps their boundaries, so ("ab","c") and ("a","bc")
    // hash differently. The same triple always maps to the same 64-character lowercase SHA-256 hex
    // file name.
    byte[] value = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] {
      account.AccountId, account.DeviceId, account.ServerUrl }));
    string digest = Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    return Path.Combine(profile, PreparationDirectory, digest);
  }

  /// <summary>
  /// Progress is reported as (completed, total): with three items that is (0,3), (1,3), (2,3),
  /// (3,3). The first read that is not Success stops the walk and returns Unavailable.
  /// </summary>
  internal static MacKeyRecoveryResult CheckExistingAccess(IMacGenericPasswordApi keys,
    Func<string, string, MacKeychainStatus> read, CancellationToken cancellationToken,
    Action<int, int>? progress = null) {
    cancellationToken.ThrowIfCancellationRequested();
    IReadOnlyList<MacKeyRecoveryItem>? inventory = Inventory(keys);
    cancellationToken.ThrowIfCancellationRequested();
    if (inventory is null) return MacKeyRecoveryResult.Unavailable;
    if (inventory.Count == 0) return MacKeyRecoveryResult.NoExistingKeys;
    int completed = 0;
    progress?.Invoke(0, inventory.Count);
    foreach (MacKeyRecoveryItem item in inventory) {
      cancellationToken.ThrowIfCancellationRequested();
      if (read(item.Service, item.Account) != MacKeychainStatus.Success)
        return MacKeyRecoveryResult.Unavailable;
      progress?.Invoke(++completed, inventory.Count);
    }
    cancellationToken.ThrowIfCancellationRequested();
    // Both snapshots are sorted the same way, so any item added, removed or renamed during the
    // reads fails SequenceEqual and gives Changed.
    IReadOnlyList<MacKeyRecoveryItem>? after = Inventory(keys);
    cancellationToken.ThrowIfCancellationRequested();
    return after is not null && inventory.SequenceEqual(after)
      ? MacKeyRecoveryResult.AccessRestored : MacKeyRecoveryResult.Changed;
  }
  /// <summary>
  /// Returns null whenever the listing is uncertain: no services found, a foreign service name, an
  /// unexpected status, NotFound with accounts, a blank or duplicate account, or more than 4096
  /// items.
  /// </summary>
  private static IReadOnlyList<MacKeyRecoveryItem>? Inventory(IMacGenericPasswordApi keys) {
    SecureStoreRead<IReadOnlyList<string>> services = keys.EnumerateOwnKeyServices();
    if (services.State != SecureStoreState.Found || services.Value is null
        || services.Value.Any(service => !MacOwnKeyMigration.IsOwnKeyService(service)))
      return null;
    var items = new HashSet<MacKeyRecoveryItem>();
    // The fixed launcher service is always included, and Distinct keeps it from being enumerated
    // twice.
    foreach (string service in services.Value.Append("VellaTor Launcher").Distinct(StringComparer.Ordinal)) {
      MacKeychainEnumerationResult enumerated = keys.Enumerate(service);
      if (enumerated.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound))
        return null;
      if (enumerated.Status == MacKeychainStatus.NotFound && enumerated.Accounts.Count > 0)
        return null;
      foreach (string account in enumerated.Accounts) {
        // A duplicate pair makes Add return false and rejects the whole inventory; the cap trips
        // at the 4097th distinct item.
        if (string.IsNullOrWhiteSpace(account) || !items.Add(new(service, account))
            || items.Count > 4096) return null;
      }
    }
    // Ordinal sorting makes the snapshot independent of enumeration order, so two snapshots can be
    // compared item by item.
    return items.OrderBy(item => item.Service, StringComparer.Ordinal)
      .ThenBy(item => item.Account, StringComparer.Ordinal).ToArray();
  }
}

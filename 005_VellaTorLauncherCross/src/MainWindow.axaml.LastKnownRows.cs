/*
 * Caches one built list of transfer rows and reuses it for up to thirty seconds while its inputs,
 * UI culture and language code stay the same. Callers get rows passed through CloneRow, not the
 * stored instances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace VellaTor.Launcher.Cross
{
  public partial class MainWindow
  {
    internal sealed partial class LastKnownRowCache
    {
      /// <summary>
      /// Age limit for cached rows, measured in the same milliseconds as nowMilliseconds.
      /// </summary>
      internal const long TtlMilliseconds = 30_000;
      private VellaTor.Launcher.Cross.Services.TransferOperationContext? _context;
      private long _version;
      private object? _aliases;
      private object? _names;
      private CultureInfo? _culture;
      private string? _language;
      private long _builtAt;

      internal IReadOnlyList<TransferViewModel> GetOrBuild(
        VellaTor.Launcher.Cross.Services.TransferOperationContext context,
        long version,
        object? aliases,
        object? names,
        long nowMilliseconds,
        Func<IReadOnlyList<TransferViewModel>> build)
      {
        // A hit needs an earlier build, an equal context and version, the very same alias and name
        // objects, the same culture and language code, and an age under the limit. For example,
        // rows built at 100000 and requested at 129999 are 29999 old, so they are reused; at
        // 130000 the list is rebuilt. The first call always builds, because _context is still
        // null.
        if (_context.HasValue && _context.Value.Equals(context)
          && _version == version && ReferenceEquals(_aliases, aliases)
          && ReferenceEquals(_names, names)
          && Equals(_culture, CultureInfo.CurrentUICulture)
          && string.Equals(_language, VellaTor.Core.Localization.Loc.Instance.CurrentCode, StringComparison.Ordinal)
          && unchecked(nowMilliseconds - _builtAt) < TtlMilliseconds)
          return _rows.Select(CloneRow).ToArray();

        // build runs before any key field changes, so if it throws, the earlier rows and keys stay
        // as they were.
        _rows = build().Select(CloneRow).ToArray();
        _context = context;
        _version = version;
        _aliases = aliases;
        _names = names;
        _culture = CultureInfo.CurrentUICulture;
        _language = VellaTor.Core.Localization.Loc.Instance.CurrentCode;
        _builtAt = nowMilliseconds;
        return _rows.Select(CloneRow).ToArray();
      }
    }

  }
}

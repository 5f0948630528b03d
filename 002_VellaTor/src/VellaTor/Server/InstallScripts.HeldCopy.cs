/*
 * Builds the text of two one-line desktop installer scripts: a POSIX shell script for macOS and
 * Linux and a PowerShell script for Windows. Each render method takes one flag that picks a pair
 * of host URLs: the primary server URL and a fallback download host. It then replaces both
 * placeholder tokens in the matching raw-string template with those URLs, using ordinal matching.
 * The shell result also has its line endings forced to LF. Nothing is cached or shared between
 * calls, so every property read or render call produces a fresh string from the constant
 * templates.
 */
namespace VellaTor.Server;

// One-line desktop installers served from the relay host (GET /get.sh, /get.ps1):
//   curl -fsSL  https://<host>/get.sh  | sh
//   irm         https://<host>/get.ps1 | iex
// A real script from OUR host beats paste-instructions: fetching via HTTP rather
// than a browser means the quarantine / Mark-of-the-Web flag is never set, so the
// unsigned-beta Gatekeeper gate never fires. It always installs the CURRENT build.
internal static class InstallScripts
{
    /// <summary>
    /// Placeholder for the primary server URL, matched ordinally, so it is exact and
    /// case-sensitive. Both templates must spell it exactly like this constant; any occurrence
    /// spelled differently is left as literal text in the served script. In the shell output that
    /// text would become the default SERVER_URL, and in the PowerShell output the default
    /// $ServerUrl, so every feed request would go to a non-URL. The substituted value also becomes
    /// the comparison value that decides whether the mirror is offered.
    /// </summary>
    private const string ServerUrlToken = "__VELLATOR_DEFAULT_SERVER_URL__";
    /// <summary>
    /// Placeholder for the fallback download host. In the shell template it sits inside
    /// ${VELLATOR_DOWNLOAD_MIRROR_URL:-...}, so a non-empty environment variable overrides it. In
    /// the PowerShell template it is used only when the variable is null or whitespace, so a
    /// whitespace-only value also falls back to it. When it renders as an empty string, the shell
    /// gets DOWNLOAD_MIRROR_URL="" and PowerShell gets '', which IsNullOrWhiteSpace treats as
    /// absent. Either way no mirror URL is built unless the environment supplies one.
    /// </summary>
    private const string DownloadFallbackUrlToken = "__VELLATOR_DOWNLOAD_FALLBACK_URL__";

    /// <summary>
    /// Recomputed on every read: each access runs both Replace calls and ReplaceLineEndings on the
    /// constant template, and returns a new string. This is the primary-ingress rendering. The
    /// relay host becomes DEFAULT_SERVER_URL, and the mirror download host becomes the default for
    /// DOWNLOAD_MIRROR_URL. So with no environment overrides, the script builds mirror_url as
    /// "&lt;mirror host&gt;/downloads/&lt;artifact&gt;" and tries it when the primary download
    /// fails or its checksum differs from the feed's.
    /// </summary>
    internal static string DesktopSh => RenderDesktopSh(fallbackIngress: false);
    /// <summary>
    /// Recomputed on every read, like the shell property, with the same primary-ingress host pair.
    /// Unlike the shell rendering, its line endings are not normalized. The script keeps whatever
    /// newline characters the raw string literal has in this source file. That is harmless here
    /// because the script is fetched with irm and run through iex, which parses either LF or CRLF.
    /// </summary>
    internal static string DesktopPs1 => RenderDesktopPs1(fallbackIngress: false);
    /// <summary>
    /// Renders the shell installer for one ingress. Trace for false: the primary is the relay host
    /// and the mirror default is the download mirror host, so an unmodified run may fall back to
    /// the mirror. Trace for true: the primary is the sync mirror host and the mirror default is
    /// empty, so download_file has no mirror_url. In that case any curl failure or checksum
    /// mismatch on the primary ends in die, and nothing is installed. The two Replace calls are
    /// independent, because neither URL contains either token.
    /// </summary>
    internal static string RenderDesktopSh(bool fallbackIngress)
    {
        // Must carry no trailing slash. The script strips one trailing slash from SERVER_URL but
        // leaves DEFAULT_SERVER_URL exactly as rendered, and offers the mirror only when the two
        // are equal. If this value ended in "/", an unmodified run would compare the trimmed URL
        // with the untrimmed one and silently lose the mirror. The same value also feeds the feed
        // request "$SERVER_URL/update/check?platform=$plat" and the version-derived download path.
        var primaryServerUrl = fallbackIngress ? "https://sync.mirror.example" : "https://relay.example";
        // Empty on the fallback rendering. The script then builds no separate mirror URL unless
        // VELLATOR_DOWNLOAD_MIRROR_URL is set, because the primary is already the mirror host.
        // Rendering the normal script gives the mirror host as its fallback download host.
        var fallbackDownloadUrl = fallbackIngress ? string.Empty : "https://download.mirror.example";
        // The tokens are replaced first and the line endings normalized last. The substituted URLs
        // contain no newlines, so the order does not change the result. Forcing "\n" matters
        // because sh treats a carriage return as an ordinary character. With CRLF the shebang
        // would name an interpreter ending in a CR, and lines such as set -eu would receive a
        // stray CR argument. The values are spliced inside double quotes in the template, so they
        // must not contain a double quote, "$" or a backtick.
        return DesktopShTemplate
            .Replace(ServerUrlToken, primaryServerUrl, StringComparison.Ordinal)
            .Replace(DownloadFallbackUrlToken, fallbackDownloadUrl, StringComparison.Ordinal)
            .ReplaceLineEndings("\n");
    }

    /// <summary>
    /// Windows counterpart of the shell render method, with its own copy of the two host literals
    /// rather than a shared helper. Keep these pairs identical to the shell method's. Otherwise the
    /// Windows and Unix installers served from the same host would read different feeds and
    /// mirrors. The flag has the same effect here: true makes the sync mirror host primary and
    /// leaves $DownloadMirrorUrl empty, so only VELLATOR_DOWNLOAD_MIRROR_URL can enable a mirror.
    /// </summary>
    internal static string RenderDesktopPs1(bool fallbackIngress)
    {
        // Also without a trailing slash, for the same comparison reason as in the shell script.
        // The PowerShell script removes every trailing "/" from $ServerUrl but compares it with
        // the untrimmed $DefaultServerUrl. One difference: PowerShell's -eq is case-insensitive
        // for strings. So VELLATOR_SERVER_URL set to the default in another letter case still
        // counts as the default there and keeps the mirror, while the shell's = test is
        // case-sensitive and would drop it.
        var primaryServerUrl = fallbackIngress ? "https://sync.mirror.example" : "https://relay.example";
        // Spliced between single quotes in the PowerShell template, so the value must not contain
        // a single quote. When it is empty on the fallback rendering, $mirrorUrl stays $null. The
        // download block then behaves as follows: an exception from the primary Invoke-WebRequest
        // is rethrown unchanged. A completed download whose hash differs from artifactSha256
        // throws the checksum message instead. Neither path renames the ".download" file to the
        // artifact name, and the finally block deletes the temp folder.
        var fallbackDownloadUrl = fallbackIngress ? string.Empty : "https://download.mirror.example";
        // Only the tokens are changed; the template's feed parsing and checksum rules pass through
        // as written. The checksum comparison uses -eq on the Get-FileHash output, which is
        // uppercase hex. Because -eq ignores case, a lowercase artifactSha256 from the feed still
        // matches. The shell template instead lowercases both sides with tr before comparing.
        return DesktopPs1Template
            .Replace(ServerUrlToken, primaryServerUrl, StringComparison.Ordinal)
            .Replace(DownloadFallbackUrlToken, fallbackDownloadUrl, StringComparison.Ordinal);
    }

    /// <summary>
    /// Raw string literal: the indentation of the closing quotes is stripped from every line, so
    /// the script starts at column zero with "#!/bin/sh" as its first bytes. The shebang only works
    /// there. Both tokens are replaced wherever they appear, including the usage comment, the
    /// env-override help text and DEFAULT_SERVER_URL. The script offers the mirror only while
    /// SERVER_URL still equals that substituted default, so setting VELLATOR_SERVER_URL to anything
    /// else turns the mirror off. When the mirror token renders empty, DOWNLOAD_MIRROR_URL is empty
    /// unless the env var sets it, and no mirror URL is built. The checksum from the primary feed
    /// is required before any download, and both the primary and mirror files must match it. On
    /// macOS the existing VellaTor.app is moved aside, not deleted, until the new one opens. On
    /// Linux an existing destination is replaced only if it is empty, matches its recorded
    /// inventory, or holds exactly one recognized legacy tree.
    /// </summary>
    private const string DesktopShTemplate = """
        #!/bin/sh
        # VellaTor desktop one-line installer (macOS + Linux).
        #
        #   curl -fsSL __VELLATOR_DEFAULT_SERVER_URL__/get.sh | sh
        #
        # Downloads the current desktop app for THIS machine, installs it, clears
        # the unsigned-beta quarantine flag, and requests an app launch.
        # Fetching via curl (not a browser) means macOS never stamps
        # com.apple.quarantine in the first place; we strip it anyway as a backstop.
        #
        # Env overrides:
        #   VELLATOR_SERVER_URL   relay base URL (default __VELLATOR_DEFAULT_SERVER_URL__)
        #   VELLATOR_DOWNLOAD_MIRROR_URL optional fallback download host
        #   VELLATOR_DEST         install dir override
        #   VELLATOR_DRY_RUN=1    print the plan and exit without downloading
        set -eu

        DEFAULT_SERVER_URL="__VELLATOR_DEFAULT_SERVER_URL__"
        SERVER_URL="${VELLATOR_SERVER_URL:-$DEFAULT_SERVER_URL}"
        SERVER_URL="${SERVER_URL%/}"
        DOWNLOAD_MIRROR_URL="${VELLATOR_DOWNLOAD_MIRROR_URL:-__VELLATOR_DOWNLOAD_FALLBACK_URL__}"
        DOWNLOAD_MIRROR_URL="${DOWNLOAD_MIRROR_URL%/}"
        DRY_RUN="${VELLATOR_DRY_RUN:-0}"
        case "${1:-}" in --dry-run|-n) DRY_RUN=1 ;; esac

        say()  { printf '%s\n' "$*"; }
        die()  { printf 'error: %s\n' "$*" >&2; exit 1; }
        have() { command -v "$1" >/dev/null 2>&1; }

        have curl || die "need 'curl' installed."

        # 1. detect platform -> artifact id
        os="$(uname -s)"; arch="$(uname -m)"
        case "$os" in
          Darwin)
            case "$arch" in
              arm64)  plat="osx-arm64" ;;
              x86_64) plat="osx-x64" ;;
              *) die "unsupported macOS architecture '$arch'." ;;
            esac ;;
          Linux)
            case "$arch" in
              x86_64|amd64)  plat="linux-x64" ;;
              aarch64|arm64) plat="linux-arm64" ;;
              *) die "no prebuilt Linux desktop for '$arch' yet — see $SERVER_URL/download." ;;
            esac ;;
          *) die "unsupported OS '$os'. See $SERVER_URL/download." ;;
        esac

        # 2. read the current artifact URL from the live release feed.
        feed="$(curl -fsSL "$SERVER_URL/update/check?platform=$plat" 2>/dev/null || true)"
        ver="$(printf '%s' "$feed" | sed -n 's/.*"latestVersion":"\([^"]*\)".*/\1/p')"
        feed_url="$(printf '%s' "$feed" | sed -n 's/.*"downloadUrl":"\([^"]*\)".*/\1/p')"
        # The feed's SHA-256 is the only thing that ties the download to the release we published:
        # the file may come from the mirror, and this installer clears the OS download warning.
        feed_sha="$(printf '%s' "$feed" | sed -n 's/.*"artifactSha256":"\([0-9a-fA-F]\{64\}\)".*/\1/p' | tr 'A-F' 'a-f')"
        # Only trust the feed's absolute URL when it names a real archive. With nothing published
        # for this platform the feed answers with the download PAGE, and taking it blindly fetched
        # an HTML page into a file called "download" and handed it to tar/hdiutil. On the mirror
        # that page URL also points back at the PRIMARY domain, defeating the fallback ingress.
        case "$feed_url" in
          *.dmg|*.tar.gz) ;;
          *) feed_url="" ;;
        esac
        if [ -n "$feed_url" ]; then
          url="$feed_url"
          artifact="$(basename "$url")"
        elif [ -n "$ver" ]; then
          if [ "$os" = "Darwin" ]; then ext="dmg"; else ext="tar.gz"; fi
          artifact="VellaTor-$ver-$plat.$ext"
          url="$SERVER_URL/downloads/$artifact"
        else
          url=""
          artifact=""
        fi
        [ -n "$url" ] || die "could not resolve a download URL from $SERVER_URL."
        mirror_url=""
        if [ -n "$DOWNLOAD_MIRROR_URL" ] && [ "$SERVER_URL" = "$DEFAULT_SERVER_URL" ]; then
          mirror_url="$DOWNLOAD_MIRROR_URL/downloads/$artifact"
        fi

        say "VellaTor desktop — $plat${ver:+ (v$ver)}"
        say "  download: $url"
        [ -n "$mirror_url" ] && say "  mirror  : $mirror_url"

        if [ "$DRY_RUN" = "1" ]; then
          if [ "$os" = "Darwin" ]; then
            say "  dest    : ${VELLATOR_DEST:-/Applications (or ~/Applications)}"
          else
            say "  dest    : ${VELLATOR_DEST:-$HOME/.local/opt/VellaTor}"
          fi
          say "(dry run — nothing downloaded)"
          exit 0
        fi

        [ -n "$feed_sha" ] || die "$SERVER_URL published no checksum for $plat; refusing to install an unverified download."
        have sha256sum || have shasum || die "need 'sha256sum' or 'shasum' to verify the download."

        tmp="$(mktemp -d)"; trap 'rm -rf "$tmp"' EXIT INT TERM

        sha256_of() {
          if have sha256sum; then sha256sum "$1" | cut -d' ' -f1
          else shasum -a 256 "$1" | cut -d' ' -f1; fi
        }

        download_matches() {
          actual="$(sha256_of "$1" | tr 'A-F' 'a-f')"
          [ "$actual" = "$feed_sha" ] && return 0
          say "Checksum mismatch: expected $feed_sha, got $actual." >&2
          return 1
        }

        download_file() {
          out="$1"
          say "Downloading..."
          if curl -fL -o "$out" "$url" && download_matches "$out"; then
            return 0
          fi
          [ -n "$mirror_url" ] || die "download failed or did not match the published checksum: $url"
          say "Primary download failed; trying mirror..."
          curl -fL -o "$out" "$mirror_url" || die "download failed: $url and $mirror_url"
          download_matches "$out" || die "the download does not match the checksum published by $SERVER_URL; nothing was installed."
        }

        if [ "$os" = "Darwin" ]; then
          download_file "$tmp/VellaTor.dmg"
          mnt="$tmp/mnt"; mkdir -p "$mnt"
          hdiutil attach -nobrowse -quiet -mountpoint "$mnt" "$tmp/VellaTor.dmg" \
            || die "could not mount the disk image."
          # Detach on any exit from here on.
          trap 'hdiutil detach "$mnt" >/dev/null 2>&1 || true; rm -rf "$tmp"' EXIT INT TERM
          app="$(find "$mnt" -maxdepth 1 -name 'VellaTor.app' 2>/dev/null | head -n1)"
          [ -n "$app" ] || app="$mnt/VellaTor.app"
          [ -d "$app" ] || die "VellaTor.app not found in the disk image."
          # Prefer /Applications; fall back to ~/Applications when it is not
          # writable (a piped installer cannot answer a sudo password prompt).
          if [ -n "${VELLATOR_DEST:-}" ]; then dest="$VELLATOR_DEST"; mkdir -p "$dest"
          elif [ -w /Applications ]; then dest="/Applications"
          else dest="$HOME/Applications"; mkdir -p "$dest"; fi
          stop_vellator_for_upgrade() {
            pattern='[/]VellaTor[.]app/Contents/MacOS/VellaTor[.]Launcher[.]Cross([[:space:]]|$)'
            pgrep -f "$pattern" >/dev/null 2>&1 || return 0
            say "Stopping the running VellaTor before replacement ..."
            osascript -e 'tell application "VellaTor" to quit' >/dev/null 2>&1 || true
            remaining=15
            while pgrep -f "$pattern" >/dev/null 2>&1 && [ "$remaining" -gt 0 ]; do
              sleep 1
              remaining=$((remaining - 1))
            done
            if pgrep -f "$pattern" >/dev/null 2>&1; then
              pkill -TERM -f "$pattern" >/dev/null 2>&1 || true
              remaining=5
              while pgrep -f "$pattern" >/dev/null 2>&1 && [ "$remaining" -gt 0 ]; do
                sleep 1
                remaining=$((remaining - 1))
              done
            fi
            if pgrep -f "$pattern" >/dev/null 2>&1; then
              die "VellaTor is still running; quit it and run the installer again. The existing app was not replaced."
            fi
            return 0
          }
          say "Installing to $dest ..."
          stop_vellator_for_upgrade
          new_app="$dest/.VellaTor.app.new.$$"
          old_app="$dest/.VellaTor.app.old.$$"
          rm -rf "$new_app" "$old_app"
          cp -R "$app" "$new_app" || die "could not stage VellaTor.app in $dest; the existing app was not replaced."
          if [ -d "$dest/VellaTor.app" ]; then
            mv "$dest/VellaTor.app" "$old_app" \
              || die "could not preserve the existing VellaTor.app; it was not replaced."
          fi
          if ! mv "$new_app" "$dest/VellaTor.app"; then
            [ ! -d "$old_app" ] || mv "$old_app" "$dest/VellaTor.app" >/dev/null 2>&1 || true
            die "could not activate the new VellaTor.app; the previous app was restored when possible."
          fi
          xattr -dr com.apple.quarantine "$dest/VellaTor.app" 2>/dev/null || true
          hdiutil detach "$mnt" >/dev/null 2>&1 || true
          say "Opening VellaTor..."
          if ! open "$dest/VellaTor.app"; then
            if [ -d "$old_app" ]; then
              failed_app="$dest/.VellaTor.app.failed.$$"
              rm -rf "$failed_app"
              if mv "$dest/VellaTor.app" "$failed_app" && mv "$old_app" "$dest/VellaTor.app"; then
                rm -rf "$failed_app"
                open "$dest/VellaTor.app" >/dev/null 2>&1 || true
                die "the replacement could not open; the previous VellaTor.app was restored."
              fi
              die "the replacement could not open and the previous VellaTor.app could not be restored automatically. It remains at $old_app."
            fi
            die "installed to $dest but could not open it; no previous app was available to restore."
          fi
          rm -rf "$old_app"
          say "Done. VellaTor is in $dest."
        else
          # Linux: portable tarball -> extract -> launch (no Gatekeeper here).
          dest="${VELLATOR_DEST:-$HOME/.local/opt/VellaTor}"
          while [ "$dest" != "/" ] && [ "${dest%/}" != "$dest" ]; do dest="${dest%/}"; done
          case "$(basename "$dest")" in /|.|..) die "unsafe install destination: $dest" ;; esac
          download_file "$tmp/VellaTor.tar.gz"
          # Validate the payload in installer-owned temporary storage. Never remove an
          # arbitrary destination: it can be a user's existing directory, not an app tree.
          staged="$tmp/linux-app"; mkdir "$staged"
          tar -xzf "$tmp/VellaTor.tar.gz" -C "$staged" || die "could not extract the archive."
          staged_launcher="$(find "$staged" -type f -name 'VellaTor.Launcher.Cross' 2>/dev/null | head -n1)"
          [ -n "$staged_launcher" ] || die "launcher 'VellaTor.Launcher.Cross' not found in the archive."
          parent="$(dirname "$dest")"
          mkdir -p "$parent" || die "could not create install parent: $parent"
          managed_install_is_unchanged() {
            [ -f "$dest/.vellator-portable-install" ] && [ ! -L "$dest/.vellator-portable-install" ] &&
              [ "$(cat "$dest/.vellator-portable-install")" = "vellator-portable-v1" ] &&
              [ -f "$dest/.vellator-portable-files" ] && [ ! -L "$dest/.vellator-portable-files" ] &&
              [ -n "$(find "$dest" -type f -name 'VellaTor.Launcher.Cross' -print -quit)" ] || return 1
            find "$dest" -mindepth 1 \
              ! -path "$dest/.vellator-portable-install" \
              ! -path "$dest/.vellator-portable-files" \
              -printf '%y %P\0' > "$tmp/current-files" || return 1
            LC_ALL=C sort -z "$tmp/current-files" > "$tmp/current-files.sorted" || return 1
            cmp -s "$tmp/current-files.sorted" "$dest/.vellator-portable-files"
          }
          original_dest=""
          legacy=""
          if [ -e "$dest" ] || [ -L "$dest" ]; then
            [ ! -L "$dest" ] && [ -d "$dest" ] \
              || die "install destination is not a directory: $dest. Existing files were not changed."
            original_dest="$(stat -c '%d:%i' -- "$dest")"
            # The inventory detects user-added files before replacing an install.
            # Older portable installs lack an inventory, so retain their backup.
            if [ -e "$dest/.vellator-portable-install" ] || [ -L "$dest/.vellator-portable-install" ]; then
              managed_install_is_unchanged \
                || die "install destination contains files outside the recorded VellaTor installation: $dest. Existing files were not changed."
            elif [ -z "$(ls -A "$dest")" ]; then
              :
            else
              for candidate in "$dest"/VellaTor-*-linux-*; do
                if [ -d "$candidate" ] && [ ! -L "$candidate" ] &&
                   [ -f "$candidate/VellaTor.Launcher.Cross" ] &&
                   [ -f "$candidate/agent/VellaTor.Agent" ] &&
                   [ -f "$candidate/server/VellaTor.Server" ]; then
                  [ -z "$legacy" ] || die "ambiguous previous install at $dest. Existing files were not changed."
                  legacy="$candidate"
                fi
              done
              [ -n "$legacy" ] && [ "$(find "$dest" -mindepth 1 -maxdepth 1 -print | wc -l | tr -d ' ')" = "1" ] \
                || die "install destination is not a recognized VellaTor installation: $dest. Existing files were not changed. Set VELLATOR_DEST to a new directory for a side-by-side install."
              original_legacy="$(stat -c '%d:%i' -- "$legacy")"
            fi
          fi
          say "Installing to $dest ..."
          new="$(mktemp -d "$parent/.VellaTor.new.XXXXXXXX")" \
            || die "could not stage the app next to $dest. Existing files were not changed."
          old="$new.old"
          activated=0
          cleanup_linux_install() {
            if [ "$activated" = "0" ] && [ -d "$old" ] && [ ! -e "$dest" ] && [ ! -L "$dest" ]; then
              mv -T -- "$old" "$dest" 2>/dev/null || true
            fi
            [ ! -d "$new" ] || rm -rf -- "$new"
            rm -rf "$tmp"
          }
          trap 'cleanup_linux_install' EXIT
          trap 'exit 130' INT
          trap 'exit 143' TERM
          cp -R "$staged/." "$new/" \
            || die "could not stage the app in $parent. Existing files were not changed."
          find "$new" -mindepth 1 \
            ! -path "$new/.vellator-portable-install" \
            ! -path "$new/.vellator-portable-files" \
            -printf '%y %P\0' > "$tmp/staged-files" \
            || die "could not inventory the staged app. Existing files were not changed."
          LC_ALL=C sort -z "$tmp/staged-files" > "$new/.vellator-portable-files" \
            || die "could not inventory the staged app. Existing files were not changed."
          printf '%s\n' 'vellator-portable-v1' > "$new/.vellator-portable-install" \
            || die "could not mark the staged app. Existing files were not changed."
          launcher="${staged_launcher#"$staged"/}"
          [ -f "$new/$launcher" ] || die "launcher 'VellaTor.Launcher.Cross' not found in the staged app."
          if [ -e "$dest" ] || [ -L "$dest" ]; then
            # Recheck after the copy: another writer may have claimed the path.
            [ -n "$original_dest" ] && [ ! -L "$dest" ] && [ -d "$dest" ] &&
              [ "$(stat -c '%d:%i' -- "$dest")" = "$original_dest" ] \
              || die "install destination changed during staging: $dest. Existing files were not changed."
            if [ -z "$(ls -A "$dest")" ]; then
              rmdir "$dest" || die "install destination changed during staging: $dest. Existing files were not changed."
              original_dest=""
            elif [ -e "$dest/.vellator-portable-install" ] || [ -L "$dest/.vellator-portable-install" ]; then
              managed_install_is_unchanged \
                || die "install destination changed during staging: $dest. Existing files were not changed."
            elif [ -n "${legacy:-}" ] && [ -d "$legacy" ] &&
                 [ ! -L "$legacy" ] &&
                 [ "$(stat -c '%d:%i' -- "$legacy")" = "$original_legacy" ] &&
                 [ "$(find "$dest" -mindepth 1 -maxdepth 1 -print | wc -l | tr -d ' ')" = "1" ]; then
              :
            else
              die "install destination changed during staging: $dest. Existing files were not changed."
            fi
          fi
          [ -n "$original_dest" ] || [ ! -e "$dest" ] && [ ! -L "$dest" ] \
            || die "install destination changed during staging: $dest. Existing files were not changed."
          if [ -e "$dest" ]; then
            [ ! -e "$old" ] && [ ! -L "$old" ] \
              || die "could not reserve previous-install backup: $old. Existing files were not changed."
            mv -T -- "$dest" "$old" \
              || die "could not preserve the previous install: $dest. Existing files were not changed."
          fi
          if ! mv -T -- "$new" "$dest"; then
            die "could not activate the staged app at $dest. The previous install was restored when possible; any backup remains at $old."
          fi
          activated=1
          launcher="$dest/$launcher"
          chmod +x "$launcher" 2>/dev/null || true
          # Register a .desktop entry + the vellator:// scheme handler so VellaTor
          # shows up in the app menu and the /join + /a "Open VellaTor" deep links
          # (vellator://...) route into THIS install. The portable tarball, unlike
          # the .deb, has no postinst to do this, so without it Linux invite links
          # would always fall through to "app not installed". printf (not a heredoc)
          # keeps the generated .desktop free of leading whitespace.
          apps="$HOME/.local/share/applications"
          mkdir -p "$apps"
          printf '%s\n' \
            '[Desktop Entry]' \
            'Type=Application' \
            'Name=VellaTor' \
            'Comment=VellaTor desktop sync client' \
            "Exec=$launcher %u" \
            "Path=$(dirname "$launcher")" \
            'Terminal=false' \
            'Categories=Network;FileTransfer;' \
            'MimeType=x-scheme-handler/vellator;' \
            'StartupNotify=true' \
            > "$apps/vellator.desktop" 2>/dev/null || true
          command -v update-desktop-database >/dev/null 2>&1 && update-desktop-database "$apps" >/dev/null 2>&1 || true
          command -v xdg-mime >/dev/null 2>&1 && xdg-mime default vellator.desktop x-scheme-handler/vellator >/dev/null 2>&1 || true
          say "Requesting VellaTor launch (startup is not verified)..."
          ( "$launcher" >/dev/null 2>&1 & ) || true
          if [ -d "$old" ]; then
            say "Previous portable install retained at $old; review it before deleting it."
          fi
          say "Installed VellaTor at $dest. Check the app window to confirm startup."
          say "  Launcher: $launcher. Check your app menu and test a vellator:// link; registration may not have succeeded."
        fi
        """;

    /// <summary>
    /// PowerShell counterpart of the shell template, with the same token substitution and the same
    /// mirror rule: the mirror is used only while $ServerUrl equals the rendered default. No
    /// archive case exists here; only a feed URL ending in .exe is taken as-is. Otherwise the URL
    /// is derived from the version, e.g. ver 1.4.2 gives
    /// "$ServerUrl/downloads/VellaTor-Setup-1.4.2-win-x64.exe". The file is downloaded to
    /// "&lt;artifact&gt;.download" and renamed only after the SHA-256 matches, so a partial or
    /// mismatched file never has the name that gets run. The order after Setup matters. Legacy
    /// updaters are stopped first, because a running one can overwrite the new install. VellaTor
    /// processes are stopped next, then the old tree is removed, and the launcher is started last.
    /// The temp folder is removed in finally on both success and failure.
    /// </summary>
    private const string DesktopPs1Template = """
        # VellaTor desktop one-line installer (Windows).
        #
        #   irm __VELLATOR_DEFAULT_SERVER_URL__/get.ps1 | iex
        #
        # Downloads the current desktop installer, clears the unsigned-beta
        # Mark-of-the-Web, and runs it. Other Windows security policies may still apply.
        # Fetching via Invoke-WebRequest (not a browser) means Windows never
        # stamps the Zone.Identifier that triggers SmartScreen; we strip it anyway
        # with Unblock-File as a backstop.
        #
        # Env overrides: VELLATOR_SERVER_URL, VELLATOR_DOWNLOAD_MIRROR_URL, VELLATOR_DRY_RUN=1
        $ErrorActionPreference = 'Stop'
        [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12

        $ServerUrl = [Environment]::GetEnvironmentVariable('VELLATOR_SERVER_URL')
        $DefaultServerUrl = '__VELLATOR_DEFAULT_SERVER_URL__'
        if ([string]::IsNullOrWhiteSpace($ServerUrl)) { $ServerUrl = $DefaultServerUrl }
        $ServerUrl = $ServerUrl.TrimEnd('/')
        $DownloadMirrorUrl = [Environment]::GetEnvironmentVariable('VELLATOR_DOWNLOAD_MIRROR_URL')
        if ([string]::IsNullOrWhiteSpace($DownloadMirrorUrl)) { $DownloadMirrorUrl = '__VELLATOR_DOWNLOAD_FALLBACK_URL__' }
        $DownloadMirrorUrl = $DownloadMirrorUrl.TrimEnd('/')
        $DryRun = ($env:VELLATOR_DRY_RUN -eq '1')

        function Stop-VellaTorProcesses {
            $names = @('VellaTor.Launcher.Cross', 'VellaTor.Agent')
            $running = Get-Process -Name $names -ErrorAction SilentlyContinue
            if (-not $running) { return }

            Write-Host 'Closing the running VellaTor app and agents...'
            foreach ($process in $running) {
                try {
                    if ($process.MainWindowHandle -ne 0) {
                        [void]$process.CloseMainWindow()
                    }
                } catch {}
            }

            Start-Sleep -Milliseconds 1500
            $remaining = Get-Process -Name $names -ErrorAction SilentlyContinue
            if ($remaining) {
                $remaining | Stop-Process -Force -ErrorAction SilentlyContinue
                foreach ($process in $remaining) {
                    try { [void]$process.WaitForExit(5000) } catch {}
                }
            }

            if (Get-Process -Name $names -ErrorAction SilentlyContinue) {
                throw 'Could not close all running VellaTor processes. Close VellaTor and run this command again.'
            }
        }

        function Stop-LegacyAutoUpdater {
            $taskName = 'VellaTor Auto Update'
            try { Disable-ScheduledTask -TaskName $taskName -ErrorAction SilentlyContinue | Out-Null } catch {}
            try { Stop-ScheduledTask -TaskName $taskName -ErrorAction SilentlyContinue } catch {}
            try { Unregister-ScheduledTask -TaskName $taskName -Confirm:$false -ErrorAction SilentlyContinue } catch {}

            $deadline = [DateTime]::UtcNow.AddSeconds(15)
            do {
                $legacyProcesses = Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | Where-Object {
                    $_.ProcessId -ne $PID -and
                    ($_.CommandLine -like '*update-vellator.ps1*' -or
                     $_.CommandLine -like '*run-vellator-auto-update-hidden.vbs*')
                }
                foreach ($process in $legacyProcesses) {
                    & "$env:SystemRoot\System32\taskkill.exe" /PID $process.ProcessId /T /F 2>$null | Out-Null
                }
                if (-not $legacyProcesses) { break }
                Start-Sleep -Milliseconds 250
            } while ([DateTime]::UtcNow -lt $deadline)

            $remaining = Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | Where-Object {
                $_.ProcessId -ne $PID -and
                ($_.CommandLine -like '*update-vellator.ps1*' -or
                 $_.CommandLine -like '*run-vellator-auto-update-hidden.vbs*')
            }
            # A legacy auto-updater still RUNNING can overwrite the install we just performed, so
            # this one stays fatal — it is the only leftover that can undo the upgrade.
            if ($remaining) {
                throw 'Could not stop the obsolete VellaTor auto-updater. Restart Windows and run this command again.'
            }
            # The leftovers below cannot damage the new install, and these checks run AFTER Setup has
            # already succeeded. They used to throw, which failed an install that had actually
            # worked: Get-ScheduledTask throws for reasons that have nothing to do with us (one
            # corrupt task definition anywhere on the machine is enough), and Unregister-ScheduledTask
            # no-ops without the rights to remove the task — after which the next check saw the task
            # still there and told the user to "Restart Windows and run this command again", which
            # does not grant rights, so they were sent round a loop forever over a disabled task.
            # Report them instead.
            try {
                $remainingTask = Get-ScheduledTask -ErrorAction Stop | Where-Object { $_.TaskName -eq $taskName }
            } catch {
                Write-Warning 'Could not verify removal of the obsolete VellaTor auto-update task. Check Task Scheduler and disable or remove that task if it remains.'
                $remainingTask = $null
            }
            if ($remainingTask) {
                Write-Warning "The obsolete scheduled task '$taskName' remains. Check Task Scheduler and disable or remove it; this may require an administrator."
            }
        }

        function Remove-LegacyApplicationTree {
            $legacyApp = Join-Path $env:LOCALAPPDATA 'VellaTor\app'
            $deadline = [DateTime]::UtcNow.AddSeconds(15)
            do {
                Remove-Item -LiteralPath $legacyApp -Recurse -Force -ErrorAction SilentlyContinue
                if (-not (Test-Path -LiteralPath $legacyApp)) { return }
                Start-Sleep -Milliseconds 250
            } while ([DateTime]::UtcNow -lt $deadline)
            # Inert leftover disk usage under %LOCALAPPDATA%; the app now runs from Program Files.
            # A single locked file here used to fail an install that had already succeeded.
            Write-Warning "Could not remove the obsolete VellaTor application copy at $legacyApp (a file is probably still in use). The new VellaTor installation is in place. Review the old folder before deleting it later."
        }

        # Setup shows its directory page, so the app is not always under Program Files. Inno records
        # the directory actually chosen in its uninstall key; assuming the default instead reported a
        # custom-directory install that had fully succeeded as a failure, and left the app unstarted.
        function Resolve-InstalledLauncher {
            $appId = '{B7C3A2F1-4E8D-4B9C-9A2E-1F3C5D7E9A0B}_is1'
            $candidates = @()
            foreach ($root in @('HKLM:\SOFTWARE', 'HKLM:\SOFTWARE\WOW6432Node', 'HKCU:\SOFTWARE')) {
                $key = "$root\Microsoft\Windows\CurrentVersion\Uninstall\$appId"
                try {
                    $location = (Get-ItemProperty -LiteralPath $key -ErrorAction Stop).InstallLocation
                } catch {
                    continue
                }
                if (-not [string]::IsNullOrWhiteSpace($location)) {
                    $candidates += (Join-Path $location.TrimEnd('\') 'VellaTor.Launcher.Cross.exe')
                }
            }
            $candidates += (Join-Path $env:ProgramFiles 'VellaTor\VellaTor.Launcher.Cross.exe')
            $candidates += (Join-Path $env:LOCALAPPDATA 'Programs\VellaTor\VellaTor.Launcher.Cross.exe')

            foreach ($candidate in $candidates) {
                if (Test-Path -LiteralPath $candidate) { return $candidate }
            }

            throw "VellaTor Setup finished, but the installed launcher was not found. Looked in: $($candidates -join '; ')"
        }

        # 1. detect architecture -> artifact id (only win-x64 desktop ships today).
        switch ($env:PROCESSOR_ARCHITECTURE) {
            'AMD64' { $plat = 'win-x64' }
            'ARM64' { $plat = 'win-x64' }   # runs under x64 emulation until a native build ships
            'x86'   { throw 'This PowerShell session reports a 32-bit architecture. VellaTor requires 64-bit Windows. On a 64-bit PC, open 64-bit PowerShell and run the command again.' }
            default { $plat = 'win-x64' }
        }

        # 2. read the current artifact URL from the live release feed.
        try {
            $feed = Invoke-RestMethod -Uri "$ServerUrl/update/check?platform=$plat" -UseBasicParsing
            $ver  = $feed.latestVersion
        } catch { $feed = $null; $ver = $null }
        # The feed's absolute downloadUrl wins ONLY when it actually points at an installer. When no
        # artifact is published for this platform, /update/check answers with the download PAGE
        # instead — taking that blindly downloaded an HTML page to a file named "download" and tried
        # to run it. On the mirror it was worse: that page URL is hardcoded to the PRIMARY domain,
        # so a fallback-ingress user was sent straight back to the host the mirror exists to route
        # around. Anything that is not a .exe falls through to the version-derived URL, which fails
        # cleanly on a real artifact name.
        if ($feed -and -not [string]::IsNullOrWhiteSpace($feed.downloadUrl) -and
            ([IO.Path]::GetExtension(([Uri]$feed.downloadUrl).AbsolutePath) -eq '.exe')) {
            $url = $feed.downloadUrl
            $artifact = [IO.Path]::GetFileName(([Uri]$url).AbsolutePath)
        } elseif (-not [string]::IsNullOrWhiteSpace($ver)) {
            $artifact = "VellaTor-Setup-$ver-win-x64.exe"
            $url = "$ServerUrl/downloads/$artifact"
        } else {
            throw "could not resolve a download URL from $ServerUrl."
        }
        # The feed's SHA-256 is the only thing that ties the download to the release we published:
        # the file may come from the mirror, and this installer clears Mark-of-the-Web.
        $expectedSha = if ($feed) { [string]$feed.artifactSha256 } else { '' }
        if ($expectedSha -notmatch '^[0-9a-fA-F]{64}$') {
            throw "$ServerUrl published no checksum for $plat; refusing to install an unverified download."
        }
        $mirrorUrl = $null
        if (-not [string]::IsNullOrWhiteSpace($DownloadMirrorUrl) -and $ServerUrl -eq $DefaultServerUrl) {
            $mirrorUrl = "$DownloadMirrorUrl/downloads/$artifact"
        }

        Write-Host "VellaTor desktop - $plat (v$ver)"
        Write-Host "  download: $url"
        if (-not [string]::IsNullOrWhiteSpace($mirrorUrl)) { Write-Host "  mirror  : $mirrorUrl" }
        if ($DryRun) { Write-Host '(dry run - nothing downloaded)'; return }

        $tmpDir = Join-Path ([IO.Path]::GetTempPath()) ("VellaTor-Install-" + $PID)
        $tmp = Join-Path $tmpDir $artifact
        $partial = "$tmp.download"
        New-Item -ItemType Directory -Path $tmpDir -Force | Out-Null

        try {
            Write-Host 'Downloading...'
            $primaryOk = $false
            try {
                Invoke-WebRequest -Uri $url -OutFile $partial -UseBasicParsing
                $actualSha = (Get-FileHash -Algorithm SHA256 -LiteralPath $partial).Hash
                $primaryOk = $actualSha -eq $expectedSha
                if (-not $primaryOk) { Write-Host "Checksum mismatch: expected $expectedSha, got $actualSha." }
            } catch {
                if ([string]::IsNullOrWhiteSpace($mirrorUrl)) { throw }
            }
            if (-not $primaryOk) {
                if ([string]::IsNullOrWhiteSpace($mirrorUrl)) {
                    throw "The download does not match the checksum published by $ServerUrl; nothing was installed."
                }
                Remove-Item -LiteralPath $partial -Force -ErrorAction SilentlyContinue
                Write-Host 'Primary download failed; trying mirror...'
                Invoke-WebRequest -Uri $mirrorUrl -OutFile $partial -UseBasicParsing
                $actualSha = (Get-FileHash -Algorithm SHA256 -LiteralPath $partial).Hash
                if ($actualSha -ne $expectedSha) {
                    throw "The download does not match the checksum published by $ServerUrl; nothing was installed."
                }
            }

            Move-Item -LiteralPath $partial -Destination $tmp -Force
            try { Unblock-File -Path $tmp } catch {}

            Write-Host "Starting $artifact..."
            # /NOLAUNCH: this script starts VellaTor itself after the strict cleanup below, and
            # that cleanup stops VellaTor processes. Letting Setup's finish page launch the app too
            # meant it opened, was killed moments later, and reopened — a visible flap on every
            # default install. Setup still stops the running app itself before installing
            # (PrepareToInstall), so the upgrade-over-a-running-app case stays covered.
            $installer = Start-Process -FilePath $tmp -ArgumentList '/NOLAUNCH' -Wait -PassThru
            if ($installer.ExitCode -ne 0) {
                throw "VellaTor Setup exited with code $($installer.ExitCode)."
            }

            Stop-LegacyAutoUpdater
            Stop-VellaTorProcesses
            Remove-LegacyApplicationTree

            $installedLauncher = Resolve-InstalledLauncher
            $installedVersion = (Get-Item -LiteralPath $installedLauncher).VersionInfo.ProductVersion
            if (-not [string]::IsNullOrWhiteSpace($ver) -and $installedVersion -notlike "$ver*") {
                throw "VellaTor Setup installed $installedVersion instead of $ver."
            }

            Write-Host "Opening VellaTor $installedVersion from $installedLauncher..."
            Start-Process -FilePath $installedLauncher -WorkingDirectory (Split-Path -Parent $installedLauncher) | Out-Null
            Write-Host 'VellaTor installation finished.'
        } finally {
            Remove-Item -LiteralPath $tmpDir -Recurse -Force -ErrorAction SilentlyContinue
        }
        """;
}

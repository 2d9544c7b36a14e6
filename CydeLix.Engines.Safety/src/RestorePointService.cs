using System.Runtime.InteropServices;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;

namespace CydeLix.Engines.Safety;

/// <summary>
/// Creates and lists Windows System Restore points on Windows. Talks WMI to
/// <c>SystemRestore.CreateRestorePoint</c> and the restore-point listing, which need
/// <b>admin + System Protection on</b> — every call degrades to a precise, actionable status
/// with a named <see cref="RestorePointResultCode"/>, never to a false "success".
/// </summary>
public sealed class RestorePointService : IRestorePointService
{
    /// <summary>Prefix stamped on every restore point this app creates (shown in rstrui).</summary>
    public const string DescriptionPrefix = "CydeLix";

    /// <summary>SystemRestore event type for changes the user (or app) requested.</summary>
    private const uint RestorePointTypeModifySettings = 12u;

    /// <summary>SystemRestore event: system change is about to begin. (End event is 102.)</summary>
    private const uint EventBeginSystemChange = 100u;

    /// <summary>
    /// How long a listing is reused, so the restore-point list is not re-enumerated on every call.
    /// </summary>
    private static readonly TimeSpan ListCacheTtl = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A CydeLix point from the last 24 h already covers any rollback need — it is reused
    /// instead of stacking duplicates.
    /// </summary>
    private static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

    private readonly ISystemRestoreApi _api;
    private readonly Func<bool> _isElevated;
    private readonly Func<AppSettings> _settings;
    private readonly AuditLog? _audit;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Single-slot gate: every create runs alone, from the pre-create snapshot through to the audit
    /// entry.
    /// </summary>
    private readonly SemaphoreSlim _createGate = new(1, 1);
    private readonly object _cacheGate = new();
    private IReadOnlyList<RestorePoint>? _cached;
    private DateTime _cachedAtUtc;

    internal RestorePointService(ISystemRestoreApi api, Func<bool> isElevated,
        Func<AppSettings> settings, AuditLog? audit = null, Func<DateTime>? clock = null)
    {
        _api = api;
        _isElevated = isElevated;
        _settings = settings;
        _audit = audit;
        // Tests can inject a clock; the default uses UTC, matching the UTC dates on RestorePoint.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Production wiring: real WMI + process token + app settings.</summary>
    public RestorePointService(AppServices services)
        : this(new WmiSystemRestoreApi(), () => Platform.IsElevated, () => services.Settings.Current, services.Audit)
    {
    }

    /// <inheritdoc />
    public async Task<RestorePointStatus> StatusAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var elevated = _isElevated();

        bool? enabled = null;
        try
        {
            enabled = await Task.Run(_api.IsProtectionEnabled, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn($"System Protection state could not be read: {ex.Message}");
        }

        DateTime? last = null;
        string? listProblem = null;
        try
        {
            var points = await ListInternalAsync(ct).ConfigureAwait(false);
            if (points.Count > 0)
            {
                last = points.Max(p => p.CreatedUtc);
                // If the protection query failed but points are listed, protection is taken as on;
                // a value that was read successfully is kept.
                enabled ??= true; // points exist → protection is/was on
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (RpcException ex)
        {
            listProblem = ex.Message;
        }

        // An unknown state counts as off, so canCreate is never true when protection could not be
        // read.
        var protection = enabled ?? false;
        var canCreate = elevated && protection;

        string? blocker = null;
        // The order matters: an unknown state is reported first, then protection off, then missing
        // admin rights, so only the most basic blocker is shown.
        if (enabled is null)
        {
            blocker = "CydeLix could not determine whether System Protection is turned on." +
                      (listProblem is null ? "" : " " + listProblem);
        }
        else if (!protection)
        {
            blocker = "System Protection is turned off for this PC. Turn it on in Windows Settings > System > About > System protection to create restore points.";
        }
        else if (!elevated)
        {
            blocker = "Creating a restore point needs administrator rights. Restart CydeLix as administrator to enable it.";
        }

        return new RestorePointStatus(protection, elevated, canCreate, last, blocker);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<RestorePoint>> ListAsync(CancellationToken ct = default) => ListInternalAsync(ct);

    /// <summary>
    /// Enumeration with the shared listing cache: fresh (≤ TTL) cached results short-circuit
    /// the enumeration; <paramref name="bypassCache"/> forces a re-read.
    /// </summary>
    private async Task<IReadOnlyList<RestorePoint>> ListInternalAsync(CancellationToken ct, bool bypassCache = false)
    {
        if (!bypassCache)
        {
            lock (_cacheGate)
            {
                // The cached list is returned only when it is at most ListCacheTtl (15 s) old on
                // the injected clock.
                if (_cached is not null && _clock() - _cachedAtUtc <= ListCacheTtl)
                {
                    return _cached;
                }
            }
        }

        IReadOnlyList<RawRestorePoint> raw;
        try
        {
            raw = await Task.Run(_api.ListRestorePoints, ct).ConfigureAwait(false);
        }
        // WMI refusals become the app's own errors, so status can show them as the blocker.
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            throw RpcException.NeedsElevation("Reading the restore points");
        }
        catch (Exception ex) when (IsNotFound(ex))
        {
            throw RpcException.Unsupported("System Restore is not available on this PC.");
        }
        // Newest first, so callers see the most recent point at the head of the list.
        var list = raw.Select(ToRestorePoint).OrderByDescending(p => p.CreatedUtc).ToList();
        // Concurrent readers can each enumerate and write the cache; whichever writes last wins.
        lock (_cacheGate)
        {
            _cached = list;
            _cachedAtUtc = _clock();
        }

        return list;
    }

    /// <summary>Drops the cached listing — called after a point's existence changes.</summary>
    private void InvalidateCache()
    {
        lock (_cacheGate)
        {
            _cached = null;
        }
    }

    /// <inheritdoc />
    public async Task<RestorePoint?> CreateAsync(string description, CancellationToken ct = default)
    {
        // One in flight at a time: rapid "Create point" clicks must not stack duplicate points,
        // and the WMI create + the follow-up listing must not interleave.
        await _createGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Snapshot the SequenceNumber high-water mark so the just-created point can be told
            // apart even when its description does not match.
            var before = (await ListInternalAsync(ct, bypassCache: true).ConfigureAwait(false))
                .Select(p => (long)p.Sequence).DefaultIfEmpty(-1).Max();
            var desc = NormalizeDescription(description);

            // Windows skips a point asked for within its creation frequency (24 h by default) while
            // still answering success, so the frequency is lifted for this call and then put back.
            var frequency = _api.GetCreationFrequencyMinutes();
            _api.SetCreationFrequencyMinutes(0);
            uint code;
            try
            {
                code = await Task.Run(() => _api.CreateRestorePoint(desc, RestorePointTypeModifySettings, EventBeginSystemChange), ct)
                    .ConfigureAwait(false);
            }
            finally
            {
                _api.SetCreationFrequencyMinutes(frequency);
            }

            // A nonzero code means Windows refused the create; the code goes into the exception so
            // callers can tell the reason apart.
            if (code != 0)
            {
                throw new RestorePointUnavailableException((RestorePointResultCode)code, DescribeResult(code))
                {
                    ResultCode = (RestorePointResultCode)code,
                };
            }

            // Windows can take a few seconds to write the restore point before it is listable.
            // Poll up to 20 times over ~30 s with backoff; a read error mid-wait keeps polling.
            RestorePoint? created = null;
            // The loop also ends as soon as a point is found, so a point that shows up quickly
            // costs only one short wait.
            for (var attempt = 1; attempt <= 20 && created is null; attempt++)
            {
                // The first four waits are 250 ms each; later waits are 500 + 100 × attempt ms,
                // for example 1000 ms on attempt 5 and 2500 ms on attempt 20.
                await Task.Delay(attempt <= 4 ? 250 : 500 + (attempt * 100), ct).ConfigureAwait(false);
                try
                {
                    var points = await ListInternalAsync(ct, bypassCache: true).ConfigureAwait(false);
                    // Among points above the pre-create SequenceNumber mark, prefer our normalized
                    // description; failing that, the one with the highest SequenceNumber.
                    created = points.FirstOrDefault(p => p.Sequence > before && string.Equals(p.Description, desc, StringComparison.Ordinal))
                              ?? points.Where(p => p.Sequence > before)
                                  .OrderByDescending(p => p.Sequence)
                                  .FirstOrDefault();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Transient listing error — keep polling until the budget runs out.
                }
            }

            // Polling bypasses the cache, so a stale list from before the create could otherwise
            // survive up to the TTL and hide the new point.
            InvalidateCache(); // the list just gained a point

            _audit?.Append("safety.createRestorePoint", desc, AuditOutcome.Success,
                detail: $"\"{desc}\" created through Windows System Restore (sequence {created?.Sequence.ToString() ?? "pending"})." +
                        (created is null ? " The point has not appeared in the listing yet — Windows may still be writing it." : ""));

            // Null means Windows accepted the create call but the point did not appear within the
            // polling budget; it is not a failure.
            return created;
        }
        finally
        {
            _createGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<RestorePoint?> EnsureRecentAsync(string description, CancellationToken ct = default)
    {
        try
        {
            // Settings are read through a delegate on every call, so a toggle takes effect without
            // rebuilding the service.
            if (!_settings().AutoRestorePoint)
            {
                return null; // user turned automatic rollback points off
            }

            if (!_isElevated())
            {
                Log.Info("Automatic restore point skipped: CydeLix is not running as administrator.");
                return null;
            }

            // "is not true" treats both false and a null result as a reason to skip.
            if (await Task.Run(_api.IsProtectionEnabled, ct).ConfigureAwait(false) is not true)
            {
                Log.Info("Automatic restore point skipped: System Protection is off or unknown.");
                return null;
            }

            // One restore point covers every Jalvarex operation for 24 h, so an operation right
            // after cleaning reuses it instead of stacking duplicates. Uses the TTL cache,
            // which is dropped after each point that is really created.
            var points = await ListInternalAsync(ct).ConfigureAwait(false);
            // The cached listing may be up to 15 s old; a point created through this instance
            // clears the cache, so it is seen here.
            var recent = FindRecentOwnPoint(points, _clock());
            if (recent is not null)
            {
                Log.Info($"Automatic restore point skipped: #{recent.Sequence} from {recent.CreatedUtc:u} is recent enough.");
                return recent;
            }

            return await CreateAsync(description, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Automatic rollback points are best-effort: a failure here must not abort the
            // cleanup itself.
            Log.Warn($"Automatic restore point could not be created: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Newest CydeLix restore point created within <see cref="RecentWindow"/> of
    /// <paramref name="nowUtc"/>, or <c>null</c>. Points dated more than 5 min after
    /// <paramref name="nowUtc"/> (clock skew) are excluded.
    /// </summary>
    public static RestorePoint? FindRecentOwnPoint(IEnumerable<RestorePoint> points, DateTime nowUtc)
        => points.Where(p => IsOwnPoint(p) && nowUtc - p.CreatedUtc < RecentWindow
                             && p.CreatedUtc <= nowUtc.AddMinutes(5))
            .OrderByDescending(p => p.CreatedUtc)
            .FirstOrDefault();

    /// <summary>True for points this app created.</summary>
    public static bool IsOwnPoint(RestorePoint p) => IsOwnDescription(p.Description);

    /// <summary>
    /// Spaces are removed from both sides and the comparison ignores case, so "cydelix" and
    /// "Jalvarex  Cleaner" both count as this app's points.
    /// </summary>
    private static bool IsOwnDescription(string? description)
        => description is not null
           && description.Replace(" ", "").Contains(DescriptionPrefix.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clamped to SystemRestore's 200-char limit, and stamped with the app name so every point
    /// stays identifiable in rstrui.exe. The name check is space-insensitive ("CydeLix"
    /// and "CydeLix" both count as ours) instead of stamping a second "CydeLix:"
    /// prefix onto either spelling.
    /// </summary>
    public static string NormalizeDescription(string? description)
    {
        var desc = (description ?? "").Trim();
        if (desc.Length == 0)
        {
            desc = "Before changes";
        }

        // Descriptions that already carry the app name are left as they are, so a second prefix is
        // never added.
        if (!IsOwnDescription(desc))
        {
            desc = $"{DescriptionPrefix}: {desc}";
        }

        // The length cut comes after the prefix is added, so a long user description is the part
        // that gets shortened.
        return desc.Length <= 200 ? desc : desc.Substring(0, 200);
    }

    /// <summary>Raw WMI projection → domain (numbers clamped, DMTF converted, unknowns named).</summary>
    private static RestorePoint ToRestorePoint(RawRestorePoint r)
    {
        // Sequence numbers above int.MaxValue are pinned to int.MaxValue instead of wrapping to a
        // negative number.
        var sequence = (int)Math.Min(r.SequenceNumber, int.MaxValue);
        var description = r.Description?.Trim() ?? "";
        // An unreadable date becomes the Unix epoch, which lies outside the 24 h window, so such a
        // point is never reused as recent.
        var created = ParseDmtfDateTime(r.CreationTime) ?? DateTime.UnixEpoch;

        return new RestorePoint(sequence, description, created, TypeName(r.RestorePointType));
    }

    /// <summary>
    /// Parses a Win32 DMTF datetime — <c>yyyyMMddHHmmss.ffffff±UTCoffsetMinutes</c> — to UTC.
    /// </summary>
    public static DateTime? ParseDmtfDateTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var s = value.Trim();
        // The first 14 characters must hold yyyyMMddHHmmss; anything shorter cannot carry a full
        // timestamp.
        if (s.Length < 14)
        {
            return null;
        }

        // NumberStyles.None rejects signs and whitespace, so "2024" parses but " 024" or "+024"
        // fails.
        if (!int.TryParse(s.AsSpan(0, 4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(s.AsSpan(4, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(s.AsSpan(6, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var day)
            || !int.TryParse(s.AsSpan(8, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(s.AsSpan(10, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minute)
            || !int.TryParse(s.AsSpan(12, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var second))
        {
            return null;
        }

        // Range check before the DateTime constructor, which would throw on out-of-range parts; a
        // malformed date yields null instead. Year 1601 is the lower bound; DaysInMonth rejects
        // dates such as Feb 30.
        if (year < 1601 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
            || hour > 23 || minute > 59 || second > 59)
        {
            return null;
        }

        // Up to 6-digit microsecond fraction (1 µs = 10 ticks); '*' marks an unspecified digit.
        long ticks = 0;
        var i = 14;
        if (i < s.Length && s[i] == '.')
        {
            i++;
            var start = i;
            // Only up to six digits or '*' are consumed; anything else stops the scan, and the
            // offset check continues from that position.
            while (i < s.Length && i - start < 6 && (char.IsAsciiDigit(s[i]) || s[i] == '*'))
            {
                i++;
            }

            // Missing or '*' digits become zeros, so ".5" reads as 500000 µs; the 6-digit cap
            // keeps the value within int.
            if (int.TryParse(s[start..i].Replace('*', '0').PadRight(6, '0'), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var micro))
            {
                ticks = micro * 10L;
            }
        }

        // Trailing signed UTC offset in minutes (+300 = UTC+5). Taken only when cleanly present.
        var hasOffset = false;
        var offsetMinutes = 0;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            var negative = s[i] == '-';
            var rest = s[(i + 1)..].Trim();
            // An offset is used only when every remaining character is a digit and it is at most
            // 1440 minutes (one day); otherwise the value is treated as local time.
            if (rest.Length > 0
                && rest.All(char.IsAsciiDigit)
                && int.TryParse(rest, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minutes)
                && minutes <= 1440)
            {
                hasOffset = true;
                offsetMinutes = negative ? -minutes : minutes;
            }
        }

        // Example: "20240315103000.500000+060" gives 10:30:00.5 local, and subtracting the 60
        // offset minutes gives 09:30:00.5 UTC.
        var local = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified).AddTicks(ticks);
        if (hasOffset)
        {
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc);
        }

        // No zone info: treat the value as local time.
        try
        {
            return TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.Local);
        }
        catch (ArgumentException)
        {
            // ConvertTimeToUtc can throw ArgumentException for a local time that is skipped by a
            // daylight-saving jump; the value is then kept as if it were already UTC rather than
            // dropped.
            return DateTime.SpecifyKind(local, DateTimeKind.Utc);
        }
    }

    /// <summary>SystemRestore EVENT_TYPE constant → readable type name.</summary>
    public static string TypeName(uint type) => type switch
    {
        0 => "APPLICATION_INSTALL",
        1 => "APPLICATION_UNINSTALL",
        2 => "DESKTOP_SETTING",
        3 => "ACCESSIBILITY_SETTING",
        4 => "OE_SETTING",
        5 => "APPLICATION_RUN",
        6 => "RESTORE",
        7 => "CHECKPOINT",
        8 => "WINDOWS_SHUTDOWN",
        9 => "WINDOWS_BOOT",
        10 => "DEVICE_DRIVER_INSTALL",
        11 => "FIRSTRUN",
        12 => "MODIFY_SETTINGS",
        13 => "CANCELLED_OPERATION",
        14 => "BACKUP_RECOVERY",
        15 => "MANUAL_CHECKPOINT",
        16 => "WINDOWS_UPDATE",
        17 => "CRITICAL_UPDATE",
        _ => $"TYPE_{type}",
    };

    /// <summary>Human sentence for a named restore-point result code.</summary>
    private static string DescribeResult(uint code) => code switch
    {
        (uint)RestorePointResultCode.AccessDenied => "Windows denied access while creating the restore point. Restart CydeLix as administrator.",
        (uint)RestorePointResultCode.SystemProtectionOff => "System Protection is turned off for this PC, so no restore point could be created.",
        (uint)RestorePointResultCode.ServiceDisabled or (uint)RestorePointResultCode.BadState
            => "The System Restore service is not running, so no restore point could be created.",
        _ => $"Windows could not create the restore point (error {code}).",
    };

    /// <summary>True when a COM/WMI failure means access was denied.</summary>
    private static bool IsAccessDenied(Exception ex) =>
        ex is COMException { HResult: unchecked((int)0x80070005) }
        || ex is System.Management.ManagementException { ErrorCode: System.Management.ManagementStatus.AccessDenied }
        || ex.Message.Contains("access denied", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("access is denied", StringComparison.OrdinalIgnoreCase);

    private static bool IsNotFound(Exception ex) =>
        ex is System.Management.ManagementException { ErrorCode: System.Management.ManagementStatus.NotFound or System.Management.ManagementStatus.InvalidClass or System.Management.ManagementStatus.InvalidNamespace }
        || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("invalid class", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("invalid namespace", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Raw WMI <c>RestorePointInfo</c> projection (pure; DMTF date kept as text).</summary>
internal sealed record RawRestorePoint(uint SequenceNumber, string? Description, string? CreationTime, uint RestorePointType);

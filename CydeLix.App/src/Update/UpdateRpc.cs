using CydeLix.Core;
using CydeLix.Core.Rpc;

namespace CydeLix.App.Update;

/// <summary>
///     RPC surface for the update countdown + manual check/install. Console and tray share these
///     exact channels, so the same commands animate the same card (D5).
/// </summary>
internal static class UpdateRpc
{
    /// <summary>
    ///     Off-pill grace window for <c>app.update.check</c>. Long enough that a cached manifest answers
    ///     inline (the common case — it is refreshed at most once a day); short enough that the renderer
    ///     never sits on a spinner over a slow connection, which then resolves through the pushed
    ///     events exactly as it always did. Without any window every manual check was fire-and-forget:
    ///     the card showed "Checking for updates…" with no trailing result.
    /// </summary>
    public static readonly TimeSpan CheckReplyWindow = TimeSpan.FromMilliseconds(1500);

    public static void Register(RpcRouter r, Func<UpdateService?> service, AppServices services)
    {
        // With no service (disabled by environment or not yet built) every status call gets the
        // same Disabled shape, still carrying the user's auto-install preference.
        r.Register("app.update.status", _ => Task.FromResult(service()?.Status() ?? Disabled(services)));

        // Checking now settles the common cases before this unblocks: a manifest still fresh from the
        // startup/daily check resolves from memory, and one error round-trip resolves inside the
        // window. Only a genuinely slow probe outlives it, and that one resolves through the pushed
        // `update` event, so the bridge's per-request timeout is never reachable from this path.
        r.Register("app.update.check", async _ =>
        {
            var svc = service();
            // Returning Disabled rather than throwing lets a manual check resolve the card instead
            // of surfacing an error.
            if (svc is null) return Disabled(services);
            // The check task is not cancelled when the window wins; it keeps running, and its
            // result reaches the renderer through the pushed event instead of this reply. A fault
            // in it is not observed here either, since only the race is awaited.
            await Task.WhenAny(svc.CheckNowAsync(manual: true), Task.Delay(CheckReplyWindow)).ConfigureAwait(false);
            // Status is read after the race either way, so a slow check returns whatever state it
            // has reached so far, not a finished result.
            return svc.Status();
        });

        // Install and postpone throw InvalidParams when the service is absent, unlike status and
        // check, because there is no update they could act on.
        r.Register("app.update.install", _ =>
            Task.FromResult((service() ?? throw RpcException.InvalidParams("There is no update ready to install.")).Install()));

        // A missing request body or missing Minutes falls back to 240, which is four hours of
        // postponement.
        r.Register<UpdatePostponeRequest, UpdateStatusDto>("app.update.postpone", (p, _) =>
            Task.FromResult((service() ?? throw RpcException.InvalidParams("There is no update to postpone.")).Postpone(p?.Minutes ?? 240)));
    }

    /// <summary>
    /// Current is the running build's version so the card can still show it while updates are off.
    /// </summary>
    private static UpdateStatusDto Disabled(AppServices services) => new()
    {
        Current = Platform.Version, State = UpdateState.Disabled,
        AutoInstall = services.Settings.Current.UpdatesAutoInstall
    };
}

/// <summary>Renderer-facing update status (D5/D8): one shape for every state.</summary>
internal sealed record UpdateStatusDto
{
    public required string Current { get; init; }
    public string? Latest { get; init; }
    public required UpdateState State { get; init; }
    /// <summary>
    /// Null outside the downloading state; the renderer should not assume a value there.
    /// </summary>
    public double? Progress { get; init; }          // 0..1 while downloading
    /// <summary>
    ///     When the manifest was last RE-READ from the wire, not when the card was last painted. This is
    ///     the one field that advances on every successful check — a re-check that the feed answers
    ///     "up to date" keeps the card it has, but keeping the card is not the same as checking.
    ///     The renderer's check settles the instant the host's manual-check inline window has passed,
    ///     and the settle was formerly keyed to the card alone: a manual check that confirmed the
    ///     current build was indistinguishable from one that never ran, so the only signal left the
    ///     user was that the button they pressed had gone quiet.
    /// </summary>
    public DateTime? LastCheckedUtc { get; init; }
    public string? Notes { get; init; }
    public string? Error { get; init; }

    // Countdown extras.
    public required bool AutoInstall { get; init; }
    /// <summary>
    /// Null when no countdown is scheduled; when both this and PostponedUntilUtc are set, the
    /// postponement is what the renderer should honour.
    /// </summary>
    public DateTime? ApplyAtUtc { get; init; }
    public DateTime? PostponedUntilUtc { get; init; }
    public bool? WaitingForIdle { get; init; }
    public bool? NeedsPermission { get; init; }

    // Install-on-quit fallbacks (the card's gentle-retry affordances).
    public string? Folder { get; init; }            // Open location
    /// <summary>
    /// BytesDone and BytesTotal are nullable longs, so a download of unknown size can report
    /// progress without a total.
    /// </summary>
    public long? BytesDone { get; init; }
    public long? BytesTotal { get; init; }

    /// <summary>
    ///     Set once, on the first status after a boot that applied an update. The renderer turns it
    ///     into the one post-update surface: a trailing note plus a "what's new" link, dismissed with
    ///     the rest of the update card. Null everywhere else.
    /// </summary>
    public string? UpdatedFrom { get; init; }
}

/// <summary>Construction knobs; tests override the numbers and point at a stub feed (D5/J10: <see cref="DisabledByEnvironment"/> off in tests).</summary>
internal sealed record UpdateServiceOptions(string CurrentVersion, Uri ManifestUri, string UpdatesRoot,
    string AppDirectory, bool DisabledByEnvironment,
    TimeSpan FirstCheckDelay,
    TimeSpan CheckInterval,
    TimeSpan Countdown,
    double JitterFraction = 0.1, string? UpdatedFrom = null, string? UpdateFailed = null)
{
    /// <summary>Delay before the first check so it never blocks startup.</summary>
    public static readonly TimeSpan DefaultFirstCheckDelay = TimeSpan.FromSeconds(120);

    /// <summary>How often to re-check while running.</summary>
    public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromHours(24);

    /// <summary>The quit/relaunch countdown. Balance of responsive vs cancelable.</summary>
    public static readonly TimeSpan DefaultCountdown = TimeSpan.FromSeconds(30);

    /// <summary>Silent retry cadence after a download/verify/stage failure. Detection still uses
    /// <see cref="CheckInterval"/>; this only governs automatic re-attempt of a known-good manifest.</summary>
    public static readonly TimeSpan FailureRetry = TimeSpan.FromHours(4);
}

/// <summary>Everything the elevated applier needs to swap the tree after this process exits (D6).</summary>
internal sealed record ApplyLaunch(string ApplierExe, string SourceDir, string TargetDir,
    int WaitPid, long WaitStartTicks, string? RelaunchPayload, bool Elevate);

using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Tuning;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// One notice in Jalvarex's inbox - a thing the user did not ask for.
/// </summary>
/// <remarks>
/// Jalvarex used to be a button panel: the user pressed a button, Jalvarex did the thing, Jalvarex
/// went back to sleep. A notice is how a copilot speaks first. "Your machine just crossed
/// 85°C." "A new driver build is out." "Your gaming profile needed repair." The user reads
/// it when they are ready, and nothing demands an answer.
///
/// A notice carries no command of its own. It can point at a page with <see cref="Route"/>,
/// and it is rendered as text only - never as HTML or script. A notice is the one place in
/// the system that can put words in front of the user that a model wrote, so it is the one
/// place where the text element must never be interpreted.
/// </remarks>
public sealed record CopilotNotice
{
    /// <summary>Stable id - <c>ntc-</c> followed by twelve hex characters.</summary>
    public required string Id { get; init; }

    /// <summary>One line. Short enough to read without the reader having to open anything.</summary>
    public required string Title { get; init; }

    /// <summary>
    /// What happened, and what Jalvarex thinks the user should make of it. Plain text. A notice
    /// never carries HTML and never carries a path to a file - the reader gets words, and
    /// words cannot escape the box they are in.
    /// </summary>
    public required string Body { get; init; }

    /// <summary>
    /// An in-app page to send the user to - <c>temperatures</c>, <c>shield</c>, <c>tuning</c>
    /// - so a notice can be actionable without being a command.
    /// </summary>
    public string? Route { get; init; }

    /// <summary>
    /// <c>info</c>, <c>warning</c> or <c>critical</c>.
    /// </summary>
    public string Severity { get; init; } = "info";

    /// <summary>When Jalvarex posted it.</summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Whether the user has seen it.
    /// </summary>
    public bool Read { get; init; }
}

/// <summary><c>copilot.postNotice</c>. What Jalvarex is telling the user.</summary>
public sealed record CopilotPostNoticeRequest(string? Title = null, string? Body = null, string? Route = null, string? Severity = null);

/// <summary>
/// <c>copilot.markNoticesRead</c>, <c>copilot.dismissNotices</c>. Pass explicit <see cref="Ids"/>,
/// or <see cref="All"/>. There is deliberately no dismiss-by-filter - a user who wants every
/// disk notice gone tells Jalvarex which ones, or all of them.
/// </summary>
public sealed record CopilotNoticeIdsRequest(string[]? Ids = null, bool? All = null);

/// <summary>The inbox as the user reads it - newest first - plus how many notices are unread.</summary>
public sealed record CopilotNoticeList(IReadOnlyList<CopilotNotice> Notices, int Unread);

/// <summary>
/// Jalvarex's inbox, persisted to <c>copilot\notices.json</c> under the root directory.
/// </summary>
/// <remarks>
/// It is bounded - <see cref="MaxNotices"/> - and it drops the oldest first. An inbox that
/// grows without limit is how an assistant becomes something people stop reading; a cap
/// makes "a calm system has nothing here" true rather than aspirational.
///
/// Writes go temp file plus move and a partial write cannot take the file away.
/// </remarks>
public sealed class NoticeStore
{
    /// <summary>How many notices are kept. Oldest are dropped past this.</summary>
    public const int MaxNotices = 100;

    /// <summary>A notice's title is clipped to this many characters.</summary>
    public const int MaxTitle = 80;

    /// <summary>A notice's body is clipped to this many characters.</summary>
    public const int MaxBody = 600;

    private static readonly string[] Severities = ["info", "warning", "critical"];

    // A route names an in-app page. It is lower-kebab, possibly with a query - nothing else.
    // No slashes, no scheme, no traversal: a route is handed straight to the UI to navigate,
    // and it must never be able to name a file or a URL.
    private static readonly Regex RouteRx = new("^[a-z][a-z0-9-]{0,40}(\\?[A-Za-z0-9=&_.-]{0,120})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Control characters never belong in a notice. Everything else ships as typed - a notice
    // is words in front of a person.
    private static readonly Regex ControlChars = new(@"[\u0000-\u0008\u000B\u000C\u000E-\u001F]", RegexOptions.Compiled);

    private readonly string _file;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();

    private List<CopilotNotice>? _items;

    /// <param name="rootDirectory">CydeLix's root - the notices live under <c>copilot\</c> beneath it.</param>
    /// <param name="clock">Injectable so a test can post notices at known times.</param>
    public NoticeStore(string rootDirectory, Func<DateTime>? clock = null)
    {
        _file  = Path.Combine(rootDirectory, "copilot", "notices.json");
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Where the inbox lives on disk.</summary>
    public string FilePath => _file;

    private List<CopilotNotice> Items()
    {
        // The file is read once per instance. Changes made to it on disk afterwards are not picked
        // up.
        if (_items is not null) return _items;
        // An empty list is assigned before the read. If loading throws, the inbox stays empty and
        // is cached, and the next Save overwrites the unreadable file.
        _items = [];
        try
        {
            if (File.Exists(_file))
            {
                var loaded = JsonSerializer.Deserialize<List<CopilotNotice>>(File.ReadAllText(_file), RpcJson.Options);
                if (loaded is not null)
                {
                    // The file is stored oldest first, so TakeLast keeps the newest MaxNotices
                    // entries. Entries without an id or body are dropped on load, so later id
                    // lookups never meet a blank id.
                    _items = loaded
                        .Where(n => !string.IsNullOrWhiteSpace(n.Id) && !string.IsNullOrWhiteSpace(n.Body))
                        .TakeLast(MaxNotices)
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // A corrupt inbox must not stop Jalvarex from posting - start over with an empty one.
            Log.Warn("Jalvarex's inbox could not be read, starting empty: " + ex.Message);
        }
        return _items;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            // The shared options are copied rather than changed, so other serialisation elsewhere
            // never becomes indented.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items, new JsonSerializerOptions(RpcJson.Options) { WriteIndented = true }));
            // Replacing the file with a move means a reader sees either the old inbox or the new
            // one, never a half-written file.
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged. The change stays in memory and is written out with the
            // next successful save.
            Log.Warn("Jalvarex's inbox could not be saved: " + ex.Message);
        }
    }

    /// <summary>Map the words a model uses for severity onto the canonical ones; anything unknown is passed through.</summary>
    private static string ResolveSeverity(string? given)
    {
        // A missing or blank severity defaults to "info". It is never rejected.
        if (string.IsNullOrWhiteSpace(given)) return "info";
        var s = given.Trim().ToLowerInvariant();
        return s switch
        {
            "warn" or "warning" or "medium" => "warning",
            "crit" or "high" or "severe" or "critical" or "error" or "bad" => "critical",
            "low" or "information" or "informational" or "ok" => "info",
            _ => s,
        };
    }

    /// <summary>
    /// Post a notice.
    /// </summary>
    /// <remarks>
    /// A notice states what its model believed. Jalvarex does not decide importance on a
    /// model's behalf: <c>warning</c> and <c>critical</c>, and a route that names
    /// something to fix, are the model's call to make. The one decision Jalvarex does make
    /// is severity vocabulary - a model may say <c>error</c> or <c>high</c> and Jalvarex
    /// writes the canonical word.
    /// </remarks>
    public CopilotNotice Post(CopilotPostNoticeRequest? request, out bool isNew)
    {
        var body = Clip(request?.Body, MaxBody);
        if (body.Length == 0)
            throw RpcException.InvalidParams("A notice needs a body.");

        var title = Clip(request?.Title, MaxTitle);
        // A title is optional. An empty or all-control-character title falls back to a fixed one.
        if (title.Length == 0) title = "Jalvarex";

        var severity = ResolveSeverity(request?.Severity);
        // ResolveSeverity passes unknown words through unchanged, so this check is what turns them
        // into an error.
        if (!Severities.Contains(severity))
            throw RpcException.InvalidParams("Severity must be info, warning or critical.");

        string? route = null;
        // A blank route is treated as no route. A route is trimmed before it is matched against
        // RouteRx.
        if (!string.IsNullOrWhiteSpace(request?.Route))
        {
            route = request!.Route!.Trim();
            if (!RouteRx.IsMatch(route))
                throw RpcException.InvalidParams("The route must be an in-app page such as \"temperatures\".");
        }

        lock (_gate)
        {
            var items = Items();
            // The clock is read once, under the lock, so the repeat check and the new notice's
            // CreatedUtc use the same instant.
            var now = _clock();

            // A model that is still right a minute later should not post the same notice
            // again - it should let the one in front of the user stand. A changed title, body
            // or route is a new fact, and then it is posted.
            var existing = items.LastOrDefault(n => n.Title == title && n.Body == body && n.Route == route
                                                    && (now - n.CreatedUtc) < TimeSpan.FromMinutes(1));
            // A repeat returns the existing notice unchanged, with isNew false, and nothing is
            // saved. Severity is not compared, so a repeat at a different severity still counts as
            // the same notice. It also counts if the earlier one has already been read.
            if (existing is not null) { isNew = false; return existing; }

            var notice = new CopilotNotice
            {
                Id        = "ntc-" + Guid.NewGuid().ToString("N")[..12],
                Title     = title,
                Body      = body,
                Route     = route,
                Severity  = severity,
                CreatedUtc = now,
                Read      = false,
            };

            items.Add(notice);
            while (items.Count > MaxNotices) items.RemoveAt(0);   // oldest first
            Save();
            isNew = true;
            return notice;
        }
    }

    /// <summary>The whole inbox, newest first, plus the unread count the UI badges with.</summary>
    public CopilotNoticeList List()
    {
        lock (_gate)
        {
            var items = Items();
            // The stored order is oldest first. The copy is reversed so the caller gets newest
            // first and the cached list is left as it is.
            return new CopilotNoticeList(items.AsEnumerable().Reverse().ToList(), Unread: items.Count(n => !n.Read));
        }
    }

    /// <summary>Mark notices read - by id, or all of them. Returns how many notices are still unread.</summary>
    public int MarkRead(CopilotNoticeIdsRequest? request)
    {
        lock (_gate)
        {
            var items   = Items();
            var all     = request?.All == true;
            // An empty Ids array counts the same as no ids. Ids match exactly and are
            // case-sensitive.
            var ids     = request?.Ids is { Length: > 0 } a ? new HashSet<string>(a, StringComparer.Ordinal) : null;
            // With neither All nor ids, the call is rejected rather than treated as a no-op.
            if (!all && ids is null) throw RpcException.InvalidParams("Give some notice ids, or all.");

            var changed = false;
            for (var i = 0; i < items.Count; i++)
            {
                // Notices that are already read are skipped, so marking them again does not force
                // a save.
                if (items[i].Read) continue;
                if (!all && !ids!.Contains(items[i].Id)) continue;
                // Notice properties are init-only, so a read copy replaces the element in place
                // and the order is kept.
                items[i] = items[i] with { Read = true };
                changed  = true;
            }
            if (changed) Save();
            // The return value is the count still unread afterwards, not how many were marked.
            return items.Count(n => !n.Read);
        }
    }

    /// <summary>Dismiss notices - by id, or all of them. Returns how many were removed.</summary>
    public int Dismiss(CopilotNoticeIdsRequest? request)
    {
        lock (_gate)
        {
            var items   = Items();
            var all     = request?.All == true;
            // Ids that match no notice are ignored and do not cause an error.
            var ids     = request?.Ids is { Length: > 0 } a ? new HashSet<string>(a, StringComparer.Ordinal) : null;
            if (!all && ids is null) throw RpcException.InvalidParams("Give some notice ids, or all.");

            // When All is true it wins, and any ids given alongside it are not consulted.
            var removed = items.RemoveAll(n => all || ids!.Contains(n.Id));
            if (removed > 0) Save();
            return removed;
        }
    }

    /// <summary>Unread notices. The badge on the copilot button.</summary>
    public int Unread { get { lock (_gate) return Items().Count(n => !n.Read); } }

    /// <summary>Trim and clip user/model-supplied text so an inbox entry stays a short notice.</summary>
    private static string Clip(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // The pattern leaves tab, line feed and carriage return alone, so line breaks in a body
        // survive. Removal runs after Trim, so text that held only control characters returns ""
        // and is then rejected as an empty body.
        var t = ControlChars.Replace(text.Trim(), "");
        // The result never exceeds max. It keeps max - 1 characters and appends a single ellipsis.
        // For example, a 700-character body becomes its first 599 characters plus "…", which is
        // 600 in all, or fewer if TrimEnd removes trailing spaces from the cut.
        return t.Length <= max ? t : t[..(max - 1)].TrimEnd() + "…";
    }
}

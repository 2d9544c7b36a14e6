using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// Chat sessions: Neural keeps every chat until it is deleted, renames them
/// from their first question, and lists them newest first.
/// Stored as one JSON file per chat under <c>copilot\sessions</c> in the root directory.
/// A broken or unreadable session file is skipped-and-logged rather than failing the load,
/// so one bad file can never take the copilot down.
/// </summary>
public sealed class SessionStore
{
    /// <summary>
    /// Trim evicts the least recently updated chats past this count, but only when a chat is
    /// created; loading from disk never trims.
    /// </summary>
    public const int MaxSessions = 50;
    /// <summary>
    /// Append drops the oldest messages past this count, so a chat keeps only its newest 200.
    /// </summary>
    public const int MaxMessages = 200;
    public const string DefaultTitle = "New chat";

    /// <summary>
    /// Serialized as-is to one file per chat; MessageCount is recomputed from Messages on load, so
    /// a stale stored count is corrected.
    /// </summary>
    private sealed record SessionFile(CopilotSession Session, List<CopilotMessage> Messages);

    private readonly object _gate = new();
    private readonly Dictionary<string, SessionFile> _sessions = new(StringComparer.Ordinal);
    private readonly string _dir;
    /// <summary>
    /// Checked on every Save, so turning consent off stops writes at once without reloading.
    /// </summary>
    private readonly Func<bool> _persist;      // consent to write to disk; read at save time
    private readonly Func<DateTime> _clock;
    private bool _loaded;

    public SessionStore(string rootDirectory, Func<bool>? persist = null, Func<DateTime>? clock = null)
    {
        _dir = Path.Combine(rootDirectory, "copilot", "sessions");
        _persist = persist ?? (() => true);
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string Directory => _dir;

    // ---- load / flush ----

    private void EnsureLoaded()
    {
        // Set before the load runs, so a listing failure is not retried on the next call; the
        // store then works from memory only.
        if (_loaded)
        {
            return;
        }
        _loaded = true;
        try
        {
            if (!System.IO.Directory.Exists(_dir))
            {
                return;
            }
            foreach (var file in System.IO.Directory.EnumerateFiles(_dir, "*.json"))
            {
                try
                {
                    var data = JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(file), RpcJson.Options);
                    if (data?.Session is null || string.IsNullOrEmpty(data.Session.Id))
                    {
                        continue;
                    }
                    // A later file with the same Id replaces an earlier one, and enumeration order
                    // decides which wins.
                    _sessions[data.Session.Id] = new SessionFile(data.Session with { MessageCount = data.Messages?.Count ?? 0 }, data.Messages ?? new List<CopilotMessage>());
                }
                catch (Exception ex)
                {
                    Log.Warn($"Copilot session {Path.GetFileName(file)} could not be read: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Copilot sessions could not be listed: {ex.Message}");
        }
    }

    // ---- reads ----

    /// <summary>All chats, most recently used first.</summary>
    public IReadOnlyList<CopilotSession> List()
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _sessions.Values.Select(s => s.Session).OrderByDescending(s => s.UpdatedUtc).ToList();
        }
    }

    public CopilotSessionGetResult? Get(string id)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The message list is copied, so callers cannot change the stored chat through the
            // result.
            return _sessions.TryGetValue(id, out var f) ? new(f.Session, f.Messages.ToList()) : null;
        }
    }

    public bool Exists(string id)
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _sessions.ContainsKey(id);
        }
    }

    // ---- writes ----

    /// <summary>Create an empty chat and make it current.</summary>
    public CopilotSession Create(string? title = null)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var now = _clock();
            var session = new CopilotSession
            {
                Id = "chat-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Title = string.IsNullOrWhiteSpace(title) ? DefaultTitle : Clip(title.Trim()),
                CreatedUtc = now,
                UpdatedUtc = now,
                MessageCount = 0,
            };
            _sessions[session.Id] = new SessionFile(session, new List<CopilotMessage>());
            // Runs before Save so an evicted chat's file is deleted and the new chat is never
            // itself evicted.
            Trim(session.Id);
            Save(session.Id);
            return session;
        }
    }

    public CopilotSession Rename(string id, string title)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (!_sessions.TryGetValue(id, out var f))
            {
                throw RpcException.NotFound($"Chat {id}");
            }
            // Clip runs after the default is chosen, so a blank title becomes "New chat" and a
            // long one is cut to 80 characters.
            var updated = f.Session with { Title = Clip(string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim()), UpdatedUtc = _clock() };
            _sessions[id] = f with { Session = updated };
            Save(id);
            return updated;
        }
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The file is deleted even when the id is not in memory, which clears files left on
            // disk.
            var removed = _sessions.Remove(id);
            try
            {
                var path = PathFor(id);
                if (File.Exists(path) && string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(_dir), StringComparison.Ordinal))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Copilot session file {id} could not be deleted: {ex.Message}");
            }
            return removed;
        }
    }

    public void DeleteAll()
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The keys are copied first because Delete removes entries from the dictionary being
            // walked.
            foreach (var id in _sessions.Keys.ToList())
            {
                Delete(id);
            }
        }
    }

    /// <summary>Append a finished message to a chat and return its updated metadata.</summary>
    public CopilotSession Append(CopilotMessage message)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (!_sessions.TryGetValue(message.SessionId, out var f))
            {
                throw RpcException.NotFound($"Chat {message.SessionId}");
            }
            f.Messages.Add(message);
            // Oldest messages go first; with one append at a time this loop removes at most one.
            while (f.Messages.Count > MaxMessages)
            {
                f.Messages.RemoveAt(0);
            }
            // The first user question names an unnamed chat.
            var title = f.Session.Title;
            // Only a user message renames, and only while the title is still the default or blank,
            // so a renamed chat keeps its name.
            if (message.Role == CopilotRole.User && (title == DefaultTitle || string.IsNullOrWhiteSpace(title)) && !string.IsNullOrWhiteSpace(message.Content))
            {
                title = TitleFrom(message.Content);
            }
            var updated = f.Session with { Title = title, UpdatedUtc = _clock(), MessageCount = f.Messages.Count };
            _sessions[message.SessionId] = f with { Session = updated };
            Save(message.SessionId);
            return updated;
        }
    }

    /// <summary>
    /// Replace one message in place (streaming fills the placeholder assistant message in as
    /// tokens arrive). Returns the new message, or null when it is not found.
    /// </summary>
    public CopilotMessage? Update(string messageId, Func<CopilotMessage, CopilotMessage> change)
    {
        lock (_gate)
        {
            EnsureLoaded();
            foreach (var (id, f) in _sessions)
            {
                // Searches every chat because only the message id is known; the first match wins
                // if ids repeat.
                var index = f.Messages.FindIndex(m => m.Id == messageId);
                if (index >= 0)
                {
                    var next = change(f.Messages[index]);
                    f.Messages[index] = next;
                    // The count is refreshed even though replacing a message leaves it unchanged,
                    // keeping metadata consistent with the list.
                    _sessions[id] = f with { Session = f.Session with { UpdatedUtc = _clock(), MessageCount = f.Messages.Count } };
                    Save(id);
                    return next;
                }
            }
            return null;
        }
    }

    /// <summary>The chat owning a message, for finishing a stream that was cancelled or failed.</summary>
    public (CopilotSession Session, CopilotMessage Message)? FindMessage(string messageId)
    {
        lock (_gate)
        {
            EnsureLoaded();
            foreach (var f in _sessions.Values)
            {
                var m = f.Messages.FirstOrDefault(x => x.Id == messageId);
                if (m is not null)
                {
                    return (f.Session, m);
                }
            }
            return null;
        }
    }

    /// <summary>The last N messages of a chat, oldest first.</summary>
    public IReadOnlyList<CopilotMessage> Recent(string sessionId, int count)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // An unknown chat gives an empty list, not an error; count above the list length
            // returns all messages.
            return _sessions.TryGetValue(sessionId, out var f) ? f.Messages.TakeLast(count).ToList() : Array.Empty<CopilotMessage>();
        }
    }

    /// <summary>The chat title a user question gives an unnamed chat.</summary>
    public static string TitleFrom(string question)
    {
        var cleaned = question.Trim().Replace('\n', ' ').Replace('\r', ' ');
        // Repeats until no double space remains, so any run of spaces, including folded newlines,
        // becomes one.
        while (cleaned.Contains("  "))
        {
            cleaned = cleaned.Replace("  ", " ");
        }
        cleaned = cleaned.TrimEnd('?', '!', '.', ' ');
        if (cleaned.Length == 0)
        {
            return DefaultTitle;
        }
        // Titles over 48 characters are cut at the last space at or before index 47 when that
        // space is past index 20, else hard-cut at 47, then get an ellipsis. Example: a
        // 60-character question with its last early space at 35 becomes 35 characters plus "…".
        if (cleaned.Length > 48)
        {
            var cut = cleaned.LastIndexOf(' ', 47);
            cleaned = (cut > 20 ? cleaned[..cut] : cleaned[..47]).TrimEnd() + "…";
        }
        // cleaned is non-empty here, so index 0 exists.
        return char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
    }

    /// <summary>
    /// An 81-character title becomes 79 characters plus "…", 80 in all.
    /// </summary>
    private static string Clip(string s) => s.Length > 80 ? s[..79] + "…" : s;

    /// <summary>Drop the oldest chats when the total is over <see cref="MaxSessions"/>.</summary>
    private void Trim(string keepId)
    {
        while (_sessions.Count > MaxSessions)
        {
            // The chat being kept is excluded; if it is the only candidate left the loop stops
            // rather than spinning.
            var oldest = _sessions.Values.Where(s => s.Session.Id != keepId).OrderBy(s => s.Session.UpdatedUtc).FirstOrDefault();
            if (oldest is null)
            {
                break;
            }
            Delete(oldest.Session.Id);
        }
    }

    private string PathFor(string id) => Path.Combine(_dir, id + ".json");

    private void Save(string id)
    {
        // Opting out skips the write but leaves the chat in memory.
        if (!_persist())
        {
            return; // opted out: the chat lives in memory for this session only
        }
        if (!_sessions.TryGetValue(id, out var f))
        {
            return;
        }
        try
        {
            System.IO.Directory.CreateDirectory(_dir);
            var path = PathFor(id);
            var tmp = path + ".tmp";
            // Writing a temp file and moving it over the target means a crash mid-write leaves the
            // old file whole rather than a truncated one.
            File.WriteAllText(tmp, JsonSerializer.Serialize(f, RpcJson.Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warn($"Copilot session {id} could not be saved: {ex.Message}");
        }
    }

    /// <summary>Write every chat now (consent changed or the engine is about to stop).</summary>
    public void Flush()
    {
        lock (_gate)
        {
            EnsureLoaded();
            foreach (var id in _sessions.Keys.ToList())
            {
                Save(id);
            }
        }
    }

    /// <summary>Remove the on-disk sessions while keeping the chats in memory.</summary>
    public void Unpersist()
    {
        lock (_gate)
        {
            EnsureLoaded();
            // Only files for chats in memory are removed; other json files in the folder stay.
            foreach (var id in _sessions.Keys)
            {
                try
                {
                    var path = PathFor(id);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch { /* best effort */ }
            }
        }
    }
}

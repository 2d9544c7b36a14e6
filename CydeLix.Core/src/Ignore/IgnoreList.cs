using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Core.Ignore;

/// <summary>
/// The user-facing ignore list. Reads are wait-free against an immutable snapshot.
/// </summary>
public sealed class IgnoreList : IIgnoreList
{
  /// <summary>Hard cap. Nobody legitimately ignores this many things; a bigger list should use patterns,
  /// and a runaway add loop is not a reason to let it grow without bound.</summary>
  public const int MaxEntries = 5000;

  /// <summary>
  /// Written into every saved file as FileModel.Version. Parse accepts both a bare array and an
  /// object with "entries", so older array-only files still load.
  /// </summary>
  private const int FileVersion = 1;

  private readonly string? _file;
  private readonly Func<DateTime> _now;
  private readonly bool _readOnly;

  // A read that could not happen is not a read that found nothing. These two are the difference between
  // "everything is un-ignored because the file was corrupt yesterday" and "we do not know, so keep everything".
  private volatile bool _loadFailed;
  /// <summary>
  /// TickCount64 of the last recovery attempt. It is read and written through Interlocked so the
  /// two-second throttle in Unavailable stays consistent outside the lock.
  /// </summary>
  private long _lastRecoveryTick;
  private readonly object _gate = new();
  /// <summary>
  /// Replaced whole and never mutated, so readers take one reference and see a consistent set of
  /// entries and rules without locking.
  /// </summary>
  private volatile IgnoreSnapshot _snap = IgnoreSnapshot.Empty;

  /// <param name="filePath">Null gives a purely in-memory list (tests); otherwise the store reads and persists this file.</param>
  /// <param name="utcNow">Clock, injected so ordering stays testable.</param>
  /// <param name="readOnly">
  /// Rolls back from an elevated session must never write the user's list (that is cross-user data corruption).
  /// Readable, never writable.
  /// </param>
  public IgnoreList(string? filePath = null, Func<DateTime>? utcNow = null, bool readOnly = false)
  {
    _readOnly = readOnly;
    _file = filePath;
    _now = utcNow ?? (() => DateTime.UtcNow);
    if (_file is not null)
    {
      // Load runs before any caller can see the instance. If the file is unreadable, the list
      // starts out in the everything-protected state.
      Load();
    }
  }

  public bool IsReadOnly => _readOnly;

  public static IgnoreList InMemory() => new();

  public event Action? Changed;

  public IReadOnlyList<IgnoreEntry> Entries => _snap.Entries;

  public long Version => _snap.Version;

  // ----- the lookup surface the scanner and cleaner share. No side effects, no loop, no I/O.

  public bool ShouldSkipPath(string path, bool isDirectory)
  {
    // The snapshot is copied into a local once, so a concurrent Commit cannot swap rules between
    // the IsEmpty test and the Match.
    IgnoreRuleSet skip = _snap.Skip;
    return !skip.IsEmpty && !string.IsNullOrEmpty(path) && skip.Match(path, isDirectory) is not null;
  }

  public bool ShouldSkipPath(ReadOnlySpan<char> parent, ReadOnlySpan<char> name, bool isDirectory)
  {
    IgnoreRuleSet skip = _snap.Skip;
    return !skip.IsEmpty && skip.Match(parent, name, isDirectory) is not null;
  }

  internal bool ContainsProtectedPathFast(string directory)
  {
    // While the list cannot be read, every directory counts as holding protected content.
    if (_loadFailed && Unavailable)
    {
      return !string.IsNullOrEmpty(directory);
    }

    ReadOnlySpan<char> dir = IgnorePaths.Prepare(directory, out _);
    // A drive root such as "C:\" is cut to "C:". The stored path keys presumably carry no trailing
    // separator, so the prefix test only works in that form.
    if (dir.Length == 3 && dir[1] == ':' && dir[2] == '\\')
    {
      dir = dir[..2];
    }

    return _snap.HasPathInside(dir);
  }

  /// <summary>Why the list is unusable, or null when it is being read normally.</summary>
  public string? LoadError { get; private set; }

  // Re-reads the file at most every two seconds; in between, anything that needs the list while it is
  // unavailable gets the current answer instead.
  private bool Unavailable
  {
    get
    {
      if (!_loadFailed)
      {
        return false;
      }

      // Retries are throttled to one every 2000 ms. Without this, every lookup during an outage
      // would hit the disk, with up to three tries and sleeps.
      long now = Environment.TickCount64;
      if (now - Interlocked.Read(ref _lastRecoveryTick) < 2_000)
      {
        return true;
      }

      lock (_gate)
      {
        // Check again under the lock: another thread may have recovered the file while this one
        // waited.
        if (!_loadFailed)
        {
          return false;
        }

        Interlocked.Exchange(ref _lastRecoveryTick, now);
        Load();
        return _loadFailed;
      }
    }
  }

  public bool IsProtectedPath(string path, bool isDirectory)
  {
    // _loadFailed is checked first so the normal path never touches the property. When the list is
    // unavailable, any non-empty path counts as protected.
    if (_loadFailed && Unavailable)
    {
      return !string.IsNullOrEmpty(path); // cannot read the list, so everything is protected, not nothing
    }

    IgnoreRuleSet prot = _snap.Protect;
    return !prot.IsEmpty && !string.IsNullOrEmpty(path) && prot.Match(path, isDirectory) is not null;
  }

  public bool IsIgnoredItem(string ns, string id)
  {
    IgnoreEntry? e = _snap.Item(ns, id);
    // Protect-mode items are not reported here. They count only for IsProtectedItem, which accepts
    // any mode.
    return e is not null && e.Mode == IgnoreMode.Ignore;
  }

  /// <summary>
  /// Any entry for the item protects it, whatever its mode. During an outage every item is
  /// protected.
  /// </summary>
  public bool IsProtectedItem(string ns, string id) =>
    (_loadFailed && Unavailable) || _snap.Item(ns, id) is not null;

  public bool IsProtectedProgram(string imageNameOrPath) =>
    _loadFailed && Unavailable ? !string.IsNullOrWhiteSpace(imageNameOrPath) : _snap.IsProgram(imageNameOrPath);

  // ----- explanation: the only place a rule's identity leaves this class

  public IgnoreMatch? Explain(string path, bool isDirectory)
  {
    if (string.IsNullOrEmpty(path))
    {
      return null;
    }

    IgnoreSnapshot s = _snap;
    // Skip rules are checked before protect rules, so a path covered by both is reported by its
    // ignore entry.
    IgnoreEntry? hit = s.Skip.Match(path, isDirectory) ?? s.Protect.Match(path, isDirectory);
    return hit is null ? null : new IgnoreMatch(hit, Reason(hit, path));
  }

  public IReadOnlyList<IgnoreTestResult> Test(IEnumerable<string> paths)
  {
    List<IgnoreTestResult> results = [];
    foreach (string raw in paths ?? [])
    {
      string path = IgnorePaths.Normalize(raw);
      if (path.Length == 0)
      {
        continue;
      }

      bool isDirectory;
      try
      {
        // Directory.Exists returns false for a path that does not exist, so such a path is tested
        // as a file. The catch also treats any other failure as a file.
        isDirectory = Directory.Exists(path);
      }
      catch
      {
        isDirectory = false;
      }

      IgnoreMatch? m = Explain(path, isDirectory);
      results.Add(m is null
        ? new IgnoreTestResult(path, false, false, null, "Not on your ignore list. CydeLix treats it like any other path.")
        : new IgnoreTestResult(path, m.Entry.Mode == IgnoreMode.Ignore, true, m.Entry.Id, m.Reason));
    }

    return results;
  }

  internal static string Reason(IgnoreEntry e, string path)
  {
    string outcome = e.Mode == IgnoreMode.Ignore ? "on your ignore list" : "protected";
    return e.Kind switch
    {
      IgnoreKind.Path when !string.Equals(
          IgnorePaths.ToKey(IgnorePaths.Normalize(path)), IgnorePaths.ToKey(IgnorePaths.Normalize(e.Value)), StringComparison.OrdinalIgnoreCase) =>
        $"Inside {e.Value}, which is {outcome}.",
      IgnoreKind.Path => $"{e.Value} is {outcome}.",
      IgnoreKind.Extension => $"Files ending in .{e.Value} are {outcome}.",
      IgnoreKind.Category => $"{char.ToUpperInvariant(e.Value[0])}{e.Value[1..]} files are {outcome}.",
      IgnoreKind.Pattern => $"Matches the pattern {e.Value}, which is {outcome}.",
      _ => $"{e.Label ?? e.Value} is {outcome}.",
    };
  }

  // ----- mutation. Each one is a single snapshot swap followed by exactly one persist and one event.

  public IgnoreEntry? Get(string id) => _snap.Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

  public (IgnoreEntry Entry, bool Created) Add(IgnoreAddRequest request)
  {
    (IgnoreEntry Entry, bool Created, IgnoreEntry? _) one = AddRange([request])[0];
    return (one.Entry, one.Created);
  }

  public IReadOnlyList<(IgnoreEntry Entry, bool Created, IgnoreEntry? Replaced)> AddRange(IReadOnlyList<IgnoreAddRequest> requests)
  {
    // Normalizing happens outside the lock so the lock is held briefly. Keys are compared only
    // after normalizing, so "same thing" means same normalized key.
    List<IgnoreAddRequest> normalized = requests.Select(IgnoreNormalizer.Normalize).ToList();
    List<(IgnoreEntry Entry, bool Created, IgnoreEntry? Replaced)> outcome = new(normalized.Count);
    if (normalized.Count == 0)
    {
      return outcome;
    }

    lock (_gate)
    {
      // Any pending reload happens before the working list is taken, so it starts from the file's entries.
      _ = _loadFailed && Unavailable;
      List<IgnoreEntry> working = _snap.Entries.ToList();
      foreach (IgnoreAddRequest r in normalized)
      {
        string key = IgnoreNormalizer.Key(r.Kind, r.Namespace, r.Value);
        // The search covers the working list, so a duplicate inside the same batch updates the
        // entry added earlier in that batch.
        int at = working.FindIndex(e => IgnoreNormalizer.Key(e.Kind, e.Namespace, e.Value) == key);
        if (at >= 0)
        {
          // Same thing again: update note, label and mode, keep the original id and creation time.
          // Returning the prior values lets the caller undo exactly, even across an overwrite.
          IgnoreEntry existing = working[at];
          IgnoreEntry updated = existing with
          {
            Mode = r.Mode ?? existing.Mode,
            Note = r.Note ?? existing.Note,
            Label = r.Label ?? existing.Label,
          };
          working[at] = updated;
          outcome.Add((updated, false, existing));
          continue;
        }

        // The cap applies only to new entries. Updating an existing entry still works on a full
        // list.
        if (working.Count >= MaxEntries)
        {
          // Throwing before Commit leaves the whole batch unapplied, including entries earlier in
          // it.
          throw RpcException.InvalidParams($"The ignore list is full ({MaxEntries:N0} entries). Remove some entries or use a pattern to cover several at once.");
        }

        IgnoreEntry e = new()
        {
          Id = $"ig-{Guid.NewGuid():N}"[..13],
          Kind = r.Kind,
          Value = r.Value,
          Namespace = r.Namespace,
          Label = r.Label ?? IgnoreNormalizer.DefaultLabel(r.Kind, r.Value),
          Mode = r.Mode ?? IgnoreMode.Ignore,
          Note = r.Note,
          CreatedUtc = _now(),
          Source = string.IsNullOrWhiteSpace(r.Source) ? null : r.Source.Trim(),
        };
        working.Add(e);
        outcome.Add((e, true, null));
      }

      // There is one Commit per batch, so there is one file write and one version bump whatever
      // the request count.
      Commit(working);
    }

    // The event is raised outside the lock so a listener that reads or changes the list cannot
    // deadlock.
    RaiseChanged();
    return outcome;
  }

  public IgnoreEntry? Update(string id, IgnoreMode? mode, string? note, string? label)
  {
    IgnoreEntry updated;
    lock (_gate)
    {
      _ = _loadFailed && Unavailable;
      List<IgnoreEntry> working = _snap.Entries.ToList();
      int at = working.FindIndex(e => string.Equals(e.Id, id, StringComparison.Ordinal));
      if (at < 0)
      {
        throw RpcException.NotFound("That ignore list entry");
      }

      IgnoreEntry current = working[at];
      updated = current with
      {
        Mode = mode ?? current.Mode,
        Note = note is null ? current.Note : string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(note.Trim().Length, 500)],
        Label = label is null ? current.Label : string.IsNullOrWhiteSpace(label) ? current.Label : label.Trim()[..Math.Min(label.Trim().Length, 200)],
      };
      working[at] = updated;
      Commit(working);
    }

    RaiseChanged();
    return updated;
  }

  public IReadOnlyList<IgnoreEntry> Remove(IEnumerable<string> ids)
  {
    HashSet<string> wanted = new(ids ?? [], StringComparer.Ordinal);
    List<IgnoreEntry> removed;
    lock (_gate)
    {
      _ = _loadFailed && Unavailable;
      removed = _snap.Entries.Where(e => wanted.Contains(e.Id)).ToList();
      if (removed.Count == 0)
      {
        // When nothing matched, no write happens and no event is raised.
        return removed;
      }

      Commit(_snap.Entries.Where(e => !wanted.Contains(e.Id)).ToList());
    }

    RaiseChanged();
    return removed;
  }

  /// <summary>Validates, persists, then publishes in memory. Memory and disk disagreeing in a way the user cannot see is the bug this ordering closes.</summary>
  private void Commit(List<IgnoreEntry> list)
  {
    // A list that could not be read is not an empty list: accepting changes now would overwrite the
    // file with only what is in memory. Changes are refused until the file can be read again.
    if (_loadFailed && Unavailable)
    {
      throw new RpcException(
        -32603,
        $"The ignore list file could not be read ({LoadError}), so it was not changed. Close whatever is using it and try again.",
        null);
    }

    if (_readOnly)
    {
      throw RpcException.CrossUserElevation("Changing the ignore list");
    }

    // Matches is UI-only counting, so it is stripped before saving. The version rises by exactly
    // one per commit.
    IgnoreSnapshot next = new(list.Select(e => e with { Matches = null }).ToArray(), _snap.Version + 1);
    // If Save throws, _snap keeps the old state, so memory never shows a change the file lacks.
    Save(next.Entries); // throws before any observer sees the new state
    _snap = next;
  }

  private void RaiseChanged()
  {
    Action? h = Changed;
    if (h is null)
    {
      return;
    }

    // Each listener runs on its own, so one that throws cannot stop the rest or fail the mutation
    // that has already committed.
    foreach (Delegate d in h.GetInvocationList())
    {
      try
      {
        ((Action)d)();
      }
      catch (Exception ex)
      {
        Log.Warn("An ignore list listener failed: " + ex.Message);
      }
    }
  }

  // ----- persistence: written atomically, loaded defensively

  // Called only under _gate, so there is one writer at a time.
  private void Save(IReadOnlyList<IgnoreEntry> entries)
  {
    if (_file is null)
    {
      return;
    }

    try
    {
      string? dir = Path.GetDirectoryName(_file);
      if (!string.IsNullOrEmpty(dir))
      {
        Directory.CreateDirectory(dir);
      }

      string tmp = _file + ".tmp";
      // The JSON is serialized completely before the temp file is opened, so a serialization
      // failure never touches the disk.
      byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new FileModel(FileVersion, entries), Indented));

      // Temp, flush, then swap: a crash in the middle leaves the previous complete file, never a truncated one.
      using (FileStream stream = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
      {
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
      }

      if (File.Exists(_file))
      {
        // Replace keeps one previous good copy for recovery rather than discarding it.
        File.Replace(tmp, _file, BackupFile, ignoreMetadataErrors: true);
      }
      else
      {
        // This branch covers the first save. File.Replace needs an existing target.
        File.Move(tmp, _file, overwrite: true);
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      throw new RpcException(
        -32603,
        "The ignore list could not be saved: " + ex.Message,
        null);
    }
  }

  private string BackupFile => _file + ".bak";

  private enum ReadOutcome
  {
    Ok,

    /// <summary>The file is not there. A first run.</summary>
    Missing,

    /// <summary>The file exists but cannot be opened right now. Transient, never damaged.</summary>
    Unreadable,

    /// <summary>The file was read and is not valid. Genuinely damaged.</summary>
    Corrupt,
  }

  private ReadOutcome TryRead(string file, out List<IgnoreEntry> list, out string? error)
  {
    list = new List<IgnoreEntry>();
    error = null;
    string json;
    for (int i = 0; ; i++)
    {
      try
      {
        if (!File.Exists(file))
        {
          return ReadOutcome.Missing;
        }

        json = File.ReadAllText(file);
        break;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        // Indexers, the shell and antivirus hold the file open briefly, so a couple of quick retries
        // absorb most of it; only a genuinely held file ends in "unreadable".
        if (i >= 2)
        {
          error = ex.Message;
          return ReadOutcome.Unreadable;
        }

        // Retries wait 60 ms, then 120 ms, giving three reads in all before the file counts as
        // unreadable.
        Thread.Sleep(60 * (i + 1));
      }
    }

    try
    {
      list = Parse(json);
      return ReadOutcome.Ok;
    }
    catch (JsonException ex)
    {
      error = ex.Message;
      return ReadOutcome.Corrupt;
    }
  }

  private void Load()
  {
    switch (TryRead(_file!, out List<IgnoreEntry> list, out string? error))
    {
      case ReadOutcome.Ok:
        // Version rises on every successful reload, so observers keyed on Version see a change.
        _snap = new IgnoreSnapshot(list, _snap.Version + 1);
        _loadFailed = false;
        LoadError = null;
        break;

      case ReadOutcome.Missing:
        // A missing file means an empty list, not a failure. The snapshot in memory is kept.
        _loadFailed = false;
        LoadError = null;
        break;

      case ReadOutcome.Unreadable:
        // Untouched: the file is most likely a moment away from readable, and recovering puts it right.
        _loadFailed = true;
        LoadError = error;
        Interlocked.Exchange(ref _lastRecoveryTick, Environment.TickCount64);
        Log.Warn("The ignore list could not be read, so everything is treated as protected until it can be: " + error);
        break;

      default:
        Log.Warn("The ignore list is damaged and was set aside: " + error);

        // A read-only list never moves the user's file.
        if (!_readOnly)
        {
          try
          {
            // The damaged file is renamed with a millisecond UTC stamp, which keeps it aside and
            // keeps names distinct. Move failures are swallowed because recovery goes on either
            // way.
            File.Move(_file!, _file + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), overwrite: true);
          }
          catch
          {
          }
        }

        // A damaged file is cleared rather than marked failed, so writes are allowed and the next
        // save replaces it. If the backup also fails, the list starts empty.
        _loadFailed = false;
        LoadError = null;
        if (TryRead(BackupFile!, out List<IgnoreEntry> recovered, out _) == ReadOutcome.Ok)
        {
          Log.Warn("The previous copy of the ignore list was restored.");
          _snap = new IgnoreSnapshot(recovered, _snap.Version + 1);
        }

        break;
    }
  }

  private List<IgnoreEntry> Parse(string text)
  {
    using JsonDocument doc = JsonDocument.Parse(text);
    JsonElement root = doc.RootElement;
    JsonElement listArr = root.ValueKind == JsonValueKind.Array ? root
      : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("entries", out JsonElement arr) ? arr
      : default;

    List<IgnoreEntry> result = [];
    if (listArr.ValueKind != JsonValueKind.Array)
    {
      // A root that is neither an array nor an object holding an "entries" array loads as an empty
      // list, not as damage.
      return result;
    }

    HashSet<string> seen = [];
    foreach (JsonElement el in listArr.EnumerateArray())
    {
      try
      {
        IgnoreEntry? raw = JsonSerializer.Deserialize<IgnoreEntry>(el, RpcJson.Options);
        if (raw is null || string.IsNullOrWhiteSpace(raw.Value))
        {
          continue;
        }

        // Re-normalize on the way in exactly like Add does, so entries from the file resolve the same way.
        IgnoreAddRequest norm = IgnoreNormalizer.Normalize(new IgnoreAddRequest
        {
          Kind = raw.Kind,
          Value = raw.Value,
          Namespace = raw.Namespace,
          Label = raw.Label,
          Mode = raw.Mode,
          Note = raw.Note,
          Source = raw.Source,
        });
        raw = raw with
        {
          Id = string.IsNullOrWhiteSpace(raw.Id) ? $"ig-{Guid.NewGuid():N}"[..13] : raw.Id,
          Kind = norm.Kind,
          Value = norm.Value,
          Namespace = norm.Namespace,
          Label = norm.Label ?? IgnoreNormalizer.DefaultLabel(norm.Kind, norm.Value),
          Note = norm.Note,
          CreatedUtc = raw.CreatedUtc == default ? _now() : raw.CreatedUtc,
          Matches = null,
        };

        // One entry per (kind, namespace, value): of two normalizing to the same key, the first is kept.
        if (seen.Add(IgnoreNormalizer.Key(raw.Kind, raw.Namespace, raw.Value)) && result.Count < MaxEntries)
        {
          // Once MaxEntries is reached, later entries are dropped quietly.
          result.Add(raw);
        }
      }
      catch (Exception)
      {
        // A single entry that will not deserialize is dropped; it must not take the whole list down with it.
      }
    }

    return result;
  }

  private static readonly JsonSerializerOptions Indented = new(RpcJson.Options) { WriteIndented = true };

  private sealed record FileModel(int Version, IReadOnlyList<IgnoreEntry> Entries);
}

using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Monitor.Alerts;

/// <summary>
/// The COMPARABLE metric subset of a <see cref="MonitorSnapshot"/> an alert rule can be checked against (kept separate from the
/// full snapshot so rules aren't tangled with per-metric plumbing) — built by <see cref="From"/>.
/// </summary>
public sealed record AlertMetrics
{
	public double? CpuPercent { get; init; }
	public double? MemoryPercent { get; init; } // used / total, 0–100
	public double? GpuPercent { get; init; }    // max across GPUs
	public double? DiskActivePercent { get; init; } // the busiest physical disk
	public double? TempC { get; init; }         // the hottest, when a sensor is available
	public double? NetworkMbps { get; init; }    // total rx + tx, MB/s (VPN / download alerts, JK11)
	public IReadOnlyDictionary<string, double> FreeGbByDrive { get; init; } = new Dictionary<string, double>();
	public string SystemDrive { get; init; } = "C:";

	public static AlertMetrics From(MonitorSnapshot s, IReadOnlyDictionary<string, double> freeGbByDrive, string systemDrive) =>
		new()
		{
			CpuPercent = s.Cpu.TotalPercent,
			MemoryPercent = s.Memory.TotalBytes > 0 ? (double?)(s.Memory.UsedBytes * 100.0 / s.Memory.TotalBytes) : null,
			GpuPercent = s.Gpus.Any(g => g.UsagePercent != null)
				? s.Gpus.Where(g => g.UsagePercent != null).Select(g => g.UsagePercent!.Value).Max()
				: null,
			DiskActivePercent = s.Disks.Count > 0 ? s.Disks.Max(d => d.ActivePercent) : null,
			TempC = s.Temps.Count > 0 ? s.Temps.Max(t => t.Celsius) : null,
			NetworkMbps = s.Network.Count > 0
				? s.Network.Sum(n => n.RxBytesPerSec + n.TxBytesPerSec) / (1024.0 * 1024.0)
				: null,
			FreeGbByDrive = freeGbByDrive,
			SystemDrive = systemDrive,
		};
}

/// <summary>
/// Evaluates <see cref="AlertRule"/>s against successive <see cref="AlertMetrics"/> samples, firing each rule only after it
/// has breached continuously for its sustained time, and not repeating a fired rule until it cools off — a small statemachine per
/// rule (breached since / last notified). The clock is injectable (deterministic tests).
/// </summary>
public sealed class AlertEvaluator
{
	/// <summary>A fired alert is suppressed for at least this long, so it doesn't re-fire the instant it clears and breaches again.</summary>
	public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

	private readonly Func<DateTime> _clock;
	private readonly object _gate = new();
	private readonly Dictionary<string, RuleState> _state = new(StringComparer.Ordinal); // rule id → breach timing

	public AlertEvaluator(IReadOnlyList<AlertRule> rules, Func<DateTime>? clock = null)
	{
		_clock = clock ?? (() => DateTime.UtcNow);
		SetRules(rules);
	}

	/// <summary>The rules currently being evaluated (most recently set by <see cref="SetRules"/>).</summary>
	public IReadOnlyList<AlertRule> Rules { get { lock (_gate) return _state.Values.Select(s => s.Rule).ToList(); } }

	/// <summary>
	/// Replaces the rule set, preserving each surviving rule's breach/cooldown state by id (rule management edits a rule without
	/// resetting anyone else). An unknown/changed rule starts clean.
	/// </summary>
	public void SetRules(IReadOnlyList<AlertRule> rules)
	{
		lock (_gate)
		{
			var next = new Dictionary<string, RuleState>(StringComparer.Ordinal);
			foreach (var r in rules)
			{
				// Preserve the per-rule timing only when the rule is UNCHANGED (the whole record, including its threshold and
				// sustained time) — re-tuning a threshold resets its breach/cooldown state, so the new rule applies from scratch.
				if (_state.TryGetValue(r.Id, out var existing) && existing.Rule == r)
				{
					next[r.Id] = existing;
				}
				else
				{
					next[r.Id] = new RuleState { Rule = r };
				}
			}

			// Rules missing from the new list drop out here along with their timing state. A later
			// rule with the same id starts clean.
			_state.Clear();
			foreach (var kv in next)
			{
				_state[kv.Key] = kv.Value;
			}
		}
	}

	/// <summary>
	/// Evaluates every enabled rule against one metrics sample and returns the alerts that just fired (each rule's first breach after a
	/// sustained period, then once per <see cref="Cooldown"/>).
	/// </summary>
	public IReadOnlyList<AlertEvent> Evaluate(AlertMetrics m)
	{
		// The clock is read once per sample, so every alert fired by one call carries the same
		// timestamp.
		var now = _clock();
		var fired = new List<AlertEvent>();
		lock (_gate)
		{
			foreach (var st in _state.Values)
			{
				var r = st.Rule;
				if (!r.Enabled)
				{
					// A disabled rule loses any breach progress, so re-enabling it restarts its
					// sustained clock.
					st.BreachedSince = null; continue;
				}

				var value = ValueFor(r, m);
				if (value == null)
				{
					st.BreachedSince = null; continue; // metric unavailable (no GPU / sensor / active range)
				}

				// Any operator other than "<" is treated as ">". A reading exactly equal to the
				// threshold never counts as a breach.
				var breached = r.Op == "<" ? value.Value < r.Threshold : value.Value > r.Threshold;
				if (!breached)
				{
					st.BreachedSince = null; continue; // back in range
				}

				st.BreachedSince ??= now; // start the clock on the first breach
				// The sustained clock starts at the first breaching sample, so a rule fires on the
				// first sample at least SustainedSeconds later. For example, with 60 s and 15 s
				// ticks, a breach first seen at t=0 fires at t=60. A SustainedSeconds of 0 fires
				// on the very first breaching sample.
				if (now - st.BreachedSince.Value < TimeSpan.FromSeconds(r.SustainedSeconds))
				{
					continue; // not sustained long enough yet
				}

				// LastNotified is never cleared when the reading returns to range. A rule that
				// clears and breaches again within 10 minutes of its last alert stays silent until
				// the cooldown ends.
				if (st.LastNotified is { } last && now - last < Cooldown)
				{
					continue; // already announced; wait out the cooldown
				}

				st.LastNotified = now;
				fired.Add(new AlertEvent
				{
					RuleId = r.Id,
					Metric = r.Metric,
					Value = Math.Round(value.Value, 1),
					Message = Message(r, value.Value, m),
					Utc = now,
					Severity = Severity(r, value.Value),
				});
			}
		}

		return fired;
	}

	/// <summary>The reading a rule targets in a sample (null when that metric isn't available, so the rule waits).</summary>
	public static double? ValueFor(AlertRule rule, AlertMetrics m) => rule.Metric switch
	{
		AlertMetric.Cpu => m.CpuPercent,
		AlertMetric.Memory => m.MemoryPercent,
		AlertMetric.Gpu => m.GpuPercent,
		AlertMetric.DiskActive => m.DiskActivePercent,
		AlertMetric.Temp => m.TempC,
		AlertMetric.Network => m.NetworkMbps,
		AlertMetric.FreeSpace => m.FreeGbByDrive.TryGetValue(AlertRules.NormalizeDrive(rule.Drive) ?? m.SystemDrive, out var f) ? f : null,
		_ => null,
	};

	/// <summary>How serious a breach is — drives both the tray color and whether the sidecar raises a Windows toast.</summary>
	public static AlertSeverity Severity(AlertRule rule, double value) => rule.Metric switch
	{
		AlertMetric.Temp => value >= 95 ? AlertSeverity.Critical : AlertSeverity.Warning,
		AlertMetric.FreeSpace => value < 1 ? AlertSeverity.Critical : AlertSeverity.Warning, // < 1 GB free
		AlertMetric.Cpu or AlertMetric.Memory or AlertMetric.Gpu or AlertMetric.DiskActive => value >= 98 ? AlertSeverity.Critical : AlertSeverity.Warning,
		AlertMetric.Network => AlertSeverity.Info,
		_ => AlertSeverity.Warning,
	};

	/// <summary>A plain-English alert line (lands in the alert list and, for a critical one, the toast).</summary>
	public static string Message(AlertRule rule, double value, AlertMetrics m)
	{
		var dur = rule.SustainedSeconds > 0 ? " for " + Duration(rule.SustainedSeconds) : "";
		var dir = rule.Op == "<" ? "below" : "above";
		return rule.Metric switch
		{
			AlertMetric.Cpu => $"CPU usage has been {dir} {rule.Threshold:0}%{dur} (now {value:0}%).",
			AlertMetric.Memory => $"Memory usage has been {dir} {rule.Threshold:0}%{dur} (now {value:0}%).",
			AlertMetric.Gpu => $"GPU usage has been {dir} {rule.Threshold:0}%{dur} (now {value:0}%).",
			AlertMetric.DiskActive => $"A disk has been {dir} {rule.Threshold:0}% active{dur} (now {value:0}%).",
			AlertMetric.Temp => $"A temperature sensor has been {dir} {rule.Threshold:0} °C{dur} (now {value:0} °C).",
			AlertMetric.Network => $"Network throughput has been {dir} {rule.Threshold:0.#} MB/s{dur} (now {value:0.#} MB/s).",
			AlertMetric.FreeSpace => $"Drive {AlertRules.NormalizeDrive(rule.Drive) ?? m.SystemDrive} has only {value:0.#} GB free (limit {rule.Threshold:0.#} GB).",
			_ => $"{rule.Metric} is {dir} {rule.Threshold} (now {value:0.#}).",
		};
	}

	/// <summary>
	/// For example, 90 gives "1 min 30 s", 120 gives "2 min" and 5400 gives "1.5 h".
	/// </summary>
	private static string Duration(int seconds) => seconds switch
	{
		< 60 => $"{seconds} s",
		< 3600 when seconds % 60 == 0 => $"{seconds / 60} min",
		< 3600 => $"{seconds / 60} min {seconds % 60} s",
		_ => $"{seconds / 3600.0:0.#} h",
	};

	private sealed class RuleState
	{
		/// <summary>
		/// This is always set when the state is created in SetRules.
		/// </summary>
		public AlertRule Rule = default!;
		public DateTime? BreachedSince;
		public DateTime? LastNotified;
	}
}

/// <summary>
/// Non-hardcoded alert thresholds and persistence for <c>%APPDATA%\CydeLix\monitor\alerts.json</c>
/// (JK08/JK11 — defaults are guardrails the user owns, not battery-quality advice).
/// </summary>
public static class AlertRules
{
	public const string FileName = "alerts.json";

	public static IReadOnlyList<AlertRule> Defaults() =>
	[
		new() { Id = "cpu-high", Metric = AlertMetric.Cpu, Op = ">", Threshold = 90, SustainedSeconds = 60, Enabled = true, NotifySystem = false },
		new() { Id = "memory-high", Metric = AlertMetric.Memory, Op = ">", Threshold = 90, SustainedSeconds = 60, Enabled = true, NotifySystem = false },
		new() { Id = "temp-high", Metric = AlertMetric.Temp, Op = ">", Threshold = 90, SustainedSeconds = 30, Enabled = true, NotifySystem = true },
		new() { Id = "free-space-low", Metric = AlertMetric.FreeSpace, Op = "<", Threshold = 5, SustainedSeconds = 0, Enabled = true, Drive = SystemDrive(), NotifySystem = true },
	];

	public static string SystemDrive()
	{
		try
		{
			var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
			if (!string.IsNullOrEmpty(root))
			{
				// "C:\\" becomes "C:", which matches the form NormalizeDrive produces.
				return root.TrimEnd('\\', '/').ToUpperInvariant();
			}
		}
		catch
		{
			// fall through
		}

		// This is the fallback when the Windows folder has no root or the lookup throws.
		return "C:";
	}

	/// <summary>Validates and normalizes incoming rules (the same rules the RPC bridge uses on their way in).</summary>
	public static IReadOnlyList<AlertRule> Normalize(IEnumerable<AlertRule> rules)
	{
		var outRules = new List<AlertRule>();
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var r in rules)
		{
			if (r is null)
			{
				continue;
			}

			var op = (r.Op ?? ">").Trim();
			if (op is not (">" or "<"))
			{
				throw RpcException.InvalidParams($"Alert rule operator must be '>' or '<' (got '{r.Op}').");
			}

			if (!double.IsFinite(r.Threshold) || r.Threshold < 0)
			{
				throw RpcException.InvalidParams($"Alert rule threshold must be a non-negative number (got {r.Threshold}).");
			}

			// 86400 seconds is one day.
			if (r.SustainedSeconds is < 0 or > 86400)
			{
				throw RpcException.InvalidParams("Alert rule sustained time must be between 0 and 86400 seconds.");
			}

			// "rule-" plus the first 8 hex digits of the GUID makes 13 characters.
			var id = string.IsNullOrWhiteSpace(r.Id) ? $"rule-{Guid.NewGuid():N}"[..13] : r.Id.Trim();
			// Ids are de-duplicated case-insensitively. A second "cpu" becomes "cpu-1", and the
			// suffix grows until the id is unused.
			while (!ids.Add(id))
			{
				id = $"{id}-{ids.Count}";
			}

			string? drive = null;
			if (r.Metric == AlertMetric.FreeSpace)
			{
				// Only free-space rules keep a drive, and every other metric's drive is cleared to
				// null. A missing or unreadable drive falls back to the system drive.
				drive = NormalizeDrive(r.Drive) ?? SystemDrive();
			}

			outRules.Add(r with
			{
				Id = id,
				Op = op,
				Drive = drive,
				Threshold = Math.Round(r.Threshold, 2),
			});
		}

		return outRules;
	}

	public static string? NormalizeDrive(string? drive)
	{
		if (string.IsNullOrWhiteSpace(drive))
		{
			return null;
		}

		var d = drive.Trim();
		if (d.Length == 0 || !char.IsLetter(d[0]))
		{
			return null;
		}

		// Only the first letter is kept, so "d:\\data" and "d" both become "D:".
		return $"{char.ToUpperInvariant(d[0])}:";
	}

	public static IReadOnlyList<AlertRule> Load(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				var loaded = JsonSerializer.Deserialize<List<AlertRule>>(File.ReadAllText(path), RpcJson.Options);
				// A null or empty list is treated like a missing file, and the defaults replace
				// it.
				if (loaded is { Count: > 0 })
				{
					return Normalize(loaded);
				}
			}
		}
		catch (Exception e)
		{
			// A corrupt file falls back to the defaults rather than leaving the engine with NO rules.
			Log.Warn($"Alert rules could not be read ({e.Message}); using defaults.");
			return Defaults();
		}

		var defaults = Defaults();
		// The defaults are written back so the file exists for later edits. A failure here is only
		// logged.
		Save(path, defaults);
		return defaults;
	}

	public static void Save(string path, IReadOnlyList<AlertRule> rules)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// Writing to a temp file and then moving it over the target means a reader never sees
			// a half-written file.
			var tmp = path + ".tmp";
			File.WriteAllText(tmp, JsonSerializer.Serialize(rules, new JsonSerializerOptions(RpcJson.Options) { WriteIndented = true }));
			File.Move(tmp, path, overwrite: true);
		}
		catch (Exception e)
		{
			Log.Error("Alert rules could not be saved", e);
		}
	}
}

/*
 * Answers temperature questions by turning one intent id into a reply draft. AnswerAsync picks a
 * builder for one part, throttling, sensors, fans, alerts or the alert curve, and that builder
 * fills the shared Draft through Lead, P, List, Action, Source and Follow. The builders share a
 * few static helpers. Readings collects sensor values and falls back to the live snapshot. Verdict
 * and LocalVerdict judge a value, ThrottleOf sorts throttle reasons by part, and Span words
 * durations. Keyword regexes on the normalized question choose between wordings and decide which
 * settings actions are offered. No state is kept between calls: everything comes from the
 * request's facts.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>Temperature questions: what a part is at, whether something is being held back by heat, which sensors exist and why one is missing, fan speeds, the alert history and the alert curve.</summary>
public sealed class ThermalSkill : SkillBase
{
    /// <summary>
    /// Claims every intent id that starts with "therm." by an ordinal, case-sensitive test. Ids
    /// with that prefix that AnswerAsync does not list still arrive here and get the CPU answer.
    /// </summary>
    public override bool Handles(string intentId)
        => intentId.StartsWith("therm.", StringComparison.Ordinal);

    /// <summary>
    /// Builds the whole draft synchronously and returns it as an already completed task. Each case
    /// writes into the same fresh Draft.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            // The four part cases differ only in the group used to filter readings, the word shown
            // to the user and the support guide id.
            case "therm.cpu": Part(req, d, "cpu", "CPU", "cpu-temperature"); break;
            case "therm.gpu": Part(req, d, "gpu", "GPU", "gpu-temperature"); break;
            case "therm.drive": Part(req, d, "storage", "drive", "drive-temperature"); break;
            case "therm.battery": Part(req, d, "battery", "battery", "battery-temperature"); break;
            case "therm.throttle": Throttle(req, d); break;
            case "therm.sensors": Sensors(req, d); break;
            case "therm.fan": Fans(req, d); break;
            case "therm.alerts": Alerts(req, d); break;
            case "therm.curve": Curve(req, d); break;
            // An unrecognised therm. id is answered as a CPU temperature question rather than
            // rejected.
            default: Part(req, d, "cpu", "CPU", "cpu-temperature"); break;
        }
        return Task.FromResult(d);
    }

    // ---------- part questions: CPU / GPU / drive / battery ----------

    static string Link(string label) => RouteLink(label, "temperatures");

    /// <summary>One sensor reading, carrying its own judgment about being unverified.</summary>
    internal sealed record Reading(string Name, string Group, double Celsius, string Source,
        double? Warning, double? Critical, double? Max, string? Hardware, FactThermalExtra[] Extra,
        string? Status = null, string? Reason = null)
    {
        /// <summary>True while the monitor is still checking whether this reading is live, so the
        /// bot must not treat it as a verified temperature.</summary>
        public bool Unverified => Reason?.StartsWith("Checking whether", StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Sorts a sensor name into a part group by substring match on the lower-cased name. The order
    /// of the checks settles overlaps: "GPU core" is "gpu" even though it contains "core", and "SSD
    /// controller package" is "storage" before the CPU test is reached.
    /// </summary>
    internal static string GroupOf(string name)
    {
        var m = name.ToLowerInvariant();
        if (Regex.IsMatch(m, @"gpu|graphics|nvidia|radeon|geforce")) return "gpu";
        if (Regex.IsMatch(m, @"ssd|nvme|disk|drive|hdd|samsung|western|crucial|kingston")) return "storage";
        if (m.Contains("battery")) return "battery";
        if (Regex.IsMatch(m, @"cpu|package|core|processor")) return "cpu";
        // Names that match none of the patterns fall into "other". LocalVerdict judges these with
        // its general thresholds, and SourceIds maps them to no sources.
        return "other";
    }

    /// <summary>All temperature readings from the trend monitor, falling back to the live snapshot
    /// only when the monitor has no data at all.</summary>
    internal static List<Reading> Readings(CopilotFacts f)
    {
        // Monitor readings keep the monitor's own group, thresholds, status and reason. The value
        // is read through Celsius!.Value, so each monitor entry is expected to carry a
        // temperature.
        var list = new List<Reading>();
        foreach (var s in f.Thermal?.Readings ?? Enumerable.Empty<FactThermalSensor>())
            list.Add(new Reading(s.Name, s.Group, s.Celsius!.Value, s.Source,
                s.WarningCelsius, s.CriticalCelsius, s.MaxCelsius, s.Hardware,
                s.Extra ?? Array.Empty<FactThermalExtra>(), s.Status, s.Reason));

        // The snapshot fallback runs only when the thermal facts are absent altogether. A present
        // monitor with zero readings yields an empty list, which callers treat as "not available".
        if (list.Count == 0 && f.Thermal is null)
        {
            // Snapshot temperatures carry no thresholds, status or reason. They are judged by
            // LocalVerdict's group thresholds alone and are never unverified.
            foreach (var t in f.Snapshot?.Temps ?? Array.Empty<FactTemp>())
                list.Add(new Reading(t.Sensor, GroupOf(t.Sensor), t.Celsius, "Live monitor", null, null, null, null, Array.Empty<FactThermalExtra>()));
            // At most one GPU reading comes from the GPU list: the first card with a temperature,
            // and only if no snapshot sensor already landed in the "gpu" group. Later cards are
            // skipped because the group is then filled.
            foreach (var g in (f.Snapshot?.Gpus ?? Array.Empty<FactGpu>()).Where(x => x.TemperatureC is not null))
                if (!list.Any(r => r.Group == "gpu"))
                    list.Add(new Reading(string.IsNullOrWhiteSpace(g.Name) ? "GPU core" : g.Name, "gpu", g.TemperatureC!.Value, "Live monitor", null, null, null, null, Array.Empty<FactThermalExtra>()));
        }
        return list;
    }

    /// <summary>How a reading should be described. A reading still being checked is never called
    /// hot: Jalvarex does not yet know whether it is real.</summary>
    internal static string Verdict(Reading r, double? cpuLoad)
    {
        // An unverified reading is capped at "warm": a local "hot" becomes "warm", while a local
        // "normal" stays normal. The monitor's status is not consulted for such readings.
        var local = LocalVerdict(r, cpuLoad);
        if (r.Unverified) return local == "normal" ? "normal" : "warm";

        // A monitor status wins when present: "hot" and "critical" become hot, and "warm" stays
        // warm. An "ok" status softens a locally hot or warm reading to "warm" rather than calling
        // it normal. Any other or missing status falls back to the local judgment.
        return r.Status?.ToLowerInvariant() switch
        {
            "hot" or "critical" => "hot",
            "warm" => "warm",
            "ok" => local == "normal" ? "normal" : "warm",
            _ => local,
        };
    }

    /// <summary>Judgment Jalvarex makes itself, for when the monitor has not classified the reading.</summary>
    static string LocalVerdict(Reading r, double? cpuLoad)
    {
        // The reading's own limits come before the group tables. Being within 2 degrees of its
        // critical level is hot, for example 98 against a critical of 100. So is reaching its
        // warning level, whatever the group.
        if (r.Critical is { } crit && r.Celsius >= crit - 2) return "hot";
        if (r.Warning is { } warn && r.Celsius >= warn) return "hot";

        var c = r.Celsius;
        // These are hot and warm cut-offs per group. The CPU uses a stricter table when the load
        // is under 25 %: 70 degrees at 10 % load is warm, while 70 at 50 % load, or with no load
        // known, is normal.
        return r.Group switch
        {
            // A hot CPU at idle is unusual; at load it is what a laptop does.
            "cpu" => cpuLoad is { } l && l < 25 ? (c >= 75 ? "hot" : c >= 60 ? "warm" : "normal") :
                     c >= 90 ? "hot" : c >= 82 ? "warm" : "normal",
            "gpu" => c >= 88 ? "hot" : c >= 80 ? "warm" : "normal",
            "storage" => c >= 70 ? "hot" : c >= 55 ? "warm" : "normal",
            "battery" => c >= 45 ? "hot" : c >= 38 ? "warm" : "normal",
            "memory" => c >= 85 ? "hot" : c >= 70 ? "warm" : "normal",
            _ => c >= 85 ? "hot" : c >= 70 ? "warm" : "normal",
        };
    }

    /// <summary>
    /// Turns a verdict into the phrase used by Part's plain lead. CPU phrases mention the load only
    /// when it is known. The idle wording applies only below 25 % load, matching LocalVerdict's
    /// idle table.
    /// </summary>
    static string VerdictText(string verdict, string group, double? cpuLoad) => verdict switch
    {
        "hot" when group == "cpu" && cpuLoad is { } l => $"too hot at {Fmt.Pct(l)} load",
        "hot" => "hotter than it should be",
        "warm" when group == "cpu" && cpuLoad is { } l && l < 25 => "warmer than usual at idle",
        "warm" => "warm but acceptable",
        _ when group == "cpu" && cpuLoad is { } l => $"normal at {Fmt.Pct(l)} load",
        _ => "normal",
    };

    internal static string Span(double seconds)
    {
        // Rounds to whole seconds with a floor of 1, so 0.3 seconds reads "1 second".
        var s = Math.Max(1, (int)Math.Round(seconds));
        if (s < 60) return s == 1 ? "1 second" : $"{s} seconds";
        // Minutes are rounded from the rounded seconds using Math.Round's default
        // round-half-to-even rule. So 90 seconds gives 2 minutes, but 150 seconds also gives 2,
        // not 3.
        var m = (int)Math.Round(s / 60.0);
        if (m < 60) return m == 1 ? "1 minute" : $"{m} minutes";
        // Hours are rounded from the already rounded minutes, so 5,400 seconds is 90 minutes and
        // reads "2 hours".
        var h = (int)Math.Round(m / 60.0);
        return h == 1 ? "1 hour" : $"{h} hours";
    }

    /// <summary>
    /// Maps a part group to the source ids whose availability explains that part. WhyMissing and
    /// NotAvailable's admin check both use it, and groups without entries never match a source.
    /// </summary>
    static string[] SourceIds(string group) => group switch
    {
        "cpu" => new[] { "acpi", "acpi-trips", "cpu-throttle" },
        "gpu" => new[] { "gpu-driver", "gpu-nvml", "gpu-adl" },
        "storage" => new[] { "drives", "drive-reliability" },
        "battery" => new[] { "battery" },
        _ => Array.Empty<string>(),
    };

    /// <summary>Why a part's temperature is not being read, in the user's words, from the
    /// diagnosis the page already gives rather than from invented causes.</summary>
    static string? WhyMissing(CopilotFacts f, string group)
    {
        var thermal = f.Thermal;
        // Returns null when there are no thermal facts, so callers fall back to a generic wording.
        if (thermal is null) return null;

        // The first choice is the reason of a sensor in the same group. The second is an
        // unavailable source among that group's ids that has a reason, returned as "name: reason".
        var own = (thermal.Sensors ?? Array.Empty<FactThermalSensor>()).Where(s => s.Group == group && !string.IsNullOrWhiteSpace(s.Reason))
            .Select(s => s.Reason!).FirstOrDefault();
        if (own is not null) return own;

        var ids = SourceIds(group);
        var src = (thermal.Sources ?? Array.Empty<FactThermalSource>()).FirstOrDefault(s => ids.Contains(s.Id) && !s.Available && !string.IsNullOrWhiteSpace(s.Reason));
        if (src is not null) return $"{src.Name}: {src.Reason}";

        // The last step applies to the CPU only: the first monitor note that mentions "CPU" in any
        // case. For any other group the result is null here.
        return thermal.Notes?.FirstOrDefault(n => group == "cpu" && n.Contains("CPU", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True if a source is missing only because the app is not elevated, in which case
    /// relaunching as administrator is the one fix Jalvarex can offer.</summary>
    static bool NeedsAdmin(CopilotFacts f)
        => f.Thermal?.Sources?.Any(s => s.NeedsElevation && !s.Available) == true;

    static void NotAvailable(SkillRequest req, Draft d, string label, string group, string guideId)
    {
        var f = req.Facts;
        var why = WhyMissing(f, group);

        // There are three lead cases. With nothing read at all, it says the sensors could not be
        // read. A battery with no diagnosis gets a general explanation instead of "cannot see".
        // Otherwise it says the temperature cannot be seen and adds the diagnosis's first
        // sentence, cut to 170 characters.
        if (f.Thermal is null && f.Snapshot is null)
            d.Lead($"I could not read the temperature sensors just now, so I cannot give you a {label} temperature.");
        else if (group == "battery" && why is null)
            d.Lead($"**Your battery does not report a temperature.** Most batteries do not, and Windows only shows one when the battery and firmware provide it.");
        else
            d.Lead($"**I cannot see a {label} temperature on this PC.**" + (why is null ? "" : " " + Fmt.FirstSentence(why, 170)));

        // CPU cores are the one part Windows genuinely does not expose, so say that plainly rather
        // than letting it look like a Jalvarex limitation.
        if (group == "cpu" && f.Thermal is not null)
            d.P("Per-core CPU temperatures need a kernel driver that reads the processor directly; CydeLix does not install one. The BIOS or UEFI screen and the PC maker's own app show them.", 60);

        // Unlike NeedsAdmin, this counts only elevation-blocked sources that belong to the asked
        // part. A blocked GPU driver source therefore does not prompt a restart on a CPU question.
        var partNeedsAdmin = f.Thermal?.Sources?.Any(s => s.NeedsElevation && !s.Available && SourceIds(group).Contains(s.Id)) == true;
        if (partNeedsAdmin && !req.IsElevated)
        {
            d.P("The sensors for this part are only readable with administrator rights.", 55);
            d.Action("Reopen CydeLix as administrator", "app.restartElevated", new(), RiskTier.Safe);
        }

        // Uses the guide's direct answer, else the first sentence of its explanation up to 200
        // characters. A missing guide adds no paragraph, but the source line still names
        // "Temperatures".
        var guide = Topics.Find(guideId);
        if (guide?.Direct is not null) d.P(guide.Direct, 45);
        else if (guide is not null) d.P(Fmt.FirstSentence(guide.Explanation, 200), 45);

        d.P($"See every source and why it is or is not available on the {Link("Temperatures page")}.", 25);
        d.Source("Support guide: " + (Topics.Find(guideId)?.Title ?? "Temperatures"));
    }

    static void Part(SkillRequest req, Draft d, string group, string label, string guideId)
    {
        var f = req.Facts;
        // The normalized question is only matched against keyword patterns. It never appears in
        // the reply.
        var ask = req.Normalized();
        // Sorting hottest first means that, without a better choice, the primary reading is the
        // part's hottest sensor.
        var readings = Readings(f).Where(r => r.Group == group).OrderByDescending(r => r.Celsius).ToList();

        // For the GPU, prefer the core sensor over the memory one when asked "what is my GPU temperature".
        var primary = group == "gpu"
            ? readings.FirstOrDefault(r => !Regex.IsMatch(r.Name, @"hot\s?spot|junction|memory", RegexOptions.IgnoreCase))
              ?? readings.FirstOrDefault()
            : readings.FirstOrDefault();

        // With no reading for the group, the whole reply is NotAvailable's text plus three
        // follow-ups.
        if (primary is null)
        {
            NotAvailable(req, d, label, group, guideId);
            d.Follow("Which temperature sensors do I have?", "Why is my PC hot?", "Run a checkup");
            return;
        }

        // The CPU load comes from the live snapshot. It is null without one, and LocalVerdict then
        // uses the under-load thresholds.
        var cpuLoad = f.Snapshot?.Cpu?.TotalPercent;

        // Only the CPU is judged with load. Other groups get null, so their thresholds and phrases
        // ignore it.
        var verdict = Verdict(primary, group == "cpu" ? cpuLoad : null);
        var verdictText = VerdictText(verdict, group, group == "cpu" ? cpuLoad : null);

        // Whole-word keyword tests choose one of three lead styles. A worry word wins over a
        // reassurance word, so "is 70 fine or too hot" is answered as a too-hot question.
        var judgeHot = Regex.IsMatch(ask, @"\b(?:too hot|too high|too warm|overheating|overheat|dangerous|danger|bad|worry|worried|problem|swollen|bulging|burning)\b");
        var judgeOk = !judgeHot && Regex.IsMatch(ask, @"\b(?:normal|ok|okay|fine|safe|good|healthy|cool)\b");

        // For drives, the device's hardware name is shown when present, otherwise the sensor name.
        var hardware = group == "storage" && !string.IsNullOrEmpty(primary.Hardware) ? primary.Hardware! : primary.Name;
        var degrees = Fmt.Temp(primary.Celsius);

        // Each question style answers the verdict directly. Asked "too hot?" with a warm verdict,
        // the lead is "Not yet, but it is warm". Asked "is it normal?" with a hot verdict, it is
        // "No, ... is too hot". With no judging word, the plain lead appends VerdictText.
        var lead = judgeHot
            ? verdict == "normal" ? $"**No, {degrees} is not too hot** for your {label}"
            : verdict == "warm" ? $"**Not yet, but it is warm:** {degrees} on your {label}"
            : $"**Yes, {degrees} is too hot** for your {label}"
            : judgeOk
                ? verdict == "normal" ? $"**Yes, {degrees} is normal** for your {label}"
                : verdict == "warm" ? $"**It is on the warm side:** {degrees} on your {label}"
                : $"**No, {degrees} is too hot** for your {label}"
                : $"**Your {label} is at {degrees}**, which is {verdictText}";

        // An unverified reading states its own caveat.
        if (primary.Unverified)
        {
            // An unverified primary replaces the built lead entirely. No yes-or-no judgment about
            // the temperature is given for it.
            d.Lead($"**The only {label} reading is {degrees}, but I cannot trust it yet** ({hardware}): it comes from a firmware zone that has not moved since CydeLix started watching, and such zones are sometimes fixed numbers.",
                $"**{degrees} on {hardware}, not yet verified:** the firmware zone has not moved, so it may not be live.");
        }
        else
        {
            // The load suffix is added only for the judged styles, because the plain style's
            // VerdictText already names the CPU load when it is known.
            d.Lead(lead + (group == "cpu" && (judgeHot || judgeOk) && cpuLoad is { } l ? $" at {Fmt.Pct(l)} load" : "") + $" ({hardware}).",
                $"{lead}, reading {primary.Name}.");
        }

        if (group == "gpu")
        {
            // Hotspot and memory sensors are searched among all readings of the group, so they are
            // reported beside the core whenever they exist.
            var hot = readings.FirstOrDefault(r => Regex.IsMatch(r.Name, @"hot\s?spot|junction", RegexOptions.IgnoreCase));
            var mem = readings.FirstOrDefault(r => Regex.IsMatch(r.Name, @"memory", RegexOptions.IgnoreCase));
            var extra = new List<string>();
            // The gap is the hotspot minus the primary reading: a 95-degree hotspot over a
            // 78-degree core reads 17 above.
            if (hot is not null) extra.Add($"hotspot {Fmt.Temp(hot.Celsius)} ({Fmt.Temp(hot.Celsius - primary.Celsius)} above the core, normal up to about 20)");
            if (mem is not null) extra.Add($"memory {Fmt.Temp(mem.Celsius)}");
            // The fallback sentence about unread sensors is written whenever neither a hotspot nor
            // a memory sensor is found.
            if (extra.Count > 0) d.P($"The card also reports {string.Join(" and ", extra)}.", 65);
            else d.P("CydeLix reads only the core temperature of this card: the hotspot is not read, and the memory temperature is read only on NVIDIA cards.", 40);
        }
        else if (group == "storage")
        {
            // Lists up to four drives. Each shows its own warning level and, only when a warning
            // exists, its critical level. The heading appears only for two or more drives.
            d.List(readings.Take(4).Select(r => $"**{(!string.IsNullOrEmpty(r.Hardware) ? r.Hardware : r.Name)}** — {Fmt.Temp(r.Celsius)}" +
                (r.Warning is { } w ? $" (its own warning level is {Fmt.Temp(w)}" + (r.Critical is { } cr ? $", critical {Fmt.Temp(cr)}" : "") + ")" : "")),
                70, 2, readings.Count > 1 ? "Your drives:" : null);
        }
        else if (group == "cpu")
        {
            // This fires when the source names ACPI or the sensor name contains "zone", so the
            // user learns the value is a firmware zone rather than a core.
            if ((primary.Source.Contains("ACPI", StringComparison.OrdinalIgnoreCase) || primary.Name.Contains("zone", StringComparison.OrdinalIgnoreCase)))
                d.P($"This is a reading from the {primary.Source} ({primary.Name}): the firmware's own zone, which is coarser than the hottest core and can differ by 10 to 20 degrees.", 66);
        }

        // Storage and GPU already wrote their own lists. Only the CPU, battery and other groups
        // get this list of up to three sensors, and only when more than one exists.
        if (group != "storage" && readings.Count > 1 && group != "gpu")
            d.List(readings.Take(3).Select(r => $"**{r.Name}** — {Fmt.Temp(r.Celsius)}"), 55, 2);

        var th = f.Thermal?.Throttling;
        // The throttling note needs both the throttling facts and ThrottleOf placing a reason with
        // the processor. A reason from a non-CPU firmware zone therefore does not trigger it.
        if (group == "cpu" && th is not null && ThrottleOf(f).Cpu)
            d.P($"**The processor is being held back by heat or power right now**{(th.CpuLimitPercent is { } lim ? $" (limited to {Fmt.Pct(lim)} of full speed)" : "")}.", 80);

        // The peak is shown only when the recorded maximum is more than 3 degrees above the
        // current value: 74 over a current 70 is shown, 73 is not.
        if (primary.Max is { } peak && peak > primary.Celsius + 3)
            d.P($"The highest it has reached since CydeLix started is {Fmt.Temp(peak)}.", 40);

        var topic = Topics.Find(guideId);
        if (topic is not null) d.P(topic.Direct ?? Fmt.FirstSentence(topic.Explanation, 200), verdict == "normal" ? 50 : 60);

        // Advice is given only for a verified verdict that is not normal. Battery and "other"
        // readings share the last advice line.
        if (verdict != "normal" && !primary.Unverified)
            d.P(group switch
            {
                "cpu" => "Check what is loading the CPU, clean dust from the vents and fans, and on a laptop use a hard flat surface.",
                "gpu" => "Check the card's fans spin up under load, clear the case's airflow, and cap the frame rate if it stays hot.",
                "storage" => "Give the drive airflow or a heatsink, and back it up if it also reports errors.",
                _ => "Let it cool, keep it off soft surfaces, and stop using it if the case swells or smells hot.",
            }, 58);

        // A verified hot reading gets a checkup to run.
        if (verdict == "hot" && !primary.Unverified)
            d.Action("Run a checkup", "copilot.checkup", new(), RiskTier.Safe);

        d.P($"Every sensor, with its source, is on the {Link("Temperatures page")}.", 25);
        d.Source("Support guide: " + (topic?.Title ?? "Temperatures"));
        // CPU answers point on to throttling; other parts point back to the CPU temperature.
        d.Follow(group == "cpu" ? "Is my PC thermal throttling?" : "What is my CPU temperature?",
            "Which temperature sensors do I have?", "How do temperature alerts work?");
    }

    // ---------- throttling ----------

    /// <summary>What is actually slowing the machine, grouped so Jalvarex never implies the GPU is at
    /// fault when the move belongs to the CPU, and says plainly when it is something else.</summary>
    internal sealed record ThrottleInfo(bool Cpu, bool Gpu, bool Other,
        string[] CpuReasons, string[] GpuReasons, string[] OtherReasons);

    /// <summary>Groups the monitor's own throttle reasons by part. An ACPI zone reason counts for the
    /// processor only when that zone is a CPU sensor. A GPU sensor's own throttle marker counts for
    /// the GPU.</summary>
    internal static ThrottleInfo ThrottleOf(CopilotFacts f)
    {
        // Missing thermal facts give empty reasons and sensors, so every flag comes out false and
        // every array empty.
        var th = f.Thermal?.Throttling;
        var sensors = f.Thermal?.Sensors ?? Array.Empty<FactThermalSensor>();
        var cpu = new List<string>();
        var gpu = new List<string>();
        var other = new List<string>();

        foreach (var r in th?.Reasons ?? Array.Empty<string>())
        {
            // Reasons are classified by their opening text, ignoring case: "Processor:" belongs to
            // the CPU, and anything starting "GPU" belongs to the GPU.
            if (r.StartsWith("Processor:", StringComparison.OrdinalIgnoreCase)) cpu.Add(r);
            else if (r.StartsWith("GPU", StringComparison.OrdinalIgnoreCase)) gpu.Add(r);
            else
            {
                // A reason such as "ACPI zone Z1 ..." counts for the CPU only when a CPU-group
                // sensor has the id "acpi:Z1", compared without case. Otherwise it goes to the
                // other bucket.
                var zone = Regex.Match(r, @"^ACPI zone (\S+)");
                if (zone.Success && sensors.Any(s => s.Group == "cpu" && string.Equals(s.Id, $"acpi:{zone.Groups[1].Value}", StringComparison.OrdinalIgnoreCase)))
                    cpu.Add(r);
                else other.Add(r);
            }
        }

        // A GPU sensor extra labelled exactly "Thermal throttle" marks the GPU as throttling, even
        // when no reason text mentions the GPU.
        var gpuFlag = sensors.Any(s => s.Group == "gpu" && (s.Extra?.Any(e => e.Label == "Thermal throttle") ?? false));
        // When the monitor reports throttling as active but gives no reason and no GPU flag, Other
        // is set so the active state is not lost.
        var otherActive = th is { Active: true } && cpu.Count + gpu.Count + other.Count == 0 && !gpuFlag;
        return new(cpu.Count > 0, gpu.Count > 0 || gpuFlag, other.Count > 0 || otherActive,
            cpu.ToArray(), gpu.ToArray(), other.ToArray());
    }

    /// <summary>The processor's own speed limit as a short phrase, or why it cannot be read.</summary>
    static string LimitPhrase(CopilotFacts f, FactThermalThrottling th, out bool readable)
    {
        // readable is false only when a "cpu-throttle" source exists and is unavailable. Having no
        // such source at all still counts as readable.
        var cpu = f.Thermal?.Sources?.FirstOrDefault(s => s.Id == "cpu-throttle");
        readable = cpu is not { Available: false };
        if (!readable) return "the processor's speed limit cannot be read on this PC";
        // A readable limit with no percentage is worded as 100 %, meaning the processor is not
        // limited.
        return th.CpuLimitPercent is { } lim ? $"the processor's speed limit reads {Fmt.Pct(lim)}" : "the processor's speed limit reads 100 %";
    }

    /// <summary>
    /// Answers from ThrottleOf's flags first and falls back to temperatures only when no part is
    /// flagged.
    /// </summary>
    static void Throttle(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var th = f.Thermal?.Throttling;
        var readings = Readings(f);
        // The CPU reading skips unverified sensors, so a fixed firmware value cannot suggest
        // throttling. The GPU reading skips memory and hotspot sensors and takes the hottest
        // remaining one.
        var cpuSens = readings.Where(r => r.Group == "cpu" && !r.Unverified).OrderByDescending(r => r.Celsius).FirstOrDefault();
        var gpuSens = readings.Where(r => r.Group == "gpu" && !Regex.IsMatch(r.Name, @"memory|hot\s?spot|junction", RegexOptions.IgnoreCase))
            .OrderByDescending(r => r.Celsius).FirstOrDefault();

        // The early exit happens only when there is neither throttling data nor any usable CPU or
        // GPU reading.
        if (th is null && cpuSens is null && gpuSens is null)
        {
            d.Lead("I could not read the processor's speed limit or any temperature just now, so I cannot say whether anything is throttling.");
            d.P(Topics.Find("thermal-throttling")?.Direct ?? "Throttling is a processor slowing itself down to cool off.", 55);
            d.P($"The {Link("Temperatures page")} shows it as soon as the sensors answer.", 25);
            d.Follow("What is my CPU temperature?", "What is my GPU temperature?", "How do I cool down my PC?");
            return;
        }

        var ti = ThrottleOf(f);
        var ask = req.Normalized();
        // "Is my GPU throttling?" is answered about the GPU first.
        var gpuAsked = Regex.IsMatch(ask, @"\b(?:gpu|graphics|video card|geforce|radeon|nvidia)\b") && !Regex.IsMatch(ask, @"\b(?:cpu|processor)\b");
        // With no throttling facts, limitReadable stays true and limitText stays empty. Every
        // later use of limitText sits behind a check that those facts exist.
        var limitReadable = true;
        var limitText = th is null ? "" : LimitPhrase(f, th, out limitReadable);

        // The branch order decides the answer: a GPU question with a GPU flag, then any CPU flag,
        // then a GPU flag alone, then other reasons, then a GPU question judged by temperature,
        // then the processor limit, then temperature only.
        if (gpuAsked && ti.Gpu)
        {
            d.Lead("**Yes, the graphics card is slowing down to stay cool right now**, according to its driver.",
                "**The GPU is throttling:** its driver reports it is slowing down to stay cool.");
            if (gpuSens is not null) d.P($"The GPU core is at {Fmt.Temp(gpuSens.Celsius)}.", 60);
        }
        else if (ti.Cpu)
        {
            // The limit percentage is added only when the monitor reported one.
            d.Lead($"**Yes, the processor is being held back right now**{(th?.CpuLimitPercent is { } lim ? $", limited to {Fmt.Pct(lim)} of its full speed" : "")}.",
                $"**The processor is throttling:** Windows reports it is limited{(th?.CpuLimitPercent is { } lim2 ? $" to {Fmt.Pct(lim2)} of full speed" : "")}.");
            // Up to four CPU reasons are listed exactly as the monitor wrote them.
            d.List(ti.CpuReasons.Take(4).Select(r => r), 70, 1, "What the processor reports:");
            if (ti.Gpu) d.P("The graphics card also reports it is slowing down to stay cool.", 62);
        }
        else if (ti.Gpu)
        {
            d.Lead("**Yes, the graphics card is slowing down to stay cool right now**, according to its driver.",
                "**The GPU is throttling:** its driver reports it is slowing down to stay cool.");
            // When there are no throttling facts, this sentence is skipped instead of printing an
            // empty limit phrase.
            if (th is not null) d.P($"The processor itself is not flagged as throttling; {limitText}.", 60);
        }
        else if (ti.Other)
        {
            d.Lead("**A firmware thermal zone reports it is limiting performance,** but it is not the processor's own speed limit.",
                "**A firmware zone reports a limit** that is not the processor's own.");
            d.List(ti.OtherReasons.Take(4).Select(r => r), 70, 1, "What the firmware reports:");
        }
        else if (gpuAsked && gpuSens is not null)
        {
            // No driver flag: judge by the card's temperature.
            d.Lead(gpuSens.Celsius >= 83
                ? "**Possibly:** the GPU is at " + Fmt.Temp(gpuSens.Celsius) + ", where many graphics cards begin to ease off, though its driver does not flag throttling."
                : "**No sign of it:** the GPU is at " + Fmt.Temp(gpuSens.Celsius) + ", below the low 80s where graphics cards begin to ease off, and its driver does not flag throttling.",
                $"**GPU {Fmt.Temp(gpuSens.Celsius)}:** {(gpuSens.Celsius >= 83 ? "in the range where graphics cards slow down" : "comfortably below where graphics cards slow down")}.");
            if (th is not null) d.P($"For the processor, {limitText}.", 60);
        }
        else if (th is not null)
        {
            // No throttling flag: weigh the actual limit and the sensors rather than inventing a cause.
            var hot = cpuSens is { Celsius: >= 90 } || gpuSens is { Celsius: >= 85 };
            // With no flag, a readable limit below 100 % is explained as a power or policy limit.
            // A 60 % limit leads with "limited to 60 %" even while every sensor is cool. Only
            // after that does the hot test apply: CPU at 90 or more, or GPU at 85 or more.
            if (limitReadable && th.CpuLimitPercent is { } pct && pct < 100)
                d.Lead($"**Not by heat, but the processor is limited to {Fmt.Pct(pct)} of its full speed.** Windows raises no thermal flag, so this is a power or policy limit (battery saver, a power plan or a power cap), not overheating.",
                    $"**The processor is limited to {Fmt.Pct(pct)}**, by power or policy rather than heat.");
            else if (hot)
                d.Lead($"**Not by the processor's own limit, but something is close:** {limitText} while a sensor is very hot.");
            else if (!limitReadable)
                d.Lead($"**I cannot tell from the processor's limit,** because {limitText}, but no sensor I can read is near its limit.",
                    "**No sign of throttling in the sensors I can read.**");
            else
                d.Lead($"**No, not right now:** {limitText} and no sensor is near its limit.",
                    "**No sign of throttling at this moment.**");
        }
        else
        {
            // This is reached when there are no throttling facts but a CPU or GPU reading exists,
            // so the rows below carry the answer.
            d.Lead("**I cannot read the processor's speed limit on this PC**, so I judge only by temperature.");
        }

        // The CPU row uses three bands: 95 and up is "at", 90 up to 95 is "close to", and below 90
        // is "well below". The GPU row uses 83, the same cut-off the temperature-only GPU lead
        // used.
        var rows = new List<string>();
        if (cpuSens is not null) rows.Add($"**CPU {Fmt.Temp(cpuSens.Celsius)}** ({cpuSens.Name}){(cpuSens.Celsius >= 95 ? ", at the point where a processor slows itself" : cpuSens.Celsius >= 90 ? ", close to the point where a processor slows itself" : ", well below the point where a processor slows itself")}");
        if (gpuSens is not null) rows.Add($"**GPU {Fmt.Temp(gpuSens.Celsius)}** ({gpuSens.Name}){(gpuSens.Celsius >= 83 ? ", where many graphics cards begin to ease off" : ", below where graphics cards ease off")}");
        if (rows.Count > 0) d.List(rows, 65, 1);

        d.P("This is a snapshot: throttling shows when the PC is working hard, so ask again while the game or job runs. I read the processor's own limit, and the graphics card's throttle flag where its driver gives one.", 55);
        var guide = Topics.Find("thermal-throttling");
        if (guide is not null) d.P(guide.Direct ?? Fmt.FirstSentence(guide.Explanation, 180), 45);
        d.P($"The {Link("Temperatures page")} keeps a history of each sensor.", 25);
        d.Source("Support guide: Thermal throttling");
        d.Follow("What is my CPU temperature?", "How do I cool down my laptop?", "How do temperature alerts work?");
    }

    // ---------- sensors / fans / alerts / curve ----------

    static void Sensors(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var thermal = f.Thermal;

        if (thermal is null)
        {
            d.Lead("I could not read the temperature sensors just now.");
            d.P(Topics.Find("temperature-sensors")?.Direct ?? "Jalvarex reads only what Windows and the hardware report.", 55);
            d.P($"The {Link("Temperatures page")} lists every source and why it is or is not available.", 25);
            d.Follow("Why is my CPU temperature missing?", "Why is my PC hot?", "How do temperature alerts work?");
            return;
        }

        var readings = Readings(f);
        // Holds every unavailable source. It is empty when all sources are available or when the
        // facts list no sources.
        var unavailable = thermal.Sources?.Where(s => !s.Available).ToList() ?? new();
        var asked = req.Normalized();
        // A "CPU missing" question needs both a CPU word and a why-or-missing word. "What CPU
        // sensors are there" alone gets the general count lead.
        var cpuAsked = Regex.IsMatch(asked, @"\b(?:cpu|core|cores|package|processor)\b")
            && Regex.IsMatch(asked, @"\b(?:missing|not showing|no cpu|can not|cannot|why|where|not there|not available)\b");

        // This includes unverified readings, because here the point is only whether any CPU
        // reading exists.
        var cpuSens = readings.Where(r => r.Group == "cpu").OrderByDescending(r => r.Celsius).FirstOrDefault();
        // Distinct source strings are counted, so three sensors from one source count as one
        // source.
        if (cpuAsked)
            d.Lead(cpuSens is null
                ? "**No CPU temperature is reported on this PC.** Per-core and package temperatures need a kernel driver, which CydeLix does not install, and this PC's firmware exposes no CPU zone."
                : $"**Jalvarex can see one CPU reading, {cpuSens.Name} at {Fmt.Temp(cpuSens.Celsius)}, but not per-core or package temperatures.** Those need a kernel driver, which CydeLix does not install.");
        else
            d.Lead(readings.Count == 0
                ? "**No sensor on this PC is reporting a temperature right now.**"
                : $"**{Fmt.Count(readings.Count, "sensor reports", "sensors report")} a temperature on this PC**, from {Fmt.Count(readings.Select(r => r.Source).Distinct().Count(), "source")}" +
                  (unavailable.Count > 0 ? $"; {Fmt.Count(unavailable.Count, "other source is", "other sources are")} not available" : "") + ".");

        // The six hottest readings are listed with their sources.
        if (readings.Count > 0)
            d.List(readings.OrderByDescending(r => r.Celsius).Take(6).Select(r => $"**{r.Name}** — {Fmt.Temp(r.Celsius)} ({r.Source})"), 70, 2, "Reading now:");

        // Up to five unavailable sources are listed. Each shows its reason's first sentence, cut
        // to 110 characters, and a tag when it needs elevation.
        if (unavailable.Count > 0)
            d.List(unavailable.Take(5).Select(s => $"**{s.Name}** — {(string.IsNullOrWhiteSpace(s.Reason) ? "not available" : Fmt.FirstSentence(s.Reason!, 110))}" +
                (s.NeedsElevation ? " (needs administrator rights)" : "")), 62, 2, "Not available:");

        d.P("CPU core temperatures, fans and board sensors need a kernel driver; CydeLix does not install one, so they can be missing on any PC.", 55);
        // Here any elevation-blocked source offers the restart, not only one tied to a particular
        // part.
        if (NeedsAdmin(f) && !req.IsElevated)
            d.Action("Reopen CydeLix as administrator", "app.restartElevated", new(), RiskTier.Safe);
        d.P($"The {Link("Temperatures page")} has the full list.", 25);
        d.Source("Support guide: Where temperature readings come from");
        d.Follow("What is my CPU temperature?", "Is my PC thermal throttling?", "How do temperature alerts work?");
    }

    static void Fans(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // Fan speeds are not separate sensors here. They are taken from every sensor's extra
        // values whose label contains "fan" or "rpm" in any case, keeping the owning sensor's
        // name.
        var fans = (f.Thermal?.Sensors ?? Array.Empty<FactThermalSensor>())
            .SelectMany(s => (s.Extra ?? Array.Empty<FactThermalExtra>())
                .Where(e => Regex.IsMatch(e.Label, "fan|rpm", RegexOptions.IgnoreCase))
                .Select(e => (Sensor: s.Name, e.Label, e.Value)))
            .ToList();

        // With no thermal facts the list is necessarily empty. Testing that first keeps the reply
        // from claiming the PC reports no fans.
        if (f.Thermal is null)
            d.Lead("I could not read the sensors just now, so I cannot see any fan speeds.");
        else if (fans.Count == 0)
            d.Lead("**This PC does not report fan speeds to Windows**, so I cannot show them, and CydeLix does not control fans.");
        else
        {
            // The first three readings go inline in the lead and up to four more are listed, so at
            // most seven appear.
            d.Lead($"**{Fmt.Count(fans.Count, "fan reading is", "fan readings are")} available:** {string.Join("; ", fans.Take(3).Select(x => $"{x.Label} {x.Value}"))}.");
            if (fans.Count > 3)
                d.List(fans.Skip(3).Take(4).Select(x => $"**{x.Label}** ({x.Sensor}) — {x.Value}"), 55, 1);
        }

        d.P(Topics.Find("fan-speed")?.Direct ?? "Fan curves live in the BIOS or UEFI, the PC maker's app, or the graphics driver.", 60);

        // Fans respond to temperature, so offer the likely cause rather than fan advice in a void.
        var hottest = Readings(f).OrderByDescending(r => r.Celsius).FirstOrDefault();
        // Readings falls back to the snapshot when thermal facts are missing, so this context line
        // can still follow the "cannot read" lead.
        if (hottest is not null) d.P($"For context, the hottest sensor is {hottest.Name} at {Fmt.Temp(hottest.Celsius)}; fans follow heat.", 50);
        d.P($"See the sensors on the {Link("Temperatures page")}.", 25);
        d.Source("Support guide: Fans and fan speed");
        d.Follow("Why is my PC hot?", "How do I cool down my laptop?", "Which temperature sensors do I have?");
    }

    static void Alerts(SkillRequest req, Draft d)
    {
        // Sorted newest first, so index 0 is the latest alert. It stays null when the history
        // could not be read.
        var alerts = req.Facts.ThermalAlerts?.OrderByDescending(a => a.Utc).ToList();
        var s = req.Facts.ThermalSettings;

        // The branches test the original property. Once it is non-null, the sorted copy is
        // non-null too.
        if (req.Facts.ThermalAlerts is null)
        {
            d.Lead("I could not read the temperature alert history just now.");
            d.P($"The {Link("Temperatures page")} keeps the alert log.", 40);
        }
        else if (alerts.Count == 0)
        {
            // The switched-off wording and the turn-on action need settings that were read and say
            // disabled. Missing settings get the "nothing stayed hot" wording.
            d.Lead(s is { Enabled: false } ? "**No temperature alerts are recorded, and the alerts are switched off.**" :
                "**No temperature alerts are recorded:** nothing has stayed hot long enough to trigger one.");
            if (s is { Enabled: false })
                d.Action("Turn temperature alerts on", "thermal.settings.set", new BoolParams(true), RiskTier.Low);
        }
        else
        {
            var last = alerts[0];
            // There are two wordings of the latest alert. One is its message's first sentence, up
            // to 150 characters. The other is the alert count with the sensor and temperature.
            d.Lead(
                $"**The last temperature alert was {Fmt.Ago(last.Utc, req.Now)}:** " + Fmt.FirstSentence(last.Message, 150),
                $"**{Fmt.Count(alerts.Count, "alert")} on record; the latest was {Fmt.Ago(last.Utc, req.Now)}** ({last.SensorName} at {Fmt.Temp(last.Celsius)}).");

            // Up to four alerts are listed, each with how long it was sustained, worded by Span. A
            // critical tag is added when the severity equals "critical", ignoring case.
            d.List(alerts.Take(4).Select(a => $"**{a.SensorName}** {Fmt.Temp(a.Celsius)} for {Span(a.SustainedSeconds)}, {Fmt.Ago(a.Utc, req.Now)}" +
                (string.Equals(a.Severity, "critical", StringComparison.OrdinalIgnoreCase) ? " (critical)" : "")), 70, 2, "Recent alerts:");
        }

        // The note prints only when the assistant channel is explicitly false. Missing settings or
        // channels print nothing.
        if (s?.Channels is { Copilot: false })
            d.P("Jalvarex's inbox is off for temperature alerts, so they only reach Windows notifications and the Temperatures page.", 50);
        d.P($"The full log is on the {Link("Temperatures page")}.", 25);
        d.Source("Support guide: How Jalvarex's temperature alerts work");
        d.Follow("How do temperature alerts work?", "What are my temperature alert settings?", "Why is my PC hot?");
    }

    static void Curve(SkillRequest req, Draft d)
    {
        var s = req.Facts.ThermalSettings;
        var ask = req.Normalized();

        if (s is null)
        {
            d.Lead("I could not read the temperature alert settings just now.");
            d.P(Topics.Find("thermal-alert-curve")?.Direct ?? "Jalvarex warns when a sensor group stays at or above a temperature for a set time.", 60);
            d.P($"The alert settings are on the {Link("Temperatures page")}.", 25);
            d.Follow("How do temperature alerts work?", "Why did I not get a temperature warning?", "What is my CPU temperature?");
            return;
        }

        // Keyword groups read what the user wants. wantOff is cancelled by any wantLater word, so
        // "stop the nagging alerts" offers the Relaxed preset instead of switching alerts off.
        var wantSooner = Regex.IsMatch(ask, @"\b(?:sooner|earlier|stricter|strict|more sensitive|more often|lower temperature|too late|too few|never warn|did not warn|didn t warn)\b");
        var wantLater = Regex.IsMatch(ask, @"\b(?:later|less|relaxed|looser|too many|too often|annoying|constant|repeated|nagging|too sensitive|higher temperature)\b");
        var wantOff = Regex.IsMatch(ask, @"\b(?:turn off|disable|switch off|stop|silence|mute)\b") && !wantLater;
        var wantOn = Regex.IsMatch(ask, @"\b(?:turn on|enable|switch on|start)\b");

        // Lists the enabled channels in the order Windows, page, inbox. A channel is named only
        // when its flag is true; when none is, the lead says "nowhere yet".
        var where = SafetySkill.JoinAnd(new[] { s.Channels?.Windows == true ? "a Windows notification" : null,
            s.Channels?.InApp == true ? "the Temperatures page" : null, s.Channels?.Copilot == true ? "Jalvarex's inbox" : null }.Where(x => x is not null)!);

        d.Lead(
            s.Enabled ? $"**Temperature alerts are on with the {PresetLabel(s.Preset)} preset**, a {s.CooldownMinutes}-minute cooldown, delivered to {(where.Length == 0 ? "nowhere yet" : where)}."
                      : $"**Temperature alerts are switched off.** The {PresetLabel(s.Preset)} preset is saved and will apply when you turn them on.",
            $"**Alerts: {(s.Enabled ? "on" : "off")}, {PresetLabel(s.Preset)} preset, {s.CooldownMinutes}-minute cooldown.**");

        // Describe the curve for the sensor item the user mentioned, falling back to the CPU.
        var asked = Regex.IsMatch(ask, @"\bgpu|graphics\b") ? "gpu" : Regex.IsMatch(ask, @"\b(?:ssd|nvme|drive|disk|storage)\b") ? "storage" : Regex.IsMatch(ask, @"\bbattery\b") ? "battery" : "cpu";
        // Picks the curve whose target equals the asked group, ignoring case. No match, or a curve
        // with no points, skips the curve sentence.
        var curve = s.Curves?.FirstOrDefault(c => string.Equals(c.Target, asked, StringComparison.OrdinalIgnoreCase));
        if (curve is { Points.Length: > 0 })
        {
            // Points are sorted by temperature. An 80-degree, 2-minute point is listed before a
            // 90-degree, 10-second one, whatever order they were stored in.
            var pts = curve.Points.OrderBy(p => p.Celsius).Select(p => $"{Fmt.Temp(p.Celsius)} for {Span(p.Seconds)}");
            d.P($"The {(asked == "cpu" ? "CPU" : asked == "gpu" ? "GPU" : asked == "storage" ? "drive" : "battery")} curve: warn at {string.Join(" or ", pts)}" +
                (curve.CriticalCelsius is { } crit ? $", and at once at {Fmt.Temp(crit)}" : "") + ".", 68);
        }
        d.P(s.QuietWhileFullscreen ? "While a full-screen game or presentation runs, Windows notifications are held back; the alert is still logged." :
            "Windows notifications are not held back during full-screen games.", 45);

        // At most one preset or on-off action is offered. Relaxed wins over Strict, which wins
        // over turning off, which wins over turning on. Each one is skipped when the setting
        // already matches.
        if (wantLater && s.Preset != "relaxed")
            d.Action("Use the Relaxed alert preset", "thermal.settings.set", new StringParams("relaxed"), RiskTier.Low);
        else if (wantSooner && s.Preset != "strict")
            d.Action("Use the Strict alert preset", "thermal.settings.set", new StringParams("strict"), RiskTier.Low);
        else if (wantOff && s.Enabled)
            d.Action("Turn temperature alerts off", "thermal.settings.set", new BoolParams(false), RiskTier.Low);
        else if ((wantOn || !s.Enabled) && !s.Enabled)
        {
            // The turn-on action appears whenever alerts are off and no earlier branch fired,
            // whether or not the user asked to turn them on.
            if (!s.Enabled) d.Action("Turn temperature alerts on", "thermal.settings.set", new BoolParams(true), RiskTier.Low);
        }

        // The inbox action is offered only when alerts are on and the assistant channel is
        // explicitly off.
        if (s.Channels is { Copilot: false } && s.Enabled)
            d.Action("Also leave alerts in Jalvarex's inbox", "thermal.settings.set", new ChannelsParams(new(true), null, null), RiskTier.Low);

        var guide = Topics.Find("thermal-alert-curve");
        // Only the guide's direct answer is used here, not its explanation.
        if (guide is not null) d.P(guide.Direct ?? "", 50);
        d.P($"Edit curves per group or per sensor on the {Link("Temperatures page")}.", 25);
        d.Source("Support guide: How Jalvarex's temperature alerts work");
        d.Follow("What did the last temperature alert say?", "Why did I not get a warning while gaming?", "What is my CPU temperature?");
    }

    /// <summary>
    /// Maps stored preset ids to the names shown in leads. Any id outside the four known ones reads
    /// as "its own".
    /// </summary>
    static string PresetLabel(string p) => p switch { "relaxed" => "Relaxed", "strict" => "Strict", "balanced" => "Balanced", "custom" => "custom", _ => "its own" };
}

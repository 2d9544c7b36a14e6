/*
 * Answers battery and power-plan questions by matching the normalized request text against regexes
 * and writing the reply into a Draft: a lead with a short variant, weighted paragraphs, steps,
 * actions, a source and follow-ups. A request to switch plans returns early, explaining that the
 * plan changes only through a reversible gaming boost. A missing power snapshot also returns
 * early, with a fallback reply. Otherwise, wear or drain wording picks the lead, and the three
 * busiest user apps feed the text, the list items and an optional suspend action. A record also
 * groups one application's processes with their summed usage.
 */
#nullable disable
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Performance: grouped resource consumers, system CPU/memory, disks, GPU, battery/power and the
/// gaming-boost proposal.
/// </summary>
public sealed partial class PerformanceSkill : SkillBase
{
    /// <summary>
    /// Builds the whole reply in order: plan switch, missing power state, then the status report.
    /// Each early branch returns after adding its own source and follow-ups, so nothing later is
    /// added to that draft.
    /// </summary>
    private void Battery(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var power = f.Snapshot?.Power;
        var norm = req.Normalized();

        // "Switch to high performance / use balanced": an imperative about the PLAN is a
        // how-do-I action. Never a fabricated toggle: the app's reversible route is a boost,
        // so offer the Balanced boost when that is the switch that is wanted.
        bool planSwitch = (req.Ask.IsImperative
            || Regex.IsMatch(norm, @"\b(?:switch|change|set|use|enable|turn on|select|pick|choose|put)\b.*\b(?:high performance|ultimate|balanced|power saver|performance|efficiency|plan|mode)\b"));
        // The order of the tests decides the target, and the first pattern has no word boundaries,
        // so any "performance" wins. For example, "set balanced performance" gives High
        // performance, and "use ultimate plan" also maps to High performance.
        string target = Regex.IsMatch(norm, @"high performance|ultimate|best performance|performance") ? "High performance"
            : Regex.IsMatch(norm, @"power saver|efficiency|battery saver|energy saver") ? "Power saver"
            : Regex.IsMatch(norm, @"balanced") ? "Balanced"
            : null;
        var profiles = f.GameProfiles ?? Array.Empty<GameProfile>();

        // Both are needed: an imperative that names no recognizable plan falls through to the
        // ordinary power report below.
        if (planSwitch && target != null)
        {
            string cur = power?.Plan;
            // Only the first word of the target is compared, so "High", "Power" or "Balanced" must
            // appear in the current plan name. A current plan "Ultimate Performance" against
            // target High performance is not counted as already active.
            bool already = cur != null && cur.Contains(target.Split(' ')[0], StringComparison.OrdinalIgnoreCase);
            if (already)
                d.Lead($"You are already on **{cur}**{(power?.OnBattery == true ? " (on battery, so Windows still trims clocks)" : "")}.",
                    $"The {cur} plan is active now.");
            else if (target == "High performance")
                d.Lead($"I can't flip the Windows power plan by itself, but a **gaming boost** switches to High performance for you (and " +
                    $"back to {cur ?? "your usual plan"} when you end it), which is the reversible way to do it.",
                    "The plan switch is part of a boost: start one and Windows goes to High performance until you end it; outside a boost, Settings, System, Power owns the plan.");
            else
                d.Lead($"Power plans are Windows' own setting: Settings, System, Power & battery, Power mode picks **{target}** " +
                    $"in one click; CydeLix only changes the plan during a gaming boost.",
                    $"To go to {target}, use Settings, System, Power & battery; the current plan is {cur ?? "unknown"}.");

            // Only a High performance request that is not yet active gets the boost action, since
            // that is the plan a boost switches to.
            if (target == "High performance" && !already)
            {
                // Prefers a profile whose Id is "balanced". If none exists, it falls back to the
                // id "competitive" without checking that such a profile is present.
                string pid = profiles.FirstOrDefault(p => p.Id == "balanced")?.Id ?? "competitive";
                // The name is looked up for whichever id was chosen, defaulting to "Balanced" when
                // no profile matches it.
                string pname = profiles.FirstOrDefault(p => p.Id == pid)?.Name ?? "Balanced";
                d.Promote(d.Action($"Start a {pname} boost (switches to High performance, reverts when ended)", "gaming.boost", new { profileId = pid }, RiskTier.Low));
                d.P("High performance keeps clocks up all the time: faster in games, louder and hotter on the " +
                    "desktop, so Balanced is the better day-to-day plan.", 55);
            }
            d.Source("Support guide: Battery and power plans");
            d.Follow("What power plan am I on?", "Boost my PC for gaming", "Is my PC overheating?");
            return;
        }

        // Without a power snapshot, no plan or battery figures can be quoted, so only general
        // advice is given.
        if (power == null)
        {
            d.Lead("I could not read the power state just now.", "No power reading came back from the monitor this time.");
            d.P("The Dashboard shows the active power plan and whether you are on battery; Balanced is the right " +
                "day-to-day plan, High performance only for gaming on mains.", 60);
            d.Follow("What is using my CPU?", "Is my PC healthy?");
            return;
        }

        // A null or whitespace plan name reads as "an unknown plan" in every sentence below.
        string plan = string.IsNullOrWhiteSpace(power.Plan) ? "an unknown plan" : $"the **{power.Plan}** plan";

        // "dying" is in both the drain and worn patterns. Since worn is tested first, "my battery
        // is dying fast" takes the worn lead.
        bool drain = Regex.IsMatch(norm, @"\b(?:drain|drains|draining|dies|die|dying|last|lasts|lasting|fast|quickly|quick|hour|hours|minutes)\b");
        bool worn = Regex.IsMatch(norm, @"\b(?:broken|broke|dead|dying|worn|wear|bad|faulty|replace|replacement|health|capacity|new battery)\b");
        // What is ON and draining now: the most CPU-heavy apps off the full process list.
        var draining = (f.Processes ?? Array.Empty<FactProcess>()).Where(p => !p.IsSystem && !Protected(p) && p.CpuPercent > 3)
            .OrderByDescending(p => p.CpuPercent).Take(3).ToList();
        // The BatteryPercent pattern match shows a percentage only when the value is present and
        // the laptop is on battery.
        if (worn)
        {
            d.Lead($"**I cannot read battery wear from here**, so I cannot say whether it is worn out; the powercfg " +
                $"report below can. What I can see: you are {(!power.OnBattery ? "**plugged in**" : $"**on battery**{(power.BatteryPercent is double p ? $" at {p:0} %" : "")}")} " +
                $"on {plan}{(draining.Count > 0 ? $", and **{draining[0].Name}** is the busiest app at {Fmt.Pct(draining[0].CpuPercent)}" : ", with nothing busy in the background")}. " +
                $"An hour of runtime on a laptop more than three years old usually is the cell ageing; on a newer one, brightness and background apps are the first suspects.",
                $"Battery wear is not something I can read; the report below is. Right now: {(power.OnBattery ? "on battery" : "plugged in")}, {plan}{(draining.Count > 0 ? $", {draining[0].Name} busiest" : "")}.");
        }
        else if (drain)
        {
            // The drain lead names at most two of the busy apps inline, which is why the
            // background-apps paragraph is skipped when drain is set.
            d.Lead($"A battery drains fast for three usual reasons: the screen (brightness is the biggest lever), background " +
                $"apps burning CPU{(draining.Count > 0 ? $" ({string.Join(", ", draining.Take(2).Select(p => $"**{p.Name}** at {Fmt.Pct(p.CpuPercent)}"))} right now)" : "")}, and an ageing battery that simply holds less. " +
                $"You are {(!power.OnBattery ? "**plugged in**" : $"**on battery**{(power.BatteryPercent is double p ? $" at {p:0} %" : "")}")}, on {plan}.",
                $"Screen, background apps and cell age are the three drains; right now you are {(power.OnBattery ? "on battery" : "on mains")} with {plan}{(draining.Count > 0 ? $", and {draining[0].Name} is the busiest app" : "")}.");
        }
        else
            d.Lead(
                power.OnBattery
                    ? $"You are **on battery**{(power.BatteryPercent is double p ? $" at {p:0} %" : "")}, running {plan}."
                    : $"You are **plugged in**, running {plan}.",
                $"Power plan: {plan}; {(power.OnBattery ? "on battery" : "on mains power")}{(power.BatteryPercent is double q ? $" ({q:0} %)" : "")}.");

        // With drain and busy apps, neither paragraph is written, because the lead already named
        // them. With no busy apps, the screen-and-Wi-Fi note appears regardless of drain.
        if (draining.Count > 0 && !drain)
            d.P($"Background apps drawing power right now: {string.Join(", ", draining.Select(p => $"**{p.Name}** ({Fmt.Pct(p.CpuPercent)})"))}.", 70);
        else if (draining.Count == 0)
            d.P("Nothing is burning CPU in the background, so the screen and Wi-Fi are the main consumers.", 45);
        // Every busy app name goes to the list items, up to the three kept above.
        if (draining.Count > 0) d.ListItems.AddRange(draining.Select(p => p.Name));

        d.Steps(new[]
        {
            "Lower the screen brightness and turn off the keyboard backlight; the screen is the single biggest consumer.",
            "Close browsers with many tabs and pause sync clients (OneDrive, Dropbox) when you are on battery.",
            "Use the Balanced power mode day to day (Settings, System, Power & battery); High performance only on mains.",
        }, 55);
        // The plan-behaviour explanation is added only for plain status questions, not for drain
        // or wear ones.
        if (!drain && !worn)
            d.P(power.OnBattery
                ? "On battery Windows lowers clocks and dims the screen on purpose, which is why the laptop feels slower unplugged."
                : "When plugged in the plan decides the speed: Balanced idles down and speeds up on demand; High performance keeps the chip at full speed (louder, hotter). A gaming boost switches plans for you and switches back afterwards.", 45);
        // Wear questions get the stronger health-check wording with weight 80 and the extra true
        // argument; other questions get a weight of 30.
        d.P(worn
            ? "To check the battery's health: open a terminal as administrator and run powercfg /batteryreport; the report compares the design capacity with what the battery holds today. Under about 60 % of design capacity, a replacement is the fix."
            : "If you are comfortable with a command: an administrator terminal with powercfg /batteryreport writes a report showing the battery's design capacity against what it holds today.", worn ? 80 : 30, worn);
        // Because draining is sorted by CPU descending, this picks the heaviest app at 15 % or
        // more that is not a VM host. For example, with 40 % (VM host), 20 % and 5 %, the 20 % app
        // is offered.
        var bable = draining.FirstOrDefault(p => !Protected(p) && !IsVmHost(p.Name) && p.CpuPercent >= 15);
        // Suspending rather than killing keeps the app resumable, and it is marked Medium risk.
        if (bable != null) d.Action($"Pause {bable.Name} for now (resume any time)", "monitor.processAction", ProcessActionParams(bable, "suspend"), RiskTier.Medium);
        d.Source("Support guide: Battery and power plans");
        d.Follow("What is using my CPU?", "Is my PC overheating?", "What starts with Windows?");
    }

    /// <summary>
    /// Consumers of one application (root process plus helpers), with their summed resource use.
    /// </summary>
    private sealed record Group(string Name, List<FactProcess> Members, double Cpu, long Memory, double Io, double Gpu)
    {
        /// <summary>The earliest-started member (lowest PID on a tie).</summary>
        public FactProcess Root => Members.OrderBy(m => m.StartedUtc ?? DateTime.MaxValue).ThenBy(m => m.Pid).First();

        /// <summary>The member holding the most memory.</summary>
        public FactProcess Biggest => Members.OrderByDescending(m => m.MemoryBytes).First();

        /// <summary>
        /// Root and Biggest both end in First(), so a Group must hold at least one member. Root
        /// puts members without a start time last by using DateTime.MaxValue.
        /// </summary>
        public int Count => Members.Count;
    }
}

using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>Explains *why* a target is safe to remove, weighing age, who is using it, and how the file was tagged.</summary>
public static class ConfidenceScorer
{
    public readonly record struct Input(
        DateTime? LastWriteUtc,
        DateTime? CreationUtc,
        FileAttributes Attributes,
        string? RunningLockerName    // image name that currently has it open, if known
    );

    public readonly record struct Result(int Confidence, string Reason);

    /// <summary>
    /// The rule supplies the category's baseline; the evidence attached to this particular
    /// target moves it. A log directory someone just wrote to is not the same as one untouched
    /// for a year, and the dashboard should say so.
    /// </summary>
    public static Result Score(CleanRule rule, in Input input, DateTime nowUtc)
    {
        var score = rule.BaseConfidence;
        var notes = new List<string>(4) { rule.ItemNoun };

        // The newer of the two stamps is used, so a directory whose write time never moved still
        // counts as active if it was created recently, and a null pair skips the age adjustment
        // entirely.
        var stamp = Newest(input.LastWriteUtc, input.CreationUtc);
        if (stamp is { } when)
        {
            var age = nowUtc - when;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;   // clock skew on network shares
            // Under an hour costs 20, under a day costs 5, and only from seven days up does age
            // add anything: 7 days gives +5, 30 gives +10, 90 gives +15.
            if (age < TimeSpan.FromHours(1))
            {
                score -= 20;
                notes.Add("modified " + AgeText(age) + " ago");
            }
            else if (age < TimeSpan.FromDays(1)) { score -= 5; notes.Add(AgeText(age) + " old"); }
            else
            {
                if (age >= TimeSpan.FromDays(90)) score += 15;
                else if (age >= TimeSpan.FromDays(30)) score += 10;
                else if (age >= TimeSpan.FromDays(7)) score += 5;
                notes.Add(AgeText(age) + " old");
            }
        }

        // An empty owner name counts the same as an unknown one and leaves the score alone.
        if (!string.IsNullOrEmpty(input.RunningLockerName))
        {
            score -= 15;
            notes.Add(input.RunningLockerName + " is running");
        }

        var attr = input.Attributes;
        // System and hidden only cost points when the rule does not already expect them, while
        // read-only always costs 5.
        if (attr.HasFlag(FileAttributes.System) && !rule.ExpectSystem)
        {
            score -= 15;
            notes.Add("system attribute");
        }
        if (attr.HasFlag(FileAttributes.Hidden) && !rule.ExpectHidden)
        {
            score -= 5;
            notes.Add("hidden");
        }
        if (attr.HasFlag(FileAttributes.ReadOnly))
        {
            score -= 5;
            notes.Add("read-only");
        }

        // Penalties can stack below zero, e.g. a base of 30 less 20, 15 and 15 gives -20, which
        // the clamp reports as 0.
        return new(Math.Clamp(score, 0, 100), string.Join(" · ", notes));
    }

    /// <summary>
    /// The last sign of life. Most runtimes never set LastWriteTime on the directory when a
    /// file underneath changes, so a log that was appended to an hour ago still reports its
    /// creation date — and the scanner would call it untouched for years.
    /// </summary>
    public static DateTime? Newest(DateTime? a, DateTime? b)
        => a is null ? b : b is null ? a : a > b ? a : b;

    public static string AgeText(TimeSpan age)
    {
        if (age < TimeSpan.FromMinutes(1)) return "moments";
        if (age < TimeSpan.FromHours(1)) return Plural((int)age.TotalMinutes, "minute");
        if (age < TimeSpan.FromDays(1)) return Plural((int)age.TotalHours, "hour");
        if (age < TimeSpan.FromDays(60)) return Plural((int)age.TotalDays, "day");
        // 30.44 is the mean month length in days, so 45 days still reads "45 days" and 400 days
        // reads "13 months".
        if (age < TimeSpan.FromDays(730)) return Plural((int)(age.TotalDays / 30.44), "month");
        return Plural((int)(age.TotalDays / 365.25), "year");
    }

    /// <summary>
    /// Zero takes the plural form, as in "0 months".
    /// </summary>
    private static string Plural(int n, string unit) => n == 1 ? "1 " + unit : $"{n} {unit}s";
}

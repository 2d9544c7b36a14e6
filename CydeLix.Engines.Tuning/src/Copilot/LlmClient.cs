using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>The model's final reply: the prose to show, any whitelisted actions it wants staged,
/// and which provider answered.</summary>
public sealed record LlmReply(string Text, IReadOnlyList<SuggestedAction> Actions, string Model);

/// <summary>
/// Pulls <c>ACTION: &lt;id&gt;</c> requests out of a model reply and resolves them only against the
/// whitelist offered this turn — an unknown/unoffered id is dropped. In a complete reply, lines may trail
/// the prose or sit inline (mid-paragraph); both are detected and stripped. While streaming, whole
/// ACTION lines are stripped and a partial line that starts like one is held back.
/// </summary>
public static class LlmResponseParser
{
    // Whole-line declarations (the normal emission) and anywhere-inline ones; both capture the id.
    private static readonly Regex ActionLine = new(
        @"^\s*ACTION\s*:\s*([\w-]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex InlineAction = new(@"\bACTION\s*:\s*([\w-]+)", RegexOptions.Compiled);

    /// <summary>Splits a complete reply into its displayable prose and the validated actions it asked for (deduped, in order).</summary>
    public static (string Text, IReadOnlyList<SuggestedAction> Actions) Parse(string? content, IReadOnlyList<SuggestedAction> offered)
    {
        if (string.IsNullOrWhiteSpace(content))
            return ("", Array.Empty<SuggestedAction>());

        var ids = new List<string>();
        foreach (Match m in ActionLine.Matches(content)) ids.Add(m.Groups[1].Value);
        // Whole-line matches are removed first so the inline pass below only sees mid-paragraph
        // declarations. Multiline $ does not consume the newline, so blank lines are left behind.
        var stripped = ActionLine.Replace(content, "");
        foreach (Match m in InlineAction.Matches(stripped)) ids.Add(m.Groups[1].Value);
        stripped = InlineAction.Replace(stripped, "");

        var actions = new List<SuggestedAction>();
        // Ids are compared case-insensitively, so "clean-temp" and "CLEAN-TEMP" count once,
        // keeping first-seen order.
        foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Ids not offered this turn resolve to null and are dropped.
            var match = offered.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (match is not null && !actions.Contains(match)) actions.Add(match);
        }
        // Collapses the blank runs left by stripped lines, so three or more newlines become two.
        stripped = Regex.Replace(stripped.Trim(), @"\n{3,}", "\n\n");
        return (stripped, actions);
    }

    /// <summary>
    /// Drains a streaming buffer for display: completed lines release immediately with whole ACTION lines
    /// removed, while an in-progress partial that starts like "ACTION:" waits in the buffer so it is never
    /// flashed. On <paramref name="finished"/> the whole buffer is released with ACTION lines removed.
    /// What's released is gone from the buffer.
    /// </summary>
    public static string Release(StringBuilder pending, bool finished)
    {
        var buffered = pending.ToString();
        if (finished)
        {
            pending.Clear();
            // On the final call an unterminated last line still matches, because $ also matches at
            // the end of the string.
            return ActionLine.Replace(buffered, "");
        }
        var lastBreak = buffered.LastIndexOf('\n');
        // With no newline yet, the whole buffer is the partial and nothing counts as completed.
        var lines = lastBreak >= 0 ? buffered[..(lastBreak + 1)] : "";
        var partial = lastBreak < 0 ? buffered : buffered[(lastBreak + 1)..];
        var head = partial.TrimStart();
        // Holds back a partial that could still become an ACTION line: any prefix of "ACTION:"
        // ("AC", "action") or anything starting with "ACTION". So "  ACT" and "ACTION: clean"
        // wait, while "Act now" is released.
        var actionStarted = (head.Length > 0 &&
                             "ACTION:".StartsWith(head.Length >= 7 ? head[..7] : head, StringComparison.OrdinalIgnoreCase)) ||
                            head.StartsWith("ACTION", StringComparison.OrdinalIgnoreCase);
        var release = ActionLine.Replace(lines, "") + (actionStarted ? "" : partial);
        pending.Clear();
        // Only the held partial stays buffered, so later chunks append to it.
        if (actionStarted) pending.Append(partial);
        return release;
    }
}

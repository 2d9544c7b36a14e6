using System.Text.RegularExpressions;
using Messages = System.Collections.Generic.IReadOnlyList<string>;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// Splits a finished answer into the small chunks Neural streams, so the words appear at a
/// natural two-five word pace instead of landing as one block.
///
/// The chunks are slices of the original string (every character, punctuation and markup
/// included), which is what makes the transcript invariant hold: concatenating the chunks
/// always reproduces the original answer exactly.
/// </summary>
public static class Streamer
{
    public const int MinWords = 2;
    public const int MaxWords = 5;

    /// <summary>The per-chunk pace stays inside this band.</summary>
    public const int MinDelayMs = 18;
    public const int MaxDelayMs = 35;

    /// <summary>
    /// Long answers speed up so the whole reply still takes about this long: the cap on top
    /// of the 18–35 ms per-chunk pace.
    /// </summary>
    public const int MaxTotalMs = 3000;

    /// <summary>
    /// One streamed unit: markdown code, a bold run, a link, a number, or a word with its
    /// trailing whitespace. Everything else passes through untouched.
    /// </summary>
    private static readonly Regex Unit = new(
        @"`[^`\n]*`|\*\*[^*\n]{1,48}\*\*|\[[^\]\n]{1,60}\]\((?:route:)?[^)\n]{1,80}\)|\d[\d.,:]*(?:\s?(?:%|°\s?C|TB|GB|MB|KB|B|/s|ms|min|h|s|days?|weeks?|months?|years?|fps|x))?(?=[\s,.;:)!?]|$)|\S+|\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The chunks of an answer, in order. Concatenating them reproduces <paramref name="content"/>
    /// exactly. <paramref name="seed"/> fixes the 2-5 word grouping so a replayed answer streams
    /// the same way it did live.
    /// </summary>
    public static Messages Chunk(string content, int seed = 0)
    {
        if (string.IsNullOrEmpty(content))
        {
            return Array.Empty<string>();
        }
        // Seed 0 maps to 17 so the default still gives a fixed grouping.
        var rng = new Random(seed == 0 ? 17 : seed);
        var chunks = new List<string>();
        var cur = new System.Text.StringBuilder();
        var words = 0;
        // Random.Next has an exclusive upper bound, hence MaxWords + 1 to allow groups of 5.
        var group = rng.Next(MinWords, MaxWords + 1);
        var pos = 0;
        foreach (Match m in Unit.Matches(content))
        {
            if (m.Index > pos)
            {
                // Anything the pattern lets through untouched (a stray character, a line the
                // regex does not reach) stays with the chunk in progress.
                cur.Append(content, pos, m.Index - pos);
            }
            pos = m.Index + m.Length;
            var token = m.Value;
            cur.Append(token);
            if (!string.IsNullOrWhiteSpace(token))
            {
                words++;
            }
            // A blank-line break ends the chunk early so a paragraph never shares a chunk with the
            // next one.
            var paragraph = token.Contains("\n\n");
            if (words >= group || paragraph)
            {
                // A break with no words yet is appended to the previous chunk; with no previous
                // chunk it stays in progress for the next.
                if (words == 0 && chunks.Count > 0)
                {
                    // Whitespace runs inside a paragraph break add no separate dwell pause.
                    chunks[^1] += cur.ToString();
                    cur.Clear();
                }
                else if (words > 0)
                {
                    chunks.Add(cur.ToString());
                    cur.Clear();
                    words = 0;
                    group = rng.Next(MinWords, MaxWords + 1);
                }
            }
        }
        if (pos < content.Length)
        {
            cur.Append(content, pos, content.Length - pos);
        }
        if (cur.Length > 0)
        {
            // A trailing newline never becomes a chunk of its own: shipping it alone makes a
            // whole event (and a dwell pause) for nothing the reader sees.
            if (chunks.Count > 0 && string.IsNullOrWhiteSpace(cur.ToString()))
            {
                chunks[^1] += cur.ToString();
            }
            else
            {
                chunks.Add(cur.ToString());
            }
        }
        return chunks;
    }

    /// <summary>One chunk's dwell, within the 18-35 ms band, varied from the chunk's place.</summary>
    public static int DelayFor(int index, int seed) =>
        MinDelayMs + (Math.Abs((seed * 31) + (index * 7919)) % (MinDelayMs));

    /// <summary>A stable seed for one answer, so replaying it reproduces its grouping.</summary>
    public static int Seed(string id)
    {
        var h = 23;
        foreach (char c in id)
        {
            // Overflow wraps unchecked by default, so long ids still give a value.
            h = (h * 31) + c;
        }
        // Zero is avoided because Chunk treats seed 0 as the default.
        return h == 0 ? 1 : h;
    }

    /// <summary>
    /// Stream an answer: <paramref name="emit"/> is called once per chunk, in order, with
    /// 18-35 ms between chunks, and the concatenation of everything emitted is returned.
    ///
    /// <paramref name="ct"/> stops it between chunks and returns what was shown so far.
    /// <paramref name="delay"/> is injectable so the tests can run the pacing without real time.
    /// </summary>
    public static async Task<string> StreamAsync(
        string content,
        string messageId,
        Action<string> emit,
        Func<int, CancellationToken, Task>? delay,
        CancellationToken ct)
    {
        var seed = Seed(messageId);
        var chunks = Chunk(content, seed);
        var sb = new System.Text.StringBuilder();
        delay ??= (ms, token) => Task.Delay(ms, token);
        // The 18-35 ms dwell is fixed; a long answer keeps roughly 3 s by merging a few
        // chunks when the plan needs more dwells than that budget allows.
        var scale = chunks.Count > 1 ? Math.Min(1.0, MaxTotalMs / (chunks.Count * 26.5)) : 1.0;
        // With scale 0.57 this gives 15 ms per dwell; the floor of 1 ms keeps the divide below
        // nonzero.
        var per = Math.Max(1, (int)Math.Round(26.5 * scale));
        // 200 chunks at 15 ms allow 3000/15 = 200 dwells, so merge is 1; merging starts only when
        // per bottoms out at 1 ms past 3000 chunks.
        var merge = Math.Max(1, (int)Math.Ceiling(chunks.Count / (double)Math.Max(1, MaxTotalMs / per)));
        for (var i = 0; i < chunks.Count; i++)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }
            if (i > 0)
            {
                var dwell = scale >= 1.0 ? DelayFor(i, seed) : per;
                try
                {
                    await delay(dwell, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
            // Merged slices still concatenate in order, so the returned text equals what was
            // emitted.
            var slice = merge == 1 ? chunks[i] : string.Concat(chunks.Skip(i).Take(merge));
            emit(slice);
            sb.Append(slice);
            // Skips the chunks just sent as part of a merged slice.
            i += merge - 1;
        }
        return sb.ToString();
    }
}

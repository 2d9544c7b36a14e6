using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using CydeLix.App.Host;

namespace CydeLix.App.Update;

/// <summary>
/// Carries a <see cref="RelaunchPayload"/> through the applier's command line as the single
/// <c>--relaunch</c> value, and turns it back into the arguments of the relaunched program.
/// </summary>
internal static class RelaunchCodec
{
    public const string Hidden = "hidden";
    public const string Visible = "visible";

    private static readonly RelaunchPayload Default = new(Array.Empty<string>(), Visible, null);

    /// <summary>
    /// Base64url of the JSON form: one token with no spaces or quotes, and never starting with
    /// "--" (JSON starts with '{', which encodes to "ey"), so CommandLineOptions.Parse takes it as
    /// the switch's value unchanged.
    /// </summary>
    public static string Encode(RelaunchPayload payload) =>
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));

    /// <summary>
    /// Never throws: the applier decodes before it validates and again on its crash path, so a
    /// missing or damaged value gives a plain visible relaunch with no arguments.
    /// </summary>
    public static RelaunchPayload Decode(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return Default;
        try
        {
            var payload = JsonSerializer.Deserialize<RelaunchPayload>(Base64Url.DecodeFromChars(token.Trim()));
            if (payload is null) return Default;
            return new RelaunchPayload(
                (payload.Args ?? Array.Empty<string>()).Where(a => a is not null).ToArray(),
                payload.Strategy == Hidden ? Hidden : Visible,
                payload.Sid is { } sid && CommandLineOptions.IsSid(sid) ? sid.Trim() : null);
        }
        catch (Exception)
        {
            return Default;
        }
    }

    /// <summary>
    /// The relaunched program's arguments: the original ones, <c>--minimized</c> when it was in the
    /// tray, the version it was updated from or the reason the update failed, and the launching
    /// user's SID when the relaunch runs elevated, so it keeps that user's data.
    /// </summary>
    public static string[] BuildArguments(RelaunchPayload payload, string? updatedFrom, bool elevated, string? updateFailed)
    {
        var args = new List<string>(payload.Args);
        if (payload.Strategy == Hidden && !args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            args.Add("--minimized");
        if (!string.IsNullOrEmpty(updatedFrom))
            args.AddRange(["--updated-from", updatedFrom]);
        // CommandLineOptions.Parse keeps at most 300 characters of the reason.
        if (!string.IsNullOrWhiteSpace(updateFailed))
            args.AddRange(["--update-failed", updateFailed.Length <= 300 ? updateFailed : updateFailed[..300]]);
        if (elevated && payload.Sid is { } sid)
            args.AddRange(["--launched-by", sid]);
        return args.ToArray();
    }
}

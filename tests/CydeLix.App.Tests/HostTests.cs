using CydeLix.App.Host;

namespace CydeLix.App.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData(@"--analyze:D:\x", @"D:\x")]          // ':' splits name and value once
    [InlineData("--analyze|D:\\Data\"", @"D:\Data\")] // the shell's orphaned closing quote
    [InlineData("--analyze|D:", @"D:\")]              // a bare drive gets its root
    [InlineData("--analyze|--minimized", null)]       // a "--" token is never taken as a value
    public void Parse_reads_the_analyze_path_as_the_shell_delivers_it(string argv, string? expected) =>
        Assert.Equal(expected, CommandLineOptions.Parse(argv.Split('|')).AnalyzePath);

    [Fact]
    public void Forward_args_keep_the_user_switches_and_drop_the_transient_ones()
    {
        var o = CommandLineOptions.Parse(["/tray", "--from-elevation", "--launched-by", "S-1-5-21-1-2-3-1001",
            "--run-profile", " nightly ", "--analyze", @"C:\a b", "--updated-from", "1.2 3", "--bogus"]);

        Assert.True(o.IsHeadless);
        Assert.Equal("S-1-5-21-1-2-3-1001", o.LaunchedBySid);
        Assert.Null(o.UpdatedFrom);
        Assert.Equal(["--bogus"], o.Unknown);
        Assert.Equal(["--analyze", @"C:\a b", "--run-profile", "nightly", "--minimized"], o.ToForwardArgs());
    }

    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\my dir\", "\"C:\\my dir\\\\\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    public void Quote_follows_the_CommandLineToArgvW_rules(string arg, string expected) =>
        Assert.Equal(expected, CommandLineOptions.Quote(arg));
}

public class LaunchGateTests
{
    [Theory]
    [InlineData(false, false, true, 99, 0, false)]  // forwarded to the running instance
    [InlineData(false, false, false, 3, null, false)] // forward failed, the lock frees while waiting
    [InlineData(false, true, false, 99, 1, false)]  // headless: gives up without a message box
    [InlineData(false, false, false, 99, 1, true)]  // busy: the user is told
    [InlineData(true, false, true, 40, null, false)] // elevated relaunch never forwards, waits up to 50 tries
    [InlineData(true, true, true, 99, 1, true)]     // and always tells the user when it gives up
    public void Acquire_forwards_or_waits_for_the_lock(bool fromElevation, bool headless, bool forwardOk,
        int freeOnTry, int? expected, bool notified)
    {
        var options = new CommandLineOptions { FromElevation = fromElevation, RunProfileId = headless ? "p" : null };
        int tries = 0, sleeps = 0;
        bool forwarded = false;
        string? message = null;

        var result = LaunchGate.Acquire(options, () => tries++ == freeOnTry,
            _ => forwarded = forwardOk, _ => sleeps++, m => message = m);

        Assert.Equal(expected, result);
        Assert.Equal(notified, message is not null);
        Assert.False(fromElevation && forwarded);
        Assert.True(sleeps <= (fromElevation ? LaunchGate.FromElevationRetries : LaunchGate.DefaultRetries));
    }
}

public class BackgroundModeTests
{
    [Theory]
    [InlineData(true, false, true, false, BackgroundLevel.Tray)]
    [InlineData(true, true, false, false, BackgroundLevel.Minimized)]
    [InlineData(true, true, true, false, BackgroundLevel.Tray)]
    [InlineData(true, true, true, true, BackgroundLevel.Foreground)]  // work keeps it in front
    [InlineData(false, true, true, false, BackgroundLevel.Foreground)] // the setting is off
    public void Decide_follows_the_window_and_the_work(bool enabled, bool minimized, bool hidden, bool busy,
        BackgroundLevel expected) =>
        Assert.Equal(expected, BackgroundModeMachine.Decide(new BackgroundInputs(enabled, minimized, hidden, busy)));

    [Fact]
    public void A_level_is_applied_only_after_its_delay_and_left_when_the_window_returns()
    {
        var machine = new BackgroundModeMachine();
        Assert.Equal(BackgroundLevel.Minimized, machine.Evaluate(new(true, true, false, false)).StartDelay);
        // The same order while waiting does not restart the delay.
        Assert.True(machine.Evaluate(new(true, true, false, false)).IsNone);
        Assert.Equal(BackgroundLevel.Minimized, machine.DelayElapsed());

        // Hidden goes deeper without leaving first; shown again leaves what was applied.
        Assert.Equal(new BackgroundStep(false, false, BackgroundLevel.Tray), machine.Evaluate(new(true, false, true, false)));
        Assert.True(machine.Evaluate(new(true, false, false, false)).Leave);
        Assert.Equal(BackgroundLevel.Foreground, machine.Applied);
        Assert.Null(machine.DelayElapsed());
    }

    [Theory]
    [InlineData(0, 10_000, false, false)]   // no work seen yet
    [InlineData(7_000, 10_000, false, true)] // inside the quiet window
    [InlineData(6_000, 10_000, false, false)] // exactly 4 s later it is quiet
    [InlineData(0, 10_000, true, true)]     // a running job
    public void Busy_means_a_running_job_or_recent_work(long lastWork, long now, bool jobs, bool busy) =>
        Assert.Equal(busy, BackgroundActivity.IsBusy(lastWork, now, jobs));
}

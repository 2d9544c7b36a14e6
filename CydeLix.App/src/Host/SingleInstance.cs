using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using CydeLix.App.Native;
using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.App.Host;

/// <summary>
/// One CydeLix per Windows session: a session-local named mutex marks the running instance, and
/// a named pipe lets a second launch hand its arguments to it instead of opening another window.
/// </summary>
/// <remarks>
/// The mutex is owned by the thread that took it, so <see cref="TryAcquire"/>,
/// <see cref="Release"/> and <see cref="Dispose"/> run on the UI thread.
/// </remarks>
internal sealed class SingleInstance : IDisposable
{
    // "Local\" keeps the mutex per session, so an elevated relaunch in the same session sees it.
    private const string MutexName = @"Local\CydeLix.SingleInstance";
    private const int ConnectTimeoutMs = 2000;
    private const int ReplyTimeoutMs = 5000;
    private const int MaxMessageBytes = 64 * 1024;
    private const byte Ack = 1;
    private const int SecurityMandatoryHighRid = 0x3000;

    // Pipe names are machine-wide, so the session id keeps each session's instance apart.
    private static readonly string PipeName = "CydeLix.SingleInstance." + Process.GetCurrentProcess().SessionId;

    private Mutex? _mutex;
    private bool _owned;
    private CancellationTokenSource? _server;
    private int _disposed;

    /// <summary>True when this process now holds the lock (or already did).</summary>
    public bool TryAcquire()
    {
        if (_owned) return true;
        try
        {
            _mutex ??= new Mutex(false, MutexName);
            try { _owned = _mutex.WaitOne(0); }
            // The previous holder ended without releasing it: the lock is ours now.
            catch (AbandonedMutexException) { _owned = true; }
        }
        catch (UnauthorizedAccessException)
        {
            // An elevated instance created it, and this process may not open it: that instance runs.
            return false;
        }
        return _owned;
    }

    /// <summary>Sends <paramref name="args"/> to the running instance; true once it has acknowledged them.</summary>
    public bool Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            pipe.Connect(ConnectTimeoutMs);
            var body = JsonSerializer.SerializeToUtf8Bytes(args);
            pipe.Write(BitConverter.GetBytes(body.Length));
            pipe.Write(body);
            pipe.Flush();
            using var timeout = new CancellationTokenSource(ReplyTimeoutMs);
            var reply = new byte[1];
            var read = pipe.ReadAsync(reply, timeout.Token).AsTask().GetAwaiter().GetResult();
            return read == 1 && reply[0] == Ack;
        }
        catch (Exception ex)
        {
            Log.Warn("Could not hand the command line to the running instance: " + ex.Message);
            return false;
        }
    }

    /// <summary>Answers forwarded launches on a background task until disposed.</summary>
    public void StartServer(Action<ForwardedLaunch> onLaunch)
    {
        if (_server is not null || Volatile.Read(ref _disposed) != 0) return;
        var cts = _server = new CancellationTokenSource();
        _ = Task.Run(() => ServeAsync(onLaunch, cts.Token));
    }

    private static async Task ServeAsync(Action<ForwardedLaunch> onLaunch, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // A client that connects and then says nothing must not hold the pipe.
                using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                read.CancelAfter(ReplyTimeoutMs);
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header, read.Token).ConfigureAwait(false);
                var length = BitConverter.ToInt32(header);
                if (length <= 0 || length > MaxMessageBytes) continue;
                var body = new byte[length];
                await pipe.ReadExactlyAsync(body, read.Token).ConfigureAwait(false);
                var args = JsonSerializer.Deserialize<string[]>(body) ?? [];
                onLaunch(Describe(pipe, args.Where(a => a is not null).ToArray()));
                pipe.WriteByte(Ack);
                pipe.Flush();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warn("Single-instance pipe: " + ex.Message);
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// Read and write for this process's user and, under cross-user elevation, for the user who
    /// launched it, so a non-elevated launch of that user can still reach an elevated instance.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        foreach (var sid in new[] { Platform.CurrentUserSid, Platform.LaunchedBySid }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>Who is on the other end: its pid, program, and whether its token is elevated.</summary>
    private static ForwardedLaunch Describe(NamedPipeServerStream pipe, string[] args)
    {
        NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid);
        bool elevated = false;
        int rid = 0;
        string? image = null;
        var process = pid == 0 ? IntPtr.Zero
            : NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, (int)pid);
        if (process != IntPtr.Zero)
        {
            try
            {
                var buffer = new char[1024];
                var size = buffer.Length;
                if (NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref size))
                    image = new string(buffer, 0, size);
                if (NativeMethods.OpenProcessToken(process, NativeMethods.TOKEN_QUERY, out var token))
                {
                    try
                    {
                        rid = IntegrityRid(token);
                        elevated = IsElevated(token) || rid >= SecurityMandatoryHighRid;
                    }
                    finally { NativeMethods.CloseHandle(token); }
                }
            }
            finally { NativeMethods.CloseHandle(process); }
        }
        // A client whose token cannot be read counts as not elevated, the case that asks for confirmation.
        return new ForwardedLaunch(args, elevated, rid, pid, image);
    }

    private static bool IsElevated(IntPtr token)
    {
        var buffer = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            return NativeMethods.GetTokenInformation(token, NativeMethods.TokenElevation, buffer, sizeof(int), out _)
                   && Marshal.ReadInt32(buffer) != 0;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>The last sub-authority of the token's mandatory label, e.g. 0x2000 medium, 0x3000 high.</summary>
    private static int IntegrityRid(IntPtr token)
    {
        NativeMethods.GetTokenInformation(token, NativeMethods.TokenIntegrityLevel, IntPtr.Zero, 0, out var needed);
        if (needed <= 0) return 0;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!NativeMethods.GetTokenInformation(token, NativeMethods.TokenIntegrityLevel, buffer, needed, out _)) return 0;
            // TOKEN_MANDATORY_LABEL starts with the label's SID pointer.
            var sid = Marshal.ReadIntPtr(buffer);
            int count = Marshal.ReadByte(NativeMethods.GetSidSubAuthorityCount(sid));
            return count == 0 ? 0 : Marshal.ReadInt32(NativeMethods.GetSidSubAuthority(sid, (uint)(count - 1)));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Gives up the lock (not the pipe), so an elevated relaunch can take over. UI thread.</summary>
    public void Release()
    {
        var mutex = _mutex;
        if (mutex is null) return;
        _mutex = null;
        if (_owned)
        {
            _owned = false;
            // Only the owning thread may release it; from any other thread the handle is closed
            // and the next process finds the mutex abandoned, which TryAcquire also accepts.
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
        mutex.Dispose();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _server?.Cancel(); } catch (ObjectDisposedException) { }
        Release();
    }
}

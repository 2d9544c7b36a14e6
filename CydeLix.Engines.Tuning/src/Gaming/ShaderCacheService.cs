using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// The GPU vendors', DirectX's, Steam's and Unreal's shader caches: listed with their size and
/// emptied on request as a job. The drivers rebuild a cache as games run, so clearing one costs
/// only a few slower first loads; files a running game holds open are left in place.
/// </summary>
public sealed class ShaderCacheService
{
    private readonly AppServices _services;

    public ShaderCacheService(AppServices services) => _services = services;

    private sealed record Location(string Id, ShaderVendor Vendor, string Name, string Path);

    /// <summary>Every place a cache may live on this PC, whether or not it exists.</summary>
    private static IEnumerable<Location> Locations()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (local.Length > 0)
        {
            yield return new("nvidia-dx", ShaderVendor.Nvidia, "NVIDIA DirectX shader cache", Path.Combine(local, "NVIDIA", "DXCache"));
            yield return new("nvidia-gl", ShaderVendor.Nvidia, "NVIDIA OpenGL shader cache", Path.Combine(local, "NVIDIA", "GLCache"));
            yield return new("amd-dx", ShaderVendor.Amd, "AMD DirectX shader cache", Path.Combine(local, "AMD", "DxCache"));
            yield return new("amd-dxc", ShaderVendor.Amd, "AMD DirectX 12 shader cache", Path.Combine(local, "AMD", "DxcCache"));
            yield return new("amd-gl", ShaderVendor.Amd, "AMD OpenGL shader cache", Path.Combine(local, "AMD", "GLCache"));
            yield return new("amd-vk", ShaderVendor.Amd, "AMD Vulkan shader cache", Path.Combine(local, "AMD", "VkCache"));
            yield return new("intel", ShaderVendor.Intel, "Intel shader cache", Path.Combine(local, "Intel", "ShaderCache"));
            yield return new("d3d", ShaderVendor.Directx, "DirectX shader cache", Path.Combine(local, "D3DSCache"));
            yield return new("unreal", ShaderVendor.Unreal, "Unreal Engine derived data cache", Path.Combine(local, "UnrealEngine", "Common", "DerivedDataCache"));
        }
        if (common.Length > 0)
            yield return new("nvidia-nv", ShaderVendor.Nvidia, "NVIDIA driver cache", Path.Combine(common, "NVIDIA Corporation", "NV_Cache"));
        if (GameDetector.SteamPath() is { } steam)
            yield return new("steam", ShaderVendor.Steam, "Steam shader pre-caching", Path.Combine(steam, "steamapps", "shadercache"));
    }

    public Task<IReadOnlyList<ShaderCache>> ListAsync(CancellationToken ct) => Task.Run<IReadOnlyList<ShaderCache>>(() =>
        Locations()
            .Where(l => Directory.Exists(l.Path))
            .Select(l =>
            {
                var size = DirectorySizer.Measure(l.Path, ct);
                return new ShaderCache(l.Id, l.Vendor, l.Name, l.Path, size.Bytes, size.Files);
            })
            .ToList(), ct);

    /// <summary>Empties the chosen caches (all of them when <paramref name="ids"/> is empty) as a job.</summary>
    public async Task<JobHandle> ClearAsync(IReadOnlyList<string>? ids, CancellationToken ct)
    {
        var all = await ListAsync(ct).ConfigureAwait(false);
        var chosen = ids is { Count: > 0 }
            ? all.Where(c => ids.Contains(c.Id, StringComparer.OrdinalIgnoreCase)).ToList()
            : all.ToList();
        if (chosen.Count == 0)
            throw RpcException.NotFound(ids is { Count: > 0 } ? "Shader cache " + string.Join(", ", ids) : "A shader cache");

        return _services.Jobs.Start(JobKind.Clean, ctx =>
        {
            long freed = 0;
            int done = 0;
            foreach (var cache in chosen)
            {
                ctx.ThrowIfCancelled();
                ctx.Report(100.0 * done / chosen.Count, "Clearing " + cache.Name);
                long cacheFreed = 0;
                int skipped = 0;
                foreach (var file in EnumerateFiles(cache.Path))
                {
                    ctx.ThrowIfCancelled();
                    try
                    {
                        var length = file.Length;
                        file.Delete();
                        cacheFreed += length;
                        ctx.Outcome.Ok(length);
                    }
                    // A file the driver or a running game holds open is skipped, not failed.
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
                }
                foreach (var dir in EnumerateDirectories(cache.Path).OrderByDescending(d => d.Length))
                {
                    try { Directory.Delete(dir); } catch { /* still holds a file in use */ }
                }
                freed += cacheFreed;
                done++;
                _services.Audit.Append("gaming.clearShaderCaches", cache.Path, AuditOutcome.Success, cacheFreed,
                    skipped > 0 ? $"{skipped} file(s) in use were left in place" : null);
                Log.Info($"Shader cache {cache.Id} cleared: {cacheFreed} bytes, {skipped} in use");
            }
            ctx.Report(100, $"Cleared {chosen.Count} shader cache(s)", done, chosen.Count, freed, force: true);
            return Task.FromResult(ctx.Outcome);
        });
    }

    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    private static IEnumerable<FileInfo> EnumerateFiles(string path) =>
        Directory.Exists(path) ? new DirectoryInfo(path).EnumerateFiles("*", Recursive).ToList() : [];

    private static IEnumerable<string> EnumerateDirectories(string path) =>
        Directory.Exists(path) ? Directory.EnumerateDirectories(path, "*", Recursive).ToList() : [];
}

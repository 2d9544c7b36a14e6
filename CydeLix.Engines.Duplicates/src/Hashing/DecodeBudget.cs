namespace CydeLix.Engines.Duplicates.Hashing;

/// <summary>
/// Caps how many images are decoded at once. A decoded photo can take hundreds of megabytes of
/// pixels, so the cap is process-wide (<see cref="Shared"/>) rather than per scan.
/// </summary>
internal sealed class DecodeBudget(int maxConcurrent)
{
    public static DecodeBudget Shared { get; } = new(Math.Clamp(Environment.ProcessorCount / 2, 1, 4));

    private readonly SemaphoreSlim _slots = new(Math.Max(1, maxConcurrent));

    public Task WaitAsync(CancellationToken ct) => _slots.WaitAsync(ct);

    public void Release() => _slots.Release();
}

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>Where a scan ended up; Running is the zero value a new session starts in.</summary>
internal enum ScanStatus { Running, Completed, Failed, Cancelled }

/// <summary>How a read uses the disk: streaming a whole file, or a few small reads.</summary>
internal enum IoKind { Sequential, Small }

/// <summary>Source of the per-volume read limits, keyed by volume root ("C:\").</summary>
internal interface IVolumeConcurrencyProvider
{
    Task<IReadOnlyDictionary<string, int>> GetAsync(CancellationToken ct);
}

/*
 * Immutable record types carry insight data: bug checks, a system memory snapshot with its checks,
 * per-process memory use, and pool tag usage. All properties are init-only, so values are fixed
 * once an object initializer or a `with` expression has set them. Records also give value-based
 * equality. MemoryStatusDto nests its SystemCheckDto list, which ties the memory snapshot to its
 * check results.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Insights
{
    /// <summary>
    /// DTO for bug check information.
    /// </summary>
    public sealed record BugCheckDto
    {
        public DateTime Utc { get; init; }
        /// <summary>
        /// Defaults to an empty string, so a record built without a code still holds a non-null
        /// value, unlike the nullable Name.
        /// </summary>
        public string Code { get; init; } = "";
        public string? Name { get; init; }
        public bool MemoryRelated { get; init; }
        public bool DriverRelated { get; init; }
    }

    /// <summary>
    /// DTO for system memory status.
    /// </summary>
    public sealed record MemoryStatusDto
    {
        public long TotalBytes { get; init; }
        /// <summary>
        /// Unlike TotalBytes, this and the standby, modified, free and compressed counts are
        /// nullable, so a source can leave them unset instead of reporting zero.
        /// </summary>
        public long? InstalledBytes { get; init; }
        public long AvailableBytes { get; init; }
        public long InUseBytes { get; init; }
        public double LoadPercent { get; init; }
        public long? StandbyBytes { get; init; }
        public long? ModifiedBytes { get; init; }
        public long? FreeBytes { get; init; }
        public long? CompressedBytes { get; init; }
        public long CommitBytes { get; init; }
        public long CommitLimitBytes { get; init; }
        public long NonPagedPoolBytes { get; init; }
        public long PagedPoolBytes { get; init; }
        public double HealthScore { get; init; }
        /// <summary>
        /// Defaults to an empty array, so readers can enumerate Checks without a null test unless
        /// an initializer sets it to null explicitly.
        /// </summary>
        public IReadOnlyList<SystemCheckDto> Checks { get; init; } = Array.Empty<SystemCheckDto>();
    }

    /// <summary>
    /// DTO for memory process information.
    /// </summary>
    public sealed record MemoryProcessDto
    {
        public int Pid { get; init; }
        public string Name { get; init; } = "";
        public long PrivateBytes { get; init; }
        public long WorkingSetBytes { get; init; }
        /// <summary>
        /// Null means no rate was supplied, which is distinct from a measured rate of zero. Nothing
        /// here derives LeakSuspect from this value.
        /// </summary>
        public double? GrowthBytesPerMin { get; init; }
        public bool LeakSuspect { get; init; }
        public bool IsProtected { get; init; }
    }

    /// <summary>
    /// Mirror of the memory and driver engines' SystemCheck; the severity travels as its
    /// camel-cased name ("info", "warn", "bad").
    /// </summary>
    public sealed record SystemCheckDto
    {
        public string Id { get; init; } = "";
        /// <summary>
        /// Held as a plain string, so any text is accepted; nothing here checks it against the
        /// three names.
        /// </summary>
        public string Severity { get; init; } = "info";
        public string Title { get; init; } = "";
        public string Detail { get; init; } = "";
        public string? View { get; init; }
    }

    /// <summary>
    /// DTO for pool tag information.
    /// </summary>
    public sealed record PoolTagDto
    {
        public string Tag { get; init; } = "";
        public long PagedBytes { get; init; }
        public long NonPagedBytes { get; init; }
        public string? Description { get; init; }
        public string? Owner { get; init; }
        public double? GrowthBytesPerMin { get; init; }
        public bool LeakSuspect { get; init; }
    }
}

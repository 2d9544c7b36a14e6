using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Monitor;

/// <summary>
/// Информация о процессе для списка и детального просмотра (разделы 6.3, 6.5.1).
/// Включает данные для управления: приоритет, дерево процессов.
/// </summary>
public record ProcessInfo
{
    /// <summary>
    /// Record equality compares every property, so two snapshots of the same Pid with different CPU
    /// or memory readings are not equal.
    /// </summary>
    public int Pid { get; init; }
    public int ParentPid { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string Description { get; init; } = "";
    public string Company { get; init; } = "";
    public string User { get; init; } = "";
    public double CpuPercent { get; init; }
    public long MemoryBytes { get; init; }
    public double IoBytesPerSec { get; init; }
    /// <summary>
    /// Null means no GPU reading was available, which is distinct from a measured zero.
    /// </summary>
    public double? GpuPercent { get; init; }
    public int Threads { get; init; }
    public int Handles { get; init; }
    public DateTime? StartedUtc { get; init; }
    /// <summary>
    /// Defaults to Normal when the producer does not set a priority.
    /// </summary>
    public ProcessPriority Priority { get; init; } = ProcessPriority.Normal;
    public bool IsSystem { get; init; }
    /// <summary>Заморожен (suspended).</summary>
    public bool IsSuspended { get; init; }
    /// <summary>
    /// Null leaves elevation unknown rather than reporting it as false.
    /// </summary>
    public bool? IsElevated { get; init; }
    /// <summary>Категория для визуального оформления (5.2.1).</summary>
    public ProcessCategory Category { get; init; } = ProcessCategory.Unknown;
    /// <summary>Объяснение процесса (ContextService, 5.2.5).</summary>
    public string Explanation { get; init; } = "";
}

/// <summary>
/// Параметры запроса списка процессов (раздел 9.4).
/// </summary>
public sealed record ProcessListRequest
{
    /// <summary>
    /// Null fields leave sorting, the limit and system-process filtering to whoever handles the
    /// request.
    /// </summary>
    public ProcessSort? Sort { get; init; }
    public int? Limit { get; init; }
    public bool? IncludeSystem { get; init; }
}

/// <summary>
/// Расширенные данные процесса для экрана детального просмотра (раздел 6.3, действия меню процесса).
/// </summary>
public sealed record ProcessDetail : ProcessInfo
{
    /// <summary>Полная командная строка.</summary>
    public string CommandLine { get; init; } = "";
    public long WorkingSetBytes { get; init; }
    public long PeakWorkingSetBytes { get; init; }
    public long CpuTimeMs { get; init; }
    public IReadOnlyList<string> Modules { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Array.Empty defaults keep the lists non-null when a producer sets nothing, so readers can
    /// enumerate without null checks.
    /// </summary>
    public IReadOnlyList<ProcessInfo> Children { get; init; } = Array.Empty<ProcessInfo>();
    /// <summary>Имена служб, размещённых в процессе (если свойство доступно).</summary>
    public IReadOnlyList<string> Services { get; init; } = Array.Empty<string>();
    /// <summary>Число активных сетевых подключений (если свойство доступно).</summary>
    public int? NetworkConnections { get; init; }
    /// <summary>Подпись исполняемого файла (если включена в сборку).</summary>
    public SignatureState? Signature { get; init; }
}

/// <summary>
/// Запрос детальной информации о процессе (раздел 6.3, карточка процесса).
/// </summary>
public sealed record ProcessDetailRequest
{
    /// <summary>
    /// Defaults to zero when not set.
    /// </summary>
    public int Pid { get; init; }
}

namespace CydeLix.Core.Safety;

/// <summary>Работа с точками восстановления Windows.</summary>
public interface IRestorePointService
{
    /// <summary>Текущее состояние System Restore: включена ли защита и самая свежая точка.</summary>
    Task<RestorePointStatus> StatusAsync(CancellationToken ct = default);

    /// <summary>Все существующие точки восстановления.</summary>
    Task<IReadOnlyList<RestorePoint>> ListAsync(CancellationToken ct = default);

    /// <summary>Создаёт новую точку восстановления с указанным описанием.</summary>
    Task<RestorePoint?> CreateAsync(string description, CancellationToken ct = default);

    /// <summary>Создаёт точку, только если свежей ещё нет.</summary>
    Task<RestorePoint?> EnsureRecentAsync(string description, CancellationToken ct = default);
}

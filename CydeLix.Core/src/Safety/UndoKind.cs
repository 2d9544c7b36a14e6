namespace CydeLix.Core.Safety;

/// <summary>
/// Тип записи журнала undo. Влияет только на маршрутизацию восстановления
/// (какой обработчик вызывать); сама схема записи общая.
/// </summary>
public enum UndoKind
{
    /// <summary>Файловая очистка (Recycle / Quarantine) — универсальный файловый undo.</summary>
    Clean,

    /// <summary>Поиск и очистка дубликатов — тот же файловый undo (Quarantine/Recycle), свой UndoKind.</summary>
    Duplicates,
    /// <summary>
    /// From here on each kind routes to its own handler. Only Clean and Duplicates share the file
    /// undo through Quarantine or Recycle. Keep new members at the end, because implicit numbering
    /// shifts otherwise.
    /// </summary>
    Startup,
    Service,
    Task,
    Debloat,
    Archive,
    Gaming,
    Settings,
    Monitor,
    AutoBeast,
    Memory,
    Drivers,
}

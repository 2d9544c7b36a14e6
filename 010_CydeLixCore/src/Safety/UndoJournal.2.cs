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

/// <summary>
/// Вид обратного шага.
/// </summary>
public enum UndoStepKind
{
    /// <summary>
    /// A Reg step rolls back by writing To at Target. Other kinds read Detail in their own handler.
    /// </summary>
    Reg,
    Exec,
    Svc,
    Task,
    Restart,
    Release,
    Manual,
}

/// <summary>Один обратный шаг внутри записи.</summary>
public sealed record UndoStep
{
    /// <summary>
    /// This picks how the handler reads Target, To and Detail. The entry's UndoKind picks the
    /// handler itself.
    /// </summary>
    public required UndoStepKind Kind { get; init; }

    /// <summary>Человекочитаемо, что отменяет шаг.</summary>
    public string? Text { get; init; }

    /// <summary>Описание отката для конкретного вида шага.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// This is where a Reg rollback writes To. It is optional, so a handler must cope with null.
    /// </summary>
    public string? Target { get; init; }

    /// <summary>Значение, которое нужно записать по <see cref="Target"/> при откате (<see cref="UndoStepKind.Reg"/>).</summary>
    public string? To { get; init; }
}

/// <summary>Запись журнала: действие с обратными шагами.</summary>
public sealed record UndoEntry
{
    /// <summary>
    /// This identifies the entry. The quarantine batch for undo is passed to the handler as a
    /// separate argument.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>UTC-время (ISO 8601).</summary>
    public required string Timestamp { get; init; }

    /// <summary>
    /// Вид записи: файловый undo (Clean / Duplicates) либо одна из специализированных фич.
    /// </summary>
    public required UndoKind Kind { get; init; }

    public required string Title { get; init; }

    /// <summary>
    /// This is the entry's byte count in a long, since file cleanup totals can pass the int range.
    /// </summary>
    public required long Bytes { get; init; }

    /// <summary>
    /// <c>true</c>, если запись можно откатить автоматически; <c>false</c> — откат
    /// требует ручных действий или перезагрузки.
    /// </summary>
    public required bool Reversible { get; init; }

    /// <summary>
    /// Handlers get these in their original order, so keep rollback steps in the order they must
    /// run.
    /// </summary>
    public required IReadOnlyList<UndoStep> Steps { get; init; }
}

/// <summary>Сводка журнала undo для UI.</summary>
public sealed record UndoSummary(IReadOnlyList<UndoEntry> Entries, long TotalReclaimBytes);

/// <summary>
/// Итог undo-обработчика одной записи журнала: выполнилось ли, сколько байт
/// освобождено/вернулось и краткая заметка о результате для пользователя.
/// </summary>
/// <param name="Succeeded">
/// <c>true</c>, если все обратные шаги записи отработали как задумано.
/// </param>
/// <param name="BytesFreed">
/// Байт освобождено/возвращено.
/// </param>
/// <param name="Detail">
/// Короткое предложение про то, что НЕ вернулось; <c>null</c> или пустая строка для
/// чистого успешного прохода.
/// </param>
public sealed record UndoHandlerResult(bool Succeeded, long BytesFreed, string? Detail)
{
    /// <summary>Пустой успешный результат — для обработчиков без конкретного объёма или деталей.</summary>
    public static readonly UndoHandlerResult OkEmpty = new(Succeeded: true, BytesFreed: 0, Detail: null);

    /// <summary>Хелпер: успешный результат с конкретным объёмом и необязательной деталью.</summary>
    /// <param name="bytesFreed">Освобождённый/возвращённый объём, байт (может быть 0).</param>
    /// <param name="detail">Человекочитаемая заметка (null — без заметки).</param>
    public static UndoHandlerResult Ok(long bytesFreed, string? detail = null)
        => new(Succeeded: true, BytesFreed: bytesFreed, Detail: detail);
}

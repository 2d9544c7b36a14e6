namespace CydeLix.Core.Safety;

/// <summary>Запись карантина.</summary>
public sealed record QuarantineItem
{
    /// <summary>Уникальный id — он же имя папки-payload.</summary>
    public required string Id { get; init; }

    /// <summary>UTC-время перемещения (ISO 8601).</summary>
    public required string Timestamp { get; init; }

    /// <summary>Исходный путь (куда возвращать при restore).</summary>
    public required string OriginalPath { get; init; }

    /// <summary>Файл или папка.</summary>
    public required bool IsDirectory { get; init; }

    /// <summary>Категория очистки (напр. UserTemp); null для источников, отличных от Cleaner.</summary>
    public string? CategoryId { get; init; }

    /// <summary>Общий объём перемещённого, байт.</summary>
    public long Bytes { get; init; }

    /// <summary>Сколько файлов внутри (для папки).</summary>
    public int Files { get; init; }

    /// <summary>Источник: Cleaner | Duplicates | LargeFiles | Manual | Profile | AutoBeast.</summary>
    public required QuarantineSource Source { get; init; }
}

/// <summary>Источник помещения в карантин.</summary>
public enum QuarantineSource
{
    /// <summary>
    /// Only items from Cleaner carry a CategoryId; every other source leaves it null. Members have
    /// implicit numeric values, so inserting or reordering shifts the ones after it.
    /// </summary>
    Cleaner,
    Duplicates,
    LargeFiles,
    Manual,
    Profile,
    AutoBeast,
}

/// <summary>Сводка карантина для UI.</summary>
public sealed record QuarantineSummary(IReadOnlyList<QuarantineItem> Items, long TotalBytes);

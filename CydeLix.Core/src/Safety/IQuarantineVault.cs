namespace CydeLix.Core.Safety;

/// <summary>
/// Абстракция карантина CCQR: вынесена в Core, чтобы проверять
/// «payload ещё в карантине?» для любого UndoKind.
/// </summary>
public interface IQuarantineVault
{
    /// <summary>Перемещает файл/папку в карантин под новым уникальным id.</summary>
    Task<QuarantineItem> QuarantineAsync(string path, QuarantineSource source,
        string? categoryId = null, string? batchId = null, CancellationToken ct = default);

    /// <summary>Сводка карантина: записи + размер.</summary>
    Task<QuarantineSummary> ListAsync(CancellationToken ct = default);

    /// <summary>Возвращает записи на прежние пути. Возвращает id восстановленных.</summary>
    Task<IReadOnlyList<string>> RestoreAsync(IEnumerable<string> ids,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default);

    /// <summary>Удаляет записи карантина насовсем. Возвращает байты, освобождённые в карантине.</summary>
    Task<long> PurgeAsync(IEnumerable<string> ids, CancellationToken ct = default);

    /// <summary>Записи карантина, помеченные данной партией undo (для проверки «цел ли payload»).</summary>
    Task<IReadOnlyList<string>> IdsForBatchAsync(string batchId, CancellationToken ct = default);
}

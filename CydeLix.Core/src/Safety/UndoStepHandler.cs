namespace CydeLix.Core.Safety;

/// <summary>
/// Делегат обратного хода записи журнала: общий контракт обработчика для категории
/// <see cref="UndoKind"/>. Маршрутизация выбирает обработчик по <see cref="UndoKind"/>;
/// разбор конкретных обратных шагов относится к самому обработчику.
/// </summary>
/// <param name="entry">Запись журнала, чьи шаги обрабатываются.</param>
/// <param name="steps">Шаги записи в исходном порядке.</param>
/// <param name="quarantineBatchId">
/// Id партии карантина, связанной с записью.
/// </param>
public delegate Task<UndoHandlerResult> UndoHandler(
    UndoEntry entry,
    IReadOnlyList<UndoStep> steps,
    string? quarantineBatchId,
    CancellationToken ct);

/// <summary>
/// Проверка для конкретной записи: истёк ли срок отката.
/// </summary>
/// <returns>
/// Короткая причина, почему откат недоступен, или <c>null</c>, если срок ещё действует.
/// </returns>
public delegate string? UndoExpiryProbe(UndoEntry entry, IReadOnlyList<UndoStep> steps);

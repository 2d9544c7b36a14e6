namespace CydeLix.Core.Safety;

/// <summary>
/// Точка восстановления Windows (System Restore).
/// </summary>
/// <param name="SequenceNumber">Уникальный номер точки (System Restore id).</param>
/// <param name="Description">Описание, указанное при создании точки.</param>
/// <param name="CreationTimeRaw">Время в DMTF datetime-формате (как вернул WMI).</param>
/// <param name="Type">Числовой код типа точки.</param>
public sealed record RestorePoint(uint SequenceNumber, string Description,
    string CreationTimeRaw, int Type);

/// <summary>
/// Снимок состояния System Restore для пользователя: включена ли защита и где самая
/// свежая точка.
/// </summary>
public sealed record RestorePointStatus(
    /// <summary>
    /// <c>true</c>, если защита включена.
    /// </summary>
    bool Enabled,
    /// <summary>Число созданных точек; 0, если ни одной нет (или System Restore отключён).</summary>
    int Count,
    /// <summary>Самая свежая точка или null (нет ни одной).</summary>
    RestorePoint? Latest,
    /// <summary>
    /// <c>true</c>, если самая свежая точка достаточно свежая и писать новую сейчас не надо.
    /// </summary>
    bool LatestIsRecent);

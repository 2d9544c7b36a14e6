namespace CydeLix.Core.Settings;

/// <summary>
/// Режим анимационных эффектов интерфейса.
/// <see cref="Auto"/> — разрешить по <c>SystemParameters.ClientAreaAnimation</c> и
/// <c>MinimalMode</c>; <see cref="Full"/> — полные анимации; <see cref="Reduced"/> —
/// короткие 120 мс; <see cref="Off"/> — без анимаций.
/// </summary>
public enum MotionMode
{
    /// <summary>Авто из <c>SystemParameters.ClientAreaAnimation</c> и <c>MinimalMode</c>.</summary>
    Auto,

    /// <summary>Полные анимации.</summary>
    Full,

    /// <summary>Короткие 120 мс.</summary>
    Reduced,

    /// <summary>Без анимаций.</summary>
    Off,
}

/// <summary>
/// Уровень подготовленности пользователя к системным операциям.
/// Влияет на то, сколько категорий показывается по умолчанию. Шкала независима
/// от <see cref="SafetyTier"/>.
/// </summary>
public enum ExperienceLevel
{
    /// <summary>
    /// Только безопасные категории очистки.
    /// </summary>
    Casual,

    /// <summary>Стандартный уровень.</summary>
    Balanced,

    /// <summary>Уровень опытного пользователя.</summary>
    Power,

    /// <summary>Уровень эксперта.</summary>
    Expert,
}

/// <summary>
/// Уровень допустимого риска системных операций.
/// </summary>
public enum SafetyTier
{
    /// <summary>Только самые безопасные действия.</summary>
    Conservative,

    /// <summary>Сбалансированный уровень.</summary>
    Balanced,

    /// <summary>Агрессивные действия разрешены.</summary>
    Aggressive,
}

/// <summary>
/// Режим цветоподбора с поправкой на дальтонизм. См. <c>07-design-spec.md#A.8</c>.
/// </summary>
public enum ColorBlindMode
{
    /// <summary>Нет поправки.</summary>
    None,

    /// <summary>Дейтеранопия.</summary>
    Deuteranopia,

    /// <summary>Протанопия.</summary>
    Protanopia,

    /// <summary>Тританопия.</summary>
    Tritanopia,
}

/// <summary>
/// Плотность интерфейса.
/// </summary>
public enum UiDensity
{
    /// <summary>Авто по <c>SystemParameters.PrimaryScreenWidth</c>/Height.</summary>
    Auto,

    /// <summary>Комфортная (для &gt; 1920 px по ширине).</summary>
    Comfortable,

    /// <summary>Компактная (для &lt; 1920 px по ширине).</summary>
    Compact,
}

/// <summary>
/// Визуальная тема.
/// </summary>
public enum ThemeMode
{
    /// <summary>Следовать теме Windows (тёмная/светлая).</summary>
    System,

    /// <summary>Тёмная тема.</summary>
    Dark,

    /// <summary>Светлая тема.</summary>
    Light,

    /// <summary>Чёрная OLED-тема: чистый чёрный фон.</summary>
    Oled,

    /// <summary>Высокая контрастность.</summary>
    HighContrast,
}

/// <summary>
/// Качество фоновой 3D-сцены.
/// </summary>
public enum RenderQuality
{
    /// <summary>Авто — подбор по возможностям системы.</summary>
    Auto,

    /// <summary>Ультра: полный набор фич сцены.</summary>
    Ultra,

    /// <summary>Высокое: без тяжёлых опциональных фич.</summary>
    High,

    /// <summary>Баланс: базовая сцена.</summary>
    Balanced,

    /// <summary>Экономия: минимальная нагрузка GPU.</summary>
    Low,
}

namespace CydeLix.Core.Safety;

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

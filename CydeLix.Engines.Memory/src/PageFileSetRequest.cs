using System.Collections.Generic;

namespace CydeLix.Engines.Memory;

/// <summary>One UI submission of page file settings.</summary>
public sealed class PageFileSetRequest
{
    /// <summary><c>true</c> — let Windows decide; <c>false</c> — use <see cref="Entries"/>.</summary>
    public bool Automatic { get; set; }

    /// <summary>
    /// Has no initializer, so it is null unless the caller assigns it; check before reading when
    /// Automatic is false.
    /// </summary>
    public List<PageFileEntry>? Entries { get; set; }

    /// <summary>Confirms that no page file entries are intended.</summary>
    public bool AcknowledgeNoPageFile { get; set; }
}

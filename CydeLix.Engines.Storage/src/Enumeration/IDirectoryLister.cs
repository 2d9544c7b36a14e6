using CydeLix.Engines.Storage.Model;
using System.Threading;

namespace CydeLix.Engines.Storage.Enumeration;

/// <summary>
/// Jeden adresár → záznamy do batchu.
/// </summary>
internal interface IDirectoryLister
{
    /// <summary>
    /// Fills the batch with the entries of one directory and returns a count; cancellation is taken
    /// through the token.
    /// </summary>
    int List(string path, ListingBatch batch, CancellationToken ct);
}

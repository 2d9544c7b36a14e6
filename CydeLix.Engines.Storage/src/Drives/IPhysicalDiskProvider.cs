/*
 * Source of physical disk data, which DriveService queries and caches.
 */
namespace CydeLix.Engines.Storage.Drives;

internal interface IPhysicalDiskProvider
{
    IReadOnlyList<PhysicalDiskInfo> Query();
}

/*
 * Immutable records carrying volume, physical disk and reliability data; VolumeSnapshot bundles
 * the volume list with string-keyed lookups to disk and reliability records, plus a FromWmi flag.
 */
#nullable disable

using System.Collections.Generic;

namespace CydeLix.Engines.Tuning.Optimize;

public sealed record RawVolume(string Letter, string Label, string FileSystem, long Size, long SizeRemaining,
                               string Path, int DriveType, int? HealthStatus);
public sealed record PhysicalDiskInfo(string DeviceId, DriveKind Kind, string Bus, string Model, int? HealthStatus);
/// <summary>
/// Each reading is nullable, so a missing value can stay null rather than being taken as zero.
/// </summary>
public sealed record ReliabilityInfo(string DeviceId,int? Wear,int? TemperatureC,long? ReadErrorsTotal,
                                     long? WriteErrorsTotal,long? PowerOnHours);
public sealed record VolumeSnapshot(IReadOnlyList<RawVolume>                          Volumes,
                                    IReadOnlyDictionary<string,PhysicalDiskInfo>      DiskByLetter,
                                    IReadOnlyDictionary<string,ReliabilityInfo>       ReliabilityByLetter,
                                    bool FromWmi);

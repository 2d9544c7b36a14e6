/*
 * Lists job types and job states: Running plus three final outcomes.
 */
namespace CydeLix.Core.Jobs;

public enum JobKind { Clean, Duplicates, Archive, Debloat, Revert, RestorePoint, Optimize, Profile, QuarantineRestore, QuarantinePurge, Other, AutoBeast, Drivers }

public enum JobStatus { Running, Succeeded, Failed, Cancelled }

/*
 * States a scan can be in: running, or ended as completed, failed or cancelled.
 */
namespace CydeLix.Engines.Storage.Scans;

internal enum ScanState { Running, Completed, Failed, Cancelled }

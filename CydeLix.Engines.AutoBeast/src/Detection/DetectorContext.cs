/*
 * Carries the system probe, process runner, cancellation token and run settings that detectors
 * receive. A root context is built with the public constructor, with settings supplied through
 * init properties. WithCancellation then derives contexts that keep every setting and the same
 * Cache instance, and change only the token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CydeLix.Core.Ignore;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection
{
    public sealed class DetectorContext
    {
        public DetectorContext(
            ISystemProbe probe,
            IProcessRunner runner,
            CancellationToken ct)
        {
            Probe = probe;
            Runner = runner;
            CancellationToken = ct;
            // Keys compare ordinally. Every context derived through WithCancellation shares this
            // one dictionary, and it is concurrent so parallel detectors can read and write it
            // together.
            Cache = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Any init property that is not copied here falls back to its default in derived contexts,
        /// so a new setting must be added to this list too.
        /// </summary>
        private DetectorContext(DetectorContext parent, CancellationToken ct)
        {
            Probe = parent.Probe;
            Runner = parent.Runner;
            CancellationToken = ct;
            Quick = parent.Quick;
            MaxEvidence = parent.MaxEvidence;
            CleanerResults = parent.CleanerResults;
            Cache = parent.Cache;
            KeepRestorePoints = parent.KeepRestorePoints;
            Log = parent.Log;
            Ignore = parent.Ignore;
        }

        public ISystemProbe Probe { get; }
        public IProcessRunner Runner { get; }
        public CancellationToken CancellationToken { get; }
        public bool Quick { get; init; }
        public int MaxEvidence { get; init; } = 12;
        public ConcurrentDictionary<string, object> Cache { get; }
        public IReadOnlyDictionary<string, DetectionResult>
            CleanerResults { get; init; } =
            new Dictionary<string, DetectionResult>(StringComparer.OrdinalIgnoreCase);
        public int KeepRestorePoints { get; init; } = 3;
        public Action<string> Log { get; init; }
        public IIgnoreList Ignore { get; init; }

        public Func<string, bool, bool> IgnoreSkip
        {
            get
            {
                IIgnoreList ignore = Ignore;
                if (ignore == null)
                {
                    // With no ignore list the delegate is null, so callers must check for null
                    // before invoking it.
                    return null;
                }
                return ignore.IsProtectedPath;
            }
        }

        /// <summary>
        /// Used to put a detector under a different token, such as a linked or timed one, without
        /// losing the shared cache or settings.
        /// </summary>
        public DetectorContext WithCancellation(CancellationToken ct) =>
            new DetectorContext(this, ct);
    }
}

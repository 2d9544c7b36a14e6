namespace CydeLix.Tests;

/// <summary>
/// Tests that point a process-wide environment variable (SystemRoot, the local application data
/// folder) at a scratch folder run alone, so no other test reads the changed value.
/// </summary>
[CollectionDefinition(nameof(ProcessEnvironmentCollection), DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection;

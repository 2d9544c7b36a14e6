namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>Aggregated driver/device diagnostics (devices, filters, crash evidence, attack surface).</summary>
public sealed record FactDriverHealth(
    bool IsElevated = false,
    double Score = 0,
    FactSystemCheck[]? Checks = null,
    int DeviceCount = 0,
    int ProblemDevices = 0,
    int HiddenDevices = 0,
    int ThirdPartyDrivers = 0,
    int SupersededPackages = 0,
    long SupersededBytes = 0,
    int OrphanedServices = 0,
    FactFilterIssue[]? FilterIssues = null,
    int DisplayResets30d = 0,
    FactBugCheck[]? BugChecks = null,
    FactDriverSecurity? Security = null,
    string[]? VulnerableLoaded = null);

/// <summary>One device with its driver details and any Device Manager problem.</summary>
public sealed record FactDevice(
    string InstanceId = "",
    string Name = "",
    string ClassName = "",
    string? Manufacturer = null,
    string? DriverProvider = null,
    string? DriverVersion = null,
    DateTime? DriverDateUtc = null,
    string Status = "ok",
    int? ProblemCode = null,
    FactDeviceProblem? Problem = null,
    bool IsPresent = true,
    bool IsInbox = false,
    bool IsCritical = false);

/// <summary>What's wrong with a device and how to fix it.</summary>
public sealed record FactDeviceProblem(string Title = "", string Cause = "", string Fix = "");

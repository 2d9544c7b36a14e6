namespace CydeLix.Engines.Drivers;

/// <summary>How Windows classifies a kernel driver, enough to explain it to a user.</summary>
public enum DriverSignature { Microsoft, Whql, Signed, Unsigned, Unknown, Invalid, NotChecked }

public enum DriverState { Running, Inactive, Other }
public enum KernelDriverType { Kernel, FileSystem }

/// <summary>
/// Values are explicit so they match the numeric start type Windows stores for a service.
/// </summary>
public enum DriverStart { Boot = 0, System = 1, Auto = 2, Demand = 3, Disabled = 4 }

public enum DeviceStatus { Ok, Problem, Disabled, NotPresent, Unknown }

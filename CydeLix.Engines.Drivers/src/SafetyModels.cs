/*
 * Enumerations for event levels, an on/off/unknown flag, and device actions.
 */
namespace CydeLix.Engines.Drivers;

public enum EventLevel { Info, Warning, Error, Critical }
public enum Tri { On, Off, Unknown }

public enum DeviceAction { Enable, Disable, Restart, Uninstall, Rollback }

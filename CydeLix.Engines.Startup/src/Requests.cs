namespace CydeLix.Engines.Startup;

/// <summary>
/// <c>startup.setServiceStartType</c>: the Copilot sends <c>disable</c> beside the start type;
/// either one asking for "disabled" is enough.
/// </summary>
public sealed record SetServiceStartTypeRequest(string Name, ServiceStartType StartType, bool Disable);

/// <summary><c>debloat.apply</c>: catalogue item ids, optionally after a restore point.</summary>
public sealed record DebloatApplyRequest(IReadOnlyList<string>? Ids, bool WithRestorePoint);

/// <summary>What a toggle or start-type change did; the undo id backs the "one-click undo".</summary>
public sealed record ChangeResult(bool Changed, string? UndoId);

namespace CydeLix.Engines.Tuning;

/// <summary>Which responder the assistant used for a message.</summary>
public enum CopilotEngine { Rules, LocalLlm }

/// <summary>Speaker of a conversation message.</summary>
public enum CopilotRole { User, Assistant }

/// <summary>User feedback on an assistant message.</summary>
public enum CopilotFeedback { Up, Down }

/// <summary>Status of the local-model connection.</summary>
public enum CopilotStatus { Connected, Unavailable, Disabled, Ready, Offline }

using System.Collections.Generic;

namespace CydeLix.Engines.Tuning;

/// <summary>The user's ask: a question or the dropped context capsule (+ an optional question about it).</summary>
public sealed record CopilotAskRequest(string? Question = null, string? SessionId = null, CopilotContext? Context = null);

/// <summary>
/// Returned by an ask: the session and the id of the message that will carry the answer.
/// </summary>
public sealed record CopilotAskHandle(string SessionId, string MessageId);

/// <summary>Resume the last-opened session (null when there is none yet).</summary>
public sealed record CopilotSessionRef(string? SessionId = null);

/// <summary>The input-box suggestions, given the session and the page the user is sitting on.</summary>
public sealed record CopilotSuggestionsRequest(string? SessionId = null, string? Page = null);

/// <summary>Short prompts for the input box. Reason explains an empty answer.</summary>
public sealed record CopilotSuggestions(IReadOnlyList<string> Prompts, string? Reason = null);

/// <summary>A session and its retained messages.</summary>
public sealed record CopilotSessionGetResult(CopilotSession Session, IReadOnlyList<CopilotMessage> Messages);

/// <summary>A session id.</summary>
public sealed record CopilotIdRequest(string? Id = null);

/// <summary>Create a new empty session.</summary>
public sealed record CopilotNewSessionRequest(string? Title = null);

/// <summary>Rename a session.</summary>
public sealed record CopilotRenameRequest(string? Id = null, string? Title = null);

/// <summary>Thumbs up/down on a message. Feedback null clears it.</summary>
public sealed record CopilotFeedbackRequest(string? MessageId = null, CopilotFeedback? Feedback = null);

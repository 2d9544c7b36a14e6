/*
 * Enums naming the model server API and four ordered risk levels.
 */
namespace CydeLix.Engines.Tuning;

public enum LlmProvider { Ollama, LmStudio, OpenAiCompatible }

public enum RiskTier { Safe, Low, Medium, High }

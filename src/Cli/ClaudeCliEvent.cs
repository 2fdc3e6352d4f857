/*
 * Holds one parsed CLI event: its kind, text, optional tool name, cost, token counts and session
 * id.
 */
namespace PrineVio.Cli;

internal sealed class ClaudeCliEvent
{
    public string Type { get; init; } = "";
    public string Text { get; init; } = "";
    public string? ToolName { get; init; }
    public double Cost { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public string? SessionId { get; init; }
}

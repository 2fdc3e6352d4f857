/*
 * Declares immutable positional records for plugin status, a build request's inputs, and a build
 * event, compared by value.
 */
namespace PrineVio.Services;

public sealed record FigmaStatusSnapshot(
    bool MarketplaceReady,
    bool PluginInstalled,
    string Version,
    string InstallPath);

public sealed record BuildRequest(
    string FileUrl,
    string NodeId,
    string Framework,
    string OutputDirectory,
    int MatchTarget,
    string? Hints = null);

/// <summary>
/// Only Type and Text are required; the rest default to null.
/// </summary>
public sealed record BuildEvent(
    string Type,
    string Text,
    string? Framework = null,
    string? WorkDir = null,
    string? SessionId = null);

/*
 * Immutable record pairing a relative path with a full path, compared by value.
 */
namespace PrineVio.ViewModels;

public sealed record ResultFile(string RelativePath, string Path);

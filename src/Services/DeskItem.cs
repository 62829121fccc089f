/*
 * Immutable record of a path, name, DeskCat category and IsPublic flag; equality compares all four
 * values.
 */
namespace PcOptimizer.Services;

public sealed record DeskItem(string Path, string Name, DeskCat Category, bool IsPublic);

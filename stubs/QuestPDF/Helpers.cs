// Small replacement for the QuestPDF library (not served by the package registry), holding only what
// src/RkBaski.cs calls.
namespace QuestPDF.Helpers;

/// <summary>Page size in points.</summary>
public readonly record struct PageSize(double Width, double Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(210 * 72 / 25.4, 297 * 72 / 25.4);
}

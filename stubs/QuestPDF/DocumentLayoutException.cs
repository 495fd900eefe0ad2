// Small replacement for the QuestPDF library (not served by the package registry), holding only what
// src/RkBaski.cs calls.
namespace QuestPDF.Drawing.Exceptions;

/// <summary>Thrown when a part of the content is taller than a page and cannot be split.</summary>
public sealed class DocumentLayoutException(string message) : Exception(message);

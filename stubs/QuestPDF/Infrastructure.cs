// Small replacement for the QuestPDF library (not served by the package registry), holding only what
// src/RkBaski.cs calls.
using System.Globalization;
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure;

/// <summary>A slot that takes one element; decorators fill it and hand back their own inner slot.</summary>
public interface IContainer;

public readonly struct Color
{
    internal XColor X { get; private init; }

    /// <summary>"#RRGGBB".</summary>
    public static Color FromHex(string hex) => new()
    {
        X = XColor.FromArgb(int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture) | unchecked((int)0xFF000000)),
    };
}

public enum Unit { Point, Millimetre }

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
}

/// <summary>Text style; also what Text and Span return. Unset values come from the page default.</summary>
public sealed class TextStyle
{
    internal string[]? Aile;
    internal float? Boyut, Carpan;
    internal Color? Renk;
    internal bool? Kalin, UstuCizili;

    public TextStyle FontFamily(params string[] aile) { Aile = aile; return this; }
    public TextStyle FontSize(float boyut) { Boyut = boyut; return this; }
    public TextStyle FontColor(Color renk) { Renk = renk; return this; }
    public TextStyle LineHeight(float carpan) { Carpan = carpan; return this; }
    // Only regular and bold faces are loaded, so every weight above regular draws bold.
    public TextStyle Bold() { Kalin = true; return this; }
    public TextStyle SemiBold() => Bold();
    public TextStyle ExtraBold() => Bold();
    public TextStyle Strikethrough() { UstuCizili = true; return this; }
}

internal static class Birimler
{
    public static double Pt(this Unit u, float v) => u == Unit.Millimetre ? v * 72 / 25.4 : v;
}

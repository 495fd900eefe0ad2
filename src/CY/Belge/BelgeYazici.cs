/*
 * Collects a printable document as a list of blocks and lays it out on A4 pages with PDFsharp.
 * Callers add blocks in reading order through the builder methods, and Kutu and IkiSutun run a
 * nested builder to collect their inner blocks. Pdf prepends the heading, asks each block its
 * height for the content width, and starts a new page when the next block would cross the bottom
 * limit. It then draws the block and, at the end, stamps page numbers. Every block derives from
 * Blok and must report exactly the height it draws, because the page walk advances by that height.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CY.Belge;

/// <summary>
/// Builds a printable A4 document from blocks (boxes, label/value tables, tables, totals, notes,
/// signatures) and renders it with PDFsharp. In every text "**…**" is bold and '\n' breaks the line.
/// </summary>
public sealed class BelgeYazici
{
    /// <summary>
    /// Blocks in drawing order. The heading fields start empty, and an empty Baslik suppresses the
    /// heading entirely.
    /// </summary>
    internal readonly List<Blok> Bloklar = [];
    internal string Baslik = "", AltBaslik = "", Firma = "", Bilgi = "";

    /// <summary>One-time PDF back-end set-up (the font resolver); safe to call before every document.</summary>
    public static void LisansAyarla() => PdfYazi.Kur();

    /// <summary>
    /// A section title: one full-width bold 11-point cell, 12 units of space above and a dark rule
    /// below.
    /// </summary>
    public void Bolum(string baslik) =>
        Bloklar.Add(new SatirBlok([1], [new(baslik, 11, true)]) { Ust = 12, AltCizgi = Stil.Koyu });

    /// <summary>
    /// The nested builder's blocks become the box's body; its heading fields are never read.
    /// </summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik) => Bloklar.Add(new KutuBlok(baslik, Ic(icerik)));

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) => Bloklar.Add(new IkiBlok(Ic(sol), Ic(sag)));

    /// <summary>Label/value pairs; sutun pairs per row (0: two on a wide area, one on a narrow one).</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string? Deger)> ciftler, int sutun = 0) =>
        Bloklar.Add(new TanimBlok([.. ciftler], sutun));

    /// <summary>A paragraph; kucuk sets it small and muted.</summary>
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool kucuk = false) =>
        Bloklar.Add(new SatirBlok([1], [new(metin, kucuk ? 8 : 9, false, hiza, kucuk ? Stil.Gri : null)]) { Ust = 4 });

    /// <summary>Right-hand totals; the last line is the result and is bold.</summary>
    public void Toplamlar(params (string Etiket, string Deger)[] satirlar)
    {
        for (int i = 0; i < satirlar.Length; i++)
        {
            bool son = i == satirlar.Length - 1;
            // Three cells at 45%, 33% and 22% of the width: an empty spacer, then the label and
            // the value, both right-aligned. Only the first line gets 8 units of space above. The
            // last line is bold with a 10-point value, and an empty call adds nothing.
            Bloklar.Add(new SatirBlok([0.45, 0.33, 0.22],
                [new(""), new(satirlar[i].Etiket, 9, son, Hiza.Sag), new(satirlar[i].Deger, son ? 10 : 9, son, Hiza.Sag)])
            { Ust = i == 0 ? 8 : 0, Dolgu = 1.5 });
        }
    }

    public void Not(string metin) =>
        Bloklar.Add(new SatirBlok([1], [new(metin, 7.5, false, Hiza.Sol, Stil.Gri)]) { Ust = 10 });

    public void Imzalar(params string[] adlar) => Bloklar.Add(new ImzaBlok(adlar));

    /// <summary>
    /// Runs the callback on a fresh builder and returns its block list, which the enclosing block
    /// then holds.
    /// </summary>
    private static List<Blok> Ic(Action<BelgeYazici> yaz)
    {
        var b = new BelgeYazici();
        yaz(b);
        return b.Bloklar;
    }

    /// <summary>Renders to PDF: A4 pages, heading on the first, page numbers on all; a table
    /// that crosses a page repeats its header.</summary>
    public byte[] Pdf()
    {
        PdfYazi.Kur();
        // A4 in points (595.28 by 841.89) with 40-point margins, giving a content width of 595.28
        // - 80 = 515.28. Alt is the lowest y a block may reach, leaving 14 points above the bottom
        // margin for the page number.
        const double Kenar = 40, En = 595.28, Boy = 841.89, Alt = Boy - Kenar - 14;
        using var pdf = new PdfDocument();
        pdf.Info.Title = Baslik;
        pdf.Info.Creator = Firma;
        var sayfalar = new List<XGraphics>();
        double y = 0, g = En - 2 * Kenar;
        // Adds a page, keeps its XGraphics for drawing and numbering, and moves y back to the top
        // margin.
        void YeniSayfa()
        {
            var s = pdf.AddPage();
            s.Width = XUnit.FromPoint(En);
            s.Height = XUnit.FromPoint(Boy);
            sayfalar.Add(XGraphics.FromPdfPage(s));
            y = Kenar;
        }
        YeniSayfa();
        var tum = Bas().Concat(Bloklar).ToList();
        for (int i = 0; i < tum.Count; i++)
        {
            var b = tum[i];
            double h = b.Yukseklik(g);
            // A table header is kept with its first row.
            double gerek = h + (b is SatirBlok { Birlikte: true } && i + 1 < tum.Count ? tum[i + 1].Yukseklik(g) : 0);
            // Because of the y > Kenar check, a block already at the top of a page is drawn there
            // even if it is taller than the page, so no empty pages are produced.
            if (y + gerek > Alt && y > Kenar)
            {
                YeniSayfa();
                // A row that carries its table header draws that header first on the new page,
                // then itself below it.
                if (b is SatirBlok { Baslik: { } tb })
                {
                    tb.Ciz(sayfalar[^1], Kenar, y, g);
                    y += tb.Yukseklik(g);
                }
            }
            b.Ciz(sayfalar[^1], Kenar, y, g);
            y += h;
        }
        var f = PdfYazi.Font(Stil.Aile, 7, false);
        // Numbers are drawn after all blocks, once the page count is known, as "Sayfa i / n"
        // right-aligned at the bottom margin. Each page's graphics is disposed only after that.
        for (int i = 0; i < sayfalar.Count; i++)
        {
            sayfalar[i].DrawString("Sayfa " + (i + 1) + " / " + sayfalar.Count, f, new XSolidBrush(Stil.Gri), En - Kenar, Boy - Kenar + 4,
                XStringFormats.BaseLineRight);
            sayfalar[i].Dispose();
        }
        using var ms = new MemoryStream();
        // The false argument keeps the memory stream open after saving, so its bytes can be read
        // back.
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    // The heading: title and firm on one line, subtitle and date/number below, then a rule.
    private IEnumerable<Blok> Bas()
    {
        if (Baslik.Length == 0) yield break;
        // Title on the left in 15-point bold and firm on the right in 10-point bold, split 62/38.
        // The next row holds the muted subtitle and date/number and ends in a dark rule.
        yield return new SatirBlok([0.62, 0.38], [new(Baslik, 15, true), new(Firma, 10, true, Hiza.Sag)]) { Dolgu = 1 };
        yield return new SatirBlok([0.62, 0.38], [new(AltBaslik, 9, false, Hiza.Sol, Stil.Gri), new(Bilgi, 9, false, Hiza.Sag, Stil.Gri)])
        { Dolgu = 2, AltCizgi = Stil.Koyu };
    }
}

internal static class Stil
{
    public const string Aile = "Segoe UI";
    /// <summary>
    /// Siyah is for text and Gri for muted text. Cizgi is for light rules and box frames, Zemin for
    /// header fills, and Koyu for strong rules and signature lines.
    /// </summary>
    public static readonly XColor Siyah = XColor.FromArgb(0x11, 0x11, 0x11), Gri = XColor.FromArgb(0x6B, 0x72, 0x80),
        Cizgi = XColor.FromArgb(0xCB, 0xD5, 0xE1), Zemin = XColor.FromArgb(0xF1, 0xF5, 0xF9), Koyu = XColor.FromArgb(0x37, 0x41, 0x51);
}

/// <summary>
/// A block is drawn at x, y with the available width g and must report exactly the height it draws,
/// since Pdf and YiginCiz advance by Yukseklik.
/// </summary>
internal abstract class Blok
{
    public abstract double Yukseklik(double g);
    public abstract void Ciz(XGraphics c, double x, double y, double g);

    public static double Yigin(List<Blok> b, double g) => b.Sum(x => x.Yukseklik(g));

    /// <summary>
    /// Stacks blocks top-down, moving y by each block's height, matching what Yigin sums.
    /// </summary>
    public static void YiginCiz(List<Blok> b, XGraphics c, double x, double y, double g)
    {
        foreach (var k in b) { k.Ciz(c, x, y, g); y += k.Yukseklik(g); }
    }
}

internal sealed record Hucre(string Metin, double Boyut = 9, bool Kalin = false, Hiza Hiza = Hiza.Sol, XColor? Renk = null)
{
    // "**" toggles bold.
    public IEnumerable<Parca> Parcalar()
    {
        // Splitting on "**" leaves every odd-indexed segment between a pair of markers, and those
        // flip weight against Kalin. "Toplam **120** TL" gives "Toplam ", a bold "120" and " TL".
        // Empty segments, such as the one before a leading "**", are skipped.
        var p = Metin.Split("**");
        for (int i = 0; i < p.Length; i++)
            if (p[i].Length > 0) yield return new Parca(p[i], PdfYazi.Font(Stil.Aile, Boyut, Kalin ^ (i % 2 == 1)), Renk ?? Stil.Siyah);
    }
}

/// <summary>One line of cells with relative widths: paragraphs, table rows, totals.</summary>
internal sealed class SatirBlok(double[] oranlar, Hucre[] hucreler) : Blok
{
    /// <summary>
    /// Ust is empty space above the row and is left outside its background and rules; Dolgu pads
    /// the text above and below.
    /// </summary>
    public double Ust, Dolgu = 2.5;
    public XColor? Zemin, AltCizgi, UstCizgi;
    /// <summary>Table header to repeat when this row starts a page.</summary>
    public SatirBlok? Baslik;
    /// <summary>
    /// Birlikte asks Pdf to keep this row on the same page as the block after it.
    /// </summary>
    public bool Birlikte;
    /// <summary>
    /// Wrapped lines are cached together with the width they were made for. Yukseklik and Ciz are
    /// called repeatedly with the same width, and a different width, as inside a box, wraps again.
    /// </summary>
    private (double, List<YaziSatiri>[])? son;
    private const double Ic = 3;

    private List<YaziSatiri>[] Dizgi(double g)
    {
        if (son is var (sonGenislik, sonDizgi) && sonGenislik == g) return sonDizgi;
        // Each cell wraps to its share of the width minus the inset on both sides, never below 1.
        var d = hucreler.Select((h, i) => PdfYazi.Sar(h.Parcalar(), Math.Max(1, g * oranlar[i] - 2 * Ic),
            PdfYazi.Font(Stil.Aile, h.Boyut, h.Kalin))).ToArray();
        son = (g, d);
        return d;
    }

    /// <summary>
    /// The height is the space above, the padding top and bottom, and the tallest wrapped cell.
    /// </summary>
    public override double Yukseklik(double g) => Ust + 2 * Dolgu + Dizgi(g).Max(d => PdfYazi.Boyut(d).Yukseklik);

    public override void Ciz(XGraphics c, double x, double y, double g)
    {
        y += Ust;
        // The background and rules cover only the padded row, not the Ust space above it.
        double h = Yukseklik(g) - Ust;
        if (Zemin is XColor z) c.DrawRectangle(new XSolidBrush(z), x, y, g, h);
        if (UstCizgi is XColor u) c.DrawLine(new XPen(u, 0.8), x, y, x + g, y);
        // The dark colour gets a 0.8-point line and any other colour a 0.4-point hairline.
        if (AltCizgi is XColor a) c.DrawLine(new XPen(a, a == Stil.Koyu ? 0.8 : 0.4), x, y + h, x + g, y + h);
        var d = Dizgi(g);
        for (int i = 0; i < d.Length; i++)
        {
            double w = g * oranlar[i];
            // Cells are placed left to right by ratio; each text starts inset by Ic and wraps
            // within the inset width.
            PdfYazi.Ciz(c, d[i], x + Ic, y + Dolgu, w - 2 * Ic, (int)hucreler[i].Hiza);
            x += w;
        }
    }
}

internal sealed class KutuBlok(string baslik, List<Blok> ic) : Blok
{
    private const double Dolgu = 5, Ust = 8;
    /// <summary>
    /// The box title is a shaded full-width row drawn inside the frame.
    /// </summary>
    private readonly SatirBlok bas = new([1], [new(baslik, 9, true)]) { Zemin = Stil.Zemin, Dolgu = 3 };

    /// <summary>
    /// Inner blocks are laid out 2 * Dolgu narrower than the box, so their height is measured at
    /// the width they are drawn at.
    /// </summary>
    public override double Yukseklik(double g) => Ust + bas.Yukseklik(g) + 2 * Dolgu + Yigin(ic, g - 2 * Dolgu);

    public override void Ciz(XGraphics c, double x, double y, double g)
    {
        bas.Ciz(c, x, y + Ust, g);
        // The frame starts below the Ust space and encloses both the title and the body.
        c.DrawRectangle(new XPen(Stil.Cizgi, 0.6), x, y + Ust, g, Yukseklik(g) - Ust);
        YiginCiz(ic, c, x + Dolgu, y + Ust + bas.Yukseklik(g) + Dolgu, g - 2 * Dolgu);
    }
}

internal sealed class IkiBlok(List<Blok> sol, List<Blok> sag) : Blok
{
    private const double Ara = 10;
    /// <summary>
    /// Each side gets half the width less half the 10-point gap, and the block is as tall as its
    /// taller side. The right side starts at x + (g + Ara) / 2, one gap past the end of the left.
    /// </summary>
    public override double Yukseklik(double g) => Math.Max(Yigin(sol, (g - Ara) / 2), Yigin(sag, (g - Ara) / 2));

    public override void Ciz(XGraphics c, double x, double y, double g)
    {
        YiginCiz(sol, c, x, y, (g - Ara) / 2);
        YiginCiz(sag, c, x + (g + Ara) / 2, y, (g - Ara) / 2);
    }
}

internal sealed class TanimBlok(List<(string Etiket, string? Deger)> ciftler, int sutun) : Blok
{
    private List<Blok> Satirlar(double g)
    {
        // With no fixed count, a width above 380 fits two pairs per row. The full page (515.28)
        // gets two, and one half of IkiSutun (252.64) gets one.
        int n = sutun > 0 ? sutun : g > 380 ? 2 : 1;
        // Each pair takes 1/n of the row, split 40% label and 60% value, so two pairs give 0.2,
        // 0.3, 0.2, 0.3.
        var oran = Enumerable.Range(0, 2 * n).Select(i => (i % 2 == 0 ? 0.4 : 0.6) / n).ToArray();
        var satirlar = new List<Blok>();
        // A short last row is padded with empty cells so its columns line up, and every row but
        // the last gets a light rule below. A null value prints as a dash.
        for (int r = 0; r < ciftler.Count; r += n)
            satirlar.Add(new SatirBlok(oran, Enumerable.Range(r, n).SelectMany(i => i < ciftler.Count
                ? new Hucre[] { new(ciftler[i].Etiket, 8, false, Hiza.Sol, Stil.Gri), new(ciftler[i].Deger ?? "—") }
                : [new(""), new("")]).ToArray()) { Dolgu = 2, AltCizgi = r + n < ciftler.Count ? Stil.Cizgi : null });
        return satirlar;
    }

    /// <summary>
    /// Rows are rebuilt for the given width on each call, so height and drawing always agree for
    /// that width.
    /// </summary>
    public override double Yukseklik(double g) => Yigin(Satirlar(g), g);
    public override void Ciz(XGraphics c, double x, double y, double g) => YiginCiz(Satirlar(g), c, x, y, g);
}

internal sealed class ImzaBlok(string[] adlar) : Blok
{
    public override double Yukseklik(double g) => 80;

    // Each party gets a blank space, a line to sign on and its caption below.
    public override void Ciz(XGraphics c, double x, double y, double g)
    {
        // Names share the width equally. Math.Max keeps the division defined when no names are
        // given, and then the loop draws nothing.
        double w = g / Math.Max(1, adlar.Length);
        var f = PdfYazi.Font(Stil.Aile, 8.5, false);
        for (int i = 0; i < adlar.Length; i++)
        {
            double sx = x + i * w;
            // Each line is inset 20 points on both sides of its share, and the name below is
            // wrapped to the same 40-point-narrower width.
            c.DrawLine(new XPen(Stil.Koyu, 0.6), sx + 20, y + 60, sx + w - 20, y + 60);
            PdfYazi.Ciz(c, PdfYazi.Sar([new Parca(adlar[i], f, Stil.Koyu)], w - 40, f), sx + 20, y + 63, w - 40, 1);
        }
    }
}

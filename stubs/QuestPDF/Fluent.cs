// Small replacement for the QuestPDF library (not served by the package registry), holding only what
// src/RkBaski.cs calls.
using CY.Belge;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> sayfalar;
    private DocumentMetadata? bilgi;

    private Document(List<PageDescriptor> sayfalar) => this.sayfalar = sayfalar;

    public static Document Create(Action<DocumentContainer> handler)
    {
        var c = new DocumentContainer();
        handler(c);
        return new Document(c.Sayfalar);
    }

    public Document WithMetadata(DocumentMetadata metadata) { bilgi = metadata; return this; }

    public byte[] GeneratePdf()
    {
        PdfYazi.Kur();
        using var pdf = new PdfDocument();
        // Only Title and Creator reach the PDF info in this stub; QuestPDF also writes the other
        // metadata fields.
        pdf.Info.Title = bilgi?.Title ?? string.Empty;
        pdf.Info.Creator = bilgi?.Creator ?? string.Empty;
        foreach (var p in sayfalar) Yerlestir(pdf, p);
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    private static void Yerlestir(PdfDocument pdf, PageDescriptor p)
    {
        var o = new Ortam(p.Varsayilan);
        double g = p.En - 2 * p.Kenar;
        if (p.Surekli)
        {
            // Continuous page: as tall as its content.
            double yukseklik = p.Icerik.Olc(o, g).Yukseklik;
            o.Grafik = Sayfa(pdf, p.En, yukseklik + 2 * p.Kenar);
            p.Icerik.Ciz(o, p.Kenar, p.Kenar, g, yukseklik);
            o.Grafik.Dispose();
            return;
        }
        double alan = p.Boy - 2 * p.Kenar, y = 0;
        var bloklar = p.Icerik.Icerik?.Bloklar() ?? [];
        foreach (var b in bloklar)
        {
            double h = b.Olc(o, g).Yukseklik;
            // A single block taller than the page area throws here, while QuestPDF carries text
            // that does not fit onto the following page.
            if (h > alan + 0.01) throw new DocumentLayoutException("İçerik bir sayfaya sığmıyor.");
            // The tolerance lets rows that add up to exactly the page height stay on it.
            if (o.Grafik == null || y + h > alan + 0.01) { o.Grafik?.Dispose(); o.Grafik = Sayfa(pdf, p.En, p.Boy); y = 0; }
            b.Ciz(o, p.Kenar, p.Kenar + y, g, h);
            y += h;
        }
        (o.Grafik ?? Sayfa(pdf, p.En, p.Boy)).Dispose();
    }

    private static XGraphics Sayfa(PdfDocument pdf, double en, double boy)
    {
        var s = pdf.AddPage();
        s.Width = XUnit.FromPoint(en);
        s.Height = XUnit.FromPoint(boy);
        return XGraphics.FromPdfPage(s);
    }
}

public sealed class DocumentContainer
{
    internal readonly List<PageDescriptor> Sayfalar = [];
    public DocumentContainer Page(Action<PageDescriptor> handler)
    {
        var p = new PageDescriptor();
        handler(p);
        Sayfalar.Add(p);
        return this;
    }
}

public sealed class PageDescriptor
{
    internal double En = PageSizes.A4.Width, Boy = PageSizes.A4.Height, Kenar;
    internal bool Surekli;
    internal TextStyle Varsayilan = new();
    internal readonly Kap Icerik = new();

    public void Size(PageSize size) => (En, Boy, Surekli) = (size.Width, size.Height, false);
    public void ContinuousSize(float width, Unit unit = Unit.Point) => (En, Surekli) = (unit.Pt(width), true);
    public void Margin(float value, Unit unit = Unit.Point) => Kenar = unit.Pt(value);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Varsayilan = handler(new TextStyle());
    public IContainer Content() => Icerik;
}

public sealed class ColumnDescriptor
{
    internal readonly Sutunlar E = new();
    public IContainer Item() { var k = new Kap(); E.Ogeler.Add(k); return k; }
}

public sealed class RowDescriptor
{
    internal readonly Satir E = new();
    public IContainer RelativeItem(float size = 1) { var k = new Kap(); E.Ogeler.Add((size, k)); return k; }
    public IContainer AutoItem() { var k = new Kap(); E.Ogeler.Add((null, k)); return k; }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<double> Agirliklar = [];
    public void RelativeColumn(float size = 1) => Agirliklar.Add(size);
}

public sealed class TableDescriptor
{
    internal readonly TableColumnsDefinitionDescriptor Sutunlar = new();
    internal readonly List<Kap> Hucreler = [];
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Sutunlar);
    public IContainer Cell() { var k = new Kap(); Hucreler.Add(k); return k; }
}

public sealed class DecorationDescriptor
{
    internal readonly Susleme E = new();
    public IContainer Before() => E.Once;
    public IContainer Content() => E.Orta;
    public IContainer After() => E.Sonra;
}

public sealed class TextDescriptor
{
    internal readonly Yazi E = new();
    public TextStyle Span(string text) => E.Ekle(text);
}

public sealed class SvgDescriptor
{
    // The barcode SVG says preserveAspectRatio="none", so it always fills the area.
    public SvgDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    internal Color Renk = Color.FromHex("#000000");
    public LineDescriptor LineColor(Color color) { Renk = color; return this; }
}

public static class ContainerExtensions
{
    private static Kap K(IContainer c) => (Kap)c;

    private static IContainer Sar(IContainer c, Sarici e)
    {
        K(c).Icerik = e;
        return e.Ic;
    }

    public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Sar(c, new Sabit(null, unit.Pt(value)));
    public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) => Sar(c, new Sabit(unit.Pt(value), null));
    public static IContainer Border(this IContainer c, float value) => Sar(c, new Kenar(value));

    public static IContainer BorderColor(this IContainer c, Color color)
    {
        if (K(c).Sahip is Kenar k) k.Renk = color;
        return c;
    }

    public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) => Sar(c, new Dolgu(0, unit.Pt(value), 0, unit.Pt(value)));
    public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) => Sar(c, new Dolgu(unit.Pt(value), 0, unit.Pt(value), 0));
    public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Sar(c, new Dolgu(0, unit.Pt(value), 0, 0));
    public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Sar(c, new Dolgu(unit.Pt(value), 0, 0, 0));
    public static IContainer AlignCenter(this IContainer c) => Sar(c, new Hizala(true, false));
    public static IContainer AlignBottom(this IContainer c) => Sar(c, new Hizala(false, true));
    public static IContainer ScaleToFit(this IContainer c) => Sar(c, new Olcekle());
    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        K(c).Icerik = d.E;
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        K(c).Icerik = d.E;
    }

    /// <summary>Cells fill rows left to right; the table is a column of rows, so pages break between rows.</summary>
    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        var w = d.Sutunlar.Agirliklar.Count > 0 ? d.Sutunlar.Agirliklar : [1];
        var e = new Sutunlar();
        for (int i = 0; i < d.Hucreler.Count; i += w.Count)
        {
            var r = new Satir();
            for (int j = 0; j < w.Count; j++) r.Ogeler.Add((w[j], i + j < d.Hucreler.Count ? d.Hucreler[i + j] : new Kap()));
            e.Ogeler.Add(new Kap { Icerik = r });
        }
        K(c).Icerik = e;
    }

    public static void Decoration(this IContainer c, Action<DecorationDescriptor> handler)
    {
        var d = new DecorationDescriptor();
        handler(d);
        K(c).Icerik = d.E;
    }

    public static TextStyle Text(this IContainer c, string text)
    {
        var y = new Yazi();
        K(c).Icerik = y;
        return y.Ekle(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        K(c).Icerik = d.E;
    }

    public static SvgDescriptor Svg(this IContainer c, string svg)
    {
        K(c).Icerik = new SvgCizim(svg);
        return new SvgDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
    {
        var d = new LineDescriptor();
        K(c).Icerik = new Cizgi(thickness, d);
        return d;
    }
}

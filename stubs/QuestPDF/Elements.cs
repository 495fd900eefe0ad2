// Small replacement for the QuestPDF library (not served by the package registry), holding only what
// src/RkBaski.cs calls. These internal elements measure and draw the tree the fluent calls build.
using System.Globalization;
using System.Xml.Linq;
using CY.Belge;
using PdfSharp.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

internal readonly record struct Boyut(double G, double Y);

/// <summary>Page default text style, and the graphics being drawn on (unset while measuring).</summary>
internal sealed class Ortam(TextStyle varsayilan)
{
    public readonly TextStyle V = varsayilan;
    public XGraphics G = null!;
}

internal sealed class Kap : IContainer
{
    public Eleman? Icerik;
    // The decorator owning this slot, so BorderColor can reach the Border before it.
    public Eleman? Sahip;
    public Boyut Olc(Ortam o, double g) => Icerik?.Olc(o, g) ?? default;
    public void Ciz(Ortam o, double x, double y, double g, double h) => Icerik?.Ciz(o, x, y, g, h);
}

internal abstract class Eleman
{
    /// <summary>Natural size when given width g.</summary>
    public abstract Boyut Olc(Ortam o, double g);
    public abstract void Ciz(Ortam o, double x, double y, double g, double h);
    /// <summary>Parts a page may break between.</summary>
    public virtual IEnumerable<Eleman> Bloklar() => [this];
}

internal abstract class Sarici : Eleman
{
    public readonly Kap Ic = new();
    protected Sarici() => Ic.Sahip = this;
}

internal sealed class Dolgu(double sol, double ust, double sag, double alt) : Sarici
{
    public override Boyut Olc(Ortam o, double g)
    {
        var b = Ic.Olc(o, g - sol - sag);
        return new(b.G + sol + sag, b.Y + ust + alt);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h) =>
        Ic.Ciz(o, x + sol, y + ust, g - sol - sag, h - ust - alt);
}

internal sealed class Sabit(double? gen, double? yuk) : Sarici
{
    public override Boyut Olc(Ortam o, double g)
    {
        var b = Ic.Olc(o, gen ?? g);
        return new(gen ?? b.G, yuk ?? b.Y);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h) => Ic.Ciz(o, x, y, gen ?? g, yuk ?? h);
}

internal sealed class Kenar(double kalinlik) : Sarici
{
    public Color Renk = Color.FromHex("#000000");
    public override Boyut Olc(Ortam o, double g) => Ic.Olc(o, g);

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        Ic.Ciz(o, x, y, g, h);
        o.G.DrawRectangle(new XPen(Renk.X, kalinlik), x, y, g, h);
    }
}

internal sealed class Hizala(bool orta, bool alta) : Sarici
{
    public override Boyut Olc(Ortam o, double g) => Ic.Olc(o, g);

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        var b = Ic.Olc(o, g);
        // A hair of slack so text measured at its own width does not wrap again.
        Ic.Ciz(o, orta ? x + (g - b.G) / 2 : x, alta ? y + h - b.Y : y, orta ? b.G + 0.5 : g, alta ? b.Y : h);
    }
}

internal sealed class Olcekle : Sarici
{
    public override Boyut Olc(Ortam o, double g) => Ic.Olc(o, g);

    // Shrinks until the content, laid out on the widened area, fits the height.
    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        double s = 1;
        for (int i = 0; i < 60 && Ic.Olc(o, g / s).Y * s > h + 0.01; i++) s *= 0.95;
        var st = o.G.Save();
        o.G.TranslateTransform(x, y);
        o.G.ScaleTransform(s);
        Ic.Ciz(o, 0, 0, g / s, h / s);
        o.G.Restore(st);
    }
}

internal sealed class Sutunlar : Eleman
{
    public readonly List<Kap> Ogeler = [];

    public override Boyut Olc(Ortam o, double g)
    {
        double gg = 0, yy = 0;
        foreach (var k in Ogeler) { var b = k.Olc(o, g); gg = Math.Max(gg, b.G); yy += b.Y; }
        return new(gg, yy);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        foreach (var k in Ogeler) { double yy = k.Olc(o, g).Y; k.Ciz(o, x, y, g, yy); y += yy; }
    }

    public override IEnumerable<Eleman> Bloklar() => Ogeler.Where(k => k.Icerik != null).Select(k => k.Icerik!);
}

internal sealed class Satir : Eleman
{
    /// <summary>Relative items carry a weight; auto items (null) take their natural width.</summary>
    public readonly List<(double? Agirlik, Kap K)> Ogeler = [];

    private double[] Genislikler(Ortam o, double g)
    {
        var w = new double[Ogeler.Count];
        double sabit = 0, toplam = 0;
        for (int i = 0; i < w.Length; i++)
            if (Ogeler[i].Agirlik is double a) toplam += a; else sabit += w[i] = Ogeler[i].K.Olc(o, g).G;
        for (int i = 0; i < w.Length; i++)
            if (Ogeler[i].Agirlik is double a) w[i] = Math.Max(0, g - sabit) * a / toplam;
        return w;
    }

    public override Boyut Olc(Ortam o, double g)
    {
        var w = Genislikler(o, g);
        return new(g, Ogeler.Select((k, i) => k.K.Olc(o, w[i]).Y).DefaultIfEmpty().Max());
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        var w = Genislikler(o, g);
        for (int i = 0; i < w.Length; i++) { Ogeler[i].K.Ciz(o, x, y, w[i], h); x += w[i]; }
    }
}

internal sealed class Susleme : Eleman
{
    public readonly Kap Once = new(), Orta = new(), Sonra = new();

    public override Boyut Olc(Ortam o, double g) => new(g, Once.Olc(o, g).Y + Orta.Olc(o, g).Y + Sonra.Olc(o, g).Y);

    // Before sits at the top, After at the bottom, and the content takes the height between.
    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        double a = Once.Olc(o, g).Y, c = Sonra.Olc(o, g).Y;
        Once.Ciz(o, x, y, g, a);
        Orta.Ciz(o, x, y + a, g, Math.Max(0, h - a - c));
        Sonra.Ciz(o, x, y + h - c, g, c);
    }
}

internal sealed class Yazi : Eleman
{
    public readonly List<(string Metin, TextStyle Stil)> Parcalar = [];
    private (Ortam, double, List<YaziSatiri>)? son;

    public TextStyle Ekle(string metin)
    {
        var s = new TextStyle();
        Parcalar.Add((metin, s));
        return s;
    }

    private static XFont Font(TextStyle v, TextStyle s) => PdfYazi.Font((s.Aile ?? v.Aile ?? ["Lato"])[0],
        s.Boyut ?? v.Boyut ?? 12, s.Kalin ?? v.Kalin ?? false, s.Ustu ?? v.Ustu ?? false);

    private List<YaziSatiri> Dizgi(Ortam o, double g)
    {
        if (son is var (so, sg, ss) && so == o && sg == g) return ss;
        var satirlar = PdfYazi.Sar(Parcalar.Select(p => new Parca(p.Metin, Font(o.V, p.Stil),
            (p.Stil.Renk ?? o.V.Renk ?? Color.FromHex("#000000")).X, p.Stil.Carpan ?? o.V.Carpan ?? 1)), g, Font(o.V, o.V));
        son = (o, g, satirlar);
        return satirlar;
    }

    public override Boyut Olc(Ortam o, double g)
    {
        var (gg, yy) = PdfYazi.Boyut(Dizgi(o, g));
        return new(gg, yy);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h) => PdfYazi.Ciz(o.G, Dizgi(o, g), x, y, g);
}

/// <summary>The rect and text subset of SVG that barcodes use, stretched to the area (preserveAspectRatio none).</summary>
internal sealed class SvgCizim : Eleman
{
    private readonly double en, boy;
    private readonly List<XRect> kutular = [];
    private readonly List<XElement> yazilar = [];

    public SvgCizim(string svg)
    {
        var kok = XElement.Parse(svg);
        var vb = ((string?)kok.Attribute("viewBox") ?? "0 0 100 100").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (en, boy) = (Sayi(vb[2]), Sayi(vb[3]));
        foreach (var e in kok.Descendants())
            if (e.Name.LocalName == "rect") kutular.Add(new XRect(A(e, "x"), A(e, "y"), A(e, "width"), A(e, "height")));
            else if (e.Name.LocalName == "text") yazilar.Add(e);
    }

    private static double Sayi(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    private static double A(XElement e, string ad) => Sayi((string?)e.Attribute(ad) ?? "0");

    public override Boyut Olc(Ortam o, double g) => new(g, g * boy / en);

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        var st = o.G.Save();
        o.G.TranslateTransform(x, y);
        o.G.ScaleTransform(g / en, h / boy);
        foreach (var r in kutular) o.G.DrawRectangle(XBrushes.Black, r);
        foreach (var e in yazilar)
        {
            // Characters are placed one by one to honour letter-spacing around the anchor.
            var f = PdfYazi.Font(((string?)e.Attribute("font-family") ?? "mono").Split(',')[0].Trim(), A(e, "font-size"), false);
            string m = e.Value;
            double ls = A(e, "letter-spacing");
            var w = m.Select(c => PdfYazi.Olc(c.ToString(), f)).ToArray();
            double toplam = w.Sum() + ls * Math.Max(0, m.Length - 1);
            double cx = A(e, "x") - ((string?)e.Attribute("text-anchor") switch { "middle" => toplam / 2, "end" => toplam, _ => 0 });
            for (int i = 0; i < m.Length; i++)
            {
                o.G.DrawString(m[i].ToString(), f, XBrushes.Black, cx, A(e, "y"), XStringFormats.BaseLineLeft);
                cx += w[i] + ls;
            }
        }
        o.G.Restore(st);
    }
}

internal sealed class Cizgi(double kalinlik, LineDescriptor d) : Eleman
{
    public override Boyut Olc(Ortam o, double g) => new(g, kalinlik);

    public override void Ciz(Ortam o, double x, double y, double g, double h) =>
        o.G.DrawLine(new XPen(d.Renk.X, kalinlik), x, y + kalinlik / 2, x + g, y + kalinlik / 2);
}

// Small replacement for the QuestPDF library (not served by the package registry), holding only what
// src/RkBaski.cs calls. These internal elements measure and draw the tree the fluent calls build.
using System.Globalization;
using System.Xml.Linq;
using CY.Belge;
using PdfSharp.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

internal readonly record struct Boyut(double Genislik, double Yukseklik);

/// <summary>Page default text style, and the graphics being drawn on (unset while measuring).</summary>
internal sealed class Ortam(TextStyle varsayilan)
{
    public readonly TextStyle Varsayilan = varsayilan;
    public XGraphics Grafik = null!;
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
        return new(b.Genislik + sol + sag, b.Yukseklik + ust + alt);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h) =>
        Ic.Ciz(o, x + sol, y + ust, g - sol - sag, h - ust - alt);
}

internal sealed class Sabit(double? gen, double? yuk) : Sarici
{
    public override Boyut Olc(Ortam o, double g)
    {
        var b = Ic.Olc(o, gen ?? g);
        return new(gen ?? b.Genislik, yuk ?? b.Yukseklik);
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
        o.Grafik.DrawRectangle(new XPen(Renk.X, kalinlik), x, y, g, h);
    }
}

internal sealed class Hizala(bool orta, bool alta) : Sarici
{
    public override Boyut Olc(Ortam o, double g) => Ic.Olc(o, g);

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        var b = Ic.Olc(o, g);
        // A hair of slack so text measured at its own width does not wrap again.
        Ic.Ciz(o, orta ? x + (g - b.Genislik) / 2 : x, alta ? y + h - b.Yukseklik : y, orta ? b.Genislik + 0.5 : g, alta ? b.Yukseklik : h);
    }
}

internal sealed class Olcekle : Sarici
{
    public override Boyut Olc(Ortam o, double g) => Ic.Olc(o, g);

    // Shrinks until the content, laid out on the widened area, fits the height.
    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        double s = 1;
        for (int i = 0; i < 60 && Ic.Olc(o, g / s).Yukseklik * s > h + 0.01; i++) s *= 0.95;
        var st = o.Grafik.Save();
        o.Grafik.TranslateTransform(x, y);
        o.Grafik.ScaleTransform(s);
        Ic.Ciz(o, 0, 0, g / s, h / s);
        o.Grafik.Restore(st);
    }
}

internal sealed class Sutunlar : Eleman
{
    public readonly List<Kap> Ogeler = [];

    public override Boyut Olc(Ortam o, double g)
    {
        double genislik = 0, yukseklik = 0;
        foreach (var k in Ogeler) { var b = k.Olc(o, g); genislik = Math.Max(genislik, b.Genislik); yukseklik += b.Yukseklik; }
        return new(genislik, yukseklik);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        foreach (var k in Ogeler) { double yukseklik = k.Olc(o, g).Yukseklik; k.Ciz(o, x, y, g, yukseklik); y += yukseklik; }
    }

    public override IEnumerable<Eleman> Bloklar() => Ogeler.Where(k => k.Icerik != null).Select(k => k.Icerik!);
}

internal sealed class Satir : Eleman
{
    /// <summary>Relative items carry a weight; auto items (null) take their natural width.</summary>
    public readonly List<(double? Agirlik, Kap Kap)> Ogeler = [];

    private double[] Genislikler(Ortam o, double g)
    {
        var w = new double[Ogeler.Count];
        double sabit = 0, toplam = 0;
        for (int i = 0; i < w.Length; i++)
            if (Ogeler[i].Agirlik is double a) toplam += a; else sabit += w[i] = Ogeler[i].Kap.Olc(o, g).Genislik;
        for (int i = 0; i < w.Length; i++)
            if (Ogeler[i].Agirlik is double a) w[i] = Math.Max(0, g - sabit) * a / toplam;
        return w;
    }

    public override Boyut Olc(Ortam o, double g)
    {
        var w = Genislikler(o, g);
        return new(g, Ogeler.Select((k, i) => k.Kap.Olc(o, w[i]).Yukseklik).DefaultIfEmpty().Max());
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        var w = Genislikler(o, g);
        for (int i = 0; i < w.Length; i++) { Ogeler[i].Kap.Ciz(o, x, y, w[i], h); x += w[i]; }
    }
}

internal sealed class Susleme : Eleman
{
    public readonly Kap Once = new(), Orta = new(), Sonra = new();

    public override Boyut Olc(Ortam o, double g) => new(g, Once.Olc(o, g).Yukseklik + Orta.Olc(o, g).Yukseklik + Sonra.Olc(o, g).Yukseklik);

    // Before sits at the top, After at the bottom, and the content takes the height between.
    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        double ust = Once.Olc(o, g).Yukseklik, alt = Sonra.Olc(o, g).Yukseklik;
        Once.Ciz(o, x, y, g, ust);
        Orta.Ciz(o, x, y + ust, g, Math.Max(0, h - ust - alt));
        Sonra.Ciz(o, x, y + h - alt, g, alt);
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
        s.Boyut ?? v.Boyut ?? 12, s.Kalin ?? v.Kalin ?? false, s.UstuCizili ?? v.UstuCizili ?? false);

    private List<YaziSatiri> Dizgi(Ortam o, double g)
    {
        if (son is var (sonOrtam, sonGenislik, sonSatirlar) && sonOrtam == o && sonGenislik == g) return sonSatirlar;
        var satirlar = PdfYazi.Sar(Parcalar.Select(p => new Parca(p.Metin, Font(o.Varsayilan, p.Stil),
            (p.Stil.Renk ?? o.Varsayilan.Renk ?? Color.FromHex("#000000")).X, p.Stil.Carpan ?? o.Varsayilan.Carpan ?? 1)), g, Font(o.Varsayilan, o.Varsayilan));
        son = (o, g, satirlar);
        return satirlar;
    }

    public override Boyut Olc(Ortam o, double g)
    {
        var (genislik, yukseklik) = PdfYazi.Boyut(Dizgi(o, g));
        return new(genislik, yukseklik);
    }

    public override void Ciz(Ortam o, double x, double y, double g, double h) => PdfYazi.Ciz(o.Grafik, Dizgi(o, g), x, y, g);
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
        // This stub reads only rect and text elements, fills every rect black whatever its fill
        // attribute, and skips all other shapes. The Svg element of QuestPDF renders the whole
        // SVG.
        foreach (var e in kok.Descendants())
            if (e.Name.LocalName == "rect") kutular.Add(new XRect(Oznitelik(e, "x"), Oznitelik(e, "y"), Oznitelik(e, "width"), Oznitelik(e, "height")));
            else if (e.Name.LocalName == "text") yazilar.Add(e);
    }

    private static double Sayi(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    private static double Oznitelik(XElement e, string ad) => Sayi((string?)e.Attribute(ad) ?? "0");

    public override Boyut Olc(Ortam o, double g) => new(g, g * boy / en);

    public override void Ciz(Ortam o, double x, double y, double g, double h)
    {
        var st = o.Grafik.Save();
        o.Grafik.TranslateTransform(x, y);
        o.Grafik.ScaleTransform(g / en, h / boy);
        foreach (var r in kutular) o.Grafik.DrawRectangle(XBrushes.Black, r);
        foreach (var e in yazilar)
        {
            // Characters are placed one by one to honour letter-spacing around the anchor.
            var f = PdfYazi.Font(((string?)e.Attribute("font-family") ?? "mono").Split(',')[0].Trim(), Oznitelik(e, "font-size"), false);
            string m = e.Value;
            double ls = Oznitelik(e, "letter-spacing");
            var w = m.Select(c => PdfYazi.Olc(c.ToString(), f)).ToArray();
            double toplam = w.Sum() + ls * Math.Max(0, m.Length - 1);
            double cx = Oznitelik(e, "x") - ((string?)e.Attribute("text-anchor") switch { "middle" => toplam / 2, "end" => toplam, _ => 0 });
            for (int i = 0; i < m.Length; i++)
            {
                o.Grafik.DrawString(m[i].ToString(), f, XBrushes.Black, cx, Oznitelik(e, "y"), XStringFormats.BaseLineLeft);
                cx += w[i] + ls;
            }
        }
        o.Grafik.Restore(st);
    }
}

internal sealed class Cizgi(double kalinlik, LineDescriptor d) : Eleman
{
    public override Boyut Olc(Ortam o, double g) => new(g, kalinlik);

    public override void Ciz(Ortam o, double x, double y, double g, double h) =>
        o.Grafik.DrawLine(new XPen(d.Renk.X, kalinlik), x, y + kalinlik / 2, x + g, y + kalinlik / 2);
}

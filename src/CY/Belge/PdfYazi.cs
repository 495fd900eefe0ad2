using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace CY.Belge;

// Text on PDFsharp, shared with the QuestPDF stand-in (stubs/QuestPDF links this file): fonts come from the
// OS font folders, and runs of styled text are measured, wrapped and drawn the same way in both.
internal sealed class YaziCozucu : IFontResolver
{
    private static readonly string[] Klasorler =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts/truetype/dejavu",
        "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF", "/usr/local/share/fonts", "/Library/Fonts",
    ];

    // Windows faces first, DejaVu last; [0] regular, [1] bold.
    private static readonly string[][] Sans = [["segoeui.ttf", "arial.ttf", "DejaVuSans.ttf"], ["segoeuib.ttf", "arialbd.ttf", "DejaVuSans-Bold.ttf"]];
    private static readonly string[][] Mono = [["consola.ttf", "cour.ttf", "DejaVuSansMono.ttf"], ["consolab.ttf", "courbd.ttf", "DejaVuSansMono-Bold.ttf"]];

    // Any family not recognised as fixed-width falls back to the sans face.
    public static bool MonoMu(string aile) =>
        aile.Contains("mono", StringComparison.OrdinalIgnoreCase) || aile.Contains("consolas", StringComparison.OrdinalIgnoreCase)
        || aile.Contains("courier", StringComparison.OrdinalIgnoreCase);

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var liste = MonoMu(familyName) ? Mono : Sans;
        string? yol = Bul(liste[bold ? 1 : 0]);
        if (yol != null) return new FontResolverInfo(yol);
        // No bold file: the regular face is emboldened by PDFsharp.
        yol = Bul(liste[0]) ?? throw new InvalidOperationException("Yazı tipi bulunamadı: " + familyName);
        return new FontResolverInfo(yol, bold, false);
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

    private static string? Bul(string[] dosyalar)
    {
        foreach (string d in dosyalar)
            foreach (string k in Klasorler)
                if (k.Length > 0 && File.Exists(Path.Combine(k, d))) return Path.Combine(k, d);
        return null;
    }
}

/// <summary>One styled run of text; Carpan scales the line height.</summary>
internal sealed record Parca(string Metin, XFont Font, XColor Renk, double Carpan = 1);

internal sealed class YaziSatiri
{
    public readonly List<(double X, Parca P)> Ogeler = [];
    public double Genislik, Dolu, Ust, Alt;
    public double Yukseklik => Ust + Alt;
}

internal static class PdfYazi
{
    private static readonly object Kilit = new();
    // Per thread: fonts and the measuring context are not shared between documents rendered in parallel.
    [ThreadStatic] private static Dictionary<(string, double, XFontStyleEx), XFont>? fontlar;
    [ThreadStatic] private static XGraphics? olcer;

    /// <summary>Installs the font resolver once; PDFsharp allows only one per process.</summary>
    public static void Kur()
    {
        lock (Kilit)
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new YaziCozucu();
    }

    public static XFont Font(string aile, double boyut, bool kalin, bool ustuCizili = false)
    {
        Kur();
        var stil = (kalin ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (ustuCizili ? XFontStyleEx.Strikeout : 0);
        fontlar ??= [];
        if (!fontlar.TryGetValue((aile, boyut, stil), out var f)) fontlar[(aile, boyut, stil)] = f = new XFont(aile, boyut, stil);
        return f;
    }

    public static double Olc(string metin, XFont f) =>
        (olcer ??= XGraphics.CreateMeasureContext(new XSize(1e4, 1e4), XGraphicsUnit.Point, XPageDirection.Downwards, null!))
        .MeasureString(metin, f).Width;

    /// <summary>Wraps runs into lines no wider than genislik; '\n' breaks a line, over-long words break by character.</summary>
    public static List<YaziSatiri> Sar(IEnumerable<Parca> parcalar, double genislik, XFont taban)
    {
        var satirlar = new List<YaziSatiri> { new() };
        foreach (var p in parcalar)
            foreach (string parca in Parcala(p.Metin))
            {
                if (parca == "\n") { satirlar.Add(new()); continue; }
                string kalan = parca;
                while (kalan.Length > 0)
                {
                    var s = satirlar[^1];
                    double w = Olc(kalan, p.Font), wk = Olc(kalan.TrimEnd(), p.Font);
                    // Fit is judged without trailing spaces; spaces left at a wrap point are dropped.
                    if (s.Ogeler.Count > 0 && s.Genislik + wk > genislik + 0.01)
                    {
                        if (kalan.Trim().Length == 0) break;
                        satirlar.Add(s = new());
                    }
                    string koy = kalan;
                    if (wk > genislik + 0.01 && kalan.TrimEnd().Length > 1)
                    {
                        int n = kalan.Length - 1;
                        while (n > 1 && Olc(kalan[..n], p.Font) > genislik) n--;
                        w = Olc(koy = kalan[..n], p.Font);
                    }
                    Ekle(s, p with { Metin = koy }, w);
                    kalan = kalan[koy.Length..];
                }
            }
        foreach (var s in satirlar)
            if (s.Ogeler.Count == 0) Olcu(s, taban, 1);
        return satirlar;
    }

    private static void Ekle(YaziSatiri s, Parca p, double w)
    {
        // Pieces of the same style on one line are drawn as one string, so the PDF text keeps its spaces.
        if (s.Ogeler.Count > 0 && s.Ogeler[^1].P is var o && o.Font == p.Font && o.Renk == p.Renk && o.Carpan == p.Carpan)
            s.Ogeler[^1] = (s.Ogeler[^1].X, o with { Metin = o.Metin + p.Metin });
        else s.Ogeler.Add((s.Genislik, p));
        string kirpik = p.Metin.TrimEnd();
        if (kirpik.Length > 0) s.Dolu = s.Genislik + (kirpik.Length == p.Metin.Length ? w : Olc(kirpik, p.Font));
        s.Genislik += w;
        Olcu(s, p.Font, p.Carpan);
    }

    // Ascent and descent of the font, with the line-height factor's extra space split above and below.
    private static void Olcu(YaziSatiri s, XFont f, double carpan)
    {
        double em = f.Metrics.UnitsPerEm, ust = f.Size * f.Metrics.Ascent / em, alt = f.Size * f.Metrics.Descent / em;
        double ek = (carpan - 1) * (ust + alt) / 2;
        s.Ust = Math.Max(s.Ust, ust + ek);
        s.Alt = Math.Max(s.Alt, alt + ek);
    }

    // Words keep their trailing spaces; line breaks are separate pieces.
    private static IEnumerable<string> Parcala(string metin)
    {
        int bas = 0;
        for (int i = 0; i < metin.Length; i++)
        {
            if (metin[i] == '\n') { if (i > bas) yield return metin[bas..i]; yield return "\n"; bas = i + 1; }
            else if (metin[i] == ' ' && (i + 1 == metin.Length || metin[i + 1] != ' ')) { yield return metin[bas..(i + 1)]; bas = i + 1; }
        }
        if (bas < metin.Length) yield return metin[bas..];
    }

    public static (double Genislik, double Yukseklik) Boyut(List<YaziSatiri> satirlar) =>
        (satirlar.Max(s => s.Dolu), satirlar.Sum(s => s.Yukseklik));

    /// <summary>Draws wrapped lines from the top edge y; hiza 0 left, 1 centre, 2 right within genislik.</summary>
    public static void Ciz(XGraphics g, List<YaziSatiri> satirlar, double x, double y, double genislik, int hiza = 0)
    {
        foreach (var s in satirlar)
        {
            double dx = hiza == 0 ? 0 : (genislik - s.Dolu) / (hiza == 1 ? 2 : 1);
            foreach (var (ox, p) in s.Ogeler)
                if (p.Metin.Trim().Length > 0)
                    g.DrawString(p.Metin.TrimEnd(), p.Font, new XSolidBrush(p.Renk), x + dx + ox, y + s.Ust, XStringFormats.BaseLineLeft);
            y += s.Yukseklik;
        }
    }
}

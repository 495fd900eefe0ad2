using System.Globalization;
using System.Runtime.CompilerServices;
using CY.Veri;

namespace CY.Belge;

/// <summary>Registered documents (by code, per Davranis), their rendering for a record, and tables.</summary>
public static class BelgeServisi
{
    private static readonly ConditionalWeakTable<Davranis, Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>>> Kayitli = new();

    // Headings for codes whose words are written without Turkish letters.
    private static readonly Dictionary<string, string> Basliklar = new(StringComparer.Ordinal)
    {
        ["veresiye-ekstresi"] = "Veresiye ekstresi", ["tahsilat-makbuzu"] = "Tahsilat makbuzu", ["gun-sonu-raporu"] = "Gün sonu raporu",
        ["sayim-tutanagi"] = "Sayım tutanağı", ["imha-tutanagi"] = "İmha tutanağı", ["tedarikci-ekstresi"] = "Tedarikçi ekstresi",
    };

    /// <summary>Registers a document writer under its code; a later registration of the same code replaces it.</summary>
    public static void Kaydet(Davranis d, string belge, Action<BelgeYazici, Kayit, Uygulama> yaz)
    {
        lock (Kayitli) Kayitli.GetOrCreateValue(d)[belge] = yaz;
    }

    /// <summary>The writer registered under the code, or null.</summary>
    public static Action<BelgeYazici, Kayit, Uygulama>? Bul(Davranis d, string belge)
    {
        lock (Kayitli) return Kayitli.TryGetValue(d, out var s) && s.TryGetValue(belge, out var y) ? y : null;
    }

    /// <summary>A readable heading for a document code: "gun-sonu-raporu" → "Gün sonu raporu".</summary>
    public static string Baslik(string belge) => Basliklar.TryGetValue(belge, out var b) ? b
        : belge.Length == 0 ? belge : char.ToUpper(belge[0], CultureInfo.GetCultureInfo("tr-TR")) + belge[1..].Replace('-', ' ').Replace('_', ' ');

    /// <summary>Renders the document registered as belge on app.Davranis for record varlik/id: heading from the code,
    /// the record's display name as subtitle, the firm name, today's date.</summary>
    public static byte[] Pdf(Uygulama app, string belge, string varlik, long id)
    {
        var yaz = Bul(app.Davranis, belge) ?? throw new InvalidOperationException("Tanımsız belge: " + belge);
        var k = app.Bul(varlik, id) ?? throw new InvalidOperationException("Kayıt bulunamadı: " + varlik + " #" + id);
        var b = Yazici(app, Baslik(belge), app.GorunumAdi(varlik, id), null, Saat.Bugun);
        yaz(b, k, app);
        return b.Pdf();
    }

    /// <summary>Writes a PDF into the documents folder as &lt;safe name&gt;.pdf, logs it, returns the path.</summary>
    public static string Dosya(Uygulama app, byte[] pdf, string dosyaAdi)
    {
        Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
        string yol = Path.Combine(app.Yollar.BelgelerKlasoru, BelgeBicim.GuvenliDosyaAdi(dosyaAdi) + ".pdf");
        File.WriteAllBytes(yol, pdf);
        app.KayitEkle("disa", null, null, Path.GetFileName(yol));
        return yol;
    }

    /// <summary>A new document with its heading: title, subtitle, firm name (setting firma_adi), number and date.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime? tarih) => new()
    {
        Baslik = baslik, AltBaslik = altBaslik ?? "", Firma = app.Ayar("firma_adi") ?? "",
        Bilgi = string.Join(" · ", new[] { belgeNo is { Length: > 0 } ? "No " + belgeNo : null, tarih?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) }
            .Where(s => s != null)),
    };

    /// <summary>A table whose column widths follow their content; columns listed in sagaYasli are
    /// right-aligned, altSatir is a bold closing row. The header repeats on each page the table reaches.</summary>
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyList<int>? sagaYasli = null, IReadOnlyList<string>? altSatir = null)
    {
        var liste = satirlar.ToList();
        int n = basliklar.Count;
        Hucre[] Hucreler(IReadOnlyList<string> s, bool kalin) => Enumerable.Range(0, n).Select(i =>
            new Hucre(i < s.Count ? s[i] ?? "" : "", 8.5, kalin, sagaYasli?.Contains(i) == true ? Hiza.Sag : Hiza.Sol)).ToArray();
        // Width wanted by each column: its longest line among the header and the first rows, within bounds.
        var f = PdfYazi.Font(Stil.Aile, 8.5, true);
        var oran = Enumerable.Range(0, n).Select(i => Math.Clamp(liste.Take(300).Prepend(basliklar).Append(altSatir ?? [])
            .Where(s => i < s.Count && s[i] != null).SelectMany(s => s[i].Replace("**", "").Split('\n'))
            .Select(m => PdfYazi.Olc(m, f)).DefaultIfEmpty().Max() + 8, 30, 230)).ToArray();
        double toplam = oran.Sum();
        oran = [.. oran.Select(o => o / toplam)];
        var bas = new SatirBlok(oran, Hucreler(basliklar, true)) { Ust = 8, Zemin = Stil.Zemin, AltCizgi = Stil.Koyu, Birlikte = true };
        b.Bloklar.Add(bas);
        foreach (var s in liste) b.Bloklar.Add(new SatirBlok(oran, Hucreler(s, false)) { AltCizgi = Stil.Cizgi, Baslik = bas });
        if (altSatir != null) b.Bloklar.Add(new SatirBlok(oran, Hucreler(altSatir, true)) { UstCizgi = Stil.Koyu, Baslik = bas });
    }
}

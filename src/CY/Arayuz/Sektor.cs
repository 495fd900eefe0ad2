using System.Runtime.CompilerServices;
using System.Windows;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What a sector project gives the shared start-up: texts, brand, rules and screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public virtual string GirisBasligi => string.Empty;

    /// <summary>Label and placeholder of the firm name asked on first start.</summary>
    public virtual string FirmaEtiketi => "Firma";

    public virtual string FirmaOrnegi => string.Empty;

    public virtual string DemoFirmaAdi => "Demo";

    public abstract Marka Marka { get; }

    public abstract void Davranislar(Davranis d);

    /// <summary>Screens saved by <c>--ekran</c>: name, target ("s:page") and page parameters.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Array.Empty<EkranSenaryosu>();
}

/// <summary>Product identity: names, brand colour (the "ana" tone), icon, version, login bullet points ("icon|text").</summary>
public sealed class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    public string Renk { get; init; } = "#15803D";
    public string Ikon { get; init; } = "sepet";
    public string Surum { get; init; } = "1.0.0";
    public string[] GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>One screen to capture: a name, a target such as "s:hizli-satis" and parameters as for Gezgin.Sayfa.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);

/// <summary>The screen registrations of one <see cref="Davranis"/>, read by the shell.</summary>
public sealed class ArayuzKayitlari
{
    /// <summary>Extra sections of a record page, per entity, in registration order.</summary>
    public Dictionary<string, List<Func<Kayit, Uygulama, UIElement?>>> DetayEkler { get; } = new(StringComparer.Ordinal);

    /// <summary>Dashboard cards by position.</summary>
    public SortedDictionary<int, Func<Uygulama, UIElement>> PanoOzeller { get; } = new();

    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Registrations that need screen types. They live here, not on Davranis, so CY.Veri stays free of
/// WPF; each Davranis gets its own <see cref="ArayuzKayitlari"/>, held as long as the Davranis lives.
/// </summary>
public static class ArayuzUzantilari
{
    private static readonly ConditionalWeakTable<Davranis, ArayuzKayitlari> Kayitlar = new();

    public static ArayuzKayitlari EkranKayitlari(this Davranis d) => Kayitlar.GetValue(d, _ => new ArayuzKayitlari());

    public static void DetayEk(this Davranis d, string varlik, Func<Kayit, Uygulama, UIElement?> bolum)
    {
        var ekler = d.EkranKayitlari().DetayEkler;
        if (!ekler.TryGetValue(varlik, out var liste)) ekler[varlik] = liste = new();
        liste.Add(bolum);
    }

    public static void PanoOzel(this Davranis d, int sira, Func<Uygulama, UIElement> kart) => d.EkranKayitlari().PanoOzeller[sira] = kart;

    public static void Sayfa(this Davranis d, string ad, Func<Uygulama, SayfaBaglami, object> ciz) => d.EkranKayitlari().Sayfalar[ad] = ciz;

    public static void Rapor(this Davranis d, string ad, Func<Uygulama, SayfaBaglami, object> ciz) => d.EkranKayitlari().Raporlar[ad] = ciz;

    /// <summary>Registers the writer of a printable document; Gezgin.Yazdir turns it into a PDF for a record.</summary>
    public static void BelgeYaz(this Davranis d, string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeServisi.Kaydet(d, belge, yaz);
}

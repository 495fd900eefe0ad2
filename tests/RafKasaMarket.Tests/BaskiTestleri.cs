/*
 * Builds the receipt PDF and the shelf-label PDF from records saved through the application's own
 * rules, then reads each PDF back with PdfPig and checks its page count, width and text. Each test
 * gets a fresh application, which is disposed after it.
 */
using CY.Veri;
using UglyToad.PdfPig;
using Xunit;

namespace RafKasaMarket.Tests;

/// <summary>The receipt and the shelf-label sheets, made from rule-made records and read back from the PDF.</summary>
public class BaskiTestleri : IDisposable
{
    private readonly Uygulama _app = TestOrtami.YeniUygulama();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Returns the page count, the width of the first page in points, and every word of every page
    /// joined by single spaces, so an assertion can match a phrase that spans several words.
    /// </summary>
    private static (int Sayfa, double En, string Metin) Oku(byte[] pdf)
    {
        using var d = PdfDocument.Open(pdf);
        return (d.NumberOfPages, d.GetPage(1).Width, string.Join(" ", d.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text)));
    }

    /// <summary>
    /// Saves a product through TestOrtami.Urun with an opening quantity of 50 and the given fields,
    /// then loads it back so the label gets the stored record.
    /// </summary>
    private Kayit Urun(string ad, decimal fiyat, int kdv = 10, string? barkod = null) =>
        _app.Bul("urun", TestOrtami.Urun(_app, 50, new Kayit { ["ad"] = ad, ["satis_fiyati"] = fiyat, ["kdv_orani"] = kdv, ["barkod"] = barkod }))!;

    /// <summary>
    /// Product i is named "Gofret i" and priced 10 + i, so label 1 shows 11,00 ₺ and label 25 shows
    /// 35,00 ₺; only the first label gets the discount.
    /// </summary>
    private List<RkBaski.Etiket> Etiketler(int adet, RkBaski.EtiketIndirimi? ilkIndirim = null) =>
        Enumerable.Range(1, adet).Select(i => new RkBaski.Etiket(Urun("Gofret " + i, 10 + i, 10, Rk.EanYap("869000000" + i.ToString("D3"))),
            i == 1 ? ilkIndirim : null)).ToList();

    [Fact]
    public void FisToplamVeKdvSatirlariniYazar()
    {
        _app.Db.Ekle("sistem_ayar", new Kayit { ["anahtar"] = "firma_adi", ["deger"] = "Deniz Market" });
        var ekmek = Urun("Ekmek", 10, 1).Id;
        var sut = Urun("Tam Yağlı Süt 1 L", 36).Id;
        var sid = Rk.KasaSatisi(_app, new Rk.KasaGirdisi
        {
            AlinanNakit = "100",
            Kalemler = new[] { new Rk.SepetGirdisi(ekmek, "2", null!, null!, null!), new Rk.SepetGirdisi(sut, "1", null!, null!, null!) },
        }, "tamamla");
        var s = _app.Bul("satis", sid)!;
        var (sayfa, en, metin) = Oku(RkBaski.FisPdf(Rk.FisHazirla(_app, s)));
        // One page that is 226.8 points wide, which is 80 mm.
        Assert.Equal((1, 226.8), (sayfa, Math.Round(en, 1)));
        Assert.Contains("Deniz Market", metin);
        Assert.Contains("Fiş: " + s.Metin("fis_no"), metin);
        Assert.Contains("Tam Yağlı Süt 1 L", metin);
        // 2 × 10 for the bread plus 36 for the milk is 56, and 100 − 56 leaves the 44,00 ₺ change
        // checked below.
        Assert.Contains("TOPLAM 56,00 ₺", metin);
        // VAT inside the gross amounts: 20 × 1/101 and 36 × 10/110.
        Assert.Contains("KDV %1 0,20 ₺", metin);
        // 20/101 = 0.198 rounds to 0,20, and 360/110 = 3.2727 rounds to 3,27.
        Assert.Contains("KDV %10 3,27 ₺", metin);
        Assert.Contains("Para üstü 44,00 ₺", metin);
    }

    [Fact]
    public void UcSekizEtiketSayfasiIndirimliFiyatiYazar()
    {
        var (sayfa, _, metin) = Oku(RkBaski.EtiketPdf(Etiketler(25, new RkBaski.EtiketIndirimi(8.50m, "SKT indirimi %25"))));
        // 24 labels fill a sheet; the 25th starts a second one.
        Assert.Equal(2, sayfa);
        Assert.Contains("Gofret 1", metin);
        Assert.Contains("11,00 ₺", metin);
        Assert.Contains("8,50 ₺", metin);
        Assert.Contains("SKT indirimi %25", metin);
        Assert.Contains("Gofret 25", metin);
        Assert.Contains("35,00 ₺", metin);
    }
}

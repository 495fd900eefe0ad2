/*
 * Registers the six document builders on a behaviour set, builds an application from it and sets a
 * company name. Each test then creates records through saves and rule calls, renders one document
 * for one record through BelgeServisi.Pdf and checks the text PdfPig reads back. The expected
 * figures come from the rules, so a change in a balance or cost rule shows up here as well as in
 * the layout.
 */
using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;
using Xunit;

namespace RafKasaMarket.Tests;

/// <summary>The six registered documents, made from records the rules produced, read back from the PDF.</summary>
public class BelgeTestleri : IDisposable
{
    /// <summary>
    /// One save option shared by every setup save in these tests.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    private readonly Uygulama _app;

    /// <summary>
    /// The documents are registered on the behaviour set before the application is built from it.
    /// </summary>
    public BelgeTestleri()
    {
        var d = TestOrtami.Davranislar();
        // What RafKasaMarketSektoru registers through ArayuzUzantilari.BelgeYaz.
        BelgeServisi.Kaydet(d, "veresiye-ekstresi", RkBelgeler.VeresiyeEkstresi);
        BelgeServisi.Kaydet(d, "tahsilat-makbuzu", RkBelgeler.TahsilatMakbuzu);
        BelgeServisi.Kaydet(d, "gun-sonu-raporu", RkBelgeler.GunSonuRaporu);
        BelgeServisi.Kaydet(d, "sayim-tutanagi", RkBelgeler.SayimTutanagi);
        BelgeServisi.Kaydet(d, "imha-tutanagi", RkBelgeler.ImhaTutanagi);
        BelgeServisi.Kaydet(d, "tedarikci-ekstresi", RkBelgeler.TedarikciEkstresi);
        _app = TestOrtami.YeniUygulama(d);
        // The company name that each document header is expected to print.
        _app.Db.Ekle("sistem_ayar", new Kayit { ["anahtar"] = "firma_adi", ["deger"] = "Deniz Market" });
    }

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Renders the document registered under the key belge for record id of entity varlik and
    /// returns its text.
    /// </summary>
    private string Metin(string belge, string varlik, long id)
    {
        using var pdf = PdfDocument.Open(BelgeServisi.Pdf(_app, belge, varlik, id));
        // Words joined by single spaces, so wrapped values read as they were written.
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    private long Urun(decimal acilis = 10m, Kayit? ek = null) => TestOrtami.Urun(_app, acilis, ek);

    private long Sat(long urun, string miktar, long musteri = 0, string? veresiye = null) => TestOrtami.Sat(_app, urun, miktar, musteri: musteri, veresiye: veresiye);

    /// <summary>
    /// Creates a customer with a credit limit of 1000, sells 3 units with 300 on credit, then
    /// records a cash collection of 120, which leaves a balance of 300 − 120 = 180.
    /// </summary>
    private (long Musteri, long Tahsilat) VeresiyeliMusteri()
    {
        var m = _app.Kaydet("musteri", new Kayit { ["ad_soyad"] = "Ayşe Yılmaz", ["kredi_limiti"] = 1000 }, Secenek: S);
        Sat(Urun(), "3", m, "300");
        var t = _app.Kaydet("veresiye_hareket", new Kayit { ["musteri_id"] = m, ["tarih_saat"] = Tr.Simdi(), ["tur"] = "tahsilat", ["tutar"] = 120, ["odeme_sekli"] = "nakit" }, Secenek: S);
        return (m, t);
    }

    [Fact]
    public void VeresiyeEkstresiHareketleriVeBakiyeyiYazar()
    {
        var (m, _) = VeresiyeliMusteri();
        Assert.Equal(180m, _app.Bul("musteri", m)!.Ondalik("bakiye"));
        var metin = Metin("veresiye-ekstresi", "musteri", m);
        Assert.Contains("Veresiye ekstresi", metin);
        Assert.Contains("Deniz Market", metin);
        Assert.Contains("Ayşe Yılmaz", metin);
        Assert.Contains("Veresiye satış", metin);
        Assert.Contains("300,00 ₺", metin);
        Assert.Contains("Borç bakiyesi 180,00 ₺", metin);
        Assert.Contains("Kalan borç 180,00 ₺", metin);
        // The 180 balance written out in words.
        Assert.Contains("Yalnız yüz seksen Türk lirası", metin);
    }

    [Fact]
    public void TahsilatMakbuzuTutariVeKalanBorcuYazar()
    {
        var (_, t) = VeresiyeliMusteri();
        var metin = Metin("tahsilat-makbuzu", "veresiye_hareket", t);
        Assert.Contains("Tahsilat makbuzu — " + _app.Bul("veresiye_hareket", t)!.Metin("belge_no"), metin);
        Assert.Contains("120,00 ₺", metin);
        Assert.Contains("yüz yirmi Türk lirası", metin);
        Assert.Contains("Güncel kalan borç 180,00 ₺", metin);
    }

    [Fact]
    public void GunSonuRaporuNakitAkisiniVeFarkiYazar()
    {
        // The day opens with 100 in cash; after the sale, 290 is counted and the day is closed
        // with a second save on the same id.
        var gun = _app.Kaydet("kasa_gun", new Kayit { ["tarih"] = Tr.Bugun(), ["kasa_no"] = "kasa_1", ["acilis_nakit"] = 100 }, Secenek: S);
        Sat(Urun(), "2");
        _app.Kaydet("kasa_gun", new Kayit { ["sayilan_nakit"] = 290, ["durum"] = "kapandi" }, gun, Secenek: S);
        var k = _app.Bul("kasa_gun", gun)!;
        // The expected cash of 300 is the opening 100 plus the cash sale, and 290 − 300 gives the
        // difference of −10.
        Assert.Equal((300m, -10m), (k.Ondalik("beklenen_nakit"), k.Ondalik("fark")));
        var metin = Metin("gun-sonu-raporu", "kasa_gun", gun);
        Assert.Contains("Gün sonu raporu", metin);
        Assert.Contains("Kapandı (onay bekliyor)", metin);
        Assert.Contains("= Kasada olması gereken 300,00 ₺", metin);
        Assert.Contains("Sayılan nakit 290,00 ₺", metin);
        Assert.Contains("Kasa farkı -10,00 ₺", metin);
    }

    [Fact]
    public void SayimTutanagiFarklariYazar()
    {
        var urun = Urun(ek: new Kayit { ["ad"] = "Baldo Pirinç 1 kg" });
        // The count is first saved as a draft with an empty line list, a line is added by a second
        // save, and a third save approves it.
        var sid = _app.Kaydet("sayim", new Kayit { ["tarih"] = Tr.Bugun(), ["kapsam"] = "tam", ["durum"] = "taslak" }, null, new List<Kayit>(), S);
        _app.Kaydet("sayim", new Kayit(), sid, new[] { new Kayit { ["urun_id"] = urun, ["sayilan_miktar"] = 7 } }, S);
        _app.Kaydet("sayim", new Kayit { ["durum"] = "onaylandi" }, sid, null, S);
        var metin = Metin("sayim-tutanagi", "sayim", sid);
        Assert.Contains("Sayım tutanağı", metin);
        Assert.Contains("Baldo Pirinç 1 kg", metin);
        Assert.Contains("Onaylandı — farklar stoğa işlendi", metin);
        // System, counted, difference, unit cost, difference value.
        Assert.Contains("10 7 -3 50,00 ₺ -150,00 ₺", metin);
        Assert.Contains("Sayım eksiği -150,00 ₺", metin);
    }

    [Fact]
    public void ImhaTutanagiNedeniVeMaliyetiYazar()
    {
        var kategori = _app.Kaydet("urun_kategori", new Kayit { ["ad"] = "Süt", ["skt_takibi"] = 1 }, Secenek: S);
        var urun = Urun(5, new Kayit { ["ad"] = "Tam Yağlı Süt 1 L", ["kategori_id"] = kategori });
        // A batch of 5 that expires in two days, in a category that tracks expiry dates; two of
        // its units are then destroyed.
        var pid = _app.Kaydet("parti_skt", new Kayit { ["urun_id"] = urun, ["skt"] = Tr.TarihEkle(Tr.Bugun(), 2), ["giris_miktar"] = 5 }, Secenek: S);
        Rk.PartiImha(_app, pid, 2m, "Ambalaj hasarlı");
        var metin = Metin("imha-tutanagi", "parti_skt", pid);
        Assert.Contains("İmha tutanağı", metin);
        Assert.Contains("Tam Yağlı Süt 1 L", metin);
        Assert.Contains("Ambalaj hasarlı", metin);
        // The cost of the 2 destroyed units.
        Assert.Contains("100,00 ₺", metin);
    }

    [Fact]
    public void TedarikciEkstresiBorcuVeAcikFaturayiYazar()
    {
        var ted = _app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Marmara Gıda", ["vade_gun"] = 30 }, Secenek: S);
        // One line of 10 × 20 = 200, less a 10% discount = 180, plus 10% VAT = 198; a payment of
        // 100 by bank transfer against this invoice leaves 98 owed.
        var fid = _app.Kaydet("alis_fatura", new Kayit { ["tedarikci_id"] = ted, ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "islendi" },
            null, new[] { new Kayit { ["urun_id"] = Urun(), ["miktar"] = 10, ["birim_fiyat"] = 20, ["iskonto1"] = 10, ["kdv_orani"] = 10 } }, S);
        _app.Kaydet("tedarikci_hareket", new Kayit { ["tedarikci_id"] = ted, ["tarih"] = Tr.Bugun(), ["tur"] = "odeme", ["tutar"] = 100, ["odeme_sekli"] = "havale", ["alis_fatura_id"] = fid }, Secenek: S);
        var metin = Metin("tedarikci-ekstresi", "tedarikci", ted);
        Assert.Contains("Tedarikçi ekstresi", metin);
        Assert.Contains("Marmara Gıda", metin);
        Assert.Contains("Ödeme (havale)", metin);
        Assert.Contains("198,00 ₺", metin);
        Assert.Contains("Borcumuz 98,00 ₺", metin);
        Assert.Contains(_app.Bul("alis_fatura", fid)!.Metin("belge_no"), metin);
    }
}

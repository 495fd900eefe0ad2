/*
 * Provides the shared test setup: the full set of table rules registered on a Davranis, a helper
 * that saves a ready-to-sell product, one that rings up a single-product till sale the way the
 * till screen hands it over, and a factory for a fresh application. YeniUygulama gives every call
 * its own folder under the temp path, so tests never share data; Urun and Sat then work on that
 * application through its normal save and checkout entry points. Sat leaves every payment field it
 * is not given unset and passes null! for the line fields it does not use.
 */
using CY.Veri;

namespace RafKasaMarket.Tests;

/// <summary>
/// The program's data rules on a fresh data file. RafKasaMarketSektoru.Davranislar cannot be
/// JIT-compiled on Linux (it hands UIElement methods to Davranis), so its data lines are copied
/// here as they stand there.
/// </summary>
public static class TestOrtami
{
    public static Davranis Davranislar()
    {
        // Each registration ties a handler to a table name; IslemKosulu attaches a predicate on
        // the record under a table and an index.
        var d = new Davranis();
        // A computed value: the category's product count, taken from the database each time it is
        // asked for.
        d.Sanal("urun_kategori", "urun_sayisi", (k, app) => (long)app.Say("urun", new Kosul { ["kategori_id"] = k.Id }));
        d.KaydetOnce("urun", Rk.UrunOnce);
        d.KaydetSonra("urun", Rk.UrunSonra);
        d.SilOnce("urun", Rk.UrunSilOnce);
        d.Sanal("tedarikci", "bakiye", (k, app) => Rk.TedarikciBakiye(app, k.Id));
        d.KaydetOnce("tedarikci_eslestirme", Rk.EslestirmeOnce);
        d.Sanal("musteri", "gecikme_gun", (k, app) => Rk.MusteriGecikme(k));
        d.KaydetOnce("musteri", Rk.MusteriOnce);
        d.SilOnce("musteri", Rk.MusteriSilOnce);
        d.KaydetOnce("satis", Rk.SatisOnce);
        d.KaydetSonra("satis", Rk.SatisSonra);
        d.SilOnce("satis", Rk.SatisSilOnce);
        d.SilSonra("satis", Rk.SatisSilSonra);
        // Index 0 holds for completed and returned sales, 1 only for completed ones, and 2 only
        // for held ones.
        d.IslemKosulu("satis", 0, (k, app) => k.Metin("durum") is "tamamlandi" or "iade");
        d.IslemKosulu("satis", 1, (k, app) => k.Metin("durum") == "tamamlandi");
        d.IslemKosulu("satis", 2, (k, app) => k.Metin("durum") == "beklemede");
        d.KaydetOnce("alis_fatura", Rk.AlisOnce);
        d.KaydetSonra("alis_fatura", Rk.AlisSonra);
        d.SilOnce("alis_fatura", Rk.AlisSilOnce);
        d.IslemKosulu("alis_fatura", 0, (k, app) => k.Metin("durum") == "taslak");
        d.KaydetOnce("stok_hareket", Rk.StokHareketOnce);
        d.KaydetSonra("stok_hareket", Rk.StokHareketSonra);
        d.SilOnce("stok_hareket", Rk.StokHareketSilOnce);
        d.SilSonra("stok_hareket", Rk.StokHareketSilSonra);
        d.Sanal("parti_skt", "kalan_gun", (k, app) => Rk.PartiKalanGun(k));
        d.KaydetOnce("parti_skt", Rk.PartiOnce);
        // After every batch save, the batch is worked out again by id through Rk.PartiYenile.
        d.KaydetSonra("parti_skt", (p, eski, app, kalemler) => Rk.PartiYenile(app, p.Id));
        d.SilOnce("parti_skt", Rk.PartiSilOnce);
        // Needs stock left and a batch whose status is satista or indirimde.
        d.IslemKosulu("parti_skt", 0, (k, app) => k.Ondalik("kalan_miktar") > 0 && k.Metin("durum") is "satista" or "indirimde");
        d.KaydetOnce("veresiye_hareket", Rk.VeresiyeOnce);
        d.KaydetSonra("veresiye_hareket", Rk.VeresiyeSonra);
        d.SilOnce("veresiye_hareket", Rk.VeresiyeSilOnce);
        d.SilSonra("veresiye_hareket", Rk.VeresiyeSilSonra);
        d.KaydetOnce("tedarikci_hareket", Rk.TedarikciHareketOnce);
        d.KaydetSonra("tedarikci_hareket", Rk.TedarikciHareketSonra);
        d.SilOnce("tedarikci_hareket", Rk.TedarikciHareketSilOnce);
        d.SilSonra("tedarikci_hareket", Rk.TedarikciHareketSilSonra);
        d.KaydetOnce("kasa_gun", Rk.KasaGunOnce);
        d.SilOnce("kasa_gun", Rk.KasaGunSilOnce);
        d.IslemKosulu("kasa_gun", 0, (k, app) => k.Metin("durum") == "acik");
        // Index 1 on a till day needs a closed day and a true result from Rk.Yetkili.
        d.IslemKosulu("kasa_gun", 1, (k, app) => k.Metin("durum") == "kapandi" && Rk.Yetkili(app));
        d.KaydetOnce("gider", Rk.GiderOnce);
        d.KaydetSonra("gider", Rk.GiderSonra);
        // Before an expense is deleted its kasa_gun_id goes to Rk.KilitDenetle, and after deletion
        // that day goes to Rk.KasaYenile.
        d.SilOnce("gider", (g, app) => Rk.KilitDenetle(app, g["kasa_gun_id"]));
        d.SilSonra("gider", (g, app) => Rk.KasaYenile(app, g.Tam("kasa_gun_id")));
        d.KaydetOnce("sayim", Rk.SayimOnce);
        d.KaydetSonra("sayim", Rk.SayimSonra);
        d.SilOnce("sayim", Rk.SayimSilOnce);
        d.IslemKosulu("sayim", 0, (k, app) => k.Metin("durum") == "taslak");
        d.BelgeKosulu("tahsilat-makbuzu", (k, app) => k.Metin("tur") == "tahsilat");
        d.BelgeKosulu("imha-tutanagi", (g, app) =>
            g.Metin("durum") == "imha" || g.Ondalik("imha_miktari") > 0);
        d.Demo(RkDemo.Yukle);
        // Adds the in-app tests to d, which UygulamaIciTestler runs through TestleriCalistir.
        RkTestler.Kaydet(d);
        return d;
    }

    /// <summary>An active product (price 100, VAT 10 %, cost 50) with opening stock; <paramref name="ek"/> overrides fields.</summary>
    public static long Urun(Uygulama app, decimal acilis = 10m, Kayit? ek = null)
    {
        // Six hex digits of a new GUID keep each product's name distinct within one data set.
        var k = new Kayit { ["ad"] = "Ürün " + Guid.NewGuid().ToString("N")[..6], ["satis_fiyati"] = 100, ["kdv_orani"] = 10, ["son_alis_maliyeti"] = 50, ["acilis_stogu"] = acilis, ["aktif"] = 1 };
        // Birlestir lets the fields in ek override these defaults.
        return app.Kaydet("urun", ek == null ? k : k.Birlestir(ek), Secenek: KaydetSecenek.SessizSecenek);
    }

    /// <summary>A till checkout of one product, as the till screen hands it to the rules.</summary>
    public static long Sat(Uygulama app, long urun, string miktar, string islem = "tamamla", long satisId = 0, long musteri = 0, string? veresiye = null) =>
        Rk.KasaSatisi(app, new Rk.KasaGirdisi
        {
            MusteriId = musteri, Veresiye = veresiye!, SatisId = satisId, Kalemler = new[] { new Rk.SepetGirdisi(urun, miktar, null!, null!, null!) },
        }, islem);

    /// <summary>A new data set in its own temporary folder, opened as the start does.</summary>
    public static Uygulama YeniUygulama(Davranis? d = null) =>
        new(Path.Combine(Path.GetTempPath(), "rafkasa-test-" + Guid.NewGuid().ToString("N")), d ?? Davranislar());
}

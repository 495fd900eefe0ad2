/*
 * Runs the behaviour set's demo loader on an empty application and checks what it creates:
 * categories, suppliers and products, the stock and price history, invoices in several states,
 * expiry batches, a draft count and a closed cash day. It also checks that each product's stock
 * equals the sum of its stock movements, and finally runs the behaviour set's own tests on the
 * loaded data and fails with all their errors listed together.
 */
using Xunit;

namespace RafKasaMarket.Tests;

public class DemoTestleri
{
    [Fact]
    public void DemoBosMarketiDoldurur()
    {
        var d = TestOrtami.Davranislar();
        using var app = TestOrtami.YeniUygulama(d);
        // The loader is a nullable delegate on the behaviour set; it is called once, with the new
        // application.
        d.DemoYukleyici!(app);

        Assert.Equal(10, app.Say("urun_kategori"));
        Assert.Equal(1, app.Say("urun_kategori", new() { ["alkol_mu"] = 1 }));
        Assert.Equal(1, app.Say("urun_kategori", new() { ["tutun_mu"] = 1 }));
        Assert.Equal(8, app.Say("tedarikci"));
        var urunler = app.Listele("urun");
        Assert.Equal(33, urunler.Count);
        Assert.All(urunler, u =>
        {
            // Every product is active, has a name and a default supplier, and has a positive
            // average cost; the product name is the failure message.
            Assert.True(u.Bool("aktif") && !u.Bos("ad") && !u.Bos("varsayilan_tedarikci_id") && u.Ondalik("ortalama_maliyet") > 0, u.Metin("ad"));
            // PLU items carry their zero-padded PLU; the rest a generated EAN-13.
            Assert.True(!u.Bos("plu_kodu") || Rk.EanGecerli(u.Metin("barkod")), u.Metin("barkod"));
        });
        var sut = app.Bul("urun", Rk.Id("urun:sut1"))!;
        // The milk's stock of 60 is the carry-over of 36 checked on the next line plus 24 more.
        Assert.Equal(("Tam Yağlı Süt 1 L", 36m + 24m, 12m, 2L), (sut.Metin("ad"), sut.Ondalik("stok_miktari"), sut.Ondalik("kritik_stok"), sut.Tam("tedarik_suresi_gun")));
        Assert.Equal(36m, app.Db.DegerOndalik("SELECT `miktar` FROM `stok_hareket` WHERE `urun_id` = ? AND `tur` = 'devir'", sut.Id));
        var zam = app.Db.Satir("SELECT * FROM `fiyat_degisim` WHERE `urun_id` = ? AND `sebep` = 'enflasyon_duzeltme'", Rk.Id("urun:makarna"))!;
        Assert.Equal((21.90m, 23.40m), (zam.Ondalik("eski_fiyat"), zam.Ondalik("yeni_fiyat")));
        // Nine price changes are not new-product entries.
        Assert.Equal(9, app.Db.DegerTam("SELECT COUNT(*) FROM `fiyat_degisim` WHERE `sebep` <> 'yeni_urun'"));

        // Invoices: three processed (paid, part-paid from the till, unpaid) and the XML draft under the existing supplier.
        var faturalar = app.Listele("alis_fatura", null, "`id` ASC");
        // Sorting by id ascending makes this the order in which the loader saved the invoices.
        Assert.Equal(new[] { "islendi:odenmedi", "islendi:kismi", "islendi:odendi", "taslak:odenmedi" }, faturalar.Select(f => f.Metin("durum") + ":" + f.Metin("odeme_durumu")));
        Assert.Equal((Rk.Id("tedarikci:marmara"), "xml"), (faturalar[3].Tam("tedarikci_id"), faturalar[3].Metin("kaynak")));
        // The draft's three lines are matched by memory, by barcode, and not at all, shown as an
        // empty value.
        Assert.Equal(new[] { "hafiza", "barkod", "" }, app.Kalemler("alis_fatura", faturalar[3].Id).Select(k => k.Metin("eslesme")));
        Assert.True(Rk.TedarikciBakiye(app, Rk.Id("tedarikci:marmara")) > 0 && Rk.TedarikciBakiye(app, Rk.Id("tedarikci:nilufer")) == 0);
        Assert.Equal(82.50m, app.Bul("urun", Rk.Id("urun:salca"))!.Ondalik("satis_fiyati"));
        // Batches near and past their dates.
        var kalanGun = app.Listele("parti_skt").Select(p => p.Tam("kalan_gun")).ToList();
        Assert.Contains(kalanGun, g => g < 0);
        Assert.Contains(kalanGun, g => g is >= 0 and <= 7);
        // A draft count with differences, a closed day with its banknote text.
        var sayim = Assert.Single(app.Listele("sayim"));
        Assert.Equal(("taslak", 2), (sayim.Metin("durum"), app.Kalemler("sayim", sayim.Id).Count(k => k.Ondalik("fark") != 0)));
        var gun = Assert.Single(app.Listele("kasa_gun"));
        Assert.Equal(("kapandi", 0m, "200 ₺ × 7, 100 ₺ × 1"), (gun.Metin("durum"), gun.Ondalik("fark"), gun.Metin("nakit_dokumu")));
        // No product's stock differs from the sum of its stock movements by more than 0.0005.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `urun` u WHERE ABS(u.`stok_miktari` - (SELECT COALESCE(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `urun_id` = u.`id`)) > 0.0005"));
        // Runs the behaviour set's own tests against the demo data and gathers the failures into
        // one message.
        var hatalar = d.TestleriCalistir(app).Where(s => s.Hata != null).Select(s => s.Ad + ": " + s.Hata).ToList();
        Assert.True(hatalar.Count == 0, string.Join("\n", hatalar));
    }
}

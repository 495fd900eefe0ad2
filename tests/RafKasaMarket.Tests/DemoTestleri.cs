using Xunit;

namespace RafKasaMarket.Tests;

public class DemoTestleri
{
    [Fact]
    public void DemoBosMarketiDoldurur()
    {
        var d = TestOrtami.Davranislar();
        using var app = TestOrtami.YeniUygulama(d);
        d.DemoYukleyici!(app);

        Assert.Equal(10, app.Say("urun_kategori"));
        Assert.Equal(1, app.Say("urun_kategori", new() { ["alkol_mu"] = 1 }));
        Assert.Equal(1, app.Say("urun_kategori", new() { ["tutun_mu"] = 1 }));
        Assert.Equal(8, app.Say("tedarikci"));
        var urunler = app.Listele("urun");
        Assert.Equal(33, urunler.Count);
        Assert.All(urunler, u =>
        {
            Assert.True(u.Bool("aktif") && !u.Bos("ad") && !u.Bos("varsayilan_tedarikci_id") && u.Ondalik("ortalama_maliyet") > 0, u.Metin("ad"));
            // PLU items carry their zero-padded PLU; the rest a generated EAN-13.
            Assert.True(!u.Bos("plu_kodu") || Rk.EanGecerli(u.Metin("barkod")), u.Metin("barkod"));
        });
        var sut = app.Bul("urun", Rk.Id("urun:sut1"))!;
        Assert.Equal(("Tam Yağlı Süt 1 L", 36m, 12m, 2L), (sut.Metin("ad"), sut.Ondalik("stok_miktari"), sut.Ondalik("kritik_stok"), sut.Tam("tedarik_suresi_gun")));
        Assert.Equal(36m, app.Db.DegerOndalik("SELECT `miktar` FROM `stok_hareket` WHERE `urun_id` = ? AND `tur` = 'devir'", sut.Id));
        var zam = app.Db.Satir("SELECT * FROM `fiyat_degisim` WHERE `urun_id` = ? AND `sebep` = 'enflasyon_duzeltme'", Rk.Id("urun:makarna"))!;
        Assert.Equal((21.90m, 23.40m), (zam.Ondalik("eski_fiyat"), zam.Ondalik("yeni_fiyat")));
        Assert.Equal(8, app.Db.DegerTam("SELECT COUNT(*) FROM `fiyat_degisim` WHERE `sebep` <> 'yeni_urun'"));
    }
}

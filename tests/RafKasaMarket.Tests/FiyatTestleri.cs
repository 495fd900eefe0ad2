/*
 * Walks a price change through approval the way the price page does. A shelf-role user saves new
 * prices that are held as pending, a manager approves one and rejects the other, and a bulk
 * percentage change made by a manager applies at once. The order of the logins matters, because
 * each save and approval runs as the user who is currently logged in.
 */
using CY.Veri;
using Xunit;

namespace RafKasaMarket.Tests;

/// <summary>The price and label page's rules, called the way the page calls them.</summary>
public class FiyatTestleri
{
    [Fact]
    public void ReyonFiyatiOnaydaBekler_OnaylananEtiketeReddedilenEskiFiyattaKalir()
    {
        using var app = TestOrtami.YeniUygulama();
        long Urun(string ad) => app.Kaydet("urun", new Kayit { ["ad"] = ad, ["satis_fiyati"] = 40, ["aktif"] = 1 }, Secenek: KaydetSecenek.SessizSecenek);
        var onaylanan = Urun("Çay 1 kg");
        var reddedilen = Urun("Şeker 1 kg");
        // Both labels are marked as printed first, so the flags checked at the end come only from
        // the approval or rejection.
        Rk.EtiketBasildi(app, new[] { onaylanan, reddedilen });
        foreach (var (ad, rol) in new[] { ("reyon", "reyon"), ("patron", "yonetici") })
            app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = ad, ["sifre"] = "1", ["rol"] = rol }, Secenek: KaydetSecenek.SessizSecenek);

        // Saved as the shelf role, the new price of 45 is held in bekleyen_fiyat and the selling
        // price stays at 40.
        Assert.True(app.Kimlik.GirisYap("reyon", "1"));
        foreach (var u in new[] { onaylanan, reddedilen })
            app.Kaydet("urun", new Kayit { ["satis_fiyati"] = 45 }, u, Secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal((40m, 45m), (app.Bul("urun", onaylanan)!.Ondalik("satis_fiyati"), app.Bul("urun", onaylanan)!.Ondalik("bekleyen_fiyat")));
        long Bekleyen(long u) => app.Db.DegerTam("SELECT `id` FROM `fiyat_degisim` WHERE `urun_id` = ? AND `onay_durumu` = 'onay_bekliyor'", u);
        // A shelf-role user cannot approve a change.
        Assert.Throws<Hata>(() => Rk.FiyatOnayla(app, Bekleyen(onaylanan), true));

        Assert.True(app.Kimlik.GirisYap("patron", "1"));
        var fd = Bekleyen(onaylanan);
        Rk.FiyatOnayla(app, fd, true);
        var onaylananUrun = app.Bul("urun", onaylanan)!;
        // Approval applies the price of 45, clears the pending price and flags the product for a
        // new label.
        Assert.Equal((45m, true, true), (onaylananUrun.Ondalik("satis_fiyati"), onaylananUrun["bekleyen_fiyat"] == null, onaylananUrun.Bool("etiket_bekliyor")));
        Assert.Equal("onaylandi", app.Bul("fiyat_degisim", fd)!.Metin("onay_durumu"));

        fd = Bekleyen(reddedilen);
        Rk.FiyatOnayla(app, fd, false);
        var reddedilenUrun = app.Bul("urun", reddedilen)!;
        Assert.Equal((40m, true, false), (reddedilenUrun.Ondalik("satis_fiyati"), reddedilenUrun["bekleyen_fiyat"] == null, reddedilenUrun.Bool("etiket_bekliyor")));
        Assert.Equal("reddedildi", app.Bul("fiyat_degisim", fd)!.Metin("onay_durumu"));
        // A rejected change cannot be approved later.
        Assert.Throws<Hata>(() => Rk.FiyatOnayla(app, fd, true));

        // A bulk change by a manager applies at once, with its reason in the history.
        var yeni = Rk.TopluFiyat(app, reddedilenUrun, "yuzde", 10);
        Rk.Baglamda(new Dictionary<string, object?> { ["fiyat_sebep"] = "toplu" },
            () => app.Kaydet("urun", new Kayit { ["satis_fiyati"] = yeni }, reddedilen, null, KaydetSecenek.SessizSecenek));
        Assert.Equal((44m, "toplu"), (app.Bul("urun", reddedilen)!.Ondalik("satis_fiyati"),
            app.Db.DegerMetin("SELECT `sebep` FROM `fiyat_degisim` WHERE `urun_id` = ? ORDER BY `id` DESC LIMIT 1", reddedilen)));
    }
}

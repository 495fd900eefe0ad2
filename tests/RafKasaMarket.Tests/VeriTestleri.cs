/*
 * Checks the shared data layer beneath the market rules: Turkish number, money and date formatting
 * and parsing in Tr, the emptiness checks in Cevir, the Db wrapper on an in-memory SQLite
 * database, and how Uygulama rolls back a failed save and turns Kosul filters into queries.
 */
using CY.Veri;
using Xunit;

namespace RafKasaMarket.Tests;

public class VeriTestleri
{
    [Fact]
    public void ParaVeSayiBicimleriVeOkuma()
    {
        Assert.Equal("1.234,50 ₺", Tr.ParaBicim(1234.5m));
        // With null as the second argument, no currency sign is written.
        Assert.Equal("-12,00", Tr.ParaBicim(-12, null));
        Assert.Equal(string.Empty, Tr.ParaBicim(null));
        Assert.Equal("12,5", Tr.SayiKisa(12.500m));
        // SayiBicim drops the fraction, 1234.4 giving 1.234 with a dot between thousands.
        Assert.Equal("1.234", Tr.SayiBicim(1234.4m));
        Assert.Equal(12.5m, Tr.SayiCoz("12,5"));
        Assert.Equal(1234.5m, Tr.SayiCoz("1.234,50 ₺"));
        Assert.Null(Tr.SayiCoz("abc"));
        Assert.Equal("bin iki yüz otuz dört Türk lirası elli kuruş", Tr.Yaziyla(1234.50m));
        Assert.Equal("beş yüz altı Türk lirası elli kuruş", Tr.Yaziyla(506.50m));
        // What the program writes into a box reads back as the same number.
        Assert.Equal(1250m, Tr.SayiCoz(Tr.SayiKisa(1250m)));
        // A dot with no comma is read as a decimal point, so "1.5" stays 1.5.
        Assert.Equal((0.25m, 1.5m), (Tr.SayiCoz("0,250"), Tr.SayiCoz("1.5")));
    }

    [Fact]
    public void TarihHesabiAySonunuAsar()
    {
        // Adding 3 days here runs past the end of a leap-year February.
        Assert.Equal("2024-03-02", Tr.TarihEkle("2024-02-28", 3));
        Assert.Equal("2024-04-24", Tr.TarihEkle("2024-03-10", 45, "day"));
        Assert.Equal(2, Tr.GunFarki("2024-02-28", "2024-03-01 10:00:00"));
        Assert.Equal("01.03.2024", Tr.TarihBicim("2024-03-01 10:00:00"));
    }

    [Fact]
    public void BosIleNullVeyaBosAyrilir()
    {
        // Zero counts as empty for Bos but not for NullVeyaBos, while a blank string counts as
        // empty for NullVeyaBos.
        Assert.True(Cevir.Bos(0));
        Assert.False(Cevir.NullVeyaBos(0));
        Assert.True(Cevir.NullVeyaBos(" "));
    }

    [Fact]
    public void DbDegerleriKoruyorVeInListesiniAciyor()
    {
        using var db = new Db(":memory:");
        db.Sorgu("CREATE TABLE `t` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `tutar` REAL, `tarih` TEXT, `not` TEXT)");
        // A key with no matching column, yok, does not stop the insert.
        var a = db.Ekle("t", new Kayit { ["tutar"] = 12.34m, ["tarih"] = "2026-12-14", ["not"] = null, ["yok"] = 1 });
        var b = db.Ekle("t", new Kayit { ["tutar"] = 0.1m, ["tarih"] = "2026-12-15 10:00:00" });
        db.Ekle("t", new Kayit { ["tutar"] = 5 });
        var k = db.Satir("SELECT * FROM `t` WHERE `id` = ?", a)!;
        Assert.Equal(12.34m, k.Ondalik("tutar"));
        Assert.Equal("2026-12-14", k.Metin("tarih"));
        Assert.Null(k["not"]);
        var idler = new List<object> { a, b };
        // The list expands into the two IN placeholders: 12.34 + 0.1 = 12.44, read back exactly as
        // a decimal.
        Assert.Equal(12.44m, db.DegerOndalik("SELECT SUM(`tutar`) FROM `t` WHERE `id` IN (?, ?)", idler));
        // Dates stored as text compare as strings, so both rows from that day on match and the row
        // with no date does not.
        Assert.Equal(2, db.Satirlar("SELECT * FROM `t` WHERE `tarih` >= ?", "2026-12-14").Count);
    }

    [Fact]
    public void KaydetKancadakiHatayiGeriAlirVeKosulOperatorleriniUygular()
    {
        var d = new Davranis();
        // This hook runs after the save and throws for any amount over 100.
        d.KaydetSonra("gider", (g, eski, app, _) => { if (g.Ondalik("tutar") > 100) throw new Hata("çok"); });
        using var app = TestOrtami.YeniUygulama(d);
        foreach (var tutar in new[] { 10m, 20m, 30m })
            app.Kaydet("gider", new Kayit { ["tarih"] = "2026-12-0" + (int)(tutar / 10), ["tutar"] = tutar, ["tur"] = "kira" }, Secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal("çok", Assert.Throws<Hata>(() => app.Kaydet("gider", new Kayit { ["tarih"] = "2026-12-04", ["tutar"] = 500 })).Message);
        // The failed save of 500 was rolled back: there are still three expenses and three insert
        // entries in sistem_kayit.
        Assert.Equal(3, app.Say("gider"));
        Assert.Equal(3, app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kayit` WHERE `islem` = 'ekle'"));
        // A save with only an amount fails as DogrulamaHatasi.
        Assert.IsType<DogrulamaHatasi>(Assert.ThrowsAny<Hata>(() => app.Kaydet("gider", new Kayit { ["tutar"] = 1 })));

        var taban = new Kosul { ["tarih >="] = "2026-12-02" };
        // From the second day on: 20 + 30 = 50.
        Assert.Equal(50m, app.Topla("gider", "tutar", taban));
        // Joining two Kosul values with + keeps both filters, which leaves only 20.
        Assert.Equal(new[] { 20m }, app.Listele("gider", taban + new Kosul { ["tutar !="] = 30 }).Select(g => g.Ondalik("tutar")));
        // An array value becomes an IN list and a bare string is added as raw SQL, so 10 and 30
        // match.
        Assert.Equal(2, app.Say("gider", new Kosul { { "tutar", new[] { 10, 30 } }, "(`tur` = 'kira')" }));
        Assert.Equal(2, app.Say("gider", taban));
    }
}

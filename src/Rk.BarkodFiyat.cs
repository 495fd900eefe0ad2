/*
 * Resolves a scanned code to a product in three ways: by exact barcode, by a 13-digit scale label
 * whose two-digit prefix marks it as a weight or price label, or by a product's list of extra
 * barcodes. It validates and builds EAN-8 and EAN-13 check digits, and renders a valid code as SVG
 * bars from the per-digit module tables at the end. Pricing helpers take a product's margin and
 * rounding rule from the product, its category or sector settings, then turn a cost into a
 * suggested VAT-inclusive price and a unit price. Price changes are logged to fiyat_degisim,
 * approved or rejected by an authorized user, and marked printed once labels are produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace RafKasaMarket;

public static partial class Rk
{
    /// <summary>
    /// Returns null both when nobody is signed in and when the user's Id is 0, so callers store
    /// null rather than 0.
    /// </summary>
    public static long? KullaniciId(Uygulama app)
    {
        var id = app.Kimlik.Kullanici?.Id ?? 0L;
        return id == 0L ? null : id;
    }

    /// <summary>
    /// Two numeric values compare with a 0.0001 tolerance, so 10 and 10.00001 count as unchanged;
    /// any other pair compares by its Cevir.Metin text.
    /// </summary>
    public static bool Degisti(object a, object b)
    {
        if (Cevir.SayisalMi(a) && Cevir.SayisalMi(b))
            return Math.Abs(Cevir.Ondalik(a) - Cevir.Ondalik(b)) > 0.0001m;
        return Cevir.Metin(a) != Cevir.Metin(b);
    }

    /// <summary>
    /// Accepts the password if it verifies against any active yonetici row; an empty or null
    /// password is rejected before the query runs.
    /// </summary>
    public static bool PatronSifresi(Uygulama app, string sifre)
    {
        if (string.IsNullOrEmpty(sifre))
            return false;
        foreach (var satir in app.Db.Satirlar("SELECT `sifre` FROM `sistem_kullanici` WHERE `rol` = 'yonetici' AND `aktif` = 1", Array.Empty<object>()))
        {
            if (Kimlik.SifreDogrula(sifre, satir.MetinVeyaNull("sifre")))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Rounds half away from zero, so Y(2.345m) is 2.35, where the default to-even rounding would
    /// give 2.34.
    /// </summary>
    public static decimal Y(decimal x, int n = 2) => Math.Round(x, n, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps the first 10 characters, the yyyy-MM-dd part of a timestamp text; shorter text comes
    /// back unchanged.
    /// </summary>
    public static string Gun(object s)
    {
        var metin = Cevir.Metin(s);
        return metin.Length < 10 ? metin : metin.Substring(0, 10);
    }

    /// <summary>
    /// Formatted with the invariant culture so the text is identical under any machine locale; a
    /// negative n counts back from today.
    /// </summary>
    public static string GunEkle(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);

    public static string AnEkle(int gun) => Saat.Simdi.AddDays(gun).ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Null and any non-string collection map to an empty string; every other value goes through
    /// Cevir.Metin and is trimmed.
    /// </summary>
    public static string Metin(object deger)
        => deger is null or (System.Collections.IEnumerable and not string) ? string.Empty : Cevir.Metin(deger).Trim();

    public static string BosaNull(object deger)
    {
        var metin = Metin(deger);
        // Empty text and the text "0" are both treated as absent, so an id field holding 0 becomes
        // null.
        return metin.Length == 0 || metin == "0" ? null : metin;
    }

    /// <summary>
    /// Nulls count as empty, so null and "" compare equal, and the ordinal ordering does not depend
    /// on culture.
    /// </summary>
    public static int Kiyasla(string a, string b) => string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);

    /// <summary>
    /// Weights run 3,1,3,… from the rightmost body digit leftward: for "9638507" the sum is
    /// 7·3+0+5·3+8+3·3+6+9·3 = 86, giving (10−6)%10 = 4.
    /// </summary>
    public static int EanKontrol(string govde)
    {
        var toplam = 0;
        for (int uzunluk = govde.Length, i = 0; i < uzunluk; i++)
        {
            var rakam = govde[uzunluk - 1 - i] - '0';
            toplam += i % 2 == 0 ? rakam * 3 : rakam;
        }
        return (10 - toplam % 10) % 10;
    }

    public static bool EanGecerli(string barkod)
    {
        // Only 8 or 13 digits pass; the last digit must equal the check digit of the rest, so
        // "96385074" is valid and "96385075" is not.
        if (barkod == null || !EanDesen.IsMatch(barkod))
            return false;
        return EanKontrol(barkod.Substring(0, barkod.Length - 1)) == barkod[barkod.Length - 1] - '0';
    }

    /// <summary>
    /// EanYap("9638507") gives "96385074".
    /// </summary>
    public static string EanYap(string govde) => govde + EanKontrol(govde).ToString(Inv);

    /// <summary>
    /// Splits on runs of whitespace, commas and semicolons and drops empty pieces, so "a, b;;c"
    /// yields a, b and c.
    /// </summary>
    public static List<string> EkBarkodlar(string metin)
        => Regex.Split(metin ?? string.Empty, "[\\s,;]+")
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();

    public static (List<string>, List<string>) TeraziOnekleri(Uygulama app)
    {
        // Each entry is trimmed and left-padded to two characters, so "7" becomes "07"; entries
        // that are not then exactly two digits, such as "123", are dropped.
        List<string> Coz(string s)
            => s.Split(',', StringSplitOptions.None)
                .Select(x => x.Trim().PadLeft(2, '0'))
                .Where(x => Regex.IsMatch(x, "^\\d{2}$"))
                .ToList();

        return (Coz(app.SektorAyarMetin("terazi_agirlik_onek", "27,28")), Coz(app.SektorAyarMetin("terazi_fiyat_onek", "29")));
    }

    /// <summary>
    /// Reads characters 0–1 as the prefix, 2–6 as the PLU and 7–11 as the value. Weight mode
    /// divides the value by 1000 (01250 → 1.250 kg), and price mode divides by 100 (01250 → 12.50).
    /// The check digit does not block parsing; its result is only recorded.
    /// </summary>
    public static TeraziBarkodu TeraziCoz(Uygulama app, string barkod)
    {
        if (!OnUcDesen.IsMatch(barkod))
            return null;
        var onek = barkod.Substring(0, 2);
        var (agirlikOnekleri, fiyatOnekleri) = TeraziOnekleri(app);
        var mod = agirlikOnekleri.Contains(onek) ? "agirlik" : fiyatOnekleri.Contains(onek) ? "fiyat" : null;
        if (mod == null)
            return null;
        var deger = long.Parse(barkod.Substring(7, 5), Inv);
        return new TeraziBarkodu(
            onek,
            mod,
            long.Parse(barkod.Substring(2, 5), Inv),
            deger,
            mod == "agirlik" ? Y(deger / 1000m, 3) : null,
            mod == "fiyat" ? Y(deger / 100m, 2) : null,
            EanGecerli(barkod));
    }

    /// <summary>
    /// The order matters: an exact barcode match wins with quantity 1, then a scale label matched
    /// by PLU, then the extra-barcode search. Empty input returns null before any query.
    /// </summary>
    public static BarkodSonucu BarkodBul(Uygulama app, string kod)
    {
        kod = (kod ?? string.Empty).Trim();
        if (kod.Length == 0)
            return null;

        var urun = app.Listele("urun", new Kosul { ["barkod"] = kod }, null, 1, 0).FirstOrDefault();
        if (urun is not null)
            return new BarkodSonucu(urun, 1m, null);

        var terazi = TeraziCoz(app, kod);
        if (terazi is not null)
        {
            urun = app.Listele("urun", new Kosul { ["plu_kodu"] = terazi.Plu }, null, 1, 0).FirstOrDefault();
            if (urun is not null)
            {
                var fiyat = urun.Ondalik("satis_fiyati");
                // A price label's quantity is amount ÷ unit price to 3 decimals, so 12.50 against
                // 25.00 gives 0.500; a non-positive price gives 0.
                var miktar = terazi.Mod == "agirlik"
                    ? terazi.Kg.GetValueOrDefault()
                    : fiyat > 0m ? Y(terazi.Tutar.GetValueOrDefault() / fiyat, 3) : 0m;
                return new BarkodSonucu(urun, miktar, terazi);
            }
        }

        // Only 3–40 letters, digits and hyphens reach the LIKE search, so input cannot carry % or
        // _ wildcards into it.
        if (Regex.IsMatch(kod, "^[0-9A-Za-z-]{3,40}$"))
        {
            foreach (var satir in app.Db.Satirlar("SELECT `id`, `ek_barkodlar` FROM `urun` WHERE `ek_barkodlar` LIKE ?", new object[] { "%" + kod + "%" }))
            {
                // LIKE only narrows the candidates; the exact ordinal match after splitting
                // rejects a partial hit such as "123" inside "41234".
                if (EkBarkodlar(satir.Metin("ek_barkodlar")).Contains(kod, StringComparer.Ordinal))
                {
                    var ekUrun = app.Bul("urun", satir.Id);
                    if (ekUrun is not null)
                        return new BarkodSonucu(ekUrun, 1m, null);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Builds start guard 101, the left half, centre 01010, the right half and end guard 101, which
    /// is 95 modules for EAN-13 and 67 for EAN-8.
    /// </summary>
    public static string BarkodDeseni(string kod)
    {
        if (!EanGecerli(kod))
            return null;
        var rakamlar = kod.Select(c => c - '0').ToArray();
        var desen = new StringBuilder("101");
        if (rakamlar.Length == 13)
        {
            // The first EAN-13 digit is not drawn; it picks, through EanEslik, whether each of the
            // next six digits uses the L or the G table.
            var eslik = EanEslik[rakamlar[0]];
            for (var i = 1; i <= 6; i++)
                desen.Append(eslik[i - 1] == 'L' ? EanL[rakamlar[i]] : EanG[rakamlar[i]]);
            desen.Append("01010");
            for (var i = 7; i <= 12; i++)
                desen.Append(EanR[rakamlar[i]]);
        }
        else
        {
            for (var i = 0; i < 4; i++)
                desen.Append(EanL[rakamlar[i]]);
            desen.Append("01010");
            for (var i = 4; i < 8; i++)
                desen.Append(EanR[rakamlar[i]]);
        }
        desen.Append("101");
        return desen.ToString();
    }

    /// <summary>
    /// Returns null for any code that fails EAN validation, as BarkodDeseni does.
    /// </summary>
    public static string BarkodSvg(string kod, decimal yukseklik = 9m)
    {
        var desen = BarkodDeseni(kod);
        if (desen == null)
            return null;
        var uzunluk = desen.Length;
        var cubuklar = new StringBuilder();
        // At the default height of 9 the bars are 36 units tall, the viewBox is 46 units tall and
        // the text baseline is at 45.
        var cubukYuksekligi = (yukseklik * 4m).ToString(Inv);
        var i = 0;
        while (i < uzunluk)
        {
            if (desen[i] == '1')
            {
                // Each run of consecutive 1s becomes one rect whose width is the run length; x is
                // shifted by 4, and the total width of length+8 leaves 4 modules of margin on each
                // side.
                var son = i;
                while (son < uzunluk && desen[son] == '1')
                    son++;
                cubuklar.Append("<rect x=\"").Append((i + 4).ToString(Inv))
                    .Append("\" y=\"0\" width=\"").Append((son - i).ToString(Inv))
                    .Append("\" height=\"").Append(cubukYuksekligi).Append("\"/>");
                i = son;
            }
            else
            {
                i++;
            }
        }
        var genislik = uzunluk + 8;
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + genislik.ToString(Inv) + " "
            + (yukseklik * 4m + 10m).ToString(Inv)
            + "\" preserveAspectRatio=\"none\"><g fill=\"#000\">" + cubuklar
            + "</g><text x=\"" + (genislik / 2m).ToString(Inv)
            + "\" y=\"" + (yukseklik * 4m + 9m).ToString(Inv)
            + "\" text-anchor=\"middle\" font-size=\"9\" font-family=\"Consolas, monospace\" letter-spacing=\"1\">"
            + SecurityElement.Escape(kod) + "</text></svg>";
    }

    public static UrunKurali UrunKural(Uygulama app, Kayit urun)
    {
        // The category row is loaded only when kategori_id is set.
        var kategori = !urun.Bos("kategori_id")
            ? app.Db.Satir("SELECT * FROM `urun_kategori` WHERE `id` = ?", new object[] { urun.Tam("kategori_id") })
            : null;
        // The margin comes from the product's hedef_marj if it is set, otherwise from the
        // category's if it is non-null, otherwise from the sector setting, which defaults to 25.
        var marj = Cevir.NullVeyaBos(urun["hedef_marj"])
            ? kategori is not null && kategori["hedef_marj"] != null
                ? kategori.Ondalik("hedef_marj")
                : app.SektorAyarOndalik("varsayilan_marj", 25m)
            : urun.Ondalik("hedef_marj");
        var kategoriYuvarlama = kategori?.Metin("yuvarlama_kurali");
        // The category rule is used unless it is empty or "0"; otherwise the sector default
        // applies, which is adim_025.
        var yuvarlama = !string.IsNullOrEmpty(kategoriYuvarlama) && kategoriYuvarlama != "0"
            ? kategoriYuvarlama
            : app.SektorAyarMetin("varsayilan_yuvarlama", "adim_025");
        var sktGun = (int)(kategori?.Tam("skt_uyari_gun") ?? 0L);
        return new UrunKurali(
            kategori,
            marj,
            yuvarlama,
            urun.Bool("skt_takibi") || (kategori?.Bool("skt_takibi") ?? false),
            Math.Max(1, sktGun != 0 ? sktGun : 7),
            kategori?.Bool("alkol_mu") ?? false,
            kategori?.Bool("tutun_mu") ?? false);
    }

    public static decimal Yuvarla(decimal f, string kural)
    {
        // A non-positive price returns 0. The price is first fixed to 4 decimals, and the inner
        // rounding to 6 decimals stops decimal noise from pushing an exact multiple up a step.
        if (f <= 0m)
            return 0m;
        f = Y(f, 4);
        switch (kural)
        {
            case "adim_025":
                // For example, 10.01 ÷ 0.25 = 40.04, which rounds up to 41 and gives 10.25.
                return Y(Math.Ceiling(Y(f / 0.25m, 6)) * 0.25m, 2);
            case "adim_050":
                return Y(Math.Ceiling(Y(f / 0.5m, 6)) * 0.5m, 2);
            case "adim_100":
                return Math.Ceiling(Y(f, 6));
            case "bitis_090":
            case "bitis_095":
                var bitis = kural == "bitis_090" ? 0.90m : 0.95m;
                var tam = Math.Floor(f);
                // Ending rules: 12.40 with bitis_090 gives 12.90, while 12.93 is already past .90
                // and gives 13.90.
                return Y(Y(f - tam, 4) <= bitis + 0.00001m ? tam + bitis : tam + 1m + bitis, 2);
            default:
                // Unknown rules, including "yok", just round to 2 decimals.
                return Y(f, 2);
        }
    }

    public static decimal OnerilenFiyat(Uygulama app, Kayit urun, decimal netMaliyet)
    {
        if (netMaliyet <= 0m)
            return 0m;
        var kural = UrunKural(app, urun);
        // Margin is applied first, then VAT, then rounding: cost 10 at 25% margin and 20% VAT
        // gives 15.00, which adim_025 keeps.
        return Yuvarla(netMaliyet * (1m + kural.Marj / 100m) * (1m + urun.Ondalik("kdv_orani") / 100m), kural.Yuvarlama);
    }

    public static decimal? KarOrani(decimal satisKdvDahil, decimal kdv, decimal maliyet)
    {
        if (maliyet <= 0m || satisKdvDahil <= 0m)
            return null;
        // VAT is removed before comparing with cost: 120 at 20% VAT with cost 80 gives net 100 and
        // (100−80)/80·100 = 25.0. The result is a percentage of cost, to one decimal.
        return Y((satisKdvDahil / (1m + kdv / 100m) - maliyet) / maliyet * 100m, 1);
    }

    public static string VarsayilanBaz(string olcu, string satisBirimi)
    {
        if (satisBirimi == "kg")
            return "1_kg";
        if (satisBirimi == "lt")
            return "1_lt";
        return olcu switch
        {
            "g" or "kg" => "1_kg",
            "ml" or "lt" => "1_lt",
            _ => "1_adet",
        };
    }

    /// <summary>
    /// Weighed products and kg/lt sale units return the sale price itself. Otherwise the net
    /// quantity is converted to g, ml or pieces and scaled to the base: 500 g at 30 gives 60.00 per
    /// 1_kg, and 1.5 lt at 45 gives 3.00 per 100_ml.
    /// </summary>
    public static decimal? BirimFiyat(Kayit u)
    {
        var fiyat = u.Ondalik("satis_fiyati");
        if (fiyat <= 0m)
            return null;
        if (u.Bool("terazi_urunu") || u.Metin("satis_birimi") is "kg" or "lt")
            return Y(fiyat, 2);

        var miktar = u.Ondalik("net_miktar");
        var olcu = u.Metin("olcu_birimi");
        var baz = u.Metin("birim_fiyat_bazi");
        if (miktar <= 0m || olcu.Length == 0 || baz.Length == 0)
            return null;

        var kucukBirimMiktari = olcu switch
        {
            "g" or "ml" or "adet" => miktar,
            "kg" or "lt" => miktar * 1000m,
            _ => 0m,
        };
        var tur = olcu is "g" or "kg" ? "kutle" : olcu is "ml" or "lt" ? "hacim" : "adet";
        var (bazMiktari, bazTuru) = baz switch
        {
            "1_kg" => (1000m, "kutle"),
            "100_g" => (100m, "kutle"),
            "1_lt" => (1000m, "hacim"),
            "100_ml" => (100m, "hacim"),
            "1_adet" => (1m, "adet"),
            _ => (0m, string.Empty),
        };
        // The result is null when the measure kind differs from the base kind, such as g against
        // 1_lt, or when the measure is unknown.
        if (tur != bazTuru || kucukBirimMiktari <= 0m)
            return null;
        return Y(fiyat / kucukBirimMiktari * bazMiktari, 2);
    }

    public static string BirimFiyatMetni(Kayit u)
    {
        var kayitli = u["birim_fiyat"];
        // A stored birim_fiyat takes precedence over the computed one; an empty result yields an
        // empty string.
        decimal? birimFiyat = kayitli != null && !Cevir.NullVeyaBos(kayitli) ? Cevir.Ondalik(kayitli) : BirimFiyat(u);
        if (!birimFiyat.HasValue)
            return string.Empty;
        var baz = u.Bool("terazi_urunu") || u.Metin("satis_birimi") == "kg"
            ? "1 kg"
            : u.Metin("satis_birimi") == "lt"
                ? "1 lt"
                : Bazlar.TryGetValue(u.Metin("birim_fiyat_bazi"), out var bazAdi) ? bazAdi : string.Empty;
        return (baz.Length > 0 ? baz + ": " : string.Empty) + Tr.ParaBicim(birimFiyat, "₺");
    }

    public static long FiyatKaydi(Uygulama app, Kayit u, decimal eski, decimal yeni, string sebep, string onay = "onaylandi", string kaynak = null)
    {
        // The price change is dated from the "fiyat_tarih" context value when one is set,
        // otherwise the current time is used.
        var baglamTarihi = Ctx("fiyat_tarih");
        var tarih = baglamTarihi != null && !Cevir.NullVeyaBos(baglamTarihi) ? Cevir.Metin(baglamTarihi) : Tr.Simdi();
        return Sistem<long>(() => app.Kaydet("fiyat_degisim", new Kayit
        {
            ["urun_id"] = u.Id,
            ["tarih_saat"] = tarih,
            ["eski_fiyat"] = Y(eski, 2),
            ["yeni_fiyat"] = Y(yeni, 2),
            ["sebep"] = sebep,
            ["kaynak_belge"] = kaynak,
            ["onay_durumu"] = onay,
            ["etiket_basildi"] = 0,
            ["kullanici"] = KullaniciId(app),
        }, null, null, new KaydetSecenek { Denetim = false, Sessiz = true }));
    }

    public static void FiyatOnayla(Uygulama app, long fdId, bool onay)
    {
        if (!Yetkili(app))
            throw new Hata("Fiyat değişikliğini yalnızca işletme sahibi (yönetici) onaylayabilir.");
        var fd = app.Bul("fiyat_degisim", fdId);
        // Only entries still in onay_bekliyor can be decided; anything else throws before any
        // write.
        if (fd is null || fd.Metin("onay_durumu") != "onay_bekliyor")
            throw new Hata("Onay bekleyen fiyat değişikliği bulunamadı.");

        app.Db.Islem(() =>
        {
            var urun = app.Bul("urun", fd.Tam("urun_id")) ?? throw new Hata("Ürün bulunamadı.");
            // On approval with a differing price, the product is saved with the new price and fdId
            // under "fiyat_onay" in the context. The method then returns without writing the
            // entry's status itself.
            if (onay && Math.Abs(urun.Ondalik("satis_fiyati") - fd.Ondalik("yeni_fiyat")) > 0.0001m)
            {
                Baglamda<long>(new Dictionary<string, object> { ["fiyat_onay"] = fdId }, () => app.Kaydet("urun", new Kayit
                {
                    ["satis_fiyati"] = fd.Ondalik("yeni_fiyat"),
                    ["bekleyen_fiyat"] = null,
                }, urun.Id, null, null));
                return;
            }
            // Reached on rejection, or on approval when the price already matches: the status is
            // set and bekleyen_fiyat is cleared.
            Sistem<long>(() => app.Kaydet("fiyat_degisim", new Kayit
            {
                ["onay_durumu"] = onay ? "onaylandi" : "reddedildi",
            }, fdId, null, KaydetSecenek.DenetimsizSecenek));
            app.Kaydet("urun", new Kayit { ["bekleyen_fiyat"] = null }, urun.Id, null, KaydetSecenek.DenetimsizSecenek);
        });
    }

    public static void EtiketBasildi(Uygulama app, IEnumerable<long> urunIdleri, string tarih = null)
    {
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Simdi() : tarih;
        // Duplicates are removed so each product is updated once. Only approved, not-yet-printed
        // entries are stamped, so pending ones stay for a later print.
        foreach (var urunId in urunIdleri.Distinct())
        {
            app.Db.Guncelle("urun", new Kayit { ["etiket_bekliyor"] = 0 }, urunId);
            app.Db.Sorgu("UPDATE `fiyat_degisim` SET `etiket_basildi` = 1, `etiket_basim_tarihi` = ? WHERE `urun_id` = ? AND `etiket_basildi` = 0 AND `onay_durumu` = 'onaylandi'", new object[] { tarih, urunId });
        }
    }

    /// <summary>
    /// yuzde applies a percent change and then the product's rounding, oneri prices from the larger
    /// of the last and average cost, and sabit takes the value to 2 decimals. An unknown method
    /// keeps the current price.
    /// </summary>
    public static decimal TopluFiyat(Uygulama app, Kayit u, string yontem, decimal deger)
    {
        var kural = UrunKural(app, u);
        var mevcut = u.Ondalik("satis_fiyati");
        var yeni = yontem switch
        {
            "yuzde" => Yuvarla(mevcut * (1m + deger / 100m), kural.Yuvarlama),
            "oneri" => OnerilenFiyat(app, u, Math.Max(u.Ondalik("son_alis_maliyeti"), u.Ondalik("ortalama_maliyet"))),
            "sabit" => Y(deger, 2),
            _ => mevcut,
        };
        // A non-positive result, such as from −100 yuzde, keeps the current price.
        return yeni > 0m ? yeni : mevcut;
    }

    private static readonly Regex HarfDisi = new("[^\\p{L}\\p{N}]+", RegexOptions.Compiled);
    private static readonly Regex Bosluklar = new("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// Shared by every number and date format here, so decimals always use '.'.
    /// </summary>
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The keys match the rules Yuvarla handles; "yok" falls through to its plain 2-decimal
    /// rounding.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Yuvarlamalar = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["yok"] = "Yuvarlama yok",
        ["adim_025"] = "0,25 ₺ adımla yukarı",
        ["adim_050"] = "0,50 ₺ adımla yukarı",
        ["adim_100"] = "Tam liraya yukarı",
        ["bitis_090"] = ",90 ile biter",
        ["bitis_095"] = ",95 ile biter",
    };

    /// <summary>
    /// The keys match the bases BirimFiyat accepts; the values are the labels BirimFiyatMetni
    /// shows.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Bazlar = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1_kg"] = "1 kg",
        ["100_g"] = "100 g",
        ["1_lt"] = "1 lt",
        ["100_ml"] = "100 ml",
        ["1_adet"] = "1 adet",
    };

    public static readonly IReadOnlyDictionary<string, string> Kasalar = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["kasa_1"] = "Kasa 1",
        ["kasa_2"] = "Kasa 2",
        ["kasa_3"] = "Kasa 3",
        ["kasa_4"] = "Kasa 4",
    };

    /// <summary>
    /// Maps the seven listed keys to 1 through 7 in order.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> GunNo = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["pzt"] = 1,
        ["sal"] = 2,
        ["car"] = 3,
        ["per"] = 4,
        ["cum"] = 5,
        ["cmt"] = 6,
        ["paz"] = 7,
    };

    public static readonly IReadOnlyDictionary<string, string> HareketTurleri = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["fire"] = "Fire / bozulma",
        ["duzeltme"] = "Stok düzeltme (±)",
        ["devir"] = "Açılış devri",
        ["tedarikci_iade"] = "Tedarikçiye iade",
        ["alis"] = "Alış (fatura)",
        ["satis"] = "Satış",
        ["satis_iade"] = "Satış iadesi",
        ["sayim"] = "Sayım farkı",
    };

    /// <summary>
    /// A subset of the HareketTurleri keys.
    /// </summary>
    public static readonly string[] ElleHareket = { "fire", "duzeltme", "devir", "tedarikci_iade" };

    /// <summary>
    /// Ordered from largest to smallest; the labels use '.' as the decimal separator.
    /// </summary>
    public static readonly IReadOnlyList<(string, decimal)> Banknotlar = new (string, decimal)[]
    {
        ("200", 200m),
        ("100", 100m),
        ("50", 50m),
        ("20", 20m),
        ("10", 10m),
        ("5", 5m),
        ("1", 1m),
        ("0.50", 0.5m),
        ("0.25", 0.25m),
        ("0.10", 0.1m),
        ("0.05", 0.05m),
    };

    private static readonly IReadOnlyDictionary<string, object> SistemBaglami = new Dictionary<string, object>(StringComparer.Ordinal)
    {
        ["sistem"] = true,
    };

    /// <summary>
    /// EanDesen accepts only 8 or 13 digits, while OnUcDesen requires exactly 13 for scale labels.
    /// </summary>
    private static readonly Regex EanDesen = new("^(\\d{8}|\\d{13})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex OnUcDesen = new("^\\d{13}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each of EanL, EanG and EanR is indexed by a digit from 0 to 9 and gives that digit's
    /// seven-module pattern; EanEslik is indexed by the first EAN-13 digit.
    /// </summary>
    private static readonly string[] EanL = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static readonly string[] EanG = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
    private static readonly string[] EanR = { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
    private static readonly string[] EanEslik = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    public sealed record Eslesme(long? UrunId, decimal? Carpan, string Yontem, int Benzerlik);
}

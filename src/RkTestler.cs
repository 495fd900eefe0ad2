/*
 * Registers behaviour tests for a retail till application, each run against a fresh `app` handed
 * in by `d.Test`. Each test seeds categories, products, suppliers and customers through `Kaydet`
 * with the silent option, saves documents, then reads back derived fields and asserts them with
 * `Dogrula`. The helper factories merge a test's overrides onto fixed defaults through `Birlesik`,
 * so a test states only the fields it cares about. `HataBekle` turns an expected `Hata` into its
 * message, so rejections can be asserted by a word they contain. The tests cover barcode and scale
 * decoding, pricing, purchase invoices and their cancellation, FEFO sales and sale restrictions,
 * the credit ledger, and end of day.
 */
using System.Globalization;

using CY.Veri;

namespace RafKasaMarket;

/// <summary>
/// Rafkasa sınaması. Perakende kasanın doğasını izler: barkod, ağırlık ve fiyat gömülü
/// terazi barkodları, FEFO ile düşen stok, her stok hareketinin geri vurulabildiği alış
/// faturası, ÖKC Z raporuyla hizalanan gün sonu ve dükkân defteri olarak tutulan veresiye.
/// </summary>
public static class RkTestler
{
    /// <summary>
    /// Dates and decimals are formatted invariantly so the text never depends on the machine's
    /// culture; a Turkish culture would write 0.75 as 0,75.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// These static counters are never reset, so they keep growing across every test in the
    /// process. Product names rely on the counter alone, while category names also get a random
    /// suffix.
    /// </summary>
    static int _kategoriNo, _urunNo;

    /// <summary>Test kayıtlarının adlarını benzersiz kılan kısa ek.</summary>
    static string Rastgele() => Guid.NewGuid().ToString("N")[..6];
    /// <summary>
    /// Gives the date n days from `Saat.Bugun` as yyyy-MM-dd; for example, Gun(-40) is forty days
    /// back. Tests compare stored text such as `skt` against this string, so those checks rely on
    /// the stored dates using the same format.
    /// </summary>
    static string Gun(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Used only to print decimals in failure messages.
    /// </summary>
    static string S(decimal x) => x.ToString(Inv);

    /// <summary>
    /// Builds a new Kayit, so neither `ek` nor the defaults object is changed by the merge.
    /// </summary>
    static Kayit Birlesik(Kayit? ek, Kayit varsayilan)
    {
        var k = new Kayit();
        // The caller's fields come first, so they override defaults. The second loop only fills in keys
        // the caller left out, and a null ek gives the defaults unchanged.
        if (ek is not null) foreach (var (a, v) in ek) k[a] = v;
        foreach (var (a, v) in varsayilan) if (!k.ContainsKey(a)) k[a] = v;
        return k;
    }

    /// <summary>
    /// The default category has KDV 1, a 25% target margin, rounding to 0.25 steps and SKT tracking
    /// off. Tests pass `ek` to turn on SKT tracking, mark alcohol or change the rounding rule. The
    /// call returns the new row id.
    /// </summary>
    static long Kategori(Uygulama app, Kayit? ek = null)
    {
        _kategoriNo++;
        return app.Kaydet("urun_kategori",
            Birlesik(ek, new Kayit { ["ad"] = "Test kategorisi " + _kategoriNo.ToString(Inv) + " " + Rastgele(),
                ["varsayilan_kdv"] = 1, ["hedef_marj"] = 25, ["yuvarlama_kurali"] = "adim_025",
                ["skt_takibi"] = 0, ["skt_uyari_gun"] = 7 }), Secenek: KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// The default product is sold per unit at 100 with a last cost of 60 and KDV 1. It has no
    /// stock unless `ek` supplies `acilis_stogu`.
    /// </summary>
    static long Urun(Uygulama app, long kategori, Kayit? ek = null)
    {
        _urunNo++;
        return app.Kaydet("urun",
            Birlesik(ek, new Kayit { ["ad"] = "Test ürünü " + _urunNo.ToString(Inv), ["kategori_id"] = kategori,
                ["satis_birimi"] = "adet", ["kdv_orani"] = 1, ["satis_fiyati"] = 100,
                ["son_alis_maliyeti"] = 60, ["aktif"] = 1 }), Secenek: KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Creates a supplier with a 30-day payment term and a random title, so each test gets its own
    /// supplier balance.
    /// </summary>
    static long Tedarikci(Uygulama app) => app.Kaydet("tedarikci", new Kayit
        { ["unvan"] = "Test Toptan " + Rastgele(), ["vade_gun"] = 30, ["aktif"] = 1 }, Secenek: KaydetSecenek.SessizSecenek);

    /// <summary>İşlemi çalıştırır; uygulama hatası atarsa iletisini, atmazsa null döndürür.</summary>
    static string? HataBekle(Action fn)
    {
        // Only `Hata` is caught. Any other exception propagates and fails the test rather than
        // counting as an expected rejection.
        try
        {
            fn();
        }
        catch (Hata h)
        {
            return h.Message;
        }
        return null;
    }

    /// <summary>
    /// Discount is always zero, so a line's gross total is simply quantity × price; for example, 7
    /// × 50 = 350 in the FEFO test.
    /// </summary>
    static Kayit SatisSatiri(long urun, decimal miktar, decimal fiyat, decimal kdv = 1m) => new()
        { ["urun_id"] = urun, ["miktar"] = miktar, ["birim_fiyat"] = fiyat, ["indirim_yuzde"] = 0, ["kdv_orani"] = kdv };

    /// <summary>
    /// The `!` assumes the product row exists; a missing id would throw here.
    /// </summary>
    static decimal Stok(Uygulama app, long urun) => app.Bul("urun", urun)!.Ondalik("stok_miktari");

    /// <summary>
    /// Registers the tests on `d` in the order below; each lambda receives the application it runs
    /// against.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // ===================================================================== Barkod ve terazi
        d.Test("Barkod: EAN kontrol hanesi ve terazi barkodu (ağırlık / fiyat gömülü) çözülür", app =>
        {
            // `EanYap` takes 12 digits and appends the check digit, giving a 13-digit code.
            var barkod = Rk.EanYap("869123456789");
            app.Dogrula(Rk.EanGecerli(barkod), "Üretilen EAN-13 geçerli olmalı: " + barkod);
            // Keeps the first 12 digits and adds one to the last digit mod 10, so 7 becomes 8 and
            // 9 becomes 0. The check digit therefore always changes, and the code must be
            // rejected.
            var bozuk = barkod[..12] + ((barkod[^1] - '0' + 1) % 10).ToString(Inv);
            app.Dogrula(!Rk.EanGecerli(bozuk), "Kontrol hanesi bozuk barkod geçersiz olmalı");

            // A kg-sold scale product with PLU 9001 at 400; both scale barcodes below embed this
            // PLU and must resolve to it.
            long urun = Urun(app, Kategori(app), new Kayit
            {
                ["ad"] = "Test tulum peyniri", ["satis_birimi"] = "kg",
                ["terazi_urunu"] = 1, ["plu_kodu"] = 9001, ["satis_fiyati"] = 400,
            });

            // Ağırlık gömülü: önek 27, PLU 9001, gramaj 00750 → 0,750 kg.
            Rk.BarkodSonucu? agirlik = Rk.BarkodBul(app, Rk.EanYap("270900100750"));
            // The null check comes first, so a failed lookup fails the assertion instead of
            // throwing.
            app.Dogrula(agirlik is not null && agirlik.Urun.Id == urun,
                "Ağırlık gömülü terazi barkodu PLU 9001 ürününe çözülmeli");
            // The quantity is compared within a tolerance because it is derived by dividing the
            // embedded gram value.
            app.Dogrula(agirlik is not null && Math.Abs(agirlik.Miktar - 0.75m) < 0.0001m,
                "750 g → 0,750 kg olmalı, bulunan: " + (agirlik is null ? "yok" : S(agirlik.Miktar)));

            // Fiyat gömülü: önek 29, PLU 9001, tutar 03000 → 30,00 ₺ / fiyat 400 ₺ → 0,075 kg.
            Rk.BarkodSonucu? fiyat = Rk.BarkodBul(app, Rk.EanYap("290900103000"));
            // Here the embedded amount is money: 03000 means 30.00, and 30 / 400 = 0.075 kg.
            app.Dogrula(fiyat is not null && Math.Abs(fiyat.Miktar - 0.075m) < 0.0001m,
                "Fiyat gömülü 30,00 ₺ / 400 ₺ → 0,075 kg olmalı, bulunan: "
                + (fiyat is null ? "yok" : S(fiyat.Miktar)));

            // `Terazi.Mod` records which prefix matched; the null-conditional chain keeps a failed
            // lookup from throwing.
            app.Dogrula(agirlik?.Terazi?.Mod == "agirlik" && fiyat?.Terazi?.Mod == "fiyat",
                "Önek 27 ağırlık, 29 fiyat olmalı");

            // Aynı PLU kodu başka üründe kullanılamaz.
            string? ikiKez = HataBekle(() => Urun(app, Kategori(app), new Kayit
            {
                ["ad"] = "Aynı PLU", ["terazi_urunu"] = 1, ["plu_kodu"] = 9001,
            }));
            // Only checks that some `Hata` was raised; the message is not examined.
            app.Dogrula(ikiKez is not null, "Aynı PLU kodu ikinci üründe kullanılamamalı");
        });

        // ===================================================================== Fiyat
        d.Test("Fiyat: yuvarlama kuralları, önerilen fiyat ve etiket birim fiyatı", app =>
        {
            // The expected values show these rules rounding upward. With 0.25 steps, 12.31 goes to
            // 12.50; a value already on a step is unchanged.
            app.Dogrula(Rk.Yuvarla(12.31m, "adim_025") == 12.5m, "12,31 → 0,25 adımla 12,50 olmalı");
            app.Dogrula(Rk.Yuvarla(12.50m, "adim_025") == 12.5m, "12,50 zaten adımda, değişmemeli");
            // 12.95 is already past 12.90, so the next price ending in .90 is 13.90.
            app.Dogrula(Rk.Yuvarla(12.95m, "bitis_090") == 13.9m, "12,95 → ,90 bitişle 13,90 olmalı, bulunan: " + S(Rk.Yuvarla(12.95m, "bitis_090")));
            app.Dogrula(Rk.Yuvarla(12.40m, "bitis_095") == 12.95m, "12,40 → ,95 bitişle 12,95 olmalı");
            // Whole-lira rounding takes 7.01 up to 8, not down to 7.
            app.Dogrula(Rk.Yuvarla(7.01m, "adim_100") == 8.0m, "7,01 → tam liraya 8 olmalı");

            // The suggested price uses this category's margin, KDV and .90-ending rule.
            long kategori = Kategori(app,
                new Kayit { ["hedef_marj"] = 25, ["yuvarlama_kurali"] = "bitis_090", ["varsayilan_kdv"] = 1 });
            // `net_miktar` 200 with unit g makes the save derive a per-kg unit price and set its
            // basis to 1_kg.
            long urun = Urun(app, kategori, new Kayit
            {
                ["ad"] = "Test salam 200 g", ["satis_fiyati"] = 84.50m,
                ["net_miktar"] = 200, ["olcu_birimi"] = "g", ["kdv_orani"] = 1,
            });
            Kayit u = app.Bul("urun", urun)!;
            // The cost of 20 is passed in explicitly; the product's stored cost is not used for
            // this call.
            decimal oneri = Rk.OnerilenFiyat(app, u, 20m);
            // 20 ₺ × %25 = 25, %1 KDV ile 25,25, bitiş 0,90 kuralıyla 25,90.
            app.Dogrula(Math.Abs(oneri - 25.90m) < 0.001m,
                "20 ₺ maliyet × %25 kâr × %1 KDV = 25,25 → 25,90 olmalı, bulunan: " + S(oneri));

            // 200 g ürünün birim fiyatı 1 kg üzerinden = 422,50 ₺.
            app.Dogrula(Math.Abs(u.Ondalik("birim_fiyat") - 422.50m) < 0.001m,
                "200 g 84,50 ₺ → 1 kg birim fiyat 422,50 olmalı, bulunan: " + u.Metin("birim_fiyat"));
            app.Dogrula(u.Metin("birim_fiyat_bazi") == "1_kg", "Gram ürünün birim fiyat bazı 1 kg olmalı");
            // A newly created product starts in the label queue.
            app.Dogrula(u.Tam("etiket_bekliyor") == 1, "Yeni ürün etiket kuyruğuna düşmeli");

            // Clears the queue flag first; otherwise the flag would still be 1 from creation, and
            // the check below would prove nothing about the price change.
            Rk.EtiketBasildi(app, new[] { urun }, null);
            app.Kaydet("urun", new Kayit { ["satis_fiyati"] = 89.90m },
                urun, Secenek: KaydetSecenek.SessizSecenek);
            u = app.Bul("urun", urun)!;
            // Skips the `yeni_urun` entry written when the product was created and takes the
            // newest price change.
            Kayit? gecmis = app.Db.Satir("SELECT * FROM `fiyat_degisim` WHERE `urun_id` = ? AND `sebep` <> 'yeni_urun' ORDER BY `id` DESC LIMIT 1", urun);
            // The history row must keep the old price 84.50 and have no label-printed mark yet.
            app.Dogrula(u.Tam("etiket_bekliyor") == 1 && gecmis is not null
                        && Math.Abs(gecmis.Ondalik("eski_fiyat") - 84.50m) < 0.001m
                        && Cevir.Bos(gecmis["etiket_basildi"]),
                "Fiyat değişince geçmişe yazılmalı ve etiket yeniden basılmayı beklemeli");
        });

        // ===================================================================== Alış faturası
        d.Test("Alış faturası: stok girişi, ağırlıklı ortalama maliyet, SKT partisi, eşleştirme hafızası, tedarikçi borcu; iptalde geri alınır", app =>
        {
            // With SKT tracking on, invoice lines for this category's products must carry an
            // expiry date.
            long kategori = Kategori(app, new Kayit { ["skt_takibi"] = 1 });
            // Opening stock is 10 at cost 10; `koli_ici_adet` is 12 per case.
            long urun = Urun(app, kategori, new Kayit
            {
                ["ad"] = "Test kefir 500 ml", ["son_alis_maliyeti"] = 10, ["acilis_stogu"] = 10,
                ["koli_ici_adet"] = 12,
            });
            long tedarikci = Tedarikci(app);
            app.Dogrula(Math.Abs(Stok(app, urun) - 10m) < 0.001m, "Açılış stoğu 10 olmalı");

            // Each line is 2 cases × multiplier 12 = 24 units at a case price of 132, so the unit
            // cost is 132 / 12 = 11 and the line net is 264. The supplier code and XML name feed
            // the matching memory checked later.
            Kayit AlisSatiri() => new()
            {
                ["urun_id"] = urun, ["miktar"] = 2, ["carpan"] = 12, ["birim_fiyat"] = 132,
                ["iskonto1"] = 0, ["iskonto2"] = 0, ["kdv_orani"] = 1,
                ["tedarikci_kodu"] = "T-777", ["xml_urun_adi"] = "KEFIR 500 ML X12",
            };

            // SKT takipli üründe SKT'siz fatura kabul edilmez.
            string? skt = HataBekle(() => app.Kaydet("alis_fatura", new Kayit
            {
                ["tedarikci_id"] = tedarikci, ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "islendi",
            }, Satirlar: new[] { AlisSatiri() }, Secenek: KaydetSecenek.SessizSecenek));
            // The stock of 34 checked later relies on this rejected save having added no stock.
            app.Dogrula(skt is not null && skt.Contains("SKT", StringComparison.Ordinal),
                "SKT takipli üründe SKT girilmeden fatura işlenmemeli");

            // A fresh line with an expiry 30 days ahead and a batch number, so the invoice is
            // accepted.
            Kayit satir = AlisSatiri();
            satir["skt"] = Gun(30);
            satir["parti_no"] = "K-77";
            long aid = app.Kaydet("alis_fatura", new Kayit
            {
                ["tedarikci_id"] = tedarikci, ["fatura_no"] = "TST2026000000777",
                ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "islendi",
            }, Satirlar: new[] { satir }, Secenek: KaydetSecenek.SessizSecenek);

            Kayit u = app.Bul("urun", urun)!;
            // 10 opening + 24 received = 34.
            app.Dogrula(Math.Abs(u.Ondalik("stok_miktari") - 34m) < 0.001m,
                "Stok 10 + 2 koli × 12 = 34 olmalı, bulunan: " + u.Metin("stok_miktari"));
            // (10 × 10 + 24 × 11) / 34
            app.Dogrula(Math.Abs(u.Ondalik("ortalama_maliyet") - 364m / 34m) < 0.006m,
                "Ağırlıklı ortalama maliyet ≈ 10,71 olmalı, bulunan: " + u.Metin("ortalama_maliyet"));
            app.Dogrula(Math.Abs(u.Ondalik("son_alis_maliyeti") - 11m) < 0.001m,
                "Son alış maliyeti koli fiyatından 11 ₺ olmalı");

            // The batch is found by its invoice id, which ties it to this invoice for
            // cancellation.
            Kayit? parti = app.Db.Satir("SELECT * FROM `parti_skt` WHERE `alis_fatura_id` = ?", aid);
            app.Dogrula(parti is not null && Math.Abs(parti.Ondalik("kalan_miktar") - 24m) < 0.001m
                        && parti.Metin("skt") == Gun(30),
                "Faturadan 24 adetlik SKT partisi açılmalı");

            Kayit f = app.Bul("alis_fatura", aid)!;
            // The 264 net plus 1% KDV: 264 × 1.01 = 266.64.
            app.Dogrula(Math.Abs(f.Ondalik("genel_toplam") - 266.64m) < 0.01m,
                "Genel toplam 264 + %1 KDV = 266,64 olmalı, bulunan: " + f.Metin("genel_toplam"));
            // The supplier is new in this test, so its whole balance is this invoice.
            app.Dogrula(Math.Abs(Rk.TedarikciBakiye(app, tedarikci) - 266.64m) < 0.01m,
                "Tedarikçi borcu fatura toplamı kadar artmalı");

            // Looks up by supplier code only, with the other inputs null. The match must come from
            // memory and carry the multiplier 12 learned from the invoice line.
            Rk.Eslesme es = Rk.Eslestir(app, tedarikci, "T-777", null, null);
            app.Dogrula(es.UrunId == urun && es.Yontem == "hafiza" && Math.Abs(es.Carpan.GetValueOrDefault() - 12m) < 0.001m,
                "Tedarikçi kodu hafızaya çarpanıyla yazılmalı ve sonraki faturada otomatik eşleşmeli");

            // Cancelling saves `durum` = iptal on the same id. Stock must fall back to 10, the
            // supplier balance to 0, and the invoice's batch rows must be gone.
            app.Kaydet("alis_fatura", new Kayit { ["durum"] = "iptal" }, aid, Secenek: KaydetSecenek.SessizSecenek);
            app.Dogrula(Math.Abs(Stok(app, urun) - 10m) < 0.001m, "İptalde stok girişi geri alınmalı");
            app.Dogrula(Math.Abs(Rk.TedarikciBakiye(app, tedarikci)) < 0.01m
                        && app.Db.DegerTam("SELECT COUNT(*) FROM `parti_skt` WHERE `alis_fatura_id` = ?", aid) == 0,
                "İptalde borç ve parti kaldırılmalı");
        });

        // ===================================================================== Satış
        d.Test("Satış: stok FEFO ile SKT'si en yakın partiden düşer; SKT'si geçmiş parti ve yasak saatte alkol satışı engellenir", app =>
        {
            // SKT tracking is on so each purchase line opens a dated batch.
            long kategori = Kategori(app, new Kayit { ["skt_takibi"] = 1 });
            long urun = Urun(app, kategori, new Kayit { ["ad"] = "Test süzme yoğurt", ["satis_fiyati"] = 50 });
            long tedarikci = Tedarikci(app);

            // İki ayrı parti: 20 gün sonrası 10 adet, 3 gün sonrası 5 adet.
            Kayit SktSatir(decimal miktar, string skt) => new()
            {
                ["urun_id"] = urun, ["carpan"] = 1, ["birim_fiyat"] = 30, ["iskonto1"] = 0,
                ["iskonto2"] = 0, ["kdv_orani"] = 1, ["miktar"] = miktar, ["skt"] = skt,
            };
            // One invoice with two lines opens two batches, 10 units expiring in 20 days and 5
            // expiring in 3 days. Total stock is 15 at unit cost 30.
            app.Kaydet("alis_fatura", new Kayit { ["tedarikci_id"] = tedarikci,
                    ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "islendi" },
                Satirlar: new[] { SktSatir(10m, Gun(20)), SktSatir(5m, Gun(3)) },
                Secenek: KaydetSecenek.SessizSecenek);

            // Selling 7 under FEFO takes all 5 from the 3-day batch, then 2 from the 20-day batch.
            long sid = app.Kaydet("satis", new Kayit
                { ["tarih_saat"] = Tr.Bugun() + " 10:00:00", ["durum"] = "tamamlandi" },
                Satirlar: new[] { SatisSatiri(urun, 7m, 50m, 1m) }, Secenek: KaydetSecenek.SessizSecenek);

            // Batches are told apart by product and expiry date; each date occurs once here.
            Kayit? yakin = app.Db.Satir("SELECT * FROM `parti_skt` WHERE `urun_id` = ? AND `skt` = ?", urun, Gun(3));
            Kayit? uzak = app.Db.Satir("SELECT * FROM `parti_skt` WHERE `urun_id` = ? AND `skt` = ?", urun, Gun(20));
            app.Dogrula(yakin is not null && Math.Abs(yakin.Ondalik("kalan_miktar")) < 0.001m
                        && yakin.Metin("durum") == "bitti",
                "SKT'si yakın parti önce tükenmeli (kalan 0, bitti), bulunan: "
                + yakin?.Metin("kalan_miktar") + " " + yakin?.Metin("durum"));
            app.Dogrula(uzak is not null && Math.Abs(uzak.Ondalik("kalan_miktar") - 8m) < 0.001m,
                "Uzak partiden 2 düşmeli (kalan 8), bulunan: " + uzak?.Metin("kalan_miktar"));
            app.Dogrula(Math.Abs(Stok(app, urun) - 8m) < 0.001m, "Ürün stoğu 15 − 7 = 8 olmalı");

            Kayit fis = app.Bul("satis", sid)!;
            // No payment fields are given, so the whole 7 × 50 = 350 must be booked as cash.
            app.Dogrula(Math.Abs(fis.Ondalik("nakit") - 350m) < 0.01m && fis.Metin("odeme_turu") == "nakit",
                "Ödeme girilmeyen fiş tamamen nakit sayılmalı");
            // KDV hariç ciro 350 / 1,01 − satılan 7 × 30 maliyet.
            app.Dogrula(Math.Abs(fis.Ondalik("brut_kar") - (350m / 1.01m - 210m)) < 0.05m,
                "Brüt kâr KDV hariç ciro − satılan maliyet olmalı, bulunan: " + fis.Metin("brut_kar"));

            // Inserts a 2-unit batch that expired yesterday. The next sale of 1 must be refused,
            // with a message containing "geçmiş", even though a fresh batch still has stock.
            app.Kaydet("parti_skt", new Kayit { ["urun_id"] = urun, ["skt"] = Gun(-1),
                ["tarih_tipi"] = "skt", ["giris_miktar"] = 2 }, Secenek: KaydetSecenek.SessizSecenek);
            string? hata = HataBekle(() => app.Kaydet("satis", new Kayit
                { ["tarih_saat"] = Tr.Bugun() + " 11:00:00", ["durum"] = "tamamlandi" },
                Satirlar: new[] { SatisSatiri(urun, 1m, 50m, 1m) }, Secenek: KaydetSecenek.SessizSecenek));
            app.Dogrula(hata is not null && hata.Contains("geçmiş", StringComparison.Ordinal),
                "SKT'si geçmiş parti varken satış engellenmeli");

            // A separate alcohol category and product, so the expired batch above does not affect
            // this check.
            long alkol = Urun(app, Kategori(app, new Kayit { ["alkol_mu"] = 1, ["varsayilan_kdv"] = 20 }),
                new Kayit { ["ad"] = "Test bira", ["kdv_orani"] = 20, ["satis_fiyati"] = 90 });
            // A sale at 23:30 falls in the ban window and must be refused, with a message
            // containing "alkollü".
            hata = HataBekle(() => app.Kaydet("satis", new Kayit
                { ["tarih_saat"] = Tr.Bugun() + " 23:30:00", ["durum"] = "tamamlandi" },
                Satirlar: new[] { SatisSatiri(alkol, 1m, 90m, 20m) }, Secenek: KaydetSecenek.SessizSecenek));
            app.Dogrula(hata is not null && hata.Contains("alkollü", StringComparison.Ordinal),
                "22:00–06:00 arasında alkollü içki satışı engellenmeli");
            // The window wraps midnight: 14:00 must be allowed and 05:59 banned.
            app.Dogrula(!Rk.AlkolYasakMi(app, Tr.Bugun() + " 14:00:00") && Rk.AlkolYasakMi(app, Tr.Bugun() + " 05:59:00"),
                "Saat kilidi gece yarısını aşan aralığı doğru değerlendirmeli");
        });

        // ===================================================================== Veresiye
        d.Test("Veresiye: satış borç yazar, tahsilat en eski borçtan düşer (FIFO), limit aşımı patron onayı ister", app =>
        {
            // 50 units of opening stock cover every sale in this test.
            long uid = Urun(app, Kategori(app), new Kayit { ["ad"] = "Test pirinç", ["satis_fiyati"] = 100, ["acilis_stogu"] = 50 });
            // The customer's credit limit is 1000, and payments fall on day 15 of the month.
            long mid = app.Kaydet("musteri", new Kayit
            {
                ["ad_soyad"] = "Test Veresiye Müşterisi", ["kredi_limiti"] = 1000,
                ["odeme_gunu"] = 15, ["durum"] = "aktif",
            }, Secenek: KaydetSecenek.SessizSecenek);

            // Devir: 40 gün önce 300 ₺, sonra 10 gün önce 200 ₺ veresiye.
            app.Kaydet("veresiye_hareket", new Kayit
            {
                ["musteri_id"] = mid, ["tarih_saat"] = Gun(-40) + " 10:00:00",
                ["tur"] = "devir", ["tutar"] = 300,
            }, Secenek: KaydetSecenek.SessizSecenek);

            // A 2 × 100 = 200 sale dated ten days ago, paid entirely on credit.
            long sid = app.Kaydet("satis", new Kayit
            {
                ["tarih_saat"] = Gun(-10) + " 12:00:00", ["durum"] = "tamamlandi", ["musteri_id"] = mid,
                ["veresiye"] = 200, ["nakit"] = 0, ["kart"] = 0,
            }, Satirlar: new[] { SatisSatiri(uid, 2m, 100m, 1m) }, Secenek: KaydetSecenek.SessizSecenek);

            Kayit m = app.Bul("musteri", mid)!;
            // The 300 carried over plus the 200 credit sale gives 500.
            app.Dogrula(Math.Abs(m.Ondalik("bakiye") - 500m) < 0.01m, "Devir 300 + veresiye 200 = 500 olmalı, bulunan: " + m.Metin("bakiye"));
            // The carried-over 300 from forty days ago is the oldest open debt.
            app.Dogrula(m.Metin("en_eski_borc_tarihi") == Gun(-40), "En eski açık borç devir tarihi olmalı");

            // The 350 payment closes the 300 carried over first, then 50 of the 200 sale, leaving
            // 150 open.
            app.Kaydet("veresiye_hareket", new Kayit
            {
                ["musteri_id"] = mid, ["tarih_saat"] = Tr.Simdi(), ["tur"] = "tahsilat",
                ["tutar"] = 350, ["odeme_sekli"] = "havale",
            }, Secenek: KaydetSecenek.SessizSecenek);

            m = app.Bul("musteri", mid)!;
            Kayit? eskiBorc = app.Db.Satir("SELECT `kapanmamis_tutar` FROM `veresiye_hareket` WHERE `musteri_id` = ? AND `tur` = 'devir'", mid);
            Kayit? yeniBorc = app.Db.Satir("SELECT `kapanmamis_tutar` FROM `veresiye_hareket` WHERE `musteri_id` = ? AND `satis_id` = ?", mid, sid);
            app.Dogrula(Math.Abs(m.Ondalik("bakiye") - 150m) < 0.01m, "Tahsilat sonrası bakiye 150 olmalı, bulunan: " + m.Metin("bakiye"));
            app.Dogrula(eskiBorc is not null && yeniBorc is not null
                        && Math.Abs(eskiBorc.Ondalik("kapanmamis_tutar")) < 0.01m
                        && Math.Abs(yeniBorc.Ondalik("kapanmamis_tutar") - 150m) < 0.01m,
                "FIFO: önce devir kapanmalı, satış borcundan 150 açık kalmalı");
            // With the carried-over debt closed, the oldest open debt is the sale from ten days
            // ago.
            app.Dogrula(m.Metin("en_eski_borc_tarihi") == Gun(-10), "En eski açık borç satış tarihine kaymalı");
            // Characters 8–9 of a yyyy-MM-dd date are the day, which must be 15.
            app.Dogrula(!m.Bos("sonraki_odeme") && m.Metin("sonraki_odeme").Length >= 10
                        && m.Metin("sonraki_odeme").Substring(8, 2) == "15", "Ödeme tarihi ayın 15'i olmalı, bulunan: " + m.Metin("sonraki_odeme"));

            // Limit aşımı: yetkili oturumda onaylı geçer, kasiyerde engellenir.
            long yeni = 0;
            // 900 more on credit would take the 150 balance to 1050, over the 1000 limit.
            string? limit = HataBekle(() =>
            {
                yeni = app.Kaydet("satis", new Kayit
                {
                    ["tarih_saat"] = Gun(-1) + " 12:00:00", ["durum"] = "tamamlandi", ["musteri_id"] = mid,
                    ["veresiye"] = 900, ["nakit"] = 0, ["kart"] = 0,
                }, Satirlar: new[] { SatisSatiri(uid, 9m, 100m, 1m) }, Secenek: KaydetSecenek.SessizSecenek);
            });
            // The expected outcome depends on the session. An authorised session saves the sale
            // flagged with `yonetici_onayi`; any other session is refused with a message
            // containing "limit".
            if (Rk.Yetkili(app))
            {
                app.Dogrula(limit is null && yeni != 0 && app.Bul("satis", yeni)!.Tam("yonetici_onayi") == 1,
                    "Yönetici oturumunda limit aşımı yönetici onayı olarak işaretlenmeli");
            }
            else
            {
                app.Dogrula(limit is not null && limit.Contains("limit", StringComparison.Ordinal),
                    "Kasiyer limit aşımında patron onayı istenmeli");
            }

            // Dondurulan müşteriye veresiye satış yapılamaz.
            app.Kaydet("musteri", new Kayit { ["durum"] = "limit_donduruldu" }, mid,
                Secenek: KaydetSecenek.SessizSecenek);
            // After the customer is set to `limit_donduruldu`, a 100 credit sale must raise some
            // `Hata`; the message is not checked.
            string? dondurmus = HataBekle(() => app.Kaydet("satis", new Kayit
            {
                ["tarih_saat"] = Gun(-1) + " 13:00:00", ["durum"] = "tamamlandi", ["musteri_id"] = mid,
                ["veresiye"] = 100, ["nakit"] = 0, ["kart"] = 0,
            }, Satirlar: new[] { SatisSatiri(uid, 1m, 100m, 1m) }, Secenek: KaydetSecenek.SessizSecenek));
            app.Dogrula(dondurmus is not null, "Veresiyesi dondurulan müşteriye veresiye satış yapılamamalı");
        });

        // ===================================================================== Gün sonu
        d.Test("Gün sonu: beklenen nakit, ÖKC Z mutabakatı ve kasa farkı toleransı", app =>
        {
            // The test uses a date two days ahead and till `kasa_4`, with its own day row.
            string tarih = Gun(2);
            long urun = Urun(app, Kategori(app), new Kayit { ["ad"] = "Test makarna", ["satis_fiyati"] = 100, ["acilis_stogu"] = 20 });

            // The day opens with 500 in cash.
            long kasaGun = app.Kaydet("kasa_gun", new Kayit
            {
                ["tarih"] = tarih, ["kasa_no"] = "kasa_4", ["acilis_nakit"] = 500, ["durum"] = "acik",
            }, Secenek: KaydetSecenek.SessizSecenek);
            // A 200 sale split 150 cash and 50 card; the receipt number links it to the fiscal
            // register.
            app.Kaydet("satis", new Kayit
            {
                ["tarih_saat"] = tarih + " 10:00:00", ["durum"] = "tamamlandi", ["nakit"] = 150,
                ["kart"] = 50, ["veresiye"] = 0, ["okc_fis_no"] = "0001",
            }, Satirlar: new[] { SatisSatiri(urun, 2m, 100m, 1m) }, Secenek: KaydetSecenek.SessizSecenek);
            // A 30 expense paid out of the till's cash, which lowers the expected cash.
            app.Kaydet("gider", new Kayit
            {
                ["tarih"] = tarih, ["tur"] = "poset_sarf", ["tutar"] = 30,
                ["odeme_sekli"] = "kasadan_nakit",
            }, Secenek: KaydetSecenek.SessizSecenek);

            // The sale and expense saves must have updated this day row's totals.
            Kayit gun = app.Bul("kasa_gun", kasaGun)!;
            app.Dogrula(Math.Abs(gun.Ondalik("nakit_satis") - 150m) < 0.01m
                        && Math.Abs(gun.Ondalik("kart_satis") - 50m) < 0.01m,
                "Kasa gününe nakit 150 / kart 50 yazılmalı");
            // 500 + 150 − 30 = 620.
            app.Dogrula(Math.Abs(gun.Ondalik("beklenen_nakit") - 620m) < 0.01m,
                "Beklenen nakit 500 + 150 − 30 = 620 olmalı, bulunan: " + gun.Metin("beklenen_nakit"));

            // 30 ₺ fark tolerans dışı: açıklamasız kapanmamalı.
            string? acikla = HataBekle(() => app.Kaydet("kasa_gun",
                new Kayit { ["sayilan_nakit"] = 590, ["okc_z_toplam"] = 200, ["durum"] = "kapandi" },
                kasaGun, Secenek: KaydetSecenek.SessizSecenek));
            // Counted 590 against an expected 620 is a −30 difference, beyond the tolerance of 20.
            // Closing without an explanation must be refused with a message containing "fark".
            app.Dogrula(acikla is not null && acikla.Contains("fark", StringComparison.Ordinal),
                "30 ₺ fark (tolerans 20) açıklamasız kapatılamamalı");

            // Counting 610 instead gives 610 − 620 = −10, which is inside the tolerance, so the
            // day closes.
            app.Kaydet("kasa_gun", new Kayit { ["sayilan_nakit"] = 610, ["okc_z_toplam"] = 200,
                ["durum"] = "kapandi" }, kasaGun, Secenek: KaydetSecenek.SessizSecenek);
            gun = app.Bul("kasa_gun", kasaGun)!;
            app.Dogrula(gun.Metin("durum") == "kapandi" && Math.Abs(gun.Ondalik("fark") + 10m) < 0.01m,
                "Tolerans içindeki fark (−10) ile gün kapanmalı");
            // The Z total of 200 equals total sales of 150 cash + 50 card, so the register
            // difference must be 0.
            app.Dogrula(Math.Abs(gun.Ondalik("okc_fark")) < 0.01m && Math.Abs(gun.Ondalik("toplam_satis") - 200m) < 0.01m,
                "Z raporu toplamı net satışla tutmalı (ÖKC farkı 0)");
        });
    }
}

/*
 * Builds the store's report pages: daily sales, category or product profitability, best sellers
 * with dead stock, credit-sale aging, VAT split and supplier due dates. Each public page method
 * makes a RaporKabugu and hands it two callbacks, one that draws the screen and one that writes
 * the CSV. Both callbacks read the same period from the shell and call the same private data
 * method, so each of them runs the query again at the moment it is used. Data methods pass the
 * period to SQL as string bounds and map the rows into small records. The computed properties of
 * those records (Sepet, Kar, Marj) feed both the rows and the totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket;

public static class RkRaporlar
{
    /// <summary>
    /// Dates are parsed and formatted with the invariant culture, so the yyyy-MM-dd strings sent as
    /// SQL bounds do not depend on the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Shared frame of every report: a filter row, an error area and a body. The draw callback must
    /// put its own result into Govde; Olustur only arranges the three parts in that order.
    /// </summary>
    sealed class RaporKabugu
    {
        public ContentControl Govde { get; } = new ContentControl { Focusable = false };
        public ContentControl Hata { get; } = RkArayuz.HataAlani();
        public RaporKabugu(string varsayilanBas, bool tarihli = true)
        {
            // The default start must be exactly yyyy-MM-dd, otherwise ParseExact throws while the
            // page is being built.
            Bas = Ui.Tarih(null, DateTime.ParseExact(varsayilanBas, "yyyy-MM-dd", Inv));
            Bit = Ui.Tarih(null, Saat.Bugun);
            Bas.Width = 150;
            Bit.Width = 150;
            Tarihli = tarihli;
        }
        public TarihAlani Bas { get; }
        public TarihAlani Bit { get; }
        public bool Tarihli { get; }

        public (string, string) Donem()
        {
            // An empty start picker falls back to 29 days before today and an empty end to today.
            // Both are formatted as fixed-width yyyy-MM-dd text.
            string bas = (Bas.Deger ?? Saat.Bugun.AddDays(-29)).ToString("yyyy-MM-dd", Inv);
            string bit = (Bit.Deger ?? Saat.Bugun).ToString("yyyy-MM-dd", Inv);
            // Fixed-width ISO dates sort the same as text and as dates, so an ordinal compare is
            // enough. If the end is before the start, the pair is swapped and a reversed selection
            // still gives a valid range.
            return string.CompareOrdinal(bit, bas) < 0 ? (bit, bas) : (bas, bit);
        }

        /// <summary>
        /// The extra elements (choice boxes, buttons) sit between the date pickers and the Apply
        /// button. The body is drawn once here before the element is returned, so the page never
        /// opens empty.
        /// </summary>
        public UIElement Olustur(Action ciz, Action csv, params UIElement[] ekler)
        {
            WrapPanel satir = new WrapPanel();
            if (Tarihli)
            {
                RkArayuz.Ekle(satir, Ui.Yazi("Dönem", false, 13, true));
                RkArayuz.Ekle(satir, Bas);
                RkArayuz.Ekle(satir, Ui.Yazi("–", true, 13));
                RkArayuz.Ekle(satir, Bit);
            }
            foreach (UIElement e in ekler)
            {
                RkArayuz.Ekle(satir, e);
            }
            if (Tarihli)
            {
                // Only dated reports get an Apply button. Undated ones are drawn just once, when
                // Olustur runs.
                RkArayuz.Ekle(satir, Ui.Buton("Uygula", "ikincil", "filtre", () => Calistir(ciz)));
            }
            // The CSV callback is not wrapped by Calistir, so an error thrown while exporting does
            // not reach the error area.
            RkArayuz.Ekle(satir, Ui.Buton("Excel / CSV indir", "hayalet", "indir", csv));
            Calistir(ciz);
            return Ui.Dikey(16, Ui.Kart(satir), Hata, Govde);
        }

        /// <summary>
        /// Only the Hata exception type is caught and shown as a warning; any other exception
        /// propagates. On failure Govde keeps whatever the previous successful draw put there.
        /// </summary>
        void Calistir(Action ciz)
        {
            try
            {
                ciz();
                // Clearing the error only after ciz succeeds removes a stale warning once a later
                // draw works.
                Hata.Content = null;
            }
            catch (Hata e)
            {
                Hata.Content = Ui.Uyari(e.Message, "hata");
            }
        }
    }

    private static UIElement Not(string metin) => Ui.Yazi(metin, true, 12, false, true);

    /// <summary>
    /// A null or empty selection falls back to the given default.
    /// </summary>
    static string Sec(SecimAlani s, string varsayilan) => s.SeciliDeger is { Length: > 0 } d ? d : varsayilan;

    // ---------- Günlük satış raporu ----------

    // Fiş indirimleri satıra tutar oranında dağıtılır; iade satırları eksi işaretle sayılır.
    const string KalemNet = "k.`tutar` * (1 - (CASE WHEN s.`ara_toplam` > 0 THEN COALESCE(s.`fis_indirimi`,0) / s.`ara_toplam` ELSE 0 END)) * (CASE WHEN s.`durum` = 'iade' THEN -1 ELSE 1 END)";
    /// <summary>
    /// Sign multiplier that makes returned (iade) lines count as negative quantity and cost.
    /// </summary>
    const string Isaret = "(CASE WHEN s.`durum` = 'iade' THEN -1 ELSE 1 END)";

    /// <summary>
    /// Per-day totals of one row of the daily query. Sepet is net divided by receipt count and
    /// gives 0 when Fis is 0, for example on a day with only returns.
    /// </summary>
    sealed record GunSatiri(string Gun, decimal Fis, decimal Brut, decimal Iade, decimal Net, decimal Nakit, decimal Kart, decimal Veresiye, decimal Indirim, decimal Kar)
    {
        // Sepet ort. = net / fiş adedi.
        public decimal Sepet => Fis > 0 ? Net / Fis : 0;
    }

    /// <summary>
    /// Returns one record per day that has completed or returned sales; days without any sale
    /// produce no row at all.
    /// </summary>
    static List<GunSatiri> GunlukVeri(Uygulama app, string bas, string bit)
    {
        // This expression is both the grouping key and the gun column. Callers ParseExact its
        // value as yyyy-MM-dd, so it must come out in that form.
        string gun = app.Db.GunIfadesi("`tarih_saat`");
        // Receipt count, gross and discount count only completed sales, and iade sums return
        // totals as a positive amount. Cash, card and credit add completed amounts and subtract
        // returned ones, while net and profit sum the stored net_ciro and brut_kar of both states.
        // The bounds 00:00:00 and 23:59:59 make the end day inclusive.
        return app.Db.Satirlar("SELECT " + gun + " AS gun,\n            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN 1 ELSE 0 END),0) AS fis,\n            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN `toplam` ELSE 0 END),0) AS brut,\n            COALESCE(SUM(CASE WHEN `durum` = 'iade' THEN `toplam` ELSE 0 END),0) AS iade,\n            COALESCE(SUM(`net_ciro`),0) AS net,\n            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`nakit`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`nakit`,0) ELSE 0 END),0) AS nakit,\n            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`kart`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`kart`,0) ELSE 0 END),0) AS kart,\n            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`veresiye`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`veresiye`,0) ELSE 0 END),0) AS veresiye,\n            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`fis_indirimi`,0) ELSE 0 END),0) AS indirim,\n            COALESCE(SUM(`brut_kar`),0) AS kar\n            FROM `satis` WHERE `durum` IN ('tamamlandi','iade') AND `tarih_saat` >= ? AND `tarih_saat` <= ? GROUP BY gun ORDER BY gun",
            bas + " 00:00:00", bit + " 23:59:59")
            .Select(r => new GunSatiri(r.Metin("gun"), r.Ondalik("fis"), r.Ondalik("brut"), r.Ondalik("iade"), r.Ondalik("net"), r.Ondalik("nakit"), r.Ondalik("kart"), r.Ondalik("veresiye"), r.Ondalik("indirim"), r.Ondalik("kar")))
            .ToList();
    }

    /// <summary>
    /// Daily sales page. When kar is true, a gross profit column is added in the headers, every
    /// row, the total row and the export alike.
    /// </summary>
    public static object GunlukSatis(Uygulama app, SayfaBaglami b)
    {
        RaporKabugu kabuk = new RaporKabugu(Rk.GunEkle(-29));
        bool kar = Rk.KarGorur(app);
        // The order of these headers fixes the order of every row, total and export array below.
        // Adding a column means changing all of them together.
        List<string> basliklar = new List<string> { "Gün", "Fiş", "Satış", "İade", "Net ciro", "Nakit", "Kart", "Veresiye", "İndirim", "Sepet ort." };
        if (kar)
        {
            basliklar.Add("Brüt kâr");
        }

        return kabuk.Olustur(() =>
        {
            (var bas, var bit) = kabuk.Donem();
            List<GunSatiri> liste = GunlukVeri(app, bas, bit);
            // Each screen row shows the date followed by a short weekday, with net in bold. The
            // profit cell is appended only when kar is true, so the row length matches basliklar.
            List<object[]> satirlar = liste.Select(r => new object[]
            {
                Tr.TarihBicim(r.Gun) + " " + Rk.GunKisa(Tr.IsoGun(DateTime.ParseExact(r.Gun, "yyyy-MM-dd", Inv))),
                Tr.SayiBicim(r.Fis, 0), Tr.ParaBicim(r.Brut, "₺"), Tr.ParaBicim(r.Iade, "₺"), RkArayuz.Kalin(Tr.ParaBicim(r.Net, "₺")), Tr.ParaBicim(r.Nakit, "₺"), Tr.ParaBicim(r.Kart, "₺"), Tr.ParaBicim(r.Veresiye, "₺"),
                Tr.ParaBicim(r.Indirim, "₺"), Tr.ParaBicim(r.Sepet, "₺"),
            }.Concat(kar ? new object[] { Tr.ParaBicim(r.Kar, "₺") } : Array.Empty<object>()).ToArray()).ToList();
            // Totals reuse the record with an empty day, so the total Sepet is summed net over
            // summed receipts, not the mean of the daily averages. For days (net 100, 1 receipt)
            // and (net 300, 2 receipts) it gives 400 / 3 = 133.33, not (100 + 150) / 2 = 125.
            GunSatiri toplam = new GunSatiri(string.Empty,
                liste.Sum(r => r.Fis), liste.Sum(r => r.Brut), liste.Sum(r => r.Iade), liste.Sum(r => r.Net),
                liste.Sum(r => r.Nakit), liste.Sum(r => r.Kart), liste.Sum(r => r.Veresiye), liste.Sum(r => r.Indirim), liste.Sum(r => r.Kar));
            // Same column order as the rows; the profit total is appended only when kar is true.
            List<object> toplamAlani = new List<object>
            {
                "Toplam", Tr.SayiBicim(toplam.Fis, 0), Tr.ParaBicim(toplam.Brut, "₺"), Tr.ParaBicim(toplam.Iade, "₺"), Tr.ParaBicim(toplam.Net, "₺"),
                Tr.ParaBicim(toplam.Nakit, "₺"), Tr.ParaBicim(toplam.Kart, "₺"), Tr.ParaBicim(toplam.Veresiye, "₺"), Tr.ParaBicim(toplam.Indirim, "₺"), Tr.ParaBicim(toplam.Sepet, "₺"),
            };
            if (kar)
            {
                toplamAlani.Add(Tr.ParaBicim(toplam.Kar, "₺"));
            }

            // The first column gets its own width and layout while all others share one spec. The
            // total row is passed only when there are rows. No row click action is given here,
            // unlike the other reports.
            TabloGorunumu tablo = Ui.Tablo(
                basliklar.Select((x, i) => i == 0 ? new TabloSutunu(x, false, "*", 110) : new TabloSutunu(x, true)).ToList(),
                satirlar,
                satirlar.Count > 0 ? toplamAlani.ToArray() : null,
                null, "Seçilen dönemde satış yok.");
            Yigin sonuc = Ui.Dikey(16);
            if (liste.Count > 0)
            {
                // The chart appears only when there is data and plots only the last 31 days as
                // dd.MM labels. The table below still lists the whole period.
                sonuc.Children.Add(Ui.Kart(Ui.CubukGrafik(liste.TakeLast(31).Select(r => (DateTime.ParseExact(r.Gun, "yyyy-MM-dd", Inv).ToString("dd.MM", Inv), (double)r.Net)), "para", 200, "ana")!, "Günlük net ciro"));
            }

            sonuc.Children.Add(Ui.Kart(tablo));
            kabuk.Govde.Content = sonuc;
        }, () =>
        {
            (var bas, var bit) = kabuk.Donem();
            // The export runs the query again for the current pickers and writes raw numbers
            // rather than formatted strings. Fis is cast to long so it appears as a whole number,
            // and profit is added under the same kar condition as the headers.
            IEnumerable<IReadOnlyList<object>> liste = GunlukVeri(app, bas, bit).Select(r =>
            {
                List<object> satir = new List<object>
                {
                    Tr.TarihBicim(r.Gun), (long)r.Fis, r.Brut, r.Iade, r.Net, r.Nakit, r.Kart, r.Veresiye, r.Indirim, Rk.Y(r.Sepet, 2),
                };
                if (kar)
                {
                    satir.Add(r.Kar);
                }

                return (IReadOnlyList<object>)satir;
            });
            DisaAktar.Tablo(app, "gunluk-satis-" + Tr.Bugun(), "Günlük satış", basliklar, liste);
        });
    }

    // ---------- Kategori ve ürün kârlılığı ----------

    sealed record KarSatiri(string Ad, decimal Miktar, decimal Ciro, decimal Maliyet)
    {
        /// <summary>
        /// Gross profit is VAT-excluded revenue minus cost, both signed so that returns reduce
        /// them.
        /// </summary>
        public decimal Kar => Ciro - Maliyet;
        /// <summary>
        /// Margin in percent, for example revenue 200 and cost 150 give profit 50 and margin 25.
        /// Zero or negative revenue gives 0 instead of dividing.
        /// </summary>
        public decimal Marj => Ciro > 0 ? Kar / Ciro * 100 : 0;
    }

    /// <summary>
    /// Groups by product when grupla is "urun" and by category for any other value. The result is
    /// sorted by profit, highest first.
    /// </summary>
    static List<KarSatiri> KarlilikVeri(Uygulama app, string bas, string bit, string grupla)
    {
        string anahtar = grupla == "urun" ? "k.`urun_id`" : "u.`kategori_id`";
        // Revenue is the discounted, signed line amount (KalemNet) with VAT taken out: 118 at 18%
        // becomes 118 / 1.18 = 100. Quantity and cost are signed by Isaret, and cost uses the unit
        // cost stored on each line. The join to urun is needed for the category key. A group key
        // of 0 is shown as (Kategorisiz).
        return app.Db.Satirlar("SELECT " + anahtar + " AS grup, COALESCE(SUM(k.`miktar` * " + Isaret + "),0) AS miktar, COALESCE(SUM(" + KalemNet + " / (1 + COALESCE(k.`kdv_orani`,0) / 100.0)),0) AS ciro, COALESCE(SUM(k.`miktar` * COALESCE(k.`birim_maliyet`,0) * " + Isaret + "),0) AS maliyet FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` JOIN `urun` u ON u.`id` = k.`urun_id` WHERE s.`durum` IN ('tamamlandi','iade') AND s.`tarih_saat` >= ? AND s.`tarih_saat` <= ? GROUP BY grup",
            bas + " 00:00:00", bit + " 23:59:59")
            .Select(r => new KarSatiri(r.Tam("grup") != 0 ? app.GorunumAdi(grupla == "urun" ? "urun" : "urun_kategori", r.Tam("grup")) : "(Kategorisiz)", r.Ondalik("miktar"), r.Ondalik("ciro"), r.Ondalik("maliyet")))
            .OrderByDescending(r => r.Kar).ToList();
    }

    /// <summary>
    /// The grouping choice is passed to Olustur as an extra filter element; a change takes effect
    /// on the next Apply.
    /// </summary>
    public static object KategoriKarlilik(Uygulama app, SayfaBaglami b)
    {
        RaporKabugu kabuk = new RaporKabugu(Rk.GunEkle(-29));
        SecimAlani grup = Ui.Secim(null, new[] { new SecimOgesi("kategori", "Kategoriye göre"), new SecimOgesi("urun", "Ürüne göre") }, "kategori");
        grup.Width = 180;
        return kabuk.Olustur(() =>
        {
            (var bas, var bit) = kabuk.Donem();
            // Any value other than "urun", including an empty selection, is treated as category
            // grouping.
            string grupla = Sec(grup, "kategori") == "urun" ? "urun" : "kategori";
            List<KarSatiri> liste = KarlilikVeri(app, bas, bit, grupla);
            // The margin badge is red below 0%, yellow from 0 up to but not including 10%, and
            // green from 10% up.
            List<object[]> satirlar = liste.Select(r => new object[]
            {
                r.Ad, Tr.SayiKisa(r.Miktar, 3), Tr.ParaBicim(r.Ciro, "₺"), Tr.ParaBicim(r.Maliyet, "₺"), RkArayuz.Kalin(Tr.ParaBicim(r.Kar, "₺")),
                Ui.Rozet("%" + Tr.SayiKisa(r.Marj, 1), r.Marj < 0 ? "kirmizi" : r.Marj < 10 ? "sari" : "yesil"),
            }).ToList();
            // The total margin is computed from total profit over total revenue, not by averaging
            // the row margins.
            decimal ciro = liste.Sum(r => r.Ciro), maliyet = liste.Sum(r => r.Maliyet), kar = liste.Sum(r => r.Kar);
            // The first column title follows the grouping. The quantity cell of the total row is
            // left empty.
            TabloGorunumu tablo = Ui.Tablo(
                new[] { new TabloSutunu(grupla == "urun" ? "Ürün" : "Kategori", false, "*", 0, true), new TabloSutunu("Miktar", true), new TabloSutunu("Ciro (KDV hariç)", true), new TabloSutunu("Maliyet", true), new TabloSutunu("Brüt kâr", true), new TabloSutunu("Marj", true) },
                satirlar, satirlar.Count > 0 ? new object[] { "Toplam", null, Tr.ParaBicim(ciro, "₺"), Tr.ParaBicim(maliyet, "₺"), Tr.ParaBicim(kar, "₺"), "%" + Tr.SayiKisa(ciro > 0 ? kar / ciro * 100 : 0, 1) } : null,
                null, "Seçilen dönemde satış yok.");
            kabuk.Govde.Content = Ui.Dikey(10, Ui.Kart(tablo), Not("Maliyet, satış anındaki ağırlıklı ortalama maliyettir. Fiş indirimleri satırlara tutar oranında dağıtılır; iadeler düşülür."));
        }, () =>
        {
            (var bas, var bit) = kabuk.Donem();
            // The export repeats the screen's grouping choice so the file matches what is shown.
            string grupla = Sec(grup, "kategori") == "urun" ? "urun" : "kategori";
            DisaAktar.Tablo(app, "karlilik-" + Tr.Bugun(), "Kârlılık", new[] { grupla == "urun" ? "Ürün" : "Kategori", "Satılan miktar", "Ciro (KDV hariç)", "Maliyet", "Brüt kâr", "Marj %" },
                KarlilikVeri(app, bas, bit, grupla).Select(r => (IReadOnlyList<object>)new object[] { r.Ad, r.Miktar, Rk.Y(r.Ciro, 2), Rk.Y(r.Maliyet, 2), Rk.Y(r.Kar, 2), Rk.Y(r.Marj, 2) }));
        }, grup);
    }

    // ---------- Çok satan ve hareketsiz ----------

    sealed record CokSatan(long UrunId, string Ad, decimal Miktar, decimal Ciro, long Fis);
    /// <summary>
    /// Dead-stock row. Tutar is stock times average cost, and SonSatis is null when the product has
    /// no sale movement at all.
    /// </summary>
    sealed record Hareketsiz(long UrunId, string Ad, decimal Stok, decimal Tutar, string? SonSatis);

    /// <summary>
    /// The best-seller query uses the selected period, while the dead-stock query ignores it and
    /// uses only the day count.
    /// </summary>
    static (List<CokSatan> enCok, List<Hareketsiz> olu) CokSatanVeri(Uygulama app, string bas, string bit, int gun)
    {
        // Top 30 products by revenue including VAT (KalemNet is not divided by the VAT rate here).
        // Fis counts distinct sales, so a return receipt for a product also counts as one.
        List<CokSatan> enCok = app.Db.Satirlar("SELECT k.`urun_id`, COALESCE(SUM(k.`miktar` * " + Isaret + "),0) AS miktar, COALESCE(SUM(" + KalemNet + "),0) AS ciro, COUNT(DISTINCT s.`id`) AS fis FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` WHERE s.`durum` IN ('tamamlandi','iade') AND s.`tarih_saat` >= ? AND s.`tarih_saat` <= ? GROUP BY k.`urun_id` ORDER BY ciro DESC LIMIT 30",
            bas + " 00:00:00", bit + " 23:59:59")
            .Select(r => new CokSatan(r.Tam("urun_id"), app.GorunumAdi("urun", r.Tam("urun_id")), r.Ondalik("miktar"), r.Ondalik("ciro"), r.Tam("fis"))).ToList();
        // Active products with stock above zero and no 'satis' stock movement since the cutoff,
        // read from stok_hareket rather than the sales tables. They are ordered by tied-up value,
        // stock times average cost, which is the same product the C# code stores in Tutar.
        List<Hareketsiz> olu = app.Db.Satirlar("SELECT u.`id`, u.`ad`, u.`stok_miktari`, u.`ortalama_maliyet`, (SELECT MAX(h.`tarih_saat`) FROM `stok_hareket` h WHERE h.`urun_id` = u.`id` AND h.`tur` = 'satis') AS son_satis FROM `urun` u WHERE u.`aktif` = 1 AND u.`stok_miktari` > 0 AND NOT EXISTS (SELECT 1 FROM `stok_hareket` h2 WHERE h2.`urun_id` = u.`id` AND h2.`tur` = 'satis' AND h2.`tarih_saat` >= ?) ORDER BY u.`stok_miktari` * u.`ortalama_maliyet` DESC",
            Rk.AnEkle(-gun))
            .Select(r => new Hareketsiz(r.Id, r.Metin("ad"), r.Ondalik("stok_miktari"), r.Ondalik("stok_miktari") * r.Ondalik("ortalama_maliyet"), r.MetinVeyaNull("son_satis"))).ToList();
        return (enCok, olu);
    }

    public static object CokSatanHareketsiz(Uygulama app, SayfaBaglami b)
    {
        RaporKabugu kabuk = new RaporKabugu(Rk.GunEkle(-29));
        SecimAlani sure = Ui.Secim(null, new[] { new SecimOgesi("30", "Son 30 gün satmayan"), new SecimOgesi("60", "Son 60 gün satmayan"), new SecimOgesi("90", "Son 90 gün satmayan") }, "30");
        sure.Width = 200;
        // Maps the choice to 60 or 90 days; anything else, including an empty selection, gives 30.
        int Gun() => Sec(sure, "30") switch { "60" => 60, "90" => 90, _ => 30 };
        return kabuk.Olustur(() =>
        {
            (var bas, var bit) = kabuk.Donem();
            int gun = Gun();

            // Ürünleri çok satan üstte, hiç satmayanlar altta bloklar halinde ayrılır; son satış gösterilir.
            (List<CokSatan> enCok, List<Hareketsiz> olu) = CokSatanVeri(app, bas, bit, gun);
            // Rank numbers start at 1 and follow the order of the revenue-sorted query.
            List<object[]> cokSatanSatirlari = enCok.Select((r, i) => new object[] { (i + 1).ToString(Inv), r.Ad, Tr.SayiKisa(r.Miktar, 3), Tr.SayiBicim(r.Fis, 0), RkArayuz.Kalin(Tr.ParaBicim(r.Ciro, "₺")) }).ToList();
            // Products never sold show a fixed text instead of a date.
            List<object[]> hareketsizSatirlari = olu.Select(r => new object[] { r.Ad, Tr.SayiKisa(r.Stok, 3), Tr.ParaBicim(r.Tutar, "₺"), r.SonSatis == null ? "Hiç satılmadı" : Tr.TarihBicim(r.SonSatis) }).ToList();
            decimal bagliTutar = olu.Sum(r => r.Tutar);
            // Row clicks index enCok and olu directly, so the table rows must stay in the same
            // order as those lists. The dead-stock table gets a total of tied-up value only when
            // it has rows.
            kabuk.Govde.Content = Ui.Dikey(16,
                Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("#"), new TabloSutunu("Ürün", false, "*", 0, true), new TabloSutunu("Miktar", true), new TabloSutunu("Fiş", true), new TabloSutunu("Ciro (KDV dahil)", true) }, cokSatanSatirlari,
                    null, i => Gezgin.Ac("urun", enCok[i].UrunId), "Dönemde satış yok."), "En çok satan 30 ürün"),
                Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Ürün", false, "*", 0, true), new TabloSutunu("Stok", true), new TabloSutunu("Bağlı tutar (maliyet)", true), new TabloSutunu("Son satış") }, hareketsizSatirlari,
                    hareketsizSatirlari.Count > 0 ? new object[] { "Toplam", null, Tr.ParaBicim(bagliTutar, "₺"), null } : null,
                    i => Gezgin.Ac("urun", olu[i].UrunId), "Hareketsiz ürün yok."), "Hareketsiz (ölü) stok — son " + gun + " gün"));
        }, () =>
        {
            (var bas, var bit) = kabuk.Donem();
            (List<CokSatan> enCok, List<Hareketsiz> olu) = CokSatanVeri(app, bas, bit, Gun());
            // Both sections go into one sheet with a Bölüm column. The last three columns change
            // meaning by section, as their combined headers show.
            IEnumerable<IReadOnlyList<object>> liste = enCok.Select(r => (IReadOnlyList<object>)new object[] { "En çok satan", r.Ad, r.Miktar, Rk.Y(r.Ciro, 2), r.Fis })
                .Concat(olu.Select(r => (IReadOnlyList<object>)new object[] { "Hareketsiz", r.Ad, r.Stok, Rk.Y(r.Tutar, 2), r.SonSatis == null ? "hiç" : Tr.TarihBicim(r.SonSatis) }));
            DisaAktar.Tablo(app, "cok-satan-hareketsiz-" + Tr.Bugun(), "Çok satan ve hareketsiz", new[] { "Bölüm", "Ürün", "Miktar / stok", "Ciro / stok tutarı", "Fiş / son satış" }, liste);
        }, sure);
    }

    // ---------- Veresiye yaşlandırma ----------

    public static object VeresiyeYaslandirma(Uygulama app, SayfaBaglami b)
    {
        // With tarihli false there are no date pickers and no Apply button, so the table is drawn
        // once when the page is built. The CSV runs Veri again when clicked.
        RaporKabugu kabuk = new RaporKabugu(Rk.GunEkle(-29), tarihli: false);

        // Yaşlandırma FIFO borç eşleştirmesiyle yapıldığından dilimler kapanmamış borçların yaşına göredir.
        List<(Kayit m, Rk.Yaslandirma y)> Veri() => app.Listele("musteri", new Kosul { ["bakiye >"] = 0 }, "bakiye DESC")
            .Select(m => (m, Rk.VeresiyeYaslandirma(app, m.Id))).ToList();
        // Veri lists customers with a positive balance, largest first, and runs a separate aging
        // query per customer.
        return kabuk.Olustur(() =>
        {
            List<(Kayit m, Rk.Yaslandirma y)> veri = Veri();
            List<object[]> satirlar = veri.Select(x =>
            {
                Kayit m = x.m;
                decimal limit = m.Ondalik("kredi_limiti");
                // Limit use is balance over limit, shown as a percent: balance 1500 with limit
                // 1000 gives %150 in red, while 800 gives %80 in gray. A limit of zero or less is
                // shown as limitsiz.
                object limitDurum = limit > 0 ? Ui.Rozet("%" + Tr.SayiKisa(m.Ondalik("bakiye") / limit * 100, 0), m.Ondalik("bakiye") > limit ? "kirmizi" : "gri") : Ui.Yazi("limitsiz", true);
                // The 90+ bucket is bold in the danger color only when positive. A missing last
                // collection shows a dash.
                return new object[] { m.Metin("ad_soyad"), Tr.ParaBicim(x.y.G0_30, "₺"), Tr.ParaBicim(x.y.G31_60, "₺"), Tr.ParaBicim(x.y.G61_90, "₺"), x.y.G90Ustu > 0 ? RkArayuz.Kalin(Tr.ParaBicim(x.y.G90Ustu, "₺"), "DangerBrush") : Tr.ParaBicim(0m, "₺"), RkArayuz.Kalin(Tr.ParaBicim(m["bakiye"], "₺")), limitDurum, m.Bos("son_tahsilat") ? "—" : Tr.TarihBicim(m["son_tahsilat"]) };
            }).ToList();
            // The limit and last-collection columns have no total, so their cells are null.
            object[] toplam = new object[] { "Toplam", Tr.ParaBicim(veri.Sum(x => x.y.G0_30), "₺"), Tr.ParaBicim(veri.Sum(x => x.y.G31_60), "₺"), Tr.ParaBicim(veri.Sum(x => x.y.G61_90), "₺"), Tr.ParaBicim(veri.Sum(x => x.y.G90Ustu), "₺"), Tr.ParaBicim(veri.Sum(x => x.m.Ondalik("bakiye")), "₺"), null, null };
            TabloGorunumu tablo = Ui.Tablo(
                new[] { new TabloSutunu("Müşteri", false, "*", 0, true), new TabloSutunu("0–30 gün", true), new TabloSutunu("31–60 gün", true), new TabloSutunu("61–90 gün", true), new TabloSutunu("90+ gün", true), new TabloSutunu("Toplam", true), new TabloSutunu("Limit kullanımı", true), new TabloSutunu("Son tahsilat") }, satirlar, satirlar.Count > 0 ? toplam : null,
                i => Gezgin.Ac("musteri", veri[i].m.Id), "Borçlu müşteri yok.");
            kabuk.Govde.Content = Ui.Dikey(10, Ui.Kart(tablo), Not("Tahsilatlar en eski borçtan başlayarak kapatılır (FIFO); dilimler kapanmamış borçların yaşına göredir."));
        }, () =>
        {
            // The export adds the phone number and the raw limit, so its columns differ from the
            // screen table.
            DisaAktar.Tablo(app, "veresiye-yaslandirma-" + Tr.Bugun(), "Yaşlandırma",
                new[] { "Müşteri", "Telefon", "0-30 gün", "31-60 gün", "61-90 gün", "90+ gün", "Toplam", "Limit", "Son tahsilat" },
                Veri().Select(x => (IReadOnlyList<object>)new object[] { x.m.Metin("ad_soyad"), Tr.TelefonBicim(x.m.Metin("telefon")), x.y.G0_30, x.y.G31_60, x.y.G61_90, x.y.G90Ustu, x.m.Ondalik("bakiye"), x.m.Ondalik("kredi_limiti"), x.m.Bos("son_tahsilat") ? string.Empty : Tr.TarihBicim(x.m["son_tahsilat"]) }));
        }, Ui.Buton("Veresiye defteri", "hayalet", "kitap", () => Gezgin.Sayfa("veresiye-defteri", null)));
    }

    // ---------- KDV dağılımı ----------

    sealed record KdvSatiri(decimal Oran, decimal Matrah, decimal Kdv, decimal Toplam);

    /// <summary>
    /// Sales VAT is split out of VAT-included line amounts per rate, while purchase VAT is taken as
    /// stored on processed invoices. Purchase dates are compared as plain dates, without the time
    /// suffix used for sales.
    /// </summary>
    static (List<KdvSatiri> satis, List<KdvSatiri> alis) KdvVeri(Uygulama app, string bas, string bit)
    {
        List<KdvSatiri> satis = app.Db.Satirlar("SELECT COALESCE(k.`kdv_orani`,0) AS oran, COALESCE(SUM(" + KalemNet + "),0) AS brut FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` WHERE s.`durum` IN ('tamamlandi','iade') AND s.`tarih_saat` >= ? AND s.`tarih_saat` <= ? GROUP BY oran ORDER BY oran",
            bas + " 00:00:00", bit + " 23:59:59")
            .Select(r =>
            {
                // The base is the gross amount divided by 1 + rate / 100, and the VAT is the rest.
                // For example 120 at 20% gives base 100 and VAT 20, and a 0% rate leaves the whole
                // amount as base.
                decimal oran = r.Ondalik("oran"), brut = r.Ondalik("brut"), matrah = brut / (1 + oran / 100);
                return new KdvSatiri(oran, matrah, brut - matrah, brut);
            }).ToList();
        List<KdvSatiri> alis = app.Db.Satirlar("SELECT COALESCE(k.`kdv_orani`,0) AS oran, COALESCE(SUM(k.`tutar`),0) AS matrah, COALESCE(SUM(k.`kdv_tutar`),0) AS kdv FROM `alis_kalem` k JOIN `alis_fatura` f ON f.`id` = k.`alis_fatura_id` WHERE f.`durum` = 'islendi' AND f.`fatura_tarihi` >= ? AND f.`fatura_tarihi` <= ? GROUP BY oran ORDER BY oran",
            bas, bit)
            .Select(r => new KdvSatiri(r.Ondalik("oran"), r.Ondalik("matrah"), r.Ondalik("kdv"), r.Ondalik("matrah") + r.Ondalik("kdv"))).ToList();
        return (satis, alis);
    }

    public static object KdvDagilimi(Uygulama app, SayfaBaglami b)
    {
        RaporKabugu kabuk = new RaporKabugu(Tr.AyBasi());
        return kabuk.Olustur(() =>
        {
            (var bas, var bit) = kabuk.Donem();
            (List<KdvSatiri> satis, List<KdvSatiri> alis) = KdvVeri(app, bas, bit);
            // The difference shown is sales VAT minus purchase VAT; a negative value means
            // purchase VAT is higher.
            decimal satisKdv = satis.Sum(s => s.Kdv), alisKdv = alis.Sum(s => s.Kdv);
            kabuk.Govde.Content = Ui.Dikey(16,
                Ui.Izgara(new[] { Ui.Istatistik("Hesaplanan KDV (satış)", Tr.ParaBicim(satisKdv, "₺"), "yuzde", "turuncu"), Ui.Istatistik("İndirilecek KDV (alış)", Tr.ParaBicim(alisKdv, "₺"), "yuzde", "mavi"), Ui.Istatistik("Fark (bilgi amaçlı)", Tr.ParaBicim(satisKdv - alisKdv, "₺"), "hesap", "mor") }, 3, 16, 200),
                Ui.Kolonlar((Ui.Kart(KdvTablo(satis), "Satışlar (KDV dahil fiyatlardan ayrıştırılmış)"), 1), (Ui.Kart(KdvTablo(alis), "Alışlar (işlenmiş faturalar)"), 1)),
                Not("Bu rapor mali müşavire veri hazırlamak içindir; beyanname ÖKC Z raporları ve resmi faturalar esas alınarak düzenlenir."));
        }, () =>
        {
            (var bas, var bit) = kabuk.Donem();
            (List<KdvSatiri> satis, List<KdvSatiri> alis) = KdvVeri(app, bas, bit);
            DisaAktar.Tablo(app, "kdv-dagilimi-" + Tr.Bugun(), "KDV", new[] { "Tür", "KDV oranı", "Matrah", "KDV", "Toplam" },
                satis.Select(s => (IReadOnlyList<object>)new object[] { "Satış", "%" + Tr.SayiKisa(s.Oran, 4), Rk.Y(s.Matrah, 2), Rk.Y(s.Kdv, 2), Rk.Y(s.Toplam, 2) })
                    .Concat(alis.Select(s => (IReadOnlyList<object>)new object[] { "Alış", "%" + Tr.SayiKisa(s.Oran, 4), Rk.Y(s.Matrah, 2), Rk.Y(s.Kdv, 2), Rk.Y(s.Toplam, 2) })));
        });
    }

    /// <summary>
    /// Both VAT tables use this; the total row appears only when the list has rows.
    /// </summary>
    static TabloGorunumu KdvTablo(List<KdvSatiri> liste, string bos = "Dönemde veri yok.") =>
        Ui.Tablo(new TabloSutunu[] { "KDV oranı", "Matrah:sag", "KDV:sag", "Toplam:sag" },
            liste.Select(s => (IReadOnlyList<object>)new object[] { "%" + Tr.SayiKisa(s.Oran, 4), Tr.ParaBicim(s.Matrah, "₺"), Tr.ParaBicim(s.Kdv, "₺"), Tr.ParaBicim(s.Toplam, "₺") }).ToList(),
            liste.Count > 0 ? new object[] { "Toplam", Tr.ParaBicim(liste.Sum(s => s.Matrah), "₺"), Tr.ParaBicim(liste.Sum(s => s.Kdv), "₺"), Tr.ParaBicim(liste.Sum(s => s.Toplam), "₺") } : null, null, bos);

    // ---------- Tedarikçi vade raporu ----------

    sealed record TedarikciSatiri(Kayit Tedarikci, decimal Bakiye, decimal Gecen, decimal Yedi, decimal Alim, decimal? MaliyetDegisimi);

    /// <summary>
    /// Runs four queries per supplier. The overdue and seven-day amounts are measured from today,
    /// whatever period is selected; only the purchases and the cost change use the period.
    /// </summary>
    static List<TedarikciSatiri> TedarikciVeri(Uygulama app, string bas, string bit)
    {
        Db db = app.Db;
        string bugun = Tr.Bugun();
        List<TedarikciSatiri> liste = [];
        foreach (Kayit t in app.Listele("tedarikci", new Kosul(), "unvan ASC"))
        {
            long id = t.Id;
            // Remaining unpaid amount of processed invoices whose due date is before today.
            decimal gecen = db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam` - COALESCE(`odenen`,0)),0) FROM `alis_fatura` WHERE `tedarikci_id` = ? AND `durum` = 'islendi' AND `odeme_durumu` <> 'odendi' AND `vade_tarihi` < ?", id, bugun);
            // Unpaid remainder falling due from today to seven days ahead, both ends included.
            decimal yedi = db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam` - COALESCE(`odenen`,0)),0) FROM `alis_fatura` WHERE `tedarikci_id` = ? AND `durum` = 'islendi' AND `odeme_durumu` <> 'odendi' AND `vade_tarihi` >= ? AND `vade_tarihi` <= ?", id, bugun, Tr.TarihEkle(bugun, 7, "day"));
            decimal alim = db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `alis_fatura` WHERE `tedarikci_id` = ? AND `durum` = 'islendi' AND `fatura_tarihi` >= ? AND `fatura_tarihi` <= ?", id, bas, bit);
            // Average cost change over invoice lines that had an earlier cost above 0. It is null
            // when no such line exists in the period.
            object? degisim = db.Deger("SELECT AVG(k.`maliyet_degisim`) FROM `alis_kalem` k JOIN `alis_fatura` f ON f.`id` = k.`alis_fatura_id` WHERE f.`tedarikci_id` = ? AND f.`durum` = 'islendi' AND f.`fatura_tarihi` >= ? AND f.`fatura_tarihi` <= ? AND k.`eski_maliyet` > 0", id, bas, bit);
            decimal bakiye = t.Ondalik("bakiye");
            // A supplier is left out only when its balance rounds to zero and it bought nothing in
            // the period.
            if (Math.Abs(bakiye) < 0.01m && alim <= 0)
            {
                continue;
            }

            // A null or DBNull average becomes a null MaliyetDegisimi, which the screen shows as a
            // dash and the export as an empty cell.
            liste.Add(new TedarikciSatiri(t, bakiye, gecen, yedi, alim, degisim == null || degisim is DBNull ? null : Cevir.Ondalik(degisim)));
        }

        return liste;
    }

    public static object TedarikciVade(Uygulama app, SayfaBaglami b)
    {
        RaporKabugu kabuk = new RaporKabugu(Rk.GunEkle(-89));

        return kabuk.Olustur(() =>
        {
            (var bas, var bit) = kabuk.Donem();
            List<TedarikciSatiri> veri = TedarikciVeri(app, bas, bit);
            // Overdue amounts are bold in the danger color only when positive. The cost-change
            // badge gets a plus sign when positive and turns red at 1% or more.
            List<object[]> satirlar = veri.Select(r => new object[]
            {
                r.Tedarikci.Metin("unvan"), RkArayuz.Kalin(Tr.ParaBicim(r.Bakiye, "₺")), r.Gecen > 0 ? RkArayuz.Kalin(Tr.ParaBicim(r.Gecen, "₺"), "DangerBrush") : Tr.ParaBicim(0m, "₺"),
                Tr.ParaBicim(r.Yedi, "₺"), Tr.ParaBicim(r.Alim, "₺"),
                r.MaliyetDegisimi is { } a ? Ui.Rozet((a > 0 ? "+" : string.Empty) + Tr.SayiKisa(a, 1) + "%", a >= 1 ? "kirmizi" : "gri") : Ui.Yazi("—", true),
            }).ToList();
            // This table has no total row, and a row click opens that supplier.
            kabuk.Govde.Content = Ui.Kart(Ui.Tablo(
                new[] { new TabloSutunu("Tedarikçi", false, "*", 0, true), new TabloSutunu("Bakiye", true), new TabloSutunu("Vadesi geçen", true), new TabloSutunu("7 gün içinde vade", true), new TabloSutunu("Dönem alımı", true), new TabloSutunu("Ort. maliyet değişimi", true) },
                satirlar, null, i => Gezgin.Ac("tedarikci", veri[i].Tedarikci.Id), "Tedarikçi hareketi yok."));
        }, () =>
        {
            (var bas, var bit) = kabuk.Donem();
            DisaAktar.Tablo(app, "tedarikci-vade-" + Tr.Bugun(), "Tedarikçi vade",
                new[] { "Tedarikçi", "Bakiye", "Vadesi geçen", "7 gün içinde", "Dönem alım", "Ort. maliyet değişimi %" },
                TedarikciVeri(app, bas, bit).Select(r => (IReadOnlyList<object>)new object[] { r.Tedarikci.Metin("unvan"), r.Bakiye, r.Gecen, r.Yedi, r.Alim, r.MaliyetDegisimi == null ? (object)null : Rk.Y(r.MaliyetDegisimi.Value, 2) }));
        });
    }
}

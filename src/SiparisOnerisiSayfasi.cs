/*
 * Builds the order-suggestion page from suggestion rows that Rk.SiparisOnerisi returns grouped by
 * supplier id, with one card per group. Each card holds a visit-day badge, a table, a print button
 * and, when the supplier has a phone, a WhatsApp button. The same grouped data feeds the CSV
 * export, and each group's list feeds the PDF builder, so the screen, print and export all show
 * identical rows. Filters are never applied in place: the Apply button navigates with new
 * parameters, and Ciz runs again to refetch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>
/// Sipariş önerisi: stok, kritik seviye, son 28 günlük satış hızı ve tedarik süresiyle tedarikçi başına
/// sipariş listesi oluşturur. Ziyaret / sipariş günü bugün olan tedarikçiler en üstte gösterilir.
/// Tedarikçi başına yazdır (PDF), WhatsApp'a hazır metin ve Excel/CSV dışa aktarım.
/// </summary>
public static class SiparisOnerisiSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids in selection values and numbers in fixed strings free of the
    /// user's locale separators, so they round-trip through Cevir parsing.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A supplier id of 0 means no filter and is passed on as null, so suggestions for every
        // supplier are returned.
        long tid = RkArayuz.Id(b, "tedarikci");
        var kritikSadece = Cevir.Bool(b.Al("kritik"));
        var gruplar = Rk.SiparisOnerisi(app, tid != 0 ? tid : null, kritikSadece);
        // Up to 500 suppliers are loaded with no condition and keyed by id, so names and visit
        // days still resolve for groups whose supplier is not active. Only the selector below
        // filters on "aktif".
        var tedarikciler = app.Listele("tedarikci", new Kosul(), "unvan ASC", 500).ToDictionary(t => t.Id);

        // The current filter id is preselected, and each option's value is the invariant id string
        // that the Apply button parses back.
        var secim = Ui.Secim(null, tedarikciler.Values.Where(t => t.Bool("aktif"))
            .Select(t => new SecimOgesi(t.Id.ToString(Inv), t.Metin("unvan"))), tid != 0 ? tid.ToString(Inv) : null, "Tüm tedarikçiler");
        secim.Width = 300;
        var kritikKutu = Ui.OnayKutusu("Yalnızca kritik stok", kritikSadece);
        // A non-numeric or zero selection, such as the "all suppliers" entry, sends null and drops
        // the filter. An unchecked box also sends null rather than 0. The CSV lambda captures the
        // groups already computed here.
        var filtre = Ui.Kart(RkArayuz.Cubuk(secim, kritikKutu,
            Ui.Buton("Uygula", "ikincil", "filtre", () => RkArayuz.Git(b, new
            {
                tedarikci = Cevir.SayisalMi(secim.SeciliDeger) && Cevir.Tam(secim.SeciliDeger) != 0 ? (object?)Cevir.Tam(secim.SeciliDeger) : null,
                kritik = kritikKutu.Deger ? (object?)1 : null,
            })),
            Ui.Buton("Excel / CSV indir", "hayalet", "indir", () => CsvAktar(app, gruplar, tedarikciler))));

        // Ziyaret / sipariş günü bugün olan tedarikçiler en üstte, ardından ünvana göre sıralanır.
        int bugunNo = Tr.IsoGun(Saat.Simdi);
        // ISO weekdays run 1 to 7, so this wraps: Sunday 7 gives 7 % 7 + 1 = 1 (Monday), and
        // Wednesday 3 gives 4.
        int yarinNo = bugunNo % 7 + 1;
        // Sort key 0 puts today's visit suppliers first. A group whose key has no supplier record
        // sorts after them and, with "zzz" in Turkish alphabetical order, usually lands at the end
        // of the ordered names.
        var grupListesi = gruplar.OrderBy(g => tedarikciler.TryGetValue(g.Key, out var t) && Rk.ZiyaretGunu(t.Metin("ziyaret_gunleri"), bugunNo) ? 0 : 1)
            .ThenBy(g => tedarikciler.TryGetValue(g.Key, out var t) ? t.Metin("unvan") : "zzz", StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), false)).ToList();

        // Running totals over all groups feed the summary cards above the cards.
        int satirSayisi = 0;
        decimal toplam = 0m;
        var icerik = new List<System.Windows.UIElement>();
        foreach (var (tedarikciId, liste) in grupListesi)
        {
            // A null value here means the group's key has no supplier record, which covers
            // products without a default supplier.
            Kayit? t = tedarikciler.GetValueOrDefault(tedarikciId);
            satirSayisi += liste.Count;
            toplam += liste.Sum(s => s.Tutar);

            UIElement? ziyaret = null;
            if (t is not null)
            {
                string ziyaretGunleri = t.Metin("ziyaret_gunleri");
                // Badge precedence is today, then tomorrow, then a plain list of the visit days.
                // An empty visit-day string gives no element at all.
                ziyaret = Rk.ZiyaretGunu(ziyaretGunleri, bugunNo) ? Ui.Rozet("Bugün ziyaret / sipariş günü", "turuncu", true)
                    : Rk.ZiyaretGunu(ziyaretGunleri, yarinNo) ? Ui.Rozet("Yarın ziyaret günü", "mavi", true)
                    : ziyaretGunleri.Length > 0 ? Ui.Yazi("Ziyaret: " + app.Goster("tedarikci", "ziyaret_gunleri", ziyaretGunleri), true, 12) : null;
            }
            // Printing is offered for every group, including the one without a supplier, because
            // Yazdir and SiparisListesiBelgesi fall back to placeholder titles when t is null.
            var butonlar = new List<UIElement>
            {
                Ui.Buton("Yazdır", "hayalet", "yazdir", () => Yazdir(app, t, liste)),
            };
            if (t is not null && !t.Bos("telefon"))
            {
                // The link uses the supplier's phone in international form and the URL-escaped
                // order text. It is built only when a phone is present.
                string adres = "https://wa.me/" + Tr.TelefonUluslararasi(t.Metin("telefon")) + "?text=" + Uri.EscapeDataString(Rk.SiparisMetni(app, t, liste));
                butonlar.Add(Ui.Buton("WhatsApp ile gönder", "basari", "whatsapp", () => Ileti.Baglanti(adres)));
            }
            // The heading shows the supplier name and its row count, for example a name followed
            // by " (4)".
            string ad = (t?.Metin("unvan") ?? "Varsayılan tedarikçisi tanımsız ürünler") + " (" + liste.Count + ")";
            var tablo = Tablo(app, liste);
            // When a visit element exists, it is stacked 10 units above the table and left-aligned
            // when it is a FrameworkElement. Otherwise the table is the card body on its own.
            icerik.Add(Ui.Kart(ziyaret is not null ? Ui.Dikey(10, ziyaret is System.Windows.FrameworkElement fe ? Sola(fe) : ziyaret, tablo) : tablo, ad,
                Ui.Yatay(6, butonlar.ToArray())));
        }

        // The critical-stock count ignores the page filters. It counts active products with
        // positive critical stock whose stock is at or below it, compared column to column in a
        // raw condition. It can therefore differ from the suggested row count.
        var kosul = new Kosul();
        kosul.Add("aktif", 1);
        kosul.Add("kritik_stok >", 0);
        kosul.Add("`stok_miktari` <= `kritik_stok`");
        int kritikAdet = app.Say("urun", kosul);
        // The safety-days setting defaults to 3. The PDF note reads it with the same default, so
        // the page and the document state the same figure.
        long emniyet = app.SektorAyarTam("emniyet_gun", 3);
        string aciklama = "Hesap: önerilen = günlük satış (son 28 gün) × (tedarik süresi + " + emniyet.ToString(Inv) + " gün emniyet) − stok; kritik stoğun altındaki ürün en az kritik seviyenin iki katına tamamlanır ve koli içi adede yukarı yuvarlanır. Ürünün tedarik süresi, koli içi adedi ve varsayılan tedarikçisi ürün kartından değiştirilir.";
        var icerikPanel = Ui.Dikey(16,
            Ui.Izgara(new[]
            {
                Ui.Istatistik("Sipariş önerilen ürün", Tr.SayiBicim(satirSayisi), "sepet", "mavi"),
                Ui.Istatistik("Kritik stoktaki ürün", Tr.SayiBicim(kritikAdet), "uyari", "kirmizi", null, () => RkArayuz.Git(b, new { kritik = 1 })),
                Ui.Istatistik("Tahmini sipariş tutarı", Tr.ParaBicim(toplam, "₺"), "para", "turuncu", "son alış maliyetiyle, KDV hariç"),
            }, 3, 16, 190),
            filtre);
        // The empty-state card appears only when no group produced a card, and the explanation is
        // still appended after it.
        if (icerik.Count == 0)
        {
            icerikPanel.Children.Add(Ui.Kart(Ui.Bos("Şu an sipariş önerisi yok: stoklar satış hızına göre yeterli.", "onay")));
        }
        foreach (var u in icerik)
        {
            icerikPanel.Children.Add(u);
        }
        icerikPanel.Children.Add(Ui.Yazi(aciklama, true, 12, false, true));

        var icerikS = new SayfaIcerigi(icerikPanel);
        icerikS.Aksiyonlar.Add(Ui.Buton("Gelen fatura işleme", "hayalet", "gelen", () => Gezgin.Sayfa("fatura-isle")));
        icerikS.Aksiyonlar.Add(Ui.Buton("Tedarikçiler", "hayalet", "kamyon", () => Gezgin.Liste("tedarikci")));
        return icerikS;
    }

    /// <summary>Ölçü hücresini ve içindeki öğeleri sağa yaslar.</summary>
    private static StackPanel Saga(StackPanel y) { y.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; foreach (var o in y.Children.OfType<System.Windows.FrameworkElement>()) o.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; return y; }

    /// <summary>Öğeyi sola yaslar.</summary>
    private static System.Windows.FrameworkElement Sola(System.Windows.FrameworkElement fe) { fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; return fe; }

    /// <summary>Tablo satırı: ürün | stok / kritik | 28 günlük satış / günlük | tedarik süresi | önerilen / koli | tutar;
    /// altta toplam satırı.</summary>
    private static UIElement Tablo(Uygulama app, List<Rk.SiparisSatiri> liste)
    {
        var satirlar = liste.Select(s =>
        {
            Kayit u = s.Urun;
            long uid = u.Id;
            string birim = Rk.SiparisBirimi(u);
            // Stok / kritik: kritik 0 iken yalnızca stok; kritikteki stok rozetle işaretlenir.
            var stokHucre = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // Rows flagged as critical show the stock as a red badge. Other rows show plain text,
            // both with up to 3 decimals.
            stokHucre.Children.Add(s.Kritikte ? Ui.Rozet(Tr.SayiKisa(s.Stok, 3), "kirmizi", true) : Ui.Yazi(Tr.SayiKisa(s.Stok, 3), false, 13));
            // With critical stock at 0, the cell shows the stock only, without the " / critical"
            // part.
            if (s.Kritik > 0m)
            {
                var kritikYazi = Ui.Yazi(" / " + Tr.SayiKisa(s.Kritik, 3), true, 11.5);
                kritikYazi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                stokHucre.Children.Add(kritikYazi);
            }
            // Cell order must match the six columns declared in the Ui.Tablo call below. The pack
            // line appears only when Koli is positive and KoliIci exceeds 1, so Koli 3 with
            // KoliIci 12 reads "3 koli × 12".
            return new object[]
            {
                RkArayuz.IkiSatirOge(Ui.Baglanti(u.Metin("ad"), () => Gezgin.Ac("urun", uid)), u.MetinVeyaNull("barkod")),
                stokHucre,
                Saga(RkArayuz.IkiSatir(Tr.SayiKisa(s.Satis28, 3), "günde " + Tr.SayiKisa(s.Gunluk, 2), false)),
                s.Sure + " gün",
                Saga(RkArayuz.IkiSatir(Tr.SayiKisa(s.Oneri, 1) + " " + birim, s.Koli is > 0 && s.KoliIci > 1 ? s.Koli.Value.ToString(Inv) + " koli × " + s.KoliIci.ToString(Inv) : null, true)),
                Tr.ParaBicim(s.Tutar, "₺"),
            };
        }).ToList();
        // The footer leaves the first four cells empty, puts "Toplam" under the suggested column
        // and puts the group's amount sum in the last column.
        return Ui.Tablo(
            [new TabloSutunu("Ürün", false, "*", 200, true), new TabloSutunu("Stok / kritik", true, "Auto", 0, false), new TabloSutunu("28 gün satış", true, "Auto", 0, false), new TabloSutunu("Tedarik", true, "Auto", 0, false), new TabloSutunu("Önerilen", true, "Auto", 0, false), new TabloSutunu("Tahmini tutar", true, "Auto", 0, false)],
            satirlar,
            new object?[] { null, null, null, null, "Toplam", Tr.ParaBicim(liste.Sum(s => s.Tutar), "₺") });
    }

    /// <summary>Tedarikçinin sipariş listesini PDF olarak dışa aktarır.</summary>
    private static void Yazdir(Uygulama app, Kayit? t, List<Rk.SiparisSatiri> liste)
        => DisaAktar.Pdf(app, SiparisListesiBelgesi(app, t, liste),
            "siparis-listesi-" + BelgeBicim.GuvenliDosyaAdi(t?.Metin("unvan") ?? "tanimsiz") + "-" + Tr.Bugun());

    /// <summary>Tedarikçiye sipariş listesi belgesi: tek tedarikçi için PDF çıktısı.</summary>
    public static BelgeYazici SiparisListesiBelgesi(Uygulama app, Kayit? t, List<Rk.SiparisSatiri> liste)
    {
        // A null supplier gets a placeholder subtitle and name row, so products without a supplier
        // still print.
        var b = BelgeServisi.Yazici(app, "Sipariş listesi", t?.Metin("unvan") ?? "Tedarikçisi tanımsız ürünler", null, Saat.Bugun);
        var ciftler = new List<(string, string)> { ("Ünvan", t?.Metin("unvan") ?? "Tedarikçisi tanımsız ürünler") };
        if (t is not null)
        {
            // Trim removes the leading or trailing space left when the contact name or the phone
            // is empty.
            ciftler.Add(("Yetkili / telefon", (t.Metin("yetkili") + " " + Tr.TelefonBicim(t.Metin("telefon"))).Trim()));
        }
        b.Kutu("Tedarikçi", k => k.TanimTablosu(ciftler));
        // An empty list still yields a document with the supplier box and a notice paragraph
        // instead of an empty table.
        if (liste.Count == 0)
        {
            b.Paragraf("Bu tedarikçi için sipariş önerisi yok.");
        }
        else
        {
            // Columns 1 to 5, all but the product, are right-aligned.
            var sagaYasli = new[] { 1, 2, 3, 4, 5 };
            // Rows are plain strings that use "\n" for second lines. The suggested quantity and
            // unit are wrapped in "**" markers, and the pack line sits outside them.
            var satirlar = liste.Select(s => new[]
            {
                s.Urun.Metin("ad") + (s.Urun.Bos("barkod") ? "" : "\n" + s.Urun.Metin("barkod")),
                Tr.SayiKisa(s.Stok, 3) + (s.Kritik > 0m ? " / " + Tr.SayiKisa(s.Kritik, 3) : ""),
                Tr.SayiKisa(s.Satis28, 3) + "\ngünde " + Tr.SayiKisa(s.Gunluk, 2),
                s.Sure + " gün",
                "**" + Tr.SayiKisa(s.Oneri, 1) + " " + Rk.SiparisBirimi(s.Urun) + "**" + (s.Koli is > 0 && s.KoliIci > 1 ? "\n" + s.Koli.Value.ToString(CultureInfo.InvariantCulture) + " koli × " + s.KoliIci.ToString(CultureInfo.InvariantCulture) : ""),
                Tr.ParaBicim(s.Tutar, "₺"),
            }).ToList();
            // Header, right-aligned indexes and footer all assume six columns. The footer total
            // sits in the last one, as on screen.
            BelgeServisi.TabloYaz(b, ["Ürün", "Stok / kritik", "28 gün satış", "Tedarik", "Önerilen", "Tahmini tutar"], satirlar, sagaYasli,
                ["", "", "", "", "Toplam", Tr.ParaBicim(liste.Sum(s => s.Tutar), "₺")]);
        }
        // The note repeats the safety-days setting so the printed figure matches the page
        // explanation.
        b.Not("Öneri; son 28 günlük satış hızı, tedarik süresi ve " + app.SektorAyarTam("emniyet_gun", 3).ToString(CultureInfo.InvariantCulture) + " günlük emniyet stoğuna göre hesaplanmıştır.");
        return b;
    }

    /// <summary>
    /// Every suggestion row across all groups becomes one export row, in dictionary order rather
    /// than the page's visit-day order. Numbers go out raw instead of formatted, and Koli may be
    /// null.
    /// </summary>
    private static void CsvAktar(Uygulama app, Dictionary<long, List<Rk.SiparisSatiri>> gruplar, IReadOnlyDictionary<long, Kayit> tedarikciler)
    {
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var (tid, liste) in gruplar)
        {
            foreach (var s in liste)
            {
                satirlar.Add([tedarikciler.TryGetValue(tid, out var t) ? t.Metin("unvan") : "Tedarikçisi tanımsız",
                    s.Urun.Metin("barkod"), s.Urun.Metin("ad"), s.Stok, s.Kritik, s.Satis28, s.Gunluk, s.Sure, s.Oneri, s.Koli, s.Tutar]);
            }
        }
        // With no rows, the user gets an info notice and no file is written.
        if (satirlar.Count == 0)
        {
            app.Bildir("bilgi", "Dışa aktarılacak sipariş önerisi yok.");
            return;
        }
        // The file name carries today's date, and the eleven headers line up with the eleven
        // values added per row above.
        DisaAktar.Tablo(app, "siparis-onerisi-" + Tr.Bugun(), "Sipariş önerisi",
            ["Tedarikçi", "Barkod", "Ürün", "Stok", "Kritik", "28 gün satış", "Günlük", "Tedarik süresi (gün)", "Önerilen miktar", "Koli", "Tahmini tutar"], satirlar);
    }
}

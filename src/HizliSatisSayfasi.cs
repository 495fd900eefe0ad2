/*
 * Builds one of three screens from the page-context parameters. A stored receipt preview is shown
 * when "fis" is present. A return screen is shown for a completed sale found by id or by receipt
 * number. Otherwise the sales register opens, optionally refilled from a held sale. Ciz is the
 * only entry point and tries these in that order. A missing receipt or an unsuitable sale raises a
 * notice and falls through to the next screen. FisOnizleme draws the on-screen receipt column from
 * the same Rk.FisHazirla data that printing uses. The return screen subtracts earlier returns per
 * product and submits through Rk.KasaSatisi with "iade".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>Hızlı satış — satış ekranı ve iade akışı.</summary>
public static class HizliSatisSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The id is read only when v is "satis"; otherwise it stays 0, and the receipt and recall
        // branches fall back to their own "fis" and "cagir" parameters.
        long id = b.Al("v") == "satis" ? RkArayuz.Id(b, "id") : 0;

        // Yazdırma / yeniden kesme: kayıtlı fiş gösterilir, ödeme ekranı açılmaz.
        if (b.Al("fis") != null)
        {
            // For example, ?v=satis&id=42&fis=1 shows sale 42, while ?fis=7 alone shows sale 7.
            long fisId = id != 0 ? id : RkArayuz.Id(b, "fis");
            var fis = fisId != 0 ? app.Bul("satis", fisId) : null;
            if (fis != null) return FisEkrani(app, b, fis);
            app.Bildir("hata", "Fiş bulunamadı.");
        }

        // İade akışı: ?v=satis&id=X&iade=1 (kayıt sayfasından) veya ?iade_fis=<no> (fiş arama).
        Kayit? iadeKaynak = null;
        // The id-based return path takes precedence; a receipt-number search via iade_fis runs
        // only when that branch is not taken.
        if (id != 0 && b.Al("iade") != null) iadeKaynak = app.Bul("satis", id);
        else
        {
            string ara = Rk.Metin(b.Al("iade_fis"));
            if (!string.IsNullOrEmpty(ara))
            {
                // The search is an exact match on fis_no and takes at most one record.
                iadeKaynak = app.Listele("satis", new Kosul { ["fis_no"] = ara }, limit: 1).FirstOrDefault();
                if (iadeKaynak == null) app.Bildir("hata", "\"" + ara + "\" numaralı fiş bulunamadı.");
            }
        }
        if (iadeKaynak != null)
        {
            // Only a sale whose durum is "tamamlandi" opens the return screen; any other state
            // gets a warning and the flow continues to the sales register.
            if (iadeKaynak.Metin("durum") == "tamamlandi") return IadeEkrani(app, b, iadeKaynak);
            app.Bildir("uyari", iadeKaynak.Metin("fis_no") + " tamamlanmış bir satış değil; iade yalnızca tamamlanmış fişe yapılabilir.");
        }

        // Satış ekranı — başlangıç durumu: boş sepet, ya da ?cagir=ID ile bekletilen fiş.
        var sepet = new List<KasaEkrani.SepetSatiri>();
        long bekId = 0;
        long? musteri = null;
        string fisIndirimi = "";
        // Recall uses the same id-or-own-parameter fallback as the receipt branch.
        long cagirId = b.Al("cagir") != null ? (id != 0 ? id : RkArayuz.Id(b, "cagir")) : 0;
        // The catalog is loaded once, used here to resolve held lines, and then handed to
        // KasaEkrani so both work from the same product set.
        var katalog = KasaEkrani.KatalogYukle(app);
        if (cagirId != 0)
        {
            var bek = app.Bul("satis", cagirId);
            if (bek == null || bek.Metin("durum") != "beklemede")
                app.Bildir("uyari", "Bu fiş beklemede değil; kasaya çağrılamaz.");
            else
            {
                foreach (var kl in app.Kalemler("satis", cagirId))
                {
                    // A held line whose product is not in the catalog is silently left out of the
                    // basket.
                    var kat = katalog.FirstOrDefault(k => k.Id == kl.Tam("urun_id"));
                    if (kat != null) sepet.Add(new KasaEkrani.SepetSatiri(kat, kl.Ondalik("miktar"),
                        kl.Ondalik("birim_fiyat"), kl.Ondalik("indirim_yuzde"), kl.Metin("okunan_barkod")));
                }
                // bekId stays 0 unless the held sale passed the "beklemede" check, so KasaEkrani
                // only gets a held-sale id that was validated here.
                bekId = cagirId;
                // A stored customer id of 0 is treated as no customer.
                musteri = bek.Tam("musteri_id") == 0 ? null : bek.Tam("musteri_id");
                // The receipt discount is passed as text with two decimals; an empty string means
                // no discount.
                fisIndirimi = bek.Ondalik("fis_indirimi") > 0 ? RkArayuz.SayiMetni(bek["fis_indirimi"], 2) : "";
            }
        }

        // The "son" parameter is set after a saved return (see the navigation at the end of the
        // return handler) and is passed through to KasaEkrani.
        var pg = new SayfaIcerigi(new KasaEkrani(app, b, katalog, sepet, bekId, musteri, fisIndirimi,
            RkArayuz.Id(b, "son")), "Hızlı satış");
        pg.Aksiyonlar.Add(Ui.Buton("Satış fişleri", stil: "hayalet", simge: "fis",
            acilinca: () => Gezgin.Liste("satis")));
        pg.Aksiyonlar.Add(Ui.Buton("Veresiye defteri", stil: "hayalet", simge: "kitap",
            acilinca: () => Gezgin.Sayfa("veresiye-defteri")));
        return pg;
    }

    // ---------------------------------------------------------- fiş: kayıttan baskı -

    private static object FisEkrani(Uygulama app, SayfaBaglami b, Kayit s)
    {
        // This prepared data only feeds the preview; the print and PDF buttons call FisHazirla
        // again when clicked, so their output reflects the record at that moment.
        var fis = Rk.FisHazirla(app, s);
        string fisNo = s.Metin("fis_no");

        var pg = new SayfaIcerigi(Ui.Dikey(16,
            Ui.Uyari("80 mm termal yazıcı için bilgi fişi. \"Yazdır\" fişi PDF olarak hazırlayıp varsayılan PDF uygulamasıyla yazıcıya gönderir; mali değeri yoktur (ÖKC fişi ayrıca kesilir).",
                "bilgi"),
            FisOnizleme(fis)), "Fiş " + fisNo);
        pg.AltBaslik = Tr.TarihSaatBicim(s["tarih_saat"]) + " · " + app.Goster("satis", "durum", s["durum"])
                       + " · " + Tr.ParaBicim(s["toplam"]);
        // The print and PDF buttons differ only in the final true/false argument to KaydetVeAc.
        pg.Aksiyonlar.Add(Ui.Buton("Yazdır", stil: "ana", simge: "yazdir", acilinca: () =>
            RkBaski.KaydetVeAc(app, RkBaski.FisPdf(Rk.FisHazirla(app, s)), "Fis " + fisNo, true)));
        pg.Aksiyonlar.Add(Ui.Buton("PDF olarak aç", stil: "ikincil", simge: "pdf", acilinca: () =>
            RkBaski.KaydetVeAc(app, RkBaski.FisPdf(Rk.FisHazirla(app, s)), "Fis " + fisNo, false)));
        pg.Aksiyonlar.Add(Ui.Buton("Fiş kaydı", stil: "hayalet", simge: "fis", acilinca: () =>
            Gezgin.Ac("satis", s.Id)));
        // Navigating with null parameters returns to the plain sales register.
        pg.Aksiyonlar.Add(Ui.Buton("Kasaya dön", stil: "hayalet", simge: "geri",
            acilinca: () => RkArayuz.Git(b, null)));
        return pg;
    }

    /// <summary>80 mm fiş sütunu — ekran önizlemesi ve baskı aynı <see cref="Rk.FisHazirla"/> çıktısını gösterir.</summary>
    public static UIElement FisOnizleme(Rk.FisVerisi f)
    {
        // These font and brushes are captured by the local helper functions at the end of the
        // method.
        var yazi = new FontFamily("Consolas, Courier New");
        var siyah = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var soluk = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        var sutun = new StackPanel { Width = 286 };

        sutun.Children.Add(SatirMetin(f.FirmaAdi, 13, true, TextAlignment.Center, null));
        foreach (string sat in f.FirmaSatirlari) sutun.Children.Add(SatirMetin(sat, 11, false, TextAlignment.Center, null));
        var baslik = SatirMetin(f.Iade ? "İADE BİLGİ FİŞİ" : "BİLGİ FİŞİ", 12, true, TextAlignment.Center, null);
        baslik.Margin = new Thickness(0, 6, 0, 0);
        sutun.Children.Add(baslik);
        sutun.Children.Add(SatirMetin("MALİ DEĞERİ YOKTUR", 10, false, TextAlignment.Center, null));
        // The receipt number goes on the left and the date-time right-aligned on the same row.
        var fisSatiri = SatirIki("Fiş: " + f.FisNo, f.TarihSaat, 11, false, null);
        fisSatiri.Margin = new Thickness(0, 6, 0, 0);
        sutun.Children.Add(fisSatiri);
        sutun.Children.Add(SatirMetin("Kasiyer: " + f.Kasiyer, 11, false, TextAlignment.Left, null));
        sutun.Children.Add(Cizgi(siyah));

        foreach (var s in f.Satirlar)
        {
            sutun.Children.Add(SatirMetin(s.Ad, 12, false, TextAlignment.Left, null));
            // Each item takes two rows: the name, then quantity-and-price on the left with the
            // amount on the right, in the faded brush.
            sutun.Children.Add(SatirIki(s.MiktarFiyat, s.Tutar, 11, false, soluk));
        }
        sutun.Children.Add(Cizgi(siyah));

        // The third tuple element marks emphasised totals, which are drawn bold at size 15 instead
        // of 12.
        foreach (var (sol, sag, kalin) in f.Toplamlar)
            sutun.Children.Add(SatirIki(sol, sag, kalin ? 15 : 12, kalin, null));
        foreach (var (sol, sag) in f.Kdv) sutun.Children.Add(SatirIki(sol, sag, 11, false, soluk));
        // The payment section and its separator appear only when there is at least one payment
        // row.
        if (f.Odemeler.Count > 0)
        {
            sutun.Children.Add(Cizgi(siyah));
            foreach (var (sol, sag) in f.Odemeler) sutun.Children.Add(SatirIki(sol, sag, 12, false, null));
        }
        if (f.Musteri != null)
        {
            sutun.Children.Add(Cizgi(siyah));
            sutun.Children.Add(SatirMetin("Müşteri: " + f.Musteri, 12, false, TextAlignment.Left, null));
            // The balance line can only appear inside the customer block.
            if (f.MusteriBakiye != null)
                sutun.Children.Add(SatirMetin("Güncel veresiye bakiyesi: " + f.MusteriBakiye, 12, true, TextAlignment.Left, null));
        }
        if (f.OkcFisNo != null)
            sutun.Children.Add(SatirMetin("ÖKC fiş no: " + f.OkcFisNo, 12, false, TextAlignment.Left, null));
        var tesekkur = SatirMetin("Bizi tercih ettiğiniz için teşekkürler.", 11, false, TextAlignment.Center, null);
        tesekkur.Margin = new Thickness(0, 10, 0, 0);
        sutun.Children.Add(tesekkur);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 16),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = sutun
        };

        // Colour falls back to the near-black brush when none is given; text wraps so long product
        // names stay within the fixed column width.
        TextBlock SatirMetin(string metin, double boyut = 12, bool kalin = false,
            TextAlignment hiza = TextAlignment.Left, Brush? renk = null)
        {
            return new TextBlock
            {
                Text = metin, FontFamily = yazi, FontSize = boyut,
                FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = hiza, Foreground = renk ?? siyah, TextWrapping = TextWrapping.Wrap
            };
        }
        // The first column is star-sized and takes the remaining width. The second column is
        // auto-sized to its text, with an 8-unit gap. Only the left text wraps when space runs
        // out.
        Grid SatirIki(string sol, string sag, double boyut = 12, bool kalin = false, Brush? renk = null)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(SatirMetin(sol, boyut, kalin, TextAlignment.Left, renk));
            var sagTb = SatirMetin(sag, boyut, kalin, TextAlignment.Right, renk);
            sagTb.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(sagTb, 1);
            g.Children.Add(sagTb);
            return g;
        }
        // The separator is a 1-unit-high border that draws only its top edge.
        Border Cizgi(Brush renk) => new()
        {
            Height = 1, Margin = new Thickness(0, 5, 0, 5), Opacity = 0.7,
            BorderBrush = renk, BorderThickness = new Thickness(0, 1, 0, 0)
        };
    }

    // ---------------------------------------------------------- iade ekranı -------
    // Kaynak fiş satırları tabloda; her kalemden kalan iade edilebilir miktar kadar
    // iade yapılır. İade şeklinin varsayılanı kaynak fişin ödeme dağılımından gelir.

    private static object IadeEkrani(Uygulama app, SayfaBaglami b, Kayit kaynak)
    {
        // Authorisation decides both whether the password field is shown and whether a password is
        // sent with the return.
        bool yetkili = Rk.Yetkili(app);

        // Açıkta kalan iade miktarı (daha önce yapılmış iadeler düşülmüş olarak).
        var iadeli = new Dictionary<long, decimal>();
        // Quantities from every earlier return sale pointing at this source are summed per
        // product, not per line, so a product sold on several lines shares one total.
        foreach (var satir in app.Db.Satirlar(
            "SELECT k.`urun_id`, SUM(k.`miktar`) AS m FROM `satis_kalem` k " +
            "JOIN `satis` s ON s.`id` = k.`satis_id` " +
            "WHERE s.`iade_kaynak_id` = ? AND s.`durum` = 'iade' GROUP BY k.`urun_id`",
            kaynak.Id))
            iadeli[satir.Tam("urun_id")] = satir.Ondalik("m");

        var hata = RkArayuz.HataAlani();
        var toplamYazi = Ui.Yazi("0,00 ₺", kalin: true, boyut: 20);
        var girdiler = new List<(long KalemId, TextBox Metin, decimal Kalan, decimal BirimNet)>();

        var satirlar = new List<object[]>();
        foreach (var kl in app.Kalemler("satis", kaynak.Id))
        {
            long urun = kl.Tam("urun_id");
            decimal satilan = kl.Ondalik("miktar");
            decimal onceki = iadeli.GetValueOrDefault(urun);
            // Earlier returns are used up line by line. For example, lines of 3 and 2 of one
            // product with 4 already returned give 3−4→0 remaining and 1 carried over, then 2−1=1
            // remaining on the second line.
            decimal kalan = Math.Max(0, satilan - onceki);
            iadeli[urun] = Math.Max(0, onceki - satilan);

            var fiyat = IkiParcali(Tr.ParaBicim(kl["birim_fiyat"]),
                kl.Ondalik("indirim_yuzde") > 0 ? "−%" + Tr.SayiKisa(kl["indirim_yuzde"], 2) : null);

            // A line with nothing left to return shows a grey "iade edildi" label instead of an
            // input box.
            object iadeAlan;
            if (kalan > 0)
            {
                var miktar = new TextBox
                {
                    Width = 110, TextAlignment = TextAlignment.Right,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    ToolTip = "İade miktarı (en çok " + Tr.SayiKisa(kalan) + ")"
                };
                // toplamDuzelt is a local function declared further down; every keystroke
                // recomputes the displayed total.
                miktar.TextChanged += (_, _) => toplamDuzelt();
                // The net unit price applies the line discount. For example, 50 with 10% gives 50
                // × 0.9 = 45.
                girdiler.Add((kl.Id, miktar, kalan, kl.Ondalik("birim_fiyat")
                              * (1 - kl.Ondalik("indirim_yuzde") / 100m)));
                iadeAlan = miktar;
            }
            else iadeAlan = Ui.Yazi("iade edildi", gri: true, boyut: 13);

            satirlar.Add(new object[]
            {
                app.GorunumAdi("urun", urun), Tr.SayiKisa(kl["miktar"]), fiyat,
                Tr.SayiKisa(kalan), iadeAlan
            });
        }

        // Yöntem: kaynak fişin ödeme şekline göre varsayılan.
        string varsayilan = kaynak.Ondalik("veresiye") > 0 ? "veresiye"
                          : kaynak.Ondalik("kart") > 0 && kaynak.Ondalik("nakit") <= 0 ? "kart"
                          : "nakit";
        // In the default above, card is chosen only when there was card and no cash, so a mixed 30
        // card plus 20 cash sale defaults to cash. The veresiye option is offered only when the
        // source sale has a customer.
        var secenekler = new List<SecimOgesi>
        {
            new SecimOgesi("nakit", "Nakit iade (kasadan)"),
            new SecimOgesi("kart", "Karta iade")
        };
        if (!kaynak.Bos("musteri_id")) secenekler.Add(new SecimOgesi("veresiye", "Veresiye borcundan düş"));
        var yontem = Ui.Secim("İade şekli", secenekler, varsayilan);
        // The label shows the sector setting kasiyer_iade_siniri, or 500 when it is not set.
        var sifre = Ui.Sifre("Patron şifresi (iade " + Tr.ParaBicim(
            app.SektorAyarOndalik("kasiyer_iade_siniri", 500m)) + " üzerindeyse)");
        var panel = Ui.Form((yontem, AlanGenisligi.Yarim));
        // The password field is added only for users who are not authorised; its width is set
        // either way.
        if (!yetkili) panel.Children.Add(sifre);
        FormIzgarasi.SetGenislik(sifre, AlanGenisligi.Yarim);
        var toplamSatiri = RkArayuz.EtiketliDeger("İade toplamı", toplamYazi);
        panel.Children.Add(toplamSatiri);
        FormIzgarasi.SetGenislik(toplamSatiri, AlanGenisligi.Tam);

        void toplamDuzelt()
        {
            // Unparsable text counts as 0, and each quantity is clamped to [0, Kalan]. For
            // example, typing 5 with 2 remaining at net 45 gives 90. This total is for display
            // only, since the raw texts are what get submitted.
            decimal toplam = girdiler.Sum(g =>
                Math.Min(Math.Max(0, Tr.SayiCoz(g.Metin.Text) ?? 0), g.Kalan) * g.BirimNet);
            toplamYazi.Text = Tr.ParaBicim(toplam) + (toplam > 0 ? "  (fiş indirimi varsa oranlanarak düşülür)" : "");
        }
        // The initial call shows the zero total formatted before any input.
        toplamDuzelt();

        // The id is copied into a local so the receipt link's lambda captures a plain value.
        long kaynakId = kaynak.Id;
        var ozet = Ui.TanimListesi(new[]
        {
            new KeyValuePair<string, object>("Fiş", RkArayuz.Bag(kaynak.Metin("fis_no"),
                () => Gezgin.Ac("satis", kaynakId))),
            new KeyValuePair<string, object>("Tarih", Tr.TarihSaatBicim(kaynak["tarih_saat"])),
            new KeyValuePair<string, object>("Toplam", Tr.ParaBicim(kaynak["toplam"]) +
                (kaynak.Ondalik("fis_indirimi") > 0 ? " (fiş indirimi " + Tr.ParaBicim(kaynak["fis_indirimi"])
                 + " iadeye oranlanır)" : "")),
            new KeyValuePair<string, object>("Ödeme", RkArayuz.SecimRozeti(app, "satis", "odeme_turu", kaynak["odeme_turu"])),
            new KeyValuePair<string, object>("Müşteri", kaynak.Bos("musteri_id") ? null
                : app.GorunumAdi("musteri", kaynak.Tam("musteri_id")))
        }, kolon: 3);

        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Ürün", false, "*", 0, true), new TabloSutunu("Satılan", true, "Auto", 0, false),
            new TabloSutunu("Birim fiyat", true, "Auto", 0, false), new TabloSutunu("İade edilebilir", true, "Auto", 0, false),
            new TabloSutunu("İade miktarı", true, "Auto", 0, false)
        }, satirlar);

        var cubuk = RkArayuz.Cubuk(
            Ui.Buton("İadeyi kaydet", stil: "tehlike", simge: "geri", acilinca: () =>
            {
                long yeni = 0;
                // When Dene reports failure, the handler returns before looking up the new sale,
                // leaving the screen as it is.
                if (!RkArayuz.Dene(app, () =>
                {
                    // The raw text of every input is sent keyed by line id, including empty boxes.
                    // An unselected method falls back to "nakit".
                    yeni = Rk.KasaSatisi(app, new Rk.KasaGirdisi
                    {
                        IadeKaynakId = kaynak.Id,
                        IadeMiktarlari = girdiler.ToDictionary(g => g.KalemId, g => g.Metin.Text),
                        IadeYontemi = yontem.SeciliDeger ?? "nakit",
                        OnaySifre = yetkili ? null : sifre.Deger
                    }, "iade");
                }, hata)) return;
                var iadeFisi = app.Bul("satis", yeni);
                app.Bildir("basari", "İade fişi kaydedildi: " + iadeFisi.Metin("fis_no") + " · "
                           + Tr.ParaBicim(iadeFisi["toplam"]));
                // Navigating with son set to the new id returns to the register, which passes it
                // to KasaEkrani.
                RkArayuz.Git(b, new { son = yeni });
            }),
            Ui.Buton("Vazgeç", stil: "hayalet", acilinca: () => RkArayuz.Git(b, null)));

        var pg = new SayfaIcerigi(Ui.Dikey(16, hata, Ui.Kart(ozet, "Kaynak fiş"),
            Ui.Kart(Ui.Dikey(14, tablo, panel, cubuk), "İade edilecek ürünler")), "İade — " + kaynak.Metin("fis_no"));
        pg.AltBaslik = "İade edilen ürün stoğa geri döner; para kaynak fişin ödeme şekline göre iade edilir.";
        pg.Aksiyonlar.Add(Ui.Buton("Kasaya dön", stil: "ikincil", simge: "geri",
            acilinca: () => RkArayuz.Git(b, null)));
        return pg;
    }

    /// <summary>
    /// Builds the right-aligned price cell; the second line is null when the line has no discount.
    /// </summary>
    private static StackPanel IkiParcali(string ust, string? alt)
    {
        var sag = RkArayuz.IkiSatir(ust, alt);
        sag.HorizontalAlignment = HorizontalAlignment.Right;
        return sag;
    }
}

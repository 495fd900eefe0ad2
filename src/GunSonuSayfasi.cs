/*
 * Builds the end-of-day cash page for one cash-day record (`kasa_gun`). It resolves which day to
 * show, then renders the day picker, the sales statistics, the cash-flow table and an audit table.
 * When the day is open it adds an editable banknote count and closing form. When the day is closed
 * it shows a read-only closing summary, with approve and reopen buttons for authorised users. Each
 * save goes through `app.Kaydet` inside `RkArayuz.Dene` and, on success, navigates back to the
 * same id, so the page is rebuilt from the stored record.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>Kasa Sayım ve Günü Kapat — banknot dökümü, kapanış, onay, yeniden açma.</summary>
public static class GunSonuSayfasi
{
    /// <summary>
    /// Used for id strings and banknote counts, so they are written and parsed the same way
    /// whatever the user's culture is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the page content. An empty-state view is returned instead when no day can be
    /// resolved.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        bool admin = Rk.Yetkili(app);
        long id = RkArayuz.Id(b, "id");

        // An id of 0 means none was passed. The code falls back first to today's day found by
        // `Rk.KasaBul`, then to the newest open day, ordered by date and then by id.
        if (id == 0) id = Rk.KasaBul(app, Tr.Bugun(), false) ?? 0;
        if (id == 0) id = app.Db.DegerTam("SELECT `id` FROM `kasa_gun` WHERE `durum` = 'acik' ORDER BY `tarih` DESC, `id` DESC LIMIT 1");
        var kasa = id != 0 ? app.Bul("kasa_gun", id) : null;
        var durumAdi = new Dictionary<string, string> { ["acik"] = "Açık", ["kapandi"] = "Kapandı", ["onaylandi"] = "Onaylandı" };

        // Picker options are every open day plus any day dated within the last 14 days, newest
        // first, capped at 40. A status missing from `durumAdi` is shown as its raw text.
        var secenek = app.Db.Satirlar(
            "SELECT `id`, `tarih`, `kasa_no`, `durum` FROM `kasa_gun` WHERE `durum` = 'acik' OR `tarih` >= ? ORDER BY `tarih` DESC, `kasa_no` ASC LIMIT 40",
            Rk.GunEkle(-14)).Select(k => new SecimOgesi(k.Id.ToString(Inv),
                Tr.TarihBicim(k["tarih"]) + " · " + Rk.KasaAdi(k.Metin("kasa_no")) + " · " + durumAdi.GetValueOrDefault(k.Metin("durum"), k.Metin("durum")))).ToList();
        // A day opened by id that falls outside that query, such as an older closed day, is put at
        // the top of the list so the picker can still show it as selected.
        if (kasa != null && secenek.All(s => s.Deger != kasa.Id.ToString(Inv)))
            secenek.Insert(0, new SecimOgesi(kasa.Id.ToString(Inv),
                Tr.TarihBicim(kasa["tarih"]) + " · " + Rk.KasaAdi(kasa.Metin("kasa_no")) + " · " + durumAdi.GetValueOrDefault(kasa.Metin("durum"), kasa.Metin("durum"))));
        var secim = Ui.Secim(null, secenek, kasa?.Id.ToString(Inv), "Kasa günü seçin…");
        secim.Width = 300;
        // Navigates only when the choice parses to a nonzero id that differs from the current one,
        // so selecting the day already shown does not reload the page.
        secim.Degisti += (_, _) => { var y = Cevir.Tam(secim.SeciliDeger); if (y != 0 && y != id) RkArayuz.Git(b, new { id = y }); };
        var cubuk = Ui.Kart(RkArayuz.Cubuk(secim, Ui.Buton("Kasa günleri", "hayalet", "liste", () => Gezgin.Liste("kasa_gun"))));

        // With no day resolved, only the picker and an empty-state card pointing to quick sale are
        // shown.
        if (kasa == null)
            return Ui.Dikey(16, cubuk, Ui.Kart(Ui.Bos("Açık kasa günü yok. Hızlı satış ekranından kasayı açın ya da listeden bir gün seçin.",
                "hesap", Ui.Buton("Hızlı satış", "ana", "sepet", () => Gezgin.Sayfa("hizli-satis")))));

        bool acik = kasa.Metin("durum") == "acik";
        // `baz` adds the stored withdrawal back onto the expected cash, so the live figure can
        // subtract whatever is typed into the withdrawal box. Example: stored expected 1000 and
        // withdrawn 200 give 1200; typing 300 shows 900, and leaving 200 shows the stored 1000.
        decimal baz = kasa.Ondalik("beklenen_nakit") + kasa.Ondalik("kasadan_cekilen");
        // 20 is passed as the fallback tolerance for when the sector setting gives no value.
        var tol = app.SektorAyarOndalik("kasa_toleransi", 20m);

        // Counts completed sales of this day whose ÖKC receipt number is null or empty. A nonzero
        // count turns the receipt statistic red.
        var fissizNo = app.Db.DegerTam("SELECT COUNT(*) FROM `satis` WHERE `kasa_gun_id` = ? AND `durum` = 'tamamlandi' AND COALESCE(`okc_fis_no`,'') = ''", id);

        var hata = RkArayuz.HataAlani();

        // Kept in a variable because the recalculation rewrites this text as the withdrawal
        // changes.
        var beklenenYazi = RkArayuz.Kalin(Tr.ParaBicim(kasa["beklenen_nakit"], "₺"));
        // The withdrawal box only appears in the table when the day is open; a closed day shows
        // the stored amount as text instead.
        var cekilen = Ui.Metin(null, RkArayuz.SayiMetni(kasa["kasadan_cekilen"], 2));
        cekilen.Width = 140;
        cekilen.Kutu.TextAlignment = TextAlignment.Right;
        var akis = new List<object[]>
        {
            new object[] { "Açılış nakdi", Tr.ParaBicim(kasa.Ondalik("acilis_nakit"), "₺") },
            new object[] { "+ Nakit satış", Tr.ParaBicim(kasa.Ondalik("nakit_satis"), "₺") },
            new object[] { "+ Veresiye nakit tahsilat", Tr.ParaBicim(kasa.Ondalik("nakit_tahsilat"), "₺") },
            new object[] { "− Nakit iade", Tr.ParaBicim(kasa.Ondalik("nakit_iade"), "₺") },
            new object[] { "− Kasadan gider", Tr.ParaBicim(kasa.Ondalik("nakit_gider"), "₺") },
            new object[] { "− Tedarikçiye kasadan ödeme", Tr.ParaBicim(kasa.Ondalik("tedarikci_odeme"), "₺") },
            acik ? new object[] { "− Kasadan çekilen (bankaya / patrona)", cekilen }
                 : new object[] { "− Kasadan çekilen", Tr.ParaBicim(kasa.Ondalik("kasadan_cekilen"), "₺") }
        };
        var tablo = Ui.Tablo(
            new[] { new TabloSutunu("Kalem"), new TabloSutunu("Tutar", true, "Auto", 0, false) }, akis,
            new object[] { "Kasada olması gereken", beklenenYazi });

        long fisAdet = kasa.Tam("fis_sayisi");

        // The average basket divides net sales by the receipt count and shows 0 when there are no
        // receipts, avoiding division by zero.
        var istatistik = Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Net satış", Tr.ParaBicim(kasa["toplam_satis"], "₺"), "para", "yesil", fisAdet + " fiş · sepet " + Tr.ParaBicim(fisAdet > 0 ? kasa.Ondalik("toplam_satis") / fisAdet : 0, "₺")),
                Ui.Istatistik("Kartlı satış", Tr.ParaBicim(kasa["kart_satis"], "₺"), "kart", "mavi"),
                Ui.Istatistik("Veresiye satış", Tr.ParaBicim(kasa["veresiye_satis"], "₺"), "cuzdan", "turuncu"),
                Ui.Istatistik("ÖKC fiş no girilen", Tr.ParaBicim(kasa["okc_fisli_toplam"], "₺"), "fis",
                    fissizNo > 0 ? "kirmizi" : "gri", fissizNo > 0 ? fissizNo + " satışta fiş no yok" : "Tüm satışlarda var")
            }, 4, 16, 190);

        UIElement? dokumAlani = null;
        if (acik)
        {
            // Reads back the saved dump in the "amount ₺ × count" form that `Kapat` writes. For
            // example, "0,50 ₺ × 3" becomes key "0.50" with count 3; the comma is turned back into
            // a dot so the key matches the names in `Rk.Banknotlar`. If an amount repeats, the
            // last one wins.
            Dictionary<string, long> dokum = new(StringComparer.Ordinal);
            foreach (Match m in Regex.Matches(kasa.Metin("nakit_dokumu"), @"([\d,]+) ₺ × (\d+)"))
                dokum[m.Groups[1].Value.Replace(',', '.')] = long.Parse(m.Groups[2].Value, Inv);

            var sayilan = Ui.Metin("Sayılan nakit", kasa["sayilan_nakit"] == null ? null : RkArayuz.SayiMetni(kasa["sayilan_nakit"], 2));
            sayilan.Kutu.TextAlignment = TextAlignment.Right;
            var farkYazi = Ui.Yazi("—", false, 18, true);
            var zNo = Ui.Metin("ÖKC Z rapor no", kasa.Metin("okc_z_no"));
            var z = Ui.Metin("Z raporu toplamı", kasa["okc_z_toplam"] == null ? null : RkArayuz.SayiMetni(kasa["okc_z_toplam"], 2));
            z.Kutu.TextAlignment = TextAlignment.Right;
            var okcFark = Ui.Yazi("—", false, 18, true);
            var aciklama = Ui.UzunMetin("Açıklama / fark nedeni", kasa.Metin("aciklama"));

            // One entry per denomination row. Both `ToplamHesapla` and `Kapat` read the count
            // boxes through this list.
            List<(string Ad, decimal Deger, TextBox Adet, TextBlock Tutar)> adetler = new();
            var izgara = new Grid();
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Re-entry guard. Writing `sayilan.Deger` fires its own TextChanged, which would
            // otherwise call `ToplamHesapla` again.
            bool guncelleniyor = false;
            var satir = 0;
            foreach (var (ad, deger) in Rk.Banknotlar)
            {
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var bilgi = Ui.Yazi(ad.Replace('.', ',') + " ₺", false, 13, true);
                bilgi.VerticalAlignment = VerticalAlignment.Center;
                var adet = new TextBox
                {
                    Text = dokum.TryGetValue(ad, out var a) ? a.ToString(Inv) : "",
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 2, 12, 2),
                    ToolTip = ad.Replace('.', ',') + " TL adedi",
                };
                var tutar = Ui.Yazi("0,00 ₺", true, 13);
                tutar.VerticalAlignment = VerticalAlignment.Center;
                // Only count boxes pass true, so only editing a count may overwrite the
                // counted-cash field.
                adet.TextChanged += (_, _) => ToplamHesapla(true);
                Grid.SetRow(bilgi, satir); Grid.SetRow(adet, satir); Grid.SetColumn(adet, 1);
                Grid.SetRow(tutar, satir); Grid.SetColumn(tutar, 2);
                izgara.Children.Add(bilgi); izgara.Children.Add(adet); izgara.Children.Add(tutar);
                adetler.Add((ad, deger, adet, tutar));
                satir++;
            }
            sayilan.Kutu.TextChanged += (_, _) => ToplamHesapla(false);
            cekilen.Kutu.TextChanged += (_, _) => ToplamHesapla(false);
            z.Kutu.TextChanged += (_, _) => ToplamHesapla(false);
            // The initial run passes false, so a saved counted-cash figure is not replaced by the
            // sum of the loaded counts.
            ToplamHesapla(false);

            // Recomputes row amounts, expected cash, the cash difference with its colour, and the
            // ÖKC difference from the current box contents.
            void ToplamHesapla(bool banknottan)
            {
                if (guncelleniyor) return;
                bool dokumBasladi = false;
                decimal gercek = 0;
                foreach (var (_, deger, adet, tutar) in adetler)
                {
                    // Unparsable text counts as 0, fractions are floored and negatives clamp to 0;
                    // for example, "-2" gives 0.
                    var a = Math.Max(0, Math.Floor(Tr.SayiCoz(adet.Text) ?? 0));
                    // Any non-empty box marks the count as started, even if its text is invalid.
                    // The banknote total, possibly 0, then replaces counted cash.
                    if (adet.Text.Length > 0) dokumBasladi = true;
                    gercek += a * deger;
                    tutar.Text = Tr.ParaBicim(a * deger, "₺");
                }
                if (dokumBasladi && banknottan)
                {
                    guncelleniyor = true; sayilan.Deger = RkArayuz.SayiMetni(gercek, 2); guncelleniyor = false;
                }
                decimal beklenen = baz - (Tr.SayiCoz(cekilen.Deger) ?? 0);
                beklenenYazi.Text = Tr.ParaBicim(beklenen, "₺");
                // An empty counted-cash box shows a dash in the default text colour instead of a
                // difference.
                if (sayilan.Deger.Trim().Length == 0) { farkYazi.Text = "—"; farkYazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush"); }
                else
                {
                    // Counted minus expected. Colouring: beyond the tolerance uses the danger
                    // brush, exactly zero uses the OK brush. Example: tolerance 20, expected 900,
                    // counted 875 gives -25, shown in the danger colour.
                    decimal fark = Rk.Y((Tr.SayiCoz(sayilan.Deger) ?? 0) - beklenen, 2);
                    farkYazi.Text = (fark > 0 ? "+" : "") + Tr.ParaBicim(fark, "₺");
                    farkYazi.SetResourceReference(TextBlock.ForegroundProperty, Math.Abs(fark) > tol ? "DangerBrush" : fark == 0 ? "OkBrush" : "TextBrush");
                }
                // Z total minus the stored net sales. The withdrawal does not affect this figure.
                okcFark.Text = z.Deger.Trim().Length == 0 ? "—" : Tr.ParaBicim((Tr.SayiCoz(z.Deger) ?? 0) - kasa.Ondalik("toplam_satis"), "₺");
            }

            // False saves the fields and leaves the day open. True first asks for confirmation,
            // then also sets the status to closed.
            void Kapat(bool kapat)
            {
                if (kapat && !Ileti.Sor("Kasa kapatılsın mı? Kapandıktan sonra bu güne ait kayıtları yalnızca yönetici düzeltebilir.", "Kasayı kapat", "Kapat", "Vazgeç")) return;
                // Rebuilds the dump in the same "amount ₺ × count" format that is parsed above,
                // leaving out zero rows. If every row is zero, the previously stored dump is kept.
                var dokum = adetler.Select(x => (ad: x.Ad, adet: (long)Math.Max(0, Math.Floor(Tr.SayiCoz(x.Adet.Text) ?? 0))))
                    .Where(x => x.adet > 0).Select(x => x.ad.Replace('.', ',') + " ₺ × " + x.adet.ToString(Inv)).ToList();
                // Blank fields are stored as null; a blank or invalid withdrawal is stored as 0.
                var veri = new Kayit
                {
                    ["kasadan_cekilen"] = Tr.SayiCoz(cekilen.Deger) ?? 0,
                    ["sayilan_nakit"] = sayilan.Deger.Trim().Length == 0 ? null : Tr.SayiCoz(sayilan.Deger),
                    ["okc_z_no"] = Rk.BosaNull(zNo.Deger),
                    ["okc_z_toplam"] = z.Deger.Trim().Length == 0 ? null : Tr.SayiCoz(z.Deger),
                    ["aciklama"] = Rk.BosaNull(aciklama.Deger),
                    ["nakit_dokumu"] = dokum.Count > 0 ? string.Join(", ", dokum) : kasa.MetinVeyaNull("nakit_dokumu"),
                };
                if (kapat) veri["durum"] = "kapandi";
                // On failure, `Dene` reports into `hata` and nothing is announced or reloaded.
                if (!RkArayuz.Dene(app, () => app.Kaydet("kasa_gun", veri, id), hata)) return;
                app.Bildir("basari", kapat ? "Kasa kapatıldı; gün sonu raporu hazır, yönetici onayına düştü." : "Gün sonu bilgileri kaydedildi.");
                // Reloads the same id so the page reflects the saved record and its new status.
                RkArayuz.Git(b, new { id });
            }

            dokumAlani = Ui.Dikey(14,
                Ui.UstBaslik("Banknot / madeni para dökümü"), izgara,
                Ui.Form((sayilan, AlanGenisligi.Ucte), (RkArayuz.EtiketliDeger("Kasa farkı", farkYazi, "Tolerans " + Tr.ParaBicim(tol, "₺") + "; aşılırsa açıklama zorunlu."), AlanGenisligi.Ucte),
                    (zNo, AlanGenisligi.Ucte), (z, AlanGenisligi.Ucte), (RkArayuz.EtiketliDeger("ÖKC farkı (Z − net satış)", okcFark), AlanGenisligi.Ucte), (aciklama, AlanGenisligi.Tam)),
                RkArayuz.Cubuk(Ui.Buton("Ara kaydet", "ikincil", "kaydet", () => Kapat(false)),
                                Ui.Buton("Kasayı kapat", "ana", "kilit", () => Kapat(true))));
        }
        else
        {
            // A closed day uses the stored `fark` against the current tolerance, not a live
            // recalculation.
            bool toleransAsildi = Math.Abs(kasa.Ondalik("fark")) > tol;
            var ozet = Ui.TanimListesi(new Dictionary<string, object?>
            {
                ["Sayılan nakit"] = Tr.ParaBicim(kasa["sayilan_nakit"], "₺"),
                ["Kasa farkı"] = RkArayuz.Kalin(Tr.ParaBicim(kasa["fark"], "₺"), toleransAsildi ? "DangerBrush" : null),
                ["ÖKC Z no / toplamı"] = (kasa.Metin("okc_z_no") + " · " + Tr.ParaBicim(kasa["okc_z_toplam"], "₺")).Trim(' ', '·'),
                ["ÖKC farkı"] = Tr.ParaBicim(kasa["okc_fark"], "₺"),
                ["Banknot dökümü"] = kasa.Metin("nakit_dokumu"),
                ["Açıklama"] = kasa.Metin("aciklama"),
                ["Durum"] = RkArayuz.SecimRozeti(app, "kasa_gun", "durum", kasa["durum"])
            }, 2);
            var kapanis = Ui.Dikey(14, ozet);
            // Approve and reopen buttons are only built for users that `Rk.Yetkili` accepts.
            if (admin)
            {
                var butonlar = new WrapPanel();
                // Approval is offered only for a closed day. Reopen appears for both closed and
                // approved days.
                if (kasa.Metin("durum") == "kapandi")
                    RkArayuz.Ekle(butonlar, Ui.Buton("Gün sonunu onayla", "basari", "onay", () =>
                    {
                        if (!RkArayuz.Dene(app, () => app.Kaydet("kasa_gun", new Kayit { ["durum"] = "onaylandi" }, id), hata)) return;
                        app.Bildir("basari", "Gün sonu onaylandı."); RkArayuz.Git(b, new { id });
                    }));
                RkArayuz.Ekle(butonlar, Ui.Buton("Yeniden aç", "hayalet", "kilit", () =>
                {
                    if (!Ileti.Sor("Kasa günü yeniden açılsın mı?", "Yeniden aç", "Evet", "Hayır")) return;
                    if (!RkArayuz.Dene(app, () =>
                        {
                            // Authority is checked again at click time inside `Dene`, so the
                            // thrown `Hata` is shown in the error area and the status is not
                            // changed.
                            if (!Rk.Yetkili(app)) throw new Hata("Kapanmış kasa gününü yalnızca yönetici yeniden açabilir.");
                            app.Kaydet("kasa_gun", new Kayit { ["durum"] = "acik" }, id);
                        }, hata)) return;
                    app.Bildir("uyari", "Kasa günü yeniden açıldı; düzeltmeden sonra tekrar kapatın.");
                    RkArayuz.Git(b, new { id });
                }));
                kapanis.Children.Add(butonlar);
            }
            dokumAlani = kapanis;
        }

        var icerik = Ui.Dikey(16, cubuk, hata);
        // Closed days get a banner; its wording and style depend on whether the day is approved or
        // still awaiting approval.
        if (!acik)
            icerik.Children.Add(Ui.Uyari("Bu kasa günü kapatılmış" + (kasa.Metin("durum") == "onaylandi" ? " ve onaylanmış" : "; yönetici onayı bekliyor") + ". Bu güne ait satış, tahsilat ve gider kayıtları kilitlidir.",
                kasa.Metin("durum") == "onaylandi" ? "basari" : "bilgi"));
        icerik.Children.Add(istatistik);
        icerik.Children.Add(Ui.Kolonlar((Ui.Kart(tablo, "Nakit akışı"), 1), (Ui.Kart(dokumAlani, acik ? "Sayım ve kapanış" : "Kapanış"), 1.25)));
        // The audit table is built by `RkArayuz.KasaDenetimTablosu` for this day, whatever its
        // status.
        icerik.Children.Add(Ui.Kart(RkArayuz.KasaDenetimTablosu(app, kasa, false), "Denetim: iade, iptal, indirim, satır silme ve değişen fişler"));

        // The title carries the day's date and register name. The header actions open the
        // printable end-of-day report and the raw day record.
        return new SayfaIcerigi(icerik, "Gün sonu — " + Tr.TarihBicim(kasa["tarih"]) + " " + Rk.KasaAdi(kasa.Metin("kasa_no")))
        {
            AltBaslik = "Kasiyer: " + app.KullaniciAdi(kasa.TamVeyaNull("kasiyer")) + " · " + app.Goster("kasa_gun", "durum", kasa["durum"]),
            Aksiyonlar = { Ui.Buton("Gün sonu raporu", "ikincil", "yazdir", () => Gezgin.Yazdir("kasa_gun", id, "gun-sonu-raporu")),
                           Ui.Buton("Kasa günü kaydı", "hayalet", "hesap", () => Gezgin.Ac("kasa_gun", id)) }
        };
    }
}

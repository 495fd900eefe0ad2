/*
 * Builds the credit-ledger page: summary cards, a tabbed and filtered customer table, and, when
 * the page context carries a customer id, a focused collection panel for that customer. Ciz reads
 * "id" and "sekme" from the SayfaBaglami, runs totals and list queries through app, and maps each
 * customer row to table cells. OdakMusteri builds the per-customer panel with a collection form
 * and that customer's latest movements. Tab changes, row clicks and saves call RkArayuz.Git with a
 * fresh parameter set (id, sekme, makbuz), so the page is rebuilt instead of controls being
 * updated in place. A saved collection is written as a "tahsilat" movement, and its new id comes
 * back as "makbuz", which turns on the receipt button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>Veresiye defteri: özet kartları, borçlu listesi ve filtreleri, en eski açık borç, ödeme tarihi, limit durumu, FIFO tahsilat ekranı, müşteri ekstresi, WhatsApp hatırlatması.</summary>
public static class VeresiyeDefteriSayfasi
{
    /// <summary>
    /// Allowed tab keys; Ciz replaces any other "sekme" value with "borclular", so the condition
    /// switch and the tab bar only ever see these five keys.
    /// </summary>
    private static readonly string[] Sekmeler = ["borclular", "geciken", "limit", "odeme", "tumu"];

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var odakMusteri = RkArayuz.Id(b, "id");
        // A missing or unknown tab falls back to the debtor list; for example sekme "xyz" renders
        // as "borclular".
        var sekme = b.Al<string>("sekme") is { } sk && Sekmeler.Contains(sk) ? sk : "borclular";
        var bugun = Tr.Bugun();
        var hata = RkArayuz.HataAlani();
        var toplamAlacak = app.Topla("musteri", "bakiye", new() { ["bakiye >"] = 0 });
        var borcluSayisi = app.Say("musteri", new() { ["bakiye >"] = 0 });
        // Sums only still-open amounts of movements older than 60 days. The cutoff is a day string
        // plus " 00:00:00", and the comparison is strict, so a movement exactly at midnight of the
        // cutoff day is not counted.
        var gecikenBorc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kapanmamis_tutar`),0) FROM `veresiye_hareket` WHERE `kapanmamis_tutar` > 0 AND `tarih_saat` < ?", Tr.TarihEkle(bugun, -60) + " 00:00:00");
        var pano = Ui.Dikey(16,
            Ui.Izgara([
                Ui.Istatistik("Toplam veresiye alacağı", Tr.ParaBicim(toplamAlacak), "cuzdan", "turuncu", $"{borcluSayisi} borçlu müşteri"),
                Ui.Istatistik("60 günü geçen borç", Tr.ParaBicim(gecikenBorc), "saat",
                    gecikenBorc > 0 ? "kirmizi" : "gri"),
                Ui.Istatistik("Bu ay tahsilat", Tr.ParaBicim(app.Topla("veresiye_hareket", "alacak", new() { ["tur"] = "tahsilat", ["tarih_saat >="] = Tr.AyBasi() })), "para", "yesil"),
                Ui.Istatistik("Ödeme günü gelen", Tr.SayiBicim(app.Say("musteri", new() { ["bakiye >"] = 0, ["sonraki_odeme <="] = bugun })), "takvim", "mor",
                    aksiyon: () => RkArayuz.Git(b, new { sekme = "odeme" })),
            ], 4, 16, 190),
            hata);

        // Müşteri kartından gelindiyse o müşterinin tahsilat/ekstre odağı en üstte.
        var odak = odakMusteri != 0 ? app.Bul("musteri", odakMusteri) : null;
        // The focus panel is added after the stat cards and the error area but before the tab bar
        // and table, which are appended further down.
        if (odak is not null) pano.Children.Add(OdakMusteri(app, b, odak, sekme, hata));

        // Per-tab customer filter. "geciken" tests the customer's oldest-debt date, not movement
        // dates, so its count can differ from the 60-day card above. "limit" is a raw SQL
        // condition: over limit only counts when a positive limit exists, or the account status is
        // frozen. "tumu" lists every customer that is not closed.
        var kosul = sekme switch
        {
            "geciken" => new Kosul { ["bakiye >"] = 0, ["en_eski_borc_tarihi <="] = Tr.TarihEkle(bugun, -60) },
            "limit" => new Kosul { "((`kredi_limiti` > 0 AND `bakiye` > `kredi_limiti`) OR `durum` = 'limit_donduruldu')" },
            "odeme" => new Kosul { ["bakiye >"] = 0, ["sonraki_odeme <="] = bugun },
            "tumu" => new Kosul { ["durum !="] = "kapali" },
            _ => new Kosul { ["bakiye >"] = 0 },
        };
        // At most 500 customers; the full list is ordered by name, and every debt tab shows the
        // largest balance first.
        var musteriler = app.Listele("musteri", kosul, sekme == "tumu" ? "ad_soyad ASC" : "bakiye DESC", 500);
        var satirlar = musteriler.Select(r =>
        {
            // Days since the oldest open debt; null when the customer has no such date, which
            // leaves the age cell empty.
            int? gun = r.Bos("en_eski_borc_tarihi") ? null : Tr.GunFarki(r.Metin("en_eski_borc_tarihi"), bugun);
            decimal limit = r.Ondalik("kredi_limiti");
            // Limit usage in percent, e.g. balance 900 and limit 1000 gives 90, shown as a yellow
            // badge (over 80, not over 100). A zero limit yields null and the cell reads
            // "limitsiz".
            decimal? kullanim = limit > 0 ? r.Ondalik("bakiye") / limit * 100 : null;
            // A null result means no WhatsApp button is added for this row.
            var wa = Rk.WaHatirlatma(app, r);
            // The id is copied into a local so the button lambdas below capture this row's id.
            long rid = r.Id;
            var ad = new WrapPanel();
            ad.Children.Add(Ui.Yazi(r.Metin("ad_soyad"), false, 12.8, true));
            // Only non-active customers get a status badge next to the name.
            if (r.Metin("durum") != "aktif") RkArayuz.Ekle(ad, RkArayuz.SecimRozeti(app, "musteri", "durum", r["durum"]));
            if (r.Bos("kvkk_onay_tarihi")) { var pr = Ui.Rozet("KVKK?", "gri", false); pr.ToolTip = "KVKK onay tarihi yok"; RkArayuz.Ekle(ad, pr); }
            // The name text is always child 0 because it is added first, so only it gets the
            // spacing margin.
            if (ad.Children[0] is FrameworkElement afe) afe.Margin = new Thickness(0, 3, 10, 3);

            object? odeme = null;
            if (!r.Bos("sonraki_odeme"))
            {
                // The sign of the comparison picks the display: negative is a bold date in the
                // danger brush, zero is an orange "Bugün" badge, positive is the plain date.
                var fark = Rk.Kiyasla(r.Metin("sonraki_odeme"), bugun);
                odeme = fark < 0 ? RkArayuz.Kalin(Tr.TarihBicim(r["sonraki_odeme"]), "DangerBrush")
                    : fark == 0 ? Ui.Rozet("Bugün", "turuncu")
                    : Tr.TarihBicim(r["sonraki_odeme"]);
            }
            var islem = new StackPanel { Orientation = Orientation.Horizontal };
            // Navigating with the row id and the current tab opens the focus panel above the list
            // while keeping the same filter.
            islem.Children.Add(Ui.Buton("Tahsilat", "ikincil", "para", () => RkArayuz.Git(b, new { id = rid, sekme })));
            if (wa is not null)
            {
                var hatirlatButon = Ui.SimgeButon("whatsapp", "WhatsApp ile hatırlat", () => Ileti.Baglanti(wa));
                hatirlatButon.Margin = new Thickness(6, 0, 0, 0);
                islem.Children.Add(hatirlatButon);
            }
            var ekstreButon = Ui.SimgeButon("yazdir", "Ekstre", () => Gezgin.Yazdir("musteri", rid, "veresiye-ekstresi"));
            ekstreButon.Margin = new Thickness(6, 0, 0, 0);
            islem.Children.Add(ekstreButon);
            // Eight cells in the same order as the eight columns defined for the table. Age badge
            // thresholds: 95 days is red, 75 orange, 31 yellow, 30 or less gray.
            return new object?[]
            {
                ad, Tr.TelefonBicim(r.Metin("telefon")), RkArayuz.Kalin(Tr.ParaBicim(r["bakiye"])),
                kullanim is not null ? Ui.Rozet($"%{Tr.SayiKisa(kullanim.Value)} / {Tr.ParaBicim(limit)}", kullanim > 100 ? "kirmizi" : kullanim > 80 ? "sari" : "gri") : Ui.Yazi("limitsiz", gri: true),
                gun is not null ? Ui.Rozet($"{gun} gün", gun > 90 ? "kirmizi" : gun > 60 ? "turuncu" : gun > 30 ? "sari" : "gri") : null,
                odeme, r.Bos("son_tahsilat") ? "—" : Tr.TarihBicim(r["son_tahsilat"]), islem,
            };
        }).ToList();

        var filtre = RkArayuz.SekmeCubugu([("borclular", $"Borçlular ({borcluSayisi})"), ("geciken", "60 gün+ gecikenler"),
            ("limit", "Limit aşan / donmuş"), ("odeme", "Ödeme günü gelen"), ("tumu", "Tüm müşteriler")], sekme, yeni => RkArayuz.Git(b, new { sekme = yeni }));
        // The row click indexes musteriler directly, which relies on satirlar having the same
        // count and order as musteriler.
        var tablo = Ui.Tablo([new("Müşteri", false, "*", 160, true), new("Telefon"), new("Borç", true),
            new("Limit kullanımı"), new("En eski borç"), new("Ödeme tarihi"), new("Son tahsilat"), new(string.Empty)],
            satirlar, satirTiklama: i => RkArayuz.Git(b, new { id = musteriler[i].Id, sekme }), bos: "Bu listede müşteri yok.");

        pano.Children.Add(Ui.Dikey(10, filtre, Ui.Kart(tablo)));
        pano.Children.Add(Ui.Yazi("Tahsilat en eski borçtan başlayarak düşülür (FIFO). WhatsApp hatırlatması yalnızca borç hatırlatma izni olan müşterilerde, " +
            "bilgilendirme amaçlı hazır mesajla açılır; kampanya iletileri için ayrıca İYS onayı gerekir.", true, 12, false, true));

        var sayfa = new SayfaIcerigi(pano)
        {
            Aksiyonlar = { Ui.Buton("Yaşlandırma raporu", "hayalet", "saat", () => Gezgin.Rapor("veresiye-yaslandirma")) },
        };
        // The "new customer" action is only offered when the user has write permission on musteri.
        if (app.Kimlik.Izin("musteri", "yaz")) sayfa.Aksiyonlar.Add(Ui.Buton("Yeni müşteri", "ana", "ekle", () => Gezgin.YeniKayit("musteri")));
        return sayfa;
    }

    /// <summary>Ödeme ekranından ya da müşteri kartından gelindiğinde: o müşterinin özeti, hızlı FIFO tahsilat formu ve ekstresi.</summary>
    private static UIElement OdakMusteri(Uygulama app, SayfaBaglami b, Kayit m, string sekme, ContentControl hata)
    {
        var bugun = Tr.Bugun();
        var mid = m.Id;
        // Latest 12 movements, newest first; id DESC orders movements with the same timestamp.
        var hareketler = app.Listele("veresiye_hareket", new() { ["musteri_id"] = mid }, "tarih_saat DESC, id DESC", 12);
        var satirlar = hareketler.Select(vh => new object?[]
        {
            Tr.TarihSaatBicim(vh["tarih_saat"]), vh.Metin("belge_no"), RkArayuz.SecimRozeti(app, "veresiye_hareket", "tur", vh["tur"]),
            Tr.Kisalt(vh.Metin("aciklama")),
            vh.Ondalik("borc") > 0 ? Tr.ParaBicim(vh["borc"]) : null,
            vh.Ondalik("alacak") > 0 ? Tr.ParaBicim(vh["alacak"]) : null,
            vh.Ondalik("kapanmamis_tutar") > 0 ? RkArayuz.Kalin(Tr.ParaBicim(vh["kapanmamis_tutar"]), "DangerBrush") : null,
        }).ToList();
        var wa = Rk.WaHatirlatma(app, m);
        var makbuz = RkArayuz.Id(b, "makbuz");
        // The amount field is prefilled with the current balance when it is positive, otherwise
        // left empty.
        var tutar = Ui.Metin("Tahsilat tutarı", m.Ondalik("bakiye") > 0 ? RkArayuz.SayiMetni(m["bakiye"]) : null);
        tutar.Kutu.TextAlignment = TextAlignment.Right;
        var sekil = Ui.Secim("Ödeme şekli", [new("nakit", "Nakit (kasaya)"), new("kart", "Kart"), new("havale", "Havale / EFT")], "nakit");
        var aciklama = Ui.Metin("Açıklama", null, "Veresiye tahsilatı");
        // Pressing Enter in the amount box saves the collection; marking the event handled stops
        // further handling of that key.
        tutar.Kutu.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            TahsilatKaydet();
        };
        // Shared by the Enter key and the save button; hid carries the new movement id out of the
        // lambda for the navigation below.
        void TahsilatKaydet()
        {
            long hid = 0;
            // When Dene reports failure, the method returns without notifying or navigating, so
            // the form keeps its values.
            if (!RkArayuz.Dene(app, () =>
            {
                // Text that does not parse becomes 0 and is rejected by the check below, as is any
                // negative amount.
                var tahsilatTutari = Tr.SayiCoz(tutar.Deger).GetValueOrDefault();
                if (tahsilatTutari <= 0) throw new Hata("Tahsilat tutarını girin.");
                // Only the three known payment methods are stored; anything else is saved as
                // "nakit".
                var odemeSekli = sekil.SeciliDeger is "nakit" or "kart" or "havale" ? sekil.SeciliDeger! : "nakit";
                // Only the movement row is written here; the remaining balance is not computed in
                // this method but re-read from the customer row after saving.
                hid = app.Kaydet("veresiye_hareket", new Kayit
                {
                    ["musteri_id"] = mid, ["tarih_saat"] = Tr.Simdi(), ["tur"] = "tahsilat", ["tutar"] = tahsilatTutari,
                    ["odeme_sekli"] = odemeSekli, ["aciklama"] = Rk.BosaNull(aciklama.Deger) ?? "Veresiye tahsilatı",
                }, Secenek: KaydetSecenek.SessizSecenek);
            }, hata)) return;
            var g = app.Bul("musteri", mid);
            // The amount is parsed again from the text box for the message; if the customer row is
            // not found, the remaining balance shows as 0.
            app.Bildir("basari", $"Tahsilat kaydedildi: {Tr.ParaBicim(Tr.SayiCoz(tutar.Deger).GetValueOrDefault())}. Kalan borç: {Tr.ParaBicim(g?["bakiye"] ?? 0m)}. Makbuz için \"Tahsilat makbuzu\" düğmesini kullanın.");
            // Rebuilding with makbuz = hid makes the receipt button appear for the movement just
            // saved.
            RkArayuz.Git(b, new { id = mid, makbuz = hid, sekme });
        }
        var yas = Rk.VeresiyeYaslandirma(app, mid);
        var baslik = new WrapPanel();
        RkArayuz.Ekle(baslik, Ui.Yazi(m.Metin("ad_soyad"), kalin: true));
        if (!m.Bos("telefon")) RkArayuz.Ekle(baslik, Ui.Yazi(Tr.TelefonBicim(m.Metin("telefon")), gri: true));
        RkArayuz.Ekle(baslik, RkArayuz.SecimRozeti(app, "musteri", "durum", m["durum"]));
        var borcRenk = m.Ondalik("bakiye") > 0 ? "DangerBrush" : null;
        var parcalar = new List<(string, bool)> { ("Borç ", false), (Tr.ParaBicim(m["bakiye"]), true) };
        parcalar.Add((m.Ondalik("kredi_limiti") > 0 ? $" · limit {Tr.ParaBicim(m["kredi_limiti"])}" : " · limitsiz", false));
        if (!m.Bos("en_eski_borc_tarihi"))
            parcalar.Add(($" · en eski açık borç {Tr.TarihBicim(m["en_eski_borc_tarihi"])} ({Tr.GunFarki(m.Metin("en_eski_borc_tarihi"), bugun)} gün)", false));
        if (!m.Bos("sonraki_odeme"))
        {
            parcalar.Add((" · ödeme tarihi ", false));
            parcalar.Add((Tr.TarihBicim(m["sonraki_odeme"]), true));
        }
        var ozet = RkArayuz.Paragraf(parcalar.ToArray());
        // Index 1 is the formatted balance because it is the second entry in parcalar; it is
        // coloured only when the balance is positive.
        if (borcRenk is not null && ozet.Inlines.ElementAtOrDefault(1) is Run borcRun) borcRun.SetResourceReference(TextElement.ForegroundProperty, borcRenk);
        var odak = Ui.Dikey(6, baslik, ozet, RkArayuz.YaslandirmaSatiri(yas));
        // Explains why no WhatsApp button appears when the customer has no reminder permission.
        if (!m.Bool("hatirlatma_izni")) odak.Children.Add(Ui.Yazi("Bu müşteriden borç hatırlatma mesajı izni alınmamış; WhatsApp düğmesi gösterilmez.", true, 12, false, true));
        var eylem = new WrapPanel();
        RkArayuz.Ekle(eylem, Ui.Buton("Tahsilatı kaydet", "basari", "para", TahsilatKaydet));
        RkArayuz.Ekle(eylem, Ui.Buton("Ekstre", "ikincil", "yazdir", () => Gezgin.Yazdir("musteri", mid, "veresiye-ekstresi")));
        // The receipt button exists only after a save, when the navigation carried a nonzero
        // makbuz.
        if (makbuz != 0) RkArayuz.Ekle(eylem, Ui.Buton("Tahsilat makbuzu", "ikincil", "fis", () => Gezgin.Yazdir("veresiye_hareket", makbuz, "tahsilat-makbuzu")));
        if (wa is not null) RkArayuz.Ekle(eylem, Ui.Buton("WhatsApp ile hatırlat", "basari", "whatsapp", () => Ileti.Baglanti(wa)));
        RkArayuz.Ekle(eylem, Ui.Buton("Müşteri kartı", "hayalet", "kullanici", () => Gezgin.Ac("musteri", mid)));
        var form = Ui.Form((tutar, AlanGenisligi.UcteBir), (sekil, AlanGenisligi.UcteBir), (aciklama, AlanGenisligi.UcteBir));
        // "Listeye dön" navigates with only the tab, dropping id so the focus panel disappears; a
        // movement row click opens hareketler[i], matching the satirlar order.
        return Ui.Dikey(16, Ui.Kart(Ui.Dikey(14, odak, form, eylem), $"Tahsilat — {m.Metin("ad_soyad")}", Ui.Buton("Listeye dön", "hayalet", "geri", () => RkArayuz.Git(b, new { sekme }))),
            Ui.Kart(Ui.Tablo([new("Tarih"), new("Belge"), new("Hareket"), new("Açıklama", false, "*", 0, true), new("Borç", true), new("Alacak", true), new("Açık kalan", true)],
                satirlar, satirTiklama: i => Gezgin.Ac("veresiye_hareket", hareketler[i].Id), bos: "Hareket yok."), "Son hareketler"));
    }
}

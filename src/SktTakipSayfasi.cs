/*
 * Builds a page for tracking batches in the parti_skt table that have an expiry date, and for
 * acting on them. It shows summary counters, a tabbed list sorted by expiry, and an optional
 * detail panel for one batch with discount and write-off forms. Ciz reads the tab and the focused
 * id from the page context and queries counts and rows. It hands OdakParti its Islem callback,
 * which re-checks write permission, runs the change, announces it and navigates to a target view.
 * IndirimEtiketi gathers discounted batches and turns them into a printable label PDF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket
{
    /// <summary>Satışta Parti / SKT Takip + İndirim — süt ve bayatlayabilir ürünlerin FEFO ile satışı,
    /// son tarih indirimleri ve tarihi geçmiş ürünlerin imhası.</summary>
    public static class SktTakipSayfasi
    {
        /// <summary>
        /// Used only when formatting the discount percentage on labels, so the digits do not depend
        /// on the user's culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Accepted tab keys; any other or missing "sekme" value falls back to "yaklasan".
        /// </summary>
        static readonly string[] Sekmeler = new[] { "gecen", "yaklasan", "indirimde", "tumu" };

        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            string bugun = Tr.Bugun();
            string sekme = Sekmeler.Contains(b.Al("sekme")) ? b.Al("sekme") : "yaklasan";
            long odakId = RkArayuz.Id(b, "id");
            // Read once to decide which buttons appear; Islem checks the same permission again
            // when an action actually runs.
            bool yaz = app.Kimlik.Izin("parti_skt", "yaz");
            var hata = RkArayuz.HataAlani();
            // Per-render product cache keyed by id. A null lookup result is stored too, so a
            // missing product is also fetched only once.
            var urunOnbellek = new Dictionary<long, Kayit>();
            Kayit Urun(long id)
            {
                if (!urunOnbellek.TryGetValue(id, out var x)) urunOnbellek[id] = x = app.Bul("urun", id);
                return x;
            }
            // Shared action runner. It runs islem inside RkArayuz.Dene, reporting errors into the
            // hata area. Only when that succeeds does it broadcast the change, show islem's
            // returned text as a success notice and navigate with the donus route values.
            void Islem(Func<string> islem, object donus)
            {
                string mesaj = "";
                if (!RkArayuz.Dene(app, () =>
                {
                    if (!app.Kimlik.Izin("parti_skt", "yaz")) throw new Hata("Parti üzerinde işlem yetkiniz yok.");
                    mesaj = islem();
                }, hata)) return;
                KayitIslemleri.Duyur("parti_skt", 0);
                app.Bildir("basari", mesaj);
                RkArayuz.Git(b, donus);
            }
            void Git(string k) => RkArayuz.Git(b, new { sekme = k });

            // Base filter for sellable stock: remaining quantity above zero and status satista or
            // indirimde. It is combined with extra conditions via + below.
            var st = new Kosul { ["kalan_miktar >"] = 0, ["durum"] = new[] { "satista", "indirimde" } };

            // Expired means skt strictly before today, so a batch dated today is not counted here.
            int gecenSayi = app.Say("parti_skt", st + new Kosul { ["skt <"] = bugun });
            decimal gecenDeger = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`kalan_miktar` * COALESCE(`birim_maliyet`,0)),0) FROM `parti_skt` WHERE `kalan_miktar` > 0 AND `durum` IN ('satista','indirimde') AND `skt` < ?", bugun);
            // Both bounds are inclusive, so today and the seventh day after it both count.
            int yaklasanSayi = app.Say("parti_skt", st + new Kosul { ["skt >="] = bugun, ["skt <="] = Tr.TarihEkle(bugun, 7, "day") });
            // Counts discounted batches without the skt filter, so expired discounted batches are
            // included.
            int indirimSayi = app.Say("parti_skt", new Kosul { ["durum"] = "indirimde", ["kalan_miktar >"] = 0 });
            // Sums write-off movements from this module since the start of the month and negates
            // the total. The card turns red only when the negated value is above zero.
            decimal buAyFire = -app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`miktar` * COALESCE(`birim_maliyet`,0)),0) FROM `stok_hareket` WHERE `tur` = 'fire' AND `kaynak_tur` = 'parti_skt' AND `tarih_saat` >= ?", Tr.AyBasi() + " 00:00:00");

            var sayfa = Ui.Dikey(16);
            // Four cards in four columns. The first three switch tabs on click; the write-off card
            // has no click action.
            sayfa.Children.Add(Ui.Izgara(new[]
            {
                Ui.Istatistik("Tarihi geçen parti", Tr.SayiBicim(gecenSayi), "uyari", gecenSayi > 0 ? "kirmizi" : "gri",
                    "Maliyet " + Tr.ParaBicim(gecenDeger), () => Git("gecen")),
                Ui.Istatistik("7 gün içinde dolacak", Tr.SayiBicim(yaklasanSayi), "takvim", yaklasanSayi > 0 ? "turuncu" : "gri",
                    null, () => Git("yaklasan")),
                Ui.Istatistik("İndirimdeki parti", Tr.SayiBicim(indirimSayi), "etiket", "mor",
                    null, () => Git("indirimde")),
                Ui.Istatistik("Bu ay imha / fire", Tr.ParaBicim(buAyFire), "sil", buAyFire > 0 ? "kirmizi" : "gri", "maliyet bedeli")
            }, 4));
            sayfa.Children.Add(hata);

            // An id of 0 means no batch is focused; an id whose record is not found simply shows
            // no panel.
            if (odakId != 0)
            {
                var o = app.Bul("parti_skt", odakId);
                if (o != null) sayfa.Children.Add(OdakParti(app, b, o, Urun(o.Tam("urun_id")), sekme, yaz,
                    Islem));
            }

            Kosul ek;
            switch (sekme)
            {
                case "gecen": ek = st + new Kosul { ["skt <"] = bugun }; break;
                case "indirimde": ek = new Kosul { ["durum"] = "indirimde", ["kalan_miktar >"] = 0 }; break;
                case "tumu": ek = st.Kopya(); break;
                default: ek = st + new Kosul { ["skt <="] = Tr.TarihEkle(bugun, 14, "day") }; break;
            }
            var partiler = new List<Kayit>();
            var satirlar = new List<object[]>();
            // At most 300 rows, earliest expiry first, with the id breaking ties.
            foreach (var p in app.Listele("parti_skt", ek, "skt ASC, id ASC", 300))
            {
                long pid = p.Id;
                var u = Urun(p.Tam("urun_id"));
                // Batches whose product cannot be found are dropped from both lists, keeping
                // partiler aligned with satirlar by index.
                if (u == null) continue;
                // A negative gun is treated as past expiry throughout; for example, -2 shows "2
                // gün geçti".
                int gun = Tr.GunFarki(bugun, p.Metin("skt"));
                var kural = Rk.UrunKural(app, u);
                var indirimOnerisi = Rk.SktIndirim(app, p, u);
                bool tett = p.Metin("tarih_tipi") == "tett";
                // Cell priority: an already discounted batch shows its price; otherwise a
                // suggestion, if any; otherwise an expired batch gets "indirimle satılabilir"
                // (TETT) or "imha edilmeli" (SKT); otherwise a dash.
                object durumHucre = p.Metin("durum") == "indirimde"
                    ? (object)Ui.Rozet("İndirimde " + Tr.ParaBicim(p["indirimli_fiyat"]), "mor", true)
                    : indirimOnerisi != null
                        ? RkArayuz.Cubuk(Ui.Yazi("%" + Tr.SayiKisa(indirimOnerisi.Oran) + " → " + Tr.ParaBicim(indirimOnerisi.Fiyat), false, 13d, false, false),
                            indirimOnerisi.Zararina ? Ui.Rozet("zararına", "kirmizi", true) : null)
                        : gun < 0 ? (object)Ui.Rozet(tett ? "indirimle satılabilir" : "imha edilmeli", tett ? "sari" : "kirmizi", true)
                        : Ui.Yazi("—", true, 13d, false, false);
                partiler.Add(p);
                // Cost column is remaining quantity × unit cost. Badge colour runs red (past),
                // orange (0–3 days), yellow (up to the product's SktUyariGun), grey beyond that.
                // For example, gun = 5 with a warning period of 7 gives yellow.
                satirlar.Add(new object[]
                {
                    RkArayuz.IkiSatir(u.Metin("ad"), p.Metin("kod") + (p.Bos("parti_no") ? "" : " · lot " + p.Metin("parti_no"))
                        + (u.Bos("raf_yeri") ? "" : " · raf " + u.Metin("raf_yeri")), true),
                    (tett ? "TETT " : "SKT ") + Tr.TarihBicim(p["skt"]),
                    Ui.Rozet(gun < 0 ? Math.Abs(gun) + " gün geçti" : gun == 0 ? "bugün" : gun + " gün",
                        gun < 0 ? "kirmizi" : gun <= 3 ? "turuncu" : gun <= kural.SktUyariGun ? "sari" : "gri", true),
                    Tr.SayiKisa(p["kalan_miktar"], 3),
                    Tr.ParaBicim(p.Ondalik("kalan_miktar") * p.Ondalik("birim_maliyet")),
                    durumHucre,
                    Ui.Buton(gun < 0 && !tett ? "İmha" : "İşlem", "ikincil", gun < 0 ? "sil" : "etiket", () =>
                        RkArayuz.Git(b, new { id = pid, sekme }))
                });
            }

            // Only the expired tab label carries a count, taken from the counter computed above.
            var sekmeCubugu = RkArayuz.SekmeCubugu(new[]
            {
                ("gecen", "Tarihi geçen (" + gecenSayi + ")"), ("yaklasan", "14 gün içinde"),
                ("indirimde", "İndirimde"), ("tumu", "Tüm satılabilir partiler")
            }, sekme, k => Git(k));
            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Ürün / parti", false, "*", 200, true), new TabloSutunu("Tarih"), new TabloSutunu("Kalan süre"),
                new TabloSutunu("Kalan", true), new TabloSutunu("Maliyet", true),
                new TabloSutunu("İndirim önerisi"), new TabloSutunu("")
            }, satirlar, null, i => RkArayuz.Git(b, new { id = partiler[i].Id, sekme }), "Bu listede parti yok.");
            sayfa.Children.Add(Ui.Dikey(10, sekmeCubugu, Ui.Kart(tablo)));
            // Shows the configured discount percentages, falling back to 20 and 40 when the
            // settings are absent.
            sayfa.Children.Add(Ui.Yazi("Satışta stok, SKT'si en yakın partiden düşer (FEFO). Öneri: uyarı süresi içinde %"
                + Tr.SayiKisa(app.SektorAyarOndalik("skt_indirim_7", 20)) + ", son 3 günde %"
                + Tr.SayiKisa(app.SektorAyarOndalik("skt_indirim_3", 40))
                + " indirim (Ayarlar sayfasından değiştirilebilir). SKT geçen ürün satılamaz; TETT geçen ürün satılabilir.",
                true, 12d, false, true));

            var sayfaIcerigi = new SayfaIcerigi(sayfa);
            // Passing 0 prints labels for every discounted batch, not for a single one.
            sayfaIcerigi.Aksiyonlar.Add(Ui.Buton("İndirim etiketlerini bas", "ikincil", "yazdir", () => IndirimEtiketi(app, b, 0)));
            if (yaz) sayfaIcerigi.Aksiyonlar.Add(Ui.Buton("Mevcut stoğa parti tanımla", "ana", "ekle", () =>
            {
                // The page reloads only when the new-record dialog returns a record.
                if (Gezgin.YeniKayit("parti_skt") != null) b.Yenile();
            }));
            return sayfaIcerigi;
        }

        /// <summary>
        /// Builds the detail panel for one batch. u may be null when the product is missing.
        /// calistir is Ciz's Islem, so every change made here goes through the same permission
        /// check, notice and navigation.
        /// </summary>
        static UIElement OdakParti(Uygulama app, SayfaBaglami b, Kayit p, Kayit u, string sekme, bool yazabilir,
            Action<Func<string>, object> calistir)
        {
            long pid = p.Id, urunId = p.Tam("urun_id");
            int gun = Tr.GunFarki(Tr.Bugun(), p.Metin("skt"));
            // With no product there is no suggestion, and the discount form then starts empty.
            var onerilen = u == null ? null : Rk.SktIndirim(app, p, u);
            bool tett = p.Metin("tarih_tipi") == "tett";
            string tarihEtiket = tett ? "TETT" : "SKT";
            bool indirimde = p.Metin("durum") == "indirimde";

            var detay = Ui.TanimListesi(new[]
            {
                new KeyValuePair<string, object>("Ürün", u == null ? (object)"—" : RkArayuz.Cubuk(Ui.Baglanti(u.Metin("ad"), () => Gezgin.Ac("urun", urunId)),
                    Ui.Yazi("· " + Tr.ParaBicim(u["satis_fiyati"]), false, 13d, false, false))),
                new KeyValuePair<string, object>("Parti", RkArayuz.Cubuk(Ui.Baglanti(p.Metin("kod"), () => Gezgin.Ac("parti_skt", pid)),
                    p.Bos("parti_no") ? null : Ui.Yazi("· lot " + p.Metin("parti_no"), false, 13d, false, false))),
                new KeyValuePair<string, object>(tarihEtiket, RkArayuz.Cubuk(Ui.Yazi(Tr.TarihBicim(p["skt"]), false, 13d, false, false),
                    Ui.Rozet(gun < 0 ? Math.Abs(gun) + " gün geçti" : gun == 0 ? "bugün" : gun + " gün kaldı",
                        gun < 0 ? "kirmizi" : gun <= 3 ? "turuncu" : "sari", true))),
                new KeyValuePair<string, object>("Kalan",
                    Tr.SayiKisa(p["kalan_miktar"], 3) + " / " + Tr.SayiKisa(p["giris_miktar"], 3)
                    + " · maliyet " + Tr.ParaBicim(p.Ondalik("kalan_miktar") * p.Ondalik("birim_maliyet"))),
                new KeyValuePair<string, object>("Durum", RkArayuz.Cubuk(RkArayuz.SecimRozeti(app, "parti_skt", "durum", p["durum"]),
                    indirimde ? Ui.Yazi(Tr.ParaBicim(p["indirimli_fiyat"]), false, 13d, true, false) : null))
            }, 2);
            var gövde = Ui.Dikey(12);
            // Expired SKT stock gets an error banner whose last words depend on the
            // skt_satis_engeli setting (default true). Other expired batches get the softer TETT
            // warning.
            if (gun < 0 && !tett && p.Ondalik("kalan_miktar") > 0)
                gövde.Children.Add(Ui.Uyari("Son tüketim tarihi geçmiş ürün satılamaz (5996 sayılı Kanun). Ürünü raftan kaldırın ve imha / fire kaydı yapın; kasada bu partiden satış "
                    + (app.SektorAyarBool("skt_satis_engeli", true) ? "engellenir." : "yalnızca uyarı verir."), "hata"));
            else if (gun < 0) gövde.Children.Add(Ui.Uyari("TETT (tavsiye edilen tüketim tarihi) geçmiş: ürün satılabilir, ancak indirimli ve ayrı bir rafta sunulması önerilir.", "uyari"));
            gövde.Children.Add(detay);
            var icerik = Ui.Dikey(16, Ui.Kart(gövde, "Parti — " + (u?.Metin("ad") ?? p.Metin("kod")),
                Ui.Buton("Listeye dön", "hayalet", "geri", () => RkArayuz.Git(b, new { sekme }))));

            // Forms are shown only with write permission, stock left and a sellable status.
            bool duzenle = yazabilir && p.Ondalik("kalan_miktar") > 0 && (p.Metin("durum") == "satista" || p.Metin("durum") == "indirimde");
            if (duzenle)
            {
                // The discount form is hidden for expired SKT batches; expired TETT batches can
                // still be discounted.
                if (gun >= 0 || tett)
                {
                    // İndirime al
                    decimal onerilenFiyat = indirimde ? p.Ondalik("indirimli_fiyat") : (onerilen?.Fiyat ?? 0m);
                    var fiyat = Ui.Metin("İndirimli satış fiyatı (KDV dahil)", onerilenFiyat > 0 ? RkArayuz.SayiMetni(onerilenFiyat, 2) : null);
                    fiyat.Kutu.TextAlignment = TextAlignment.Right;
                    UIElement oneri = onerilen == null
                        ? Ui.Yazi("Parti henüz uyarı süresinde değil; isterseniz yine de indirim uygulayabilirsiniz.", true, 12d, false, true)
                        : RkArayuz.Cubuk(Ui.ZenginYazi("Öneri: %" + Tr.SayiKisa(onerilen.Oran) + " indirim → ", (Tr.ParaBicim(onerilen.Fiyat), true)),
                            onerilen.Zararina ? Ui.Rozet("maliyetin altında", "kirmizi", true) : null);
                    var butonlar = RkArayuz.Cubuk(
                        Ui.Buton(indirimde ? "Fiyatı güncelle" : "İndirimi uygula", "ana", "etiket", () =>
                            calistir(() =>
                            {
                                // Input that cannot be parsed is passed on as 0.
                                decimal f = Tr.SayiCoz(fiyat.Deger) ?? 0m;
                                Rk.PartiIndirim(app, pid, f);
                                return "Parti indirime alındı (" + Tr.ParaBicim(f) + "). İndirim etiketini basıp rafa koyun; kasada bu partiden satış indirimli fiyatla yapılır.";
                            }, new { id = pid, sekme = "indirimde" })),
                        indirimde ? Ui.Buton("İndirim etiketi", "ikincil", "yazdir", () => IndirimEtiketi(app, b, pid)) : null,
                        indirimde ? Ui.Buton("İndirimi kaldır", "hayalet", "geri", () =>
                            calistir(() =>
                            {
                                // Returns the batch to normal sale by resetting its status and
                                // clearing the discounted price together.
                                Rk.Sistem(() => app.Kaydet("parti_skt", new Kayit { ["durum"] = "satista", ["indirimli_fiyat"] = null }, pid, null));
                                return "Parti yeniden normal fiyatla satışta.";
                            }, new { id = pid, sekme })) : null);
                    icerik.Children.Add(Ui.Kart(Ui.Dikey(12, oneri, Ui.Form((fiyat, AlanGenisligi.Yarim)), butonlar), "İndirime al"));
                }
                // Defaults to writing off the whole remaining quantity.
                var miktar = Ui.Metin("Miktar", RkArayuz.SayiMetni(p["kalan_miktar"], 3));
                miktar.Kutu.TextAlignment = TextAlignment.Right;
                // When expired, the reason is prefilled as "SKT geçti" or "TETT geçti" to match
                // the date type.
                var neden = Ui.Metin("Neden", gun < 0 ? tarihEtiket + " geçti" : null, "ör. SKT geçti, ambalaj hasarlı, soğuk zincir kırıldı");
                var imha = Ui.Buton("Stoktan düş ve kaydet", "tehlike", "sil", () =>
                {
                    // Nothing runs unless the user confirms the dialog.
                    if (!Ileti.Sor("Bu miktar stoktan düşülüp imha / fire olarak kaydedilecek. Onaylıyor musunuz?", "İmha / fire kaydı", "Kaydet", "Vazgeç")) return;
                    calistir(() =>
                    {
                        string nedenMetni = neden.Deger.Trim();
                        // A blank reason becomes "SKT geçti"; the text is cut to 200 characters.
                        // The parsed quantity is passed as is, even when parsing fails.
                        Rk.PartiImha(app, pid, Tr.SayiCoz(miktar.Deger), Tr.AltMetin(nedenMetni.Length > 0 ? nedenMetni : "SKT geçti", 0, 200), null);
                        return "İmha / fire kaydedildi ve stoktan düşüldü. Tutanağı yazdırıp imzalatın.";
                    }, new { id = pid, sekme });
                });
                icerik.Children.Add(Ui.Kart(Ui.Dikey(12,
                    Ui.Form((miktar, AlanGenisligi.UcteBir), (neden, AlanGenisligi.UcteIki)),
                    RkArayuz.Cubuk(imha)), "İmha / fire kaydı"));
            }
            // The certificate button appears whenever anything has been written off, even when the
            // batch is no longer editable.
            if (p.Ondalik("imha_miktari") > 0)
                icerik.Children.Add(RkArayuz.Cubuk(Ui.Buton("İmha tutanağı", "ikincil", "yazdir", () => Gezgin.Yazdir("parti_skt", pid, "imha-tutanagi")),
                    Ui.Yazi("İmha edilen: " + Tr.SayiKisa(p["imha_miktari"], 3) + " · " + Tr.TarihBicim(p["imha_tarihi"]) + " · " + p.Metin("imha_nedeni"), true, 12d, false, true)));
            return icerik;
        }

        /// <summary>Tekli parti için ya da tüm indirimdeki partilerden SKT indirim etiketi basar.</summary>
        static void IndirimEtiketi(Uygulama app, SayfaBaglami b, long partiId)
        {
            // For a single id, the batch is used only if it is still discounted; otherwise the
            // list is empty. With 0, up to 200 discounted batches with stock are taken in expiry
            // order.
            List<Kayit> partiler = partiId != 0
                ? (app.Bul("parti_skt", partiId) is { } tek && tek.Metin("durum") == "indirimde" ? new List<Kayit> { tek } : new List<Kayit>())
                : app.Listele("parti_skt", new Kosul { ["durum"] = "indirimde", ["kalan_miktar >"] = 0 }, "skt ASC", 200);
            var etiketler = new List<RkBaski.Etiket>();
            foreach (var p in partiler)
            {
                var u = app.Bul("urun", p.Tam("urun_id"));
                if (u == null) continue;
                // With a sale price of 50 and a discounted price of 35, the value given to Rk.Y is
                // (1 − 35/50) × 100 = 30, shown as "%30 indirim". A sale price of zero or below
                // gives 0 and the suffix is left out.
                decimal oran = u.Ondalik("satis_fiyati") > 0 ? Rk.Y((1m - p.Ondalik("indirimli_fiyat") / u.Ondalik("satis_fiyati")) * 100m, 0) : 0;
                etiketler.Add(new RkBaski.Etiket(u, new RkBaski.EtiketIndirimi(p.Ondalik("indirimli_fiyat"),
                    (p.Metin("tarih_tipi") == "tett" ? "TETT " : "SKT ") + Tr.TarihBicim(p["skt"]) + (oran > 0 ? " · %" + oran.ToString("0", Inv) + " indirim" : ""))));
            }
            // With no labels to print, the user is warned and sent to the discounted tab instead
            // of getting an empty PDF.
            if (etiketler.Count == 0)
            {
                app.Bildir("uyari", "İndirimde parti yok; önce partiyi indirime alın.");
                RkArayuz.Git(b, new { sekme = "indirimde" });
                return;
            }
            // The saved file name includes today's date.
            RkBaski.KaydetVeAc(app, RkBaski.EtiketPdf(etiketler, "3x8", "SKT indirim etiketleri"), "SKT indirim etiketleri " + Tr.Bugun());
        }
    }
}

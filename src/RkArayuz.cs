/*
 * Builds the WPF sections, cards and small widgets that detail pages and the dashboard show for
 * products, credit customers, sale receipts, purchase invoices, suppliers, stock movements and
 * cash days. Each builder reads fields from a Kayit record or runs SQL through app.Db, derives
 * figures such as sales pace, margin, debt age or day totals, and composes Ui helpers into a
 * section. Buttons and links capture record ids in locals and hand them to Gezgin for navigation
 * or printing. Shared helpers like Ekle, IkiSatir, MiniIstatistik, OdemeDagilimi and BarkodGorseli
 * are reused across the builders. Dene, Git, Id and KayitId wrap actions and page parameters for
 * the calling pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket {
    /// <summary>Ürün, müşteri, satış, fatura ve tedarikçi detaylarının bölümleri.</summary>
    public static class RkArayuz {
        // ------------------------------------------------------------------
        // Ürün
        // ------------------------------------------------------------------
        public static System.Windows.UIElement UrunDetay(Kayit u, Uygulama app) {
            // The product section reads its figures from u, queries stock movements through db,
            // and asks Rk for the product's pricing rules and suggested price.
            Db db = app.Db;
            // The rule object supplies the target margin (Marj), the rounding key, whether expiry
            // dates are tracked (Skt) and the warning window in days (SktUyariGun), all used
            // further down.
            var kural = Rk.UrunKural(app, u);
            // Sale and sale-return movement quantities of the last 28 days are summed and negated,
            // so a net outflow becomes a positive figure; Math.Max turns a net inflow into 0.
            // Example: movements of -30 and +2 give a sum of -28, which becomes 28 units sold.
            decimal satis28 = Math.Max(0, -db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `urun_id` = ? AND `tur` IN ('satis','satis_iade') AND `tarih_saat` >= ?", u.Id, Rk.AnEkle(-28)));
            // The divisor is always 28, even for a product stocked for fewer days. Example: 28
            // units sold gives 1 unit per day; 7 units gives 0.25.
            decimal gunluk = satis28 / 28;
            // Days of cover is the stock divided by the daily pace, and stays null when nothing
            // sold, so the stock card then shows no subtitle. Example: 14 in stock at 1 per day
            // gives 14 days.
            decimal? gun = gunluk > 0 ? u.Ondalik("stok_miktari") / gunluk : null;
            // The margin can be null, and every later use checks for that before formatting or
            // comparing it.
            decimal? kar = Rk.KarOrani(u.Ondalik("satis_fiyati"), u.Ondalik("kdv_orani"), u.Ondalik("ortalama_maliyet"));
            // The suggestion is based on the higher of last purchase cost and average cost. With
            // this choice a recent cost rise already feeds into the suggested price before the
            // average catches up.
            decimal oneri = Rk.OnerilenFiyat(app, u, Math.Max(u.Ondalik("son_alis_maliyeti"), u.Ondalik("ortalama_maliyet")));
            var detay = Ui.Dikey(10);
            // A null margin fails both patterns, so no warning appears. A loss shows only the red
            // warning. Otherwise the yellow warning needs the margin to be more than 5 points
            // under target. Example: a 25 target with a 19 margin warns, because 19 < 20; a 20
            // margin does not.
            if (kar is < 0)
                detay.Children.Add(Ui.Uyari("Zararına satış: satış fiyatı (KDV hariç) ortalama maliyetin altında.", "hata"));
            else if (kar is { } v && v < kural.Marj - 5)
                detay.Children.Add(Ui.Uyari($"Kâr oranı hedefin (%{Tr.SayiKisa(kural.Marj, 1)}) 5 puandan fazla altında. Önerilen fiyat: {Tr.ParaBicim(oneri)}", "uyari"));
            // Fiyat değişiminden sonra etiket basılmadıysa raf etiketi eski fiyatı
            // taşıyor olur.
            if (u.Bool("etiket_bekliyor"))
                detay.Children.Add(Ui.Uyari("Fiyat değişti, raf etiketi henüz basılmadı. Raf ile kasa fiyatı ayrışmasın diye etiketi basın.", "uyari"));
            // A price awaiting the owner's approval is shown as information only; the current
            // selling price is still the one on the cards and the label preview.
            if (!u.Bos("bekleyen_fiyat"))
                detay.Children.Add(Ui.Uyari($"Patron onayı bekleyen yeni fiyat: {Tr.ParaBicim(u["bekleyen_fiyat"])}", "bilgi"));
            // Low stock needs a positive threshold, so a product with a critical level of 0 is
            // never flagged. Stock equal to the threshold already counts as low.
            bool stok = u.Ondalik("kritik_stok") > 0 && u.Ondalik("stok_miktari") <= u.Ondalik("kritik_stok");
            // The four cards show stock with its unit (falling back to "adet" when the unit text
            // is empty), 28-day sales with the daily pace, margin against target, and the
            // suggested price with the name of the rounding rule looked up by its key.
            detay.Children.Add(Ui.Izgara([
                Ui.Istatistik("Stok", Tr.SayiKisa(u["stok_miktari"], 3) + " " + (u.Metin("satis_birimi") is { Length: > 0 } b ? b : "adet"), "kutu", stok ? "kirmizi" : "mavi", gun is { } g ? Tr.SayiKisa(g, 0) + " günlük" : null),
                Ui.Istatistik("Son 28 gün satış", Tr.SayiKisa(satis28, 3), "grafik", "turkuaz", "günde " + Tr.SayiKisa(gunluk, 2)),
                Ui.Istatistik("Kâr oranı", kar == null ? "—" : "%" + Tr.SayiKisa(kar.Value, 1), "yuzde", kar < 0 ? "kirmizi" : "yesil", "hedef %" + Tr.SayiKisa(kural.Marj, 1)),
                Ui.Istatistik("Önerilen fiyat", oneri > 0 ? Tr.ParaBicim(oneri) : "—", "etiket", "mor", Rk.Yuvarlamalar.GetValueOrDefault(kural.Yuvarlama))]));
            // The id is copied into a local so the button lambda captures a plain value rather
            // than the record.
            long urunId = u.Id;
            // The note under the preview states which fields a printed shelf label carries
            // together; the preview itself comes from EtiketOnizleme.
            var etiketAlt = Ui.Yazi("Etiket önizlemesi — Fiyat Etiketi Yönetmeliği gereği satış fiyatı, birim fiyat ve fiyat değişim tarihi birlikte basılır.", true, 12, false, true);
            detay.Children.Add(Ui.Dikey(8, EtiketOnizleme(u), etiketAlt,
                Ui.Buton("Etiket bas", "ikincil", "yazdir", () => Gezgin.Sayfa("fiyat-etiket", new { sekme = "etiket", id = urunId }))));
            // When the product's rules do not track expiry dates, the summary section is the whole
            // result and the lot table is not built.
            var bolum = Ui.Bolum("Fiyat, kâr ve stok özeti", detay);
            if (!kural.Skt)
                return bolum;
            // FEFO = First Expire First Out: son kullanma tarihi en yakın parti
            // ilk satılması gereken partidir.
            var partiler = db.Satirlar("SELECT * FROM `parti_skt` WHERE `urun_id` = ? AND `kalan_miktar` > 0 AND `durum` IN ('satista','indirimde') ORDER BY `skt` ASC LIMIT 8", u.Id);
            // At most 8 lots are shown: those with stock left and a status of on sale or
            // discounted, sorted by nearest expiry first.
            var satirlar = partiler.Select(p => {
                // The day count runs from today to the expiry date, so it is negative once the lot
                // has expired. Red marks an expired lot, yellow one within SktUyariGun days, green
                // the rest. Example: with a 7-day window, 3 days left is yellow and -2 shows "2
                // gün geçti" in red.
                int kalan = Tr.GunFarki(Tr.Bugun(), p.Metin("skt"));
                return new object[] { p.Metin("kod"), p.Metin("tarih_tipi").ToUpperInvariant() + " " + Tr.TarihBicim(p["skt"]),
                    Ui.Rozet(kalan < 0 ? Math.Abs(kalan) + " gün geçti" : kalan + " gün", kalan < 0 ? "kirmizi" : kalan <= kural.SktUyariGun ? "sari" : "yesil", true),
                    Tr.SayiKisa(p["kalan_miktar"], 3) };
            }).ToList();
            // Row i is built from partiler[i] in the same order, so the click handler can open
            // that lot by its index.
            var tablo = Ui.Tablo([new("Parti"), "Tarih", new("Kalan gün"), "Kalan:sag"], satirlar, bos: "Satılabilir parti yok.", satirTiklama: i => Gezgin.Ac("parti_skt", partiler[i].Id));
            // Both sections are stacked with 14 units of spacing, the summary first.
            return Ui.Dikey(14, bolum, Ui.Bolum("Partiler (FEFO sırası)", tablo));
        }

        // ------------------------------------------------------------------
        // Müşteri (veresiye)
        // ------------------------------------------------------------------
        public static System.Windows.UIElement MusteriDetay(Kayit m, Uygulama app) {
            // Both amounts come straight from the customer record; a limit of 0 means the customer
            // has no credit limit.
            decimal limit = m.Ondalik("kredi_limiti"), bakiye = m.Ondalik("bakiye");
            // The fill level is balance over limit as a percent, clamped to 0–100, and is 0 when
            // there is no limit. Example: a limit of 1000 with a balance of 1250 gives 125, which
            // is shown as 100.
            decimal doluluk = limit > 0 ? Math.Min(100, Math.Max(0, bakiye / limit * 100)) : 0;
            // Debt age is the number of days from the oldest open debt to today, and is 0 when no
            // such date is stored.
            int gecikme = m.Bos("en_eski_borc_tarihi") ? 0 : Tr.GunFarki(m.Metin("en_eski_borc_tarihi"), Tr.Bugun());
            var d = Ui.Dikey(10);
            // The consent warning depends only on the consent date being empty; it appears
            // whatever the balance is.
            if (m.Bos("kvkk_onay_tarihi"))
                d.Children.Add(Ui.Uyari("KVKK aydınlatma metni / açık rıza tarihi girilmemiş. Veresiye müşterisinin kişisel verileri için aydınlatma yapılmalıdır.", "uyari"));
            // The over-90-days warning applies only to active customers and takes precedence: when
            // it shows, the limit-exceeded warning is not added even if the limit is also
            // exceeded.
            if (gecikme > 90 && m.Metin("durum") == "aktif")
                d.Children.Add(Ui.Uyari($"En eski borç {gecikme} gündür ödenmedi; müşteri durumunu \"Takipte\" yapmanız önerilir.", "hata"));
            else if (limit > 0 && bakiye > limit)
                d.Children.Add(Ui.Uyari("Kredi limiti aşılmış: kasada veresiye satış patron onayı ister.", "hata"));
            // The aging buckets come from Rk and are rendered as one line by YaslandirmaSatiri
            // below the cards.
            var yas = Rk.VeresiyeYaslandirma(app, m.Id);
            // Debt age turns orange above 30 days and red above 60. The payment card shows the
            // next payment date, and the monthly payment day as its subtitle when one is set.
            d.Children.Add(Ui.Izgara([
                Ui.Istatistik("Borç bakiyesi", Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0 ? "kirmizi" : "yesil", limit > 0 ? "Limit " + Tr.ParaBicim(limit) + " · %" + Tr.SayiKisa(doluluk, 0) : "Limitsiz"),
                Ui.Istatistik("En eski açık borç", m.Bos("en_eski_borc_tarihi") ? "—" : gecikme + " gün", "saat", gecikme > 60 ? "kirmizi" : gecikme > 30 ? "turuncu" : "mavi", m.Bos("en_eski_borc_tarihi") ? null : Tr.TarihBicim(m["en_eski_borc_tarihi"])),
                Ui.Istatistik("Ödeme tarihi", m.Bos("sonraki_odeme") ? "—" : Tr.TarihBicim(m["sonraki_odeme"]), "takvim", "mor", m.Bos("odeme_gunu") ? null : "Her ayın " + m.Metin("odeme_gunu") + ". günü")]));
            d.Children.Add(YaslandirmaSatiri(yas));
            // mid is captured by the collect, statement and reminder actions.
            long mid = m.Id;
            var islemler = new System.Windows.Controls.WrapPanel();
            Ekle(islemler, Ui.Buton("Tahsilat al", "ana", "para", () => Gezgin.Sayfa("veresiye-defteri", new { id = mid })));
            Ekle(islemler, Ui.Buton("Ekstre yazdır", "ikincil", "yazdir", () => Gezgin.Yazdir("musteri", mid, "veresiye-ekstresi")));
            // A null message means no reminder button is offered.
            string wa = Rk.WaHatirlatma(app, m);
            if (wa != null)
                Ekle(islemler, Ui.Buton("WhatsApp ile hatırlat", "basari", "whatsapp", () => Ileti.Baglanti(wa)));
            d.Children.Add(islemler);
            // The note explains a missing reminder button only when the customer owes money and
            // reminder permission is off; a null message for any other reason shows nothing.
            if (wa == null && bakiye > 0 && !m.Bool("hatirlatma_izni"))
                d.Children.Add(Ui.Yazi("Hatırlatma mesajı için müşteriden izin alınmamış.", true, 12, false, true));
            return Ui.Bolum("Veresiye özeti", d);
        }

        /// <summary>Detay alanında tek satırlık vade dilimi özeti.</summary>
        public static System.Windows.Controls.TextBlock YaslandirmaSatiri(Rk.Yaslandirma d, bool soluk = false) {
            // The whole aging summary is one wrapping TextBlock of Runs. Brushes are set as
            // resource references, so the colours follow theme changes, and soluk switches the
            // base colour to the muted one.
            var t = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12.5 };
            t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
            t.Inlines.Add(new System.Windows.Documents.Run("Yaşlandırma: 0–30 gün "));
            t.Inlines.Add(new System.Windows.Documents.Run(Tr.ParaBicim(d.G0_30)) { FontWeight = System.Windows.FontWeights.SemiBold });
            t.Inlines.Add(new System.Windows.Documents.Run(" · 31–60 "));
            t.Inlines.Add(new System.Windows.Documents.Run(Tr.ParaBicim(d.G31_60)) { FontWeight = System.Windows.FontWeights.SemiBold });
            t.Inlines.Add(new System.Windows.Documents.Run(" · 61–90 "));
            t.Inlines.Add(new System.Windows.Documents.Run(Tr.ParaBicim(d.G61_90)) { FontWeight = System.Windows.FontWeights.SemiBold });
            t.Inlines.Add(new System.Windows.Documents.Run(" · 90+ "));
            // Only the 90+ bucket can turn to the danger colour, and only when it is positive; the
            // other amounts keep the base colour.
            var acik = new System.Windows.Documents.Run(Tr.ParaBicim(d.G90Ustu)) { FontWeight = System.Windows.FontWeights.SemiBold };
            if (d.G90Ustu > 0)
                acik.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "DangerBrush");
            t.Inlines.Add(acik);
            return t;
        }

        // ------------------------------------------------------------------
        // Satış (fiş)
        // ------------------------------------------------------------------
        public static System.Windows.UIElement SatisDetay(Kayit s, Uygulama app) {
            var istat = new List<System.Windows.UIElement>();
            // The net amount is total minus VAT, and it is the base for the profit card's margin.
            // For return receipts brut_kar is multiplied by -1 before dividing. Example: a net of
            // 200 with a profit of 50 shows a 25% margin. The profit card appears only for roles
            // allowed to see profit and only for completed or returned receipts.
            decimal matrah = s.Ondalik("toplam") - s.Ondalik("kdv_toplam");
            // Brüt kâr kartı yalnızca kârı görmeye yetkili rollere gösterilir.
            if (Rk.KarGorur(app) && s.Metin("durum") is "tamamlandi" or "iade")
                istat.Add(Ui.Istatistik("Brüt kâr", Tr.ParaBicim(s["brut_kar"]), "artis", s.Ondalik("brut_kar") >= 0 ? "yesil" : "kirmizi",
                    matrah > 0 ? "Marj %" + Tr.SayiKisa((s.Metin("durum") == "iade" ? -1 : 1) * s.Ondalik("brut_kar") / matrah * 100, 1) : null));
            // This card is always added, so istat has at least one entry when the grid is sized.
            istat.Add(Ui.Istatistik("KDV hariç", Tr.ParaBicim(matrah), "hesap", "mavi", "KDV " + Tr.ParaBicim(s["kdv_toplam"])));
            // The balance card appears only when a customer is linked and app.Bul returns that
            // record; a missing record just leaves the card out.
            if (!s.Bos("musteri_id") && app.Bul("musteri", s.Tam("musteri_id")) is { } c)
                istat.Add(Ui.Istatistik("Müşteri bakiyesi", Tr.ParaBicim(c["bakiye"]), "cuzdan", c.Ondalik("bakiye") > 0 ? "turuncu" : "yesil", c.Metin("ad_soyad")));
            // The grid uses at most two columns; with a single card it uses one.
            var d = Ui.Dikey(10, Ui.Izgara(istat, Math.Min(2, istat.Count)));
            // Returns are the sales whose source receipt is this one and whose status is iade;
            // each one becomes a link showing its receipt number and total.
            var iadeler = app.Listele("satis", new Kosul { ["iade_kaynak_id"] = s.Id, ["durum"] = "iade" });
            if (iadeler.Count > 0) {
                var panel = new System.Windows.Controls.WrapPanel();
                Ekle(panel, Ui.Yazi("Bu fişe yapılan iadeler:", true, 12.5, false, false));
                foreach (var iade in iadeler) {
                    // A per-iteration copy of the id keeps each link bound to its own return
                    // receipt.
                    long iid = iade.Id;
                    Ekle(panel, Ui.Baglanti(iade.Metin("fis_no") + " (" + Tr.ParaBicim(iade["toplam"]) + ")", () => Gezgin.Ac("satis", iid)));
                }
                d.Children.Add(panel);
            }
            return Ui.Bolum("Fiş özeti", d);
        }

        // ------------------------------------------------------------------
        // Alış faturası
        // ------------------------------------------------------------------

        public static System.Windows.UIElement FaturaDetay(Kayit f, Uygulama app) {
            // The line items are loaded once and serve both the draft check and the cost table.
            var kalemler = app.Kalemler("alis_fatura", f.Id);
            long faturaId = f.Id;
            // Taslak fatura stoka ve maliyete işlenmez; bir ürünle eşleşmeyen satırlar
            // eşleştirilene kadar fatura taslak durumda kalır.
            if (f.Metin("durum") == "taslak") {
                // Lines without a product id count as unmatched. Zero unmatched lines switches the
                // message to ready and the warning level to information.
                int eslesmeyen = kalemler.Count(k => k.Bos("urun_id"));
                string durumMetni = eslesmeyen > 0
                    ? $"{eslesmeyen} satır henüz bir ürünle eşleşmedi."
                    : "Tüm satırlar eşleşti; işlemeye hazır.";
                // A draft returns early with only the status and the match-and-process button; the
                // cost table is built only for invoices that are no longer drafts.
                return Ui.Bolum("İşlem durumu", Ui.Dikey(10,
                    Ui.Uyari("Taslak fatura: stok ve maliyete işlenmedi. " + durumMetni,
                        eslesmeyen > 0 ? "uyari" : "bilgi"),
                    Ui.Buton("Eşleştir ve işle", "ana", "onay", () => Gezgin.Sayfa("fatura-isle", new { id = faturaId }))));
            }
            // For each matched line the product's name and current price are read with a separate
            // query, so the number of queries grows with the number of matched lines.
            var satirlar = kalemler.Select(k => {
                var urun = k.Bos("urun_id") ? null : app.Db.Satir("SELECT `ad`, `satis_fiyati` FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
                // The cost change is a percentage. Changes of 1 or more are red, -1 or less green,
                // and anything between grey; positive values get a "+" prefix. Example: 3.4 shows
                // with a plus sign in red, and -0.5 stays grey.
                decimal degisim = k.Ondalik("maliyet_degisim");
                // Maliyet eski → yeni ve fiyat önerisi güncel → önerilen.
                var maliyet = IkiSatir(Tr.ParaBicim(k["net_birim_maliyet"]), "eski " + Tr.ParaBicim(k["eski_maliyet"]));
                maliyet.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                // The suggestion cell pairs the suggested price from the invoice line with the
                // product's current selling price, read from the product row when the line is
                // matched.
                var oneri = IkiSatir(Tr.ParaBicim(k["onerilen_satis_fiyati"]), "güncel " + Tr.ParaBicim(urun?["satis_fiyati"]));
                oneri.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                // Unmatched lines fall back to the product name taken from the XML.
                return new object[] { urun?.Metin("ad") ?? k.Metin("xml_urun_adi"), maliyet,
                    Ui.Rozet((degisim > 0 ? "+" : "") + Tr.SayiKisa(degisim, 1) + "%", degisim >= 1 ? "kirmizi" : degisim <= -1 ? "yesil" : "gri", true),
                    oneri };
            }).ToList();
            var d = Ui.Dikey(10);
            // The mismatch warning needs an XML total and a difference of more than 1 currency
            // unit. Example: 1000.50 against 1001.20 stays silent, while 1000 against 1002 warns.
            if (f["xml_toplam"] != null && Math.Abs(f.Ondalik("xml_toplam") - f.Ondalik("genel_toplam")) > 1)
                d.Children.Add(Ui.Uyari("XML'deki ödenecek tutar (" + Tr.ParaBicim(f["xml_toplam"]) + ") hesaplanan toplamdan farklı; satır iskontolarını kontrol edin.", "uyari"));
            // The click handler indexes kalemler with the row index, which matches because rows
            // were built from kalemler in order; unmatched lines do nothing when clicked.
            d.Children.Add(Ui.Tablo([new("Ürün", false, "*", 0, true), new("Maliyet (yeni / eski)", true), new("Değişim"), new("Önerilen", true)], satirlar,
                satirTiklama: i => { if (!kalemler[i].Bos("urun_id")) Gezgin.Ac("urun", kalemler[i].Tam("urun_id")); }));
            return Ui.Bolum("Maliyet değişimi ve fiyat önerisi", d);
        }

        // ------------------------------------------------------------------
        // Tedarikçi
        // ------------------------------------------------------------------
        public static System.Windows.UIElement TedarikciOzet(Kayit t, Uygulama app) {
            var db = app.Db;
            string bugun = Tr.Bugun();
            // The overdue amount sums the unpaid remainder (total minus paid, with paid defaulting
            // to 0) of processed, not fully paid invoices due before today.
            decimal vadesiGecen = db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam` - COALESCE(`odenen`,0)),0) FROM `alis_fatura` WHERE `tedarikci_id` = ? AND `durum` = 'islendi' AND `odeme_durumu` <> 'odendi' AND `vade_tarihi` < ?", t.Id, bugun);
            // The due-soon amount uses the same sum for due dates from today through today plus 7
            // days, both ends included, so it never overlaps the overdue amount.
            decimal yediGunVadeli = db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam` - COALESCE(`odenen`,0)),0) FROM `alis_fatura` WHERE `tedarikci_id` = ? AND `durum` = 'islendi' AND `odeme_durumu` <> 'odendi' AND `vade_tarihi` >= ? AND `vade_tarihi` <= ?", t.Id, bugun, Tr.TarihEkle(bugun, 7, "day"));
            // Order suggestions are looked up for this supplier's id; a missing entry counts as 0
            // products.
            int onerilen = Rk.SiparisOnerisi(app, t.Id).TryGetValue(t.Id, out var oneri) ? oneri.Count : 0;
            long id = t.Id;
            decimal bakiye = t["bakiye"] != null ? t.Ondalik("bakiye") : Rk.TedarikciBakiye(app, t.Id); // bakiye eski veride henüz hesaplanmamış olabilir
            // Clicking the suggestion card opens the order suggestion page filtered to this
            // supplier; the button prints the supplier statement.
            return Ui.Bolum("Cari ve sipariş özeti", Ui.Dikey(10,
                Ui.Izgara([Ui.Istatistik("Borcumuz", Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0 ? "turuncu" : "yesil"),
                           Ui.Istatistik("Vadesi geçen", Tr.ParaBicim(vadesiGecen), "uyari", vadesiGecen > 0 ? "kirmizi" : "gri"),
                           Ui.Istatistik("7 gün içinde vade", Tr.ParaBicim(yediGunVadeli), "takvim", "sari"),
                           Ui.Istatistik("Sipariş önerisi", onerilen + " ürün", "sepet", "mavi", null, () => Gezgin.Sayfa("siparis-onerisi", new { tedarikci = id }))]),
                Ui.Buton("Cari ekstre", "ikincil", "yazdir", () => Gezgin.Yazdir("tedarikci", id, "tedarikci-ekstresi"))));
        }

        /// <summary>
        /// Hareket detayının "Kaynak belge" bölümü. Hareket otomatik oluştuğu için
        /// kaydı elle değişmez; kaynak belgeyi açan bir bağlantı verilir.
        /// </summary>
        public static System.Windows.UIElement HareketKaynak(Kayit h, Uygulama app) {
            // Both values come from the movement record; an empty type or a zero id means no
            // source document is linked.
            string tur = h.Metin("kaynak_tur");
            long id = h.Tam("kaynak_id");
            // With no source type the method returns null and shows no section at all. With a type
            // but a zero id, an unknown entity or no read permission, it shows the fixed note
            // without a link.
            if (tur.Length == 0 || id == 0 || !app.VarlikVar(tur) || !app.Kimlik.Izin(tur, "oku"))
                return tur.Length > 0 ? Ui.Bolum("Kaynak belge", Ui.Yazi("Bu hareket otomatik oluştu; değiştirilemez.", true, 13, false, true)) : null;
            var satir = new System.Windows.Controls.WrapPanel();
            Ekle(satir, Ui.Yazi("Bu hareket", false, 13, false, false));
            // The link text joins the entity's singular name and the record's display name, and
            // clicking it opens that record.
            Ekle(satir, Ui.Baglanti(app.Varlik(tur).Tekil + " · " + app.GorunumAdi(tur, id), () => Gezgin.Ac(tur, id)));
            Ekle(satir, Ui.Yazi("kaydından otomatik oluştu; düzeltme için kaynak belgeyi kullanın.", false, 13, false, true));
            return Ui.Bolum("Kaynak belge", satir);
        }

        /// <summary>
        /// Kasa gününde iade, satır silme, fiş iptali ve indirim gibi
        /// <see cref="Rk.KasaDenetim"/> olaylarının tablosu.
        /// </summary>
        public static System.Windows.UIElement KasaDenetimKarti(Kayit k, Uygulama app)
            => Ui.Bolum("Denetim: iade, iptal, indirim ve satır silme", KasaDenetimTablosu(app, k, true));

        /// <summary>
        /// Rows come from Rk.KasaDenetim. dar chooses between a five-column layout and a
        /// four-column one where the receipt and its detail share a cell.
        /// </summary>
        public static TabloGorunumu KasaDenetimTablosu(Uygulama app, Kayit kasa, bool dar = false) {
            var satirlar = Rk.KasaDenetim(app, kasa).Select(r => {
                // The user name gets a " · " separator only when a summary precedes it, so a user
                // with no summary shows without a leading dot.
                string kullanici = string.IsNullOrEmpty(r.Kullanici) ? string.Empty : (r.Ozet is { Length: > 0 } ? " · " : string.Empty) + r.Kullanici;
                // The summary is shortened to 90 characters before the user name is appended, so
                // the user name is never cut off.
                string ayrinti = Tr.Kisalt(r.Ozet ?? string.Empty, 90) + kullanici;
                // The receipt becomes a link only when the event carries a sale id; otherwise the
                // receipt number is plain text.
                object fis = r.SatisId is long sid ? Ui.Baglanti(r.FisNo, () => Gezgin.Ac("satis", sid)) : r.FisNo;
                // For a timestamp shaped like "YYYY-MM-DD HH:MM:SS", characters 11 to 15 are the
                // "HH:MM" part; shorter strings give an empty time.
                string saat = r.Zaman.Length >= 16 ? r.Zaman.Substring(11, 5) : string.Empty;
                // A null amount stays null, so the amount cell is left blank rather than showing
                // zero.
                string tutar = r.Tutar == null ? null : Tr.ParaBicim(r.Tutar);
                // The wide row has five cells, in the same order as the five columns declared for
                // it.
                if (!dar)
                    return new object[] { saat, Ui.Rozet(r.Tur, DenetimRengi(r.Tur), true), fis, ayrinti, tutar };
                // In the narrow layout the receipt and detail are stacked by IkiSatirOge, except
                // when there is neither a sale link nor any detail; then the plain receipt number
                // stands alone.
                return new object[] { saat, Ui.Rozet(r.Tur, DenetimRengi(r.Tur), true),
                    r.SatisId == null && ayrinti.Length == 0 ? fis : IkiSatirOge(fis, ayrinti), tutar };
            }).ToList();
            string bos = "Bu kasa gününde iade, iptal, indirim ya da satır silme yok.";
            // Each column list must match the row width of its layout: five columns for the wide
            // layout, four for the narrow one.
            if (!dar)
                return Ui.Tablo([new("Saat"), new("İşlem"), new("Fiş"), new("Ayrıntı", false, "3*", 0, true), new("Tutar", true)], satirlar, bos: bos);
            return Ui.Tablo([new("Saat"), new("İşlem"), new("Fiş / ayrıntı", false, "*", 0, true), new("Tutar", true)], satirlar, bos: bos);
        }

        /// <summary>
        /// One query totals a single day from 00:00:00 to 23:59:59. The receipt count includes only
        /// completed sales, while revenue and profit add net_ciro and brut_kar as stored for both
        /// statuses. The net amount subtracts VAT for sales and adds it back for returns. Cash,
        /// card and credit are added for sales and subtracted for returns. ?? new Kayit() keeps v
        /// non-null when no row comes back.
        /// </summary>
        private static GunOzeti GunOzetiHesapla(Uygulama app, string gun) {
            var v = app.Db.Satir("""
            SELECT
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN 1 ELSE 0 END),0) AS fis,
            COALESCE(SUM(`net_ciro`),0) AS ciro, COALESCE(SUM(`brut_kar`),0) AS kar, COALESCE(SUM(`net_ciro` - (CASE WHEN `durum` = 'iade' THEN 0 - `kdv_toplam` ELSE `kdv_toplam` END)),0) AS matrah,
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`nakit`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`nakit`,0) ELSE 0 END),0) AS nakit,
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`kart`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`kart`,0) ELSE 0 END),0) AS kart,
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`veresiye`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`veresiye`,0) ELSE 0 END),0) AS veresiye
            FROM `satis` WHERE `durum` IN ('tamamlandi','iade') AND `tarih_saat` >= ? AND `tarih_saat` <= ?
            """, gun + " 00:00:00", gun + " 23:59:59") ?? new Kayit();
            // Arguments are passed by position and must stay in the same order as the GunOzeti
            // record's fields.
            return new(v.Ondalik("fis"), v.Ondalik("ciro"), v.Ondalik("kar"), v.Ondalik("matrah"), v.Ondalik("nakit"), v.Ondalik("kart"), v.Ondalik("veresiye"));
        }

        public static System.Windows.UIElement PanoOzet(Uygulama app) {
            string bugun = Tr.Bugun();
            // Kasiyere patronun tüm işletme panosunu değil, kendi kasasının özetini göster.
            if (app.Kimlik.Rol == "kasiyer") {
                // The cashier's view only needs today's cash day from Rk.KasaBul. Without one, an
                // empty state points to the quick sale screen, where the cash day is opened.
                var benimKasam = Rk.KasaBul(app, bugun);
                if (benimKasam == null)
                    return Ui.Bos("Bugün açık kasa gününüz yok. Hızlı satış ekranından kasayı açın.", "para", Ui.Buton("Hızlı satış", "ana", "sepet", () => Gezgin.Sayfa("hizli-satis", null)));
                // The cashier's cards are read straight from the stored cash day fields, not
                // recomputed from sales.
                var bk = app.Bul("kasa_gun", benimKasam.Value);
                // kid is captured so that the end-of-day button opens this very cash day.
                long kid = bk.Id;
                var kasiyerEylem = new System.Windows.Controls.WrapPanel();
                Ekle(kasiyerEylem, Ui.Buton("Hızlı satış", "ana", "sepet", () => Gezgin.Sayfa("hizli-satis", null)));
                Ekle(kasiyerEylem, Ui.Buton("Gün sonu", "ikincil", "hesap", () => Gezgin.Sayfa("gun-sonu", new { id = kid })));
                // Three cards sit in a three-column grid with the quick sale and end-of-day
                // buttons below.
                return Ui.Dikey(12,
                    Ui.Izgara([MiniIstatistik("Fiş", Tr.SayiBicim(bk["fis_sayisi"], 0), "mavi"),
                        MiniIstatistik("Toplam satış", Tr.ParaBicim(bk["toplam_satis"]), "yesil"),
                        MiniIstatistik("Kasada olması gereken", Tr.ParaBicim(bk["beklenen_nakit"]), "turuncu", "Açılış " + Tr.ParaBicim(bk["acilis_nakit"]))], 3, 8, 110),
                    kasiyerEylem);
            }
            // The owner's view compares today with yesterday, using the same aggregate for both
            // days.
            var bugunO = GunOzetiHesapla(app, bugun);
            var dunO = GunOzetiHesapla(app, Rk.GunEkle(-1));
            // The change is relative to yesterday's revenue and is null when yesterday had none,
            // so no percentage is shown then. Example: 1200 today against 1000 yesterday gives
            // +20.
            decimal? fark = dunO.Ciro > 0 ? (bugunO.Ciro - dunO.Ciro) / dunO.Ciro * 100 : null;
            // The average basket is revenue per completed receipt, or 0 with no receipts. Example:
            // 900 over 30 receipts gives 30.
            decimal sepet = bugunO.Fis > 0 ? bugunO.Ciro / bugunO.Fis : 0;
            // Kâr kartı yalnızca brüt kârı gören roller için konuluyor.
            var istatlar = new List<System.Windows.UIElement> {
                MiniIstatistik("Bugünkü ciro", Tr.ParaBicim(bugunO.Ciro), "yesil", "Dün " + Tr.ParaBicim(dunO.Ciro) + (fark is { } yuzde ? " (" + (yuzde >= 0 ? "+" : "") + Tr.SayiKisa(yuzde, 0) + "%)" : "")),
                MiniIstatistik("Fiş / sepet ortalaması", Tr.SayiBicim(bugunO.Fis, 0) + " · " + Tr.ParaBicim(sepet), "mavi", "Dün " + Tr.SayiBicim(dunO.Fis, 0) + " fiş"),
            };
            // The margin is profit over the day's net amount, shown only when that amount is
            // positive. Example: a profit of 150 on a net of 600 gives 25%.
            if (Rk.KarGorur(app))
                istatlar.Add(MiniIstatistik("Bugünkü brüt kâr", Tr.ParaBicim(bugunO.Kar), bugunO.Kar >= 0 ? "turkuaz" : "kirmizi", bugunO.Matrah > 0 ? "Marj %" + Tr.SayiKisa(bugunO.Kar / bugunO.Matrah * 100, 1) : null));
            // The card grid gets one column per card, so the two or three cards fill one row, with
            // the payment split bar below them.
            var d = Ui.Dikey(12, Ui.Izgara(istatlar, istatlar.Count, 8, 110), OdemeDagilimi(bugunO.Nakit, bugunO.Kart, bugunO.Veresiye));
            var saatler = new List<(string, double)>();
            // Index h holds hour h's revenue. Only hours 8 to 22 are kept, so sales outside those
            // hours are left out of the chart though they still count in the totals above.
            decimal[] hane = new decimal[24];
            foreach (var s in app.Db.Satirlar("SELECT `tarih_saat`, `net_ciro` FROM `satis` WHERE `durum` IN ('tamamlandi','iade') AND `tarih_saat` >= ? AND `tarih_saat` <= ?", bugun + " 00:00:00", bugun + " 23:59:59")) {
                string zaman = s.Metin("tarih_saat");
                // The hour is read from characters 11 and 12 of the timestamp, parsed with
                // NumberStyles.None and the invariant culture, so a sign or a space makes that
                // sale skip the chart.
                if (zaman.Length >= 13 && int.TryParse(zaman.AsSpan(11, 2), System.Globalization.NumberStyles.None, Inv, out int saatNo) && saatNo is >= 8 and <= 22)
                    hane[saatNo] += s.Ondalik("net_ciro");
            }
            // This gives 15 bars labelled "08" to "22", with zero hours included so the axis stays
            // continuous.
            for (int h = 8; h <= 22; h++)
                saatler.Add((h.ToString("00", Inv), (double)hane[h]));
            d.Children.Add(Ui.Dikey(4, Ui.Baslik("Saatlik satış (bugün)", 3), Ui.CubukGrafik(saatler, "para", 120, "ana")));
            // Önceki günlerden gün sonu alınmamış açık kasa günleri.
            var acik = app.Db.Satirlar("SELECT `id`, `tarih`, `kasa_no` FROM `kasa_gun` WHERE `durum` = 'acik' AND `tarih` < ? ORDER BY `tarih`", bugun);
            // Open cash days from before today are listed, oldest first; each link opens the
            // end-of-day page for that day.
            if (acik.Count > 0) {
                var uyari = new System.Windows.Controls.WrapPanel();
                Ekle(uyari, Ui.Yazi("Gün sonu yapılmamış kasa günü:", false, 13, true, false));
                foreach (var g in acik) {
                    long gid = g.Id;
                    Ekle(uyari, Ui.Baglanti(Tr.TarihBicim(g["tarih"]) + " " + Rk.KasaAdi(g.Metin("kasa_no")), () => Gezgin.Sayfa("gun-sonu", new { id = gid })));
                }
                // The warning panel is wrapped in a rounded border with the warning background.
                var kutu = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(12, 8, 12, 8), Child = uyari };
                kutu.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "WarnLightBrush");
                d.Children.Add(kutu);
            }
            // The latest closed or approved day is chosen by date, and ties on the same date go to
            // the higher id.
            var son = app.Db.Satir("SELECT `tarih`, `fark`, `okc_fark` FROM `kasa_gun` WHERE `durum` IN ('kapandi','onaylandi') ORDER BY `tarih` DESC, `id` DESC LIMIT 1");
            // Without any closed day the last line is left out; otherwise it shows the cash and
            // register differences for that day.
            if (son != null) {
                var satir = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12 };
                satir.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
                satir.Inlines.Add(new System.Windows.Documents.Run("Son gün sonu (" + Tr.TarihBicim(son["tarih"]) + "): kasa farkı "));
                satir.Inlines.Add(new System.Windows.Documents.Run(Tr.ParaBicim(son.Ondalik("fark"))) { FontWeight = System.Windows.FontWeights.SemiBold });
                satir.Inlines.Add(new System.Windows.Documents.Run(", ÖKC farkı "));
                satir.Inlines.Add(new System.Windows.Documents.Run(Tr.ParaBicim(son.Ondalik("okc_fark"))) { FontWeight = System.Windows.FontWeights.SemiBold });
                d.Children.Add(satir);
            }
            return d;
        }

        /// <summary>Panodaki küçük istatistik kartı: başlık, değer ve isteğe bağlı
        /// alt açıklama.</summary>
        public static System.Windows.Controls.Border MiniIstatistik(string baslik, string deger, string renk, string alt = null) {
            // The card is a stack of title, value and an optional subtitle inside a rounded
            // border; text brushes are resource references.
            var panel = new System.Windows.Controls.StackPanel();
            var baslikYazi = new System.Windows.Controls.TextBlock { Text = baslik, FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap };
            baslikYazi.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
            panel.Children.Add(baslikYazi);
            var degerYazi = new System.Windows.Controls.TextBlock { Text = deger, FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 3, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap };
            degerYazi.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            panel.Children.Add(degerYazi);
            // A null or empty subtitle adds no third line, so the card is shorter.
            if (!string.IsNullOrEmpty(alt)) {
                var altYazi = new System.Windows.Controls.TextBlock { Text = alt, FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
                altYazi.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
                panel.Children.Add(altYazi);
            }
            var b = new System.Windows.Controls.Border { Child = panel, Padding = new System.Windows.Thickness(11, 9, 11, 10), CornerRadius = new System.Windows.CornerRadius(8) };
            // The background key is built from the colour name and "Zemin" by RenkPaleti.Anahtar.
            b.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
            return b;
        }

        /// <summary>
        /// Bugün ya da yarın ziyaret gelen tedarikçiler ve her biri için
        /// <see cref="Rk.SiparisOnerisi"/>'ndeki ürün sayısı.
        /// </summary>
        public static System.Windows.UIElement PanoTedarikci(Uygulama app) {
            // Days are numbered 1 to 7, and tomorrow wraps from 7 back to 1. Example: today 3
            // gives 4; today 7 gives 7 % 7 + 1 = 1.
            int bugun = Tr.IsoGun(Saat.Bugun), yarin = bugun % 7 + 1;
            // One call returns suggestions for all suppliers, keyed by supplier id, and each row
            // looks up its own entry.
            var oneriler = Rk.SiparisOnerisi(app); // tüm tedarikçiler için tek seferde
            var idler = new List<long>();
            var satirlar = new List<object[]>();
            // Only active suppliers are listed, sorted by title.
            foreach (var t in app.Listele("tedarikci", new Kosul { ["aktif"] = 1 }, "unvan ASC")) {
                bool bugunmu = Rk.ZiyaretGunu(t.Metin("ziyaret_gunleri"), bugun), yarinmi = Rk.ZiyaretGunu(t.Metin("ziyaret_gunleri"), yarin);
                // Suppliers visiting neither today nor tomorrow are skipped. A supplier visiting
                // on both days is labelled "Bugün".
                if (!bugunmu && !yarinmi)
                    continue;
                int onerilen = oneriler.TryGetValue(t.Id, out var o) ? o.Count : 0;
                // idler grows together with satirlar, so the row index used by the click handler
                // finds the right supplier.
                idler.Add(t.Id);
                satirlar.Add(new object[] { t.Metin("unvan"), Ui.Rozet(bugunmu ? "Bugün" : "Yarın", bugunmu ? "turuncu" : "mavi", true), onerilen > 0 ? Ui.Rozet(onerilen + " ürün", "kirmizi", true) : null });
            }
            return Ui.Tablo([new("Tedarikçi", false, "*", 0, true), new("Ziyaret"), new("Sipariş önerisi")], satirlar, bos: "Bugün ya da yarın ziyaret edecek tedarikçi yok.", satirTiklama: i => Gezgin.Sayfa("siparis-onerisi", new { tedarikci = idler[i] }));
        }

        /// <summary>
        /// Ödeme dağılımı çubuğu: nakit yeşil, kart mavi, veresiye turuncu; altında
        /// tutarlarıyla açıklama.
        /// </summary>
        public static System.Windows.UIElement OdemeDagilimi(decimal nakit, decimal kart, decimal veresiye) {
            // The total is at least 0.01, so the divisions below never divide by zero.
            decimal toplam = Math.Max(0.01m, nakit + kart + veresiye);
            var cubuk = new System.Windows.Controls.Grid { Height = 12, Margin = new System.Windows.Thickness(0, 4, 0, 6) };
            int sira = 0;
            foreach (var (etiket, tutar, renk) in new[] { ("Nakit", nakit, "yesil"), ("Kart", kart, "mavi"), ("Veresiye", veresiye, "turuncu") }) {
                // Negative amounts are treated as 0 for the bar, and each segment keeps a star
                // width of at least 0.0001. Example: cash 300, card 100, credit 0 gives widths
                // 0.75, 0.25 and 0.0001.
                double oran = (double)(Math.Max(0m, tutar) / toplam);
                cubuk.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(Math.Max(0.0001, oran), System.Windows.GridUnitType.Star) });
                var p = new System.Windows.Controls.Border();
                p.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
                System.Windows.Controls.Grid.SetColumn(p, sira++);
                cubuk.Children.Add(p);
            }
            // When the three amounts add up to zero or less, the segments are removed and one
            // neutral LineBrush fill takes their place.
            if (nakit + kart + veresiye <= 0) {
                cubuk.ColumnDefinitions.Clear();
                cubuk.Children.Clear();
                var bos = new System.Windows.Controls.Border();
                bos.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "LineBrush");
                cubuk.Children.Add(bos);
            }
            // The border clips the bar, and KoseleriKirp rounds the grid's own corners, so the
            // coloured segments do not spill past the rounded edge.
            var parca = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(6), Child = cubuk, ClipToBounds = true };
            Ui.KoseleriKirp(cubuk, new System.Windows.CornerRadius(6));
            var aciklama = new System.Windows.Controls.WrapPanel();
            // The legend shows the unclamped amounts, so a negative amount from net returns
            // appears in the text though its bar segment is empty.
            foreach (var (etiket, tutar, renk) in new[] { ("Nakit", nakit, "yesil"), ("Kart", kart, "mavi"), ("Veresiye", veresiye, "turuncu") }) {
                var k = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 16, 0) };
                var nokta = new System.Windows.Controls.Border { Width = 10, Height = 10, CornerRadius = new System.Windows.CornerRadius(3), Margin = new System.Windows.Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                nokta.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
                k.Children.Add(nokta);
                k.Children.Add(Ui.Yazi(etiket + " " + Tr.ParaBicim(tutar), false, 12.5, false, false));
                aciklama.Children.Add(k);
            }
            // The bar and legend are stacked in one panel with a tooltip naming the distribution.
            return new System.Windows.Controls.StackPanel { ToolTip = "Ödeme tipi dağılımı", Children = { parca, aciklama } };
        }

        // ------------------------------------------------------------------
        // Etiket önizlemesi ve barkod gösterimi
        // ------------------------------------------------------------------

        public static System.Windows.UIElement EtiketOnizleme(Kayit u) {
            // Fixed colours are used here instead of theme resources, so the preview stays dark
            // text on white like a printed label whatever the theme.
            var koyu = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39));
            var acik = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81));
            var panel = new System.Windows.Controls.StackPanel();
            // The name is limited to a height of 36 and trimmed with an ellipsis, so a long name
            // cannot push the price down.
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = u.Metin("ad"), FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 13, Foreground = koyu, TextWrapping = System.Windows.TextWrapping.Wrap, MaxHeight = 36, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            var fiyat = new System.Windows.Controls.TextBlock { FontSize = 26, FontWeight = System.Windows.FontWeights.Bold, Foreground = koyu, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            fiyat.Inlines.Add(new System.Windows.Documents.Run(Tr.ParaBicim(u["satis_fiyati"])));
            // Scale products get a smaller "/kg" suffix after the price.
            if (u.Bool("terazi_urunu"))
                fiyat.Inlines.Add(new System.Windows.Documents.Run(" /kg") { FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold });
            panel.Children.Add(fiyat);
            var alt = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
            alt.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            alt.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            // An empty unit price text shows a dash, so the unit price line still appears.
            string birim = Rk.BirimFiyatMetni(u);
            alt.Children.Add(new System.Windows.Controls.TextBlock { Text = "Birim fiyat " + (birim.Length > 0 ? birim : "—"), FontSize = 10.5, Foreground = acik, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            var degisim = new System.Windows.Controls.TextBlock { Text = "Değişim: " + Tr.TarihBicim(u["son_fiyat_degisim"]), FontSize = 10.5, Foreground = acik, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            // The change date goes in the auto-sized second column, so the unit price in the first
            // column is the part trimmed when space runs short.
            System.Windows.Controls.Grid.SetColumn(degisim, 1);
            alt.Children.Add(degisim);
            panel.Children.Add(alt);
            // A barcode takes precedence over a PLU code; with neither, the label has no code
            // line.
            if (!u.Bos("barkod"))
                panel.Children.Add(BarkodGorseli(u.Metin("barkod"), 30, koyu));
            else if (!u.Bos("plu_kodu"))
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "PLU " + u.Metin("plu_kodu"), FontSize = 11, Foreground = acik, Margin = new System.Windows.Thickness(0, 4, 0, 0) });
            return new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.White, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(6), Padding = new System.Windows.Thickness(12, 10, 12, 10), MaxWidth = 300, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = panel };
        }

        /// <summary>
        /// Code128 deseninden barkod çubuk görseli ve altında sayı karakterleri.
        /// Desen üretilemezse yalnızca sayı gösterilir.
        /// </summary>
        public static System.Windows.FrameworkElement BarkodGorseli(string kod, double yukseklik = 32, System.Windows.Media.Brush renk = null) {
            // Without a brush the same dark colour as the label preview is used.
            renk ??= new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39));
            // The pattern is a string in which '1' marks a dark module; a null pattern leaves only
            // the code text.
            string desen = Rk.BarkodDeseni(kod);
            var sayi = new System.Windows.Controls.TextBlock { Text = kod, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 10.5, Foreground = renk, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            if (desen == null)
                return sayi;
            // Each module is 1.4 units wide, with a quiet zone of 4 modules before and after the
            // bars.
            const double birim = 1.4, sessiz = 4;
            var geom = new System.Windows.Media.GeometryGroup();
            // Consecutive '1's are merged into one rectangle. Example: "0110" gives one bar
            // starting at (1 + 4) × 1.4 = 7.0 with a width of 2 × 1.4 = 2.8.
            for (int i = 0; i < desen.Length; ++i) {
                if (desen[i] != '1')
                    continue;
                int j = i;
                while (j < desen.Length && desen[j] == '1')
                    ++j;
                geom.Children.Add(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect((i + sessiz) * birim, 0, (j - i) * birim, yukseklik)));
                // Setting i to j - 1 lets the loop's ++i continue just after the run.
                i = j - 1;
            }
            geom.Children.Add(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, (desen.Length + sessiz * 2) * birim, 0.01))); // Sessiz bölgeler dahil çizim sınırlarını belirler.
            var cizim = new System.Windows.Media.GeometryDrawing(renk, null, geom);
            // The image width equals the drawing's full width, quiet zones included, so
            // Stretch.Fill draws the drawing at that same width without squeezing the bars.
            var gorsel = new System.Windows.Controls.Image { Source = new System.Windows.Media.DrawingImage(cizim), Width = (desen.Length + sessiz * 2) * birim, Height = yukseklik, Stretch = System.Windows.Media.Stretch.Fill, SnapsToDevicePixels = true };
            System.Windows.Media.RenderOptions.SetEdgeMode(gorsel, System.Windows.Media.EdgeMode.Aliased); // Bulanık kenarlar barkod okuyucuyu şaşırtıyor.
            return new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 6, 0, 0), Children = { gorsel, sayi } };
        }

        // ------------------------------------------------------------------
        // Ortak yardımcılar
        // ------------------------------------------------------------------

        /// <summary>Sayfa içi sekme çubuğu: seçili sekme ana, diğerleri hayalet düğme.</summary>
        public static System.Windows.Controls.WrapPanel SekmeCubugu(IEnumerable<(string Deger, string Etiket)> sekmeler, string secili, Action<string> sec) {
            // Every tab is a button. Clicking the selected tab does nothing; any other calls sec
            // with that tab's value.
            var p = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 2) };
            foreach (var (deger, etiket) in sekmeler) {
                var dugme = Ui.Buton(etiket, deger == secili ? "ana" : "hayalet", null, () => { if (deger != secili) sec(deger); });
                dugme.Margin = new System.Windows.Thickness(0, 0, 6, 6);
                p.Children.Add(dugme);
            }
            return p;
        }

        /// <summary>Standart eylem çubuğu: boş öğeler atlanır, geri kalanlar sırayla
        /// yan yana sarılır.</summary>
        public static System.Windows.Controls.WrapPanel Cubuk(params System.Windows.UIElement[] ogeler) {
            // Null entries are skipped, so callers can pass optional buttons as null.
            var p = new System.Windows.Controls.WrapPanel();
            foreach (var o in ogeler)
                if (o != null)
                    Ekle(p, o);
            return p;
        }

        /// <summary>
        /// Ekle replaces the margin and vertical alignment of any FrameworkElement, so a margin set
        /// before the call is lost.
        /// </summary>
        public static void Ekle(System.Windows.Controls.Panel p, System.Windows.UIElement oge) {
            if (oge is System.Windows.FrameworkElement fe) {
                fe.Margin = new System.Windows.Thickness(0, 3, 10, 3);
                fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }
            p.Children.Add(oge);
        }

        /// <summary>Kodlu alanın görünen adını, alanda tanımlı renkte rozet yapar.</summary>
        public static System.Windows.UIElement SecimRozeti(Uygulama app, string varlik, string alan, object deger) {
            // tanim can be null; the colour lookup then falls back to grey.
            var tanim = app.Varlik(varlik).Alan(alan);
            string ham = Cevir.Metin(deger);
            // An empty raw value shows a muted dash instead of a badge.
            if (ham.Length == 0)
                return Ui.Yazi("—", true, 13, false, true);
            // The colour is looked up by the raw text in the field's colour map, falling back to
            // grey; the badge text is the display name from app.Goster.
            string renk = tanim?.Renkler != null && tanim.Renkler.TryGetValue(ham, out var r) ? r : "gri";
            return Ui.Rozet(app.Goster(varlik, alan, deger), renk, true);
        }

        public static System.Windows.Controls.TextBlock Kalin(string metin, string renk = null) {
            // The text is bold, and a colour key, when given, becomes a resource reference so it
            // follows theme changes.
            var t = Ui.Yazi(metin, false, 12.8, true, false);
            if (renk != null)
                t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, renk);
            return t;
        }

        /// <summary>Ana satır + küçük alt metin; alt metin rengi verilirse o renkte,
        /// verilmezse soluk yazılır.</summary>
        public static System.Windows.Controls.StackPanel IkiSatir(string ust, string alt, bool kalin = false, string altRengi = null) {
            // The first line always appears. A null, empty or whitespace sub-text adds nothing.
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(Ui.Yazi(ust, false, 12.8, kalin, true));
            if (!string.IsNullOrWhiteSpace(alt)) {
                // The second argument is true only when no colour was given, so the muted style
                // and a custom colour are never both applied.
                var s = Ui.Yazi(alt, altRengi == null, 11.5, false, true);
                if (altRengi != null)
                    s.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, altRengi);
                panel.Children.Add(s);
            }
            return panel;
        }

        /// <summary>Ana öge + küçük alt metin. Üst değer bir öge değilse metne
        /// çevrilir; gerilen öge sola yaslanır.</summary>
        public static System.Windows.Controls.StackPanel IkiSatirOge(object ust, string alt) {
            var p = new System.Windows.Controls.StackPanel();
            // Anything that is not a UIElement is turned into text. A stretched element is set to
            // the left, so a link does not fill the whole cell.
            var oge = ust as System.Windows.UIElement ?? Ui.Yazi(Cevir.Metin(ust), false, 12.8, false, false);
            if (oge is System.Windows.FrameworkElement fe && fe.HorizontalAlignment == System.Windows.HorizontalAlignment.Stretch)
                fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            if (oge is System.Windows.Controls.Button b)
                b.Padding = new System.Windows.Thickness(0); // Hayalet düğmenin kendi iç boşluğu, zaten sarılı bir hücrenin içinde.
            p.Children.Add(oge);
            if (!string.IsNullOrWhiteSpace(alt))
                p.Children.Add(Ui.Yazi(alt, true, 11.5, false, true));
            return p;
        }

        /// <summary>
        /// The link is set to the left with zero padding, so it lines up with plain text.
        /// </summary>
        public static System.Windows.Controls.Button Bag(string etiket, Action tikla) {
            var b = Ui.Baglanti(etiket, tikla);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            b.Padding = new System.Windows.Thickness(0);
            return b;
        }

        /// <summary>Bir satır içinde karışık yazım biçimiyle (kalın/normal) paragraf.</summary>
        public static System.Windows.Controls.TextBlock Paragraf(params (string Metin, bool Kalin)[] parcalar) {
            // Each part becomes a Run, SemiBold when its flag is set; all parts share one wrapping
            // line of text.
            var t = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13 };
            t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            foreach (var (metin, kalin) in parcalar)
                t.Inlines.Add(new System.Windows.Documents.Run(metin) { FontWeight = kalin ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal });
            return t;
        }

        /// <summary>
        /// The label takes the FieldLabel style through a resource reference; the hint line appears
        /// only when yardim is not null.
        /// </summary>
        public static System.Windows.Controls.StackPanel EtiketliDeger(string etiket, System.Windows.Controls.TextBlock deger, string yardim = null) {
            var p = new System.Windows.Controls.StackPanel();
            var lbl = new System.Windows.Controls.TextBlock { Text = etiket, Margin = new System.Windows.Thickness(0, 0, 0, 5) };
            lbl.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "FieldLabel");
            p.Children.Add(lbl);
            p.Children.Add(deger);
            if (yardim != null)
                p.Children.Add(Ui.Ipucu(yardim));
            return p;
        }

        // ------------------------------------------------------------------
        // Eylem kalıbı ve yönlendirme
        // ------------------------------------------------------------------

        /// <summary>
        /// Bir eylemi güvenle çalıştırır: doğrulama ve iş hatasını ekrandaki hata
        /// alanına yazar, hata alanı yoksa bildirim olarak gösterir.
        /// </summary>
        public static bool Dene(Uygulama app, Action islem, System.Windows.Controls.ContentControl hataAlani = null) {
            // On success a stale error in the error area is cleared. Only these two exception
            // types are handled and turned into a false result; any other exception propagates to
            // the caller.
            try {
                islem();
                if (hataAlani != null)
                    hataAlani.Content = null;
                return true;
            } catch (DogrulamaHatasi ex) {
                // All validation messages are joined with spaces into one text; without an error
                // area it is shown as a notification.
                string metin = string.Join(" ", ex.Hatalar.Values);
                if (hataAlani != null)
                    hataAlani.Content = Ui.Uyari(metin, "hata");
                else app.Bildir("hata", metin);
                return false;
            } catch (Hata ex) {
                // The exception message is shown in the error area when there is one, otherwise as
                // a notification.
                if (hataAlani != null)
                    hataAlani.Content = Ui.Uyari(ex.Message, "hata");
                else app.Bildir("hata", ex.Message);
                return false;
            }
        }

        /// <summary>Formdaki hata mesajı için yerinde açılan ve kapanan boş alan.</summary>
        public static System.Windows.Controls.ContentControl HataAlani() => new() { Focusable = false };

        // ------------------------------------------------------------------
        // Sayı okuma
        // ------------------------------------------------------------------

        public static long Id(SayfaBaglami b, string ad)
            => Cevir.SayisalMi(Rk.Metin(b.Al(ad))) ? Cevir.Tam(Rk.Metin(b.Al(ad))) : 0;

        /// <summary>
        /// Bir kayıt sayfasının kimliğini okur: sayfa verilen varlığın kendi
        /// sayfasıysa "id" parametresinden, değilse verilen parametreden.
        /// </summary>
        public static long KayitId(SayfaBaglami b, string varlik, string parametre)
            => b.Al("v") == varlik ? Id(b, "id") : Id(b, parametre);

        /// <summary>Sayfa parametrelerini değiştirip sayfayı yeniden açar.</summary>
        public static void Git(SayfaBaglami b, object parametreler = null) {
            // All existing parameters are cleared first, so any parameter not passed again is
            // dropped; null values are not stored.
            b.Parametreler.Clear();
            var sozluk = Gezgin.MetinSozlugu(parametreler);
            if (sozluk != null)
                foreach (var (ad, deger) in sozluk)
                    if (deger != null)
                        b.Parametreler[ad] = deger;
            // Yenile runs only after every new parameter is in place, so the reopened page reads
            // the complete set.
            b.Yenile();
        }

        /// <summary>Sayıyı binlik ayırıcısı olmadan metne çevirir; boş değer boş metin olur.</summary>
        public static string SayiMetni(object deger, int basamak = 2) {
            // Null or empty values give an empty string rather than a formatted zero.
            if (Cevir.NullVeyaBos(deger))
                return string.Empty;
            // Every "." is removed from the formatted number. Example: "1.234,5" becomes "1234,5".
            return Tr.SayiKisa(deger, basamak).Replace(".", string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// The invariant culture keeps hour parsing and the chart's two-digit hour labels
        /// independent of the user's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Denetim olayı türünün rozet rengi.</summary>
        internal static string DenetimRengi(string tur) => tur switch {
            "İade" => "mor",
            "İptal" => "gri",
            "Satır silme" or "Fiş silindi" => "kirmizi",
            "Fiş değiştirildi" => "turuncu",
            _ => "sari",
        };

        /// <summary>
        /// Fis counts completed receipts only, while the other fields are signed day totals, so
        /// returns reduce them.
        /// </summary>
        private sealed record GunOzeti(decimal Fis, decimal Ciro, decimal Kar, decimal Matrah, decimal Nakit, decimal Kart, decimal Veresiye);
    }
}

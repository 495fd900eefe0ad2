/*
 * Builds the purchase-invoice page in two modes, chosen by the page id. Without a draft invoice it
 * shows an XML upload form and lists of draft and processed invoices. With one it shows a
 * line-matching table where each invoice line is linked to a product, converted to stock units and
 * given an optional new sale price. The upload path stores the invoice through Rk.FaturaXmlAl and
 * then reopens the same page with the new id. On the matching screen, the Save and Process buttons
 * read the per-row controls, which are kept in SatirGirdisi objects, and write the lines back in
 * one database transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;

using static CY.Arayuz.Ui;

namespace RafKasaMarket;

/// <summary>Alış fatura içe aktarma (XML) ve satır eşleştirme.</summary>
public static class FaturaIsleSayfasi {
    /// <summary>
    /// Product ids and dates are formatted with the invariant culture, so the strings parsed back
    /// by Cevir.Tam and the stored yyyy-MM-dd dates do not depend on the user's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Kalem eşleşme türlerinin görünüm rozetleri.</summary>
    static readonly IReadOnlyDictionary<string, (string Etiket, string Ton)> EslesmeRozetleri =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal) {
            // Keys are the values of a line's eslesme column. Isle writes "elle" for manual
            // choices. A value missing from this table shows no badge unless the line is also
            // unlinked.
            ["hafiza"] = ("Hafıza", "yesil"),
            ["barkod"] = ("Barkod", "mavi"),
            ["ad"] = ("Ürün adı", "turkuaz"),
            ["benzer"] = ("Benzer ad — kontrol edin", "sari"),
            ["elle"] = ("Elle", "mor")
        };

    /// <summary>
    /// Shows the upload screen when the id is 0 or no record is found. A draft gets the matching
    /// screen. Any other status gets an info card, and its text assumes the only other statuses are
    /// processed or cancelled.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b) {
        var id = RkArayuz.Id(b, "id");
        var f = id != 0 ? app.Bul("alis_fatura", id) : null;
        if (f == null) return YuklemeEkrani(app, b);
        if (f.Metin("durum") != "taslak")
            return Kart(Dikey(12,
                Uyari($"{f.Metin("belge_no")} {(f.Metin("durum") == "islendi" ? "zaten işlenmiş." : "iptal edilmiş.")}", "bilgi"),
                RkArayuz.Cubuk(Buton("Fatura kaydı", "ana", "belge", () => Gezgin.Ac("alis_fatura", id)),
                               Buton("Yeni XML yükle", "hayalet", "yukle", () => RkArayuz.Git(b)))));
        return EslestirmeEkrani(app, b, f);
    }

    /// <summary>
    /// Upload screen. The chosen file path lives in the closure variable dosya, so the import
    /// button reads whatever was last picked. Cancelling the picker leaves the previous choice in
    /// place.
    /// </summary>
    static object YuklemeEkrani(Uygulama app, SayfaBaglami b) {
        var hata = RkArayuz.HataAlani();
        string? dosya = null;
        var dosyaAdi = Yazi("Dosya seçilmedi.", true, 13, false, false);
        dosyaAdi.VerticalAlignment = VerticalAlignment.Center;
        var secBtn = Buton("XML dosyası seç…", "ikincil", "klasor", () => {
            var yol = Ileti.DosyaSec("e-Fatura / e-Arşiv XML (*.xml)|*.xml|Tüm dosyalar (*.*)|*.*");
            if (yol == null) return;
            dosya = yol;
            // The label shows the file name plus its formatted size, which is read from disk at
            // the moment of picking.
            dosyaAdi.Text = Path.GetFileName(yol) + " · " + Tr.BoyutBicim(new FileInfo(yol).Length);
        });
        var metin = UzunMetin("ya da XML içeriğini yapıştırın", null,
            "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" …");
        metin.Kutu.MinHeight = 70;
        metin.Kutu.MaxHeight = 160;

        var yuklemeKart = Kart(Dikey(12,
            Dikey(6, UstBaslik("e-Fatura / e-Arşiv XML dosyası (UBL-TR)"), RkArayuz.Cubuk(secBtn, dosyaAdi)),
            metin,
            RkArayuz.Cubuk(Buton("Faturayı içe aktar", "ana", "yukle", () => {
                // Set inside the Dene action and read afterwards. A false result from Dene returns
                // before any query, notification or navigation runs.
                long yeni = 0;
                if (!RkArayuz.Dene(app, () => {
                    var icerik = metin.Deger.Trim();
                    string? kaynak = null;
                    // A selected file overrides any pasted text. The size limit is 10 × 1024 ×
                    // 1024 = 10,485,760 bytes, and it is checked before the file is read.
                    if (dosya != null) {
                        if (new FileInfo(dosya).Length > 10 * 1024 * 1024)
                            throw new Hata("XML dosyası 10 MB sınırını aşıyor.");
                        icerik = File.ReadAllText(dosya);
                        // The source file is stored as an attachment only when its extension is
                        // .xml. Pasted XML, or a file with another extension, passes a null
                        // source.
                        if (Path.GetExtension(dosya).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                            kaynak = app.DosyaKaydet(dosya, "alis_fatura");
                    }
                    if (icerik.Length == 0) throw new Hata("Bir XML dosyası seçin ya da XML metnini yapıştırın.");
                    yeni = Rk.FaturaXmlAl(app, icerik, kaynak);
                }, hata)) return;
                // Counts lines that were left without a product, to choose between a warning and a
                // success message.
                var eslesmeyen = app.Db.DegerTam("SELECT COUNT(*) FROM `alis_kalem` WHERE `alis_fatura_id` = ? AND `urun_id` IS NULL", yeni);
                app.Bildir(eslesmeyen > 0 ? "uyari" : "basari",
                    "Fatura içe aktarıldı." + (eslesmeyen > 0
                        ? $" {eslesmeyen} satır eşleşmedi: ürün seçin ya da yeni ürün açın."
                        : " Tüm satırlar eşleşti; kontrol edip işleyin."));
                // Reopens this page with the new invoice id, so Ciz finds a draft and renders the
                // matching screen.
                RkArayuz.Git(b, yeni);
            }),
            Buton("Elle fatura gir", "hayalet", "duzenle", () => Gezgin.YeniKayit("alis_fatura"))),
            Yazi("XML dosyasını entegratör portalınızdan (gelen kutusu → indir) ya da e-Arşiv portalından alın. Tedarikçi VKN ile bulunur, yoksa açılır; aynı ETTN ikinci kez kabul edilmez. Satırlar sırasıyla eşleştirme hafızası (tedarikçi ürün kodu), barkod ve ürün adıyla eşleştirilir.", true, 12, false, true)),
            "XML yükle");

        // Shows at most 30 drafts, newest invoice date first. Each row runs its own count query
        // for unmatched lines.
        var taslaklar = app.Listele("alis_fatura", new Kosul { ["durum"] = "taslak" }, "fatura_tarihi DESC", 30);
        var hazir = taslaklar.Select(t => {
            var eslesmeyen = app.Db.DegerTam("SELECT COUNT(*) FROM `alis_kalem` WHERE `alis_fatura_id` = ? AND `urun_id` IS NULL", t.Id);
            return new object[] {
                RkArayuz.Kalin(t.Metin("belge_no")), app.GorunumAdi("tedarikci", t.Tam("tedarikci_id")),
                t.Metin("fatura_no"), Tr.TarihBicim(t["fatura_tarihi"]), Tr.ParaBicim(t["genel_toplam"]),
                eslesmeyen > 0 ? Rozet($"{eslesmeyen} satır eşleşmedi", "kirmizi") : Rozet("Hazır", "yesil")
            };
        }).ToList();
        // Only the 8 most recent processed invoices are listed.
        var islenenler = app.Listele("alis_fatura", new Kosul { ["durum"] = "islendi" }, "fatura_tarihi DESC", 8);
        var islenenSatir = islenenler.Select(t => new object[] {
            t.Metin("belge_no"), app.GorunumAdi("tedarikci", t.Tam("tedarikci_id")),
            Tr.TarihBicim(t["fatura_tarihi"]), Tr.ParaBicim(t["genel_toplam"]),
            RkArayuz.SecimRozeti(app, "alis_fatura", "odeme_durumu", t["odeme_durumu"])
        }).ToList();
        // Row clicks index back into taslaklar and islenenler by position. This works because the
        // row lists were built with Select in the same order.
        return Dikey(16, hata, yuklemeKart,
            Kart(Tablo(new TabloSutunu[] {
                           new("Belge", false, "Auto", 0, false), new("Tedarikçi", false, "*", 0, true), new("Fatura no", false, "Auto", 0, false),
                           new("Tarih", false, "Auto", 0, false), new("Toplam", true, "Auto", 0, false), new("Eşleşme", false, "Auto", 0, false) },
                       hazir, null, i => RkArayuz.Git(b, taslaklar[i].Id), "İşlenmeyi bekleyen fatura yok.", true, null, false),
                "İşlenmeyi bekleyen faturalar"),
            Kart(Tablo(new TabloSutunu[] {
                           new("Belge", false, "Auto", 0, false), new("Tedarikçi", false, "*", 0, true), new("Tarih", false, "Auto", 0, false),
                           new("Toplam", true, "Auto", 0, false), new("Ödeme", false, "Auto", 0, false) },
                       islenenSatir, null, i => Gezgin.Ac("alis_fatura", islenenler[i].Id), "Henüz işlenmiş fatura yok.", true, null, false),
                "Son işlenen faturalar"));
    }

    /// <summary>
    /// Matching screen. Per-row controls are collected in girdiler, and the local Isle function
    /// reads them later when a button is pressed. The table rows and girdiler share the same index
    /// order as kalemler.
    /// </summary>
    static object EslestirmeEkrani(Uygulama app, SayfaBaglami b, Kayit f) {
        var id = f.Id;
        var hata = RkArayuz.HataAlani();
        var kalemler = app.Kalemler("alis_fatura", id);
        // Only active products are offered. Each option's value is the id as an invariant string.
        // Its label is name, then barcode if present, then id; for example a product 42 named
        // "Süt" with no barcode becomes "Süt · #42".
        var urunler = app.Db.Satirlar("SELECT `id`, `ad`, `barkod` FROM `urun` WHERE `aktif` = 1 ORDER BY `ad`");
        var secenekler = urunler.Select(u => new SecimOgesi(u.Id.ToString(Inv),
            u.Metin("ad") + (u.Bos("barkod") ? "" : " · " + u.Metin("barkod")) + " · #" + u.Id.ToString(Inv))).ToList();
        var kategoriler = app.Listele("urun_kategori", new Kosul(), "sira ASC, ad ASC");

        var tedId = f.Tam("tedarikci_id");
        var girdiler = new List<SatirGirdisi>();
        var satirlar = new List<object[]>();

        for (var i = 0; i < kalemler.Count; i++) {
            var k = kalemler[i];
            // The linked product is reloaded in full, because the cost, price, VAT and SKT rule
            // below all come from this row.
            var bagli = k.Bos("urun_id") ? null : app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
            var net = k.Ondalik("net_birim_maliyet");

            // Small factories for the date picker and batch box, so the linked and unlinked
            // branches build them with the same defaults taken from the line.
            DatePicker YeniSkt() => new DatePicker { SelectedDate = Cevir.Tarih(k["skt"]), Width = 140, ToolTip = "SKT / TETT" };
            TextBox YeniParti() => new TextBox { Text = k.Metin("parti_no"), Width = 140, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), ToolTip = "Parti no" };

            // Preselects the product already linked to the line, or nothing when the line is
            // unmatched.
            var secim = AramaliSecim(null, secenekler,
                bagli?.Id.ToString(Inv), "Ürün ara / seç…", false);
            secim.MinWidth = 200;
            var yeniG = new CheckBox { Content = "Yeni ürün aç", Margin = new Thickness(0, 6, 0, 2), FontSize = 12 };
            var yeniAd = new TextBox { Text = k.Metin("xml_urun_adi"), FontSize = 12, Margin = new Thickness(0, 2, 0, 2), ToolTip = "Yeni ürün adı" };
            var kategori = new ComboBox { FontSize = 12, ToolTip = "Kategori", DisplayMemberPath = "Etiket", SelectedValuePath = "Deger" };
            foreach (var kt in kategoriler)
                kategori.Items.Add(new SecimOgesi(kt.Id.ToString(Inv), kt.Metin("ad")));
            // The first category, ordered by sira then name, is the default for a new product.
            if (kategori.Items.Count > 0) kategori.SelectedIndex = 0;
            var yeniPanel = new StackPanel { Visibility = Visibility.Collapsed };
            yeniPanel.Children.Add(yeniAd);
            yeniPanel.Children.Add(kategori);
            // The new-product name and category inputs are shown only while the checkbox is
            // ticked. Isle reads the checkbox, not the panel's visibility.
            yeniG.Checked += (_, _) => yeniPanel.Visibility = Visibility.Visible;
            yeniG.Unchecked += (_, _) => yeniPanel.Visibility = Visibility.Collapsed;

            var urunHucre = new StackPanel();
            urunHucre.Children.Add(secim);
            urunHucre.Children.Add(yeniG);
            urunHucre.Children.Add(yeniPanel);

            var eslesmeEtiket = k.Metin("eslesme");
            // A known eslesme value shows its own badge. Otherwise a line with no product gets the
            // red "Eşleşmedi" badge, and a linked line with an unknown or empty value gets none.
            Border? eslesmeRozet = eslesmeEtiket is { Length: > 0 } && EslesmeRozetleri.TryGetValue(eslesmeEtiket, out var e)
                ? Rozet(e.Etiket, e.Ton) : bagli == null ? Rozet("Eşleşmedi", "kirmizi") : null;
            var faturaHucre = new StackPanel();
            faturaHucre.Children.Add(Yazi(k.Metin("xml_urun_adi"), false, 12.8, true, true));
            // Supplier code and barcode are joined only when present. For example, code "A1" with
            // an empty barcode gives "Kod A1".
            var kod = string.Join(" · ", new[] {
                k.Bos("tedarikci_kodu") ? null : $"Kod {k.Metin("tedarikci_kodu")}",
                k.Bos("barkod") ? null : k.Metin("barkod")
            }.Where(x => x != null));
            if (kod.Length > 0) faturaHucre.Children.Add(Yazi(kod, true, 11.5, false, true));
            if (eslesmeRozet != null) {
                eslesmeRozet.Margin = new Thickness(0, 4, 0, 0);
                faturaHucre.Children.Add(eslesmeRozet);
            }

            // The factor says how many stock units one invoice unit holds. The "=" label shows the
            // stored stok_miktari and is not recalculated while the box is edited.
            var carpanKutu = new TextBox { Text = Tr.SayiKisa(k["carpan"], 3), Width = 70, TextAlignment = TextAlignment.Right, ToolTip = "Çarpan (1 fatura birimi = ? stok birimi)" };
            var carpanHucre = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            carpanHucre.Children.Add(carpanKutu);
            carpanHucre.Children.Add(Yazi("= " + Tr.SayiKisa(k["stok_miktari"], 3), true, 11.5, false, false));

            // First line is the stored net unit cost. Second line rebuilds it as quantity, unit,
            // unit price and each discount above zero.
            var maliyet = RkArayuz.IkiSatir(Tr.ParaBicim(net),
                $"{Tr.SayiKisa(k["miktar"], 3)} {k.Metin("birim")} × {Tr.ParaBicim(k["birim_fiyat"])}"
                + (k.Ondalik("iskonto1") > 0 ? $" −%{Tr.SayiKisa(k["iskonto1"], 2)}" : "")
                + (k.Ondalik("iskonto2") > 0 ? $" −%{Tr.SayiKisa(k["iskonto2"], 2)}" : ""), true);

            decimal? oneri = null;
            DatePicker? skt = null;
            ComboBox? tarihTipi = null;
            TextBox? partiNo = null;
            object fiyatHucre;
            object sktHucre;
            if (bagli != null) {
                // The previous cost is the last purchase cost, or the average cost when the last
                // purchase cost is zero.
                var eskiMaliyet = bagli.Ondalik("son_alis_maliyeti") != 0 ? bagli.Ondalik("son_alis_maliyeti") : bagli.Ondalik("ortalama_maliyet");
                // Percent change of the new net cost against the previous cost, and 0 when there
                // is no positive previous cost. For example, old 10.00 and net 11.00 give +10%.
                var degisim = eskiMaliyet > 0 ? (net - eskiMaliyet) / eskiMaliyet * 100 : 0;
                var uygunOneri = Rk.OnerilenFiyat(app, bagli, net);
                // A price saved earlier on the line always wins. Otherwise a suggestion is
                // prefilled only when cost moved by at least 1% either way and the suggestion is
                // above the current sale price. For example, a 0.5% change gives an empty box.
                oneri = k.Bos("uygulanacak_satis_fiyati") ? (Math.Abs(degisim) >= 1 && uygunOneri > bagli.Ondalik("satis_fiyati") ? uygunOneri : null)
                                                          : k.Ondalik("uygulanacak_satis_fiyati");
                var kar = Rk.KarOrani(bagli.Ondalik("satis_fiyati"), bagli.Ondalik("kdv_orani"), net);
                var fiyatHucreStack = Dikey(2);
                var rozet = new WrapPanel();
                rozet.Children.Add(Yazi($"Eski {Tr.ParaBicim(eskiMaliyet)} ", false, 12, false, false));
                // Colour thresholds: +1% or more is red, −1% or less is green, and anything
                // between is grey.
                rozet.Children.Add(Rozet((degisim > 0 ? "+" : "") + Tr.SayiKisa(degisim, 1) + "%", degisim >= 1 ? "kirmizi" : degisim <= -1 ? "yesil" : "gri"));
                fiyatHucreStack.Children.Add(rozet);
                fiyatHucreStack.Children.Add(Yazi($"Fiyat {Tr.ParaBicim(bagli["satis_fiyati"])}{(kar != null ? $" · kâr %{Tr.SayiKisa(kar.Value, 1)}" : "")}",
                    false, 12, false, true));
                fiyatHucreStack.Children.Add(RkArayuz.Paragraf(("Öneri ", false), (Tr.ParaBicim(uygunOneri), true)));
                fiyatHucre = fiyatHucreStack;
                // Date, date-type and batch inputs are shown only when the product's rule has Skt.
                // Otherwise those fields stay null and Isle saves a null date and batch.
                if (Rk.UrunKural(app, bagli).Skt) {
                    skt = YeniSkt();
                    var tt = new ComboBox { Width = 140, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), DisplayMemberPath = "Etiket", SelectedValuePath = "Deger", ToolTip = "Tarih tipi" };
                    tarihTipi = tt;
                    tt.Items.Add(new SecimOgesi("skt", "SKT"));
                    tt.Items.Add(new SecimOgesi("tett", "TETT"));
                    tt.SelectedIndex = k.Metin("tarih_tipi") == "tett" ? 1 : 0;
                    partiNo = YeniParti();
                    var tarihHucre = new StackPanel();
                    tarihHucre.Children.Add(skt);
                    tarihHucre.Children.Add(tt);
                    tarihHucre.Children.Add(partiNo);
                    sktHucre = tarihHucre;
                }
                else {
                    sktHucre = Yazi("SKT takibi yok", true, 12, false, false);
                }
            }
            else {
                // An unmatched line always gets date and batch inputs but no date-type box, so its
                // tarih_tipi is saved as "skt".
                fiyatHucre = Yazi("Yeni üründe satış fiyatı boşsa öneri uygulanır.", true, 12, false, true);
                skt = YeniSkt();
                partiNo = YeniParti();
                var tarihHucre = new StackPanel();
                tarihHucre.Children.Add(skt);
                tarihHucre.Children.Add(partiNo);
                sktHucre = tarihHucre;
            }

            // An empty box means the product price is left unchanged. A value is stored on the
            // line, or becomes the new product's price.
            var fiyat = new TextBox { Text = oneri != null ? RkArayuz.SayiMetni(oneri.Value, 2) : "", Width = 110, TextAlignment = TextAlignment.Right, ToolTip = "Boş: fiyat değişmesin" };
            girdiler.Add(new SatirGirdisi {
                Kalem = k, Urun = secim, Yeni = yeniG, YeniAd = yeniAd, Kategori = kategori, Carpan = carpanKutu, Fiyat = fiyat,
                Skt = skt, TarihTipi = tarihTipi, PartiNo = partiNo
            });
            // Cell order must match the eight columns defined in the table below.
            satirlar.Add(new object[] { (i + 1).ToString(Inv), faturaHucre, urunHucre, carpanHucre, maliyet, fiyatHucre, fiyat, sktHucre });
        }

        var eslesmeyen = kalemler.Count(k => k.Bos("urun_id"));
        // The mismatch warning appears only when an XML total exists and differs from the computed
        // total by more than 1. For example, 100.00 against 101.50 warns, and 100.00 against
        // 100.80 does not.
        var xmlFarkli = f["xml_toplam"] != null && Math.Abs(f.Ondalik("xml_toplam") - f.Ondalik("genel_toplam")) > 1;

        var bilgi = TanimListesi(new[] {
            new KeyValuePair<string, object?>("Tedarikçi", RkArayuz.Bag(app.GorunumAdi("tedarikci", tedId), () => Gezgin.Ac("tedarikci", tedId))),
            new("Fatura no / tarih", $"{f.Metin("fatura_no")} · {Tr.TarihBicim(f["fatura_tarihi"])}".Trim(' ', '·')),
            new("ETTN", f.Metin("ettn")),
            new("Vade", Tr.TarihBicim(f["vade_tarihi"])),
            new("Matrah / KDV", $"{Tr.ParaBicim(f["ara_toplam"])} / {Tr.ParaBicim(f["kdv_toplam"])}"),
            new("Genel toplam", $"{Tr.ParaBicim(f["genel_toplam"])}{(f["xml_toplam"] != null ? $" (XML: {Tr.ParaBicim(f["xml_toplam"])})" : "")}")
        }, 3);

        var tablo = Tablo(new TabloSutunu[] {
                new("#", false, "Auto", 0, false),
                new("Faturadaki satır", false, "*", 140, true),
                new("Programdaki ürün", false, "1.4*", 210, false),
                new("Çarpan", true, "Auto", 0, false),
                new("Net maliyet", true, "Auto", 0, false),
                new("Maliyet ve fiyat", false, "*", 150, true),
                new("Yeni satış fiyatı", true, "Auto", 0, false),
                new("SKT / parti", false, "Auto", 0, false) },
            satirlar, null, null, "Kayıt bulunamadı.", true, null, false);

        var icerik = Dikey(16,
            hata,
            eslesmeyen > 0 ? Uyari($"{eslesmeyen} satır bir ürünle eşleşmedi. Ürünü listeden seçin ya da \"Yeni ürün aç\"ı işaretleyin; seçiminiz eşleştirme hafızasına yazılır ve sonraki faturalarda otomatik bağlanır.", "uyari")
                           : Uyari("Tüm satırlar eşleşti. Maliyet değişimini ve önerilen fiyatları kontrol edip \"Faturayı işle\"ye basın.", "basari"));
        if (xmlFarkli)
            icerik.Children.Add(Uyari("XML'deki ödenecek tutar hesaplanan toplamdan farklı; iskonto ve yuvarlamaları kontrol edin.", "uyari"));
        icerik.Children.Add(Kart(bilgi, f.Metin("belge_no") + " — fatura bilgileri"));
        icerik.Children.Add(Kart(Dikey(14,
                tablo,
                Yazi("Net maliyet = birim fiyat × (1 − iskonto 1) × (1 − iskonto 2) ÷ çarpan (KDV hariç, stok birimi başına). Önerilen fiyat = net maliyet × (1 + hedef kâr) × (1 + KDV), kategorinin yuvarlama kuralıyla. \"Yeni satış fiyatı\" boşsa ürünün fiyatı değişmez; doluysa fiyat geçmişine yazılır ve etiket kuyruğuna düşer.", true, 12, false, true),
                RkArayuz.Cubuk(Buton("Faturayı işle (stok + maliyet + fiyat)", "ana", "onay", IsleAct),
                               Buton("Eşleştirmeleri kaydet", "ikincil", "kaydet", KaydetAct),
                               Buton("Taslağı sil", "tehlike", "sil", SilAct))),
                "Satır eşleştirme"));

        // The Isle functions below are local functions, so they can be used as button actions
        // above even though they are declared after this return.
        return new SayfaIcerigi(icerik, "Fatura işleme — " + f.Metin("belge_no")) {
            Aksiyonlar = { Buton("Yeni XML yükle", "hayalet", "yukle", () => RkArayuz.Git(b)),
                           Buton("Fatura kaydı", "hayalet", "belge", () => Gezgin.Ac("alis_fatura", id)) }
        };

        // The "sil" case asks for confirmation and deletes the draft. Any other value rewrites
        // every line from its controls, and "isle" also marks the invoice processed.
        void Isle(string islem) {
            if (islem == "sil") {
                if (!Ileti.Sor("Taslak fatura silinsin mi?", "Taslağı sil", "Sil", "Vazgeç")) return;
                if (!RkArayuz.Dene(app, () => app.Sil("alis_fatura", id), hata)) return;
                app.Bildir("bilgi", "Taslak fatura silindi.");
                RkArayuz.Git(b);
                return;
            }
            // Filled inside the transaction and read afterwards for the success message.
            var yeniUrun = 0;
            var guncel = new List<Kayit>();
            // Runs inside one database transaction, so the product inserts, line updates and
            // invoice status change are kept or discarded together.
            if (!RkArayuz.Dene(app, () => app.Db.Islem(() => {
                // Reset at the start of the action, so the count and the line list contain only
                // what this run of the action produced.
                yeniUrun = 0;
                guncel.Clear();
                foreach (var g in girdiler) {
                    // Changes are made on the result of Kopya and collected in guncel, which is
                    // then saved together with the invoice.
                    var k = g.Kalem.Kopya();
                    // The factor and net cost change only when the box parses to a positive
                    // number; otherwise the stored values stay. For example, price 120, discounts
                    // 10% and 5%, factor 12: 120 × 0.9 × 0.95 ÷ 12 = 8.55.
                    if (Tr.SayiCoz(g.Carpan.Text) is { } carp && carp > 0) {
                        k["carpan"] = carp;
                        k["net_birim_maliyet"] = k.Ondalik("birim_fiyat") * (1 - k.Ondalik("iskonto1") / 100) * (1 - k.Ondalik("iskonto2") / 100) / carp;
                    }
                    if (g.Yeni.IsChecked == true) {
                        // With no category selected, for example when none exist at render time,
                        // the first category by sira then id is used.
                        var katId = Cevir.Tam((g.Kategori.SelectedItem as SecimOgesi)?.Deger);
                        if (katId == 0)
                            katId = app.Db.DegerTam("SELECT `id` FROM `urun_kategori` ORDER BY `sira`, `id` LIMIT 1");
                        // Non-digits are stripped. The barcode is kept only if it passes the EAN
                        // check and no product already has it; otherwise the new product gets no
                        // barcode.
                        var barkod = Regex.Replace(k.Metin("barkod"), @"\D", "");
                        var urunKaydi = new Kayit {
                            ["ad"] = g.YeniAd.Text.Trim() is { Length: > 0 } adText ? adText : k.Metin("xml_urun_adi"),
                            ["barkod"] = barkod.Length > 0 && Rk.EanGecerli(barkod) && Rk.BarkodBul(app, barkod) == null ? barkod : null,
                            ["kategori_id"] = katId,
                            ["kdv_orani"] = k.Ondalik("kdv_orani"),
                            ["son_alis_maliyeti"] = Rk.Y(k.Ondalik("net_birim_maliyet"), 4),
                            ["varsayilan_tedarikci_id"] = f.Tam("tedarikci_id"),
                            ["koli_ici_adet"] = Math.Max(1L, (long)Math.Round(k.Ondalik("carpan"), MidpointRounding.AwayFromZero)),
                            ["aktif"] = 1
                        };
                        // A typed price above zero is used as the sale price. Otherwise the price
                        // is suggested from a copy of the new record whose hedef_marj is null.
                        var fiyat = Tr.SayiCoz(g.Fiyat.Text);
                        var kural = urunKaydi.Kopya();
                        kural["hedef_marj"] = null;
                        urunKaydi["satis_fiyati"] = fiyat is > 0 ? fiyat : Rk.OnerilenFiyat(app, kural, k.Ondalik("net_birim_maliyet"));
                        // The id returned by Kaydet links the line to the product just created.
                        k["urun_id"] = app.Kaydet("urun", urunKaydi, null, null, KaydetSecenek.SessizSecenek);
                        k["eslesme"] = "elle";
                        // Cleared because the chosen price is already stored on the new product
                        // itself.
                        k["uygulanacak_satis_fiyati"] = null;
                        yeniUrun++;
                    }
                    else {
                        // An id that no longer exists in urun is treated as unmatched.
                        var urunId = Cevir.Tam(g.Urun.SeciliDeger);
                        if (urunId != 0 && app.Db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `id` = ?", urunId) == 0) urunId = 0;
                        // eslesme becomes "elle" only when the product changed; it becomes null
                        // when the link is removed. An unchanged link keeps its original match
                        // type.
                        if (urunId != k.Tam("urun_id")) k["eslesme"] = urunId != 0 ? "elle" : null;
                        k["urun_id"] = urunId != 0 ? (object)urunId : null;
                        // Blank text stores null. Non-blank text stores whatever SayiCoz returns
                        // for it.
                        k["uygulanacak_satis_fiyati"] = g.Fiyat.Text.Trim() is { Length: > 0 } oneriText
                            ? Tr.SayiCoz(oneriText) : (decimal?)null;
                    }
                    // Null when the row has no date picker or no date is chosen.
                    k["skt"] = g.Skt?.SelectedDate?.ToString("yyyy-MM-dd", Inv);
                    k["parti_no"] = Rk.BosaNull(g.PartiNo?.Text);
                    // Anything other than a chosen "tett", including a row without the box, is
                    // saved as "skt".
                    k["tarih_tipi"] = (g.TarihTipi?.SelectedItem as SecimOgesi)?.Deger == "tett" ? "tett" : "skt";
                    guncel.Add(k);
                }
                // For "kaydet" an empty header record is passed, so only the lines are written and
                // the status stays draft.
                app.Kaydet("alis_fatura", islem == "isle" ? new Kayit { ["durum"] = "islendi" } : new Kayit(), id, guncel);
            }), hata)) return;

            if (islem == "isle") {
                // Runs after the commit. It counts price changes whose source document is this
                // invoice's belge_no, excluding those with reason "yeni_urun". A second count
                // finds the changes waiting for approval.
                var fiyatDegisikligi = app.Db.DegerTam("SELECT COUNT(*) FROM `fiyat_degisim` WHERE `kaynak_belge` = ? AND `sebep` <> 'yeni_urun'", f.Metin("belge_no"));
                var onayda = app.Db.DegerTam("SELECT COUNT(*) FROM `fiyat_degisim` WHERE `kaynak_belge` = ? AND `onay_durumu` = 'onay_bekliyor'", f.Metin("belge_no"));
                app.Bildir("basari", $"{f.Metin("belge_no")} işlendi: {girdiler.Count} satır stoka ve maliyete işlendi"
                    + (yeniUrun > 0 ? $", {yeniUrun} yeni ürün açıldı" : "")
                    + (fiyatDegisikligi > 0 ? $", {fiyatDegisikligi} fiyat değişikliği" + (onayda > 0 ? $" ({onayda} tanesi patron onayında)" : " etiket kuyruğuna eklendi") : "") + ".");
                // After processing, the invoice record opens, because this page would now show
                // only the "already processed" card.
                Gezgin.Ac("alis_fatura", id);
            }
            else {
                app.Bildir("basari", "Eşleştirmeler kaydedildi." + (yeniUrun > 0 ? $" {yeniUrun} yeni ürün açıldı." : ""));
                // After saving, the page reloads so badges and suggestions reflect the saved
                // lines.
                RkArayuz.Git(b, id);
            }
        }

        void IsleAct() => Isle("isle");
        void KaydetAct() => Isle("kaydet");
        void SilAct() => Isle("sil");
    }

    /// <summary>Satır başına eşleştirme girdi alanları.</summary>
    sealed class SatirGirdisi {
        /// <summary>
        /// Kalem is the line record whose copy Isle edits. The required members are set for every
        /// row.
        /// </summary>
        public required Kayit Kalem { get; init; }
        public required AramaliSecimAlani Urun { get; init; }
        public required CheckBox Yeni { get; init; }
        public required TextBox YeniAd { get; init; }
        public required ComboBox Kategori { get; init; }
        public required TextBox Carpan { get; init; }
        public required TextBox Fiyat { get; init; }
        /// <summary>
        /// Null when the linked product has no SKT tracking.
        /// </summary>
        public DatePicker? Skt { get; init; }
        /// <summary>
        /// Set only for a linked product with SKT tracking, and null on unmatched rows.
        /// </summary>
        public ComboBox? TarihTipi { get; init; }
        public TextBox? PartiNo { get; init; }
    }
}

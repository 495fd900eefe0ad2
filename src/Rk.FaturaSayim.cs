using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>
/// Alış faturasının stoka, maliyete, partiye ve tedarikçi cari hesabına işlenmesi; e-Fatura XML
/// girişi ve satır eşleştirme; sayım farkları.
/// </summary>
public static partial class Rk
{
    // ==========================================================================================
    // TEDARİKÇİ CARİSİ
    // ==========================================================================================

    /// <summary>What the market owes the supplier: debts (invoices, carried-over balances) less payments, returns and discounts.</summary>
    public static decimal TedarikciBakiye(Uygulama app, long tedarikciId) =>
        Y(app.Db.DegerOndalik("SELECT COALESCE(SUM(COALESCE(`borc`,0) - COALESCE(`alacak`,0)),0) FROM `tedarikci_hareket` WHERE `tedarikci_id` = ?", tedarikciId), 2);

    /// <summary>Paid amount and payment state of an invoice from the supplier movements linked to it.</summary>
    public static void FaturaOdemeYenile(Uygulama app, long faturaId)
    {
        var f = faturaId == 0 ? null : app.Db.Satir("SELECT `genel_toplam` FROM `alis_fatura` WHERE `id` = ?", faturaId);
        if (f is null) return;
        var odenen = Y(app.Db.DegerOndalik("SELECT COALESCE(SUM(`alacak`),0) FROM `tedarikci_hareket` WHERE `alis_fatura_id` = ? AND `tur` <> 'fatura'", faturaId), 2);
        var durum = odenen + 0.004m >= f.Ondalik("genel_toplam") ? "odendi" : odenen > 0.004m ? "kismi" : "odenmedi";
        app.Db.Guncelle("alis_fatura", new Kayit { ["odenen"] = odenen, ["odeme_durumu"] = durum }, faturaId);
    }

    // ==========================================================================================
    // ALIŞ FATURASI İŞLEME
    // ==========================================================================================

    /// <summary>
    /// Posts a processed invoice: stock in (quantity × multiplier) per line, weighted average and
    /// last purchase cost, a batch for each line with an expiry date, the supplier-code memory with
    /// its multiplier, the price to apply, and the supplier's debt.
    /// </summary>
    public static void FaturaIsle(Uygulama app, Kayit f) => Sistem(() =>
    {
        var fid = f.Id;
        var tarih = f.Bos("fatura_tarihi") ? Tr.Simdi() : Gun(f["fatura_tarihi"]) + Tr.Simdi()[10..];
        foreach (var k in app.Kalemler("alis_fatura", fid))
        {
            var urun = app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
            if (urun is null) continue;
            var carpan = k.Ondalik("carpan") > 0 ? k.Ondalik("carpan") : 1m;
            var giris = Y(k.Ondalik("miktar") * carpan, 3);
            var net = k.Ondalik("net_birim_maliyet");
            var eskiMaliyet = urun.Ondalik("son_alis_maliyeti") != 0 ? urun.Ondalik("son_alis_maliyeti") : urun.Ondalik("ortalama_maliyet");
            var stok = urun.Ondalik("stok_miktari");
            // Stock already on hand keeps its cost in the average; with none (or negative) on hand
            // the new cost is the average.
            var ortalama = stok > 0 && stok + giris > 0 ? (stok * urun.Ondalik("ortalama_maliyet") + giris * net) / (stok + giris) : net;

            long? parti = null;
            if (!k.Bos("skt"))
                parti = app.Kaydet("parti_skt", new Kayit
                {
                    ["urun_id"] = urun.Id, ["alis_fatura_id"] = fid, ["parti_no"] = k["parti_no"], ["skt"] = k["skt"],
                    ["tarih_tipi"] = k.Bos("tarih_tipi") ? "skt" : k["tarih_tipi"], ["giris_miktar"] = giris, ["birim_maliyet"] = Y(net, 4),
                    ["durum"] = "satista",
                }, null, null, new KaydetSecenek { Denetim = false, Sessiz = true });
            app.Kaydet("stok_hareket", new Kayit
            {
                ["urun_id"] = urun.Id, ["parti_id"] = parti, ["tarih_saat"] = tarih, ["tur"] = "alis", ["miktar"] = giris,
                ["birim_maliyet"] = Y(net, 4), ["kaynak_tur"] = "alis_fatura", ["kaynak_id"] = fid, ["aciklama"] = "Alış: " + f.Metin("belge_no"),
            }, null, null, new KaydetSecenek { Denetim = false, Sessiz = true });
            app.Db.Guncelle("urun", new Kayit { ["ortalama_maliyet"] = Y(ortalama, 4), ["son_alis_maliyeti"] = Y(net, 4) }, urun.Id);
            app.Db.Guncelle("alis_kalem", new Kayit
            {
                ["parti_skt_id"] = parti, ["eski_maliyet"] = eskiMaliyet,
                ["maliyet_degisim"] = eskiMaliyet > 0 ? Y((net - eskiMaliyet) / eskiMaliyet * 100m, 2) : 0m,
                ["onerilen_satis_fiyati"] = OnerilenFiyat(app, urun, net),
            }, k.Id);
            Hafiza(app, f.Tam("tedarikci_id"), urun.Id, k, carpan);
            // A line price replaces the sale price, with this invoice as the reason and source.
            if (k.Ondalik("uygulanacak_satis_fiyati") > 0 && Math.Abs(k.Ondalik("uygulanacak_satis_fiyati") - urun.Ondalik("satis_fiyati")) > 0.0001m)
                Baglamda(new Dictionary<string, object?> { ["fiyat_sebep"] = "fatura", ["fiyat_kaynak"] = f.Metin("belge_no") },
                    () => app.Kaydet("urun", new Kayit { ["satis_fiyati"] = Y(k.Ondalik("uygulanacak_satis_fiyati"), 2) }, urun.Id, null, KaydetSecenek.SessizSecenek));
        }
        app.Kaydet("tedarikci_hareket", new Kayit
        {
            ["tedarikci_id"] = f.Tam("tedarikci_id"), ["tarih"] = Gun(tarih), ["tur"] = "fatura", ["tutar"] = f.Ondalik("genel_toplam"),
            ["alis_fatura_id"] = fid, ["aciklama"] = "Fatura " + (f.Bos("fatura_no") ? f.Metin("belge_no") : f.Metin("fatura_no")),
        }, null, null, new KaydetSecenek { Denetim = false, Sessiz = true });
    });

    /// <summary>Cancelling a processed invoice takes back its stock, costs, batches and debt.</summary>
    public static void FaturaGeriAl(Uygulama app, Kayit f) => Sistem(() =>
    {
        var fid = f.Id;
        foreach (var k in app.Kalemler("alis_fatura", fid))
        {
            var urun = app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
            if (urun is null) continue;
            // The average is unwound by taking the invoice's units out at the cost they came in.
            var giris = k.Ondalik("stok_miktari");
            var kalan = urun.Ondalik("stok_miktari") - giris;
            var ortalama = kalan > 0 ? (urun.Ondalik("stok_miktari") * urun.Ondalik("ortalama_maliyet") - giris * k.Ondalik("net_birim_maliyet")) / kalan : urun.Ondalik("ortalama_maliyet");
            app.Db.Guncelle("urun", new Kayit
            {
                ["ortalama_maliyet"] = Y(Math.Max(0m, ortalama), 4),
                ["son_alis_maliyeti"] = k.Ondalik("eski_maliyet") > 0 ? k.Ondalik("eski_maliyet") : urun.Ondalik("son_alis_maliyeti"),
            }, urun.Id);
        }
        // Movements go before their batches, which refuse to go while a movement points at them.
        foreach (var id in app.Db.KolonTam("SELECT `id` FROM `stok_hareket` WHERE `kaynak_tur` = 'alis_fatura' AND `kaynak_id` = ?", fid))
            app.Sil("stok_hareket", id);
        foreach (var id in app.Db.KolonTam("SELECT `id` FROM `parti_skt` WHERE `alis_fatura_id` = ?", fid))
            app.Sil("parti_skt", id);
        foreach (var id in app.Db.KolonTam("SELECT `id` FROM `tedarikci_hareket` WHERE `alis_fatura_id` = ? AND `tur` = 'fatura'", fid))
            app.Sil("tedarikci_hareket", id);
    });

    // The supplier's code (or invoice barcode) is remembered for the product with its multiplier.
    private static void Hafiza(Uygulama app, long tedarikciId, long urunId, Kayit k, decimal carpan)
    {
        var kod = BosaNull(k["tedarikci_kodu"]);
        var barkod = BosaNull(k["barkod"]);
        if (kod == null && barkod == null) return;
        var mevcut = app.Db.DegerTam(kod != null
            ? "SELECT `id` FROM `tedarikci_eslestirme` WHERE `tedarikci_id` = ? AND `tedarikci_kodu` = ?"
            : "SELECT `id` FROM `tedarikci_eslestirme` WHERE `tedarikci_id` = ? AND `tedarikci_kodu` IS NULL AND `tedarikci_barkod` = ?", tedarikciId, kod ?? barkod);
        app.Kaydet("tedarikci_eslestirme", new Kayit
        {
            ["tedarikci_id"] = tedarikciId, ["urun_id"] = urunId, ["tedarikci_kodu"] = kod, ["tedarikci_barkod"] = barkod, ["carpan"] = carpan,
        }, mevcut == 0 ? null : mevcut, null, new KaydetSecenek { Denetim = false, Sessiz = true });
    }

    // ==========================================================================================
    // EŞLEŞTİRME
    // ==========================================================================================

    /// <summary>
    /// Finds the product of an invoice line: the supplier's code in the memory first, then the
    /// barcode, then the same name, then the most similar name. No match gives a null product.
    /// </summary>
    public static Eslesme Eslestir(Uygulama app, long tedarikciId, string? kod, string? barkod, string? ad)
    {
        kod = BosaNull(kod);
        barkod = BosaNull(barkod);
        foreach (var (alan, deger) in new[] { ("tedarikci_kodu", kod), ("tedarikci_barkod", barkod) })
        {
            if (deger == null) continue;
            var h = app.Db.Satir("SELECT e.`urun_id`, e.`carpan` FROM `tedarikci_eslestirme` e JOIN `urun` u ON u.`id` = e.`urun_id` WHERE u.`aktif` = 1 AND e.`tedarikci_id` = ? AND e.`" + alan + "` = ? ORDER BY e.`id` DESC LIMIT 1", tedarikciId, deger);
            if (h != null) return new Eslesme(h.Tam("urun_id"), h.Ondalik("carpan") > 0 ? h.Ondalik("carpan") : null, "hafiza", 100);
        }
        // Active products only, the ones the invoice page offers.
        if (barkod != null && BarkodBul(app, barkod) is { } b && b.Urun.Bool("aktif")) return new Eslesme(b.Urun.Id, null, "barkod", 100);
        var aranan = AdNormal(ad ?? string.Empty);
        if (aranan.Length == 0) return new Eslesme(null, null, string.Empty, 0);
        var enIyi = (Id: 0L, Puan: 0);
        foreach (var u in app.Db.Satirlar("SELECT `id`, `ad` FROM `urun` WHERE `aktif` = 1"))
        {
            var normal = AdNormal(u.Metin("ad"));
            if (normal == aranan) return new Eslesme(u.Id, null, "ad", 100);
            var puan = Benzerlik(aranan, normal);
            if (puan > enIyi.Puan) enIyi = (u.Id, puan);
        }
        // Below 60 the names share too little to be offered, even for checking.
        return enIyi.Puan >= 60 ? new Eslesme(enIyi.Id, null, "benzer", enIyi.Puan) : new Eslesme(null, null, string.Empty, enIyi.Puan);
    }

    /// <summary>Share of shared words, 0–100 (Dice coefficient over the normalised words).</summary>
    private static int Benzerlik(string a, string b)
    {
        var x = a.Split(' ').ToHashSet();
        var y = b.Split(' ').ToHashSet();
        return x.Count + y.Count == 0 ? 0 : 200 * x.Intersect(y).Count() / (x.Count + y.Count);
    }

    /// <summary>
    /// The form names are compared in: lower case, Turkish letters folded to plain ones,
    /// punctuation to single spaces ("Süt 1,5 L" and "SUT 1.5L" both read "sut 1 5 l").
    /// </summary>
    public static string AdNormal(string metin)
    {
        var s = (metin ?? string.Empty).Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant()
            .Replace('ş', 's').Replace('ğ', 'g').Replace('ü', 'u').Replace('ö', 'o').Replace('ç', 'c').Replace('â', 'a').Replace('î', 'i').Replace('û', 'u');
        return Bosluklar.Replace(HarfDisi.Replace(RakamHarf.Replace(s, " "), " "), " ").Trim();
    }

    // Where digits and letters touch ("1.5l").
    private static readonly Regex RakamHarf = new(@"(?<=\p{N})(?=\p{L})|(?<=\p{L})(?=\p{N})", RegexOptions.Compiled);

    // ==========================================================================================
    // e-FATURA XML (UBL-TR)
    // ==========================================================================================

    /// <summary>
    /// Reads a UBL-TR invoice into a draft purchase invoice with its lines matched. The supplier is
    /// found by VKN or opened; the same ETTN is not accepted twice. Gives the new invoice's id.
    /// </summary>
    public static long FaturaXmlAl(Uygulama app, string icerik, string? kaynak)
    {
        var x = UblOku(icerik);
        if (!string.IsNullOrEmpty(x.Ettn) && app.Db.DegerTam("SELECT COUNT(*) FROM `alis_fatura` WHERE `ettn` = ? AND `durum` <> 'iptal'", x.Ettn.ToLowerInvariant()) > 0)
            throw new Hata("Bu fatura (ETTN " + x.Ettn + ") daha önce içe aktarılmış.");
        var t = x.Tedarikci;
        var tedarikciId = string.IsNullOrEmpty(t.Vkn) ? 0 : app.Db.DegerTam("SELECT `id` FROM `tedarikci` WHERE `vkn` = ? ORDER BY `id` LIMIT 1", t.Vkn);
        if (tedarikciId == 0)
            tedarikciId = app.Kaydet("tedarikci", new Kayit
            {
                ["unvan"] = string.IsNullOrEmpty(t.Unvan) ? "VKN " + t.Vkn : t.Unvan, ["vkn"] = t.Vkn, ["vergi_dairesi"] = t.VergiDairesi,
                ["telefon"] = t.Telefon, ["eposta"] = t.Eposta, ["aktif"] = 1,
            }, null, null, KaydetSecenek.SessizSecenek);
        var satirlar = x.Kalemler.Select(k =>
        {
            var e = Eslestir(app, tedarikciId, k.Kod, k.Barkod, k.Ad);
            return new Kayit
            {
                ["urun_id"] = e.UrunId, ["eslesme"] = BosaNull(e.Yontem), ["xml_urun_adi"] = k.Ad, ["tedarikci_kodu"] = BosaNull(k.Kod),
                ["barkod"] = BosaNull(k.Barkod), ["miktar"] = k.Miktar, ["birim"] = UblBirimleri.GetValueOrDefault(k.BirimKodu, k.BirimKodu),
                ["carpan"] = e.Carpan ?? 1m, ["birim_fiyat"] = k.BirimFiyat, ["iskonto1"] = k.Iskonto1, ["iskonto2"] = k.Iskonto2,
                ["kdv_orani"] = k.KdvOrani, ["tarih_tipi"] = "skt",
            };
        }).ToList();
        return app.Kaydet("alis_fatura", new Kayit
        {
            ["tedarikci_id"] = tedarikciId, ["fatura_no"] = x.FaturaNo, ["ettn"] = x.Ettn, ["fatura_tarihi"] = x.Tarih,
            ["vade_tarihi"] = BosaNull(x.Vade), ["tur"] = x.Tur, ["kaynak"] = "xml", ["durum"] = "taslak",
            ["xml_toplam"] = x.Odenecek, ["xml_dosya"] = kaynak,
        }, null, satirlar, KaydetSecenek.SessizSecenek);
    }

    private static readonly Dictionary<string, string> UblBirimleri = new(StringComparer.Ordinal)
    {
        ["CS"] = "koli", ["BX"] = "koli", ["PK"] = "paket", ["KGM"] = "kg", ["LTR"] = "lt", ["C62"] = "adet", ["NIU"] = "adet",
    };

    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>Reads the parts of a UBL-TR invoice the purchase invoice keeps.</summary>
    public static UblFatura UblOku(string icerik)
    {
        XElement kok;
        try { kok = XDocument.Parse(icerik).Root!; }
        catch (XmlException e) { throw new Hata("XML okunamadı: " + e.Message); }
        if (kok.Name.LocalName != "Invoice") throw new Hata("Bu bir UBL-TR e-Fatura (Invoice) belgesi değil.");
        string M(XElement? e, params string[] yol) =>
            yol.Aggregate(e, (a, ad) => a?.Element((ad == yol[^1] ? Cbc : Cac) + ad))?.Value.Trim() ?? string.Empty;
        decimal D(XElement? e, params string[] yol) =>
            decimal.TryParse(M(e, yol), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        var taraf = kok.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
        // A party may list several IDs (MERSISNO, TICARETSICILNO); the tax number is the one schemed VKN, or TCKN for a person.
        var vkn = taraf?.Elements(Cac + "PartyIdentification").Select(p => p.Element(Cbc + "ID"))
            .FirstOrDefault(i => i?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim();
        var profil = M(kok, "ProfileID");
        var kalemler = kok.Elements(Cac + "InvoiceLine").Select(s =>
        {
            // Discounts are the line's allowances (ChargeIndicator false) as percentages.
            var iskontolar = s.Elements(Cac + "AllowanceCharge").Where(a => M(a, "ChargeIndicator") != "true")
                .Select(a => D(a, "MultiplierFactorNumeric") * 100m).ToList();
            return new UblKalem(M(s, "Item", "Name"), M(s, "Item", "SellersItemIdentification", "ID"),
                M(s, "Item", "StandardItemIdentification", "ID"), D(s, "InvoicedQuantity"),
                s.Element(Cbc + "InvoicedQuantity")?.Attribute("unitCode")?.Value ?? string.Empty, D(s, "Price", "PriceAmount"),
                iskontolar.ElementAtOrDefault(0), iskontolar.ElementAtOrDefault(1), D(s, "TaxTotal", "TaxSubtotal", "Percent"),
                D(s, "LineExtensionAmount"));
        }).ToList();
        return new UblFatura(M(kok, "ID"), M(kok, "UUID"), M(kok, "IssueDate"), M(kok, "PaymentMeans", "PaymentDueDate"),
            profil == "EARSIVFATURA" ? "e_arsiv" : "e_fatura",
            new UblTaraf(vkn ?? M(taraf, "PartyIdentification", "ID"), M(taraf, "PartyName", "Name"), M(taraf, "PartyTaxScheme", "TaxScheme", "Name"),
                M(taraf, "Contact", "Telephone"), M(taraf, "Contact", "ElectronicMail")),
            kalemler, D(kok, "LegalMonetaryTotal", "PayableAmount"), D(kok, "TaxTotal", "TaxAmount"));
    }

    // ==========================================================================================
    // SAYIM
    // ==========================================================================================

    /// <summary>
    /// Arranges a count's lines: one line per product (repeated scans add up), the stock and cost
    /// at the first scan, the difference and its value; and the line count on the count.
    /// </summary>
    public static void SayimDuzenle(Uygulama app, long sayimId)
    {
        var db = app.Db;
        var ilkler = new Dictionary<long, Kayit>();
        foreach (var k in app.Kalemler("sayim", sayimId))
        {
            if (ilkler.TryGetValue(k.Tam("urun_id"), out var ilk))
            {
                ilk["sayilan_miktar"] = ilk.Ondalik("sayilan_miktar") + k.Ondalik("sayilan_miktar");
                db.SilId("sayim_kalem", k.Id);
                continue;
            }
            ilkler[k.Tam("urun_id")] = k;
        }
        foreach (var k in ilkler.Values)
        {
            var u = db.Satir("SELECT `stok_miktari`, `ortalama_maliyet` FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
            if (k["sistem_miktar"] == null) k["sistem_miktar"] = u?.Ondalik("stok_miktari") ?? 0m;
            if (k["birim_maliyet"] == null) k["birim_maliyet"] = u?.Ondalik("ortalama_maliyet") ?? 0m;
            k["fark"] = Y(k.Ondalik("sayilan_miktar") - k.Ondalik("sistem_miktar"), 3);
            k["fark_tutar"] = Y(k.Ondalik("fark") * k.Ondalik("birim_maliyet"), 2);
            db.Guncelle("sayim_kalem", k, k.Id);
        }
        db.Guncelle("sayim", new Kayit { ["kalem_adedi"] = (long)ilkler.Count }, sayimId);
    }

    /// <summary>An approved count writes each difference as a stock correction ("sayim" movement).</summary>
    public static void SayimOnayla(Uygulama app, Kayit s) => Sistem(() =>
    {
        foreach (var k in app.Kalemler("sayim", s.Id).Where(k => Math.Abs(k.Ondalik("fark")) >= 0.0005m))
            app.Kaydet("stok_hareket", new Kayit
            {
                ["urun_id"] = k.Tam("urun_id"), ["tarih_saat"] = Tr.Simdi(), ["tur"] = "sayim", ["miktar"] = k.Ondalik("fark"),
                ["birim_maliyet"] = k["birim_maliyet"], ["kaynak_tur"] = "sayim", ["kaynak_id"] = s.Id,
                ["aciklama"] = "Sayım farkı: " + s.Metin("sayim_no"),
            }, null, null, new KaydetSecenek { Denetim = false, Sessiz = true });
    });
}

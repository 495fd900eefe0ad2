/*
 * Fills a sample market with data by saving records through Uygulama.Kaydet in the order their
 * references need: categories and suppliers, then products from a static table, then dated price
 * changes, three processed purchase invoices, supplier payments, yesterday's closed till, a draft
 * dairy count and finally an incoming e-invoice XML passed to Rk.FaturaXmlAl. Records are
 * addressed by Rk.Id over fixed strings such as "urun:sut1", and every date is a day offset from
 * Saat.Bugun. Yukle's local dictionaries carry ids and barcodes from one step to the next, so
 * later steps only work after the earlier saves have run.
 */
using System.Globalization;
using System.Text;
using CY.Veri;

namespace RafKasaMarket;

// Örnek marketin neredeyse tamamı dolu olsun diye hepsi için sözde veri üretir.
// Bütün liste verileri Uygulama.Kaydet ile eklenir.
public static class RkDemo
{
    /// <summary>
    /// Dates, amounts and counts go into stored text and XML, so they are formatted with the
    /// invariant culture to get a '.' decimal separator and the same digits on any machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Passed as the options argument of every Kaydet call in this class.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Positional fields: Kat and Ted are keys into Kategoriler and Tedarikciler, Fiyat is the sale
    /// price, Maliyet the unit cost, Net and Olcu the pack size (tereyag: 500 and "g"), Kritik the
    /// critical stock, Koli the units per box, Acilis the opening stock, Raf the shelf, Hizli a 1/0
    /// fast-seller flag, Plu the scale code (null for packed goods) and Sure the lead time in days.
    /// </summary>
    private sealed record UrunTanimi(string Kat, string Ted, string Ad, string Marka, string Birim,
        decimal Fiyat, decimal Maliyet, decimal? Net, string? Olcu, decimal Kritik, long Koli, decimal Acilis,
        string Raf, int Hizli, long? Plu, int Sure);

    /// <summary>
    /// The string in each tuple is the product key: it feeds Rk.Id("urun:" + key), the barcode and
    /// product-code seeds, and the FaturaSatiri.Urun references, so it must be unique because
    /// ToDictionary in Yukle throws on a repeated key.
    /// </summary>
    private static readonly (string, UrunTanimi)[] Urunler =
    [
        // --- Süt ürünleri ---
        ("sut1", new("sut", "uludag", "Tam Yağlı Süt 1 L", "Yaylasüt", "adet", 42.50m, 32.00m, 1m, "lt", 12, 12, 36, "Soğutucu-1", 1, null, 2)),
        ("yogurt", new("sut", "uludag", "Tam Yağlı Yoğurt 1,5 kg", "Yaylasüt", "adet", 94.75m, 72.00m, 1.5m, "kg", 6, 6, 14, "Soğutucu-1", 0, null, 2)),
        ("ayran", new("sut", "uludag", "Ayran 1 L", "Yaylasüt", "adet", 34.75m, 25.80m, 1m, "lt", 8, 12, 20, "Soğutucu-1", 0, null, 2)),
        ("tereyag", new("sut", "uludag", "Tereyağı 500 g", "Bereket", "adet", 315.00m, 238.00m, 500m, "g", 10, 10, 10, "Soğutucu-2", 0, null, 3)),
        ("yumurta", new("sut", "marmara", "Yumurta 30'lu (L boy)", "Köy Tavuğu", "adet", 189.00m, 148.00m, 30m, "adet", 15, 1, 15, "A-1", 1, null, 3)),

        // Şarküteri (Erciyes) 
        ("beyaz", new("sarkuteri", "erciyes", "Ezine Tipi Tam Yağlı Beyaz Peynir", "Erciyes", "kg", 420.00m, 298.00m, null, null, 3, 1, 9, "Şarküteri", 0, 101, 4)),
        ("kasar", new("sarkuteri", "erciyes", "Taze Kaşar Peyniri", "Erciyes", "kg", 520.00m, 372.00m, null, null, 3, 1, 8, "Şarküteri", 0, 102, 4)),
        ("sucuk", new("sarkuteri", "erciyes", "Kasap Sucuk", "Erciyes", "kg", 780.00m, 555.00m, null, null, 8, 1, 5, "Şarküteri", 0, 103, 4)),
        ("zeytin", new("sarkuteri", "erciyes", "Gemlik Siyah Zeytin (2XL)", "Erciyes", "kg", 260.00m, 172.00m, null, null, 3, 1, 12, "Şarküteri", 0, 104, 4)),
        ("salam", new("sarkuteri", "erciyes", "Dana Salam 200 g", "Erciyes", "adet", 84.50m, 58.00m, 200m, "g", 6, 12, 18, "Soğutucu-2", 0, null, 4)),

        // --- Temel gıda (Marmara) ---
        ("pirinc", new("temel", "marmara", "Baldo Pirinç 1 kg", "Anadolu Bereket", "adet", 89.90m, 67.50m, 1m, "kg", 10, 10, 30, "B-2", 0, null, 5)),
        ("mercimek", new("temel", "marmara", "Kırmızı Mercimek 1 kg", "Anadolu Bereket", "adet", 74.90m, 55.00m, 1m, "kg", 10, 10, 25, "B-2", 0, null, 5)),
        ("yag", new("temel", "marmara", "Ayçiçek Yağı 5 L", "Güneşli", "adet", 449.90m, 352.00m, 5m, "lt", 4, 4, 12, "B-3", 0, null, 5)),
        ("seker", new("temel", "marmara", "Toz Şeker 5 kg", "Tatlıova", "adet", 219.90m, 172.00m, 5m, "kg", 5, 4, 14, "B-3", 0, null, 5)),
        ("un", new("temel", "marmara", "Buğday Unu 5 kg", "Değirmen", "adet", 154.90m, 118.00m, 5m, "kg", 5, 4, 12, "B-3", 0, null, 5)),
        ("makarna", new("temel", "marmara", "Spagetti Makarna 500 g", "Değirmen", "adet", 21.90m, 14.60m, 500m, "g", 24, 20, 60, "B-1", 1, null, 5)),
        ("salca", new("temel", "marmara", "Domates Salçası 830 g", "Tatlıova", "adet", 79.90m, 57.50m, 830m, "g", 8, 12, 24, "B-1", 0, null, 5)),
        ("cay", new("temel", "marmara", "Siyah Çay 1 kg", "Rize Bahçe", "adet", 289.90m, 219.00m, 1m, "kg", 6, 12, 18, "B-4", 0, null, 5)),

        // Atıştırmalıklar

        ("cikolata", new("atistirmalik", "marmara", "Sütlü Çikolata 80 g", "Kakaolu", "adet", 39.90m, 26.40m, 80m, "g", 20, 24, 72, "Kasa önü", 1, null, 5)),
        ("cips", new("atistirmalik", "marmara", "Patates Cipsi 150 g", "Çıtır", "adet", 54.90m, 37.20m, 150m, "g", 12, 18, 36, "C-1", 0, null, 5)),
        ("biskuvi", new("atistirmalik", "marmara", "Kakaolu Bisküvi 300 g", "Kakaolu", "adet", 32.90m, 22.10m, 300m, "g", 12, 24, 48, "C-1", 0, null, 5)),

        // --- İçecek ve su ---
        ("kola", new("icecek", "nilufer", "Kola 2,5 L", "Serinsu", "adet", 74.90m, 50.40m, 2.5m, "lt", 12, 6, 48, "İçecek dolabı", 1, null, 3)),
        ("soda", new("icecek", "nilufer", "Maden Suyu 6x200 ml", "Kaynarca", "adet", 39.90m, 25.20m, 1200m, "ml", 10, 4, 30, "İçecek dolabı", 0, null, 3)),
        ("su", new("icecek", "nilufer", "İçme Suyu 5 L", "Kaynarca", "adet", 34.90m, 19.80m, 5m, "lt", 20, 2, 60, "Depo önü", 1, null, 3)),
        ("meyvesuyu", new("icecek", "nilufer", "Karışık Meyve Suyu 1 L", "Serinsu", "adet", 49.90m, 32.60m, 1m, "lt", 8, 12, 24, "İçecek dolabı", 0, null, 3)),

        // Temizlik malzemeleri

        ("deterjan", new("temizlik", "hijyen", "Bulaşık Deterjanı 1,5 L", "Parlak", "adet", 109.90m, 76.00m, 1.5m, "lt", 6, 12, 18, "D-1", 0, null, 7)),
        ("camasirsuyu", new("temizlik", "hijyen", "Çamaşır Suyu 4 L", "Parlak", "adet", 89.90m, 60.50m, 4m, "lt", 6, 4, 16, "D-1", 0, null, 7)),
        ("tuvalet", new("temizlik", "hijyen", "Tuvalet Kâğıdı 32'li", "Bulut Kâğıt", "adet", 389.90m, 289.00m, 32m, "adet", 8, 1, 8, "D-2", 0, null, 7)),

        // Meyve Sebze (Hal)
 
        ("domates", new("manav", "hal", "Domates", null, "kg", 39.90m, 24.00m, null, null, 10, 1, 25, "Manav", 0, 201, 1)),
        ("muz", new("manav", "hal", "Muz (yerli)", null, "kg", 79.90m, 52.00m, null, null, 6, 1, 18, "Manav", 0, 202, 1)),

        // Fırın

        ("ekmek", new("firin", "firin", "Ekmek 250 g", "Gündoğdu", "adet", 15.00m, 11.00m, 250m, "g", 0, 1, 40, "Kasa önü", 1, null, 1)),

        // Alkollü içecekler

        ("bira", new("alkol", "bayi", "Bira 50 cl Kutu", "Arpa Altın", "adet", 89.00m, 67.00m, 500m, "ml", 24, 24, 48, "İçecek dolabı", 0, null, 7)),

        // Sigara

        ("sigara", new("tutun", "bayi", "Sigara 20'li (Kırmızı)", "Örnek Tütün", "adet", 105.00m, 81.40m, 20m, "adet", 30, 10, 60, "Kasa arkası", 1, null, 7))
    ];

    // Section names of the product table: the categories, and the suppliers its tuples point at.
    private static readonly (string, string)[] Kategoriler =
    [
        ("sut", "Süt ürünleri"), ("sarkuteri", "Şarküteri"), ("temel", "Temel gıda"), ("atistirmalik", "Atıştırmalıklar"),
        ("icecek", "İçecek ve su"), ("temizlik", "Temizlik malzemeleri"), ("manav", "Meyve sebze"), ("firin", "Fırın"),
        ("alkol", "Alkollü içecekler"), ("tutun", "Sigara"),
    ];

    /// <summary>
    /// Keys here must cover every Ted value in Urunler, because Yukle looks each one up in tedKaydi
    /// by that key.
    /// </summary>
    private static readonly (string, string)[] Tedarikciler =
    [
        ("uludag", "Uludağ Süt Ürünleri"), ("marmara", "Marmara Temel Gıda"), ("erciyes", "Erciyes Şarküteri"), ("nilufer", "Nilüfer İçecek"),
        ("hijyen", "Hijyen Temizlik"), ("hal", "Hal Meyve Sebze"), ("firin", "Gündoğdu Fırın"), ("bayi", "Bayi (içki ve sigara)"),
    ];

    // Yardımcılar
    private static string Gun(int n)
    {
        // Negative n gives a past day; Gun(-1) is yesterday as yyyy-MM-dd.
        return Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// saat is expected as HH:mm, since ":00" seconds are appended; An(-7, "08:30") gives the date
    /// a week ago followed by " 08:30:00".
    /// </summary>
    private static string An(int n, string saat = "09:00")
    {
        return Gun(n) + " " + saat + ":00";
    }

    /// <summary>
    /// Splits an amount greedily over Rk.Banknotlar in the order that list yields them: for each
    /// denomination it takes the whole count that fits, records it and subtracts it before moving
    /// to the next.
    /// </summary>
    internal static string BanknotMetni(decimal tutar)
    {
        // Denominations whose count is zero add no entry, so an amount smaller than every
        // denomination gives an empty string.
        var parca = new List<string>();
        foreach (var (ad, deger) in Rk.Banknotlar)
        {
            var adet = (long)Math.Floor(Rk.Y(tutar / deger, 6));
            if (adet > 0)
            {
                // Dots in the denomination name are turned into commas for the Turkish decimal
                // style.
                parca.Add(ad.Replace('.', ',') + " ₺ × " + adet.ToString(Inv));
                // The reduced remainder is what the next, later-listed denomination is divided
                // into.
                tutar = Rk.Y(tutar - adet * deger, 2);
            }
        }

        return string.Join(", ", parca);
    }

    /// <summary>
    /// Always two decimals with a dot, e.g. 33.92.
    /// </summary>
    internal static string Para(decimal x) => Rk.Y(x, 2).ToString("0.00", Inv);
    /// <summary>
    /// '&amp;' is replaced first; done later, it would also turn the '&amp;' of the "&amp;lt;" and
    /// "&amp;gt;" just produced into "&amp;amp;".
    /// </summary>
    internal static string XmlKacis(string s) => s.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);

    // Gelen kutusuna düşen örnek bir e-fatura XML'i.

    private static string OrnekXml(Kayit tedarikci, string salcaBarkodu)
    {
        // Equals the sum of the three line totals below: 4 × 336.00 + 2 × 714.00 + 1 × 620.00 =
        // 1344 + 1428 + 620 = 3392.00.
        var matrah = 3392.00m;
        // The header totals use the same 1 percent rate as each XmlSatir line, so tax is 33.92 and
        // payable 3425.92; the issue date is today and the due date 30 days later. Only the salça
        // line carries a barcode, the makarna line's seller code MG-1003 is the Kod used on the
        // earlier marmara invoice, and nohut has no product in Urunler.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
               + "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" "
               + "xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" "
               + "xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">"
               + "<cbc:UBLVersionID>2.1</cbc:UBLVersionID>"
               + "<cbc:CustomizationID>TR1.2</cbc:CustomizationID>"
               + "<cbc:ProfileID>TICARIFATURA</cbc:ProfileID>"
               + "<cbc:ID>MAR" + Saat.Bugun.Year.ToString(Inv) + "000004981</cbc:ID>"
               + "<cbc:UUID>3f2a7c1e-5b8d-4e09-a6c4-9d1e2f3a4b5c</cbc:UUID>"
               + "<cbc:IssueDate>" + Gun(0) + "</cbc:IssueDate>"
               + "<cbc:InvoiceTypeCode>SATIS</cbc:InvoiceTypeCode>"
               + "<cbc:DocumentCurrencyCode>TRY</cbc:DocumentCurrencyCode>"
               + "<cac:AccountingSupplierParty><cac:Party><cac:PartyIdentification>"
               + "<cbc:ID schemeID=\"VKN\">" + tedarikci.Metin("vkn") + "</cbc:ID>"
               + "</cac:PartyIdentification><cac:PartyName><cbc:Name>" + XmlKacis(tedarikci.Metin("unvan")) + "</cbc:Name></cac:PartyName>"
               + "<cac:PartyTaxScheme><cac:TaxScheme><cbc:Name>Osmangazi</cbc:Name></cac:TaxScheme></cac:PartyTaxScheme>"
               + "</cac:Party></cac:AccountingSupplierParty>"
               + "<cac:PaymentMeans><cbc:PaymentMeansCode>42</cbc:PaymentMeansCode>"
               + "<cbc:PaymentDueDate>" + Gun(30) + "</cbc:PaymentDueDate></cac:PaymentMeans>"
               + "<cac:TaxTotal><cbc:TaxAmount currencyID=\"TRY\">" + Para(matrah * 0.01m) + "</cbc:TaxAmount></cac:TaxTotal>"
               + "<cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID=\"TRY\">" + Para(matrah) + "</cbc:LineExtensionAmount>"
               + "<cbc:PayableAmount currencyID=\"TRY\">" + Para(matrah * 1.01m) + "</cbc:PayableAmount></cac:LegalMonetaryTotal>"
               + XmlSatir(1, "SPAGETTI MAKARNA 500 GR X20", "MG-1003", null, 4, 336.00m)
               + XmlSatir(2, "DOMATES SALCASI 830 GR X12", "MG-2010", salcaBarkodu, 2, 714.00m)
               + XmlSatir(3, "NOHUT 1 KG YERLI X10", "MG-3001", null, 1, 620.00m)
               + "</Invoice>";
    }

    internal static string XmlSatir(int no, string ad, string kod, string barkod, decimal miktar, decimal fiyat)
    {
        var tutar = Para(miktar * fiyat);
        var vergi = Para(miktar * fiyat * 0.01m);
        // When barkod is null or empty the StandardItemIdentification element is left out
        // entirely, so such a line can only be matched by its seller code or name.
        return "<cac:InvoiceLine><cbc:ID>" + no.ToString(Inv) + "</cbc:ID>"
               + "<cbc:InvoicedQuantity unitCode=\"CS\">" + miktar.ToString("0.###", Inv) + "</cbc:InvoicedQuantity>"
               + "<cbc:LineExtensionAmount currencyID=\"TRY\">" + tutar + "</cbc:LineExtensionAmount>"
               + "<cac:TaxTotal><cbc:TaxAmount currencyID=\"TRY\">" + vergi + "</cbc:TaxAmount>"
               + "<cac:TaxSubtotal><cbc:TaxableAmount currencyID=\"TRY\">" + tutar + "</cbc:TaxableAmount>"
               + "<cbc:TaxAmount currencyID=\"TRY\">" + vergi + "</cbc:TaxAmount><cbc:Percent>1</cbc:Percent>"
               + "<cac:TaxCategory><cac:TaxScheme><cbc:Name>KDV</cbc:Name><cbc:TaxTypeCode>0015</cbc:TaxTypeCode></cac:TaxScheme></cac:TaxCategory>"
               + "</cac:TaxSubtotal></cac:TaxTotal>"
               + "<cac:Item><cbc:Name>" + XmlKacis(ad) + "</cbc:Name>"
               + "<cac:SellersItemIdentification><cbc:ID>" + kod + "</cbc:ID></cac:SellersItemIdentification>"
               + (string.IsNullOrEmpty(barkod) ? string.Empty
                   : "<cac:StandardItemIdentification><cbc:ID>" + barkod + "</cbc:ID></cac:StandardItemIdentification>")
               + "</cac:Item><cac:Price><cbc:PriceAmount currencyID=\"TRY\">" + Para(fiyat) + "</cbc:PriceAmount></cac:Price>"
               + "</cac:InvoiceLine>";
    }

    /// <summary>
    /// Miktar counts boxes when Carpan is above 1 (Carpan being the units per box), Fiyat is the
    /// price per that unit, SktGun is the expiry as a day offset, Kod the supplier's own item code,
    /// Uygula a sale price carried on the invoice line and Parti a batch number.
    /// </summary>
    private sealed record FaturaSatiri(string Urun, decimal Miktar, decimal Carpan, decimal Fiyat,
        decimal Isk = 0, int? SktGun = null, string? Kod = null, decimal? Uygula = null, string? Parti = null);

    /// <summary>
    /// Assumes an empty database: every save with an id uses a fixed Rk.Id key, and the steps below
    /// depend on one another in the order written.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Supplier records are stored here under their Tedarikciler key; OrnekXml later reads
        // "vkn" and "unvan" from the marmara entry.
        var tedKaydi = app.Db.Sir;
        Rk.HayaletYaz(app, "RkDemo dolmadan ÖNCE yazılmış alan \"{0}\"", "marka", "net", "urunolcu", "critical_stock");
        // The categories and suppliers the product table names are created first, under stable keys.
        foreach (var (k, ad) in Kategoriler)
            app.Kaydet("urun_kategori", new Kayit { ["ad"] = ad, ["alkol_mu"] = k == "alkol" ? 1 : 0, ["tutun_mu"] = k == "tutun" ? 1 : 0 }, Rk.Id($"kategori:{k}"), null, S);
        // Each supplier's tax number is a fixed number per key, zero-padded to 10 digits, and the
        // saved record is read back with app.Bul so its Id is available to products and invoices.
        foreach (var (k, unvan) in Tedarikciler)
            tedKaydi[k] = app.Bul("tedarikci", app.Kaydet("tedarikci", new Kayit { ["unvan"] = unvan, ["vkn"] = RkVeri.SabitSayi($"tedarikci:{k}:vkn").ToString("D10", Inv), ["aktif"] = 1 }, Rk.Id($"tedarikci:{k}"), null, S));

        // Lookup from product key to its definition, used by the invoice builder for names and PLU
        // checks.
        var tanim = Urunler.ToDictionary(x => x.Item1, x => x.Item2);
        var urunId = new Dictionary<string, long>();
        var barkodlar = new Dictionary<string, string>();
        foreach (var (k, u) in Urunler)
        {
            // PLU items get their PLU zero-padded to 13 digits as the barcode (101 becomes
            // "0000000000101"); the rest get a "20"-prefixed code from the product key passed
            // through Rk.Ean13, so the same key gives the same barcode on every run.
            barkodlar[k] = u.Plu is > 0 ? u.Plu.Value.ToString("D13") : Rk.Ean13("20" + RkVeri.SabitSayi($"urun:{k}:barkod"));
            // Without a PLU, the product code is "MG-" plus the first letters of the supplier and
            // category keys plus a number padded to at least three digits, so pirinc starts with
            // "MG-mt". PLU items sell by kg and default to a net amount of 1 when Net is null;
            // every product is saved with kdv_orani 1.
            urunId[k] = app.Kaydet("urun", new Kayit
            {
                ["barkod"] = barkodlar[k],
                ["urun_kodu"] = u.Plu?.ToString(Inv) ?? $"MG-{u.Ted[0]}{u.Kat[0]}{RkVeri.SabitSayi($"urun:{k}:urun_kodu"):D3}",
                ["ad"] = u.Ad, ["xml_urun_adi"] = Tr.TrBuyuk(u.Ad), ["marka"] = u.Marka, ["kategori_id"] = Rk.Id($"kategori:{u.Kat}"),
                ["varsayilan_tedarikci_id"] = tedKaydi[u.Ted]!.Id, ["aktif"] = 1,
                ["satis_fiyati"] = u.Fiyat, ["son_alis_maliyeti"] = u.Maliyet,
                ["acilis_stogu"] = u.Acilis, ["kritik_stok"] = u.Kritik,
                ["raf_yeri"] = u.Raf,
                ["satis_birimi"] = u.Plu is > 0 ? "kg" : "adet",
                ["stoklu_urun"] = 1,
                ["kdv_orani"] = 1,
                ["netice_adisyon_urun_sayisi"] = 0,
                ["koli_ici_adet"] = u.Koli,
                ["net_miktar"] = u.Net ?? (u.Plu is > 0 ? 1.0m : 0),
                ["olcu_birimi"] = u.Olcu,
                ["sik_satilan"] = u.Hizli,
                ["plu_kodu"] = u.Plu,
                ["tedarik_suresi_gun"] = u.Sure
            }, Rk.Id($"urun:{k}"), null, S);
        }

        { void Z(string k, decimal yeni, string sebep, int g) => Rk.Baglamda(new Dictionary<string, object?> { ["fiyat_sebep"] = sebep, ["fiyat_tarih"] = An(g, "08:30") }, () => app.Kaydet("urun", new Kayit { ["satis_fiyati"] = yeni }, urunId[k], null, S));
            // Each Z call saves only the new sale price of an existing product, with the reason
            // and an 08:30 timestamp on day g supplied as context around that save. The calls run
            // from oldest (-7) to newest (0).
            Z("makarna", 23.40m, "enflasyon_duzeltme", -7);
            Z("un", 159.90m, "manuel_zam", -3);     // şarküteri dışı zam
            Z("cikolata", 42.90m, "tedarikci_degisimi", -3);

            Z("cay", 294.90m, "enflasyon_duzeltme", -2);
            Z("kola", 77.50m, "tedarikci_zammi", -1);
            Z("ekmek", 16.00m, "enflasyon_duzeltme", -1);
            Z("sigara", 112.50m, "pazarlama_kampanyasi", -1);

            Z("bira", 94.00m, "enflasyon_duzeltme", 0);
        }

        // Holds only the six suppliers that invoices and payments use here; Fatura or Ode with
        // "firin" or "bayi" would throw KeyNotFoundException.
        var ted = new Dictionary<string, long> { ["uludag"] = tedKaydi["uludag"]!.Id, ["marmara"] = tedKaydi["marmara"]!.Id, ["erciyes"] = tedKaydi["erciyes"]!.Id, ["nilufer"] = tedKaydi["nilufer"]!.Id, ["hijyen"] = tedKaydi["hijyen"]!.Id, ["hal"] = tedKaydi["hal"]!.Id };
        var faturaId = new Dictionary<string, long>();
        var fNo = 0;

        // Builds the line records, saves the invoice with them and returns the new invoice id; fNo
        // is shared across calls and incremented first, so the first invoice is number 1.
        long Fatura(string tk, int g, FaturaSatiri[] satirlar, string? tur = null, string? aciklama = null)
        {
            fNo++;

            var satirKayitlari = new List<Kayit>();
            foreach (var s in satirlar)
            {
                // The VAT rate is read back from the saved product rather than the table, lines
                // bought by the box get unit "koli", and only uludag and nilufer lines carry the
                // product barcode.
                var u = tanim[s.Urun];
                satirKayitlari.Add(new()
                {
                    ["urun_id"] = urunId[s.Urun], ["miktar"] = s.Miktar, ["carpan"] = s.Carpan, ["birim_fiyat"] = s.Fiyat,
                    ["iskonto1"] = s.Isk, ["iskonto2"] = 0,
                    ["kdv_orani"] = app.Db.DegerOndalik("SELECT `kdv_orani` FROM `urun` WHERE `id` = ?", urunId[s.Urun]),
                    ["birim"] = s.Carpan > 1m ? "koli" : (u.Plu is > 0 ? "kg" : "adet"),
                    ["xml_urun_adi"] = Tr.TrBuyuk(u.Ad),
                    ["tedarikci_kodu"] = s.Kod,
                    ["barkod"] = tk is "uludag" or "nilufer" ? barkodlar[s.Urun] : null,
                    ["skt"] = s.SktGun is { } gun ? Gun(gun) : null,
                    ["tarih_tipi"] = "skt",
                    ["parti_no"] = s.Parti,
                    ["uygulanacak_satis_fiyati"] = s.Uygula
                });
            }

            // The price date is set to 10:15 on the invoice day for the save below and cleared
            // right after it, so later saves do not pick it up.
            Rk.CtxYaz("fiyat_tarih", An(g, "10:15"));
            // MD5 of a counter-based string gives the same 32 hex digits for the same invoice
            // number on every run.
            var ettn = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("rafkasa-ettn-" + fNo.ToString(Inv))))
                .ToLowerInvariant();
            // The invoice number is the first three letters of the supplier key in capitals, the
            // year of the invoice date and 4200 + fNo × 37 in nine digits; the first call, uludag
            // at -6, gives "ULU" + year + "000004237". The ETTN slicing keeps the 8-4-4-4-12
            // layout and puts '4' and 'a' at the UUID version and variant positions.
            var fin = app.Kaydet("alis_fatura", new Kayit
            {
                ["tedarikci_id"] = ted[tk],
                ["fatura_no"] = tk[..3].ToUpperInvariant() + Saat.Bugun.AddDays(g).Year.ToString(Inv) + (4200 + fNo * 37).ToString("000000000", Inv),
                ["ettn"] = ettn[..8] + "-" + ettn[8..12] + "-4" + ettn[13..16] + "-a" + ettn[17..20] + "-" + ettn[20..],
                ["fatura_tarihi"] = Gun(g), ["tur"] = tur ?? "e_fatura", ["kaynak"] = "manuel", ["durum"] = "islendi", ["aciklama"] = aciklama
            }, null, satirKayitlari, S);
            Rk.CtxYaz("fiyat_tarih", null);
            return fin;
        }

        // Reads the grand total stored for a saved invoice, so the key must already be in
        // faturaId.
        decimal GenelToplam(string k) => app.Db.DegerOndalik("SELECT `genel_toplam` FROM `alis_fatura` WHERE `id` = ?", faturaId[k]);

        // Reads the product's current stock, so the result reflects every save made before the
        // call.
        decimal Stok(string k) => app.Db.DegerOndalik("SELECT `stok_miktari` FROM `urun` WHERE `id` = ?", urunId[k]);

        // Processed invoices: batches near and past their dates, supplier codes for the matching
        // memory, a sale price taken from the invoice, goods bought by the box.
        faturaId["uludag"] = Fatura("uludag", -6, [new("sut1", 2, 12, 384.00m, SktGun: 2, Parti: "UL-2412"), new("yogurt", 6, 1, 72.00m, SktGun: -1), new("ayran", 1, 12, 309.60m, SktGun: 9)]);
        // makarna is 292.00 / 20 = 14.60 and salça 690.00 / 12 = 57.50 a unit; pirinc is bought as
        // 10 single units with a 5 discount, and salça carries a sale price of 82.50 to apply.
        faturaId["marmara"] = Fatura("marmara", -9, [new("makarna", 3, 20, 292.00m, Kod: "MG-1003"), new("salca", 1, 12, 690.00m, Uygula: 82.50m), new("pirinc", 10, 1, 67.50m, Isk: 5, Kod: "MG-4002")]);
        faturaId["nilufer"] = Fatura("nilufer", -4, [new("kola", 4, 6, 302.40m, Kod: "NL-25"), new("su", 10, 2, 39.60m)]);

        void Ode(string k, decimal tutar, int g, string sekil) => app.Kaydet("tedarikci_hareket", new Kayit
        {
            ["tedarikci_id"] = ted[k], ["tarih"] = Gun(g), ["tur"] = "odeme", ["tutar"] = tutar, ["odeme_sekli"] = sekil, ["alis_fatura_id"] = faturaId[k],
        }, null, null, S);
        // Pays the nilufer invoice in full two days ago, using its stored grand total, and links
        // the payment to that invoice.
        Ode("nilufer", GenelToplam("nilufer"), -2, "havale");

        // Yesterday's till: opened with change, part of a supplier invoice paid from it, counted and closed.
        var kasa = app.Kaydet("kasa_gun", new Kayit { ["tarih"] = Gun(-1), ["kasa_no"] = "kasa_1", ["acilis_nakit"] = 2500m }, null, null, S);
        // The till, opened yesterday with 2500 in cash, pays 1000 toward the marmara invoice, so
        // 1500 should remain.
        Ode("marmara", 1000m, -1, "kasadan_nakit");
        // Updates the same till-day record by passing its id; the counted 1500 equals 2500 − 1000,
        // and its banknote breakdown is stored beside it before the day is closed.
        app.Kaydet("kasa_gun", new Kayit { ["sayilan_nakit"] = 1500m, ["nakit_dokumu"] = BanknotMetni(1500m), ["durum"] = "kapandi" }, kasa, null, S);

        // A dairy count in progress, its quantities read off the stock, two of them off.
        app.Kaydet("sayim", new Kayit { ["tarih"] = Gun(0), ["kapsam"] = "kategori", ["kategori_id"] = Rk.Id("kategori:sut"), ["durum"] = "taslak" }, null,
            new[] { ("sut1", 0m), ("yogurt", -2m), ("ayran", 1m), ("tereyag", 0m) }.Select(x => new Kayit { ["urun_id"] = urunId[x.Item1], ["sayilan_miktar"] = Stok(x.Item1) + x.Item2 }).ToList(), S);

        // An e-invoice waiting in the inbox: makarna by memory, salça by barcode, nohut unmatched.
        Rk.FaturaXmlAl(app, OrnekXml(tedKaydi["marmara"]!, barkodlar["salca"]), null);
    }
}

/*
 * Drives the market's business rules end to end through the calls the screens use: till checkouts
 * through Rk.KasaSatisi, invoice import through Rk.FaturaXmlAl, and plain _app.Kaydet and Sil
 * saves that fire the registered table rules. Each test opens its own fresh data set from
 * TestOrtami and disposes it afterwards, so stock, balances and users start empty every time.
 * Products come from the Urun helper with 10 units of opening stock at a price of 100 and 10 %
 * VAT, and most expected totals below are built on those numbers. A login made partway through a
 * test stays in force for the rest of that test.
 */
using CY.Veri;
using Xunit;

namespace RafKasaMarket.Tests;

/// <summary>The jobs the rules carry that the in-app tests leave out, through the program's own entry points.</summary>
public class IsKurallariTestleri : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of this class for every test, so each test gets its own data
    /// folder through this field and Dispose closes it.
    /// </summary>
    private readonly Uygulama _app = TestOrtami.YeniUygulama();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Opening stock defaults to 10, which is where most of the stock assertions below start
    /// counting from.
    /// </summary>
    private long Urun(decimal acilis = 10m, Kayit? ek = null) => TestOrtami.Urun(_app, acilis, ek);

    /// <summary>
    /// Reads the stored stock after the rules have updated it; the ! assumes the product id exists.
    /// </summary>
    private decimal Stok(long urun) => _app.Bul("urun", urun)!.Ondalik("stok_miktari");

    /// <summary>
    /// A satisId other than 0 picks up an existing held receipt instead of starting a new one, as
    /// the held-receipt test shows.
    /// </summary>
    private long Sat(long urun, string miktar, string islem = "tamamla", long satisId = 0) => TestOrtami.Sat(_app, urun, miktar, islem, satisId);

    [Fact]
    public void KasaSatisiOdemeyiBolerVeParaUstunuVerir()
    {
        var urun = Urun();
        var musteri = _app.Kaydet("musteri", new Kayit { ["ad_soyad"] = "Ayşe Yılmaz", ["kredi_limiti"] = 100 }, Secenek: KaydetSecenek.SessizSecenek);
        var bildirimler = new List<string>();
        _app.Bildirildi += (_, m) => bildirimler.Add(m);
        // Two units at 100 make 200, split as 50 cash, 100 card and 50 on account; 100 handed over
        // against the 50 cash part gives 50 change.
        var id = Rk.KasaSatisi(_app, new Rk.KasaGirdisi
        {
            MusteriId = musteri, Nakit = "50", Kart = "100", Veresiye = "50", AlinanNakit = "100",
            Kalemler = new[] { new Rk.SepetGirdisi(urun, "2", null!, null!, "8690000000001") },
        }, "tamamla");

        var s = _app.Bul("satis", id)!;
        Assert.Equal(200m, s.Ondalik("toplam"));
        Assert.Equal("karma", s.Metin("odeme_turu"));
        Assert.Equal(50m, s.Ondalik("para_ustu"));
        Assert.StartsWith("S-", s.Metin("fis_no"));
        // The whole checkout raises exactly one notification, not one per line or per payment
        // method.
        Assert.Equal(new[] { "Satış fişi kaydedildi." }, bildirimler);
        Assert.Equal(8m, Stok(urun));
        // The 50 put on account becomes the customer's balance, which is still inside the credit
        // limit of 100.
        Assert.Equal(50m, _app.Bul("musteri", musteri)!.Ondalik("bakiye"));
        // The sale is tied to a till day, and that day's per-method totals take the same 50/100/50
        // split.
        var gun = _app.Bul("kasa_gun", s.Tam("kasa_gun_id"))!;
        Assert.Equal((50m, 100m, 50m), (gun.Ondalik("nakit_satis"), gun.Ondalik("kart_satis"), gun.Ondalik("veresiye_satis")));

        // Over the credit limit a cashier's own approval flag does not count; a manager's password at the till does.
        _app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = "patron", ["sifre"] = "9999", ["rol"] = "yonetici" }, Secenek: KaydetSecenek.SessizSecenek);
        // Logging in as a cashier makes the credit-limit rule apply to this user's saves.
        _app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = "kasa", ["sifre"] = "1234", ["rol"] = "kasiyer" }, Secenek: KaydetSecenek.SessizSecenek);
        Assert.True(_app.Kimlik.GirisYap("kasa", "1234"));
        var satir = new Kayit { ["urun_id"] = urun, ["miktar"] = 1, ["birim_fiyat"] = 100, ["kdv_orani"] = 10 };
        // With 50 already owed, another 100 on account goes past the limit of 100, and setting
        // yonetici_onayi on the record does not lift it.
        Assert.Contains("limit", Assert.Throws<Hata>(() => _app.Kaydet("satis", new Kayit { ["durum"] = "tamamlandi", ["musteri_id"] = musteri, ["veresiye"] = 100, ["yonetici_onayi"] = 1 },
            Satirlar: new[] { satir }, Secenek: KaydetSecenek.SessizSecenek)).Message);
        // The manager's password given through the till input is what lets the sale through and
        // stores yonetici_onayi as 1.
        var onayli = Rk.KasaSatisi(_app, new Rk.KasaGirdisi { MusteriId = musteri, Veresiye = "100", OnaySifre = "9999", Kalemler = new[] { new Rk.SepetGirdisi(urun, "1", null!, null!, null!) } }, "tamamla");
        Assert.Equal(1, _app.Bul("satis", onayli)!.Tam("yonetici_onayi"));
    }

    [Fact]
    public void IadeSatistanFazlasiniKabulEtmez()
    {
        var urun = Urun();
        // Selling 3 of the opening 10 leaves 7; the single sale line's id keys the return
        // quantities below.
        var sid = Sat(urun, "3");
        var satirId = _app.Kalemler("satis", sid)[0].Id;
        // Builds a card refund of the given quantity against that one line of the original sale.
        Rk.KasaGirdisi Iade(string miktar) => new() { IadeKaynakId = sid, IadeMiktarlari = new Dictionary<long, string> { [satirId] = miktar }, IadeYontemi = "kart" };

        // Returning 2 at 100 refunds 200 to card and brings stock back from 7 to 9.
        var iade = _app.Bul("satis", Rk.KasaSatisi(_app, Iade("2"), "iade"))!;
        Assert.Equal(("iade", 200m, 200m), (iade.Metin("durum"), iade.Ondalik("toplam"), iade.Ondalik("kart")));
        Assert.Equal(9m, Stok(urun));
        // Only 1 of the 3 sold is left to return, so a second return of 2 is refused and stock
        // stays at 9.
        var hata = Assert.Throws<Hata>(() => Rk.KasaSatisi(_app, Iade("2"), "iade"));
        Assert.Contains("en fazla 1", hata.Message);
        // Nor is a sale with a return in force cancelled, which would leave the returned stock counted twice.
        Assert.Throws<Hata>(() => _app.Kaydet("satis", new Kayit { ["durum"] = "iptal" }, sid, Secenek: KaydetSecenek.SessizSecenek));
        Assert.Equal(9m, Stok(urun));

        // Weighed goods: the sale rounds each line to kuruş, and so does the refund.
        var peynir = Urun(ek: new Kayit { ["satis_fiyati"] = 89.90m });
        // 0,347 kg at 89.90 is 31.1953, kept as 31.20 per line; two such lines make 62.40, and
        // returning both full weights refunds exactly 62.40.
        var tartim = new Rk.SepetGirdisi(peynir, "0,347", null!, null!, null!);
        var tartili = Rk.KasaSatisi(_app, new Rk.KasaGirdisi { Kalemler = new[] { tartim, tartim } }, "tamamla");
        var hepsi = _app.Kalemler("satis", tartili).ToDictionary(k => k.Id, _ => "0,347");
        Assert.Equal(62.40m, _app.Bul("satis", Rk.KasaSatisi(_app, new() { IadeKaynakId = tartili, IadeMiktarlari = hepsi, IadeYontemi = "nakit" }, "iade"))!.Ondalik("toplam"));

        // A cashier's refund over the limit of 500 needs a manager; the approval flag alone is not one.
        var alti = Sat(urun, "6");
        // Logging in as a cashier makes the refund limit of 500 apply; six units at 100 make a
        // refund of 600.
        _app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = "kasa", ["sifre"] = "1234", ["rol"] = "kasiyer" }, Secenek: KaydetSecenek.SessizSecenek);
        Assert.True(_app.Kimlik.GirisYap("kasa", "1234"));
        Assert.Contains("sınır", Assert.Throws<Hata>(() => _app.Kaydet("satis", new Kayit { ["durum"] = "iade", ["iade_kaynak_id"] = alti, ["kart"] = 600, ["yonetici_onayi"] = 1 },
            Satirlar: new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 6, ["birim_fiyat"] = 100, ["kdv_orani"] = 10 } }, Secenek: KaydetSecenek.SessizSecenek)).Message);
    }

    [Fact]
    public void BekleyenFisStokDusmezVeCagrilincaTamamlanir()
    {
        var urun = Urun();
        // beklet parks the receipt: its status is beklemede, it has no till day, and stock stays
        // at 10.
        var id = Sat(urun, "4", "beklet");
        var bekleyen = _app.Bul("satis", id)!;
        Assert.Equal("beklemede", bekleyen.Metin("durum"));
        Assert.True(bekleyen.Bos("kasa_gun_id"));
        Assert.Equal(10m, Stok(urun));

        // Passing the held id completes the same receipt rather than a new one, and only then do
        // the 4 units leave stock.
        Assert.Equal(id, Sat(urun, "4", "tamamla", id));
        Assert.Equal("tamamlandi", _app.Bul("satis", id)!.Metin("durum"));
        Assert.Equal(6m, Stok(urun));
    }

    /// <summary>
    /// Builds a minimal UBL invoice from a caller-chosen UUID, with PayableAmount fixed at 999
    /// whatever the lines add up to; each line carries quantity, name, the seller's code, an
    /// optional barcode and a unit price at 10 % VAT.
    /// </summary>
    private static string Xml(string ettn, params (string Ad, string Kod, string? Barkod, decimal Miktar, decimal Fiyat)[] satirlar) =>
        "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">"
        + "<cbc:ProfileID>TICARIFATURA</cbc:ProfileID><cbc:ID>ABC2026000000001</cbc:ID><cbc:UUID>" + ettn + "</cbc:UUID><cbc:IssueDate>" + Tr.Bugun() + "</cbc:IssueDate>"
        + "<cac:AccountingSupplierParty><cac:Party><cac:PartyIdentification><cbc:ID schemeID=\"MERSISNO\">0123456789000015</cbc:ID></cac:PartyIdentification>"
        + "<cac:PartyIdentification><cbc:ID schemeID=\"VKN\">1234567890</cbc:ID></cac:PartyIdentification>"
        + "<cac:PartyName><cbc:Name>Anadolu Toptan</cbc:Name></cac:PartyName></cac:Party></cac:AccountingSupplierParty>"
        + "<cac:LegalMonetaryTotal><cbc:PayableAmount>999</cbc:PayableAmount></cac:LegalMonetaryTotal>"
        + string.Concat(satirlar.Select(s => "<cac:InvoiceLine><cbc:InvoicedQuantity unitCode=\"CS\">" + s.Miktar + "</cbc:InvoicedQuantity>"
            + "<cac:TaxTotal><cac:TaxSubtotal><cbc:Percent>10</cbc:Percent></cac:TaxSubtotal></cac:TaxTotal><cac:Item><cbc:Name>" + s.Ad + "</cbc:Name>"
            + "<cac:SellersItemIdentification><cbc:ID>" + s.Kod + "</cbc:ID></cac:SellersItemIdentification>"
            + (s.Barkod == null ? "" : "<cac:StandardItemIdentification><cbc:ID>" + s.Barkod + "</cbc:ID></cac:StandardItemIdentification>")
            + "</cac:Item><cac:Price><cbc:PriceAmount>" + s.Fiyat + "</cbc:PriceAmount></cac:Price></cac:InvoiceLine>"))
        + "</Invoice>";

    [Fact]
    public void XmlFaturaEslesirIslenirVeHafizayaYazilir()
    {
        // Three products: one to be found by barcode, one by a name written differently, and one
        // with no stock that nothing matches on its own.
        var barkodlu = Urun(ek: new Kayit { ["barkod"] = Rk.EanYap("869000000123") });
        var adli = Urun(ek: new Kayit { ["ad"] = "Domates Salçası 830 g" });
        var yeni = Urun(acilis: 0);
        var ettn = Guid.NewGuid().ToString();
        // Lines: 2 cases at 120 with the barcode, 1 unit at 60 by name only, and 3 units at 30
        // with neither a barcode nor a known name.
        var xml = Xml(ettn, ("KEFIR 1 L", "K-1", Rk.EanYap("869000000123"), 2, 120), ("DOMATES SALÇASI 830 G", "S-2", null, 1, 60), ("NOHUT 1 KG", "N-3", null, 3, 30));

        var fid = Rk.FaturaXmlAl(_app, xml, null);
        var kalemler = _app.Kalemler("alis_fatura", fid);
        // Each line records how it was matched; the empty text marks the unmatched third line.
        Assert.Equal(new[] { "barkod", "ad", "" }, kalemler.Select(k => k.Metin("eslesme")));
        // xml_toplam keeps the document's stated total of 999 as read, not the sum of its lines.
        Assert.Equal(999m, _app.Bul("alis_fatura", fid)!.Ondalik("xml_toplam"));
        // Importing the same document a second time is refused.
        Assert.Throws<Hata>(() => Rk.FaturaXmlAl(_app, xml, null));

        // The page matches the third line by hand, sets 12 units per case on the first, and posts.
        kalemler[0]["carpan"] = 12;
        kalemler[2]["urun_id"] = yeni;
        // Saving the status islendi together with the edited lines is what posts them to stock.
        _app.Kaydet("alis_fatura", new Kayit { ["durum"] = "islendi" }, fid, kalemler, KaydetSecenek.SessizSecenek);

        // 2 cases × 12 units add 24 to the opening 10.
        Assert.Equal(10m + 24m, Stok(barkodlu));
        Assert.Equal(3m, Stok(yeni));
        // The case price of 120 spread over 12 units gives a unit cost of 10.
        Assert.Equal(10m, _app.Bul("urun", barkodlu)!.Ondalik("son_alis_maliyeti"));
        var tedarikci = _app.Bul("alis_fatura", fid)!.Tam("tedarikci_id");
        // The hand match was remembered under the supplier's code N-3, so it is found even with a
        // different name, and the method is reported as hafiza.
        Assert.Equal((yeni, "hafiza"), (Rk.Eslestir(_app, tedarikci, "N-3", null, "başka ad").UrunId, Rk.Eslestir(_app, tedarikci, "N-3", null, null).Yontem));
        // The multiplier of 12 set on the first line was remembered together with its code.
        Assert.Equal(12m, Rk.Eslestir(_app, tedarikci, "K-1", null, null).Carpan);
        // The supplier was created from the invoice's party and took the identifier with the VKN
        // scheme.
        Assert.Equal("1234567890", _app.Bul("tedarikci", tedarikci)!.Metin("vkn"));
        // Names match with digits and letters apart; an inactive product is matched by neither memory nor barcode.
        Assert.Equal(new Rk.Eslesme(adli, null, "ad", 100), Rk.Eslestir(_app, tedarikci, null, null, "DOMATES SALCASI 830G"));
        // Deactivating the barcoded product makes both its remembered code and its barcode return
        // no product.
        _app.Kaydet("urun", new Kayit { ["aktif"] = 0 }, barkodlu, Secenek: KaydetSecenek.SessizSecenek);
        Assert.Null(Rk.Eslestir(_app, tedarikci, "K-1", Rk.EanYap("869000000123"), null).UrunId);

        // A cancelled invoice can be imported again.
        _app.Kaydet("alis_fatura", new Kayit { ["durum"] = "iptal" }, fid, Secenek: KaydetSecenek.SessizSecenek);
        // Because the earlier invoice is cancelled, importing the same document again gives a new
        // id.
        Assert.NotEqual(fid, Rk.FaturaXmlAl(_app, xml, null));
    }

    [Fact]
    public void ElleGirilenFaturaTaslakKalirVeIslenir()
    {
        var (un, yag) = (Urun(), Urun());
        var ted = _app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Marmara Gıda" }, Secenek: KaydetSecenek.SessizSecenek);
        // What the record form hands over: the header's entries and its two rows.
        var fid = _app.Kaydet("alis_fatura", new Kayit { ["tedarikci_id"] = ted, ["fatura_no"] = "EL-1", ["fatura_tarihi"] = Tr.Bugun() }, null, new[]
        {
            new Kayit { ["urun_id"] = un, ["miktar"] = 5m, ["birim_fiyat"] = 20m, ["kdv_orani"] = 10m, ["skt"] = null, ["tarih_tipi"] = "skt" },
            new Kayit { ["urun_id"] = yag, ["miktar"] = 2m, ["birim_fiyat"] = 50m, ["kdv_orani"] = 20m, ["skt"] = null, ["tarih_tipi"] = "skt" },
        });
        // Saved without a status, the hand-entered invoice stays a draft with both rows, and stock
        // stays at 10.
        Assert.Equal(("taslak", 2, 10m), (_app.Bul("alis_fatura", fid)!.Metin("durum"), _app.Kalemler("alis_fatura", fid).Count, Stok(un)));

        // fatura-isle posts the draft with its stored lines.
        _app.Kaydet("alis_fatura", new Kayit { ["durum"] = "islendi" }, fid, _app.Kalemler("alis_fatura", fid).Select(k => k.Kopya()).ToList());
        // 5 and 2 units are added to the opening 10 of each product.
        Assert.Equal((15m, 12m), (Stok(un), Stok(yag)));
        // 5 × 20 plus 10 % VAT is 110 and 2 × 50 plus 20 % VAT is 120, so 230 is owed to the
        // supplier.
        Assert.Equal(230m, Rk.TedarikciBakiye(_app, ted));
    }

    [Fact]
    public void OnaylananSayimFarkiStogaIsler()
    {
        var urun = Urun();
        // The count is first created as an empty draft so that later saves can put lines into it.
        var sid = _app.Kaydet("sayim", new Kayit { ["tarih"] = Tr.Bugun(), ["kapsam"] = "tam", ["durum"] = "taslak" }, null, new List<Kayit>(), KaydetSecenek.SessizSecenek);
        // Two scans of the same product add up to one line.
        _app.Kaydet("sayim", new Kayit(), sid, new[] { new Kayit { ["urun_id"] = urun, ["sayilan_miktar"] = 3 }, new Kayit { ["urun_id"] = urun, ["sayilan_miktar"] = 4 } }, KaydetSecenek.SessizSecenek);
        var satir = Assert.Single(_app.Kalemler("sayim", sid));
        // The system quantity is the stock of 10; the difference 7 − 10 = −3 is priced at the cost
        // of 50, giving −150.
        Assert.Equal((7m, 10m, -3m, -150m), (satir.Ondalik("sayilan_miktar"), satir.Ondalik("sistem_miktar"), satir.Ondalik("fark"), satir.Ondalik("fark_tutar")));

        // Approval posts the difference as a stock movement whose source is this count.
        _app.Kaydet("sayim", new Kayit { ["durum"] = "onaylandi" }, sid, null, KaydetSecenek.SessizSecenek);
        Assert.Equal(7m, Stok(urun));
        Assert.Equal(-3m, _app.Db.DegerOndalik("SELECT `miktar` FROM `stok_hareket` WHERE `kaynak_tur` = 'sayim' AND `kaynak_id` = ?", sid));
        // An approved count takes no more line changes.
        Assert.Throws<Hata>(() => _app.Kaydet("sayim", new Kayit(), sid, new List<Kayit>(), KaydetSecenek.SessizSecenek));
    }

    [Fact]
    public void SktPartisiIndirimeAlinirVeImhaEdilir()
    {
        // The category turns on expiry tracking for the products filed under it.
        var kategori = _app.Kaydet("urun_kategori", new Kayit { ["ad"] = "Süt", ["skt_takibi"] = 1 }, Secenek: KaydetSecenek.SessizSecenek);
        var urun = Urun(acilis: 5, ek: new Kayit { ["kategori_id"] = kategori });
        // A batch holding all 5 units, expiring two days from today.
        var pid = _app.Kaydet("parti_skt", new Kayit { ["urun_id"] = urun, ["skt"] = Tr.TarihEkle(Tr.Bugun(), 2), ["giris_miktar"] = 5 }, Secenek: KaydetSecenek.SessizSecenek);
        // Two days before expiry the suggested discount rate is 40.
        Assert.Equal(40m, Rk.SktIndirim(_app, _app.Bul("parti_skt", pid)!, _app.Bul("urun", urun)!).Oran);

        // Setting the batch's price to 60 moves it to the indirimde state.
        Rk.PartiIndirim(_app, pid, 60m);
        Assert.Equal(("indirimde", 60m), (_app.Bul("parti_skt", pid)!.Metin("durum"), _app.Bul("parti_skt", pid)!.Ondalik("indirimli_fiyat")));

        // Destroying 2 of 5 leaves 3 and records the reason, and the batch stays discounted.
        Rk.PartiImha(_app, pid, 2m, "Ambalaj hasarlı");
        var p = _app.Bul("parti_skt", pid)!;
        Assert.Equal(("indirimde", 3m, 2m, "Ambalaj hasarlı"), (p.Metin("durum"), p.Ondalik("kalan_miktar"), p.Ondalik("imha_miktari"), p.Metin("imha_nedeni")));
        // Asking for 10 destroys only the 3 left, so the total destroyed is 5 and the batch closes
        // as imha.
        Rk.PartiImha(_app, pid, 10m);
        p = _app.Bul("parti_skt", pid)!;
        Assert.Equal(("imha", 0m, 5m), (p.Metin("durum"), p.Ondalik("kalan_miktar"), p.Ondalik("imha_miktari")));
        // The destroyed units leave stock through a movement whose description starts as checked
        // below.
        Assert.Equal(0m, Stok(urun));
        Assert.StartsWith("İmha / fire: ", _app.Db.DegerMetin("SELECT `aciklama` FROM `stok_hareket` WHERE `kaynak_tur` = 'parti_skt' AND `kaynak_id` = ?", pid));
        // With nothing left, the batch cannot be destroyed again.
        Assert.Throws<Hata>(() => Rk.PartiImha(_app, pid));
    }

    [Fact]
    public void TedarikciOdemesiFaturayiKapatir()
    {
        var urun = Urun();
        // A 30-day payment term sets the due date on this supplier's invoices.
        var ted = _app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Marmara Gıda", ["vade_gun"] = 30 }, Secenek: KaydetSecenek.SessizSecenek);
        var fid = _app.Kaydet("alis_fatura", new Kayit { ["tedarikci_id"] = ted, ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "islendi" },
            null, new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 10, ["birim_fiyat"] = 20, ["iskonto1"] = 10, ["kdv_orani"] = 10 } }, KaydetSecenek.SessizSecenek);
        var f = _app.Bul("alis_fatura", fid)!;
        // 10 × 20 is 200, less the 10 % discount 180, plus 10 % VAT 198, due 30 days from today.
        Assert.Equal((180m, 198m, Tr.TarihEkle(Tr.Bugun(), 30)), (f.Ondalik("ara_toplam"), f.Ondalik("genel_toplam"), f.Metin("vade_tarihi")));

        // Each payment names the invoice it pays.
        long Ode(decimal tutar) => _app.Kaydet("tedarikci_hareket", new Kayit { ["tedarikci_id"] = ted, ["tarih"] = Tr.Bugun(), ["tur"] = "odeme", ["tutar"] = tutar, ["odeme_sekli"] = "havale", ["alis_fatura_id"] = fid }, Secenek: KaydetSecenek.SessizSecenek);
        Ode(100m);
        // Paying 100 of 198 leaves 98 owed and marks the invoice as partly paid.
        Assert.Equal(("kismi", 98m), (_app.Bul("alis_fatura", fid)!.Metin("odeme_durumu"), Rk.TedarikciBakiye(_app, ted)));
        var ikinci = Ode(98m);
        Assert.Equal(("odendi", 0m), (_app.Bul("alis_fatura", fid)!.Metin("odeme_durumu"), _app.Bul("tedarikci", ted)!.Ondalik("bakiye")));
        // Deleting the second payment reopens the invoice to kismi.
        _app.Sil("tedarikci_hareket", ikinci);
        Assert.Equal("kismi", _app.Bul("alis_fatura", fid)!.Metin("odeme_durumu"));
        // The posted, partly paid invoice cannot be deleted.
        Assert.Throws<Hata>(() => _app.Sil("alis_fatura", fid));
    }

    [Fact]
    public void GunSonuKapanirVeYalnizYoneticiOnaylar()
    {
        // A till day opened with 100 in cash.
        var gun = _app.Kaydet("kasa_gun", new Kayit { ["tarih"] = Tr.Bugun(), ["kasa_no"] = "kasa_1", ["acilis_nakit"] = 100 }, Secenek: KaydetSecenek.SessizSecenek);
        var sid = Sat(Urun(), "1");
        // The expected cash is the 100 opening plus the sale of 100; counting 200 closes the day
        // with a difference of 0.
        _app.Kaydet("kasa_gun", new Kayit { ["sayilan_nakit"] = 200, ["durum"] = "kapandi" }, gun, Secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal(("kapandi", 0m), (_app.Bul("kasa_gun", gun)!.Metin("durum"), _app.Bul("kasa_gun", gun)!.Ondalik("fark")));

        // A new user needs a password; an edit without one keeps the stored one.
        Assert.Throws<DogrulamaHatasi>(() => _app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = "kasa", ["rol"] = "kasiyer" }));
        var kasiyer = _app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = "kasa", ["sifre"] = "1234", ["rol"] = "kasiyer" }, Secenek: KaydetSecenek.SessizSecenek);
        // Saving without sifre must leave the stored password as it is, which the two login checks
        // below prove.
        _app.Kaydet("sistem_kullanici", new Kayit { ["ad_soyad"] = "Kasa Görevlisi" }, kasiyer, Secenek: KaydetSecenek.SessizSecenek);
        Assert.False(_app.Kimlik.GirisYap("kasa", "yanlis"));
        Assert.True(_app.Kimlik.GirisYap("kasa", "1234"));
        // A cashier cannot move a closed day to onaylandi.
        Assert.Throws<Hata>(() => _app.Kaydet("kasa_gun", new Kayit { ["durum"] = "onaylandi" }, gun, Secenek: KaydetSecenek.SessizSecenek));
        // Nor can a cashier delete a receipt of the closed day.
        Assert.Throws<Hata>(() => _app.Sil("satis", sid));

        _app.Kaydet("sistem_kullanici", new Kayit { ["kullanici_adi"] = "patron", ["sifre"] = "9999", ["rol"] = "yonetici" }, Secenek: KaydetSecenek.SessizSecenek);
        Assert.True(_app.Kimlik.GirisYap("patron", "9999"));
        // Logged in as a manager, the same change goes through.
        _app.Kaydet("kasa_gun", new Kayit { ["durum"] = "onaylandi" }, gun, Secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal("onaylandi", _app.Bul("kasa_gun", gun)!.Metin("durum"));
    }

    [Fact]
    public void KritikStoktakiUrunIcinKoliyeYuvarlanmisSiparisOnerilir()
    {
        var ted = _app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Nilüfer İçecek" }, Secenek: KaydetSecenek.SessizSecenek);
        // 4 in stock against a critical level of 5, bought in cases of 4.
        var urun = Urun(acilis: 4, ek: new Kayit { ["kritik_stok"] = 5, ["koli_ici_adet"] = 4, ["varsayilan_tedarikci_id"] = ted });
        // This product is well above its critical level, so it gets no suggestion.
        Urun(acilis: 50, ek: new Kayit { ["kritik_stok"] = 5, ["varsayilan_tedarikci_id"] = ted });

        // The result is grouped by supplier id; the single line under this supplier is taken.
        var satir = Assert.Single(Rk.SiparisOnerisi(_app, ted, true)[ted]);
        // Twice the critical level less stock is 6, rounded up to whole cases of 4.
        Assert.Equal((urun, 8m, 2L), (satir.Urun.Id, satir.Oneri, satir.Koli));
    }
}

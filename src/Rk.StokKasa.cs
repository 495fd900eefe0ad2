/*
 * Turns a sale record into a printable receipt model, rebuilds product and batch stock from the
 * stock movement ledger, and splits a quantity across batches by earliest expiry. It also suggests
 * and records expiry discounts and batch disposal, and finds or auto-opens the cash-register day
 * for a date. For a register day it sums the takings, derives expected cash and differences, and
 * gathers an audit trail of returns, discounts, edits and deletions. Shared per-thread context
 * values are set by Baglamda and restored after the call. Sistem runs work inside SistemBaglami,
 * and SistemMi reports it by reading the "sistem" key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace RafKasaMarket;

public static partial class Rk
{
    /// <summary>Fiş yazdırma modelini hazırlar (KDV dökümü ve kalemler burada üretilir).</summary>
    public static FisVerisi FisHazirla(Uygulama app, Kayit s)
    {
        // The lines come from app.Kalemler for the sale id. Each line yields one printed row and
        // adds its VAT to the per-rate summary.
        var kalemler = app.Kalemler("satis", s.Id);
        var araToplam = s.Ondalik("ara_toplam");
        // The receipt-level discount becomes a share of the subtotal and is spread over every
        // line's VAT. For example, 10 off a 200 subtotal gives 0.05, so each line's VAT is taken
        // from 95% of its amount. A zero or negative subtotal gives 0, which avoids a division by
        // zero.
        var indirimOrani = araToplam > 0 ? s.Ondalik("fis_indirimi") / araToplam : 0m;
        // The list is keyed by the rate text, so the printed VAT summary keeps the order in which
        // rates first appear among the lines.
        var ozet   = new List<(string kdv, decimal kdvTutari)>();
        var satirlar = new List<FisSatiri>();
        foreach (var k in kalemler)
        {
            var ad  = app.Db.DegerMetin("SELECT `ad` FROM `urun` WHERE `id` = ?", k.Tam("urun_id")) ?? string.Empty;
            // The rate is formatted with no decimals for use as the group key. If formatting gives
            // an empty string, the line is grouped under "0".
            var kdv = Tr.SayiKisa(k["kdv_orani"], 0);
            if (kdv.Length == 0) kdv = "0";
            // VAT inside a gross amount: net × rate / (100 + rate). Example: 118 at rate 18 after
            // the discount share gives 118 × 18 / 118 = 18. Each rate's total is rounded only once,
            // when printed.
            var kdvTutari = k.Ondalik("tutar") * (1 - indirimOrani) * k.Ondalik("kdv_orani")
                       / (100m + k.Ondalik("kdv_orani"));
            // Lines with the same formatted rate add to one running total instead of adding a
            // second summary row.
            var idx = ozet.FindIndex(x => x.kdv == kdv);
            if (idx >= 0) ozet[idx] = (kdv, ozet[idx].kdvTutari + kdvTutari);
            else ozet.Add((kdv, kdvTutari));
            // The middle column shows quantity (up to 3 decimals) times unit price. The
            // line-discount percent appears only when it is positive, and the VAT rate comes last.
            satirlar.Add(new FisSatiri(ad,
                Tr.SayiKisa(k["miktar"], 3) + " x " + Tr.ParaBicim(k["birim_fiyat"])
                + (k.Ondalik("indirim_yuzde") > 0 ? " (-%" + Tr.SayiKisa(k["indirim_yuzde"], 2) + ")" : string.Empty)
                + " %" + kdv,
                Tr.ParaBicim(k["tutar"])));
        }
        // The customer is loaded only when the sale has a musteri_id. Otherwise the name and
        // balance fields of the receipt stay null.
        var musteri = !s.Bos("musteri_id") ? app.Bul("musteri", s.Tam("musteri_id")) : null;
        // On a return, the total and payment labels switch to their refund wording.
        var iade    = s.Metin("durum") == "iade";
        var firmaSatirlari = new List<string>();
        var firAdres = app.Ayar("firma_adres", null); if (!string.IsNullOrEmpty(firAdres)) firmaSatirlari.Add(firAdres!);
        var firTel  = app.Ayar("firma_telefon", null); if (!string.IsNullOrEmpty(firTel)) firmaSatirlari.Add("Tel: " + Tr.TelefonBicim(firTel));
        var firVkn  = app.Ayar("firma_vergi_no", null);
        // If the tax office setting is missing, "" + " V.D. " is trimmed at the start. A tax
        // number 123 then prints as "V.D. 123", without a leading space.
        if (!string.IsNullOrEmpty(firVkn)) firmaSatirlari.Add((((app.Ayar("firma_vergi_dairesi", null) ?? string.Empty) + " V.D. ").TrimStart() + firVkn).Trim());
        var toplamlar = new List<(string etiket, string deger, bool vurgu)> {
            ("Ara toplam", Tr.ParaBicim(s["ara_toplam"]), false) };
        // The receipt discount is printed as a negative amount under the subtotal.
        if (s.Ondalik("fis_indirimi") > 0) toplamlar.Add(("İndirim", Tr.ParaBicim(-s.Ondalik("fis_indirimi")), false));
        toplamlar.Add((iade ? "İADE TOPLAMI" : "TOPLAM", Tr.ParaBicim(s["toplam"]), true));
        var odeme = new List<(string, string)>();
        if (s.Ondalik("nakit") > 0)    odeme.Add((iade ? "Nakit iade" : "Nakit", Tr.ParaBicim(s["nakit"])));
        if (s.Ondalik("kart") > 0)     odeme.Add((iade ? "Karta iade" : "Kart", Tr.ParaBicim(s["kart"])));
        if (s.Ondalik("veresiye") > 0) odeme.Add((iade ? "Veresiyeden düşüldü" : "Veresiye", Tr.ParaBicim(s["veresiye"])));
        // Tendered cash and change are printed only when tendered cash is positive.
        if (s.Ondalik("alinan_nakit") > 0)
        {
            odeme.Add(("Alınan", Tr.ParaBicim(s["alinan_nakit"])));
            odeme.Add(("Para üstü", Tr.ParaBicim(s["para_ustu"])));
        }
        var firAdi = app.Ayar("firma_adi", null);
        // The firm name falls back to "Market", and each VAT group total is rounded to 2 decimals
        // only here. The customer balance is printed only for a credit sale with a customer, and
        // the fiscal receipt number only when it is non-empty.
        return new FisVerisi(string.IsNullOrEmpty(firAdi) ? "Market" : firAdi!, firmaSatirlari, iade,
            s.Metin("fis_no"), Tr.TarihSaatBicim(s["tarih_saat"]), app.KullaniciAdi(s.TamVeyaNull("kasiyer")),
            satirlar, toplamlar, ozet.Select(x => ("KDV %" + x.kdv, Tr.ParaBicim(Y(x.kdvTutari, 2)))).ToList(),
            odeme, musteri?.Metin("ad_soyad"),
            musteri is not null && s.Ondalik("veresiye") > 0 ? Tr.ParaBicim(musteri["bakiye"], "₺") : null,
            s.MetinVeyaNull("okc_fis_no") is { Length: > 0 } okc ? okc : null);
    }

    // ============== Stok / parti yeniden hesap ==============

    /// <summary>Bir ürünün stok miktarını hareket defterinden yeniden kurar.</summary>
    public static void StokYenile(Uygulama app, long urunId)
    {
        // Id 0 means no product, so nothing is written.
        if (urunId == 0L) return;
        // The stock is the signed sum of every movement for the product. COALESCE yields 0 when
        // there are no movements, so stock is reset to 0 rather than left unchanged.
        var toplam = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `urun_id` = ?", urunId);
        app.Db.Guncelle("urun", new Kayit { ["stok_miktari"] = Y(toplam, 3) }, urunId);
    }

    /// <summary>Bir partinin kalan miktarını hareket defterinden kurar: giriş miktarına, bu partiye
    /// bağlı alış dışı hareketlerin toplamı eklenir — <c>StokYenile</c>nin parti karşılığı.
    /// Tükendiyse "bitti" olur; bitmişken yeniden miktar kaldıysa "satista" olur.</summary>
    public static void PartiYenile(Uygulama app, long partiId)
    {
        // A missing batch is silently ignored.
        var p = app.Db.Satir("SELECT `id`, `giris_miktar`, `durum` FROM `parti_skt` WHERE `id` = ?", partiId);
        if (p is null) return;
        // Purchase movements are left out because giris_miktar already stands for the entry. Other
        // movements are added, so only negative quantities reduce the balance.
        var baglanan = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `parti_id` = ? AND `tur` <> 'alis'", partiId);
        // The balance is floored at 0 and rounded to 3 decimals. Example: entry 10 with movements
        // −3 and −7.5 gives −0.5, which is stored as 0.
        var kalan = Y(Math.Max(0m, p.Ondalik("giris_miktar") + baglanan), 3);
        var durum = p.Metin("durum");
        // An empty status is treated as "satista".
        durum = string.IsNullOrEmpty(durum) ? "satista" : durum;
        // 0.0005 is half of the smallest 3-decimal step. Only "satista" and "indirimde" batches
        // become "bitti", and only "bitti" is reopened to "satista"; any other status is kept as
        // is.
        if (kalan <= 0.0005m && durum is "satista" or "indirimde") durum = "bitti";
        else if (kalan > 0.0005m && durum == "bitti") durum = "satista";
        app.Db.Guncelle("parti_skt", new Kayit { ["kalan_miktar"] = kalan, ["durum"] = durum }, partiId);
    }

    /// <summary>Ürünün satışa açık, en erken SKT'li partisi (FEFO); yoksa <c>null</c>.</summary>
    public static Kayit IlkParti(Uygulama app, long urunId) =>
        app.Db.Satir("SELECT * FROM `parti_skt` WHERE `urun_id` = ? AND `kalan_miktar` > 0 AND `durum` IN ('satista','indirimde') ORDER BY `skt` ASC, `id` ASC LIMIT 1", urunId);

    /// <summary>FEFO dağıtımı: miktarı en erken SKT'li partilerden keser. Yeterli parti yoksa
    /// kalan miktar partisiz (null) olarak eklenir.</summary>
    public static List<(long? parti, decimal miktar)> FefoDagit(Uygulama app, Kayit urun, decimal miktar)
    {
        // A zero or negative quantity, or a product whose rules have no expiry tracking, gives one
        // entry with no batch and the full quantity. Batches are not touched.
        if (miktar <= 0 || !UrunKural(app, urun).Skt)
            return new() { (null, miktar) };
        var dagilim = new List<(long? parti, decimal miktar)>();
        var kalan   = miktar;
        // Batches use the same order as IlkParti: earliest expiry first, ties broken by id. The
        // query only reads batches and does not reserve or reduce them.
        foreach (var p in app.Db.Satirlar(
            "SELECT `id`, `kalan_miktar` FROM `parti_skt` WHERE `urun_id` = ? AND `kalan_miktar` > 0 AND `durum` IN ('satista','indirimde') ORDER BY `skt` ASC, `id` ASC",
            urun.Id))
        {
            // Example: needing 5 with batches of 2 and 4 gives (A,2),(B,3). Needing 7 gives
            // (A,2),(B,4) and then a batch-less (null,1) from the check after the loop.
            if (kalan <= 0.0005m) break;
            var al = Y(Math.Min(kalan, p.Ondalik("kalan_miktar")), 3);
            if (al <= 0) continue;
            dagilim.Add((p.Id, al));
            kalan = Y(kalan - al, 3);
        }
        if (kalan > 0.0005m) dagilim.Add((null, kalan));
        return dagilim;
    }

    // ============== SKT ==============

    /// <summary>SKT'si yaklaşan partiye indirim önerisi: SKT yoksa ya da uyarı süresinin dışındaysa
    /// <c>null</c>. Son 3 günde ve sonrasında ayrı indirim oranları uygulanır.</summary>
    public static SktIndirimi SktIndirim(Uygulama app, Kayit parti, Kayit urun)
    {
        // A batch with no expiry date gets no suggestion.
        if (Cevir.NullVeyaBos(parti["skt"])) return null;
        // gun is the number of days from today to expiry. A negative value means the batch has
        // already expired and is left to disposal, not discounting.
        var gun = Tr.GunFarki(Tr.Bugun(), parti.Metin("skt"));
        var rk  = UrunKural(app, urun);
        if (gun < 0 || gun > rk.SktUyariGun) return null;
        // Within 3 days the skt_indirim_3 sector setting applies (default 40). Otherwise, inside
        // the product's warning window, skt_indirim_7 applies (default 20). Example: price 10 at
        // 40% gives 6 before rounding.
        var oran  = gun <= 3 ? app.SektorAyarOndalik("skt_indirim_3", 40m) : app.SektorAyarOndalik("skt_indirim_7", 20m);
        // A rounding mode of "yok" is replaced with "adim_025", so the suggested price always
        // passes through a rounding step.
        var indli = Yuvarla(urun.Ondalik("satis_fiyati") * (1 - oran / 100m),
            rk.Yuvarlama == "yok" ? "adim_025" : rk.Yuvarlama);
        // The average cost is grossed up by the VAT rate so it can be compared with the
        // VAT-inclusive sale price. A zero cost never raises the below-cost flag.
        var maliyet = urun.Ondalik("ortalama_maliyet") * (1 + urun.Ondalik("kdv_orani") / 100m);
        return new SktIndirimi(oran, indli, maliyet > 0 && indli < maliyet, gun);
    }
    /// <summary>Satılamayan (SKT geçmiş) partiyi imha eder: fire kaydı açılır, partinin
    /// kalanı düşülür ve imha bilgisi yazılır, ürün stoku yeniden kurulur.</summary>
    public static void PartiImha(Uygulama app, long partiId, decimal? miktar = null,
        string neden = "SKT geçti", string? tarih = null)
    {
        // A missing batch raises Hata instead of returning quietly.
        var p     = app.Bul("parti_skt", partiId) ?? throw new Hata("Parti bulunamadı.");
        var kalan = p.Ondalik("kalan_miktar");
        // With no amount given, the whole remaining quantity is destroyed. A larger request is
        // capped, so asking for 5 with 3 left destroys 3.
        var m     = miktar ?? kalan;
        if (m > kalan) m = kalan;
        // Both an empty batch and a non-positive request end here with an error.
        if (m <= 0) throw new Hata("Partide imha edilecek miktar yok.");
        // An empty date defaults to the current time.
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Simdi() : tarih;
        var urun = app.Bul("urun", p.Tam("urun_id"));
        // The waste movement and the batch's disposal fields are committed together, so stock is
        // never left half-written.
        app.Db.Islem(() => PartiImhaKaydet(app, p.Id, p, urun, m, kalan, neden, tarih));
    }

    /// <summary>
    /// Rejects a non-positive price, then marks the batch "indirimde" with the price rounded to 2
    /// decimals. The save runs inside the system context.
    /// </summary>
    public static void PartiIndirim(Uygulama app, long partiId, decimal fiyat)
    {
        if (fiyat <= 0) throw new Hata("İndirimli fiyatı girin.");
        Sistem(() => app.Kaydet("parti_skt",
            new Kayit { ["durum"] = "indirimde", ["indirimli_fiyat"] = Y(fiyat, 2) }, partiId));
    }

    // ============== Kasa oturumu ==============

    /// <summary>Tarihe ait açık kasa gününü bulur (önce kullanıcının, sonra herhangi biri); yoksa ve
    /// <paramref name="olustur"/> verilmişse o gün kullanılmamış ilk kasa numarasıyla otomatik açar.</summary>
    public static long? KasaBul(Uygulama app, string tarih, bool olustur = false)
    {
        // With no logged-in user the id is 0, which only matches register days saved with cashier
        // 0.
        var uid = KullaniciId(app) ?? 0L;
        // The user's own open day is preferred; failing that, any open day for the date is used.
        // The lowest id wins in both cases.
        var id = app.Db.DegerTam("SELECT `id` FROM `kasa_gun` WHERE `tarih` = ? AND `durum` = 'acik' AND `kasiyer` = ? ORDER BY `id` LIMIT 1", tarih, uid);
        if (id == 0) id = app.Db.DegerTam("SELECT `id` FROM `kasa_gun` WHERE `tarih` = ? AND `durum` = 'acik' ORDER BY `id` LIMIT 1", tarih);
        if (id != 0) return id;
        if (!olustur) return null;
        // Register numbers used on that date are skipped whether their day is open or closed, so a
        // closed register is never reopened for the same date.
        var kullanilan = app.Db.Kolon("SELECT `kasa_no` FROM `kasa_gun` WHERE `tarih` = ?", tarih)
            .Select(Cevir.Metin).ToHashSet(StringComparer.Ordinal);
        // The first unused key of Kasalar, in its enumeration order, gets the new day, and the new
        // id is returned. If every number is taken, null is returned.
        foreach (var no in Kasalar.Keys)
        {
            if (kullanilan.Contains(no)) continue;
            // The cashier is stored as null when no user is known. The day opens with zero opening
            // cash and is saved silently in the system context.
            return Sistem(() => app.Kaydet("kasa_gun", new Kayit {
                ["tarih"] = tarih, ["kasa_no"] = no, ["kasiyer"] = uid != 0L ? (object)uid : null,
                ["acilis_nakit"] = 0, ["durum"] = "acik", ["aciklama"] = "İlk nakit işlemle otomatik açıldı." },
                null, null, KaydetSecenek.SessizSecenek));
        }
        return null;
    }

    /// <summary>
    /// One aggregate query reads the day's sales. Cash sales and cash refunds are kept apart as
    /// positive figures, while card and credit net out returns by subtracting them. The fiscal
    /// total covers only sales with a non-empty okc_fis_no, and the receipt count covers completed
    /// sales only. Other statuses such as "iptal" add nothing.
    /// </summary>
    public static Kayit KasaToplamlari(Uygulama app, long id)
    {
        var db = app.Db;
        var s = db.Satir(@"SELECT
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`nakit`,0) ELSE 0 END),0) AS ns,
            COALESCE(SUM(CASE WHEN `durum` = 'iade' THEN COALESCE(`nakit`,0) ELSE 0 END),0) AS ni,
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`kart`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`kart`,0) ELSE 0 END),0) AS ks,
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN COALESCE(`veresiye`,0) WHEN `durum` = 'iade' THEN 0 - COALESCE(`veresiye`,0) ELSE 0 END),0) AS vs,
            COALESCE(SUM(CASE WHEN COALESCE(`okc_fis_no`,'') <> '' AND `durum` = 'tamamlandi' THEN COALESCE(`toplam`,0)
                              WHEN COALESCE(`okc_fis_no`,'') <> '' AND `durum` = 'iade' THEN 0 - COALESCE(`toplam`,0) ELSE 0 END),0) AS okc,
            COALESCE(SUM(CASE WHEN `durum` = 'tamamlandi' THEN 1 ELSE 0 END),0) AS fis
            FROM `satis` WHERE `kasa_gun_id` = ?", id) ?? new Kayit();
        var k = new Kayit();
        k["nakit_satis"] = Y(s.Ondalik("ns"), 2);
        k["nakit_iade"] = Y(s.Ondalik("ni"), 2);
        k["kart_satis"] = Y(s.Ondalik("ks"), 2);
        k["veresiye_satis"] = Y(s.Ondalik("vs"), 2);
        k["okc_fisli_toplam"] = Y(s.Ondalik("okc"), 2);
        k["fis_sayisi"] = s.Tam("fis");
        // Cash that moved through the drawer outside sales is summed from three ledgers: cash
        // credit collections, expenses paid from drawer cash, and supplier payments from drawer
        // cash.
        k["nakit_tahsilat"] = Y(db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `veresiye_hareket` WHERE `kasa_gun_id` = ? AND `tur` = 'tahsilat' AND `odeme_sekli` = 'nakit'", id), 2);
        k["nakit_gider"] = Y(db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `gider` WHERE `kasa_gun_id` = ? AND `odeme_sekli` = 'kasadan_nakit'", id), 2);
        k["tedarikci_odeme"] = Y(db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tedarikci_hareket` WHERE `kasa_gun_id` = ? AND `tur` = 'odeme' AND `odeme_sekli` = 'kasadan_nakit'", id), 2);
        return k;
    }

    /// <summary>Toplamlardan toplam satış, beklenen nakit ve fark değerlerini türetir.</summary>
    public static Kayit KasaHesapla(Kayit k)
    {
        // Also reads acilis_nakit, kasadan_cekilen, sayilan_nakit and okc_z_toplam, which
        // KasaToplamlari does not set. The caller must supply them in k.
        decimal D(string a) => k.Ondalik(a);
        // Total sales are net cash plus card plus credit, since card and credit already have
        // returns subtracted.
        k["toplam_satis"]   = Y(D("nakit_satis") - D("nakit_iade") + D("kart_satis") + D("veresiye_satis"), 2);
        // Example: opening 100 + cash sales 500 + collections 50 − refunds 20 − expenses 30 −
        // supplier 100 − withdrawn 200 = 300 expected.
        k["beklenen_nakit"] = Y(D("acilis_nakit") + D("nakit_satis") + D("nakit_tahsilat")
                              - D("nakit_iade") - D("nakit_gider") - D("tedarikci_odeme") - D("kasadan_cekilen"), 2);
        // The difference stays null until counted cash is entered. A count of 290 against 300
        // expected gives −10, a shortfall.
        k["fark"]           = Cevir.NullVeyaBos(k["sayilan_nakit"]) ? null : Y(k.Ondalik("sayilan_nakit") - k.Ondalik("beklenen_nakit"), 2);
        // The fiscal difference compares the Z report total with total sales and stays null until
        // the Z total is entered.
        k["okc_fark"]       = Cevir.NullVeyaBos(k["okc_z_toplam"]) ? null : Y(k.Ondalik("okc_z_toplam") - k.Ondalik("toplam_satis"), 2);
        // k is changed in place and also returned.
        return k;
    }

    /// <summary>Kasa gününü sistem bağlamında, denetimsiz ve sessiz olarak yeniden kaydeder.
    /// Id yoksa ya da kayıt bulunamazsa bir şey yapmaz.</summary>
    public static void KasaYenile(Uygulama app, long? id)
    {
        // A null or 0 id, or an id with no kasa_gun row, ends without saving.
        if (id is null or 0 || app.Db.DegerTam("SELECT COUNT(*) FROM `kasa_gun` WHERE `id` = ?", id.Value) == 0) return;
        // An empty Kayit supplies no field values; only the kasa_gun save path runs, with Denetim
        // off and Sessiz on.
        Sistem(() => app.Kaydet("kasa_gun", new Kayit(), id.Value, null,
            new KaydetSecenek { Denetim = false, Sessiz = true }));
    }

    /// <summary>Kapalı kasa gününe işlenen kayıt için denetim: yetkisiz kullanıcı engellenir,
    /// yetkili kullanıcıya (sistem bağlamı dışında) uyarı bildirilir.</summary>
    public static void KilitDenetle(Uygulama app, params object[] kasaIdleri)
    {
        // Ids are converted to integers, zeros are dropped and duplicates are checked once.
        foreach (var id in kasaIdleri.Select(Cevir.Tam).Where(x => x != 0).Distinct())
        {
            var k = app.Db.Satir("SELECT `tarih`, `kasa_no`, `durum` FROM `kasa_gun` WHERE `id` = ?", id);
            // Missing days and open days pass. Any status other than "acik" counts as closed.
            if (k is null || k.Metin("durum") == "acik") continue;
            var ad = Tr.TarihBicim(k["tarih"]) + " " + KasaAdi(k.Metin("kasa_no"));
            // An unauthorized user is stopped at the first closed day found. An authorized user
            // gets a warning per closed day, unless the call runs in the system context.
            if (!Yetkili(app)) throw new Hata(ad + " günü kapatılmış; bu güne ait kayıtları yalnızca yönetici düzeltebilir.");
            if (!SistemMi()) app.Bildir("uyari", ad + " kapanmış bir kasa günü; değişiklik gün sonu tutarlarını yeniden hesapladı.");
        }
    }

    /// <summary>İşlem tarihine ait kasa gününü bulur; tarih bugünse gerektiğinde kasa gününü açar.</summary>
    public static long? KasaAta(Uygulama app, string tarih)
    {
        // A register day is auto-opened only for today's date. Other dates can only find an
        // existing open day.
        var gun = Gun(tarih);
        return KasaBul(app, gun, gun == Tr.Bugun());
    }

    /// <summary>
    /// Builds the day's audit list from returns, cancellations, receipt discounts, line discounts,
    /// logged line deletions and edits, and receipts deleted that day. All entries are sorted by
    /// their time text.
    /// </summary>
    public static List<DenetimSatiri> KasaDenetim(Uygulama app, Kayit kasa)
    {
        var db = app.Db;
        var id = kasa.Id;
        var satislar = db.Satirlar(@"SELECT `id`, `fis_no`, `durum`, `toplam`, `fis_indirimi`, `tarih_saat` FROM `satis` WHERE `kasa_gun_id` = ? ORDER BY `tarih_saat`", id);
        List<DenetimSatiri> liste = [];
        foreach (var s in satislar)
        {
            var durum = s.Metin("durum");
            // A returned or cancelled receipt that also has a receipt discount produces two
            // entries.
            if (durum == "iade")
                liste.Add(new(s.Metin("tarih_saat"), "İade", s.Id, s.Metin("fis_no"),
                    null, null, s.Ondalik("toplam")));
            else if (durum == "iptal")
                liste.Add(new(s.Metin("tarih_saat"), "İptal", s.Id, s.Metin("fis_no"),
                    null, null, s.Ondalik("toplam")));
            if (s.Ondalik("fis_indirimi") > 0)
                liste.Add(new(s.Metin("tarih_saat"), "Fiş indirimi", s.Id, s.Metin("fis_no"),
                    null, null, s.Ondalik("fis_indirimi")));
        }
        // The IN queries run only when there are sales, since an empty IN list is not valid SQL.
        if (satislar.Count > 0)
        {
            var fisler = satislar.ToDictionary(s => s.Id);
            List<object> ids = satislar.Select(static s => (object)s.Id).ToList();
            // One "?" per sale id; the ids are passed as the matching argument list.
            var yerTutucular = string.Join(",", Enumerable.Repeat("?", ids.Count));
            foreach (var k in db.Satirlar(
                "SELECT k.`satis_id`, SUM(k.`miktar` * k.`birim_fiyat` * COALESCE(k.`indirim_yuzde`,0) / 100) AS ind " +
                "FROM `satis_kalem` k WHERE k.`satis_id` IN (" + yerTutucular + ") AND COALESCE(k.`indirim_yuzde`,0) > 0 " +
                "GROUP BY k.`satis_id`", ids))
            {
                // If the sale id is not in the loaded set, the entry is still added, with empty
                // time and receipt number.
                var s = fisler.GetValueOrDefault(k.Tam("satis_id"));
                liste.Add(new(s?.Metin("tarih_saat") ?? string.Empty, "Satır indirimi",
                    s?.Id, s?.Metin("fis_no") ?? string.Empty, null, null, k.Ondalik("ind")));
            }
            foreach (var d in db.Satirlar(
                "SELECT * FROM `sistem_kayit` WHERE `varlik` = 'satis' AND " +
                "`kayit_id` IN (" + yerTutucular + ") AND `islem` IN ('satir_sil','guncelle') ORDER BY `id`", ids))
            {
                var s = fisler.GetValueOrDefault(d.Tam("kayit_id"));
                liste.Add(new(d.Metin("tarih"),
                    d.Metin("islem") == "satir_sil" ? "Satır silme" : "Fiş değiştirildi",
                    s?.Id, s?.Metin("fis_no") ?? string.Empty, d.MetinVeyaNull("ozet"), d.MetinVeyaNull("kullanici_ad")));
            }
        }
        // denetim kaydı "tarih" alanı 'YYYY-MM-DD HH:MM:SS' — kasanın o gününe ait silmeler
        var gun = kasa.Metin("tarih");
        // Deletions are matched by the day's date range, not by kasa_gun_id, so a receipt deleted
        // on another register the same day is also listed.
        foreach (var d in db.Satirlar(
            "SELECT * FROM `sistem_kayit` WHERE `varlik` = 'satis' AND `islem` = 'sil' AND `tarih` >= ? AND `tarih` <= ?",
            gun + " 00:00:00", gun + " 23:59:59"))
            liste.Add(new(d.Metin("tarih"), "Fiş silindi", null, d.Metin("ozet"), null, d.MetinVeyaNull("kullanici_ad")));
        // Ordinal order on 'YYYY-MM-DD HH:MM:SS' text is chronological. Entries with an empty time
        // sort first.
        return liste.OrderBy(static s => s.Zaman, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// ISO weekdays 1 to 6 map to Monday to Saturday. Every other value, including 7 and
    /// out-of-range numbers, gives "Paz".
    /// </summary>
    public static string GunKisa(int isoGun)
    {
        return isoGun switch {1 => "Pzt", 2 => "Sal", 3 => "Çar", 4 => "Per", 5 => "Cum", 6 => "Cmt", _ => "Paz" };
    }

    /// <summary>
    /// An unknown register number is returned as is, and null gives an empty string.
    /// </summary>
    public static string KasaAdi(string? no) =>
        no is not null && Kasalar.TryGetValue(no, out var ad) ? ad : no ?? string.Empty;

    // ================================================================= //
    // Paylaşılan yardımcılar — her kayıt formunda tekrar eden kalıplar    //
    // ================================================================= //

    [ThreadStatic] private static Dictionary<string, object?>? _ctx;
    /// <summary>
    /// Because the field is ThreadStatic, each thread lazily creates its own ordinal-keyed
    /// dictionary on first access.
    /// </summary>
    private static Dictionary<string, object?> CtxSozluk => _ctx ??= new(StringComparer.Ordinal);
    /// <summary>
    /// A missing key and a stored null both read as null.
    /// </summary>
    public static object? Ctx(string k) => CtxSozluk.TryGetValue(k, out var v) ? v : null;
    public static void CtxYaz(string k, object? v) => CtxSozluk[k] = v;

    /// <summary>
    /// Saves the current value of each key, writes the new ones, runs fn, then restores the saved
    /// values in finally, even when fn throws. A key absent before is restored as null rather than
    /// removed, which Ctx reads the same way.
    /// </summary>
    public static T Baglamda<T>(IReadOnlyDictionary<string, object?> degerler, Func<T> fn)
    {
        var onceki = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (anahtar, deger) in degerler) { onceki[anahtar] = Ctx(anahtar); CtxYaz(anahtar, deger); }
        try { return fn(); }
        finally { foreach (var (anahtar, deger) in onceki) CtxYaz(anahtar, deger); }
    }
    /// <summary>
    /// Action variant, wrapped as a function returning a dummy 0.
    /// </summary>
    public static void Baglamda(IReadOnlyDictionary<string, object?> degerler, Action fn)
        => Baglamda<int>(degerler, () => { fn(); return 0; });

    /// <summary>
    /// Runs fn with SistemBaglami's values in the context and restores the previous values
    /// afterwards.
    /// </summary>
    public static T Sistem<T>(Func<T> fn) => Baglamda(SistemBaglami, fn);
    public static void Sistem(Action fn) => Baglamda(SistemBaglami, fn);
    /// <summary>
    /// True only while the "sistem" context value converts to true, as it does inside Sistem if
    /// SistemBaglami sets it.
    /// </summary>
    public static bool SistemMi() => Cevir.Bool(Ctx("sistem"));

    /// <summary>Yönetici veya girişsiz (tek kullanıcılı) oturum — izin denetimlerinin ortak durumu.</summary>
    public static bool Yetkili(Uygulama app) => !app.Kimlik.Girisli || app.Kimlik.Yonetici;
    /// <summary>Kar/marj alanlarını gören rol (yönetici veya muhasebe).</summary>
    public static bool KarGorur(Uygulama app) => Yetkili(app) || app.Kimlik.Rol == "muhasebe";
}

/*
 * Checks and posts till sales and returns: age a customer's open credit, build a payment reminder
 * link, and decide alcohol curfews. SatisKurallari and IadeDenetle validate a receipt before it is
 * saved. SatisStok and SatisVeresiye rebuild its stock and credit movements after saving.
 * KasaSatisi turns till input into a receipt and its lines, then saves it through Baglamda so the
 * checked boss-approval flag reaches IadeDenetle through Ctx("patron_onayi").
 */
using CY.Veri;

namespace RafKasaMarket;

public static partial class Rk
{
    public static void MusteriYenile(Uygulama app, long? musteriId)
    {
        // Returns early for a null or zero id and for an id with no `musteri` row, so the save
        // below never runs for a missing customer.
        if (musteriId is null or 0 || app.Db.DegerTam("SELECT COUNT(*) FROM `musteri` WHERE `id` = ?", musteriId.Value) == 0) return;
        // Saves an empty Kayit over the existing customer row, with Denetim off and Sessiz on,
        // inside Sistem<long>.
        Sistem<long>(() => app.Kaydet("musteri", new Kayit(), musteriId.Value, null, new KaydetSecenek { Denetim = false, Sessiz = true }));
    }

    /// <summary>
    /// Splits a customer's unclosed credit by how many days old each movement is.
    /// </summary>
    public static Yaslandirma VeresiyeYaslandirma(Uygulama app, long musteriId)
    {
        decimal gun30 = 0, gun60 = 0, gun90 = 0, gun90Ustu = 0;
        // Only movements with a positive `kapanmamis_tutar` count, so settled ones add nothing to
        // any bucket.
        foreach (Kayit h in app.Db.Satirlar("SELECT `tarih_saat`, `kapanmamis_tutar` FROM `veresiye_hareket` WHERE `musteri_id` = ? AND `kapanmamis_tutar` > 0", musteriId))
        {
            var fark = Tr.GunFarki(Gun(h.Metin("tarih_saat")), Tr.Bugun());
            var tutar = h.Ondalik("kapanmamis_tutar");
            // Bounds are inclusive: 30 days goes to gun30, 45 to gun60, 90 to gun90 and 91 to
            // gun90Ustu.
            if (fark <= 30) gun30 += tutar;
            else if (fark <= 60) gun60 += tutar;
            else if (fark <= 90) gun90 += tutar;
            else gun90Ustu += tutar;
        }
        return new Yaslandirma(Y(gun30, 2), Y(gun60, 2), Y(gun90, 2), Y(gun90Ustu, 2));
    }

    /// <summary>
    /// Returns null instead of a link when reminders are not allowed, there is no phone number, or
    /// the balance is 0.004 or less.
    /// </summary>
    public static string? WaHatirlatma(Uygulama app, Kayit m)
    {
        if (!m.Bool("hatirlatma_izni") || m.Bos("telefon") || m.Ondalik("bakiye") <= 0.004m) return null;
        var firma = app.Ayar("firma_adi", null);
        // The shop name falls back to "marketimiz" when the `firma_adi` setting is empty, and the
        // oldest-debt and due-date sentences are added only when those fields are filled.
        var metin = "Merhaba " + m.Metin("ad_soyad") + ", " + (!string.IsNullOrEmpty(firma) ? firma : "marketimiz")
            + " veresiye hesabınızda " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla " + Tr.ParaBicim(m["bakiye"], "₺") + " borç bulunmaktadır."
            + (!m.Bos("en_eski_borc_tarihi") ? " En eski açık borç: " + Tr.TarihBicim(m["en_eski_borc_tarihi"]) + "." : string.Empty)
            + (!m.Bos("sonraki_odeme") ? " Ödeme tarihi: " + Tr.TarihBicim(m["sonraki_odeme"]) + "." : string.Empty)
            + " Bilginize sunar, iyi günler dileriz.";
        // The message is escaped with Uri.EscapeDataString so spaces, the ₺ sign and Turkish
        // letters survive as a single query value.
        return "https://wa.me/" + Tr.TelefonUluslararasi(m.Metin("telefon")) + "?text=" + Uri.EscapeDataString(metin);
    }

    /// <summary>
    /// The curfew is read from sector settings, 22:00 to 06:00 by default.
    /// </summary>
    public static bool AlkolYasakMi(Uygulama app, string? tarihSaat = null)
    {
        // A passed timestamp of at least 16 characters gives its characters 11–15, the HH:mm part
        // of a "yyyy-MM-dd HH:mm" value; otherwise the current clock time is used.
        var saat = tarihSaat != null && tarihSaat.Length >= 16 ? tarihSaat.Substring(11, 5) : Saat.Simdi.ToString("HH:mm", Inv);
        var bas = app.SektorAyarMetin("alkol_yasak_bas", "22:00");
        var bit = app.SektorAyarMetin("alkol_yasak_bit", "06:00");
        // Equal or empty bounds mean no curfew, so the answer is false.
        if (bas == bit || bas.Length == 0 || bit.Length == 0) return false;
        // When Kiyasla ranks the start at or after the end, the window crosses midnight: with
        // 22:00–06:00, 23:30 and 05:59 are banned but 06:00 is not.
        if (Kiyasla(bas, bit) >= 0) return Kiyasla(saat, bas) >= 0 || Kiyasla(saat, bit) < 0;
        // A window inside one day bans times from the start up to, but not including, the end.
        return Kiyasla(saat, bas) >= 0 && Kiyasla(saat, bit) < 0;
    }

    // ============================== SATIŞ / İADE — ORTAK KURALLAR ==============================

    public static void SatisKurallari(Uygulama app, Kayit s, IEnumerable<Kayit> satirlar)
    {
        // A receipt with no timestamp is checked against the current time.
        var tarihSaat = s.Bos("tarih_saat") ? Tr.Simdi() : s.Metin("tarih_saat");
        var satisGunu = Gun(tarihSaat);
        var sktEngel = app.SektorAyarBool("skt_satis_engeli", true);
        var eksiIzni = app.SektorAyarBool("eksi_stok_izni", true);
        // Quantities are summed per product first, so two lines of 3 and 4 are checked against
        // stock as 7.
        var miktarlar = new Dictionary<long, decimal>();
        foreach (var k in satirlar)
        {
            if (k.Bos("urun_id")) continue;
            var uid = k.Tam("urun_id");
            miktarlar[uid] = miktarlar.GetValueOrDefault(uid) + k.Ondalik("miktar");
        }
        foreach (var (uid, adet) in miktarlar)
        {
            var u = app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", uid);
            // Products missing from `urun` are skipped rather than rejected.
            if (u == null) continue;
            var kur = UrunKural(app, u);
            if (kur.Alkol && AlkolYasakMi(app, tarihSaat))
                throw new Hata("«" + u.Metin("ad") + "» alkollü içkidir: " + app.SektorAyarMetin("alkol_yasak_bas", "22:00") + " – " + app.SektorAyarMetin("alkol_yasak_bit", "06:00") + " arasında perakende satış yapılamaz.");
            if (kur.Skt)
            {
                var parti = IlkParti(app, uid);
                // Only the batch returned by IlkParti is checked; it is flagged when its date is
                // before the sale day.
                if (parti != null && Kiyasla(parti.Metin("skt"), satisGunu) < 0)
                {
                    var mesaj = "«" + u.Metin("ad") + "» için " + (parti.Metin("tarih_tipi") == "tett" ? "TETT" : "SKT") + "'si geçmiş parti var (" + parti.Metin("kod") + ", " + Tr.TarihBicim(parti["skt"]) + "). Ürünü raftan kaldırıp imha / fire kaydı yapın.";
                    // An expired batch blocks the sale only when `skt_satis_engeli` is on and the
                    // date type is not "tett"; in the other cases it only warns, and no warning is
                    // shown inside a Sistem call.
                    if (sktEngel && parti.Metin("tarih_tipi") != "tett") throw new Hata(mesaj);
                    if (!SistemMi()) app.Bildir("uyari", mesaj);
                }
            }
            // With negative stock disallowed, a total of 7 against stock 6 fails (6.0005 < 7),
            // while the 0.0005 margin lets rounding noise pass.
            if (!eksiIzni && u.Ondalik("stok_miktari") + 0.0005m < adet)
                throw new Hata("«" + u.Metin("ad") + "» için stok yetersiz (stok: " + Tr.SayiKisa(u["stok_miktari"], 3) + ").");
        }
    }

    public static void IadeDenetle(Uygulama app, Kayit s, IEnumerable<Kayit> satirlar, Kayit? eski)
    {
        // A return must name its source receipt, and that receipt must be completed.
        var kaynak = s.Tam("iade_kaynak_id");
        if (kaynak == 0) throw new Hata("İade için kaynak satış fişini seçin.");
        var fis = app.Db.Satir("SELECT * FROM `satis` WHERE `id` = ?", kaynak);
        if (fis == null || fis.Metin("durum") != "tamamlandi") throw new Hata("İade yalnızca tamamlanmış bir satış fişine yapılabilir.");
        var satilmis = app.Db.Satirlar("SELECT `urun_id`, SUM(`miktar`) AS m FROM `satis_kalem` WHERE `satis_id` = ? GROUP BY `urun_id`", kaynak)
            .ToDictionary(x => x.Tam("urun_id"), x => x.Ondalik("m"));
        var iadeli = new Dictionary<long, decimal>();
        // Quantities already returned against the same source come only from receipts in `iade`
        // state; the receipt being edited (eski) is excluded so its old quantities are not counted
        // against itself.
        foreach (var x in app.Db.Satirlar("SELECT k.`urun_id`, SUM(k.`miktar`) AS m FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` WHERE s.`iade_kaynak_id` = ? AND s.`durum` = 'iade' AND s.`id` <> ? GROUP BY k.`urun_id`", kaynak, eski?.Id ?? 0L))
            iadeli[x.Tam("urun_id")] = x.Ondalik("m");
        var iade = new Dictionary<long, decimal>();
        foreach (var k in satirlar) { var uid = k.Tam("urun_id"); iade[uid] = iade.GetValueOrDefault(uid) + k.Ondalik("miktar"); }
        foreach (var (uid, adet) in iade)
        {
            var ad = app.Db.DegerMetin("SELECT `ad` FROM `urun` WHERE `id` = ?", uid) ?? string.Empty;
            if (!satilmis.TryGetValue(uid, out var satilan)) throw new Hata("«" + ad + "» " + fis.Metin("fis_no") + " numaralı fişte satılmamış.");
            // The remaining right is sold minus already returned: 5 sold and 2 returned leaves 3,
            // so 3.0004 passes the 0.0005 margin and 3.001 is rejected.
            var kalanHak = Y(satilan - iadeli.GetValueOrDefault(uid), 3);
            if (adet > kalanHak + 0.0005m) throw new Hata("«" + ad + "» için en fazla " + Tr.SayiKisa(Math.Max(0m, kalanHak), 3) + " iade edilebilir.");
        }
        // The cashier limit defaults to 500; anything above it needs an authorised user, or both
        // the receipt's `yonetici_onayi` and the `patron_onayi` context value.
        var sinir = app.SektorAyarOndalik("kasiyer_iade_siniri", 500);
        if (s.Ondalik("toplam") > sinir + 0.004m && !Yetkili(app) && !(s.Bool("yonetici_onayi") && Cevir.Bool(Ctx("patron_onayi"))))
            throw new Hata("İade tutarı kasiyer sınırını (" + Tr.ParaBicim(sinir, "₺") + ") aşıyor; patron onayı gerekli.");
        // The customer is inherited from the source receipt before checking that a credit refund
        // has one.
        if (s.Bos("musteri_id")) s["musteri_id"] = fis["musteri_id"];
        if (s.Ondalik("veresiye") > 0 && s.Bos("musteri_id")) throw new Hata("Veresiyeden düşülecek iade için müşteri gerekli.");
    }

    /// <summary>Fiş stok hareketlerini baştan kurar — kayıt sonrası (her kaynaktan: kasa/personel/sistem).</summary>
    public static void SatisStok(Uygulama app, Kayit s)
    {
        var id = s.Id;
        var db = app.Db;
        var urunler = db.KolonTam("SELECT DISTINCT `urun_id` FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ?", id);
        var partiler = db.KolonTam("SELECT DISTINCT `parti_id` FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ? AND `parti_id` IS NOT NULL", id);
        db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ?", id);
        foreach (var p in partiler) PartiYenile(app, p);
        foreach (var u in urunler) StokYenile(app, u);
        // Only completed and returned receipts post new movements; a held or other receipt is left
        // with none.
        if (s.Metin("durum") is "tamamlandi" or "iade")
        {
            var iade = s.Metin("durum") == "iade";
            // Posted per FEFO batch with the movement type everything else reads.
            Sistem(() => SatisStokIsle(app, id, db, s, iade));
        }
    }

    /// <summary>Satışın veresiye hareketini eşitler — kayıt sonrası (her kaynaktan).</summary>
    public static void SatisVeresiye(Uygulama app, Kayit s)
    {
        // The existing credit movement is loaded first so it can be updated in place, deleted, or
        // have its old customer refreshed.
        var id = s.Id;
        var mevcut = app.Db.Satir("SELECT * FROM `veresiye_hareket` WHERE `satis_id` = ?", id);
        var tutar = Y(s.Ondalik("veresiye"), 2);
        // A movement is needed only for a positive credit amount on a completed or returned
        // receipt that has a customer.
        var gerekli = tutar > 0 && s.Metin("durum") is "tamamlandi" or "iade" && !s.Bos("musteri_id");
        Sistem(() =>
        {
            if (gerekli)
            {
                var iade = s.Metin("durum") == "iade";
                // Passing mevcut?.Id updates the existing movement; when there is none it saves a
                // new one.
                app.Kaydet("veresiye_hareket", new Kayit
                {
                    ["musteri_id"] = s.Tam("musteri_id"),
                    ["tarih_saat"] = s["tarih_saat"],
                    ["tur"] = iade ? "iade" : "borc",
                    ["tutar"] = tutar,
                    ["satis_id"] = id,
                    ["kasa_gun_id"] = s.Tam("kasa_gun_id") != 0 ? s.Tam("kasa_gun_id") : null,
                    ["kullanici"] = s.Tam("kasiyer") != 0 ? s.Tam("kasiyer") : null,
                    ["aciklama"] = (iade ? "İade: " : "Veresiye satış: ") + s.Metin("fis_no"),
                }, mevcut?.Id, null, new KaydetSecenek { Denetim = false, Sessiz = true });
            }
            else if (mevcut != null)
            {
                app.Db.SilId("veresiye_hareket", mevcut.Id);
                MusteriYenile(app, mevcut.Tam("musteri_id"));
            }
        });
        // When the receipt moved to another customer, the previous customer is refreshed as well.
        if (mevcut != null && mevcut.Tam("musteri_id") != s.Tam("musteri_id"))
            MusteriYenile(app, mevcut.Tam("musteri_id"));
        // A customer with no movement needed is still refreshed, since an earlier movement may
        // just have been removed.
        if (!s.Bos("musteri_id") && !gerekli)
            MusteriYenile(app, s.Tam("musteri_id"));
    }

    /// <summary>
    /// Empty or unparseable text yields the default, so null quantity input falls back to 1 below.
    /// </summary>
    private static decimal Sayi(string? x, decimal vars = 0) => !string.IsNullOrEmpty(x) ? (Tr.SayiCoz(x) ?? vars) : vars;

    /// <summary>Kasa — satış, iade veya beklemeye alma. Dönüş: oluşan fişin kimliği.
    /// <paramref name="islem"/>: "tamamla" / "beklet" / "iade".</summary>
    public static long KasaSatisi(Uygulama app, KasaGirdisi g, string islem)
    {
        var patronMu = Yetkili(app);
        long yoneticiOnayi = 0;
        // A typed password is checked before anything is built; a wrong one is logged as
        // `onay_red` and stops the sale.
        var onay = g.OnaySifre ?? string.Empty;
        if (onay.Length > 0)
        {
            if (!PatronSifresi(app, onay)) { app.KayitEkle("onay_red", "satis", null, "Kasada hatalı patron şifresi denendi"); throw new Hata("Patron (yönetici) şifresi hatalı."); }
            yoneticiOnayi = 1;
        }
        // The checked password travels to SatisOnce with the save, so the flag alone proves nothing.
        var onayli = new Dictionary<string, object?> { ["patron_onayi"] = yoneticiOnayi };
        var fis = new Kayit
        {
            ["tarih_saat"] = Tr.Simdi(),
            ["kasiyer"] = KullaniciId(app),
            ["musteri_id"] = g.MusteriId is > 0 ? g.MusteriId : null,
            ["kanal"] = "kasa",
            ["okc_fis_no"] = BosaNull(g.OkcFisNo),
            ["yonetici_onayi"] = yoneticiOnayi,
            ["aciklama"] = BosaNull(g.Aciklama),
        };
        var kalemler = new List<Kayit>();

        if (islem == "iade")
        {
            // Return lines copy price, discount, tax, cost and batch from the source lines; only
            // the quantities come from the till.
            var kaynak = g.IadeKaynakId != 0 ? app.Bul("satis", g.IadeKaynakId) : null;
            if (kaynak == null) throw new Hata("İade edilecek fiş bulunamadı.");
            var araToplam = kaynak.Ondalik("ara_toplam");
            foreach (Kayit k in app.Kalemler("satis", kaynak.Id))
            {
                // IadeMiktarlari is keyed by source line id; a missing or non-positive entry skips
                // that line.
                var adet = Y(Sayi(g.IadeMiktarlari.GetValueOrDefault(k.Id), 0), 3);
                if (adet <= 0) continue;
                kalemler.Add(new Kayit { ["urun_id"] = k.Tam("urun_id"), ["miktar"] = adet, ["birim_fiyat"] = k.Ondalik("birim_fiyat"), ["indirim_yuzde"] = k.Ondalik("indirim_yuzde"), ["kdv_orani"] = k.Ondalik("kdv_orani"), ["birim_maliyet"] = k["birim_maliyet"], ["parti_id"] = k.Tam("parti_id") != 0 ? k.Tam("parti_id") : null, ["okunan_barkod"] = k["okunan_barkod"] });
            }
            if (kalemler.Count == 0) throw new Hata("İade edilecek miktar girin.");
            var iadeAra = kalemler.Sum(k => Y(k.Ondalik("miktar") * k.Ondalik("birim_fiyat") * (1 - k.Ondalik("indirim_yuzde") / 100m), 2));
            // The receipt discount is shared pro rata: a 20 discount on a 200 subtotal, returning
            // 50 of goods, gives 5, so 45 is refunded.
            var iadePay = araToplam > 0 ? Y(kaynak.Ondalik("fis_indirimi") * iadeAra / araToplam, 2) : 0m;
            var iadeTut = Y(iadeAra - iadePay, 2);
            fis["durum"] = "iade";
            fis["iade_kaynak_id"] = kaynak.Id;
            fis["fis_indirimi"] = iadePay;
            fis["nakit"] = 0;
            fis["kart"] = 0;
            fis["veresiye"] = 0;
            if (fis.Bos("musteri_id")) fis["musteri_id"] = kaynak.Tam("musteri_id") != 0 ? kaynak.Tam("musteri_id") : null;
            // All three payment fields are zeroed first, so only the chosen method, cash by
            // default, carries the refund.
            fis[g.IadeYontemi is "nakit" or "kart" or "veresiye" ? g.IadeYontemi : "nakit"] = iadeTut;
            return Baglamda(onayli, () => app.Kaydet("satis", fis, null, kalemler));
        }

        foreach (SepetGirdisi s in g.Kalemler)
        {
            if (s.UrunId == 0) continue;
            var u = app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", s.UrunId);
            if (u == null) continue;
            var miktar = Y(Sayi(s.Miktar ?? "1", 1), 3);
            if (miktar <= 0) continue;
            var fiyat = Y(Sayi(s.BirimFiyat, u.Ondalik("satis_fiyati")), 2);
            // A cashier without authority may change the price only to the first batch's
            // discounted price: with list 10.00 and batch 8.50, entering 8.50 stays and entering 7
            // reverts to 10.00.
            if (!patronMu && Math.Abs(fiyat - u.Ondalik("satis_fiyati")) > 0.001m)
            {
                var p = IlkParti(app, u.Id);
                decimal? ind = p != null && p.Metin("durum") == "indirimde" && p.Ondalik("indirimli_fiyat") > 0 ? p.Ondalik("indirimli_fiyat") : null;
                if (ind == null || Math.Abs(fiyat - ind.Value) > 0.001m) fiyat = u.Ondalik("satis_fiyati");
            }
            kalemler.Add(new Kayit
            {
                ["urun_id"] = u.Id,
                ["okunan_barkod"] = BosaNull(Tr.AltMetin((s.OkunanBarkod ?? string.Empty).Trim(), 0, 40)),
                ["miktar"] = miktar,
                ["birim_fiyat"] = fiyat,
                ["indirim_yuzde"] = Math.Max(0m, Math.Min(100, Y(Sayi(s.IndirimYuzde, 0), 2))),
                ["kdv_orani"] = u.Ondalik("kdv_orani"),
            });
        }
        if (kalemler.Count == 0) throw new Hata("Sepette ürün yok.");

        fis["fis_indirimi"] = Math.Max(0m, Sayi(g.FisIndirimi, 0));
        // A held receipt stores null payments, so no amounts are kept until it is completed.
        if (islem == "beklet")
        {
            fis["durum"] = "beklemede";
            fis["nakit"] = null;
            fis["kart"] = null;
            fis["veresiye"] = null;
            fis["alinan_nakit"] = null;
        }
        else
        {
            fis["durum"] = "tamamlandi";
            fis["nakit"] = Sayi(g.Nakit, 0);
            fis["kart"] = Sayi(g.Kart, 0);
            fis["veresiye"] = Sayi(g.Veresiye, 0);
            fis["alinan_nakit"] = string.IsNullOrEmpty(g.AlinanNakit) ? null : Sayi(g.AlinanNakit, 0);
        }
        var mevcutId = g.SatisId;
        // A held receipt is reused only while it is still `beklemede`; otherwise a new receipt is
        // created.
        if (mevcutId != 0)
        {
            var mevcut = app.Bul("satis", mevcutId);
            if (mevcut == null || mevcut.Metin("durum") != "beklemede") mevcutId = 0;
        }
        var id = Baglamda(onayli, () => app.Kaydet("satis", fis, mevcutId == 0 ? null : mevcutId, kalemler));
        // At most 50 deleted-line entries are logged per sale.
        foreach (SilinenSatir x in g.Silinen.Take(50))
            app.KayitEkle("satir_sil", "satis", id, "Satır silindi: " + Tr.AltMetin(x.Ad, 0, 80) + " × " + Tr.SayiKisa(x.Miktar, 3) + " (" + Tr.ParaBicim(x.Tutar, "₺") + ")");
        // Line discount value is quantity × price × percent, e.g. 2 × 10 × 15 / 100 = 3; it is
        // logged together with the receipt discount.
        var kalemIndirim = kalemler.Sum(k => k.Ondalik("miktar") * k.Ondalik("birim_fiyat") * k.Ondalik("indirim_yuzde") / 100m);
        if (fis.Ondalik("fis_indirimi") > 0 || kalemIndirim > 0)
            app.KayitEkle("indirim", "satis", id, "Kasada indirim: fiş " + Tr.ParaBicim(fis["fis_indirimi"], "₺") + ", satır " + Tr.ParaBicim(kalemIndirim, "₺"));
        return id;
    }
}

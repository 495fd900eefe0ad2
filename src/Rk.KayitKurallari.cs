using System;
using System.Collections.Generic;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>
/// Kayıtların yazma/silme öncesi ve sonrası kancaları ile paylaşılan hesaplar.
/// </summary>
public static partial class Rk
{
    // ==========================================================================================
    // SATIŞ
    // ==========================================================================================

    /// <summary>
    /// Fiş yazıldıktan sonra: kalemlerin boş birim maliyeti (ürünün ortalama maliyeti),
    /// kasa günü boşsa ve fiş tamamlandı/iade ise fiş tarihine göre kasa günü,
    /// stok hareketleri ve veresiye hareketi; eski müşteri ve kasa günleri yeniden hesaplanır.
    /// </summary>
    public static void SatisSonra(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // —— maliyet ——
        long sid = s.Id;
        // Only lines with an empty cost are filled, so a cost that was already written is never
        // changed when the receipt is saved again.
        foreach (var kalem in app.Db.Satirlar(
            "SELECT k.`id`, u.`ortalama_maliyet` FROM `satis_kalem` k JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`satis_id` = ? AND k.`birim_maliyet` IS NULL",
            sid))
        {
            app.Db.Guncelle("satis_kalem", new Kayit { ["birim_maliyet"] = kalem.Ondalik("ortalama_maliyet") }, kalem.Id);
        }

        // —— kasa günü otomatik ——
        if (s.Bos("kasa_gun_id") && (s.Metin("durum") == "tamamlandi" || s.Metin("durum") == "iade"))
        {
            // The assignment is tried only while the receipt has no day and its status is
            // completed or return; drafts stay without a day. The assigned id is copied back into
            // the receipt in memory so the stock and recalculation steps below see it.
            long? gid = KasaAta(app, s.Metin("tarih_saat"));
            if (gid != null)
            {
                app.Db.Guncelle("satis", new Kayit { ["kasa_gun_id"] = gid }, sid);
                s["kasa_gun_id"] = gid;
            }
        }
        // —— stok ——
        if (kalemler != null || eski == null || eski.Metin("durum") != s.Metin("durum"))
        {
            SatisStok(app, s);
        }
        // —— veresiye hareketi ——
        SatisVeresiye(app, s);
        // —— geride kalanlar: eski kasa/müşteri yeniden hesaplanır ——
        if (eski != null && !eski.Bos("musteri_id") && eski.Tam("musteri_id") != s.Tam("musteri_id"))
        {
            MusteriYenile(app, eski.Tam("musteri_id"));
        }
        // Both the old and the new cash day are recalculated, with duplicates removed, so moving a
        // receipt to another day fixes the totals of both days.
        foreach (var kid in Benzersiz(s.Tam("kasa_gun_id"), eski?.Tam("kasa_gun_id") ?? 0))
        {
            KasaYenile(app, kid);
        }
    }

    /// <summary>
    /// Fiş silinmeden önce: kasa günü kilidi denetlenir, iadesi olan fiş silinmez;
    /// fişe bağlı veresiye hareketleri silinir ve stok, fişin iptal edilmiş hali üzerinden geri alınır.
    /// </summary>
    public static void SatisSilOnce(Kayit s, Uygulama app)
    {
        KilitDenetle(app, s["kasa_gun_id"]);
        // A receipt that still has a return linked to it cannot be deleted, because the return
        // would point to a missing source.
        if (app.Say("satis", new Kosul { ["iade_kaynak_id"] = s.Id }) > 0)
        {
            throw new Hata("Bu fişe yapılmış iade var; önce iade fişini silin ya da iptal edin.");
        }
        foreach (var vh in app.Db.Satirlar(
            "SELECT `id`, `musteri_id` FROM `veresiye_hareket` WHERE `satis_id` = ?", s.Id))
        {
            // Each customer is recalculated right after their movement is deleted, so the balance
            // never includes a removed debt.
            app.Db.SilId("veresiye_hareket", vh.Id);
            MusteriYenile(app, vh.Tam("musteri_id"));
        }
        // stok, fişin iptal edilmiş hali üzerinden geri alınır
        var iptalHali = s.Kopya();
        iptalHali["durum"] = "iptal";
        SatisStok(app, iptalHali);
    }

    /// <summary>Fiş silindikten sonra: kasa günü ve müşteri bakiyesi yeniden hesaplanır.</summary>
    public static void SatisSilSonra(Kayit s, Uygulama app)
    {
        KasaYenile(app, s.Tam("kasa_gun_id"));
        MusteriYenile(app, s.Tam("musteri_id"));
    }

    // ==========================================================================================
    // ALIŞ FATURASI
    // ==========================================================================================

    /// <summary>
    /// Fatura taslakken gerçek stok/parti yazılmaz; düzenlenebilir kalır.
    /// İşlenince <see cref="FaturaIsle"/> devreye girer, iptal edince geri alınır.
    /// İşlenmiş faturanın satırları değiştirilemez ve fatura taslağa geri alınamaz.
    /// </summary>
    public static Kayit AlisOnce(Kayit f, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // An empty status counts as a draft.
        var durum = f["durum"] == null ? "taslak" : f.Metin("durum");
        var onceki = eski?.Metin("durum");
        // Once an invoice is processed, its lines are fixed and it cannot go back to draft; the
        // only way out is cancelling it.
        if (eski != null && onceki == "islendi")
        {
            if (kalemler != null)
            {
                throw new Hata("İşlenmiş faturanın satırları değiştirilemez; faturayı iptal edip yeniden girin.");
            }
            if (durum == "taslak")
            {
                throw new Hata("İşlenmiş fatura taslağa döndürülemez; gerekirse iptal edin.");
            }
        }
        // Cancelling is final. Only a cancelled invoice saved again as cancelled passes this
        // check.
        if (eski != null && onceki == "iptal" && durum != "iptal")
        {
            throw new Hata("İptal edilmiş fatura yeniden açılamaz.");
        }
        f["ettn"] = BosaNull(f.Metin("ettn").ToLowerInvariant());
        // Vade boşken fatura tarihi + tedarikçinin anlaşma vadesi otomatik gelir.
        if (f.Bos("vade_tarihi") && !f.Bos("fatura_tarihi") && !f.Bos("tedarikci_id"))
        {
            var vadeGun = app.Db.DegerTam(
                "SELECT `vade_gun` FROM `tedarikci` WHERE `id` = ?", f.Tam("tedarikci_id"));
            // The supplier's term in days is added to the invoice date. Example: 2024-03-10 with
            // 45 days gives 2024-04-24. A user-entered due date is never overwritten.
            f["vade_tarihi"] = Tr.TarihEkle(f.Metin("fatura_tarihi"), (int)vadeGun, "day");
        }
        if (durum == "islendi")
        {
            // satırlar gönderimden, o yoksa veritabanından alınır
            if (eski == null || onceki != "islendi")
            {
                var satirlar = kalemler ?? (eski != null
                    ? app.Kalemler("alis_fatura", eski.Id)
                    : new List<Kayit>());
                if (satirlar.Count == 0)
                {
                    throw new Hata("Satırı olmayan fatura işlenemez.");
                }
                for (var i = 0; i < satirlar.Count; i++)
                {
                    var k = satirlar[i];
                    if (k.Bos("urun_id"))
                    {
                        throw new Hata(
                            (i + 1) + ". satır (" + k.Metin("xml_urun_adi") + ") bir ürünle eşleşmedi. "
                            + "Gelen fatura işleme ekranından eşleştirin.");
                    }
                    var urun = app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
                    // Products that track expiry need a date on every line, because processing
                    // creates a batch from each line.
                    if (urun != null && UrunKural(app, urun).Skt && k.Bos("skt"))
                    {
                        throw new Hata((i + 1) + ". satır («" + urun.Metin("ad")
                            + "») SKT takipli bir ürün: parti için son tüketim tarihini girin.");
                    }
                }
            }
        }
        // A new invoice always starts unpaid; payment state is worked out later from supplier
        // movements.
        if (eski == null)
        {
            f["odeme_durumu"] = "odenmedi";
            f["odenen"] = 0m;
        }

        return f;
    }

    /// <summary>
    /// Taslak→işlendi: hareketler ve partiler şimdi yazılır, tedarikçi borcu oluşur.
    /// İşlenmiş→iptal: geri alınır. Diğer düzenlemelerde ödeme durumu yenilenir.
    /// </summary>
    public static void AlisSonra(Kayit f, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        var durum = f.Metin("durum");
        // Stock and supplier debt are written only on the change into processed, so saving a
        // processed invoice again does not post it twice.
        if (durum == "islendi" && (eski == null || eski.Metin("durum") != "islendi"))
        {
            FaturaIsle(app, f);
        }
        else if (durum == "iptal" && eski != null && eski.Metin("durum") == "islendi")
        {
            FaturaGeriAl(app, f);
        }
        else if (eski != null)
        {
            // aynı durumda başlık düzenlemesi (vade, tarih düzeltmesi): borcun kalanı yenilenir
            FaturaOdemeYenile(app, f.Id);
        }
    }

    /// <summary>İşlenmiş fatura silinemez: durumu "İptal" yapılır (stok geri alınır, geçmiş korunur).</summary>
    public static void AlisSilOnce(Kayit f, Uygulama app)
    {
        // Only processed invoices are blocked here; drafts and cancelled invoices can be deleted.
        if (f.Metin("durum") == "islendi")
        {
            throw new Hata("İşlenmiş fatura silinemez; durumunu \"İptal\" yapın.");
        }
    }

    /// <summary>
    /// Listede satır rengi: sarı = taslak, gri = iptal, kırmızı = ödenmemiş ve vadesi geçmiş.
    /// </summary>
    public static string? AlisSatirRengi(Kayit k)
    {
        var durum = k.Metin("durum");
        if (durum == "taslak")
        {
            return "sari";
        }
        if (durum == "iptal")
        {
            return "gri";
        }
        if (k.Metin("odeme_durumu") != "odendi" && !k.Bos("vade_tarihi")
            && Kiyasla(k.Metin("vade_tarihi"), Tr.Bugun()) < 0)
        {
            return "kirmizi";
        }
        return null;
    }

    // ==========================================================================================
    // STOK HAREKETİ
    // ==========================================================================================

    /// <summary>
    /// Elle hareketler: belgeden otomatik oluşan hareket değiştirilemez; elle yalnız izin verilen türler girilir,
    /// fire ve tedarikçiye iade stoktan düşer, devir pozitif yazılır;
    /// birim maliyet boşsa ürünün ortalama maliyeti.
    /// </summary>
    public static Kayit StokHareketOnce(Kayit h, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // Internal writes made by the system skip these rules, so movements created from documents
        // can still set source, batch and sign.
        if (!SistemMi())
        {
            if (eski != null && !eski.Bos("kaynak_tur"))
            {
                throw new Hata("Bu hareket bir belgeden otomatik oluştu; değiştirilemez. İlgili belgeyi düzenleyin.");
            }

            if (!ElleHareket.Contains(h.Metin("tur")))
            {
                throw new Hata("Bu hareket türü yalnızca belgelerden (satış, alış faturası, sayım) otomatik oluşur.");
            }
            h["kaynak_tur"] = null;
            h["kaynak_id"] = null;
            // parti belgeden gelir (alış faturası/sayım); elle düzenlemede dokunulmaz
            h["parti_id"] = eski?["parti_id"];

            var miktar = h.Ondalik("miktar");
            // fire ve tedarikçiye iade hareketleri stoktan düşürür
            if (h.Metin("tur") == "fire" || h.Metin("tur") == "tedarikci_iade")
            {
                // The sign comes from the type, not from the input: waste and supplier returns are
                // always negative, and carried-over stock is always positive.
                h["miktar"] = -Math.Abs(miktar);
            }
            else if (h.Metin("tur") == "devir")
            {
                h["miktar"] = Math.Abs(miktar);
            }
        }
        // The zero check runs after the sign is set and allows for decimal noise up to 0.0005.
        if (Math.Abs(h.Ondalik("miktar")) < 0.0005m)
        {
            throw new Hata("Miktar sıfır olamaz.");
        }
        // The cost is filled only when it is null, so an explicit zero cost is kept.
        if (h["birim_maliyet"] == null && !h.Bos("urun_id"))
        {
            h["birim_maliyet"] = app.Db.DegerOndalik(
                "SELECT `ortalama_maliyet` FROM `urun` WHERE `id` = ?", h.Tam("urun_id"));
        }

        return h;
    }

    /// <summary>
    /// Hareket yazıldıktan sonra: eski/yeni ürünün stok toplamı ve eski/yeni partinin kalanı yeniden hesaplanır.
    /// </summary>
    public static void StokHareketSonra(Kayit h, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // Both the old and new product and batch are recalculated, with duplicates removed, so
        // moving a movement fixes both sides.
        foreach (var uid in Benzersiz(h.Tam("urun_id"), eski?.Tam("urun_id") ?? 0))
        {
            StokYenile(app, uid);
        }
        foreach (var pid in Benzersiz(h.Tam("parti_id"), eski?.Tam("parti_id") ?? 0))
        {
            PartiYenile(app, pid);
        }
    }

    /// <summary>Belgeden gelen hareket elle silinemez; kaynak belge düzenlenir ya da iptal edilir.</summary>
    public static void StokHareketSilOnce(Kayit h, Uygulama app)
    {
        if (!SistemMi() && !h.Bos("kaynak_tur"))
        {
            throw new Hata("Belgeden oluşan stok hareketi silinemez; kaynak belgeyi düzenleyin ya da iptal edin.");
        }
    }

    /// <summary>Hareket silindikten sonra: ürünün stoğu ve partinin kalanı yeniden hesaplanır.</summary>
    public static void StokHareketSilSonra(Kayit h, Uygulama app)
    {
        StokYenile(app, h.Tam("urun_id"));
        // A batch is recalculated only when the movement was linked to one.
        if (!h.Bos("parti_id"))
        {
            PartiYenile(app, h.Tam("parti_id"));
        }
    }

    // ==========================================================================================
    // PARTİ
    // ==========================================================================================

    /// <summary>Parti listesi kalan gün sütunu: SKT boşsa boş, değilse bugünden SKT'ye gün sayısı (negatif = süresi geçmiş).</summary>
    public static object? PartiKalanGun(Kayit k)
    {
        // A positive value means days left; a negative value means days past the date.
        return k.Bos("skt") ? null : (long)Tr.GunFarki(Tr.Bugun(), k.Metin("skt"));
    }

    /// <summary>
    /// Yeni partide kalan miktar giriş miktarı kadar başlar; maliyet boşsa ürünün ortalama maliyeti.
    /// Elle düzenlemede fatura bağı, indirimli fiyat, imha bilgileri ve durum korunur;
    /// faturadan açılan partinin giriş miktarı değiştirilemez.
    /// </summary>
    public static Kayit PartiOnce(Kayit p, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        if (!SistemMi())
        {
            // These fields come from the invoice or from the disposal flow, so a manual edit
            // always restores the stored values and a new batch gets them empty.
            foreach (var alan in new[] { "alis_fatura_id", "indirimli_fiyat", "imha_tarihi",
                "imha_miktari", "imha_nedeni" })
            {
                p[alan] = eski?[alan];
            }
            p["durum"] = eski?["durum"] ?? "satista";
            if (eski != null && !eski.Bos("alis_fatura_id")
                && Degisti(eski["giris_miktar"], p["giris_miktar"]))
            {
                throw new Hata("Faturadan açılan partinin giriş miktarı değiştirilemez.");
            }
        }
        if (p.Bos("tarih_tipi"))
        {
            p["tarih_tipi"] = "skt";
        }

        if (eski == null)
        {
            // The remaining amount is set only when the batch is created; after that it comes from
            // movement recalculation.
            p["kalan_miktar"] = p.Ondalik("giris_miktar");
            if (p["birim_maliyet"] == null && !p.Bos("urun_id"))
            {
                p["birim_maliyet"] = app.Db.DegerOndalik(
                    "SELECT `ortalama_maliyet` FROM `urun` WHERE `id` = ?", p.Tam("urun_id"));
            }
        }

        return p;
    }

    /// <summary>Partiden çıkmış hareket varsa silme engellenir.</summary>
    public static void PartiSilOnce(Kayit p, Uygulama app)
    {
        // This check runs before links are cleared, so a failed delete leaves the invoice lines
        // untouched.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `parti_id` = ?", p.Id) > 0)
        {
            throw new Hata("Bu partiden stok hareketi var; parti silinemez.");
        }
        // partiye bağlı fatura kalemlerinin bağı çözülür
        app.Db.Sorgu("UPDATE `alis_kalem` SET `parti_skt_id` = NULL WHERE `parti_skt_id` = ?", p.Id);
    }

    /// <summary>SKT/MKT listesi satır rengi: imha/bitti gri, süresi geçmiş kırmızı, 7 güne kadar sarı.</summary>
    public static string? PartiSatirRengi(Kayit k)
    {
        var durum = k.Metin("durum");
        if (durum == "imha" || durum == "bitti")
        {
            return "gri";
        }
        // A precomputed remaining-days column is used when present, otherwise the value is worked
        // out from the expiry date.
        var kalan = k["kalan_gun"] != null ? k.Tam("kalan_gun") : Cevir.TamVeyaNull(PartiKalanGun(k));
        if (kalan != null && kalan < 0)
        {
            return "kirmizi";
        }
        // Exactly 7 days left still shows yellow, and 0 days counts as yellow, not red.
        if (kalan == null || kalan > 7)
        {
            return null;
        }
        return "sari";
    }

    // ==========================================================================================
    // VERESİYE
    // ==========================================================================================

    /// <summary>
    /// Türden borç/alacak taraflarını ata (satış borcu/devir/düzeltme borcu → borc; diğerleri → alacak),
    /// tutarı 2 hane, öteki tarafı sıfır. Satıştan gelen hareket elle değiştirilemez;
    /// nakit tahsilat kasa gününe bağlanır ve kasa günü kilidi denetlenir.
    /// </summary>
    public static Kayit VeresiyeOnce(Kayit h, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // An empty type counts as a collection.
        var tur = h["tur"] == null ? "tahsilat" : h.Metin("tur");
        var sistem = SistemMi();
        if (!sistem)
        {
            if (eski != null && !eski.Bos("satis_id"))
            {
                throw new Hata("Satış fişinden gelen hareket değiştirilemez; fişi düzenleyin ya da iade alın.");
            }
            if (tur == "borc" || tur == "iade")
            {
                throw new Hata("Veresiye satış borcu ve iade kasadan otomatik oluşur; açılış borcu için \"Açılış devri\" türünü kullanın.");
            }
            // elle girilen hareket bir satış fişine bağlanmaz
            h["satis_id"] = null;
        }
        var tutar = Y(h.Ondalik("tutar"), 2);
        // Only debts, carried-over balances and debt corrections go on the debit side; every other
        // type is a credit. The amount is rounded to two places and the opposite side is set to
        // zero.
        bool borclu = tur == "borc" || tur == "devir" || tur == "duzeltme_borc";
        h["borc"] = borclu ? tutar : 0m;
        h["alacak"] = borclu ? 0m : tutar;
        // alacak hareketinde kapanmamış tutar tutulmaz
        if (!borclu)
        {
            h["kapanmamis_tutar"] = null;
        }

        // ödeme şekli yalnız tahsilatta kalır
        if (tur != "tahsilat")
        {
            h["odeme_sekli"] = null;
        }
        else if (h.Bos("odeme_sekli"))
        {
            h["odeme_sekli"] = "nakit";
        }
        // nakit tahsilat kasa gününe bağlanır
        if (tur == "tahsilat" && h.Metin("odeme_sekli") == "nakit")
        {
            if (!sistem || h.Bos("kasa_gun_id"))
            {
                // An existing cash link is kept only if the old record was also a cash collection;
                // a date change does not move it to another day.
                h["kasa_gun_id"] = eski != null && !eski.Bos("kasa_gun_id")
                        && eski.Metin("odeme_sekli") == "nakit"
                    ? eski.Tam("kasa_gun_id")
                    : KasaAta(app, h.Metin("tarih_saat"));
            }
        }
        else if (!sistem)
        {
            h["kasa_gun_id"] = null;
        }

        // The lock is checked for both the new and the old day, so a record cannot be moved into
        // or out of a closed day.
        KilitDenetle(app, h["kasa_gun_id"], eski?["kasa_gun_id"]);
        return h;
    }

    /// <summary>Her yazma sonrası müşterinin bakiyesi ve bağlı kasa günleri yeniden hesaplanır.</summary>
    public static void VeresiyeSonra(Kayit h, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        MusteriYenile(app, h.Tam("musteri_id"));
        // When the customer changes, the previous customer's balance is recalculated as well.
        if (eski != null && eski.Tam("musteri_id") != h.Tam("musteri_id"))
        {
            MusteriYenile(app, eski.Tam("musteri_id"));
        }
        foreach (var kid in Benzersiz(h.Tam("kasa_gun_id"), eski?.Tam("kasa_gun_id") ?? 0))
        {
            KasaYenile(app, kid);
        }
    }

    /// <summary>Satıştan gelen hareket silinemez; silinirse müşterinin bakiyesi eksik kalır.</summary>
    public static void VeresiyeSilOnce(Kayit h, Uygulama app)
    {
        if (!SistemMi() && !h.Bos("satis_id"))
        {
            throw new Hata("Satış fişinden gelen hareket silinemez; fişi iptal edin ya da iade alın.");
        }
        KilitDenetle(app, h["kasa_gun_id"]);
    }

    /// <summary>Silindikten sonra: müşterinin bakiyesi ve kasa günü yeniden hesaplanır.</summary>
    public static void VeresiyeSilSonra(Kayit h, Uygulama app)
    {
        MusteriYenile(app, h.Tam("musteri_id"));
        KasaYenile(app, h.Tam("kasa_gun_id"));
    }

    // ==========================================================================================
    // TEDARİKÇİ HAREKETİ
    // ==========================================================================================

    /// <summary>
    /// Türden borç/alacak taraflarını ata (fatura/devir → borc; diğerleri → alacak),
    /// tutarı 2 hane, öteki tarafı sıfır.
    /// Faturadan gelen borç elle girilemez ve değiştirilemez; kasadan nakit ödeme kasa gününe bağlanır,
    /// bağlanan fatura aynı tedarikçiye ait olmalıdır.
    /// </summary>
    public static Kayit TedarikciHareketOnce(Kayit h, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // An empty type counts as a payment.
        var tur = h["tur"] == null ? "odeme" : h.Metin("tur");
        var sistem = SistemMi();
        if (!sistem)
        {
            if (tur == "fatura")
            {
                throw new Hata("Fatura borcu alış faturası işlenince otomatik oluşur; açılış borcu için \"Açılış devri\" türünü kullanın.");
            }
            if (eski != null && eski.Metin("tur") == "fatura")
            {
                throw new Hata("Faturadan gelen borç kaydı değiştirilemez; faturayı iptal edin.");
            }
        }
        var tutar = Y(h.Ondalik("tutar"), 2);
        var borclu = tur == "fatura" || tur == "devir";
        h["borc"] = borclu ? tutar : 0m;
        h["alacak"] = borclu ? 0m : tutar;
        if (tur != "odeme")
        {
            h["odeme_sekli"] = null;
        }
        if (tur == "odeme" && h.Metin("odeme_sekli") == "kasadan_nakit")
        {
            if (!sistem || h.Bos("kasa_gun_id"))
            {
                h["kasa_gun_id"] = eski != null && !eski.Bos("kasa_gun_id")
                        && eski.Metin("odeme_sekli") == "kasadan_nakit"
                    ? eski.Tam("kasa_gun_id")
                    : KasaAta(app, h.Metin("tarih"));
            }
        }
        else
        {
            // Unlike the customer movement, this link is cleared for system writes too whenever
            // the movement is not a cash payment from the till.
            h["kasa_gun_id"] = null;
        }
        // bağlanan fatura aynı tedarikçiye ait olmalı
        if (!h.Bos("alis_fatura_id") && tur != "fatura")
        {
            var fatura = app.Db.Satir(
                "SELECT `tedarikci_id`, `durum` FROM `alis_fatura` WHERE `id` = ?", h.Tam("alis_fatura_id"));
            // A missing invoice is not rejected here; only an invoice that belongs to another
            // supplier is.
            if (fatura != null && fatura.Tam("tedarikci_id") != h.Tam("tedarikci_id"))
            {
                throw new Hata("Seçilen fatura bu tedarikçiye ait değil.");
            }
        }
        KilitDenetle(app, h["kasa_gun_id"], eski?["kasa_gun_id"]);
        return h;
    }

    /// <summary>
    /// Yazma sonrası: eski/yeni bağlı faturaların ödeme durumu ve kasa günleri yeniden hesaplanır.
    /// </summary>
    public static void TedarikciHareketSonra(Kayit h, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        foreach (var fid in Benzersiz(h.Tam("alis_fatura_id"), eski?.Tam("alis_fatura_id") ?? 0))
        {
            FaturaOdemeYenile(app, fid);
        }
        foreach (var kid in Benzersiz(h.Tam("kasa_gun_id"), eski?.Tam("kasa_gun_id") ?? 0))
        {
            KasaYenile(app, kid);
        }
    }

    /// <summary>Faturadan gelen borç hareketi silinemez: iptal faturadan yapılır.</summary>
    public static void TedarikciHareketSilOnce(Kayit h, Uygulama app)
    {
        if (!SistemMi() && h.Metin("tur") == "fatura" && !h.Bos("alis_fatura_id"))
        {
            throw new Hata("Faturadan gelen borç silinemez; faturayı iptal edin.");
        }
        KilitDenetle(app, h["kasa_gun_id"]);
    }

    /// <summary>
    /// Silindikten sonra: bağlı faturanın ödeme durumu ve kasa günü yeniden hesaplanır.
    /// </summary>
    public static void TedarikciHareketSilSonra(Kayit h, Uygulama app)
    {
        FaturaOdemeYenile(app, h.Tam("alis_fatura_id"));
        KasaYenile(app, h.Tam("kasa_gun_id"));
    }

    // ==========================================================================================
    // KASA GÜNÜ
    // ==========================================================================================

    /// <summary>
    /// Toplamlar (yeni günde sıfır, mevcut günde defterden) gönderilen değerlerin üstüne yazılır ve hesaplanır.
    /// Aynı tarih ve kasa için ikinci gün açılamaz; kapanmış gün yalnız yönetici tarafından değiştirilir,
    /// onayı yalnız yönetici verir; kapatmada sayılan nakit zorunludur ve toleransı aşan fark açıklama ister.
    /// </summary>
    public static Kayit KasaGunOnce(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        Kayit toplam;
        if (eski == null)
        {
            toplam = new Kayit
            {
                ["nakit_satis"] = 0m,
                ["nakit_iade"] = 0m,
                ["kart_satis"] = 0m,
                ["veresiye_satis"] = 0m,
                ["okc_fisli_toplam"] = 0m,
                ["fis_sayisi"] = 0L,
                ["nakit_tahsilat"] = 0m,
                ["nakit_gider"] = 0m,
                ["tedarikci_odeme"] = 0m,
            };
        }
        else
        {
            toplam = KasaToplamlari(app, eski.Id);
        }
        // Totals worked out from the ledger are written over whatever the form sent, so a client
        // can never set sales or cash figures itself. A new day has no ledger yet, so every total
        // starts at zero.
        k = k.Birlestir(toplam);
        // The difference is calculated before the closing checks further down, which compare it
        // with the tolerance.
        k = KasaHesapla(k);
        var durum = k["durum"] == null ? "acik" : k.Metin("durum");

        if (!k.Bos("tarih") && !k.Bos("kasa_no"))
        {
            // The current record's own id is excluded, so saving an existing day does not count as
            // a duplicate of itself. A new day uses id 0 for this.
            if (app.Db.DegerTam(
                    "SELECT COUNT(*) FROM `kasa_gun` WHERE `tarih` = ? AND `kasa_no` = ? AND `id` <> ?",
                    k.Metin("tarih"), k.Metin("kasa_no"), eski?.Id ?? 0L) > 0)
            {
                throw new Hata(Tr.TarihBicim(k["tarih"]) + " için " + KasaAdi(k.Metin("kasa_no")) + " günü zaten açılmış.");
            }
        }

        var yonetici = Yetkili(app) || SistemMi();
        // Once a day is no longer open, only these fields are guarded for non-managers; any other
        // field can still be edited.
        if (eski != null && eski.Metin("durum") != "acik" && !yonetici)
        {
            foreach (var alan in new[] { "tarih", "kasa_no", "acilis_nakit", "kasadan_cekilen",
                "sayilan_nakit", "okc_z_no", "okc_z_toplam", "durum" })
            {
                if (Degisti(eski[alan], k[alan]))
                {
                    throw new Hata("Kapanmış kasa günü yalnızca yönetici tarafından değiştirilebilir ya da yeniden açılabilir.");
                }
            }
        }
        if (durum == "onaylandi")
        {
            if (eski == null || eski.Metin("durum") != "onaylandi")
            {
                if (!yonetici)
                {
                    throw new Hata("Gün sonunu yalnızca yönetici (işletme sahibi) onaylayabilir.");
                }
            }
        }
        if (durum != "acik")
        {
            // The counted-cash and difference checks run only on the change away from open, so a
            // later edit of a day that is already closed does not ask for them again.
            if (eski == null || eski.Metin("durum") == "acik")
            {
                if (Cevir.NullVeyaBos(k["sayilan_nakit"]))
                {
                    throw new Hata("Kasayı kapatmak için sayılan nakdi girin.");
                }
                var tolerans = app.SektorAyarOndalik("kasa_toleransi", 20m);
                // The extra 0.004 absorbs rounding, so a difference exactly equal to the tolerance
                // passes without an explanation.
                if (Math.Abs(k.Ondalik("fark")) > tolerans + 0.004m
                    && k.Metin("aciklama").Trim().Length == 0)
                {
                    throw new Hata("Kasa farkı " + Tr.ParaBicim(k["fark"], "₺") + " (tolerans "
                        + Tr.ParaBicim(tolerans, "₺") + "); kapatmak için fark nedenini açıklamaya yazın.");
                }
            }
        }
        return k;
    }

    /// <summary>Kapanmış günü silmek yalnız yöneticiye açık.</summary>
    public static void KasaGunSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("durum") != "acik" && !Yetkili(app))
        {
            throw new Hata("Kapanmış kasa günü silinemez.");
        }
    }

    /// <summary>
    /// Liste rengi: fark toleransı aşıldıysa kırmızı (onaylanmışta da),
    /// açık kasa sarı; kapanmış ve onaylanmış gün renksiz.
    /// </summary>
    public static string? KasaGunSatirRengi(Kayit k, Uygulama app)
    {
        // This check has no rounding margin, unlike the one used when closing. A difference just
        // above the tolerance shows red here even though closing accepted it.
        if (k["fark"] != null
            && Math.Abs(k.Ondalik("fark")) > app.SektorAyarOndalik("kasa_toleransi", 20m))
        {
            return "kirmizi";
        }
        return k.Metin("durum") == "acik" ? "sari" : null;
    }

    // ==========================================================================================
    // GİDER
    // ==========================================================================================

    /// <summary>Kasadan nakit ödenen gider kasa gününe bağlanır, diğerlerinde bağ kaldırılır; kasa günü kilidi denetlenir.</summary>
    public static Kayit GiderOnce(Kayit g, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        if (g.Metin("odeme_sekli") == "kasadan_nakit")
        {
            if (!SistemMi() || g.Bos("kasa_gun_id"))
            {
                // Unlike the other hooks, a date change also changes the link, so the expense
                // moves to the day that matches its new date.
                g["kasa_gun_id"] = (eski != null && !eski.Bos("kasa_gun_id")
                        && eski.Metin("odeme_sekli") == "kasadan_nakit"
                        && eski.Metin("tarih") == g.Metin("tarih"))
                    ? eski.Tam("kasa_gun_id")
                    : KasaAta(app, g.Metin("tarih"));
            }
        }
        else
        {
            g["kasa_gun_id"] = null;
        }
        KilitDenetle(app, g["kasa_gun_id"], eski?["kasa_gun_id"]);
        return g;
    }

    /// <summary>
    /// Yazma sonrası: eski ve yeni bağlı kasa günleri yeniden hesaplanır.
    /// </summary>
    public static void GiderSonra(Kayit g, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        foreach (var kid in Benzersiz(g.Tam("kasa_gun_id"), eski?.Tam("kasa_gun_id") ?? 0))
        {
            KasaYenile(app, kid);
        }
    }

    // ==========================================================================================
    // SAYIM
    // ==========================================================================================

    /// <summary>
    /// Onaylanmış sayımın satırları ve durumu değiştirilemez (stok doğruluğu için).
    /// </summary>
    public static Kayit SayimOnce(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // An approved count can only be saved again unchanged: no lines, and approved status kept.
        if (eski != null && eski.Metin("durum") == "onaylandi" && (kalemler != null || s.Metin("durum") != "onaylandi"))
        {
            throw new Hata("Onaylanmış sayım değiştirilemez; yeni bir sayım başlatın.");
        }

        return s;
    }

    /// <summary>Sayım satırları düzenlenir; sayım bu yazmada onaylandıysa onay işlenir.</summary>
    public static void SayimSonra(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // Lines are arranged on every save before approval, so the approval works on the final
        // lines.
        SayimDuzenle(app, s.Id);
        if (s.Metin("durum") == "onaylandi" && (eski == null || eski.Metin("durum") != "onaylandi"))
        {
            SayimOnayla(app, s);
        }
    }

    /// <summary>Onaylanmış sayım silinemez.</summary>
    public static void SayimSilOnce(Kayit s, Uygulama app)
    {
        if (s.Metin("durum") == "onaylandi")
        {
            throw new Hata("Onaylanmış sayım silinemez.");
        }
    }

    // ==========================================================================================
    // VERESİYE HESAPLARI
    // ==========================================================================================

    /// <summary>
    /// En eski açık borçtan sonraki ödeme tarihi: ödeme günü geçerliyse o tarihten sonraki ilk ayın o günü,
    /// değilse vade kadar gün sonrası.
    /// </summary>
    public static string SonrakiOdeme(string enEski, int gun, int vade)
    {
        // A day outside 1..31 means no fixed payment day is set. The fallback adds the term in
        // days, with a minimum of 1 so that a zero or negative term still moves the date forward.
        if (gun < 1 || gun > 31)
        {
            return Tr.TarihEkle(enEski, Math.Max(1, vade), "day");
        }
        var baslangic = DateTime.ParseExact(Gun(enEski), "yyyy-MM-dd", Inv);
        // Three months are tried: the starting month, the next one and the one after. Example:
        // oldest debt 2024-01-31 with day 31 gives 2024-01-31, which is not later, then
        // 2024-02-29, which is returned.
        for (var i = 0; i < 3; i++)
        {
            var ay = new DateTime(baslangic.Year, baslangic.Month, 1).AddMonths(i);
            // The day is clamped to the month's length, so day 31 falls on the 30th, or on 28 or
            // 29 in February, and a missing date never throws.
            var aday = new DateTime(ay.Year, ay.Month,
                Math.Min(gun, DateTime.DaysInMonth(ay.Year, ay.Month))).ToString("yyyy-MM-dd", Inv);
            if (Kiyasla(aday, enEski) > 0)
            {
                return aday;
            }
        }
        // This line is reached only if none of the three candidates is later than the start; it
        // falls back to a fixed 30 days.
        return Tr.TarihEkle(enEski, 30, "day");
    }

    /// <summary>
    /// Borçlar giriş sırasıyla alacak toplamı tükenene kadar kapatılır; her borcun kapanmamış tutarı güncellenir.
    /// Bakiye, en eski açık borç tarihi, sonraki ödeme, son tahsilat ve son alışveriş tarihi döndürülür.
    /// </summary>
    public static Kayit VeresiyeHesapla(Uygulama app, long musteriId, Kayit m)
    {
        var db = app.Db;
        var hareketler = db.Satirlar(
            "SELECT `id`, `tarih_saat`, `tur`, `borc`, `alacak`, `kapanmamis_tutar` "
            + "FROM `veresiye_hareket` WHERE `musteri_id` = ? ORDER BY `tarih_saat` ASC, `id` ASC", musteriId);
        decimal alacak = 0, borc = 0;
        string? sonTahsilat = null;
        foreach (var h in hareketler)
        {
            borc += h.Ondalik("borc");
            alacak += h.Ondalik("alacak");
            if (h.Metin("tur") == "tahsilat")
            {
                sonTahsilat = Gun(h.Metin("tarih_saat"));
            }
        }
        // A second pass is needed because the total credit has to be known before any debit can be
        // marked as closed.
        var kalan = alacak;
        string? enEskiBorcTarihi = null;
        foreach (var h in hareketler)
        {
            var b = h.Ondalik("borc");
            if (b <= 0)
            {
                continue;
            }
            // Payments are not tied to a particular debit; the total credit is spent on debits
            // oldest first, so any change to the ordering in the query moves which debit counts as
            // open.
            var kapanan = Math.Min(kalan, b);
            kalan -= kapanan;
            // Each debit is closed by the credits left over from older debits, walking in date
            // then id order. Example: credits 150 and debits 100, 80 give 100 closed and 0 open,
            // then 50 closed and 30 open; a later debit of 40 stays fully open.
            var acik = Y(b - kapanan, 2);
            // The row is written only when the stored open amount is missing or differs by more
            // than half a cent, so a recalculation over unchanged data does no writes.
            if (h["kapanmamis_tutar"] == null
                || Math.Abs(h.Ondalik("kapanmamis_tutar") - acik) > 0.004m)
            {
                db.Guncelle("veresiye_hareket", new Kayit { ["kapanmamis_tutar"] = acik }, h.Id);
            }
            // Only the first debit that still has an open amount sets the oldest date. Because
            // credits are used up oldest first, every later debit is open as well.
            if (acik > 0.004m && enEskiBorcTarihi == null)
            {
                enEskiBorcTarihi = Gun(h.Metin("tarih_saat"));
            }
        }
        var bakiye = Y(borc - alacak, 2);
        var sonAlisveris = db.DegerMetin(
            "SELECT MAX(`tarih_saat`) FROM `satis` WHERE `musteri_id` = ? AND `durum` = 'tamamlandi'", musteriId);
        // A positive balance without any open debit cannot come from this calculation; the check
        // keeps the next payment date empty when the balance is zero or in credit.
        var acikBakiye = bakiye > 0.004m && enEskiBorcTarihi != null;
        return new Kayit
        {
            ["bakiye"] = bakiye,
            ["en_eski_borc_tarihi"] = acikBakiye ? enEskiBorcTarihi : null,
            ["sonraki_odeme"] = acikBakiye
                ? SonrakiOdeme(enEskiBorcTarihi!, (int)m.Tam("odeme_gunu"),
                    (int)app.SektorAyarTam("veresiye_vade_gun", 30L))
                : null,
            ["son_tahsilat"] = sonTahsilat,
            ["son_alisveris"] = string.IsNullOrEmpty(sonAlisveris) ? null : Gun(sonAlisveris),
        };
    }
}

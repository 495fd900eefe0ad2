/*
 * Builds printable documents through a BelgeYazici: a customer credit statement, a collection
 * receipt, a cash-day report, a stock count report, a disposal report and a supplier statement.
 * Each public method takes the writer, the record the document is about and the Uygulama object.
 * It reads related rows through that object, then writes boxes, tables, totals, a note and
 * signature lines in a fixed order. The only shared state is the three read-only label
 * dictionaries, which turn stored type codes into display text and fall back to the raw code when
 * a code is not listed.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>
/// Belge oluşturucular: veresiye ekstresi, tahsilat makbuzu, gün-sonu raporu, sayım,
/// imha ve tedarikçi ekstresi.
/// </summary>
public static class RkBelgeler
{
    /// <summary>
    /// Labels for veresiye_hareket tur codes; the ordinal comparer means a code must match exactly,
    /// including case, or it is printed as stored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> VeresiyeTurleri =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tahsilat"] = "Tahsilat",
            ["devir"] = "Açılış devri",
            ["duzeltme_borc"] = "Düzeltme (borç)",
            ["duzeltme_alacak"] = "Düzeltme / indirim",
            ["borc"] = "Veresiye satış",
            ["iade"] = "İade",
        };

    /// <summary>
    /// Labels for tedarikci_hareket tur codes, used the same way as VeresiyeTurleri.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TedarikciTurleri =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["odeme"] = "Ödeme",
            ["iade"] = "İade",
            ["iskonto"] = "Fiyat farkı / iskonto",
            ["devir"] = "Açılış devri",
            ["fatura"] = "Fatura",
        };

    /// <summary>
    /// Payment method labels, shown in parentheses after the operation name on supplier statement
    /// rows; the customer receipt uses its own switch instead of this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> OdemeSekilleri =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["havale"] = "havale",
            ["kasadan_nakit"] = "kasadan nakit",
            ["kart"] = "kredi kartı",
            ["cek"] = "çek",
        };

    /// <summary>Boş değeri sıfır sayarak TL biçiminde yazar.</summary>
    internal static string Lira(object? x)
    {
        // A null or empty input is replaced by 0m, so a missing amount prints as a zero lira value
        // rather than being handed to ParaBicim as is.
        return Tr.ParaBicim(Cevir.NullVeyaBos(x) ? 0m : x!, "₺");
    }

    // ================================================================= VERESİYE EKSTRESİ
    public static void VeresiyeEkstresi(BelgeYazici b, Kayit m, Uygulama app)
    {
        // Yürüyen bakiye bütün hareketlerden hesaplanır; yalnız son 60 hareket satır olarak basılır,
        // öncekiler tek bir devir satırında toplanır.
        List<Kayit> tumu = app.Listele("veresiye_hareket", new Kosul { ["musteri_id"] = m.Id }, "tarih_saat ASC, id ASC", 2000);
        // Number of leading rows folded into the carry-over line; with 75 movements onek is 15, so
        // rows 0–14 only feed the totals and rows 15–74 are printed.
        int onek = tumu.Count > 60 ? tumu.Count - 60 : 0;
        // The running balance is debit minus credit, so a positive value means the customer owes
        // money.
        decimal yuruyen = 0m, toplamBorc = 0m, toplamOdeme = 0m;
        List<IReadOnlyList<string>> satirlar = new();
        for (int i = 0; i < tumu.Count; i++)
        {
            Kayit h = tumu[i];
            decimal borc = h.Ondalik("borc"), alc = h.Ondalik("alacak");
            // The totals are updated before the skip check, so hidden early rows still count in
            // the running balance and both totals.
            yuruyen += borc - alc;
            toplamBorc += borc;
            toplamOdeme += alc;
            if (i < onek) continue;
            // At this point yuruyen already includes row i, so that row's debit is subtracted and
            // its credit added back to get the balance before it; for example, 500 before plus a
            // 100 debit gives 600, and 500 is printed.
            if (i == onek && onek > 0) satirlar.Add(new[] { "", "", "Önceki " + onek + " hareketten devreden bakiye", "", "", "**" + Tr.ParaBicim(yuruyen - borc + alc, "₺") + "**" });
            // Debit and credit cells stay blank when the amount is zero, so each row shows only
            // the side that moved.
            satirlar.Add(new[]
            {
                Tr.TarihBicim(Rk.Gun(h.Metin("tarih_saat"))), h.Metin("belge_no"),
                (VeresiyeTurleri.TryGetValue(h.Metin("tur"), out var turAdi) ? turAdi : h.Metin("tur"))
                    + (h.Bos("aciklama") ? "" : " — " + Tr.Kisalt(h.Metin("aciklama"), 50)),
                 borc > 0 ? Tr.ParaBicim(borc, "₺") : "", alc > 0 ? Tr.ParaBicim(alc, "₺") : "", Tr.ParaBicim(yuruyen, "₺"),
            });
        }
        // The ageing buckets come from Rk rather than from the rows above, so they are not limited
        // to the fetched or printed movements.
        Rk.Yaslandirma y = Rk.VeresiyeYaslandirma(app, m.Id);
        // The TCKN/VKN and address rows are added only when present, by concatenating either an
        // empty array or a one-item array.
        b.IkiSutun(
            sol => sol.Kutu("Müşteri", k => k.TanimTablosu(new[]
            {
                ("Ad soyad", m.Metin("ad_soyad")),
                ("Telefon", Tr.TelefonBicim(m.Metin("telefon"))),
            }.Concat(m.Bos("tckn_vkn") ? Array.Empty<(string, string?)>() : new[] { ("TCKN / VKN", m.Metin("tckn_vkn")) })
              .Concat(m.Bos("adres") ? Array.Empty<(string, string?)>() : new[] { ("Adres", m.Metin("adres")) }))),
            sag => sag.Kutu("Hesap özeti", k => k.TanimTablosu(new[]
            {
                ("Ekstre tarihi", Tr.TarihBicim(Tr.Bugun())),
                ("Borç bakiyesi", "**" + Tr.ParaBicim(m["bakiye"], "₺") + "**"),
                ("Kredi limiti", m.Ondalik("kredi_limiti") > 0 ? Tr.ParaBicim(m["kredi_limiti"], "₺") : "Limitsiz"),
                ("En eski açık borç", m.Bos("en_eski_borc_tarihi") ? "—" : Tr.TarihBicim(m["en_eski_borc_tarihi"])),
                ("Ödeme tarihi", m.Bos("sonraki_odeme") ? "—" : Tr.TarihBicim(m["sonraki_odeme"])),
            })));
        // The last argument holds the zero-based indexes of the Borç, Alacak and Bakiye columns.
        if (satirlar.Count == 0) b.Paragraf("Hareket yok.");
        else BelgeServisi.TabloYaz(b, new[] { "Tarih", "Belge", "İşlem", "Borç", "Alacak", "Bakiye" }, satirlar, new[] { 3, 4, 5 });
        // Kalan borç comes from the stored bakiye field, not from yuruyen, so it is not derived
        // from the listed rows.
        b.Toplamlar(("Toplam borç", Tr.ParaBicim(toplamBorc, "₺")),
                    ("Toplam ödeme / alacak", Tr.ParaBicim(toplamOdeme, "₺")),
                    ("Kalan borç", Tr.ParaBicim(m["bakiye"], "₺")));
        // The amount in words is written only for a positive balance; zero or a credit balance
        // skips it.
        if (m.Ondalik("bakiye") > 0m) b.Paragraf("Yalnız " + Tr.Yaziyla(m.Ondalik("bakiye")));
        b.Not("Kapanmamış borcun yaşı: 0–30 gün " + Tr.ParaBicim(y.G0_30, "₺")
              + " · 31–60 gün " + Tr.ParaBicim(y.G31_60, "₺")
              + " · 61–90 gün " + Tr.ParaBicim(y.G61_90, "₺")
              + " · 90 gün üstü " + Tr.ParaBicim(y.G90Ustu, "₺")
              + ". Ödemeler en eski borçtan başlayarak düşülür. Bu ekstre bilgi amaçlıdır; mutabık değilseniz lütfen 7 gün içinde bildiriniz.");
        b.Imzalar("İşletme", "Müşteri (mutabıkız)");
    }

    // ====================================================================== TAHSİLAT MAKBUZU
    public static void TahsilatMakbuzu(BelgeYazici b, Kayit h, Uygulama app)
    {
        Kayit? m = app.Bul("musteri", h.Tam("musteri_id"));
        // Unlike the dictionaries above, an unknown payment code prints as "—" rather than as the
        // raw code.
        string sekil = h.Metin("odeme_sekli") switch { "nakit" => "Nakit", "kart" => "Kredi / banka kartı", "havale" => "Havale / EFT", _ => "—" };
        // When the customer lookup fails, the payer shows "—" and the phone part is left out.
        b.Kutu("Tahsilat makbuzu — " + h.Metin("belge_no"), k => k.TanimTablosu(new[]
        {
            ("Tarih", Tr.TarihSaatBicim(h["tarih_saat"])),
            ("Ödeyen", (m?.Metin("ad_soyad") ?? "—") + (m != null && !m.Bos("telefon") ? " · " + Tr.TelefonBicim(m.Metin("telefon")) : "")),
            ("Tutar", "**" + Tr.ParaBicim(h["tutar"], "₺") + "**"),
            ("Yazıyla", Tr.Yaziyla(h.Ondalik("tutar"))),
            ("Ödeme şekli", sekil),
            ("Açıklama", h.Bos("aciklama") ? "Veresiye hesabına ödeme" : h.Metin("aciklama")),
            ("İşlemi yapan", app.KullaniciAdi(h.TamVeyaNull("kullanici"))),
        }));
        // The balance is read from the customer record when the receipt is printed, so a later
        // reprint shows the balance at that time, not the balance right after this payment.
        if (m != null) b.Toplamlar(("Güncel kalan borç", Tr.ParaBicim(m["bakiye"], "₺")));
        b.Not("Yukarıda yazılı tutar veresiye hesabına mahsuben tahsil edilmiştir. Ödeme "
              + "en eski açık borçtan başlayarak düşülür. Bu makbuz mali değeri olan bir belge değildir.");
        b.Imzalar("Teslim alan", "Ödeyen");
    }

    // ======================================================================= GÜN-SONU RAPORU
    public static void GunSonuRaporu(BelgeYazici b, Kayit k, Uygulama app)
    {
        // Unknown status codes are shown as stored.
        string durum = k.Metin("durum") switch { "acik" => "Açık", "kapandi" => "Kapandı (onay bekliyor)", "onaylandi" => "Onaylandı", _ => k.Metin("durum") };
        // The parsed date is used only to add the weekday name; if it cannot be parsed, the date
        // prints without a weekday.
        DateTime? tarih = Cevir.Tarih(k["tarih"]);
        b.IkiSutun(
            sol => sol.Kutu("Kasa günü", x => x.TanimTablosu(new[]
            {
                ("Tarih", Tr.TarihBicim(k["tarih"]) + (tarih == null ? "" : " " + Tr.GunAdi(Tr.IsoGun(tarih.Value)))),
                ("Kasa", Rk.KasaAdi(k.Metin("kasa_no"))),
                ("Kasiyer", app.KullaniciAdi(k.TamVeyaNull("kasiyer"))),
                ("Durum", durum),
                ("Fiş sayısı", Tr.SayiBicim(k["fis_sayisi"], 0)),
            })),
            sag => sag.Kutu("Satış ve ÖKC", x => x.TanimTablosu(new[]
            {
                ("Kartlı satış", Lira(k["kart_satis"])),
                ("Veresiye satış", Lira(k["veresiye_satis"])),
                ("Net satış (iade düşülmüş)", "**" + Lira(k["toplam_satis"]) + "**"),
                ("ÖKC Z rapor no", k.Bos("okc_z_no") ? "—" : k.Metin("okc_z_no")),
                ("Z raporu toplamı", Lira(k["okc_z_toplam"])),
                ("ÖKC farkı (Z − net satış)", "**" + Lira(k["okc_fark"]) + "**"),
            })));
        // These figures are printed as stored; the expected cash is not recomputed from the listed
        // items, and Lira makes empty fields show as zero.
        b.Kutu("Nakit akışı", x =>
        {
            x.TanimTablosu(new[]
            {
                ("Açılış nakdi", Lira(k["acilis_nakit"])),
                ("+ Nakit satış", Lira(k["nakit_satis"])),
                ("+ Veresiye nakit tahsilat", Lira(k["nakit_tahsilat"])),
                ("− Nakit iade", Lira(k["nakit_iade"])),
                ("− Kasadan gider", Lira(k["nakit_gider"])),
                ("− Tedarikçiye kasadan ödeme", Lira(k["tedarikci_odeme"])),
                ("− Kasadan çekilen (banka / patron)", Lira(k["kasadan_cekilen"])),
                ("= Kasada olması gereken", "**" + Lira(k["beklenen_nakit"]) + "**"),
                ("Sayılan nakit", "**" + Lira(k["sayilan_nakit"]) + "**"),
                ("Kasa farkı", "**" + Lira(k["fark"]) + "**"),
            }, 1);
            // The banknote breakdown is printed verbatim when present.
            if (!k.Bos("nakit_dokumu")) x.Paragraf("Banknot dökümü: " + k.Metin("nakit_dokumu"), Hiza.Sol, true);
        });

        // Audit rows for returns, cancellations, discounts and deleted lines are gathered by
        // Rk.KasaDenetim from this cash-day record.
        List<Rk.DenetimSatiri> satirlar = Rk.KasaDenetim(app, k);
        b.Bolum("İade, iptal, indirim ve satır silme denetimi");
        // For a timestamp such as yyyy-MM-dd HH:mm:ss, the characters at positions 11–15 give
        // HH:mm, and shorter strings leave the time blank; a null Tutar leaves the amount cell
        // empty.
        if (satirlar.Count == 0) b.Paragraf("İade, iptal, indirim ya da satır silme yok.");
        else BelgeServisi.TabloYaz(b, new[] { "Saat", "İşlem", "Fiş", "Ayrıntı", "Tutar" },
            satirlar.Select(r => (IReadOnlyList<string>)new[]
            {
                r.Zaman.Length >= 16 ? r.Zaman.Substring(11, 5) : "", r.Tur, r.FisNo,
                Tr.Kisalt(r.Ozet ?? "", 70) + (string.IsNullOrEmpty(r.Kullanici) ? "" : " · " + r.Kullanici),
                r.Tutar == null ? "" : Tr.ParaBicim(r.Tutar, "₺"),
            }).ToList(), new[] { 4 });
        if (!k.Bos("aciklama")) b.Not("Açıklama / fark nedeni: " + k.Metin("aciklama"));
        b.Imzalar("Kasiyer", "İşletme sahibi (onay)");
    }

    // ======================================================================== SAYIM TUTANAĞI
    public static void SayimTutanagi(BelgeYazici b, Kayit s, Uygulama app)
    {
        // A non-negative fark_tutar goes to fazla and a negative one to eksik, so eksik is never
        // positive; with +40 and −25 the net is 15. A zero difference lands in fazla and changes
        // nothing.
        decimal fazla = 0m, eksik = 0m;
        List<IReadOnlyList<string>> satirlar = new();
        foreach (Kayit k in app.Kalemler("sayim", s.Id))
        {
            // A missing product prints as "?" with an empty barcode.
            Kayit? u = app.Bul("urun", k.Tam("urun_id"));
            decimal farkTutari = k.Ondalik("fark_tutar");
            if (farkTutari >= 0) fazla += farkTutari; else eksik += farkTutari;
            // A positive difference gets an explicit "+"; a negative one already carries its minus
            // sign.
            satirlar.Add(new[]
            {
                u?.Metin("ad") ?? "?", u?.Metin("barkod") ?? "", Tr.SayiKisa(k["sistem_miktar"], 3), Tr.SayiKisa(k["sayilan_miktar"], 3),
                (k.Ondalik("fark") > 0 ? "+" : "") + Tr.SayiKisa(k["fark"], 3),
                Tr.ParaBicim(k["birim_maliyet"], "₺"), Tr.ParaBicim(farkTutari, "₺"),
            });
        }
        // Unknown scope codes are shown as stored; category and shelf details are appended only
        // when set.
        string kapsam = s.Metin("kapsam") switch { "tam" => "Tam sayım", "kategori" => "Kategori sayımı", "raf" => "Raf sayımı", _ => s.Metin("kapsam") };
        // Any status other than onaylandi is shown as a draft.
        b.Kutu("Sayım " + s.Metin("sayim_no"), k => k.TanimTablosu(new[]
        {
            ("Tarih", Tr.TarihBicim(s["tarih"])),
            ("Kapsam", kapsam + (s.Bos("kategori_id") ? "" : " · " + app.GorunumAdi("urun_kategori", s.Tam("kategori_id"))) + (s.Bos("raf_yeri") ? "" : " · raf " + s.Metin("raf_yeri"))),
            ("Sayan", app.KullaniciAdi(s.TamVeyaNull("sayan"))),
            ("Durum", s.Metin("durum") == "onaylandi" ? "Onaylandı — farklar stoğa işlendi" : "Sayılıyor (taslak)"),
        }));
        if (satirlar.Count == 0) b.Paragraf("Sayılan ürün yok.");
        else BelgeServisi.TabloYaz(b, new[] { "Ürün", "Barkod", "Sistem", "Sayılan", "Fark", "Birim maliyet", "Fark tutarı" }, satirlar, new[] { 2, 3, 4, 5, 6 });
        b.Toplamlar(("Sayım fazlası", Tr.ParaBicim(fazla, "₺")), ("Sayım eksiği", Tr.ParaBicim(eksik, "₺")),
                    ("Net fark (maliyet)", Tr.ParaBicim(fazla + eksik, "₺")));
        if (!s.Bos("aciklama")) b.Not(s.Metin("aciklama"));
        b.Imzalar("Sayımı yapan", "İşletme yetkilisi");
    }

    // =========================================================================== İMHA TUTANAĞI
    public static void ImhaTutanagi(BelgeYazici b, Kayit p, Uygulama app)
    {
        Kayit? u = app.Bul("urun", p.Tam("urun_id"));
        decimal toplamAdet = 0m, toplamTutar = 0m;
        List<IReadOnlyList<string>> satirlar = new();
        // The query is parameterized with the batch id and selects only fire movements, oldest
        // first.
        foreach (Kayit h in app.Db.Satirlar("SELECT * FROM `stok_hareket` WHERE `parti_id` = ? AND `tur` = 'fire' ORDER BY `tarih_saat`", p.Id))
        {
            // Math.Abs makes the quantity positive whatever its stored sign, and the row cost is
            // quantity times unit cost; a miktar of −3 at 12.50 gives 3 and 37.50.
            decimal adet = Math.Abs(h.Ondalik("miktar")), tut = adet * h.Ondalik("birim_maliyet");
            toplamAdet += adet;
            toplamTutar += tut;
            string neden = h.Metin("aciklama");
            // The leading "İmha / fire: " prefix is removed from the description so the reason
            // column shows only the reason.
            if (neden.StartsWith("İmha / fire: ", StringComparison.Ordinal)) neden = neden["İmha / fire: ".Length..];
            satirlar.Add(new[] { Tr.TarihSaatBicim(h["tarih_saat"]), neden, Tr.SayiKisa(adet, 3), Tr.ParaBicim(h["birim_maliyet"], "₺"), Tr.ParaBicim(tut, "₺") });
        }
        // Any date type other than tett is labelled as SKT.
        string tarihEtiketi = p.Metin("tarih_tipi") == "tett" ? "TETT (tavsiye edilen tüketim tarihi)" : "SKT (son tüketim tarihi)";
        var ciftler = new List<(string, string?)>
        {
            ("Ürün", (u?.Metin("ad") ?? "—") + (u != null && !u.Bos("marka") ? " · " + u.Metin("marka") : "")),
            ("Barkod / PLU", u != null && !u.Bos("barkod") ? u.Metin("barkod") : "PLU " + (u == null || u.Bos("plu_kodu") ? "—" : u.Metin("plu_kodu"))),
            ("Parti", p.Metin("kod") + (p.Bos("parti_no") ? "" : " · üretici lot " + p.Metin("parti_no"))),
            (tarihEtiketi, Tr.TarihBicim(p["skt"])),
        };
        // The purchase invoice row is added only for batches linked to an invoice, before the
        // disposal date row so the order stays fixed.
        if (!p.Bos("alis_fatura_id")) ciftler.Add(("Alış faturası", app.GorunumAdi("alis_fatura", p.Tam("alis_fatura_id"))));
        ciftler.Add(("İmha tarihi", Tr.TarihBicim(p["imha_tarihi"])));
        b.Kutu("İmha / fire edilen ürün", k => k.TanimTablosu(ciftler));
        if (satirlar.Count == 0) b.Paragraf("Kayıtlı imha hareketi yok.");
        else BelgeServisi.TabloYaz(b, new[] { "Tarih", "Neden", "Miktar", "Birim maliyet", "Tutar" }, satirlar, new[] { 2, 3, 4 });
        // The sales unit is appended after the quantity, and Trim drops the trailing space when
        // the product or its unit is missing.
        b.Toplamlar(("Toplam miktar", (Tr.SayiKisa(toplamAdet, 3) + " " + (u?.Metin("satis_birimi") ?? "")).Trim()),
                    ("Toplam maliyet", Tr.ParaBicim(toplamTutar, "₺")));
        b.Not("Yukarıda bilgileri yazılı ürünler son tüketim tarihi geçtiği ya da insan sağlığı açısından "
              + "satışa uygun olmadığı için raftan kaldırılmış, satıştan çekilmiş ve tutanak tarihinde "
              + "imha edilmiştir (5996 sayılı Veteriner Hizmetleri, Bitki Sağlığı, Gıda ve Yem Kanunu; "
              + "Türk Gıda Kodeksi Etiketleme ve Tüketicileri Bilgilendirme Yönetmeliği). Bu tutanak "
              + "stok ve maliyet kayıtlarında fire belgesi olarak saklanır.");
        b.Imzalar("Düzenleyen (reyon sorumlusu)", "İşletme yetkilisi");
    }

    // =============================================================== TEDARİKÇİ HESAP EKSTRESİ
    public static void TedarikciEkstresi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // A positive running balance means the business owes the supplier; every fetched row is
        // printed, with no carry-over line.
        decimal yuruyen = 0m;
        List<IReadOnlyList<string>> satirlar = new();
        foreach (Kayit h in app.Listele("tedarikci_hareket", new Kosul { ["tedarikci_id"] = t.Id }, "tarih ASC, id ASC", 2000))
        {
            yuruyen += h.Ondalik("borc") - h.Ondalik("alacak");
            // The payment method suffix is added only when odeme_sekli is set, using the
            // dictionary label or the raw code.
            string turAdi = TedarikciTurleri.TryGetValue(h.Metin("tur"), out var etiket) ? etiket : h.Metin("tur"), odemeSekli = h.Bos("odeme_sekli") ? "" : " (" + (OdemeSekilleri.TryGetValue(h.Metin("odeme_sekli"), out var sekil) ? sekil : h.Metin("odeme_sekli")) + ")";
            satirlar.Add(new[]
            {
                Tr.TarihBicim(h["tarih"]), turAdi + odemeSekli + (h.Bos("aciklama") ? "" : " — " + Tr.Kisalt(h.Metin("aciklama"), 55)),
                 h.Ondalik("borc") > 0 ? Tr.ParaBicim(h["borc"], "₺") : "", h.Ondalik("alacak") > 0 ? Tr.ParaBicim(h["alacak"], "₺") : "", Tr.ParaBicim(yuruyen, "₺"),
            });
        }
        List<IReadOnlyList<string>> acikFaturalar = new();
        // Open invoices are processed ones whose payment status is not odendi, ordered by due date
        // and limited to 200; the "!=" inside the key selects the comparison.
        foreach (Kayit f in app.Listele("alis_fatura", new Kosul
        {
            ["tedarikci_id"] = t.Id, ["durum"] = "islendi", ["odeme_durumu !="] = "odendi",
        }, "vade_tarihi ASC", 200))
        {
            // The remaining amount is the grand total minus the amount paid, as stored on the
            // invoice.
            decimal kalan = f.Ondalik("genel_toplam") - f.Ondalik("odenen");
            // An invoice is flagged when its due date compares before today; an empty due date is
            // never flagged.
            bool vadesiGecti = !f.Bos("vade_tarihi") && Rk.Kiyasla(f.Metin("vade_tarihi"), Tr.Bugun()) < 0;
            acikFaturalar.Add(new[]
            {
                f.Metin("belge_no") + (f.Bos("fatura_no") ? "" : " / " + f.Metin("fatura_no")),
                Tr.TarihBicim(f["fatura_tarihi"]),
                Tr.TarihBicim(f["vade_tarihi"]) + (vadesiGecti ? " **(vadesi geçti)**" : ""),
                 Tr.ParaBicim(f["genel_toplam"], "₺"), Tr.ParaBicim(kalan, "₺"),
            });
        }
        var ciftler = new List<(string, string?)> { ("Ünvan", t.Metin("unvan")) };
        if (!t.Bos("vkn")) ciftler.Add(("VKN / TCKN", t.Metin("vkn") + (t.Bos("vergi_dairesi") ? "" : " · " + t.Metin("vergi_dairesi") + " V.D.")));
        // Trim removes the leftover space when the contact name or phone is empty.
        ciftler.Add(("Yetkili / telefon", (t.Metin("yetkili") + " " + Tr.TelefonBicim(t.Metin("telefon"))).Trim()));
        if (!t.Bos("iban")) ciftler.Add(("IBAN", t.Metin("iban")));
        ciftler.Add(("Ekstre tarihi", Tr.TarihBicim(Tr.Bugun())));
        b.Kutu("Tedarikçi", k => k.TanimTablosu(ciftler));
        if (satirlar.Count == 0) b.Paragraf("Hareket yok.");
        else BelgeServisi.TabloYaz(b, new[] { "Tarih", "İşlem", "Borç (fatura)", "Ödeme / alacak", "Bakiye" }, satirlar, new[] { 2, 3, 4 });
        // Unlike the customer statement, this total is the computed running balance, not a stored
        // balance field.
        b.Toplamlar(("Borcumuz", Tr.ParaBicim(yuruyen, "₺")));
        if (acikFaturalar.Count > 0)
        {
            b.Bolum("Açık faturalar");
            BelgeServisi.TabloYaz(b, new[] { "Belge", "Fatura tarihi", "Vade", "Tutar", "Kalan" }, acikFaturalar, new[] { 3, 4 });
        }
        b.Not("Kayıtlarımıza göre hesap durumu yukarıdaki gibidir. Mutabık değilseniz farklı "
              + "kalemleri bildirmenizi rica ederiz.");
        // The company name from settings is used when it is non-empty; otherwise the generic label
        // is used.
        b.Imzalar(app.Ayar("firma_adi") is { Length: > 0 } fa ? fa : "İşletme", t.Metin("unvan"));
    }
}

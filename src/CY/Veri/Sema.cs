/*
 * Describes every entity of the market as a VarlikTanimi with its fields, list columns, item
 * table, numbering, actions and documents. A set of small helpers produces each AlanTanimi, one
 * per field type code. Tanimlar yields the definitions in order, and Varliklar indexes them once
 * by name. Two definitions carry save-time calculations. SatisHesap fills line amounts and receipt
 * totals for sales, and AlisHesap fills stock units, amounts, VAT and unit cost for purchase
 * invoices. An inline hook on sistem_kullanici replaces a plain password before storage.
 */
using RafKasaMarket;

namespace CY.Veri;

/// <summary>
/// The market's entities. Tables are created from these definitions when a data file is opened;
/// fields the rules read but nothing sets are computed here on save (<see cref="VarlikTanimi.Hesap"/>).
/// </summary>
public static class Sema
{
    /// <summary>
    /// Built once, when Sema is first used. Two definitions with the same Ad would make
    /// ToDictionary throw at that moment, and the type would then be unusable.
    /// </summary>
    public static IReadOnlyDictionary<string, VarlikTanimi> Varliklar { get; } = Tanimlar().ToDictionary(v => v.Ad, StringComparer.Ordinal);

    private static IEnumerable<VarlikTanimi> Tanimlar()
    {
        // Shared by tedarikci_hareket and gider so both record payment methods with the same
        // values; only gider sets a default (kasadan_nakit).
        const string odemeSekli = "havale=Havale / EFT;kasadan_nakit=Kasadan nakit;kart=Kredi kartı;cek=Çek";

        // The fifth argument is a backtick-quoted ordering clause, so each column it names has to
        // exist among the fields listed after it. Here stok_miktari is the one field named in
        // Hesaplanan.
        yield return new("urun", "Ürün", "Ürünler", "ad", "`ad` ASC",
            Metin("ad", "Ürün adı", true), Metin("marka", "Marka"), Metin("barkod", "Barkod"),
            Metin("ek_barkodlar", "Ek barkodlar"), Tam("plu_kodu", "Terazi PLU kodu"),
            Ref("kategori_id", "Kategori", "urun_kategori"), Ref("varsayilan_tedarikci_id", "Tedarikçi", "tedarikci"),
            Para("satis_fiyati", "Satış fiyatı"), Para("bekleyen_fiyat", "Onay bekleyen fiyat"), Para("birim_fiyat", "Birim fiyat"),
            Secim("birim_fiyat_bazi", "Birim fiyat bazı", Rk.Bazlar), Secim("satis_birimi", "Satış birimi", "adet=Adet;kg=Kilogram;lt=Litre", "adet"),
            Secim("olcu_birimi", "Ölçü birimi", "g=Gram;kg=Kilogram;ml=Mililitre;lt=Litre;adet=Adet"), Ondalik("net_miktar", "Net miktar"),
            Bool("terazi_urunu", "Terazide tartılır"), Ondalik("kdv_orani", "KDV oranı (%)"),
            Miktar("stok_miktari", "Stok"), Miktar("kritik_stok", "Kritik stok"), Miktar("acilis_stogu", "Açılış stoğu"),
            Ondalik("ortalama_maliyet", "Ortalama maliyet"), Ondalik("son_alis_maliyeti", "Son alış maliyeti"), Ondalik("hedef_marj", "Hedef marj (%)"),
            Bool("skt_takibi", "SKT takibi"), Bool("etiket_bekliyor", "Etiket bekliyor"), Tarih("son_fiyat_degisim", "Son fiyat değişimi"),
            Bool("aktif", "Satışta", true), Bool("sik_satilan", "Hızlı düğme"), Metin("raf_yeri", "Raf yeri"),
            Tam("koli_ici_adet", "Koli içi adet"), Tam("tedarik_suresi_gun", "Tedarik süresi (gün)"))
        { Liste = Kolonlar("ad barkod kategori_id satis_fiyati stok_miktari kritik_stok aktif"), Hesaplanan = Kolonlar("stok_miktari") };

        // Categories sort by sira first and by name second. urun_sayisi has the sanal type, and
        // nothing in this file assigns it a value.
        yield return new("urun_kategori", "Kategori", "Kategoriler", "ad", "`sira` ASC, `ad` ASC",
            Metin("ad", "Kategori", true), Tam("sira", "Sıra"), Ondalik("varsayilan_kdv", "Varsayılan KDV (%)"),
            Ondalik("hedef_marj", "Hedef marj (%)"), Secim("yuvarlama_kurali", "Fiyat yuvarlama", Rk.Yuvarlamalar),
            Bool("skt_takibi", "SKT takibi"), Tam("skt_uyari_gun", "SKT uyarı günü"), Bool("alkol_mu", "Alkollü içki"),
            Bool("tutun_mu", "Tütün ürünü"), Sanal("urun_sayisi", "Ürün sayısı"));

        // ziyaret_gunleri is built with the constructor directly because no helper exists for the
        // coklu type. Its choices keep Rk.GunNo's keys and pass each value through Rk.GunKisa for
        // the label.
        yield return new("tedarikci", "Tedarikçi", "Tedarikçiler", "unvan", "`unvan` ASC",
            Metin("unvan", "Unvan", true), Metin("vkn", "VKN"), Metin("vergi_dairesi", "Vergi dairesi"), Metin("yetkili", "Yetkili"),
            Metin("telefon", "Telefon"), Metin("eposta", "E-posta"), Metin("iban", "IBAN"), Tam("vade_gun", "Vade (gün)"),
            new("ziyaret_gunleri", "coklu", "Ziyaret günleri") { Secenekler = Rk.GunNo.ToDictionary(g => g.Key, g => Rk.GunKisa(g.Value)) },
            Bool("aktif", "Aktif", true), Sanal("bakiye", "Bakiye"))
        {
            // Belgeler pairs a document key with its title, the same shape used by musteri,
            // veresiye_hareket and the other entities that offer documents.
            Liste = Kolonlar("unvan yetkili telefon vade_gun ziyaret_gunleri aktif"),
            Belgeler = new[] { ("tedarikci-ekstresi", "Tedarikçi ekstresi") },
        };

        // Both references are required. Sorting by id DESC puts the most recently added matches
        // first.
        yield return new("tedarikci_eslestirme", "Eşleştirme", "Eşleştirme hafızası", "tedarikci_kodu", "`id` DESC",
            Ref("tedarikci_id", "Tedarikçi", "tedarikci", true), Ref("urun_id", "Ürün", "urun", true),
            Metin("tedarikci_kodu", "Tedarikçi ürün kodu"), Metin("tedarikci_barkod", "Faturadaki barkod"), Ondalik("carpan", "Çarpan"));

        // The text after each colon in tur is a tone that the Secim parser stores in Renkler,
        // keyed by the choice value; a new entry defaults to odeme.
        yield return new("tedarikci_hareket", "Tedarikçi hareketi", "Tedarikçi hareketleri", "tarih", "`tarih` DESC, `id` DESC",
            Ref("tedarikci_id", "Tedarikçi", "tedarikci", true), Tarih("tarih", "Tarih", true),
            Secim("tur", "Tür", "odeme=Ödeme:yesil;iade=İade:mor;iskonto=Fiyat farkı / iskonto:mavi;devir=Açılış devri:gri;fatura=Fatura:sari", "odeme"),
            Para("tutar", "Tutar"), Para("borc", "Borç"), Para("alacak", "Alacak"), Secim("odeme_sekli", "Ödeme şekli", odemeSekli),
            Ref("alis_fatura_id", "Fatura", "alis_fatura"), Ref("kasa_gun_id", "Kasa günü", "kasa_gun"), Metin("aciklama", "Açıklama"));

        // durum defaults to aktif. Its tones range from yesil for active to kirmizi for credit
        // frozen and gri for closed.
        yield return new("musteri", "Müşteri", "Müşteriler", "ad_soyad", "`ad_soyad` ASC",
            Metin("ad_soyad", "Ad soyad", true), Metin("telefon", "Telefon"), Metin("tckn_vkn", "TCKN / VKN"), Uzun("adres", "Adres"),
            Secim("durum", "Durum", "aktif=Aktif:yesil;takipte=Takipte:turuncu;limit_donduruldu=Veresiye donduruldu:kirmizi;kapali=Kapalı:gri", "aktif"),
            Para("kredi_limiti", "Kredi limiti"), Tam("odeme_gunu", "Ödeme günü (1-31)"), Bool("hatirlatma_izni", "WhatsApp hatırlatma izni"),
            Tarih("kvkk_onay_tarihi", "KVKK onay tarihi"), Para("bakiye", "Bakiye"), Tarih("en_eski_borc_tarihi", "En eski borç"),
            Tarih("sonraki_odeme", "Sonraki ödeme"), Tarih("son_tahsilat", "Son tahsilat"), Tarih("son_alisveris", "Son alışveriş"),
            Sanal("gecikme_gun", "Gecikme (gün)"))
        {
            Liste = Kolonlar("ad_soyad telefon durum kredi_limiti bakiye sonraki_odeme"),
            Belgeler = new[] { ("veresiye-ekstresi", "Veresiye ekstresi") },
        };

        // Numara pairs belge_no with the prefix VH. satis and alis_fatura use the same shape with
        // S and AF.
        yield return new("veresiye_hareket", "Veresiye hareketi", "Veresiye hareketleri", "belge_no", "`tarih_saat` DESC, `id` DESC",
            Metin("belge_no", "Belge no"), Ref("musteri_id", "Müşteri", "musteri", true), TarihSaat("tarih_saat", "Tarih", true),
            Secim("tur", "Tür", "tahsilat=Tahsilat:yesil;devir=Açılış devri:gri;duzeltme_borc=Düzeltme (borç):turuncu;duzeltme_alacak=Düzeltme / indirim:mavi;borc=Veresiye satış:sari;iade=İade:mor", "tahsilat"),
            Para("tutar", "Tutar"), Para("borc", "Borç"), Para("alacak", "Alacak"), Para("kapanmamis_tutar", "Kapanmamış"),
            Secim("odeme_sekli", "Ödeme şekli", "nakit=Nakit (kasaya);kart=Kart;havale=Havale / EFT"),
            Ref("kasa_gun_id", "Kasa günü", "kasa_gun"), Ref("satis_id", "Satış fişi", "satis"), Ref("kullanici", "Kullanıcı", "sistem_kullanici"),
            Metin("aciklama", "Açıklama"))
        {
            Liste = Kolonlar("belge_no musteri_id tarih_saat tur tutar kapanmamis_tutar odeme_sekli"),
            Numara = ("belge_no", "VH"),
            Belgeler = new[] { ("tahsilat-makbuzu", "Tahsilat makbuzu") },
        };

        // Sales point at satis_kalem through satis_id, and satis_kalem declares that reference at
        // its first field. Hesap = SatisHesap runs the receipt arithmetic below. Each action
        // lambda builds an anonymous object from k.Id only.
        yield return new("satis", "Satış fişi", "Satışlar", "fis_no", "`tarih_saat` DESC, `id` DESC",
            Metin("fis_no", "Fiş no"), TarihSaat("tarih_saat", "Tarih"),
            Secim("durum", "Durum", "tamamlandi=Tamamlandı:yesil;iade=İade:mavi;iptal=İptal:gri;beklemede=Beklemede:sari"),
            Secim("kanal", "Kanal", "kasa=Kasa"), Ref("kasiyer", "Kasiyer", "sistem_kullanici"), Ref("musteri_id", "Müşteri", "musteri"),
            Ref("kasa_gun_id", "Kasa günü", "kasa_gun"), Ref("iade_kaynak_id", "İade edilen fiş", "satis"), Metin("okc_fis_no", "ÖKC fiş no"),
            Bool("yonetici_onayi", "Yönetici onayı"), Metin("aciklama", "Açıklama"), Para("ara_toplam", "Ara toplam"),
            Para("fis_indirimi", "Fiş indirimi"), Para("toplam", "Toplam"), Para("kdv_toplam", "KDV"), Para("brut_kar", "Brüt kâr"),
            Para("net_ciro", "Net ciro"), Para("nakit", "Nakit"), Para("kart", "Kart"), Para("veresiye", "Veresiye"),
            Para("alinan_nakit", "Alınan nakit"), Para("para_ustu", "Para üstü"),
            Secim("odeme_turu", "Ödeme", "nakit=Nakit:yesil;kart=Kart:mavi;veresiye=Veresiye:turuncu;karma=Karma:mor"))
        {
            Liste = Kolonlar("fis_no tarih_saat durum musteri_id toplam odeme_turu kasiyer"),
            KalemTablosu = "satis_kalem",
            KalemAnahtari = "satis_id",
            Numara = ("fis_no", "S"),
            Hesap = SatisHesap,
            Islemler = new IslemTanimi[]
            {
                new("Fişi yazdır", "yazdir", "hizli-satis", k => new { v = "satis", id = k.Id, fis = k.Id }),
                new("İade al", "geri", "hizli-satis", k => new { v = "satis", id = k.Id, iade = 1 }),
                new("Kasada aç", "sepet", "hizli-satis", k => new { cagir = k.Id }),
            },
        };

        // Every field that SatisHesap writes on a line (tutar) is listed in Hesaplanan, alongside
        // miktar_stok and birim_maliyet, which nothing in this file sets.
        yield return new("satis_kalem", "Satış kalemi", "Satış kalemleri", "id", "`id` ASC",
            Ref("satis_id", "Fiş", "satis"), Ref("urun_id", "Ürün", "urun", true), Metin("okunan_barkod", "Okunan barkod"),
            Miktar("miktar", "Miktar"), Miktar("miktar_stok", "Stok miktarı"), Para("birim_fiyat", "Birim fiyat"),
            Ondalik("indirim_yuzde", "İndirim (%)"), Ondalik("kdv_orani", "KDV (%)"), Para("tutar", "Tutar"),
            Ondalik("birim_maliyet", "Birim maliyet"), Ref("parti_id", "Parti", "parti_skt"))
        { Liste = Kolonlar("urun_id miktar birim_fiyat indirim_yuzde kdv_orani tutar"), Hesaplanan = Kolonlar("miktar_stok tutar birim_maliyet"), Sistem = true };

        // The display and sort key is fatura_no and fatura_tarihi, while automatic numbering goes
        // to the separate belge_no field with AF, so the supplier's own invoice number is kept as
        // entered.
        yield return new("alis_fatura", "Alış faturası", "Alış faturaları", "fatura_no", "`fatura_tarihi` DESC, `id` DESC",
            Metin("belge_no", "Belge no"), Ref("tedarikci_id", "Tedarikçi", "tedarikci", true), Metin("fatura_no", "Fatura no"),
            Metin("ettn", "ETTN"), Tarih("fatura_tarihi", "Fatura tarihi"), Tarih("vade_tarihi", "Vade"),
            Secim("tur", "Tür", "e_fatura=e-Fatura;e_arsiv=e-Arşiv;kagit=Kâğıt fatura", "e_fatura"), Secim("kaynak", "Kaynak", "manuel=Elle;xml=XML", "manuel"),
            Secim("durum", "Durum", "taslak=Taslak:sari;islendi=İşlendi:yesil;iptal=İptal:gri", "taslak"),
            Secim("odeme_durumu", "Ödeme", "odenmedi=Ödenmedi:kirmizi;kismi=Kısmen ödendi:sari;odendi=Ödendi:yesil"),
            Para("odenen", "Ödenen"), Para("ara_toplam", "Ara toplam"), Para("kdv_toplam", "KDV"), Para("genel_toplam", "Genel toplam"),
            Para("xml_toplam", "XML toplamı"), Metin("xml_dosya", "XML dosyası"), Metin("aciklama", "Açıklama"))
        {
            Liste = Kolonlar("belge_no tedarikci_id fatura_no fatura_tarihi durum odeme_durumu genel_toplam"),
            KalemTablosu = "alis_kalem",
            KalemAnahtari = "alis_fatura_id",
            Numara = ("belge_no", "AF"),
            Hesap = AlisHesap,
            Islemler = new IslemTanimi[] { new("Eşleştir ve işle", "gelen", "fatura-isle", k => new { id = k.Id }) },
        };

        // AlisHesap writes stok_miktari, tutar, kdv_tutar and net_birim_maliyet. eski_maliyet,
        // maliyet_degisim, onerilen_satis_fiyati, eslesme and parti_skt_id are also in Hesaplanan,
        // but nothing in this file writes them.
        yield return new("alis_kalem", "Fatura satırı", "Fatura satırları", "xml_urun_adi", "`id` ASC",
            Ref("alis_fatura_id", "Fatura", "alis_fatura"), Ref("urun_id", "Ürün", "urun"), Metin("xml_urun_adi", "Faturadaki ad"),
            Metin("tedarikci_kodu", "Tedarikçi kodu"), Metin("barkod", "Barkod"), Miktar("miktar", "Miktar"), Metin("birim", "Birim"),
            Ondalik("carpan", "Çarpan"), Miktar("stok_miktari", "Stok girişi"), Para("birim_fiyat", "Birim fiyat"),
            Ondalik("iskonto1", "İskonto 1 (%)"), Ondalik("iskonto2", "İskonto 2 (%)"), Ondalik("kdv_orani", "KDV (%)"),
            Para("tutar", "Tutar"), Para("kdv_tutar", "KDV tutarı"), Ondalik("net_birim_maliyet", "Net birim maliyet"),
            Ondalik("eski_maliyet", "Eski maliyet"), Ondalik("maliyet_degisim", "Maliyet değişimi (%)"),
            Para("onerilen_satis_fiyati", "Önerilen fiyat"), Para("uygulanacak_satis_fiyati", "Uygulanacak fiyat"),
            Secim("eslesme", "Eşleşme", "hafiza=Hafıza:yesil;barkod=Barkod:mavi;ad=Ürün adı:turkuaz;benzer=Benzer ad — kontrol edin:sari;elle=Elle:gri"),
            Tarih("skt", "SKT"), Secim("tarih_tipi", "Tarih tipi", "skt=SKT;tett=TETT", "skt"), Metin("parti_no", "Parti no"),
            Ref("parti_skt_id", "Parti", "parti_skt"))
        {
            Liste = Kolonlar("urun_id xml_urun_adi miktar birim_fiyat kdv_orani tutar eslesme skt"),
            Hesaplanan = Kolonlar("stok_miktari tutar kdv_tutar net_birim_maliyet eski_maliyet maliyet_degisim onerilen_satis_fiyati eslesme parti_skt_id"),
            Sistem = true,
        };

        // The source of a movement is a free text kaynak_tur plus an integer kaynak_id rather than
        // a Ref, so one movement table can point at rows of any entity.
        yield return new("stok_hareket", "Stok hareketi", "Stok hareketleri", "tarih_saat", "`tarih_saat` DESC, `id` DESC",
            Ref("urun_id", "Ürün", "urun", true), Ref("parti_id", "Parti", "parti_skt"), TarihSaat("tarih_saat", "Tarih", true),
            Secim("tur", "Tür", Rk.HareketTurleri), Miktar("miktar", "Miktar"), Ondalik("birim_maliyet", "Birim maliyet"),
            Metin("kaynak_tur", "Kaynak"), Tam("kaynak_id", "Kaynak no"), Tam("satir_id", "Satır"),
            Ref("kullanici", "Kullanıcı", "sistem_kullanici"), Metin("aciklama", "Açıklama"));

        // Sorting by skt ascending, then id, lists the lots with the earliest date first.
        yield return new("parti_skt", "Parti", "Parti / SKT", "kod", "`skt` ASC, `id` ASC",
            Metin("kod", "Parti kodu"), Ref("urun_id", "Ürün", "urun", true), Ref("alis_fatura_id", "Alış faturası", "alis_fatura"),
            Metin("parti_no", "Üretici parti no"), Tarih("skt", "SKT / TETT", true), Secim("tarih_tipi", "Tarih tipi", "skt=SKT;tett=TETT", "skt"),
            Miktar("giris_miktar", "Giriş miktarı"), Miktar("kalan_miktar", "Kalan"), Ondalik("birim_maliyet", "Birim maliyet"),
            Secim("durum", "Durum", "satista=Satışta:yesil;indirimde=İndirimde:mor;bitti=Bitti:gri;imha=İmha edildi:kirmizi"),
            Para("indirimli_fiyat", "İndirimli fiyat"), Tarih("imha_tarihi", "İmha tarihi"), Miktar("imha_miktari", "İmha miktarı"),
            Metin("imha_nedeni", "İmha nedeni"), Sanal("kalan_gun", "Kalan gün"))
        {
            Liste = Kolonlar("kod urun_id skt kalan_miktar durum indirimli_fiyat"),
            Numara = ("kod", "P"),
            Islemler = new IslemTanimi[] { new("İndirim / imha", "yuzde", "skt-takip", k => new { v = "parti_skt", id = k.Id }) },
            Belgeler = new[] { ("imha-tutanagi", "İmha tutanağı") },
        };

        // A new cash day starts as acik on kasa_1. The two actions open the same gun-sonu screen
        // with the record's id.
        yield return new("kasa_gun", "Kasa günü", "Kasa günleri", "tarih", "`tarih` DESC, `id` DESC",
            Tarih("tarih", "Tarih", true), Secim("kasa_no", "Kasa", Rk.Kasalar, "kasa_1"), Ref("kasiyer", "Kasiyer", "sistem_kullanici"),
            Secim("durum", "Durum", "acik=Açık:sari;kapandi=Kapandı:mavi;onaylandi=Onaylandı:yesil", "acik"),
            Para("acilis_nakit", "Açılış nakdi"), Para("kasadan_cekilen", "Kasadan çekilen"), Para("sayilan_nakit", "Sayılan nakit"),
            Uzun("nakit_dokumu", "Nakit dökümü"), Metin("okc_z_no", "ÖKC Z no"), Para("okc_z_toplam", "ÖKC Z toplamı"),
            Metin("aciklama", "Açıklama"), Para("nakit_satis", "Nakit satış"), Para("nakit_iade", "Nakit iade"),
            Para("kart_satis", "Kart satış"), Para("veresiye_satis", "Veresiye satış"), Para("okc_fisli_toplam", "ÖKC fiş no girilen"),
            Tam("fis_sayisi", "Fiş sayısı"), Para("nakit_tahsilat", "Nakit tahsilat"), Para("nakit_gider", "Nakit gider"),
            Para("tedarikci_odeme", "Tedarikçi ödemesi"), Para("toplam_satis", "Toplam satış"), Para("beklenen_nakit", "Beklenen nakit"),
            Para("fark", "Kasa farkı"), Para("okc_fark", "ÖKC farkı"))
        {
            Liste = Kolonlar("tarih kasa_no kasiyer durum toplam_satis fark okc_fark"),
            Islemler = new IslemTanimi[]
            {
                new("Say ve kapat", "hesap", "gun-sonu", k => new { id = k.Id }),
                new("Onayla / yeniden aç", "onay", "gun-sonu", k => new { id = k.Id }),
            },
            Belgeler = new[] { ("gun-sonu-raporu", "Gün sonu raporu") },
        };

        // Payment method reuses odemeSekli, and the default kasadan_nakit means expenses are
        // assumed to come out of the till unless changed.
        yield return new("gider", "Gider", "Giderler", "tarih", "`tarih` DESC, `id` DESC",
            Tarih("tarih", "Tarih", true),
            Secim("tur", "Tür", "poset_sarf=Poşet / sarf malzemesi;kira=Kira;fatura=Elektrik, su, doğalgaz;personel=Personel;diger=Diğer"),
            Para("tutar", "Tutar"), Secim("odeme_sekli", "Ödeme şekli", odemeSekli, "kasadan_nakit"),
            Ref("kasa_gun_id", "Kasa günü", "kasa_gun"), Metin("aciklama", "Açıklama"));

        // Counts link to sayim_kalem through sayim_id, and numbering writes SY-prefixed values
        // into sayim_no.
        yield return new("sayim", "Sayım", "Sayımlar", "sayim_no", "`tarih` DESC, `id` DESC",
            Metin("sayim_no", "Sayım no"), Tarih("tarih", "Tarih", true),
            Secim("kapsam", "Kapsam", "tam=Tam sayım;kategori=Kategori sayımı;raf=Raf sayımı", "tam"),
            Ref("kategori_id", "Kategori", "urun_kategori"), Metin("raf_yeri", "Raf"), Ref("sayan", "Sayan", "sistem_kullanici"),
            Secim("durum", "Durum", "taslak=Sayılıyor (taslak):sari;onaylandi=Onaylandı:yesil", "taslak"),
            Metin("aciklama", "Açıklama"), Tam("kalem_adedi", "Kalem"))
        {
            Liste = Kolonlar("sayim_no tarih kapsam durum kalem_adedi sayan"),
            KalemTablosu = "sayim_kalem",
            KalemAnahtari = "sayim_id",
            Numara = ("sayim_no", "SY"),
            Islemler = new IslemTanimi[] { new("Saymaya devam", "liste", "sayim-girisi", k => new { sayim = k.Id }) },
            Belgeler = new[] { ("sayim-tutanagi", "Sayım tutanağı") },
        };

        // Sistem is true and no Liste is set. Four of the line's values are marked Hesaplanan:
        // sistem_miktar, fark, birim_maliyet and fark_tutar.
        yield return new("sayim_kalem", "Sayım satırı", "Sayım satırları", "id", "`id` ASC",
            Ref("sayim_id", "Sayım", "sayim"), Ref("urun_id", "Ürün", "urun", true), Miktar("sistem_miktar", "Sistemdeki"),
            Miktar("sayilan_miktar", "Sayılan"), Miktar("fark", "Fark"), Ondalik("birim_maliyet", "Birim maliyet"), Para("fark_tutar", "Fark tutarı"))
        { Hesaplanan = Kolonlar("sistem_miktar fark birim_maliyet fark_tutar"), Sistem = true };

        // sebep, onay_durumu and etiket_basildi are listed as columns, so the reason for a price
        // change, its approval state and whether its label was printed all show in the list.
        yield return new("fiyat_degisim", "Fiyat değişimi", "Fiyat değişimleri", "tarih_saat", "`tarih_saat` DESC, `id` DESC",
            Ref("urun_id", "Ürün", "urun", true), TarihSaat("tarih_saat", "Tarih"), Para("eski_fiyat", "Eski fiyat"), Para("yeni_fiyat", "Yeni fiyat"),
            Secim("sebep", "Sebep", "yeni_urun=Yeni ürün;manuel=Elle;fatura=Alış faturası;toplu=Toplu fiyat;enflasyon_duzeltme=Enflasyon düzeltmesi;manuel_zam=Elle zam;tedarikci_degisimi=Tedarikçi değişimi;tedarikci_zammi=Tedarikçi zammı;pazarlama_kampanyasi=Kampanya"),
            Metin("kaynak_belge", "Kaynak belge"),
            Secim("onay_durumu", "Onay", "onay_bekliyor=Onay bekliyor:sari;onaylandi=Onaylandı:yesil;reddedildi=Reddedildi:gri"),
            Bool("etiket_basildi", "Etiket basıldı"), TarihSaat("etiket_basim_tarihi", "Etiket basım"), Ref("kullanici", "Kullanıcı", "sistem_kullanici"))
        { Liste = Kolonlar("urun_id tarih_saat eski_fiyat yeni_fiyat sebep onay_durumu etiket_basildi") };

        // Sorting by bitis_tarihi ascending lists the permits that end soonest first.
        yield return new("mevzuat_takip", "Mevzuat kaydı", "Mevzuat takibi", "ad", "`bitis_tarihi` ASC",
            Metin("ad", "Belge / izin", true), Metin("belge_no", "Belge no"), Tarih("bitis_tarihi", "Bitiş tarihi"), Uzun("aciklama", "Açıklama"));

        // sifre uses its own sifre field type and is required; the role defaults to kasiyer.
        yield return new("sistem_kullanici", "Kullanıcı", "Kullanıcılar", "ad_soyad", "`ad_soyad` ASC",
            Metin("kullanici_adi", "Kullanıcı adı", true), Metin("ad_soyad", "Ad soyad"), new("sifre", "sifre", "Şifre") { Zorunlu = true },
            Secim("rol", "Rol", "yonetici=Yönetici;kasiyer=Kasiyer;reyon=Reyon;muhasebe=Muhasebe", "kasiyer"), Bool("aktif", "Aktif", true))
        {
            Sistem = true,
            // Passwords are kept only as a salted hash.
            Hesap = (k, _) => { if (!k.Bos("sifre") && !Kimlik.OzetMi(k.Metin("sifre"))) k["sifre"] = Kimlik.SifreOzeti(k.Metin("sifre")); },
        };

        // Each audit row carries both kullanici_id and the name text kullanici_ad.
        yield return new("sistem_kayit", "Denetim kaydı", "Denetim kayıtları", "ozet", "`id` DESC",
            TarihSaat("tarih", "Tarih"), Metin("varlik", "Kayıt türü"), Tam("kayit_id", "Kayıt no"), Metin("islem", "İşlem"),
            Metin("ozet", "Özet"), Ref("kullanici_id", "Kullanıcı", "sistem_kullanici"), Metin("kullanici_ad", "Kullanıcı adı"))
        { Sistem = true };

        // Settings are plain key and value text pairs, sorted by key.
        yield return new("sistem_ayar", "Ayar", "Ayarlar", "anahtar", "`anahtar` ASC",
            Metin("anahtar", "Ayar", true), Metin("deger", "Değer"))
        { Sistem = true };
    }

    // Sale: line amount after the line discount, subtotal, total after the receipt discount, change.
    private static void SatisHesap(Kayit s, List<Kayit>? kalemler)
    {
        // Without lines, ara_toplam keeps its stored value, but toplam and para_ustu below are
        // still recomputed from the header.
        if (kalemler != null)
        {
            foreach (var k in kalemler)
                k["tutar"] = Rk.Y(k.Ondalik("miktar") * k.Ondalik("birim_fiyat") * (1m - k.Ondalik("indirim_yuzde") / 100m), 2);
            // Sums the line amounts written just above, so the subtotal uses the same per-line
            // values that are stored.
            s["ara_toplam"] = kalemler.Sum(k => k.Ondalik("tutar"));
        }
        // Example: ara_toplam 24 and fis_indirimi 4 give 20.
        s["toplam"] = Rk.Y(s.Ondalik("ara_toplam") - s.Ondalik("fis_indirimi"), 2);
        // Subtracts the cash portion nakit rather than toplam, which also covers mixed payment.
        // Example: toplam 100 with kart 60, nakit 40 and alinan_nakit 50 gives para_ustu 10. When
        // alinan_nakit is empty, para_ustu is cleared to null.
        s["para_ustu"] = Cevir.NullVeyaBos(s["alinan_nakit"]) ? null : Rk.Y(s.Ondalik("alinan_nakit") - s.Ondalik("nakit"), 2);
    }

    // Purchase: both discounts one after the other, VAT on top, stock units = quantity × multiplier.
    private static void AlisHesap(Kayit f, List<Kayit>? kalemler)
    {
        // Without lines, the invoice header totals are left exactly as stored.
        if (kalemler == null) return;
        foreach (var k in kalemler)
        {
            // A zero, negative or empty multiplier counts as 1, which also keeps the division at
            // the net_birim_maliyet line from dividing by zero.
            var carpan = k.Ondalik("carpan") > 0 ? k.Ondalik("carpan") : 1m;
            // The two discounts compound instead of adding up: 100 with 10 % and 5 % gives 100 ×
            // 0.9 × 0.95 = 85.5, not 85.
            var net = k.Ondalik("birim_fiyat") * (1m - k.Ondalik("iskonto1") / 100m) * (1m - k.Ondalik("iskonto2") / 100m);
            // Example: 2 boxes with carpan 12 give 24 stock units, passed through Rk.Y with 3.
            k["stok_miktari"] = Rk.Y(k.Ondalik("miktar") * carpan, 3);
            k["tutar"] = Rk.Y(k.Ondalik("miktar") * net, 2);
            // VAT is taken from the tutar just stored, not from the unrounded product: tutar 171
            // at kdv_orani 10 gives 17.1.
            k["kdv_tutar"] = Rk.Y(k.Ondalik("tutar") * k.Ondalik("kdv_orani") / 100m, 2);
            // Cost per stock unit divides the discounted price by the multiplier: 85.5 / 12 =
            // 7.125, passed through Rk.Y with 4.
            k["net_birim_maliyet"] = Rk.Y(net / carpan, 4);
        }
        f["ara_toplam"] = kalemler.Sum(k => k.Ondalik("tutar"));
        f["kdv_toplam"] = kalemler.Sum(k => k.Ondalik("kdv_tutar"));
        // The grand total is the sum of the two header sums with no further Rk.Y call.
        f["genel_toplam"] = f.Ondalik("ara_toplam") + f.Ondalik("kdv_toplam");
    }

    /// <summary>
    /// Splits on single spaces only; a doubled space would yield an empty column name.
    /// </summary>
    private static string[] Kolonlar(string alanlar) => alanlar.Split(' ');

    /// <summary>
    /// Each helper fixes one type code (metin, uzun, tam, ondalik, para, miktar, bool, tarih,
    /// tarihsaat, ref, sanal). Only some of them accept the required flag.
    /// </summary>
    private static AlanTanimi Metin(string ad, string etiket, bool zorunlu = false) => new(ad, "metin", etiket) { Zorunlu = zorunlu };
    private static AlanTanimi Uzun(string ad, string etiket) => new(ad, "uzun", etiket);
    private static AlanTanimi Tam(string ad, string etiket) => new(ad, "tam", etiket);
    private static AlanTanimi Ondalik(string ad, string etiket) => new(ad, "ondalik", etiket);
    private static AlanTanimi Para(string ad, string etiket) => new(ad, "para", etiket);
    private static AlanTanimi Miktar(string ad, string etiket) => new(ad, "miktar", etiket);
    /// <summary>
    /// A true default is stored as 1L, and false leaves Varsayilan null rather than 0.
    /// </summary>
    private static AlanTanimi Bool(string ad, string etiket, bool varsayilan = false) => new(ad, "bool", etiket) { Varsayilan = varsayilan ? 1L : null };
    private static AlanTanimi Tarih(string ad, string etiket, bool zorunlu = false) => new(ad, "tarih", etiket) { Zorunlu = zorunlu };
    private static AlanTanimi TarihSaat(string ad, string etiket, bool zorunlu = false) => new(ad, "tarihsaat", etiket) { Zorunlu = zorunlu };
    /// <summary>
    /// tablo must be the Ad of another definition here, for example urun_kategori for kategori_id.
    /// </summary>
    private static AlanTanimi Ref(string ad, string etiket, string tablo, bool zorunlu = false) => new(ad, "ref", etiket) { Ref = tablo, Zorunlu = zorunlu };
    private static AlanTanimi Sanal(string ad, string etiket) => new(ad, "sanal", etiket);

    /// <summary>
    /// This overload takes ready-made choice tables such as Rk.Bazlar or Rk.Kasalar and sets no
    /// tones.
    /// </summary>
    private static AlanTanimi Secim(string ad, string etiket, IReadOnlyDictionary<string, string> secenekler, string? varsayilan = null) =>
        new(ad, "secim", etiket) { Secenekler = secenekler, Varsayilan = varsayilan };

    /// <summary>Choices written as "deger=Etiket:ton;…" (the tone is optional).</summary>
    private static AlanTanimi Secim(string ad, string etiket, string secenekler, string? varsayilan = null)
    {
        // Example: "odeme=Ödeme:yesil" gives value odeme, label Ödeme and tone yesil. An entry
        // without '=' makes p[1] throw, a colon splits the label at its first colon, and a
        // repeated value makes ToDictionary throw.
        var parcalar = secenekler.Split(';').Select(s => s.Split('=', 2)).Select(p => (Deger: p[0], Etiket: p[1].Split(':')[0], Ton: p[1].Split(':').ElementAtOrDefault(1)));
        // Only entries that have a tone go into Renkler, so choices without a colon part have no
        // colour entry.
        return new(ad, "secim", etiket)
        {
            Secenekler = parcalar.ToDictionary(p => p.Deger, p => p.Etiket),
            Renkler = parcalar.Where(p => p.Ton != null).ToDictionary(p => p.Deger, p => p.Ton!),
            Varsayilan = varsayilan,
        };
    }
}

/*
 * Sets up the market sector of the app. Its properties give the start-screen texts and the brand
 * record. Davranislar registers hooks, conditions, row colours, documents, pages, reports, the
 * demo and tests for each table by name. The checks, colours and calculations it points to mostly
 * live in Rk, RkArayuz, RkBelgeler and RkRaporlar. EkranSenaryolari reads the current data and
 * builds the screen scenarios that can actually be shown.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>
/// RafKasa Market — markete bakan sektör projesi. Barkodlu hızlı kasa + veresiye defteri
/// + SKT/parti takibi + e-Fatura girdisi.
/// </summary>
public sealed class RafKasaMarketSektoru : ArayuzSektoru
{
    /// <summary>
    /// These fixed texts are for the start screen, and DemoFirmaAdi repeats the sample name used in
    /// FirmaOrnegi.
    /// </summary>
    public override string GirisBasligi => "Barkodlu kasa, veresiye defteri, SKT ve raf etiketi tek ekranda.";

    public override string FirmaEtiketi => "Market";

    public override string FirmaOrnegi => "Örn. Yıldız Market & Şarküteri";

    public override string DemoFirmaAdi => "Yıldız Market & Şarküteri";

    /// <summary>
    /// Each GirisMaddeleri entry starts with a key of the same kind as Ikon (for example sepet),
    /// then a bar, then the line of text.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "RafKasa Market",
        AsciiAd = "RafKasaMarket",
        UrunKodu = "RKM",
        Sektor = "Market, Bakkal ve Şarküteriler",
        Slogan = "Barkodlu kasa, veresiye defteri, SKT ve raf etiketi tek ekranda",
        Renk = "#15803d",
        Ikon = "sepet",
        Surum = "1.0.0",
        GirisMaddeleri = new[] { "sepet|Barkod ve terazi barkoduyla hızlı satış, bekletme, iade ve 80 mm fiş", "kitap|Veresiye defteri: FIFO tahsilat, kredi limiti ve WhatsApp hatırlatma", "gelen|e-Fatura XML'i eşleştirme hafızasıyla stoka ve maliyete işlenir", "etiket|Yuvarlamalı fiyat önerisi, birim fiyatlı ve değişim tarihli raf etiketi", "takvim|FEFO ile SKT / parti takibi, gün sonu kasa ve ÖKC Z mutabakatı" },
    };

    public override void Davranislar(Davranis d)
    {
        // --- 1) VERİ + DENETİMLER ---
        // Katalog — ürün.
        d.Sanal("urun_kategori", "urun_sayisi", (k, app) => (long)app.Say("urun", new Kosul { ["kategori_id"] = k.Id }));
        d.KaydetOnce("urun", Rk.UrunOnce);
        d.KaydetSonra("urun", Rk.UrunSonra);
        d.SilOnce("urun", Rk.UrunSilOnce);
        d.DetayEk("urun", RkArayuz.UrunDetay);
        d.SatirRengi("urun", (k, app) => Rk.UrunSatirRengi(k));

        // Tedarikçi bakiyesi.
        d.Sanal("tedarikci", "bakiye", (k, app) => Rk.TedarikciBakiye(app, k.Id));
        d.DetayEk("tedarikci", RkArayuz.TedarikciOzet);
        // Inactive suppliers are shown grey; null leaves active rows uncoloured.
        d.SatirRengi("tedarikci", (k, app) => k.Bool("aktif") ? null : "gri");

        // Eşleştirme hafızası.
        d.KaydetOnce("tedarikci_eslestirme", Rk.EslestirmeOnce);

        // Veresiye defteri.
        d.Sanal("musteri", "gecikme_gun", (k, app) => Rk.MusteriGecikme(k));
        d.KaydetOnce("musteri", Rk.MusteriOnce);
        d.SilOnce("musteri", Rk.MusteriSilOnce);
        d.DetayEk("musteri", RkArayuz.MusteriDetay);
        d.SatirRengi("musteri", (k, app) => Rk.MusteriSatirRengi(k));

        // --- 2) FİŞ (satış başlığı + kalemler; stok/veresiye/SKT hareketleri) ---
        d.KaydetOnce("satis", Rk.SatisOnce);
        d.KaydetSonra("satis", Rk.SatisSonra);
        d.SilOnce("satis", Rk.SatisSilOnce);
        d.SilSonra("satis", Rk.SatisSilSonra);
        d.DetayEk("satis", RkArayuz.SatisDetay);
        // Action slots are gated by the sale's durum: slot 0 is open to completed or returned
        // sales, slot 1 only to completed ones, and slot 2 only to held (beklemede) ones.
        d.IslemKosulu("satis", 0, (k, app) => k.Metin("durum") is "tamamlandi" or "iade");
        d.IslemKosulu("satis", 1, (k, app) => k.Metin("durum") == "tamamlandi");
        d.IslemKosulu("satis", 2, (k, app) => k.Metin("durum") == "beklemede");
        // Cancelled sales are grey, returns blue and held sales yellow; completed sales and any
        // other state get no colour.
        d.SatirRengi("satis", (k, app) => k.Metin("durum") switch
        {
            "iptal" => "gri",
            "iade" => "mavi",
            "beklemede" => "sari",
            _ => null,
        });

        // --- 3) ALIŞ FATURASI (e-Fatura XML girdisi; stok girişi + parti SKT) ---
        d.KaydetOnce("alis_fatura", Rk.AlisOnce);
        d.KaydetSonra("alis_fatura", Rk.AlisSonra);
        d.SilOnce("alis_fatura", Rk.AlisSilOnce);
        d.DetayEk("alis_fatura", RkArayuz.FaturaDetay);
        // Slot 0 of a purchase invoice is offered only while it is still a draft.
        d.IslemKosulu("alis_fatura", 0, (k, app) => k.Metin("durum") == "taslak");
        d.SatirRengi("alis_fatura", (k, app) => Rk.AlisSatirRengi(k));

        // --- 4) STOK HAREKETİ (elle giriş/çıkış/fire/sayım; PARTİ ve SKT) ---
        d.KaydetOnce("stok_hareket", Rk.StokHareketOnce);
        d.KaydetSonra("stok_hareket", Rk.StokHareketSonra);
        d.SilOnce("stok_hareket", Rk.StokHareketSilOnce);
        d.SilSonra("stok_hareket", Rk.StokHareketSilSonra);
        d.DetayEk("stok_hareket", RkArayuz.HareketKaynak);
        // The is-pattern binds tighter than &&, so a row turns red only when the quantity is
        // negative and the type is fire or tedarikci_iade. A miktar of -2 with tur fire is red;
        // the same -2 with any other tur is uncoloured.
        d.SatirRengi("stok_hareket", (k, app) =>
            k.Ondalik("miktar") < 0 && k.Metin("tur") is "fire" or "tedarikci_iade" ? "kirmizi" : null);

        // --- 5) PARTİ / SKT ---
        d.Sanal("parti_skt", "kalan_gun", (k, app) => Rk.PartiKalanGun(k));
        d.KaydetOnce("parti_skt", Rk.PartiOnce);
        // Only the saved lot's Id is passed on. The old record and the lines argument are ignored,
        // so PartiYenile recomputes from what is stored.
        d.KaydetSonra("parti_skt", (p, eski, app, kalemler) => Rk.PartiYenile(app, p.Id));
        d.SilOnce("parti_skt", Rk.PartiSilOnce);
        // Slot 0 is offered only for lots that still have stock and are on sale or discounted. A
        // lot with kalan_miktar 0, or in any other state, is excluded.
        d.IslemKosulu("parti_skt", 0, (k, app) => k.Ondalik("kalan_miktar") > 0 && k.Metin("durum") is "satista" or "indirimde");
        d.SatirRengi("parti_skt", (k, app) => Rk.PartiSatirRengi(k));

        // --- 6) VERESİYE HAREKETİ ---
        d.KaydetOnce("veresiye_hareket", Rk.VeresiyeOnce);
        d.KaydetSonra("veresiye_hareket", Rk.VeresiyeSonra);
        d.SilOnce("veresiye_hareket", Rk.VeresiyeSilOnce);
        d.SilSonra("veresiye_hareket", Rk.VeresiyeSilSonra);
        // Debt rows with a positive unclosed amount are yellow, and debt rows with nothing left
        // open are uncoloured. Rows with borc zero or below, such as payments, are green.
        d.SatirRengi("veresiye_hareket", (k, app) => k.Ondalik("borc") > 0 ? (k.Ondalik("kapanmamis_tutar") > 0 ? "sari" : null) : "yesil");

        // --- 7) TEDARİKÇİ HAREKETİ ---
        d.KaydetOnce("tedarikci_hareket", Rk.TedarikciHareketOnce);
        d.KaydetSonra("tedarikci_hareket", Rk.TedarikciHareketSonra);
        d.SilOnce("tedarikci_hareket", Rk.TedarikciHareketSilOnce);
        d.SilSonra("tedarikci_hareket", Rk.TedarikciHareketSilSonra);

        // --- 8) GÜN SONU KASASI (ÖKC Z) ---
        d.KaydetOnce("kasa_gun", Rk.KasaGunOnce);
        d.SilOnce("kasa_gun", Rk.KasaGunSilOnce);
        d.DetayEk("kasa_gun", RkArayuz.KasaDenetimKarti);
        d.IslemKosulu("kasa_gun", 0, (k, app) => k.Metin("durum") == "acik");
        // Slot 1 on a closed day needs both the kapandi state and Rk.Yetkili to pass for the
        // current app.
        d.IslemKosulu("kasa_gun", 1, (k, app) => k.Metin("durum") == "kapandi" && Rk.Yetkili(app));
        d.SatirRengi("kasa_gun", Rk.KasaGunSatirRengi);

        // --- 9) GİDER ---
        d.KaydetOnce("gider", Rk.GiderOnce);
        d.KaydetSonra("gider", Rk.GiderSonra);
        // Deleting an expense first runs KilitDenetle on the cash day it belongs to. After the
        // delete, that day is refreshed by its integer id.
        d.SilOnce("gider", (g, app) => Rk.KilitDenetle(app, g["kasa_gun_id"]));
        d.SilSonra("gider", (g, app) => Rk.KasaYenile(app, g.Tam("kasa_gun_id")));

        // --- 10) SAYIM ---
        d.KaydetOnce("sayim", Rk.SayimOnce);
        d.KaydetSonra("sayim", Rk.SayimSonra);
        d.SilOnce("sayim", Rk.SayimSilOnce);
        d.IslemKosulu("sayim", 0, (k, app) => k.Metin("durum") == "taslak");

        // --- 11) FİYAT DEĞİŞİMİ ---
        d.SatirRengi("fiyat_degisim", (k, app) =>
        {
            // Pending price changes are yellow, and approved changes whose label has not been
            // printed are red. The pending test runs first, so the two cases never overlap.
            if (k.Metin("onay_durumu") == "onay_bekliyor") return "sari";
            if (k.Metin("onay_durumu") == "onaylandi" && !k.Bool("etiket_basildi")) return "kirmizi";
            return null;
        });

        // --- 12) MEVZUAT TAKİP ---
        d.SatirRengi("mevzuat_takip", (k, app) =>
        {
            // A row with no end date is never coloured. Otherwise the red test comes before the
            // 30-day test, so a date already past turns red rather than yellow, even though it
            // also falls inside the 30-day bound.
            if (k.Bos("bitis_tarihi")) return null;
            if (Rk.Kiyasla(k.Metin("bitis_tarihi"), Tr.Bugun()) < 0) return "kirmizi";
            return Rk.Kiyasla(k.Metin("bitis_tarihi"), Tr.TarihEkle(Tr.Bugun(), 30)) <= 0 ? "sari" : null;
        });

        // Pano özel kartları.
        d.PanoOzel(7, RkArayuz.PanoOzet);
        d.PanoOzel(9, RkArayuz.PanoTedarikci);

        // --- 13) BELGE KOŞULLARI ---
        d.BelgeKosulu("tahsilat-makbuzu", (k, app) => k.Metin("tur") == "tahsilat");
        d.BelgeKosulu("imha-tutanagi", (g, app) =>
            g.Metin("durum") == "imha" || g.Ondalik("imha_miktari") > 0);

        // --- 14) BELGE + SAYFA / RAPOR ---
        d.BelgeYaz("veresiye-ekstresi", RkBelgeler.VeresiyeEkstresi);
        d.BelgeYaz("tahsilat-makbuzu", RkBelgeler.TahsilatMakbuzu);
        d.BelgeYaz("gun-sonu-raporu", RkBelgeler.GunSonuRaporu);
        d.BelgeYaz("sayim-tutanagi", RkBelgeler.SayimTutanagi);
        d.BelgeYaz("imha-tutanagi", RkBelgeler.ImhaTutanagi);
        d.BelgeYaz("tedarikci-ekstresi", RkBelgeler.TedarikciEkstresi);

        // 8 sayfa: hizli-satis, gun-sonu, veresiye-defteri, fatura-isle, fiyat-etiket,
        //          skt-takip, siparis-onerisi, sayim-girisi.
        d.Sayfa("hizli-satis", HizliSatisSayfasi.Ciz);
        d.Sayfa("gun-sonu", GunSonuSayfasi.Ciz);
        d.Sayfa("veresiye-defteri", VeresiyeDefteriSayfasi.Ciz);
        d.Sayfa("fatura-isle", FaturaIsleSayfasi.Ciz);
        d.Sayfa("fiyat-etiket", FiyatEtiketSayfasi.Ciz);
        d.Sayfa("skt-takip", SktTakipSayfasi.Ciz);
        d.Sayfa("siparis-onerisi", SiparisOnerisiSayfasi.Ciz);
        d.Sayfa("sayim-girisi", SayimGirisiSayfasi.Ciz);
        // 6 rapor: gunluk-satis, kategori-karlilik, cok-satan-hareketsiz,
        //          veresiye-yaslandirma, kdv-dagilimi, tedarikci-vade.
        d.Rapor("gunluk-satis", RkRaporlar.GunlukSatis);
        d.Rapor("kategori-karlilik", RkRaporlar.KategoriKarlilik);
        d.Rapor("cok-satan-hareketsiz", RkRaporlar.CokSatanHareketsiz);
        d.Rapor("veresiye-yaslandirma", RkRaporlar.VeresiyeYaslandirma);
        d.Rapor("kdv-dagilimi", RkRaporlar.KdvDagilimi);
        d.Rapor("tedarikci-vade", RkRaporlar.TedarikciVade);

        // --- 15) DEMO + TESTLER ---
        d.Demo(RkDemo.Yukle);
        RkTestler.Kaydet(d);
    }

    /// <summary>
    /// Works as a lazy iterator, so each query runs only when enumeration reaches it. The three
    /// fiyat-etiket tabs and the siparis-onerisi scenario are always produced. Every other scenario
    /// is produced only when a matching record exists, and no exception is raised for an empty
    /// table.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // En az bir satış fişi, bekleyen bir satış, kapanmış bir gün, veresiyeli müşteri,
        // taslak bir alış faturası, parti-SKT ve taslak sayım kaydı olduğunu İÇERİKTEN okur.
        Kayit sonSatis = app.Listele("satis", new Kosul { ["durum"] = "tamamlandi" },
            "tarih_saat DESC, id DESC", 1).FirstOrDefault();
        if (sonSatis is not null)
        {
            yield return new("sayfa-hizli-satis-fis", "s:hizli-satis", new { fis = sonSatis.Id });
            yield return new("sayfa-hizli-satis-iade", "s:hizli-satis", new { iade_fis = sonSatis.Metin("fis_no") });
        }
        Kayit bekleyen = app.Listele("satis", new Kosul { ["durum"] = "beklemede" },
            "id DESC", 1).FirstOrDefault();
        if (bekleyen is not null)
            yield return new("sayfa-hizli-satis-cagir", "s:hizli-satis", new { cagir = bekleyen.Id });
        Kayit gun = app.Listele("kasa_gun", new Kosul { ["durum"] = "kapandi" },
            "tarih DESC", 1).FirstOrDefault();
        if (gun is not null)
            yield return new("sayfa-gun-sonu-kapandi", "s:gun-sonu", new { id = gun.Id });
        // Picks the customer with the largest positive balance, so customers with zero balance
        // never qualify.
        Kayit veresiyeli = app.Listele("musteri", new Kosul { ["bakiye >"] = 0 },
            "bakiye DESC", 1).FirstOrDefault();
        if (veresiyeli is not null)
            yield return new("sayfa-veresiye-defteri-musteri", "s:veresiye-defteri", new { id = veresiyeli.Id });
        Kayit alisTaslak = app.Listele("alis_fatura", new Kosul { ["durum"] = "taslak" },
            "id DESC", 1).FirstOrDefault();
        if (alisTaslak is not null)
            yield return new("sayfa-fatura-isle-eslestirme", "s:fatura-isle", new { id = alisTaslak.Id });
        yield return new("sayfa-fiyat-etiket-fiyat", "s:fiyat-etiket", new { sekme = "fiyat" });
        yield return new("sayfa-fiyat-etiket-onay", "s:fiyat-etiket", new { sekme = "onay" });
        yield return new("sayfa-fiyat-etiket-liste", "s:fiyat-etiket", new { sekme = "liste" });
        // Picks the discounted lot with stock left that has the earliest skt.
        Kayit parti = app.Listele("parti_skt", new Kosul { ["durum"] = "indirimde", ["kalan_miktar >"] = 0 },
            "skt ASC", 1).FirstOrDefault();
        if (parti is not null)
            yield return new("sayfa-skt-takip-indirimde", "s:skt-takip", new { sekme = "indirimde", id = parti.Id });
        // Picks the lot with the earliest skt among those dated before Tr.Bugun that still hold
        // stock, with durum given as satista or indirimde.
        Kayit partiGecen = app.Listele("parti_skt", new Kosul
        {
            ["skt <"] = Tr.Bugun(), ["kalan_miktar >"] = 0,
            ["durum"] = new string[] { "satista", "indirimde" },
        }, "skt ASC", 1).FirstOrDefault();
        if (partiGecen is not null)
            yield return new("sayfa-skt-takip-gecen", "s:skt-takip", new { sekme = "gecen", id = partiGecen.Id });
        yield return new("sayfa-siparis-onerisi-kritik", "s:siparis-onerisi", new { kritik = 1 });
        // Takes the most recently created draft count, by highest id.
        Kayit sayim = app.Listele("sayim", new Kosul { ["durum"] = "taslak" },
            "id DESC", 1).FirstOrDefault();
        if (sayim is not null)
            yield return new("sayfa-sayim-girisi-sayim", "s:sayim-girisi", new { sayim = sayim.Id });
    }
}

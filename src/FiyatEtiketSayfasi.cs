using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>Fiyat ve etiket: toplu fiyat değişikliği, patron onayı bekleyen fiyatlar, fiyat geçmişi ve raf etiketi kuyruğu.</summary>
public static class FiyatEtiketSayfasi
{
    private static readonly string[] Sekmeler = ["fiyat", "onay", "liste", "etiket"];

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // An unknown or missing tab falls back to the label queue, which the product page opens.
        var sekme = b.Al<string>("sekme") is { } sk && Sekmeler.Contains(sk) ? sk : "etiket";
        var hata = RkArayuz.HataAlani();
        // Every write on the page runs through here: a rule's error goes into the error area, and
        // only a successful change announces itself and redraws the page.
        void Islem(Func<string> islem, object donus)
        {
            string mesaj = "";
            if (!RkArayuz.Dene(app, () => mesaj = islem(), hata)) return;
            KayitIslemleri.Duyur("urun", 0);
            app.Bildir("basari", mesaj);
            RkArayuz.Git(b, donus);
        }
        var bekleyen = app.Say("fiyat_degisim", new() { ["onay_durumu"] = "onay_bekliyor" });
        var kuyruk = app.Say("urun", new() { ["etiket_bekliyor"] = 1, ["aktif"] = 1 });
        var cubuk = RkArayuz.SekmeCubugu([("fiyat", "Fiyat değiştir"), ("onay", $"Onay bekleyen ({bekleyen})"), ("liste", "Fiyat geçmişi"),
            ("etiket", $"Etiket kuyruğu ({kuyruk})")], sekme, yeni => RkArayuz.Git(b, new { sekme = yeni }));
        var icerik = sekme switch
        {
            "fiyat" => FiyatDegistir(app, b, Islem),
            "onay" => Onay(app, Islem),
            "liste" => Gecmis(app),
            _ => Etiketler(app, b, RkArayuz.Id(b, "id")),
        };
        return new SayfaIcerigi(Ui.Dikey(16, cubuk, hata, icerik), "Fiyat ve etiket")
        {
            AltBaslik = $"{bekleyen} fiyat onay bekliyor · {kuyruk} ürünün etiketi basılacak",
        };
    }

    /// <summary>Seçilen ürünlere yüzde, önerilen ya da sabit fiyat; her değişiklik ürün kaydından geçer.</summary>
    private static UIElement FiyatDegistir(Uygulama app, SayfaBaglami b, Action<Func<string>, object> islem)
    {
        var kategori = RkArayuz.Id(b, "kategori");
        var kosul = new Kosul { ["aktif"] = 1 };
        if (kategori != 0) kosul["kategori_id"] = kategori;
        var urunler = app.Listele("urun", kosul, "ad ASC", 300);
        var secimler = urunler.Select(_ => new CheckBox { VerticalAlignment = VerticalAlignment.Center }).ToList();
        var tablo = Ui.Tablo([new(string.Empty), new("Ürün", false, "*", 200, true), new("Satış fiyatı", true), new("Son alış maliyeti", true), new("Önerilen", true)],
            urunler.Select((u, i) => new object?[] { secimler[i], u.Metin("ad"), Tr.ParaBicim(u["satis_fiyati"]), Tr.ParaBicim(u["son_alis_maliyeti"]),
                Tr.ParaBicim(Rk.OnerilenFiyat(app, u, Math.Max(u.Ondalik("son_alis_maliyeti"), u.Ondalik("ortalama_maliyet")))) }).ToList(),
            bos: "Bu kategoride satışta ürün yok.");
        var kategoriSec = Ui.Secim("Kategori", app.Listele("urun_kategori").Select(k => new SecimOgesi(k.Id.ToString(), k.Metin("ad"))),
            kategori == 0 ? null : kategori.ToString(), "Tüm kategoriler");
        kategoriSec.Degisti += (_, _) => RkArayuz.Git(b, new { sekme = "fiyat", kategori = kategoriSec.SeciliDeger });
        var yontem = Ui.Secim("Yöntem", [new("yuzde", "Yüzde artış / indirim"), new("oneri", "Maliyete göre önerilen fiyat"), new("sabit", "Sabit fiyat")], "yuzde");
        var deger = Ui.Metin("Değer", null, "ör. 10 (yüzde) ya da 49,90 (sabit)");
        // Reasons a person picks; new-product and invoice reasons are written by those flows.
        var sebep = Ui.Secim("Sebep", app.Varlik("fiyat_degisim").Alan("sebep")!.Secenekler!.Where(s => s.Key is not ("yeni_urun" or "fatura"))
            .Select(s => new SecimOgesi(s.Key, s.Value)), "toplu");
        var uygula = Ui.Buton("Seçilenlere uygula", "ana", "yuzde", () => islem(() =>
        {
            var secilen = urunler.Where((_, i) => secimler[i].IsChecked == true).ToList();
            if (secilen.Count == 0) throw new Hata("Fiyatı değişecek ürünleri seçin.");
            var secilenYontem = yontem.SeciliDeger ?? "yuzde";
            var girilenDeger = Tr.SayiCoz(deger.Deger);
            if (secilenYontem != "oneri" && girilenDeger is null) throw new Hata("Yüzde ya da fiyat değerini girin.");
            var degisen = 0;
            // One transaction: a rule refusing one product leaves none of them changed.
            app.Db.Islem(() =>
            {
                foreach (var u in secilen)
                {
                    var yeni = Rk.TopluFiyat(app, u, secilenYontem, girilenDeger ?? 0m);
                    if (Math.Abs(yeni - u.Ondalik("satis_fiyati")) < 0.005m) continue;
                    // The reason goes through the context, so the price history row and the label
                    // queue follow from the product's own save rules.
                    Rk.Baglamda(new Dictionary<string, object?> { ["fiyat_sebep"] = sebep.SeciliDeger ?? "toplu" },
                        () => app.Kaydet("urun", new Kayit { ["satis_fiyati"] = yeni }, u.Id, null, KaydetSecenek.SessizSecenek));
                    degisen++;
                }
            });
            // The rules hold a change for approval only for the reyon role under the fiyat_onayi setting.
            var onayda = app.Kimlik.Rol == "reyon" && app.SektorAyarBool("fiyat_onayi", true);
            return degisen + " ürünün fiyatı değişti" + (onayda ? "; yeni fiyatlar patron onayına gönderildi." : "; etiketleri kuyrukta.");
        }, new { sekme = "etiket" }));
        // Without write right on products the bulk change is hidden, as the other pages do.
        return Ui.Dikey(12, !app.Kimlik.Izin("urun", "yaz") ? null : Ui.Kart(Ui.Dikey(12,
                Ui.Form((kategoriSec, AlanGenisligi.Ucte), (yontem, AlanGenisligi.Ucte), (deger, AlanGenisligi.Ucte), (sebep, AlanGenisligi.Ucte)),
                RkArayuz.Cubuk(uygula, Ui.Yazi("Yüzde ve önerilen fiyat kategorinin yuvarlama kuralıyla yuvarlanır.", true, 12))), "Toplu fiyat değişikliği"),
            Ui.Kart(tablo, "Ürünler (" + urunler.Count + ")"));
    }

    /// <summary>Reyondan gelen ve patron onayı bekleyen fiyatlar; yalnız yönetici karar verir.</summary>
    private static UIElement Onay(Uygulama app, Action<Func<string>, object> islem)
    {
        var bekleyenler = app.Listele("fiyat_degisim", new() { ["onay_durumu"] = "onay_bekliyor" }, "tarih_saat ASC, id ASC", 200);
        var satirlar = bekleyenler.Select(f =>
        {
            var id = f.Id;
            return new object?[]
            {
                app.GorunumAdi("urun", f.Tam("urun_id")), Tr.TarihSaatBicim(f["tarih_saat"]), Tr.ParaBicim(f["eski_fiyat"]),
                RkArayuz.Kalin(Tr.ParaBicim(f["yeni_fiyat"])), app.Goster("fiyat_degisim", "sebep", f["sebep"]), app.KullaniciAdi(f.TamVeyaNull("kullanici")),
                RkArayuz.Cubuk(Ui.Buton("Onayla", "basari", "onay", () => islem(() => { Rk.FiyatOnayla(app, id, true); return "Fiyat onaylandı; etiket kuyruğa alındı."; }, new { sekme = "onay" })),
                    Ui.Buton("Reddet", "tehlike", "kapat", () => islem(() => { Rk.FiyatOnayla(app, id, false); return "Fiyat değişikliği reddedildi."; }, new { sekme = "onay" }))),
            };
        }).ToList();
        return Ui.Dikey(12,
            Rk.Yetkili(app) ? null : Ui.Uyari("Fiyat değişikliklerini yalnızca işletme sahibi (yönetici) onaylayabilir.", "bilgi"),
            Ui.Kart(Ui.Tablo([new("Ürün", false, "*", 180, true), "Tarih", "Eski fiyat:sag", "Yeni fiyat:sag", "Sebep", "Giren", new(string.Empty)],
                satirlar, bos: "Onay bekleyen fiyat değişikliği yok.")));
    }

    /// <summary>Fiyat geçmişi: en yeni 300 değişiklik.</summary>
    private static UIElement Gecmis(Uygulama app)
    {
        var gecmis = app.Listele("fiyat_degisim", null, "tarih_saat DESC, id DESC", 300);
        var satirlar = gecmis.Select(f => new object?[]
        {
            Tr.TarihSaatBicim(f["tarih_saat"]), app.GorunumAdi("urun", f.Tam("urun_id")), Tr.ParaBicim(f["eski_fiyat"]), Tr.ParaBicim(f["yeni_fiyat"]),
            app.Goster("fiyat_degisim", "sebep", f["sebep"]), f.Metin("kaynak_belge"), RkArayuz.SecimRozeti(app, "fiyat_degisim", "onay_durumu", f["onay_durumu"]),
            f.Bool("etiket_basildi") ? Tr.TarihSaatBicim(f["etiket_basim_tarihi"]) : "—",
        }).ToList();
        return Ui.Kart(Ui.Tablo(["Tarih", new("Ürün", false, "*", 180, true), "Eski:sag", "Yeni:sag", "Sebep", "Belge", "Onay", "Etiket basıldı"],
            satirlar, satirTiklama: i => Gezgin.Ac("urun", gecmis[i].Tam("urun_id")), bos: "Henüz fiyat değişikliği yok."));
    }

    /// <summary>Etiket kuyruğu (ya da ürün sayfasından gelen tek ürün): önizleme, 3x8 / 4x10 baskı, basıldı işareti.</summary>
    private static UIElement Etiketler(Uygulama app, SayfaBaglami b, long urunId)
    {
        var urunler = urunId != 0
            ? app.Bul("urun", urunId) is { } tek ? new List<Kayit> { tek } : new List<Kayit>()
            : app.Listele("urun", new() { ["etiket_bekliyor"] = 1, ["aktif"] = 1 }, "ad ASC", 200);
        if (urunler.Count == 0) return Ui.Bos("Basılacak etiket yok. Fiyatı değişen ürünler buraya düşer.", "etiket");
        var sablon = Ui.Secim("Şablon", [new("3x8", "A4 · 3x8 (70x37 mm)"), new("4x10", "A4 · 4x10 (52,5x29,7 mm)")], "3x8");
        var bas = Ui.Buton("Etiketleri bas (" + urunler.Count + ")", "ana", "yazdir", () =>
        {
            var pdf = RkBaski.EtiketPdf(urunler.Select(u => new RkBaski.Etiket(u)).ToList(), sablon.SeciliDeger ?? "3x8");
            // Only a label sheet that was really written marks the products as printed.
            if (RkBaski.KaydetVeAc(app, pdf, "Raf etiketleri " + Tr.Bugun()) == null) return;
            Rk.EtiketBasildi(app, urunler.Select(u => u.Id));
            KayitIslemleri.Duyur("urun", 0);
            app.Bildir("basari", urunler.Count + " etiket basıldı.");
            RkArayuz.Git(b, new { sekme = "etiket" });
        });
        return Ui.Dikey(12,
            Ui.Kart(Ui.Dikey(12, Ui.Form((sablon, AlanGenisligi.Ucte)), RkArayuz.Cubuk(bas,
                urunId != 0 ? Ui.Buton("Tüm kuyruk", "hayalet", "liste", () => RkArayuz.Git(b, new { sekme = "etiket" })) : null!))),
            Ui.Izgara(urunler.Select(RkArayuz.EtiketOnizleme), 4, 12, 200));
    }
}

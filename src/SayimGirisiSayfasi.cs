/*
 * Builds the barcode stock-count screen. With no count id in the page context it shows open draft
 * counts and a form to start one. With an id it shows the count's lines, and while the count is a
 * draft it also offers barcode scanning, per-line corrections, a list of products in scope that
 * are not yet counted, and confirmation. Every write goes through a local wrapper that checks the
 * write permission. Each write first re-reads the count and requires it to still be "taslak". It
 * then saves the complete rebuilt line list, announces the change and redraws the page by
 * navigating to it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CY.Arayuz;
using CY.Veri;
using static RafKasaMarket.Rk;

namespace RafKasaMarket;

/// <summary>
/// Sayım ekranı — barkodla sayım.
/// Sayım başlat → barkodları okut (aynı ürün tekrarı = adet +1) → bitince onayla:
/// farklar düzeltme stok hareketine işlenir, sayım kilitlenir.
/// </summary>
public static class SayimGirisiSayfasi
{
    /// <summary>
    /// Formats category ids as selector values so they do not depend on the user's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the count-selection page when the id is 0 or no record is found; otherwise it
    /// returns the detail page for that count.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var id = RkArayuz.KayitId(b, "sayim", "sayim");
        bool yazabilir = app.Kimlik.Izin("sayim", "yaz");
        var hata = RkArayuz.HataAlani();
        var mevcut = id != 0 ? app.Bul("sayim", id) : null;
        // Wraps every write so that the permission is checked again at run time and errors appear
        // in the shared error area. Callers read a false result as failure and stop before
        // announcing or navigating.
        bool Calistir(Action islem) => RkArayuz.Dene(app, () =>
        {
            if (!app.Kimlik.Izin("sayim", "yaz")) throw new Hata("Sayım yapma yetkiniz yok.");
            islem();
        }, hata);
        if (mevcut is null) return SayimSecimi(app, b, yazabilir, hata, Calistir);

        long sid = mevcut.Id;
        bool taslak = mevcut.Metin("durum") == "taslak";
        // Product id carried in the navigation context after a scan; the matching row gets the
        // green "son" badge.
        long son = RkArayuz.Id(b, "son"); // taze okutulan (yeşil) satır

        void TaslakOlmali()
        {
            // Reads the record fresh instead of trusting the `taslak` captured when the page was
            // drawn. This stops a stale page from writing to a count that has been confirmed
            // since.
            if ((app.Bul("sayim", sid) ?? throw new Hata("Sayım bulunamadı.")).Metin("durum") != "taslak")
                throw new Hata("Bu sayım onaylanmış; yeni bir sayım başlatın.");
        }

        // Rebuilds each existing line with only product, system quantity, counted quantity and
        // unit cost. Writes send this whole list, so a line left out of it would be lost from the
        // save.
        List<Kayit> Kalemler() => app.Kalemler("sayim", sid).Select(k => new Kayit
        {
            ["urun_id"] = k.Tam("urun_id"), ["sistem_miktar"] = k["sistem_miktar"],
            ["sayilan_miktar"] = k.Ondalik("sayilan_miktar"), ["birim_maliyet"] = k["birim_maliyet"]
        }).ToList();

        var kok = Ui.Dikey(16, hata);
        if (!taslak) kok.Children.Add(Ui.Uyari("Bu sayım onaylanmış; stok farkları işlendi. Yeni sayım için Barkodla sayım ekranına dönün.", "bilgi"));

        // Barkod okutma alanı (yalnızca devam eden sayımda)
        if (taslak && yazabilir)
        {
            var barkod = Ui.Metin("Barkod (terazi barkodu da okunur)", null, "Barkodu okutun");
            var miktar = Ui.Metin("Miktar", null, "boş = 1");
            miktar.Kutu.TextAlignment = TextAlignment.Right;
            void Okut()
            {
                decimal miktarSon = 0;
                Kayit? urun = null;
                if (!Calistir(() =>
                {
                    TaslakOlmali();
                    string kod = barkod.Deger.Trim();
                    decimal? adim = Tr.SayiCoz(miktar.Deger);
                    if (kod.Length == 0) throw new Hata("Barkod okutun ya da yazın.");
                    var bulundu = BarkodBul(app, kod) ?? throw new Hata("«" + kod + "» barkodlu ürün bulunamadı. Ürün kartı yoksa önce ürünü tanımlayın.");
                    // A positive typed quantity wins. Otherwise a scale barcode supplies its own
                    // quantity, and otherwise the quantity is 1. For example, "3" gives 3, and an
                    // empty field with a normal barcode gives 1.
                    miktarSon = adim is > 0 ? adim.Value : bulundu.Terazi is not null ? bulundu.Miktar : 1;
                    var kalemler = Kalemler(); // mevcut kalemler korunur
                    // Appends a new line instead of changing an existing one. A repeated scan of
                    // the same product therefore sends two lines with the same urun_id, and this
                    // code does not merge them.
                    kalemler.Add(new Kayit { ["urun_id"] = bulundu.Urun.Id, ["sayilan_miktar"] = Y(miktarSon) });
                    app.Kaydet("sayim", new Kayit(), sid, kalemler, KaydetSecenek.SessizSecenek);
                    urun = bulundu.Urun;
                }) || urun is null)
                {
                    // After a failed scan the barcode text is selected and focused so the next
                    // scan replaces it.
                    barkod.Kutu.SelectAll();
                    barkod.Kutu.Focus();
                    return;
                }
                KayitIslemleri.Duyur("sayim", 0);
                app.Bildir("basari", urun.Metin("ad") + ": +" + Tr.SayiKisa(miktarSon) + " sayıldı.");
                // Passing `son` makes the redrawn page mark the product just scanned.
                RkArayuz.Git(b, new { sayim = sid, son = urun.Id });
            }
            barkod.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Okut(); } };
            miktar.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Okut(); } };
            // Focus is requested through the dispatcher at Input priority after Loaded, so the
            // field receives focus once layout is done.
            barkod.Loaded += (_, _) => barkod.Dispatcher.BeginInvoke(() => barkod.Kutu.Focus(), DispatcherPriority.Input);
            kok.Children.Add(Ui.Kart(Ui.Dikey(12,
                Ui.Form((barkod, AlanGenisligi.Cok), (miktar, AlanGenisligi.Normal)),
                RkArayuz.Cubuk(Ui.Buton("Ekle", "ana", "ekle", Okut), Ui.Yazi("Aynı ürünü tekrar okutmak miktarı artırır. Rafta ayrı yerlerdeki aynı ürünü ayrı ayrı okutabilirsiniz.", gri: true, boyut: 12)))));
        }

        // Okutulanlar (son okutulan yeşil rozetle)
        var okutulan = new List<object?[]>();
        decimal farkTutariToplam = 0;
        var sayilan = new HashSet<long>();
        foreach (var k in app.Kalemler("sayim", sid))
        {
            long uid = k.Tam("urun_id");
            var u = app.Bul("urun", uid);
            sayilan.Add(uid);
            decimal fark = k.Ondalik("fark");
            // Adds up the stored per-line difference amounts for the table's footer total.
            farkTutariToplam += k.Ondalik("fark_tutar");
            object miktarOge;
            if (taslak && yazabilir)
            {
                var kutu = new TextBox { Text = RkArayuz.SayiMetni(k["sayilan_miktar"]), Width = 90, TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Boş bırakırsanız ürün sayımdan çıkar" };
                void Duzelt()
                {
                    // The text is parsed before the write. The same parsed value then chooses the
                    // success message, so it must stay outside the wrapper.
                    decimal? yeniMiktar = Tr.SayiCoz(kutu.Text);
                    if (!Calistir(() =>
                    {
                        TaslakOlmali();
                        var kalemler = new List<Kayit>();
                        foreach (var h in Kalemler())
                        {
                            if (h.Tam("urun_id") == uid)
                            {
                                // An empty, unparseable or negative entry drops this product's
                                // line. For example, "" or "-2" removes the product, while "5"
                                // sets its count to 5.
                                if (yeniMiktar is null or < 0) continue; // boş = sayımdan çıkar
                                h["sayilan_miktar"] = Y(yeniMiktar.Value);
                            }
                            kalemler.Add(h);
                        }
                        app.Kaydet("sayim", new Kayit(), sid, kalemler, KaydetSecenek.SessizSecenek);
                    })) return;
                    KayitIslemleri.Duyur("sayim", 0);
                    app.Bildir("basari", yeniMiktar is null or < 0 ? "Ürün sayımdan çıkarıldı." : "Sayılan miktar düzeltildi.");
                    RkArayuz.Git(b, new { sayim = sid });
                }
                kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Duzelt(); } };
                var satir = Ui.Yatay(4, kutu, Ui.SimgeButon("kaydet", "Kaydet", Duzelt));
                satir.HorizontalAlignment = HorizontalAlignment.Right;
                miktarOge = satir;
            }
            else miktarOge = Tr.SayiKisa(k["sayilan_miktar"]);
            var ad = u?.Metin("ad") ?? "?";
            // Trimming strips a leading " · " left over when the barcode is empty. For example, no
            // barcode and raf "B-1" gives " · raf B-1", which becomes "raf B-1".
            string alt = (u?.Metin("barkod") ?? "") + (u is not null && !u.Bos("raf_yeri") ? " · raf " + u.Metin("raf_yeri") : "");
            okutulan.Add(new object?[]
            {
                RkArayuz.IkiSatirOge(uid == son ? RkArayuz.Cubuk(Ui.Rozet("son", "yesil"), Ui.Yazi(ad, kalin: false)) : (object)Ui.Yazi(ad, kalin: false), alt.Trim(' ', '·')),
                Tr.SayiKisa(k["sistem_miktar"]), miktarOge,
                Math.Abs(fark) < 0.0005m ? Ui.Rozet("tutuyor", "yesil") : Ui.Rozet((fark > 0 ? "+" : "") + Tr.SayiKisa(fark), fark > 0 ? "mavi" : "kirmizi"),
                Tr.ParaBicim(k["fark_tutar"], "₺")
            });
        }
        kok.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Ürün", false, "*", 200, true), new TabloSutunu("Sistem stoğu", true), new TabloSutunu("Sayılan", true),
            new TabloSutunu("Fark", true), new TabloSutunu("Fark tutarı", true) }, okutulan,
            new object?[] { null, null, null, "Toplam", Tr.ParaBicim(farkTutariToplam, "₺") }, null,
            "Henüz ürün okutulmadı."), "Sayılan ürünler (" + okutulan.Count + ")"));

        // Kapsamda okutulmamış ürünler
        if (taslak && (mevcut.Metin("kapsam") == "kategori" || mevcut.Metin("kapsam") == "raf"))
        {
            // Only category and shelf scopes get this list; a full count has no narrowed product
            // set. The filter matches either the count's category or its shelf text.
            var kosul = new Kosul { ["aktif"] = 1 };
            if (mevcut.Metin("kapsam") == "kategori") kosul["kategori_id"] = mevcut.Tam("kategori_id");
            else kosul["raf_yeri"] = mevcut.Metin("raf_yeri");
            // The counted products are removed first, and then the first 200 by name are shown.
            var eksik = app.Listele("urun", kosul, "ad ASC").Where(u => !sayilan.Contains(u.Id)).Take(200).Select(u => new object?[]
                { u.Metin("ad"), u.Metin("barkod"), Tr.SayiKisa(u["stok_miktari"]) }).ToList();
            kok.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Ürün", false, "*", 0, true), new TabloSutunu("Barkod"), new TabloSutunu("Sistem stoğu", true) }, eksik,
                null, null, "Kapsamdaki tüm ürünler sayıldı."), "Kapsamda olup henüz sayılmayanlar (" + eksik.Count + ")"));
        }

        // Confirmation is offered only for a writable draft that already shows at least one line.
        if (taslak && yazabilir && okutulan.Count > 0)
            kok.Children.Add(RkArayuz.Cubuk(Ui.Buton("Sayımı onayla ve stoğu düzelt", "basari", "onay", () =>
            {
                if (!Ileti.Sor("Sayım onaylanınca farklar stoğa işlenir ve sayım kilitlenir. Devam edilsin mi?", "Sayımı onayla", "Onayla", "Vazgeç")) return;
                if (!Calistir(() =>
                {
                    TaslakOlmali();
                    // The line count is checked again from storage, because the table on screen
                    // may be out of date.
                    if (app.Kalemler("sayim", sid).Count == 0) throw new Hata("Sayımda ürün yok.");
                    // Sends only the status change with a null line list, so the existing lines
                    // are not resubmitted.
                    app.Kaydet("sayim", new Kayit { ["durum"] = "onaylandi" }, sid, null, KaydetSecenek.SessizSecenek);
                })) return;
                // Product data is announced as changed too, because confirmation affects stock.
                KayitIslemleri.Duyur("sayim", 0); KayitIslemleri.Duyur("urun", 0);
                app.Bildir("basari", "Sayım onaylandı; farklar stok hareketi olarak işlendi.");
                Gezgin.Ac("sayim", sid);
            })));

        long kategoriId = mevcut.Tam("kategori_id");
        // The subtitle joins date, scope label, optional shelf and optional category name with " ·
        // ".
        return new SayfaIcerigi(kok, "Barkodla sayım — " + mevcut.Metin("sayim_no"))
        {
            AltBaslik = Tr.TarihBicim(mevcut["tarih"]) + " · " + app.Goster("sayim", "kapsam", mevcut["kapsam"]) +
                        (mevcut.Bos("raf_yeri") ? "" : " · raf " + mevcut.Metin("raf_yeri")) +
                        (kategoriId != 0 ? " · " + app.GorunumAdi("urun_kategori", kategoriId) : ""),
            Aksiyonlar = {
                Ui.Buton("Sayım kaydı", "hayalet", "belge", () => Gezgin.Ac("sayim", sid)),
                Ui.Buton("Tutanak", "hayalet", "yazdir", () => Gezgin.Yazdir("sayim", sid, "sayim-tutanagi")),
                Ui.Buton("Sayımlar", "hayalet", "geri", () => RkArayuz.Git(b, null))
            }
        };
    }

    /// <summary>
    /// Lists up to 20 draft counts, newest first, each with a resume button. If the user may write,
    /// it also adds a form that creates a new empty draft count and opens it.
    /// </summary>
    private static object SayimSecimi(Uygulama app, SayfaBaglami b, bool yazabilir, ContentControl hata, Func<Action, bool> calistir)
    {
        var acik = app.Listele("sayim", new Kosul { ["durum"] = "taslak" }, "tarih DESC", 20);
        // The id is copied into a local for each row so every button's closure opens its own
        // count.
        var satirlar = acik.Select(s => { long sid = s.Id; return new object?[] { RkArayuz.Kalin(s.Metin("sayim_no")), Tr.TarihBicim(s["tarih"]),
                app.Goster("sayim", "kapsam", s["kapsam"]) + (s.Bos("raf_yeri") ? "" : " · " + s.Metin("raf_yeri")) + (s.Bos("kategori_id") ? "" : " · " + app.GorunumAdi("urun_kategori", s.Tam("kategori_id"))),
                Tr.SayiBicim(s["kalem_adedi"], 0), Ui.Buton("Devam et", "ana", "ara", () => RkArayuz.Git(b, new { sayim = sid })) }; }).ToList();
        var kok = Ui.Dikey(16, hata, Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Sayım"), new TabloSutunu("Tarih"),
                new TabloSutunu("Kapsam", false, "*", 0, true), new TabloSutunu("Sayılan ürün", true), new TabloSutunu("") },
            satirlar, null,
            i => RkArayuz.Git(b, new { sayim = acik[i].Id }), "Devam eden sayım yok."), "Devam eden sayımlar"));
        if (yazabilir)
        {
            var kapsam = Ui.Secim("Kapsam", new[] { new SecimOgesi("tam", "Tam sayım"), new SecimOgesi("kategori", "Kategori"), new SecimOgesi("raf", "Raf") }, "raf");
            var kategori = Ui.Secim("Kategori (kategori sayımında)", app.Listele("urun_kategori", new Kosul(), "sira ASC, ad ASC", 200).Select(k => new SecimOgesi(k.Id.ToString(Inv), k.Metin("ad"))), null, "—");
            var raf = Ui.Metin("Raf (raf sayımında)", null, "ör. B-1");
            kok.Children.Add(Ui.Kart(Ui.Dikey(12, Ui.Form((kapsam, AlanGenisligi.Normal), (kategori, AlanGenisligi.Normal), (raf, AlanGenisligi.Normal)),
                RkArayuz.Cubuk(Ui.Buton("Sayımı başlat", "ana", "ekle", () =>
                {
                    long yeni = 0;
                    if (!calistir(() =>
                    {
                        // Any unexpected selector value falls back to a full count.
                        string kap = kapsam.SeciliDeger is "tam" or "kategori" or "raf" ? kapsam.SeciliDeger : "tam";
                        yeni = app.Kaydet("sayim", new Kayit
                        {
                            ["tarih"] = Tr.Bugun(), ["kapsam"] = kap,
                            ["kategori_id"] = Cevir.SayisalMi(kategori.SeciliDeger) && Cevir.Tam(kategori.SeciliDeger) != 0 ? Cevir.Tam(kategori.SeciliDeger) : null,
                            ["raf_yeri"] = BosaNull(raf.Deger), ["sayan"] = KullaniciId(app), ["durum"] = "taslak"
                        }, null, new List<Kayit>(), KaydetSecenek.SessizSecenek);
                    })) return;
                    KayitIslemleri.Duyur("sayim", 0); app.Bildir("basari", "Sayım başlatıldı. Barkodları okutun.");
                    // Navigates with the id returned by the save, so the new draft opens ready for
                    // scanning.
                    RkArayuz.Git(b, new { sayim = yeni });
                }))), "Yeni sayım başlat"));
        }
        return new SayfaIcerigi(kok) { Aksiyonlar = { Ui.Buton("Tüm sayımlar", "hayalet", "liste", () => Gezgin.Liste("sayim")) } };
    }
}

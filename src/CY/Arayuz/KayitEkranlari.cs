using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The screens every entity gets from its definition (<see cref="VarlikTanimi"/>): a list, a record
/// page and a new-record / edit form. Saves and deletes go through Uygulama, so every rule runs.
/// </summary>
public static class KayitEkranlari
{
    private const int EnCok = 500;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- list ----

    public static SayfaIcerigi Liste(Uygulama app, string varlik)
    {
        var v = Okunur(app, varlik);
        var alanlar = Sutunlar(v, null);
        var adlar = new Dictionary<(string, long), string>();
        // Display texts are built once; the elements are made anew at each filter, as an element has one parent.
        var satirlar = app.Listele(varlik, null, null, EnCok)
            .Select(k => (Kayit: k, Ton: app.Davranis.Renk(varlik, k, app), Metinler: alanlar.Select(a => Metin(app, v, a, k, adlar)).ToList())).ToList();
        var govde = new ContentControl { Focusable = false };
        var filtre = Ui.Metin(null, null, "Ara…");
        filtre.Width = 320;
        filtre.HorizontalAlignment = HorizontalAlignment.Left;
        var sutunlar = alanlar.Select(a => new TabloSutunu(a.Etiket, Sayisal(a))).Prepend(new TabloSutunu("")).ToList();
        void Ciz()
        {
            var aranan = filtre.Deger.Trim();
            var gorunen = satirlar.Where(s => aranan.Length == 0 || s.Metinler.Any(m => m.Contains(aranan, StringComparison.CurrentCultureIgnoreCase))).ToList();
            var hucreler = gorunen.Select(s => alanlar.Select((a, i) => Oge(a, s.Kayit, s.Metinler[i])).Prepend(Nokta(s.Ton)).ToList());
            govde.Content = Ui.Kart(Ui.Tablo(sutunlar, hucreler, null, i => Gezgin.Ac(varlik, gorunen[i].Kayit.Id)));
        }
        filtre.Kutu.TextChanged += (_, _) => Ciz();
        Ciz();
        var sayfa = new SayfaIcerigi(Ui.Dikey(12, filtre, govde), v.Cogul)
        {
            AltBaslik = satirlar.Count >= EnCok ? "İlk " + EnCok + " kayıt gösteriliyor" : satirlar.Count + " kayıt",
        };
        if (app.Kimlik.Izin(varlik, "yaz"))
            sayfa.Aksiyonlar.Add(Ui.Buton("Yeni " + Kucuk(v.Tekil), "ana", "ekle", () =>
            {
                if (Gezgin.YeniKayit(varlik) is long id) Gezgin.Ac(varlik, id);
            }));
        return sayfa;
    }

    // ---- record page ----

    public static SayfaIcerigi Kayit(Uygulama app, string varlik, long id, Action yenile)
    {
        var v = Okunur(app, varlik);
        var d = app.Davranis;
        var k = app.Bul(varlik, id) ?? throw new Hata(v.Tekil + " bulunamadı.");
        var adlar = new Dictionary<(string, long), string>();
        var hata = new ContentControl { Focusable = false };
        var alanlar = v.Alanlar.Where(a => a.Tur != "sifre").Select(a => new KeyValuePair<string, object?>(a.Etiket, Oge(a, k, Metin(app, v, a, k, adlar), true)));
        var y = Ui.Dikey(16, hata, Ui.Kart(Ui.TanimListesi(alanlar, 3)));
        if (v.KalemTablosu is { } kt)
        {
            var kv = app.Varlik(kt);
            var kalemSutunlari = Sutunlar(kv, v.KalemAnahtari);
            var kalemler = app.Kalemler(varlik, id).Select(kalem => kalemSutunlari.Select(a => Oge(a, kalem, Metin(app, kv, a, kalem, adlar), true)).ToList());
            y.Children.Add(Ui.Kart(Ui.Tablo(kalemSutunlari.Select(a => new TabloSutunu(a.Etiket, Sayisal(a))), kalemler, null, null, "Kalem yok."), kv.Cogul));
        }
        // A failing section shows its error in its place; the record stays readable.
        foreach (var ek in app.Davranis.EkranKayitlari().DetayEkler.GetValueOrDefault(varlik) ?? new())
            if (AnaPencere.Guvenli(() => (object?)ek(k, app) ?? "") is UIElement bolum) y.Children.Add(Ui.Kart(bolum));

        var sayfa = new SayfaIcerigi(y, v.Tekil + " · " + app.GorunumAdi(varlik, id));
        // Record actions by slot; a slot's condition decides whether its button works.
        for (var i = 0; i < v.Islemler.Count; i++)
        {
            var islem = v.Islemler[i];
            var b = Ui.Buton(islem.Etiket, "ikincil", islem.Simge, () => Gezgin.Sayfa(islem.Sayfa, islem.Parametreler(k)));
            b.IsEnabled = d.IslemAcik(varlik, i, k, app);
            sayfa.Aksiyonlar.Add(b);
        }
        foreach (var (kod, ad) in v.Belgeler.Where(b => d.BelgeAcik(b.Kod, k, app)))
            sayfa.Aksiyonlar.Add(Ui.Buton(ad, "ikincil", "yazdir", () => Gezgin.Yazdir(varlik, id, kod)));
        if (!app.Kimlik.Izin(varlik, "yaz")) return sayfa;
        sayfa.Aksiyonlar.Add(Ui.Buton("Düzenle", "ikincil", "duzenle", () =>
        {
            if (Form(app, varlik, k) != null) yenile();
        }));
        sayfa.Aksiyonlar.Add(Ui.Buton("Sil", "tehlike", "sil", () =>
        {
            if (!Ileti.Sor(v.Tekil + " silinecek: " + app.GorunumAdi(varlik, id) + ". Emin misiniz?", "Kaydı sil", "Sil", "Vazgeç")) return;
            try
            {
                app.Sil(varlik, id);
                Gezgin.Liste(varlik);
            }
            catch (Hata e)
            {
                hata.Content = Ui.Uyari(e.Message, "hata");
            }
        }));
        return sayfa;
    }

    // ---- form ----

    /// <summary>
    /// A modal form for a new record (<paramref name="eski"/> null) or an edit; the saved id, or null
    /// when cancelled. A rule's refusal is shown in the form and the entries stay.
    /// </summary>
    public static long? Form(Uygulama app, string varlik, Kayit? eski)
    {
        var v = app.Varlik(varlik);
        var okuyucular = new List<Func<Kayit, string?>>();
        var alanlar = new List<(UIElement, AlanGenisligi)>();
        // The auto number is filled on save; virtual fields and those the rules compute are left out.
        foreach (var a in v.Alanlar.Where(a => a.Saklanir && a.Ad != v.Numara?.Alan && !v.Hesaplanan.Contains(a.Ad)))
        {
            var (oge, oku) = Alan(app, v, a, eski == null ? Baslangic(v, a) : eski[a.Ad]);
            alanlar.Add((oge, a.Tur is "uzun" or "coklu" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
            okuyucular.Add(oku);
        }
        var satirlar = v.KalemTablosu != null ? Satirlar(app, v, eski) : default;
        var sahip = Application.Current?.MainWindow is { IsVisible: true } w ? w : null;
        var pencere = new Window
        {
            Title = eski == null ? "Yeni " + Kucuk(v.Tekil) : v.Tekil + " · " + app.GorunumAdi(varlik, eski.Id),
            Width = 760, SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height * 0.9, ShowInTaskbar = false,
            Owner = sahip, WindowStartupLocation = sahip != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        pencere.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        var hata = new ContentControl { Focusable = false, Margin = new Thickness(20, 16, 20, 0) };
        long? sonuc = null;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            var k = new Kayit();
            var hatalar = okuyucular.Select(o => o(k)).OfType<string>().ToList();
            var kalemler = satirlar.Oku?.Invoke(hatalar);
            if (hatalar.Count > 0)
            {
                hata.Content = Ui.Uyari(string.Join(" ", hatalar), "hata");
                return;
            }
            // A new record leaves empty fields out, so the defaults of the definition apply.
            if (eski == null)
                foreach (var bos in k.Where(p => p.Value == null).Select(p => p.Key).ToList()) k.Remove(bos);
            try
            {
                sonuc = app.Kaydet(varlik, k, eski?.Id, kalemler);
                pencere.Close();
            }
            catch (Hata e)
            {
                hata.Content = Ui.Uyari(e.Message, "hata");
            }
        });
        var vazgec = Ui.Buton("Vazgeç", "ikincil", null, pencere.Close);
        vazgec.IsCancel = true;
        var dugmeler = Ui.Yatay(8, kaydet, vazgec);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        dugmeler.Margin = new Thickness(20, 12, 20, 16);
        DockPanel.SetDock(hata, Dock.Top);
        DockPanel.SetDock(dugmeler, Dock.Bottom);
        var kaydir = new ScrollViewer { Content = Ui.Dikey(20, Ui.Form(alanlar.ToArray()), satirlar.Oge), Padding = new Thickness(20, 16, 20, 4), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        pencere.Content = new DockPanel { Children = { hata, dugmeler, kaydir } };
        pencere.ShowDialog();
        return sonuc;
    }

    /// <summary>
    /// The lines of an entity with a line table: a row per line with the line entity's own fields
    /// (not the parent key, not what the rules compute), read like the header. The reader returns
    /// null when an edit left the lines as they were, so a header-only edit sends none.
    /// </summary>
    private static (UIElement Oge, Func<List<string>, List<Kayit>?> Oku) Satirlar(Uygulama app, VarlikTanimi v, Kayit? eski)
    {
        var kv = app.Varlik(v.KalemTablosu!);
        var alanlar = kv.Alanlar.Where(a => a.Saklanir && a.Ad != v.KalemAnahtari && !kv.Hesaplanan.Contains(a.Ad)).ToList();
        var satirlar = new List<(Kayit Kaynak, Kayit Ilk, List<Func<Kayit, string?>> Okuyucular)>();
        var liste = new StackPanel();
        var silindi = false;
        void Ekle(Kayit kaynak)
        {
            var okuyucular = new List<Func<Kayit, string?>>();
            var sira = new WrapPanel();
            foreach (var a in alanlar)
            {
                var (oge, oku) = Alan(app, kv, a, kaynak.Id > 0 ? kaynak[a.Ad] : Baslangic(kv, a));
                sira.Children.Add(new Border { Child = oge, Width = 160, Margin = new Thickness(0, 0, 10, 8) });
                okuyucular.Add(oku);
            }
            // What the row holds before any edit, to tell a changed row from an untouched one.
            var ilk = new Kayit();
            okuyucular.ForEach(o => o(ilk));
            var satir = (kaynak, ilk, okuyucular);
            var cerceve = new Border { Child = sira, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 8, 0, 0) };
            cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var kaldir = Ui.SimgeButon("sil", "Satırı kaldır", () =>
            {
                satirlar.Remove(satir);
                liste.Children.Remove(cerceve);
                silindi |= kaynak.Id > 0;
            });
            kaldir.VerticalAlignment = VerticalAlignment.Center;
            sira.Children.Add(kaldir);
            satirlar.Add(satir);
            liste.Children.Add(cerceve);
        }
        // A new record starts with one empty row, an edit with its stored lines.
        foreach (var k in eski == null ? new List<Kayit> { new() } : app.Kalemler(v.Ad, eski.Id)) Ekle(k);
        var oge = Ui.Dikey(8, Ui.Baslik(kv.Cogul, 3), liste, Ui.Buton("Satır ekle", "ikincil", "ekle", () => Ekle(new Kayit())));
        return (oge, hatalar =>
        {
            var okunan = new List<Kayit>();
            var degisti = silindi;
            for (var i = 0; i < satirlar.Count; i++)
            {
                var (kaynak, ilk, okuyucular) = satirlar[i];
                var k = kaynak.Kopya();
                hatalar.AddRange(okuyucular.Select(o => o(k)).OfType<string>().Select(h => (i + 1) + ". satır: " + h));
                var farkli = ilk.Any(p => !Equals(p.Value, k[p.Key]));
                degisti |= farkli;
                // An untouched new row is no line.
                if (farkli || kaynak.Id > 0) okunan.Add(k);
            }
            return eski == null || degisti ? okunan : null;
        });
    }

    // One control per field type, with a reader that writes the value (or returns what is wrong).
    private static (UIElement Oge, Func<Kayit, string?> Oku) Alan(Uygulama app, VarlikTanimi v, AlanTanimi a, object? d)
    {
        switch (a.Tur)
        {
            case "bool":
                var onay = Ui.OnayKutusu(a.Etiket, Cevir.Bool(d));
                onay.VerticalAlignment = VerticalAlignment.Bottom;
                return (onay, k => Yaz(k, a, onay.Deger ? 1L : 0L));
            case "secim":
                var secim = Ui.Secim(a.Etiket, Secenekler(a, Cevir.MetinVeyaNull(d)), Cevir.MetinVeyaNull(d), a.Zorunlu ? null : "—");
                return (secim, k => Yaz(k, a, secim.SeciliDeger));
            case "coklu":
                var secili = Cevir.Metin(d).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                var kutular = Secenekler(a, null).Select(s => (s.Deger, Kutu: Ui.OnayKutusu(s.Etiket, secili.Contains(s.Deger!)))).ToList();
                var sira = new WrapPanel();
                foreach (var s in kutular)
                {
                    s.Kutu.Margin = new Thickness(0, 0, 14, 4);
                    sira.Children.Add(s.Kutu);
                }
                var etiket = new TextBlock { Text = a.Etiket, Margin = new Thickness(0, 0, 0, 5) };
                etiket.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
                return (Ui.Dikey(0, etiket, sira), k => Yaz(k, a, string.Join(",", kutular.Where(s => s.Kutu.Deger).Select(s => s.Deger)) is { Length: > 0 } m ? m : null));
            case "ref":
                var rv = app.Varlik(a.Ref!);
                // Straight from the table: the references need names only, not the virtual fields of every row.
                var ogeler = app.Db.Satirlar("SELECT * FROM `" + rv.Ad + "` ORDER BY " + rv.Sira + " LIMIT 2000")
                    .Select(r => new SecimOgesi(r.Id.ToString(Inv), Uygulama.GorunumAdi(rv, r))).ToList();
                // The stored reference stays choosable even beyond the limit, so an edit does not drop it.
                if (Cevir.TamVeyaNull(d) is { } refId && !ogeler.Any(o => o.Deger == refId.ToString(Inv)))
                    ogeler.Add(new SecimOgesi(refId.ToString(Inv), app.GorunumAdi(rv.Ad, refId)));
                var arama = Ui.AramaliSecim(a.Etiket, ogeler, Cevir.TamVeyaNull(d)?.ToString(Inv), "Ara…", a.Zorunlu);
                return (arama, k => Yaz(k, a, arama.SeciliDeger is { } id ? long.Parse(id, Inv) : null));
            case "tarih":
            case "tarihsaat":
                var eskiTarih = Cevir.Tarih(d);
                var tarih = Ui.Tarih(a.Etiket, eskiTarih);
                return (tarih, k =>
                {
                    if (tarih.Deger is not { } t) return Yaz(k, a, null);
                    // A date-time keeps its stored time of day; a new one takes the current time.
                    var saat = eskiTarih is { } e && Cevir.Metin(d).Length > 10 ? e.TimeOfDay : Saat.Simdi.TimeOfDay;
                    return Yaz(k, a, a.Tur == "tarih" ? t.ToString("yyyy-MM-dd", Inv) : (t.Date + saat).ToString("yyyy-MM-dd HH:mm:ss", Inv));
                });
            case "sifre":
                var sifre = Ui.Sifre(a.Etiket + (d == null ? "" : " (boş: değişmez)"));
                return (sifre, k => sifre.Deger.Length > 0 ? Yaz(k, a, sifre.Deger) : null);
            case "tam":
            case "ondalik":
            case "para":
            case "miktar":
                // No thousands separators: "1.234" would read back as a decimal point.
                var sayi = Ui.Metin(a.Etiket + (a.Tur == "para" ? " (₺)" : ""),
                    Cevir.NullVeyaBos(d) ? null : a.Tur == "tam" ? Cevir.Tam(d).ToString(Inv) : Cevir.Ondalik(d).ToString("G29", Inv).Replace('.', ','), null, a.Zorunlu);
                return (sayi, k =>
                {
                    var s = sayi.Deger.Trim();
                    if (s.Length == 0) return Yaz(k, a, null);
                    if (Tr.SayiCoz(s) is not { } n) return a.Etiket + ": sayı okunamadı.";
                    if (a.Tur != "tam") return Yaz(k, a, n);
                    return n == Math.Round(n) ? Yaz(k, a, (long)n) : a.Etiket + ": tam sayı olmalı.";
                });
            default:
                var metin = a.Tur == "uzun" ? Ui.UzunMetin(a.Etiket, Cevir.MetinVeyaNull(d)) : Ui.Metin(a.Etiket, Cevir.MetinVeyaNull(d), null, a.Zorunlu);
                return (metin, k => Yaz(k, a, metin.Deger.Trim() is { Length: > 0 } m ? m : null));
        }
    }

    private static string? Yaz(Kayit k, AlanTanimi a, object? deger)
    {
        k[a.Ad] = deger;
        return null;
    }

    // Defaults of a new record: the definition's, today for a required date, now for the record's first date-time.
    private static object? Baslangic(VarlikTanimi v, AlanTanimi a) => a.Varsayilan ?? a.Tur switch
    {
        "tarih" when a.Zorunlu => Tr.Bugun(),
        "tarihsaat" when v.Alanlar.First(x => x.Tur == "tarihsaat") == a => Tr.Simdi(),
        _ => null,
    };

    // ---- shared ----

    private static VarlikTanimi Okunur(Uygulama app, string varlik) =>
        app.Kimlik.Izin(varlik, "oku") ? app.Varlik(varlik) : throw new Hata("Bu kayıtları görme yetkiniz yok.");

    // The entity's list columns, or its first plain fields; virtual fields always join.
    private static List<AlanTanimi> Sutunlar(VarlikTanimi v, string? haric)
    {
        var alanlar = v.Liste?.Select(v.Alan).OfType<AlanTanimi>().ToList()
            ?? v.Alanlar.Where(a => a.Saklanir && a.Ad != haric && a.Tur is not ("uzun" or "sifre" or "coklu")).Take(7).ToList();
        return alanlar.Concat(v.Alanlar.Where(a => !a.Saklanir && !alanlar.Contains(a))).ToList();
    }

    // Lower case with the Turkish dotted and dotless i, independent of the machine's culture data.
    private static string Kucuk(string metin) => metin.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    private static bool Sayisal(AlanTanimi a) => a.Tur is "tam" or "ondalik" or "para" or "miktar" or "sanal";

    // The field's choices; a stored value outside them is kept as a choice of its own.
    private static List<SecimOgesi> Secenekler(AlanTanimi a, string? deger)
    {
        var liste = (a.Secenekler ?? new Dictionary<string, string>()).Select(p => new SecimOgesi(p.Key, p.Value, a.Renkler?.GetValueOrDefault(p.Key))).ToList();
        if (deger != null && liste.All(o => o.Deger != deger)) liste.Add(new SecimOgesi(deger, deger));
        return liste;
    }

    /// <summary>A field's value as shown: choice labels, reference names, Turkish numbers and dates.</summary>
    private static string Metin(Uygulama app, VarlikTanimi v, AlanTanimi a, Kayit k, Dictionary<(string, long), string> adlar)
    {
        var d = k[a.Ad];
        if (Cevir.NullVeyaBos(d)) return string.Empty;
        switch (a.Tur)
        {
            case "secim" or "coklu": return app.Goster(v.Ad, a.Ad, d);
            case "ref":
                var anahtar = (a.Ref!, Cevir.Tam(d));
                if (!adlar.TryGetValue(anahtar, out var ad)) adlar[anahtar] = ad = app.GorunumAdi(anahtar.Item1, anahtar.Item2);
                return ad;
            case "para": return Tr.ParaBicim(d);
            case "ondalik" or "miktar": return Tr.SayiKisa(d);
            case "tarih": return Tr.TarihBicim(d);
            case "tarihsaat": return Tr.TarihSaatBicim(d);
            case "bool": return Cevir.Bool(d) ? "Evet" : "Hayır";
            case "sanal" when d is decimal or double: return Tr.SayiKisa(d, 2);
            default: return Cevir.Metin(d);
        }
    }

    // A cell: a toned choice as a badge, a reference as a link on record pages, else the text.
    private static object? Oge(AlanTanimi a, Kayit k, string metin, bool bag = false)
    {
        if (metin.Length == 0) return null;
        if (a.Tur == "secim" && a.Renkler?.GetValueOrDefault(k.Metin(a.Ad)) is { } ton) return Ui.Rozet(metin, ton, true);
        var id = k.Tam(a.Ad);
        if (!bag || a.Tur != "ref" || id <= 0) return metin;
        var b = Ui.Baglanti(metin, () => Gezgin.Ac(a.Ref!, id));
        b.Padding = new Thickness(0);
        return b;
    }

    // The row tone as a dot before the row.
    private static UIElement? Nokta(string? ton)
    {
        if (ton == null) return null;
        var n = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
        n.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(ton));
        return n;
    }
}

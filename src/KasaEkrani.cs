/*
 * Runs a point-of-sale screen. Scanned or typed input is matched against an in-memory catalogue
 * and turned into cart lines. The cart is redrawn with its totals and VAT, the payment fields are
 * filled and checked, and the result goes to Rk.KasaSatisi, which either completes the sale or
 * parks the cart. The shared state is the cart list, _odemeModu and the _guncelleniyor flag. Ciz
 * recomputes _toplamTutar and then calls OdemeGuncelle and Uyarilar, so every cart change has to
 * end in Ciz to keep the totals and payment fields consistent. After a save, register opening,
 * parked-cart action or refund lookup, the screen navigates through RkArayuz.Git with route values
 * rather than updating itself in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace RafKasaMarket;

/// <summary>POS satış ekranı: barkod/ad okutma, sepet, ödeme, beklet/temizle/iade.</summary>
public sealed class KasaEkrani : UserControl
{
    /// <summary>
    /// Invariant culture keeps customer id strings and the HH:mm and yyyyMM formats independent of
    /// the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Uygulama _app;
    private readonly SayfaBaglami _b;
    private readonly List<KatalogUrunu> _urunler;
    /// <summary>
    /// Barcode index filled once in the constructor from primary and extra barcodes. Ordinal
    /// comparison means a lookup matches only the exact scanned characters.
    /// </summary>
    private readonly Dictionary<string, KatalogUrunu> _harita = new(StringComparer.Ordinal);
    /// <summary>
    /// PLU index, read only by TeraziCoz to resolve scale barcodes to products.
    /// </summary>
    private readonly Dictionary<long, KatalogUrunu> _plu = new();
    /// <summary>
    /// The caller passes this list in and it is changed in place by Ekle, Okut, SatirSil, Temizle
    /// and the row editors in Ciz.
    /// </summary>
    private readonly List<SepetSatiri> _sepet;
    /// <summary>
    /// Lines removed by SatirSil or Temizle collect here, and a copy is sent as Silinen with every
    /// Gonder call, both completing and parking.
    /// </summary>
    private readonly List<Rk.SilinenSatir> _silinen = new();
    /// <summary>
    /// Non-zero when a parked cart was recalled. Gonder passes it as SatisId, and Olustur shows a
    /// notice that the same receipt number will be kept.
    /// </summary>
    private readonly long _satisId;
    private readonly Dictionary<long, Kayit> _musteriler = new();
    /// <summary>
    /// _sktEngel defaults to true, so a product whose earliest batch has an expired SKT is blocked
    /// unless the setting is turned off.
    /// </summary>
    private readonly bool _yetkili, _okcZorunlu, _sktEngel;
    private readonly decimal _faturaSiniri;
    /// <summary>
    /// Two-digit prefix lists for weight-encoded and price-encoded scale barcodes, used by
    /// TeraziCoz and listed in the shortcut help.
    /// </summary>
    private readonly (List<string> Agirlik, List<string> Fiyat) _onekler;
    /// <summary>
    /// HH:mm bounds of the alcohol sales ban, compared as strings in AlkolYasak. The defaults 22:00
    /// and 06:00 form a window that crosses midnight.
    /// </summary>
    private readonly string _alkolBas, _alkolBit;
    /// <summary>
    /// Holds one button per product when a name search matches several. Okut clears it at the start
    /// of every scan.
    /// </summary>
    private readonly WrapPanel _sonuc = new();
    private readonly Border _mesaj = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Visibility = Visibility.Collapsed };
    private readonly TextBlock _mesajYazi = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
    private readonly ContentControl _tablo = new() { Focusable = false };
    private readonly TextBlock _toplam = new() { FontSize = 34, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right };
    private readonly TextBlock _ozet = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right, FontSize = 12 };
    private readonly TextBlock _musteriBilgi = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _paraUstu = new() { FontSize = 18, FontWeight = FontWeights.SemiBold };
    private readonly ContentControl _uyarilar = new() { Focusable = false };
    private readonly ContentControl _hata = RkArayuz.HataAlani();
    private readonly MetinAlani _barkod, _fisIndirimi, _okc, _nakit, _kart, _veresiye, _alinan, _iadeFis;
    private readonly AramaliSecimAlani _musteri;
    private readonly SifreAlani _onaySifre;
    /// <summary>
    /// Hides non-error messages after six seconds. Each new message stops the previous timer, and
    /// Unloaded stops it too.
    /// </summary>
    private DispatcherTimer? _mesajZamani;
    /// <summary>
    /// Net payable, gross minus the clamped receipt discount. Only Ciz writes it, and payment
    /// filling, change and validation read it.
    /// </summary>
    private decimal _toplamTutar;
    /// <summary>
    /// null, "nakit", "kart", "veresiye" or "karma". Odeme sets it, typing in a payment field
    /// forces "karma", and Temizle resets it to null.
    /// </summary>
    private string? _odemeModu;
    /// <summary>
    /// True while code itself writes payment fields, so the TextChanged handler added in OdemeAlani
    /// does not mistake those writes for manual entry.
    /// </summary>
    private bool _guncelleniyor;

    /// <summary>
    /// Reads settings, indexes the catalogue, loads customers, builds the layout, wires the
    /// keyboard handlers and draws once, so a recalled cart shows its totals right away.
    /// </summary>
    public KasaEkrani(Uygulama app, SayfaBaglami b, List<KatalogUrunu> katalog, List<SepetSatiri> sepet, long satisId,
        long? secMusteri, string fisIndirimi, long sonId)
    {
        _app = app;
        _b = b;
        _urunler = katalog;
        _sepet = sepet;
        _satisId = satisId;
        // Every setting is read once into readonly fields, so a changed setting applies only when
        // the screen is built again.
        _yetkili = Rk.Yetkili(app);
        _okcZorunlu = app.SektorAyarBool("okc_fis_zorunlu");
        _sktEngel = app.SektorAyarBool("skt_satis_engeli", true);
        _faturaSiniri = app.SektorAyarOndalik("fatura_siniri", 9900m);
        _onekler = Rk.TeraziOnekleri(app);
        _alkolBas = app.SektorAyarMetin("alkol_yasak_bas", "22:00");
        _alkolBit = app.SektorAyarMetin("alkol_yasak_bit", "06:00");
        foreach (var u in _urunler)
        {
            // A primary barcode overwrites any earlier entry. If two products share one, the
            // product later in catalogue order wins.
            if (u.Barkod != null) _harita[u.Barkod] = u;
            // Extra barcodes only claim keys that are still free, but a primary barcode of a later
            // product can still overwrite them.
            foreach (var ek in u.EkBarkodlar) _harita.TryAdd(ek, u);
            // When two products share a PLU, the later one in catalogue order is the one found.
            if (u.Plu is { } p) _plu[p] = u;
        }

        _barkod = Metin(null, null, "Barkod okutun ya da ürün adı yazın  ·  3*barkod = 3 adet  ·  *2 = son satır 2");
        _barkod.Kutu.FontSize = 18;
        _barkod.Kutu.Padding = new Thickness(10, 8, 10, 8);
        _barkod.Kutu.PreviewKeyDown += BarkodTusu;
        var adaylar = new List<SecimOgesi> { new(null, "Müşteri yok (perakende)") };
        // Loads up to 3000 customers whose status is not "kapali", sorted by name. _musteriler
        // keeps them for the limit, veresiye and invoice checks.
        foreach (var m in app.Listele("musteri", new Kosul { ["durum !="] = "kapali" }, "ad_soyad ASC", 3000))
        {
            _musteriler[m.Id] = m;
            // The id is stored as an invariant string, which SeciliMusteri turns back into a
            // number. Status "aktif" gets no colour, "takipte" orange, and any other status red.
            adaylar.Add(new SecimOgesi(m.Id.ToString(Inv),
                m.Metin("ad_soyad") + (m.Bos("telefon") ? "" : " · " + Tr.TelefonBicim(m.Metin("telefon"))),
                m.Metin("durum") == "aktif" ? null : m.Metin("durum") == "takipte" ? "turuncu" : "kirmizi"));
        }

        // Preselects secMusteri when given. Every change refreshes the balance and limit line and
        // the invoice-limit warning.
        _musteri = AramaliSecim("Müşteri (veresiye / fatura)  ·  F2", adaylar, secMusteri?.ToString(Inv));
        _musteri.Degisti += (_, _) => { LimitKontrol(); Uyarilar(); };
        _fisIndirimi = Metin("Fiş indirimi ₺", fisIndirimi);
        // The receipt discount takes effect only when its box loses focus, through a full Ciz.
        _fisIndirimi.Kutu.LostFocus += (_, _) => Ciz();
        _okc = Metin("ÖKC fiş no", null, null, _okcZorunlu);
        _nakit = OdemeAlani("Nakit");
        _alinan = Metin("Müşteriden alınan");
        // Change due follows every keystroke in the received-cash box.
        _alinan.Kutu.TextChanged += (_, _) => ParaUstu();
        // Enter in the received-cash box runs the same completion path as the complete button.
        _alinan.Kutu.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Gonder("tamamla"); } };
        _kart = OdemeAlani("Kart");
        _veresiye = OdemeAlani("Veresiye");
        _onaySifre = Sifre("Patron şifresi (limit aşımı onayı)");
        // Stays hidden until LimitKontrol finds a credit-limit excess. Gonder sends its text only
        // while it is visible.
        _onaySifre.Visibility = Visibility.Collapsed;
        _onaySifre.Kutu.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Gonder("tamamla"); } };
        // The placeholder shows an example receipt number built from the current year and month.
        _iadeFis = Metin(null, null, "Fiş no (ör. S-" + Saat.Bugun.ToString("yyyyMM", Inv) + "-00012)");
        _iadeFis.Kutu.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; IadeAc(); } };
        _toplam.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _ozet.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _musteriBilgi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _paraUstu.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _mesaj.Child = _mesajYazi;
        Content = Olustur(sonId);
        PreviewKeyDown += GenelTus;
        PreviewTextInput += YaziGirisi;
        // Focus is requested at Input priority after Loaded, so the barcode box gets it once the
        // control is in the visual tree.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => _barkod.Kutu.Focus(), DispatcherPriority.Input);
        // Stops a pending hide timer so it does not tick after the control has left the screen.
        Unloaded += (_, _) => _mesajZamani?.Stop();
        // The first draw fills the table, totals, payment fields and warnings from the cart that
        // was passed in.
        Ciz();
    }

    /// <summary>Satıştaki ürün kataloğunu, SKT takibindeki ürünlerde en erken SKT'li partiyle birlikte yükler.</summary>
    public static List<KatalogUrunu> KatalogYukle(Uygulama app)
    {
        // Reads sellable products and, for products under SKT tracking, their earliest stocked
        // batch. Each row becomes an immutable KatalogUrunu used for lookups in this screen.
        var bugun = Tr.Bugun();
        var parti = new Dictionary<long, Kayit>();
        foreach (var p in app.Db.Satirlar("SELECT `urun_id`, `skt`, `tarih_tipi`, `durum`, `indirimli_fiyat` FROM `parti_skt` "
                                          + "WHERE `kalan_miktar` > 0 AND `durum` IN ('satista','indirimde') ORDER BY `urun_id`, `skt` ASC, `id` ASC"))
            parti.TryAdd(p.Tam("urun_id"), p); // ürün başına en erken SKT'li parti
        var katalog = new List<KatalogUrunu>();
        foreach (var u in app.Db.Satirlar("SELECT u.`id`, u.`ad`, u.`marka`, u.`barkod`, u.`ek_barkodlar`, u.`satis_fiyati`, "
                                          + "u.`kdv_orani`, u.`satis_birimi`, u.`terazi_urunu`, u.`plu_kodu`, u.`stok_miktari`, "
                                          + "u.`sik_satilan`, u.`skt_takibi`, k.`alkol_mu`, k.`tutun_mu`, k.`skt_takibi` AS kat_skt "
                                          + "FROM `urun` u LEFT JOIN `urun_kategori` k ON k.`id` = u.`kategori_id` "
                                          + "WHERE u.`aktif` = 1 ORDER BY u.`ad`"))
        {
            // A batch is attached only when the product or its category has SKT tracking. For any
            // other product, expiry and batch discounts are ignored.
            var p = u.Bool("skt_takibi") || u.Bool("kat_skt") ? parti.GetValueOrDefault(u.Id) : null;
            katalog.Add(new KatalogUrunu(
                u.Id, u.Metin("ad"), Rk.AdNormal(u.Metin("ad") + " " + u.Metin("marka")),
                u.MetinVeyaNull("barkod") is { Length: > 0 } bk ? bk : null,
                Rk.EkBarkodlar(u.Metin("ek_barkodlar")),
                Rk.Y(u.Ondalik("satis_fiyati"), 2), u.Ondalik("kdv_orani"),
                u.Metin("satis_birimi") is { Length: > 0 } bi ? bi : "adet",
                u.Bool("terazi_urunu"), u.Tam("plu_kodu") == 0 ? null : u.Tam("plu_kodu"),
                u.Bool("alkol_mu"), u.Bool("tutun_mu"),
                p != null && Rk.Kiyasla(p.Metin("skt"), bugun) < 0 ? p.Metin("tarih_tipi") : null,
                p == null ? null : Tr.TarihBicim(p["skt"]),
                p != null && p.Metin("durum") == "indirimde" && p.Ondalik("indirimli_fiyat") > 0 ? p.Ondalik("indirimli_fiyat") : null,
                u.Ondalik("stok_miktari"), u.Bool("sik_satilan")));
        }

        return katalog;
    }

    /// <summary>
    /// Creates a right-aligned payment box. Any manual typing in it switches the screen to mixed
    /// payment, so OdemeGuncelle stops overwriting amounts the cashier is entering.
    /// </summary>
    private MetinAlani OdemeAlani(string etiket)
    {
        var a = Metin(etiket);
        a.Kutu.TextAlignment = TextAlignment.Right;
        a.Kutu.TextChanged += (_, _) =>
        {
            if (_guncelleniyor) return;
            _odemeModu = "karma";
            ParaUstu();
            LimitKontrol();
        };
        return a;
    }

    /// <summary>
    /// Lays out the register bar, an optional last-sale banner and two card columns: scanning and
    /// cart on the left, totals and payment on the right. A bottom row holds parked carts and
    /// refunds.
    /// </summary>
    private UIElement Olustur(long sonId)
    {
        var dis = Dikey(14);
        dis.Children.Add(KasaCubugu());
        dis.Children.Add(_hata);
        // A non-zero sonId comes from the navigation after a successful Gonder. A missing record
        // just means no banner.
        if (sonId != 0)
        {
            var son = _app.Bul("satis", sonId);
            if (son != null) dis.Children.Add(SonSatis(son));
        }

        var okuma = new Grid();
        okuma.ColumnDefinitions.Add(new ColumnDefinition());
        okuma.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        okuma.Children.Add(_barkod);
        var ekle = Buton("Ekle", "ana", "ekle", () =>
        {
            // The text is read and cleared before Okut, the same order as the Enter path in
            // BarkodTusu.
            var metin = _barkod.Deger;
            _barkod.Deger = "";
            Okut(metin);
            _barkod.Kutu.Focus();
        });
        ekle.Margin = new Thickness(10, 0, 0, 0);
        ekle.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(ekle, 1);
        okuma.Children.Add(ekle);
        var sol = Dikey(12, okuma, _sonuc, _mesaj);
        // Products flagged Hizli get one-tap buttons. The price shown is the SKT discount price
        // when there is one.
        var hizli = _urunler.Where(u => u.Hizli).ToList();
        if (hizli.Count > 0)
        {
            var panel = new WrapPanel();
            foreach (var u in hizli)
            {
                var d = new Button { Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 8, 12, 8), MinWidth = 120, ToolTip = u.Ad };
                var ic = new StackPanel();
                ic.Children.Add(new TextBlock { Text = Tr.Kisalt(u.Ad, 26), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150 });
                ic.Children.Add(new TextBlock { Text = Tr.ParaBicim(u.IndirimliFiyat ?? u.Fiyat), FontWeight = FontWeights.Bold, FontSize = 13 });
                d.Content = ic;
                d.Click += (_, _) =>
                {
                    // Adds one unit with merging on, like a name match, and records no barcode
                    // text on the line.
                    Ekle(u, 1, "", true);
                    _barkod.Kutu.Focus();
                };
                panel.Children.Add(d);
            }

            sol.Children.Add(Dikey(6, UstBaslik("Hızlı düğmeler"), panel));
        }

        sol.Children.Add(_tablo);
        if (_satisId != 0) sol.Children.Add(Uyari("Bekleyen sepet kasaya çağrıldı; tamamlayınca aynı fiş numarasıyla kaydedilir.", "bilgi"));
        var toplamKart = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12) };
        toplamKart.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
        var toplamDagilim = new StackPanel();
        var etiket = UstBaslik("Ödenecek");
        etiket.HorizontalAlignment = HorizontalAlignment.Right;
        toplamDagilim.Children.Add(etiket);
        toplamDagilim.Children.Add(_toplam);
        toplamDagilim.Children.Add(_ozet);
        toplamKart.Child = toplamDagilim;

        var musteriAlani = new StackPanel();
        musteriAlani.Children.Add(_musteri);
        musteriAlani.Children.Add(_musteriBilgi);
        var paraUstuKutu = RkArayuz.EtiketliDeger("Para üstü", _paraUstu);
        var odeme = Form(
            (musteriAlani, AlanGenisligi.Tam),
            (_fisIndirimi, AlanGenisligi.Yarim),
            (_okc, AlanGenisligi.Yarim),
            (_nakit, AlanGenisligi.Ucte),
            (_kart, AlanGenisligi.Ucte),
            (_veresiye, AlanGenisligi.Ucte),
            (_alinan, AlanGenisligi.Yarim),
            (paraUstuKutu, AlanGenisligi.Yarim),
            (_onaySifre, AlanGenisligi.Tam));
        var odemeDugmeleri = new IkiSutunluIzgara();
        odemeDugmeleri.Ekle(Buyuk("F9 · Nakit", "basari", () => Odeme("nakit")));
        odemeDugmeleri.Ekle(Buyuk("F10 · Kart", "ana", () => Odeme("kart")));
        odemeDugmeleri.Ekle(Buyuk("F11 · Veresiye", "ikincil", () => Odeme("veresiye")));
        odemeDugmeleri.Ekle(Buyuk("F12 · Karma", "ikincil", () => Odeme("karma")));
        var tamamla = Buton("Satışı tamamla (Enter)", "ana", "onay", () => Gonder("tamamla"));
        tamamla.HorizontalAlignment = HorizontalAlignment.Stretch;
        tamamla.MinHeight = 44;
        tamamla.FontSize = 15;
        var islemGrid = new Grid();
        islemGrid.ColumnDefinitions.Add(new ColumnDefinition());
        islemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        islemGrid.ColumnDefinitions.Add(new ColumnDefinition());
        var bekle = Buton("F4 · Beklet", "hayalet", "saat", () => Gonder("beklet"));
        bekle.HorizontalAlignment = HorizontalAlignment.Stretch;
        var temizle = Buton("Esc · Temizle", "hayalet", "kapat", Temizle);
        temizle.HorizontalAlignment = HorizontalAlignment.Stretch;
        islemGrid.Children.Add(bekle);
        Grid.SetColumn(temizle, 2);
        islemGrid.Children.Add(temizle);
        // The help text lists the configured scale prefixes, weight ones first and then price
        // ones.
        var sag = Dikey(12, toplamKart, odeme, _uyarilar, odemeDugmeleri, tamamla, islemGrid,
            new Expander { Header = "Kısayollar", Content = Dikey(4,
                Yazi("Enter: boş barkodda satışı tamamlar", true, 12, false, true),
                Yazi("3*8690…: 3 adet ekler · *2: son satırı 2 yapar", true, 12, false, true),
                Yazi("F2 müşteri · F4 beklet · F8 iade · F9 nakit · F10 kart · F11 veresiye · F12 karma · Del son satırı sil", true, 12, false, true),
                Yazi("Terazi barkodu (" + string.Join(", ", _onekler.Agirlik.Concat(_onekler.Fiyat)) + " önekli) otomatik çözülür.", true, 12, false, true)) });
        dis.Children.Add(Kolonlar((Kart(sol), 1.65), (Kart(sag), 1)));
        var iade = Buton("İade al (F8)", "ikincil", "geri", IadeAc);
        var iadeDagilim = new Grid();
        iadeDagilim.ColumnDefinitions.Add(new ColumnDefinition());
        iadeDagilim.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        iadeDagilim.Children.Add(_iadeFis);
        iade.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(iade, 1);
        iadeDagilim.Children.Add(iade);
        var iadeKart = Kart(Dikey(8, iadeDagilim,
            Yazi("İade edilen ürün stoğa ve kendi partisine geri döner; kasiyer sınırını aşan iadede patron şifresi istenir.", true, 12, false, true)), "İade");
        dis.Children.Add(Kolonlar((Kart(Bekleyenler(), "Bekleyen sepetler"), 1), (iadeKart, 1)));
        return dis;
    }

    /// <summary>
    /// Builds a full-width payment button with a larger minimum height and font.
    /// </summary>
    private static Button Buyuk(string etiket, string tur, Action tikla)
    {
        var d = Buton(etiket, tur, null, tikla);
        d.HorizontalAlignment = HorizontalAlignment.Stretch;
        d.MinHeight = 40;
        d.FontSize = 14;
        return d;
    }

    /// <summary>
    /// Two-column uniform grid for the payment buttons, filled in the order they are added.
    /// </summary>
    private sealed class IkiSutunluIzgara : System.Windows.Controls.Primitives.UniformGrid
    {
        public IkiSutunluIzgara() => Columns = 2;

        public void Ekle(Button b)
        {
            // A button at an even child index lands in the left column and gets a right margin of
            // 4. An odd index gets a left margin of 4 instead, which leaves an 8-unit gutter.
            b.Margin = new Thickness(0, 0, Children.Count % 2 == 0 ? 4 : 0, 8);
            if (Children.Count % 2 == 1) b.Margin = new Thickness(4, 0, 0, 8);
            Children.Add(b);
        }
    }

    /// <summary>
    /// Shows today's open register with its figures, or, when none is open, a form to open one of
    /// the registers not yet used today.
    /// </summary>
    private UIElement KasaCubugu()
    {
        var bugun = Tr.Bugun();
        // When Rk.KasaBul returns no id, or the id has no kasa_gun row, the opening form is shown
        // instead.
        var acik = Rk.KasaBul(_app, bugun);
        var acikSatir = acik == null ? null : _app.Bul("kasa_gun", acik.Value);
        var satir = new WrapPanel();
        if (acikSatir != null)
        {
            // The id is copied into a local so the end-of-day button's closure opens that row.
            var kasaGunId = acikSatir.Id;
            RkArayuz.Ekle(satir, SimgeKarosu("hesap", "ana"));
            RkArayuz.Ekle(satir, RkArayuz.Paragraf((Rk.KasaAdi(acikSatir.Metin("kasa_no")), true), (" açık · " + _app.KullaniciAdi(acikSatir.TamVeyaNull("kasiyer")), false)));
            RkArayuz.Ekle(satir, Yazi("Açılış " + Tr.ParaBicim(acikSatir["acilis_nakit"]), true, 13, false, false));
            RkArayuz.Ekle(satir, Yazi("Fiş " + Tr.SayiBicim(acikSatir["fis_sayisi"], 0), true, 13, false, false));
            RkArayuz.Ekle(satir, RkArayuz.Paragraf(("Net satış ", false), (Tr.ParaBicim(acikSatir["toplam_satis"]), true)));
            RkArayuz.Ekle(satir, RkArayuz.Paragraf(("Kasada olması gereken ", false), (Tr.ParaBicim(acikSatir["beklenen_nakit"]), true)));
            RkArayuz.Ekle(satir, Buton("Gün sonu", "hayalet", "hesap", () => Gezgin.Sayfa("gun-sonu", new { id = kasaGunId })));
            return Kart(satir);
        }

        // Any register with a kasa_gun row dated today is excluded from the choice, whatever its
        // status.
        var bugunAcilmis = _app.Db.Kolon("SELECT `kasa_no` FROM `kasa_gun` WHERE `tarih` = ?", bugun).Select(Cevir.Metin).ToHashSet(StringComparer.Ordinal);
        var bos = Rk.Kasalar.Where(k => !bugunAcilmis.Contains(k.Key)).ToList();
        // When every register in Rk.Kasalar already has a row today, only a warning is shown and
        // nothing can be opened here.
        if (bos.Count == 0)
            return Uyari("Bugünkü tüm kasa günleri kapatılmış. Yeniden açmak için yöneticiye başvurun.", "uyari");
        var kasaNo = Secim(null, bos.Select(k => new SecimOgesi(k.Key, k.Value)), bos[0].Key);
        kasaNo.Width = 130;
        var acilis = Metin(null, null, "Açılış nakdi");
        acilis.Width = 150;
        RkArayuz.Ekle(satir, SimgeKarosu("uyari", "sari"));
        RkArayuz.Ekle(satir, Yazi("Bugün için açık kasa yok.", false, 13, true, false));
        RkArayuz.Ekle(satir, kasaNo);
        RkArayuz.Ekle(satir, acilis);
        RkArayuz.Ekle(satir, Buton("Kasayı aç", "ana", "onay", () =>
        {
            // Falls back to "kasa_1" when nothing is selected. Opening cash that Tr.SayiCoz cannot
            // read is saved as 0.
            var kn = kasaNo.SeciliDeger ?? "kasa_1";
            if (RkArayuz.Dene(_app, () => _app.Kaydet("kasa_gun", new Kayit
                    {
                        ["tarih"] = bugun, ["kasa_no"] = kn, ["kasiyer"] = Rk.KullaniciId(_app), ["acilis_nakit"] = Tr.SayiCoz(acilis.Deger) ?? 0m,
                        ["durum"] = "acik"
                    }, null, null, KaydetSecenek.SessizSecenek), _hata))
            {
                _app.Bildir("basari", Rk.KasaAdi(kn) + " açıldı. İyi satışlar!");
                // Navigating with no route values rebuilds the page so the bar shows the register
                // that was just opened.
                RkArayuz.Git(_b, null);
            }
        }));
        RkArayuz.Ekle(satir, Yazi("Açmadan satış yaparsanız kasa açılış nakdi 0 ile otomatik açılır.", true, 12, false, false));
        return Kart(satir);
    }

    /// <summary>
    /// Green banner for the last saved sale. Its receipt number opens the sale record.
    /// </summary>
    private UIElement SonSatis(Kayit son)
    {
        var id = son.Id;
        var satir = new WrapPanel();
        RkArayuz.Ekle(satir, Yazi("Son fiş", true, 13, false, false));
        RkArayuz.Ekle(satir, Baglanti(son.Metin("fis_no"), () => Gezgin.Ac("satis", id)));
        RkArayuz.Ekle(satir, RkArayuz.SecimRozeti(_app, "satis", "durum", son["durum"]));
        RkArayuz.Ekle(satir, Yazi(Tr.ParaBicim(son["toplam"]), false, 24, true, false));
        if (son.Ondalik("para_ustu") > 0)
            RkArayuz.Ekle(satir, RkArayuz.Paragraf(("Para üstü ", false), (Tr.ParaBicim(son["para_ustu"]), true)));
        // Print and show buttons appear only for sales whose status is "tamamlandi" or "iade".
        if (son.Metin("durum") is "tamamlandi" or "iade")
        {
            RkArayuz.Ekle(satir, Buton("80 mm fiş yazdır", "ikincil", "yazdir", () =>
                RkBaski.KaydetVeAc(_app, RkBaski.FisPdf(Rk.FisHazirla(_app, son)), "Fis " + son.Metin("fis_no"), true)));
            RkArayuz.Ekle(satir, Buton("Fişi göster", "hayalet", "goz", () => RkArayuz.Git(_b, new { fis = id })));
        }

        var kart = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 8, 16, 8) };
        kart.Child = satir;
        kart.SetResourceReference(Border.BackgroundProperty, "OkLightBrush");
        return kart;
    }

    /// <summary>
    /// Lists the 12 newest parked sales. Each can be recalled or deleted.
    /// </summary>
    private UIElement Bekleyenler()
    {
        var liste = _app.Listele("satis", new Kosul { ["durum"] = "beklemede" }, "tarih_saat DESC", 12);
        if (liste.Count == 0) return Yazi("Bekleyen sepet yok.", true, 13, false, true);
        var satirlar = Dikey(6);
        foreach (var s in liste)
        {
            var id = s.Id;
            var satir = new Grid();
            satir.ColumnDefinitions.Add(new ColumnDefinition());
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Clicking navigates with cagir set to the sale id, which reloads that cart into the
            // screen.
            var baglan = RkArayuz.IkiSatirOge(Baglanti(s.Metin("fis_no") + "  " + Tr.ParaBicim(s["toplam"]), () => RkArayuz.Git(_b, new { cagir = id })),
                Rk.Metin(s["tarih_saat"]).Length >= 16 ? s.Metin("tarih_saat")[11..16] + (s.Bos("musteri_id") ? "" : " · " + _app.GorunumAdi("musteri", s.Tam("musteri_id"))) : null);
            satir.Children.Add(baglan);
            var sil = SimgeButon("kapat", "Bekleyen sepeti sil", () =>
            {
                if (!Ileti.Sor("Bekleyen sepet silinsin mi?", "Bekleyen sepet", "Evet", "Hayır")) return;
                if (RkArayuz.Dene(_app, () =>
                    {
                        // The status is checked again at delete time, so a cart that has since
                        // left "beklemede" is not deleted. The page still refreshes afterwards.
                        var m = _app.Bul("satis", id);
                        if (m != null && m.Metin("durum") == "beklemede") _app.Sil("satis", id);
                    }, _hata))
                {
                    _app.Bildir("bilgi", "Bekleyen sepet silindi.");
                    RkArayuz.Git(_b, null);
                }
            });
            Grid.SetColumn(sil, 1);
            satir.Children.Add(sil);
            satirlar.Children.Add(satir);
        }

        return satirlar;
    }

    /// <summary>
    /// Rebuilds the cart table and totals from _sepet, then refreshes payment fields, change, the
    /// limit panel and warnings. Every cart mutation ends here.
    /// </summary>
    private void Ciz()
    {
        var satirlar = new List<object[]>();
        for (var i = 0; i < _sepet.Count; i++)
        {
            var s = _sepet[i];
            // Copies the loop index so each row's delete button removes its own position, not the
            // final value of i.
            var no = i;
            var alt = string.Join(" · ", new[]
            {
                s.Barkod.Length > 0 ? s.Barkod : null,
                s.Urun.Terazi ? "terazi" : null,
                s.Urun.IndirimliFiyat is { } iif && s.Fiyat == iif ? "SKT indirimi" : null,
                s.Urun.GecmisTip != null ? "tarihi geçmiş parti" : null
            }.Where(x => x != null));
            var urunDagilim = RkArayuz.IkiSatir(s.Urun.Ad, alt.Length > 0 ? alt : null, true, s.Urun.GecmisTip != null ? "DangerBrush" : null);
            var miktar = SayiKutusu(Tr.SayiKisa(s.Miktar, 3), 80, t =>
            {
                // Zero, negative or unreadable quantities are ignored and the line keeps its old
                // amount. The redraw then shows that old value again.
                var v = Tr.SayiCoz(t) ?? 0;
                if (v > 0) s.Miktar = Rk.Y(v, 3);
            });
            var miktarDagilim = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            miktarDagilim.Children.Add(miktar);
            var birim = Yazi(" " + s.Urun.Birim, true, 11.5, false, false);
            birim.VerticalAlignment = VerticalAlignment.Center;
            miktarDagilim.Children.Add(birim);
            var fiyat = SayiKutusu(Tr.SayiKisa(s.Fiyat, 2), 90, t =>
            {
                var v = Tr.SayiCoz(t);
                // A null result leaves the price unchanged, and zero is accepted. Only authorised
                // users can edit the price, because the box is read-only otherwise.
                if (v is >= 0) s.Fiyat = Rk.Y(v.Value, 2);
            });
            if (!_yetkili)
            {
                fiyat.IsReadOnly = true;
                fiyat.IsTabStop = false;
                fiyat.ToolTip = "Fiyatı yalnızca yönetici değiştirebilir";
            }

            var iskontoKutu = SayiKutusu(s.Indirim > 0 ? Tr.SayiKisa(s.Indirim, 2) : "", 64, t =>
                s.Indirim = Math.Max(0, Math.Min(100, Tr.SayiCoz(t) ?? 0)));
            var sil = SimgeButon("kapat", "Satırı sil (Del)", () => SatirSil(no));
            satirlar.Add(new object[] { urunDagilim, miktarDagilim, fiyat, iskontoKutu, RkArayuz.Kalin(Tr.ParaBicim(s.Tutar)), sil });
        }

        _tablo.Content = _sepet.Count == 0
            ? Bos("Sepet boş. Barkod okutun ya da hızlı düğmeleri kullanın.", "sepet")
            : Tablo(new[]
                {
                    new TabloSutunu("Ürün", false, "*", 0, true),
                    new TabloSutunu("Miktar", true, "Auto", 0, false),
                    new TabloSutunu("Birim fiyat", true, "Auto", 0, false),
                    new TabloSutunu("İnd. %", true, "Auto", 0, false),
                    new TabloSutunu("Tutar", true, "Auto", 0, false),
                    new TabloSutunu("", false, "Auto", 0, false)
                }, satirlar, null, null, "Kayıt bulunamadı.", true, null, false);
        var brut = _sepet.Sum(s => s.Tutar);
        // The receipt discount is clamped between 0 and the gross total, so 250 typed against a
        // 200 cart discounts 200.
        var fisIndirimi = Math.Max(0, Math.Min(Tr.SayiCoz(_fisIndirimi.Deger) ?? 0, brut));
        _toplamTutar = Rk.Y(brut - fisIndirimi, 2);
        var oran = brut > 0 ? fisIndirimi / brut : 0;
        // VAT is taken out of VAT-inclusive line totals after spreading the receipt discount
        // proportionally. With gross 200 and discount 20, oran is 0.1, and a 110 line at 10%
        // contributes 110 × 0.9 × 10 / 110 = 9.
        var kdv = _sepet.Sum(s => s.Tutar * (1 - oran) * s.Urun.Kdv / (100 + s.Urun.Kdv));
        _toplam.Text = Tr.ParaBicim(_toplamTutar);
        _ozet.Text = _sepet.Count + " kalem · ara toplam " + Tr.ParaBicim(brut) +
                     (fisIndirimi > 0 ? " · indirim " + Tr.ParaBicim(fisIndirimi) : "") + " · KDV " + Tr.ParaBicim(kdv);
        // Payment fields are refreshed before warnings so both use the _toplamTutar computed just
        // above.
        OdemeGuncelle();
        Uyarilar();
    }

    /// <summary>
    /// Creates an editable cell that reports its text through degisti on focus loss or Enter, then
    /// schedules a redraw.
    /// </summary>
    private TextBox SayiKutusu(string deger, double genislik, Action<string> degisti)
    {
        var t = new TextBox { Text = deger, Width = genislik, TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center };
        var ilk = deger;
        void Uygula()
        {
            // Skips text that was already applied, so a LostFocus after Enter, or leaving an
            // untouched cell, does nothing.
            if (t.Text == ilk) return;
            ilk = t.Text;
            degisti(t.Text);
            // The redraw is queued at Background priority so the table is rebuilt after the
            // current key or focus event has finished with this TextBox.
            Dispatcher.BeginInvoke(Ciz, DispatcherPriority.Background);
        }

        t.LostFocus += (_, _) => Uygula();
        t.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Uygula();
            // Enter commits and sends focus back to the barcode box so scanning can continue.
            _barkod.Kutu.Focus();
        };
        return t;
    }

    /// <summary>
    /// In a single-method payment mode, writes the net total into that method's field and clears
    /// the other two. Then it refreshes change and the limit check.
    /// </summary>
    private void OdemeGuncelle()
    {
        // An empty cart writes empty strings, which clears the chosen field.
        var yaz = _sepet.Count > 0 ? SayiYaz(_toplamTutar, 2) : "";
        // The flag is reset in finally so a failing write cannot leave manual-entry detection
        // switched off.
        _guncelleniyor = true;
        try
        {
            // For "karma" or null, the fields the cashier typed are left as they are.
            switch (_odemeModu)
            {
                case "nakit": _nakit.Deger = yaz; _kart.Deger = ""; _veresiye.Deger = ""; break;
                case "kart": _kart.Deger = yaz; _nakit.Deger = ""; _veresiye.Deger = ""; break;
                case "veresiye": _veresiye.Deger = yaz; _nakit.Deger = ""; _kart.Deger = ""; break;
            }
        }
        finally
        {
            _guncelleniyor = false;
        }

        ParaUstu();
        LimitKontrol();
    }

    /// <summary>
    /// An empty or unreadable field counts as 0 in every sum and comparison.
    /// </summary>
    private static decimal Tutar(MetinAlani a) => Tr.SayiCoz(a.Deger) ?? 0;

    /// <summary>
    /// The value passes through Rk.Y, is formatted with up to basamak decimals and gets a comma
    /// separator. For example, 12.5 is written "12,5" and 3.0 is written "3".
    /// </summary>
    private static string SayiYaz(decimal n, int basamak) => Rk.Y(n, basamak).ToString("0." + new string('#', basamak), Inv).Replace('.', ',');

    /// <summary>
    /// Change due is received cash minus the cash share. With no mode and all payment fields empty,
    /// the whole net total counts as cash. For example, a cash share of 87.40 with 100 received
    /// shows 12.60. Receiving less shows 0.
    /// </summary>
    private void ParaUstu()
    {
        var nakit = _odemeModu == null && _nakit.Deger.Length == 0 && _kart.Deger.Length == 0 && _veresiye.Deger.Length == 0
            ? _toplamTutar
            : Tutar(_nakit);
        var alinan = Tutar(_alinan);
        _paraUstu.Text = Tr.ParaBicim(alinan > nakit ? alinan - nakit : 0);
    }

    /// <summary>
    /// Returns a customer only for a numeric selection found in _musteriler. The "no customer"
    /// entry has a null value and yields null.
    /// </summary>
    private Kayit? SeciliMusteri() => Cevir.SayisalMi(_musteri.SeciliDeger) && _musteriler.TryGetValue(Cevir.Tam(_musteri.SeciliDeger), out var m) ? m : null;

    /// <summary>Veresiye müşterinin kredi limitini aşıyorsa patron şifresi alanını açar; yetkili kullanıcıda atlanır.</summary>
    private bool LimitKontrol()
    {
        // Also rewrites the customer line: balance, limit and remaining amount (or "limitsiz" when
        // the limit is 0), and a red status note for any status other than "aktif".
        var m = SeciliMusteri();
        if (m == null)
        {
            _musteriBilgi.Text = "";
        }
        else
        {
            var bakiye = m.Ondalik("bakiye");
            var limit = m.Ondalik("kredi_limiti");
            var durum = m.Metin("durum");
            _musteriBilgi.Text = "Bakiye " + Tr.ParaBicim(bakiye) +
                                 (limit > 0 ? " · limit " + Tr.ParaBicim(limit) + " · kalan " + Tr.ParaBicim(Math.Max(0, limit - bakiye)) : " · limitsiz") +
                                 (durum == "aktif" ? "" : " · " + (durum == "limit_donduruldu" ? "veresiye donduruldu" : "takipte"));
            _musteriBilgi.SetResourceReference(TextBlock.ForegroundProperty, durum != "aktif" ? "DangerBrush" : "MutedBrush");
        }

        var veresiyeTutar = Tutar(_veresiye);
        // The check only runs with a customer, a positive veresiye amount and a positive limit,
        // and never for authorised users. For example, balance 900, limit 1000 and veresiye 150
        // give 1050 > 1000.004, which is an excess. The 0.004 margin absorbs sub-cent differences.
        var asim = m != null && veresiyeTutar > 0 && m.Ondalik("kredi_limiti") > 0 &&
                   m.Ondalik("bakiye") + veresiyeTutar > m.Ondalik("kredi_limiti") + 0.004m && !_yetkili;
        _onaySifre.Visibility = asim ? Visibility.Visible : Visibility.Collapsed;
        return asim;
    }

    /// <summary>
    /// Shows the invoice-limit warning when a non-empty cart's net total is above _faturaSiniri
    /// (default 9900) and no customer is selected.
    /// </summary>
    private void Uyarilar()
    {
        _uyarilar.Content = _sepet.Count > 0 && _toplamTutar > _faturaSiniri && SeciliMusteri() == null
            ? Uyari("Tutar fatura düzenleme sınırını (" + Tr.ParaBicim(_faturaSiniri) +
                    ") aşıyor: müşteri seçip TCKN/VKN ile fatura (e-Arşiv) düzenleyin.", "uyari")
            : null;
    }

    /// <summary>
    /// Shows the message in the coloured strip for its type. Unknown types use the info colours.
    /// </summary>
    private void Mesaj(string metin, string tur = "bilgi")
    {
        (string arka, string renk) = tur switch
        {
            "hata" => ("DangerLightBrush", "DangerBrush"),
            "uyari" => ("WarnLightBrush", "WarnBrush"),
            "basari" => ("OkLightBrush", "OkBrush"),
            _ => ("InfoLightBrush", "InfoBrush")
        };
        _mesaj.SetResourceReference(Border.BackgroundProperty, arka);
        _mesajYazi.SetResourceReference(TextBlock.ForegroundProperty, renk);
        _mesajYazi.Text = metin;
        _mesaj.Visibility = Visibility.Visible;
        // Every message stops the previous hide timer first, so an older timer cannot hide a newer
        // message.
        _mesajZamani?.Stop();
        // Error messages play the system sound and stay visible until the next message replaces
        // them.
        if (tur == "hata")
        {
            SystemSounds.Hand.Play();
            return;
        }

        _mesajZamani = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _mesajZamani.Tick += (_, _) =>
        {
            _mesajZamani?.Stop();
            _mesaj.Visibility = Visibility.Collapsed;
        };
        _mesajZamani.Start();
    }

    /// <summary>
    /// Tells whether the current HH:mm falls in the ban window, with the start included and the end
    /// excluded.
    /// </summary>
    private bool AlkolYasak()
    {
        // An empty bound, or equal start and end, disables the ban.
        if (_alkolBas.Length == 0 || _alkolBit.Length == 0 || _alkolBas == _alkolBit) return false;
        var su = Saat.Simdi.ToString("HH:mm", Inv);
        // For a window inside one day, such as 13:00–15:00, the time must be at or after the start
        // and before the end.
        if (Rk.Kiyasla(_alkolBas, _alkolBit) < 0) return Rk.Kiyasla(su, _alkolBas) >= 0 && Rk.Kiyasla(su, _alkolBit) < 0;
        // For a window that crosses midnight, such as the default 22:00–06:00, 23:15 and 05:00 are
        // banned and 12:00 is not.
        return Rk.Kiyasla(su, _alkolBas) >= 0 || Rk.Kiyasla(su, _alkolBit) < 0;
    }

    /// <summary>EAN-13 terazi barkodu: önek (ağırlık/fiyat) + 5 hane PLU + 5 hane gram ya da kuruş. (ürün, miktar, plu)</summary>
    private (KatalogUrunu? Urun, decimal Miktar, long? Plu)? TeraziCoz(string kod)
    {
        // Anything other than exactly 13 ASCII digits is not a scale barcode, and Okut goes on to
        // name search.
        if (kod.Length != 13 || !kod.All(char.IsAsciiDigit)) return null;
        var onek = kod[..2];
        // 'a' marks a weight prefix and 'f' a price prefix. A prefix found in both lists counts as
        // weight, because that list is checked first.
        var tip = _onekler.Agirlik.Contains(onek) ? 'a' : _onekler.Fiyat.Contains(onek) ? 'f' : ' ';
        if (tip == ' ') return null;
        // Digits 2–6 give the PLU and digits 7–11 the value. The last digit is not read.
        var plu = long.Parse(kod[2..7], Inv);
        var deger = long.Parse(kod[7..12], Inv);
        // An unknown PLU still returns a result, carrying only the PLU, so Okut can name it in the
        // error instead of treating the code as a plain barcode.
        if (!_plu.TryGetValue(plu, out var u)) return (null, 0, plu);
        // Weight: a value of 01250 gives 1250 / 1000 = 1.25 before Rk.Y. Price: 01250 is 12.50,
        // and at a unit price of 25 that gives 0.5. A zero unit price yields quantity 0, which
        // Ekle rejects.
        return tip == 'a'
            ? (u, Rk.Y(deger / 1000m, 3), null)
            : (u, u.Fiyat > 0 ? Rk.Y(deger / 100m / u.Fiyat, 3) : 0, null);
    }

    /// <summary>
    /// Checks a product against the sale rules and shows at most one notice. Then it merges into an
    /// existing line or appends a new one, and redraws.
    /// </summary>
    private void Ekle(KatalogUrunu? u, decimal miktar, string barkod, bool birlestir)
    {
        if (u == null) return;
        // The alcohol time ban is checked first and blocks the sale before any expiry notice.
        if (u.Alkol && AlkolYasak())
        {
            Mesaj("«" + u.Ad + "» alkollü içkidir: " + _alkolBas + " – " + _alkolBit + " arasında perakende satış yapılamaz.", "hata");
            return;
        }

        if (u.GecmisTip != null)
        {
            // Only a date type of "skt" can be blocked. A "tett" batch, or "skt" with blocking
            // off, only warns and the item is still added.
            if (u.GecmisTip == "skt" && _sktEngel)
            {
                Mesaj("«" + u.Ad + "» için SKT'si geçmiş parti var (" + u.SktTarih + "). Satış engellendi: ürünü raftan kaldırıp imha kaydı yapın.", "hata");
                return;
            }

            Mesaj("Dikkat: «" + u.Ad + "» için " + (u.GecmisTip == "tett" ? "TETT" : "SKT") + "'si geçmiş parti var (" + u.SktTarih + ").", "uyari");
        }
        else if (u.Alkol || u.Tutun)
        {
            Mesaj("18 yaş kontrolü: «" + u.Ad + "» satışında kimlik sorun.", "uyari");
        }
        else if (u.IndirimliFiyat is { } indirimli)
        {
            Mesaj("«" + u.Ad + "» SKT indirimli fiyattan eklendi: " + Tr.ParaBicim(indirimli), "bilgi");
        }

        // The quantity is checked after the notices, so a zero quantity replaces any earlier
        // notice with this error.
        if (miktar <= 0)
        {
            Mesaj("Miktar sıfır olamaz.", "hata");
            return;
        }

        var fiyat = u.IndirimliFiyat ?? u.Fiyat;
        SepetSatiri? mevcut = null;
        // Scale items never merge because each weighed package is its own line. Other items merge
        // into the last line with the same product and price and no line discount.
        if (birlestir && !u.Terazi)
            mevcut = _sepet.LastOrDefault(s => s.Urun.Id == u.Id && s.Fiyat == fiyat && s.Indirim == 0);
        if (mevcut != null)
        {
            mevcut.Miktar = Rk.Y(mevcut.Miktar + miktar, 3);
            _sepet.Remove(mevcut);
            _sepet.Add(mevcut); // yine okutulan ürün listenin sonuna gelir
        }
        else
        {
            _sepet.Add(new SepetSatiri(u, Rk.Y(miktar, 3), fiyat, 0, barkod));
        }

        Ciz();
    }

    /// <summary>
    /// Interprets one scan or typed entry: a last-line quantity command, an optional quantity
    /// prefix, an exact barcode, a scale barcode, or a name search.
    /// </summary>
    private void Okut(string? metin)
    {
        metin = (metin ?? "").Trim();
        _sonuc.Children.Clear();
        if (metin.Length == 0) return;
        var miktar = 1m;
        // "*2" or "* 1,5" changes the last line's quantity and adds nothing. With an empty cart it
        // does nothing.
        var sonSatirMiktari = Regex.Match(metin, @"^\*\s*(\d+(?:[.,]\d+)?)$");
        if (sonSatirMiktari.Success)
        {
            if (_sepet.Count > 0)
            {
                var son = _sepet[^1];
                son.Miktar = Rk.Y(Tr.SayiCoz(sonSatirMiktari.Groups[1].Value) ?? 0, 3);
                // A zero or unreadable quantity resets the last line to 1 instead of leaving a
                // non-positive amount.
                if (son.Miktar <= 0) son.Miktar = 1;
                Ciz();
            }

            return;
        }

        // "3*8690…", "3x name" and "2,5X …" set the quantity, and the rest is handled as a normal
        // entry.
        var once = Regex.Match(metin, @"^(\d+(?:[.,]\d+)?)\s*[*xX]\s*(.+)$");
        if (once.Success)
        {
            // An unreadable or zero quantity falls back to 1. A negative one passes here and is
            // then rejected in Ekle.
            miktar = Tr.SayiCoz(once.Groups[1].Value) is { } v && v != 0 ? v : 1;
            metin = once.Groups[2].Value.Trim();
        }

        // An exact barcode match is tried before the scale check, so a 13-digit code indexed as a
        // normal barcode is not read as a scale code.
        if (_harita.TryGetValue(metin, out var u))
        {
            Ekle(u, miktar, metin, true);
            return;
        }

        if (TeraziCoz(metin) is { } teraziCozum)
        {
            if (teraziCozum.Urun == null)
            {
                Mesaj("Terazi barkodu okundu ama PLU " + teraziCozum.Plu + " tanımlı bir ürün yok.", "hata");
                return;
            }

            Ekle(teraziCozum.Urun, teraziCozum.Miktar, metin, false);
            return;
        }

        // A run of 6 or more digits that matched neither index is reported as an unknown barcode,
        // not searched by name.
        if (metin.Length >= 6 && metin.All(char.IsAsciiDigit))
        {
            Mesaj("Barkod bulunamadı: " + metin + ". Ürün kartında barkodu ya da ek barkodu tanımlayın.", "hata");
            return;
        }

        var aranan = Rk.AdNormal(metin);
        // Substring search on the normalised name plus brand, capped at 12 results. One match is
        // added directly, and several become buttons.
        var eslesen = _urunler.Where(x => x.Normal.Contains(aranan, StringComparison.Ordinal)).Take(12).ToList();
        if (eslesen.Count == 1)
        {
            Ekle(eslesen[0], miktar, "", true);
            return;
        }

        if (eslesen.Count == 0)
        {
            Mesaj("«" + metin + "» ile eşleşen ürün yok.", "hata");
            return;
        }

        foreach (var urun in eslesen)
        {
            var d = new Button { Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 6, 10, 6) };
            var ic = new StackPanel { Orientation = Orientation.Horizontal };
            ic.Children.Add(new TextBlock { Text = urun.Ad, Margin = new Thickness(0, 0, 10, 0) });
            ic.Children.Add(new TextBlock { Text = Tr.ParaBicim(urun.IndirimliFiyat ?? urun.Fiyat), FontWeight = FontWeights.Bold });
            d.Content = ic;
            // Each button keeps the quantity typed with the search and clears the results after
            // adding.
            var butonMiktari = miktar;
            d.Click += (_, _) =>
            {
                Ekle(urun, butonMiktari, "", true);
                _sonuc.Children.Clear();
                _barkod.Kutu.Focus();
            };
            d.PreviewKeyDown += (_, a) =>
            {
                // Up on the first result moves focus back to the barcode box, matching Down in
                // BarkodTusu.
                if (a.Key != Key.Up || _sonuc.Children.IndexOf(d) != 0) return;
                a.Handled = true;
                _barkod.Kutu.Focus();
            };
            _sonuc.Children.Add(d);
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. The removed line is recorded in _silinen before it leaves
    /// the cart.
    /// </summary>
    private void SatirSil(int i)
    {
        if (i < 0 || i >= _sepet.Count) return;
        var s = _sepet[i];
        _silinen.Add(new Rk.SilinenSatir(s.Urun.Ad, s.Miktar, s.Tutar));
        _sepet.RemoveAt(i);
        Ciz();
        _barkod.Kutu.Focus();
    }

    /// <summary>
    /// Asks for confirmation only when the cart has lines. All lines are recorded as deleted, and
    /// the payment, received and discount fields are cleared without triggering mixed mode.
    /// </summary>
    private void Temizle()
    {
        if (_sepet.Count > 0 && !Ileti.Sor("Sepet temizlensin mi?", "Sepeti temizle", "Evet", "Hayır")) return;
        foreach (var s in _sepet) _silinen.Add(new Rk.SilinenSatir(s.Urun.Ad, s.Miktar, s.Tutar));
        _sepet.Clear();
        _odemeModu = null;
        _guncelleniyor = true;
        foreach (var a in new[] { _nakit, _kart, _veresiye, _alinan, _fisIndirimi }) a.Deger = "";
        _guncelleniyor = false;
        Ciz();
        _barkod.Kutu.Focus();
    }

    /// <summary>
    /// Applies a payment method. Cash and mixed wait for more input, while card and veresiye try to
    /// complete straight away.
    /// </summary>
    private void Odeme(string tur)
    {
        if (_sepet.Count == 0)
        {
            Mesaj("Sepet boş.", "hata");
            _barkod.Kutu.Focus();
            return;
        }

        _odemeModu = tur;
        // Mixed mode leaves the fields as typed and only focuses cash. The amounts must add up
        // before Gonder accepts them.
        if (tur == "karma")
        {
            _nakit.Odaklan();
            Mesaj("Nakit, kart ve veresiye tutarlarını yazın; toplamları fiş tutarına eşit olmalı.", "bilgi");
            ParaUstu();
            return;
        }

        // Writes the net total into the chosen method's field before the method-specific steps.
        OdemeGuncelle();
        if (tur == "nakit")
        {
            _alinan.Odaklan();
            Mesaj("Müşteriden alınan tutarı yazıp Enter'a basın (boş bırakıp Enter da tamamlar).", "bilgi");
        }
        else if (tur == "veresiye")
        {
            // Veresiye needs a selected customer. When the limit is exceeded and no password has
            // been typed, focus goes to the password field instead of submitting.
            if (SeciliMusteri() == null)
            {
                Mesaj("Veresiye için müşteri seçin (F2).", "hata");
                _musteri.Odaklan();
                return;
            }

            if (LimitKontrol() && _onaySifre.Deger.Length == 0)
            {
                Mesaj("Kredi limiti aşılıyor: patron şifresiyle onay gerekli.", "uyari");
                _onaySifre.Odaklan();
                return;
            }

            Gonder("tamamla");
        }
        else
        {
            Gonder("tamamla");
        }
    }

    /// <summary>
    /// Validates and saves the cart. For "tamamla" it runs the payment checks; "beklet" only
    /// requires a non-empty cart.
    /// </summary>
    private void Gonder(string islem)
    {
        if (_sepet.Count == 0)
        {
            Mesaj("Sepet boş.", "hata");
            _barkod.Kutu.Focus();
            return;
        }

        if (islem == "tamamla")
        {
            // When no payment field has any text, the whole net total is treated as cash, as the
            // F9 and Enter shortcuts expect.
            if (_nakit.Deger.Length == 0 && _kart.Deger.Length == 0 && _veresiye.Deger.Length == 0)
            {
                _guncelleniyor = true;
                _nakit.Deger = SayiYaz(_toplamTutar, 2); // elle ödeme girilmemiş: fiş toplamı nakittir
                _guncelleniyor = false;
            }

            // Payments must match the net total within 0.009. For example, 50 cash plus 37.40 card
            // against 87.40 passes, and 87.38 fails.
            var odeme = Tutar(_nakit) + Tutar(_kart) + Tutar(_veresiye);
            if (Math.Abs(odeme - _toplamTutar) > 0.009m)
            {
                Mesaj("Ödeme toplamı (" + Tr.ParaBicim(odeme) + ") fiş toplamına (" + Tr.ParaBicim(_toplamTutar) + ") eşit olmalı.", "hata");
                return;
            }

            if (Tutar(_veresiye) > 0 && SeciliMusteri() == null)
            {
                Mesaj("Veresiye için müşteri seçin.", "hata");
                _musteri.Odaklan();
                return;
            }

            if (LimitKontrol() && _onaySifre.Deger.Length == 0)
            {
                Mesaj("Kredi limiti aşılıyor: patron şifresini girin.", "uyari");
                _onaySifre.Odaklan();
                return;
            }

            // The cash-register receipt number is required only when the okc_fis_zorunlu setting
            // is on, and blank text counts as missing.
            if (_okcZorunlu && _okc.Deger.Trim().Length == 0)
            {
                Mesaj("ÖKC fiş numarasını girin.", "hata");
                _okc.Odaklan();
                return;
            }

            // An empty received-cash box skips this check. A typed amount more than 0.004 below
            // the cash share is rejected.
            if (_alinan.Deger.Length > 0 && Tutar(_alinan) + 0.004m < Tutar(_nakit))
            {
                Mesaj("Alınan nakit, nakit ödeme tutarından az.", "hata");
                _alinan.Odaklan();
                return;
            }
        }

        // Numbers are sent in SayiYaz's comma format, while the payment and discount boxes are
        // sent exactly as typed.
        var girdi = new Rk.KasaGirdisi
        {
            OnaySifre = _onaySifre.Visibility == Visibility.Visible ? _onaySifre.Deger : null,
            MusteriId = SeciliMusteri()?.Id,
            OkcFisNo = _okc.Deger,
            Kalemler = _sepet.Select(s => new Rk.SepetGirdisi(s.Urun.Id, SayiYaz(s.Miktar, 3), SayiYaz(s.Fiyat, 2), SayiYaz(s.Indirim, 2), s.Barkod)).ToList(),
            FisIndirimi = _fisIndirimi.Deger,
            Nakit = _nakit.Deger,
            Kart = _kart.Deger,
            Veresiye = _veresiye.Deger,
            AlinanNakit = _alinan.Deger,
            SatisId = _satisId,
            Silinen = _silinen.ToList()
        };
        long id = 0;
        // On failure the error is shown in _hata and the cart stays as it is for correction.
        if (!RkArayuz.Dene(_app, () => id = Rk.KasaSatisi(_app, girdi, islem), _hata))
        {
            SystemSounds.Hand.Play();
            return;
        }

        // After success the saved sale is read back for the receipt number, total and change in
        // the notice, then the page is rebuilt with son set to show the last-sale banner.
        var m = _app.Bul("satis", id)!;
        _app.Bildir("basari", islem == "beklet"
            ? "Sepet bekletildi (" + m.Metin("fis_no") + "). Bekleyen fişlerden geri çağırabilirsiniz."
            : "Satış tamamlandı: " + m.Metin("fis_no") + " · " + Tr.ParaBicim(m["toplam"]) +
              (m.Ondalik("para_ustu") > 0 ? " · Para üstü " + Tr.ParaBicim(m["para_ustu"]) : ""));
        RkArayuz.Git(_b, new { son = id });
    }

    /// <summary>
    /// Navigates with the typed receipt number as iade_fis. An empty box just takes focus.
    /// </summary>
    private void IadeAc()
    {
        var no = _iadeFis.Deger.Trim();
        if (no.Length == 0)
        {
            _iadeFis.Odaklan();
            return;
        }

        RkArayuz.Git(_b, new { iade_fis = no });
    }

    /// <summary>
    /// Handles keys in the barcode box: Enter scans or completes, Down moves into the results, and
    /// Delete removes the last line.
    /// </summary>
    private void BarkodTusu(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            var metin = _barkod.Deger;
            _barkod.Deger = "";
            // Enter on an empty box completes the sale when the cart has lines. With an empty cart
            // it does nothing.
            if (metin.Trim().Length == 0)
            {
                if (_sepet.Count > 0) Gonder("tamamla");
                return;
            }

            Okut(metin);
        }
        else if (e.Key == Key.Down && _sonuc.Children.Count > 0)
        {
            if (_sonuc.Children[0] is Button d)
            {
                e.Handled = true;
                d.Focus();
            }
        }
        else if (e.Key == Key.Delete && _barkod.Deger.Length == 0 && _sepet.Count > 0)
        {
            e.Handled = true;
            SatirSil(_sepet.Count - 1);
        }
    }

    /// <summary>
    /// Screen-wide shortcuts, handled in the preview phase so they work whichever control has
    /// focus.
    /// </summary>
    private void GenelTus(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F2:
                e.Handled = true;
                _musteri.Odaklan();
                break;
            case Key.F4:
                e.Handled = true;
                Gonder("beklet");
                break;
            case Key.F8:
                e.Handled = true;
                {
                    _iadeFis.Odaklan();
                    _iadeFis.BringIntoView();
                }
                break;
            case Key.F9:
                e.Handled = true;
                Odeme("nakit");
                break;
            // WPF reports F10 as Key.System with the real key in SystemKey, so both forms map to
            // card payment.
            case Key.System when e.SystemKey == Key.F10:
            case Key.F10:
                e.Handled = true;
                Odeme("kart");
                break;
            case Key.F11:
                e.Handled = true;
                Odeme("veresiye");
                break;
            case Key.F12:
                e.Handled = true;
                Odeme("karma");
                break;
            case Key.Escape:
                e.Handled = true;
                // Escape first closes the search results. Only when there are none does it clear
                // typed barcode text, and it always returns focus to the barcode box.
                if (_sonuc.Children.Count > 0) _sonuc.Children.Clear();
                else if (_barkod.Kutu.IsKeyboardFocusWithin && _barkod.Deger.Length > 0) _barkod.Deger = "";
                _barkod.Kutu.Focus();
                break;
        }
    }

    /// <summary>Hiçbir girdide değilken harf/rakam basılırsa barkod kutusuna düşür (barkod okuyucu girişi).</summary>
    private void YaziGirisi(object sender, TextCompositionEventArgs e)
    {
        // Typing inside any text, password or combo box, or while a text or password box has
        // focus, is left alone.
        if (e.OriginalSource is TextBox or PasswordBox or ComboBox) return;
        if (Keyboard.FocusedElement is TextBox or PasswordBox) return;
        _barkod.Kutu.Focus();
        // The typed text replaces the current selection, and the caret moves to the end so the
        // next characters append.
        _barkod.Kutu.SelectedText = e.Text;
        _barkod.Kutu.CaretIndex = _barkod.Kutu.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// Immutable catalogue entry. Normal is the search text, GecmisTip and SktTarih come from the
    /// earliest batch, and IndirimliFiyat, when set, replaces Fiyat in Ekle and on the buttons.
    /// </summary>
    public sealed record KatalogUrunu(
        long Id,
        string Ad,
        string Normal,
        string? Barkod,
        IReadOnlyList<string> EkBarkodlar,
        decimal Fiyat,
        decimal Kdv,
        string Birim,
        bool Terazi,
        long? Plu,
        bool Alkol,
        bool Tutun,
        string? GecmisTip,
        string? SktTarih,
        decimal? IndirimliFiyat,
        decimal Stok,
        bool Hizli);

    /// <summary>
    /// Mutable cart line. Quantity, price and percentage discount are edited in place by Ciz's
    /// cells and Okut, while the product and scanned barcode are fixed.
    /// </summary>
    public sealed class SepetSatiri
    {
        public SepetSatiri(KatalogUrunu urun, decimal miktar, decimal fiyat, decimal indirim, string? barkod)
        {
            Urun = urun;
            Miktar = miktar;
            Fiyat = fiyat;
            Indirim = indirim;
            // A null barcode is stored as an empty string, which Ciz skips in the subtitle and
            // Gonder sends as is.
            Barkod = barkod ?? "";
        }

        public KatalogUrunu Urun { get; }
        public decimal Miktar { get; set; }
        public decimal Fiyat { get; set; }
        public decimal Indirim { get; set; }
        public string Barkod { get; }
        /// <summary>
        /// Line total after the percentage discount. For example, 2 × 12.50 × (1 − 10/100) = 22.50
        /// before Rk.Y with 2 is applied.
        /// </summary>
        public decimal Tutar => Rk.Y(Miktar * Fiyat * (1 - Indirim / 100), 2);
    }
}

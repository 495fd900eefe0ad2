using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The shared start: rules, data file, first-run firm name or demo, login, main window. Also the
/// console modes <c>--test</c> (in-app tests on a fresh data file) and <c>--ekran &lt;folder&gt;</c>
/// (one PNG per screen scenario).
/// </summary>
public static class Baslat
{
    private const int EkranGenislik = 1366, EkranYukseklik = 900;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int surecId);

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        var marka = sektor.Marka;
        // A WinExe has no console of its own; borrow the terminal it was started from.
        if ((args.Contains("--test") || args.Contains("--ekran")) && OperatingSystem.IsWindows()) AttachConsole(-1);
        if (args.Contains("--test")) return Test(d, marka);

        using var app = new Uygulama(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), marka.AsciiAd), d);
        // Date pickers and number formats of controls follow Turkish, whatever the OS language.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("tr-TR")));
        // Dialogs come before Run; closing them must not end the application.
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.Resources.MergedDictionaries.Add(Tema.Sozluk(marka.Renk));

        var ekran = Array.IndexOf(args, "--ekran");
        if (ekran >= 0)
        {
            if (ekran + 1 >= args.Length)
            {
                Console.WriteLine("Kullanım: --ekran <klasör>");
                return 2;
            }
            return Ekranlar(app, sektor, d, args[ekran + 1]);
        }

        if (app.Ayar("firma_adi") == null && !IlkKurulum(app, sektor, d)) return 0;
        if (app.Kimlik.GirisGerekli && !Giris(app, sektor)) return 0;
        // A rule's refusal that a page did not catch becomes a notice instead of ending the program;
        // the save it stopped was rolled back.
        wpf.DispatcherUnhandledException += (_, e) =>
        {
            if (e.Exception is not Hata h) return;
            app.Bildir("hata", h.Message);
            e.Handled = true;
        };
        // WPF took the first dialog as the main window; closing this one must end the program.
        var pencere = new AnaPencere(app, sektor, d);
        wpf.MainWindow = pencere;
        wpf.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return wpf.Run(pencere);
    }

    private static int Test(Davranis d, Marka marka)
    {
        var klasor = Path.Combine(Path.GetTempPath(), marka.AsciiAd + "-test-" + Guid.NewGuid().ToString("N"));
        List<(string Ad, string? Hata)> sonuclar;
        using (var app = new Uygulama(klasor, d)) sonuclar = d.TestleriCalistir(app);
        Console.WriteLine();
        foreach (var (ad, hata) in sonuclar.Where(s => s.Hata != null)) Console.WriteLine("FAIL " + ad + ": " + hata);
        var hatali = sonuclar.Count(s => s.Hata != null);
        Console.WriteLine((sonuclar.Count - hatali) + " passed, " + hatali + " failed");
        try
        {
            Directory.Delete(klasor, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return hatali;
    }

    /// <summary>Draws each scenario's page off-screen at a fixed size and saves it as &lt;ad&gt;.png; returns the failures.</summary>
    private static int Ekranlar(Uygulama app, ArayuzSektoru sektor, Davranis d, string klasor)
    {
        Directory.CreateDirectory(klasor);
        var sayfalar = d.EkranKayitlari().Sayfalar;
        var hatali = 0;
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            var ad = s.Hedef.StartsWith("s:", StringComparison.Ordinal) ? s.Hedef[2..] : s.Hedef;
            Window? pencere = null;
            try
            {
                if (!sayfalar.TryGetValue(ad, out var ciz)) throw new Hata("Kayıtlı sayfa yok: " + ad);
                var b = new SayfaBaglami(ad, Gezgin.MetinSozlugu(s.Parametreler));
                var kok = new Border { Width = EkranGenislik, Height = EkranYukseklik, Child = AnaPencere.Sahne(ciz(app, b), AnaPencere.Etiket(ad), null) };
                kok.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
                // A real (off-screen) window, so Loaded handlers and templates run as on screen.
                pencere = new Window
                {
                    Content = kok, SizeToContent = SizeToContent.WidthAndHeight, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false, ShowActivated = false, Left = -30000, Top = -30000,
                };
                pencere.Show();
                pencere.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                var resim = new RenderTargetBitmap(EkranGenislik, EkranYukseklik, 96, 96, PixelFormats.Pbgra32);
                resim.Render(kok);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(resim));
                var yol = Path.Combine(klasor, s.Ad + ".png");
                using (var dosya = File.Create(yol)) png.Save(dosya);
                Console.WriteLine(yol);
            }
            catch (Exception e)
            {
                hatali++;
                Console.WriteLine("FAIL " + s.Ad + ": " + e.Message);
            }
            finally
            {
                pencere?.Close();
            }
        }
        return hatali;
    }

    // First start: the firm name, or the demo data under the demo firm's name. False when closed.
    private static bool IlkKurulum(Uygulama app, ArayuzSektoru sektor, Davranis d)
    {
        var pencere = Pencere(sektor.Marka.Ad);
        var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi, true);
        var hata = new ContentControl { Focusable = false };
        var tamam = false;
        void Kur(string ad, Action<Uygulama>? demo)
        {
            if (ad.Length == 0)
            {
                hata.Content = Ui.Uyari(sektor.FirmaEtiketi + " adı boş bırakılamaz.", "hata");
                return;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                demo?.Invoke(app);
                app.Kaydet("sistem_ayar", new Kayit { ["anahtar"] = "firma_adi", ["deger"] = ad });
                tamam = true;
                pencere.Close();
            }
            catch (Hata e)
            {
                hata.Content = Ui.Uyari(e.Message, "hata");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        var basla = Ui.Buton("Başla", "ana", "onay", () => Kur(firma.Deger.Trim(), null));
        basla.IsDefault = true;
        var form = Ui.Dikey(14, Ui.Baslik("Hoş geldiniz", 2),
            Ui.Yazi("İşletmenizin adını yazın; belgelerde ve fişlerde bu ad görünür.", true, 13, false, true), firma, hata, basla);
        if (d.DemoYukleyici is { } yukle)
            form.Children.Add(Ui.Dikey(4, Ui.Buton("Örnek verilerle dene", "ikincil", "kutu", () => Kur(sektor.DemoFirmaAdi, yukle)),
                Ui.Ipucu("\"" + sektor.DemoFirmaAdi + "\" adıyla örnek kategoriler, tedarikçiler, ürünler, faturalar, bir sayım ve kapanmış bir kasa günü kurulur.")));
        pencere.Content = Duzen(sektor, form);
        pencere.Loaded += (_, _) => firma.Odaklan();
        pencere.ShowDialog();
        return tamam;
    }

    private static bool Giris(Uygulama app, ArayuzSektoru sektor)
    {
        var pencere = Pencere(sektor.Marka.Ad + " — Giriş");
        var ad = Ui.Metin("Kullanıcı adı");
        var sifre = Ui.Sifre("Şifre");
        var hata = new ContentControl { Focusable = false };
        var tamam = false;
        var gir = Ui.Buton("Giriş yap", "ana", "kilit", () =>
        {
            if (!app.Kimlik.GirisYap(ad.Deger, sifre.Deger))
            {
                hata.Content = Ui.Uyari("Kullanıcı adı veya şifre hatalı.", "hata");
                sifre.Deger = string.Empty;
                sifre.Odaklan();
                return;
            }
            tamam = true;
            pencere.Close();
        });
        gir.IsDefault = true;
        pencere.Content = Duzen(sektor, Ui.Dikey(14, Ui.Baslik("Giriş", 2), ad, sifre, hata, gir));
        pencere.Loaded += (_, _) => ad.Odaklan();
        pencere.ShowDialog();
        return tamam;
    }

    private static Window Pencere(string baslik)
    {
        var w = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        w.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        return w;
    }

    // Brand panel (name, login text, bullet points "icon|text") beside the form.
    private static UIElement Duzen(ArayuzSektoru sektor, UIElement form)
    {
        var m = sektor.Marka;
        var ad = Ui.Yazi(m.Ad, false, 24, true);
        ad.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var sol = Ui.Dikey(14, Ui.SimgeKarosu(m.Ikon, "ana"), ad, Ui.Yazi(sektor.GirisBasligi, true, 13, false, true));
        foreach (var madde in m.GirisMaddeleri)
        {
            var p = madde.Split('|', 2);
            var yazi = Ui.Yazi(p.Length > 1 ? p[1] : p[0], false, 12.5, false, true);
            yazi.Width = 270;
            sol.Children.Add(Ui.Yatay(10, p.Length > 1 ? Ui.SimgeKarosu(p[0], "ana") : null, yazi));
        }
        sol.Children.Add(Ui.Yazi("Sürüm " + m.Surum, true, 11.5));
        var solKutu = new Border { Width = 380, Padding = new Thickness(28), Child = sol };
        solKutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar("ana", "Zemin"));
        var sagKutu = new Border { Width = 340, Padding = new Thickness(28), Child = form, VerticalAlignment = VerticalAlignment.Center };
        return Ui.Yatay(0, solKutu, sagKutu);
    }
}

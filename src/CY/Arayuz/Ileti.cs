using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Dialogs, file choice and opening links or files with the system.</summary>
public static class Ileti
{
    /// <summary>A yes/no question with the given button texts; true for <paramref name="evet"/>.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
    {
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        var pencere = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, MaxWidth = 520,
            WindowStartupLocation = sahip != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (sahip != null && sahip.IsVisible) pencere.Owner = sahip;
        pencere.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        var sonuc = false;
        var tamam = Ui.Buton(evet, "ana", null, () => { sonuc = true; pencere.Close(); });
        tamam.IsDefault = true;
        var iptal = Ui.Buton(hayir, "ikincil", null, pencere.Close);
        iptal.IsCancel = true;
        var dugmeler = Ui.Yatay(8, tamam, iptal);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        pencere.Content = new Border { Padding = new Thickness(20), Child = Ui.Dikey(18, Ui.Yazi(mesaj, false, 13, false, true), dugmeler) };
        pencere.ShowDialog();
        return sonuc;
    }

    /// <summary>An open-file dialog; <paramref name="filtre"/> is "Label|*.xml|…". Null when cancelled.</summary>
    public static string? DosyaSec(string filtre)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filtre };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>Opens a web link (e.g. wa.me) in the browser, or a file with its program.</summary>
    public static void Baglanti(string adres)
    {
        try
        {
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Hata("Açılamadı: " + adres + "\n" + e.Message, "Bağlantı");
        }
    }

    public static void Hata(string mesaj, string baslik) => MessageBox.Show(mesaj, baslik, MessageBoxButton.OK, MessageBoxImage.Error);
}

/// <summary>Table export for spreadsheets.</summary>
public static class DisaAktar
{
    /// <summary>
    /// Writes a CSV (semicolons, decimal commas, UTF-8 with BOM: what Excel reads on Turkish Windows)
    /// into the documents folder and opens it.
    /// </summary>
    public static void Tablo(Uygulama app, string dosya, string baslik, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var yol = Path.Combine(app.Yollar.BelgelerKlasoru, BelgeBicim.GuvenliDosyaAdi(dosya) + ".csv");
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", basliklar.Select(Hucre)));
        foreach (var s in satirlar) sb.AppendLine(string.Join(";", s.Select(Hucre)));
        try
        {
            Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
            File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Usually the same file is still open in Excel.
            app.Bildir("hata", "Dosya yazılamadı (" + e.Message + "). Açıksa kapatıp yeniden deneyin.");
            return;
        }
        app.Bildir("basari", baslik + " dışa aktarıldı: " + yol);
        Ileti.Baglanti(yol);
    }

    /// <summary>Writes a built document as a PDF into the documents folder and opens it.</summary>
    public static void Pdf(Uygulama app, BelgeYazici b, string dosya) => Yazdirici.Ac(BelgeServisi.Dosya(app, b.Pdf(), dosya));

    private static string Hucre(object? d)
    {
        var s = d is decimal or double or float ? Cevir.Metin(d).Replace('.', ',') : Cevir.Metin(d);
        return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}

/// <summary>Change notices between views: a page that changed records announces it, open lists refresh.</summary>
public static class KayitIslemleri
{
    /// <summary>Entity and record id (0: several records).</summary>
    public static event Action<string, long>? Degisti;

    public static void Duyur(string varlik, long id) => Degisti?.Invoke(varlik, id);
}

/// <summary>Theme keys of the tones.</summary>
public static class RenkPaleti
{
    /// <summary>The brush key of a tone; ek "Zemin" gives its light background. Unknown tones are grey.</summary>
    public static string Anahtar(string ton, string? ek = null) => "Ton." + (Tema.TonVar(ton) ? ton : "gri") + ek;
}

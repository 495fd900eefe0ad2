using System.ComponentModel;
using System.Diagnostics;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

public static class BelgeBicim
{
    private static readonly char[] Yasak = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>A file name without extension that every OS accepts (Windows rules are the strictest).</summary>
    public static string GuvenliDosyaAdi(string ad)
    {
        var s = new string(ad.Select(c => char.IsControl(c) || Yasak.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
        return s.Length == 0 ? "belge" : s.Length > 120 ? s[..120].TrimEnd(' ', '.') : s;
    }
}

/// <summary>The printer is a device stand-in: files go to the OS print verb or the default application.</summary>
public static class Yazdirici
{
    /// <summary>Hands the PDF to the OS "print" verb; false when that is not possible, so the caller opens it instead.</summary>
    public static bool PdfYazdir(string yol)
    {
        // Only Windows shell associations know a print verb; elsewhere the file would just open.
        if (!OperatingSystem.IsWindows()) return false;
        return Baslat(new ProcessStartInfo(yol) { UseShellExecute = true, Verb = "print", CreateNoWindow = true });
    }

    /// <summary>Opens the file with its default application; false when none takes it.</summary>
    public static bool Ac(string yol) => Baslat(new ProcessStartInfo(yol) { UseShellExecute = true });

    private static bool Baslat(ProcessStartInfo bilgi)
    {
        try
        {
            Process.Start(bilgi)?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException or FileNotFoundException)
        {
            return false;
        }
    }
}

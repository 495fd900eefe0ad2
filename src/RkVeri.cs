using System.Text;
using CY.Veri;

namespace RafKasaMarket;

/// <summary>Stable numbers for the demo's keys, the same on every run.</summary>
public static class RkVeri
{
    /// <summary>A six-digit number for a key (FNV-1a hash of its text).</summary>
    public static long SabitSayi(string anahtar)
    {
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(anahtar)) h = (h ^ b) * 16777619;
        return 100_000 + h % 900_000;
    }
}

public static partial class Rk
{
    /// <summary>The record id of a demo key ("kategori:sut", "urun:sut1"), so a rerun writes the same rows.</summary>
    public static long Id(string anahtar) => RkVeri.SabitSayi(anahtar);

    /// <summary>A 13-digit EAN with a valid check digit from the digits of a body, cut or zero-padded to 12.</summary>
    public static string Ean13(string govde)
    {
        var r = new string(govde.Where(char.IsAsciiDigit).ToArray());
        return EanYap(r.Length >= 12 ? r[..12] : r.PadRight(12, '0'));
    }

    /// <summary>Reports each of the given product fields that already holds data.</summary>
    public static void HayaletYaz(Uygulama app, string mesaj, params string[] alanlar)
    {
        foreach (var alan in alanlar.Where(app.Db.Kolonlar("urun").Contains))
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `" + alan + "` IS NOT NULL") > 0)
                app.Bildir("uyari", string.Format(mesaj, alan));
    }
}

using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Turkish number, money, date and phone formats. Stored dates are ISO text.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Built by hand so the format does not depend on the machine's culture data.
    private static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };

    private static readonly string[] Gunler = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    private static readonly string[] Basamaklar = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>"1.234,50 ₺"; null or blank gives "".</summary>
    public static string ParaBicim(object? deger, string? simge = "₺") =>
        Cevir.NullVeyaBos(deger) ? string.Empty
            : Cevir.Ondalik(deger).ToString("#,##0.00", Sayi) + (string.IsNullOrEmpty(simge) ? string.Empty : " " + simge);

    /// <summary>Up to <paramref name="basamak"/> decimals, trailing zeros dropped; null gives "".</summary>
    public static string SayiKisa(object? deger, int basamak = 3) =>
        Cevir.NullVeyaBos(deger) ? string.Empty
            : Math.Round(Cevir.Ondalik(deger), basamak, MidpointRounding.AwayFromZero).ToString("#,##0." + new string('#', basamak), Sayi);

    /// <summary>Exactly <paramref name="basamak"/> decimals with thousands separators.</summary>
    public static string SayiBicim(object? deger, int basamak = 0) =>
        Cevir.NullVeyaBos(deger) ? string.Empty : SayiBicimiUygula(Cevir.Ondalik(deger), basamak);

    public static string SayiBicimiUygula(decimal deger, int basamak) =>
        deger.ToString(basamak > 0 ? "#,##0." + new string('0', basamak) : "#,##0", Sayi);

    /// <summary>Reads user input with a decimal comma ("2,7", "1.234,50"); blank or unreadable gives null.</summary>
    public static decimal? SayiCoz(string? metin)
    {
        var s = (metin ?? string.Empty).Replace("₺", string.Empty).Replace(" ", string.Empty).Trim();
        // With a comma present, dots are thousands separators, and so are dots grouping threes as
        // SayiKisa writes them ("1.250"); otherwise a lone dot is a decimal point.
        if (s.Contains(',') || Regex.IsMatch(s, @"^-?[1-9]\d{0,2}(\.\d{3})+$")) s = s.Replace(".", string.Empty).Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, Inv, out var d) ? d : null;
    }

    /// <summary>"14.12.2026" from "2026-12-14" or a date-time text.</summary>
    public static string TarihBicim(object? tarih) => Bicimle(tarih, "dd.MM.yyyy");

    public static string TarihSaatBicim(object? tarihSaat) => Bicimle(tarihSaat, "dd.MM.yyyy HH:mm");

    private static string Bicimle(object? deger, string bicim) =>
        Cevir.Tarih(deger) is { } t ? t.ToString(bicim, Inv) : Cevir.Metin(deger);

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string AyBasi() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).ToString("yyyy-MM-dd", Inv);

    /// <summary>Adds days ("day"), months ("month") or years ("year") to a date; gives yyyy-MM-dd.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Bugun;
        t = birim switch { "month" => t.AddMonths(miktar), "year" => t.AddYears(miktar), _ => t.AddDays(miktar) };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Days from <paramref name="bas"/> to <paramref name="bit"/> (negative when bit is earlier).</summary>
    public static int GunFarki(string bas, string bit) =>
        (int)((Cevir.Tarih(bit) ?? Saat.Bugun).Date - (Cevir.Tarih(bas) ?? Saat.Bugun).Date).TotalDays;

    /// <summary>1 = Monday … 7 = Sunday.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    public static string GunAdi(int isoGun) => isoGun is >= 1 and <= 7 ? Gunler[isoGun - 1] : string.Empty;

    /// <summary>The amount in words, e.g. "bin iki yüz otuz dört Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)Math.Floor(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var s = (lira == 0 ? "sıfır" : SayiYazi(lira)) + " Türk lirası";
        return kurus > 0 ? s + " " + SayiYazi(kurus) + " kuruş" : s;
    }

    private static string SayiYazi(long n)
    {
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var uc = (int)(n % 1000);
            if (uc == 0) continue;
            var yuz = uc / 100;
            var grup = string.Join(" ", new[] { yuz == 0 ? "" : (yuz > 1 ? Birler[yuz] + " " : "") + "yüz", Onlar[uc % 100 / 10], Birler[uc % 10] }.Where(p => p.Length > 0));
            // "bin", not "bir bin".
            if (i == 1 && uc == 1) grup = string.Empty;
            parcalar.Insert(0, (grup.Trim() + " " + Basamaklar[i]).Trim());
        }
        return string.Join(" ", parcalar);
    }

    /// <summary>"0532 123 45 67" for a Turkish number; anything else comes back trimmed.</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = YerelRakamlar(telefon);
        return r.Length == 10 ? "0" + r[..3] + " " + r[3..6] + " " + r[6..8] + " " + r[8..] : (telefon ?? string.Empty).Trim();
    }

    /// <summary>Digits with the country code (905321234567), as wa.me links want them.</summary>
    public static string TelefonUluslararasi(string? telefon)
    {
        var r = YerelRakamlar(telefon);
        return r.Length == 10 ? "90" + r : new string((telefon ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    // The ten national digits, without a leading 0 or 90.
    private static string YerelRakamlar(string? telefon)
    {
        var r = new string((telefon ?? string.Empty).Where(char.IsDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) return r[2..];
        return r.Length == 11 && r[0] == '0' ? r[1..] : r;
    }

    public static string Kisalt(string? metin, int uzunluk = 40)
    {
        var s = metin ?? string.Empty;
        return s.Length <= uzunluk ? s : s[..Math.Max(0, uzunluk - 1)] + "…";
    }

    /// <summary>A substring that never throws: out-of-range parts are cut away.</summary>
    public static string AltMetin(string? metin, int bas, int uzunluk)
    {
        var s = metin ?? string.Empty;
        if (bas >= s.Length || uzunluk <= 0) return string.Empty;
        bas = Math.Max(0, bas);
        return s.Substring(bas, Math.Min(uzunluk, s.Length - bas));
    }

    /// <summary>Upper case with the Turkish dotted and dotless i.</summary>
    public static string TrBuyuk(string? metin) =>
        (metin ?? string.Empty).Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();

    public static string BoyutBicim(long bayt)
    {
        if (bayt < 1024) return bayt.ToString(Inv) + " B";
        const string birimler = "KMGT";
        decimal d = bayt;
        var i = -1;
        while (d >= 1024 && i < birimler.Length - 1) { d /= 1024; i++; }
        return SayiKisa(d, 1) + " " + birimler[i] + "B";
    }
}

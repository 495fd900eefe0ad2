using System.Globalization;

namespace CY.Veri;

/// <summary>Loose value conversions for what the database, forms and page parameters hand over.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Metin(object? d) => d switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        decimal m => m.ToString("G29", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => d.ToString() ?? string.Empty,
    };

    public static string? MetinVeyaNull(object? d) => d is null or DBNull ? null : Metin(d);

    public static decimal Ondalik(object? d) => d switch
    {
        null or DBNull => 0m,
        decimal m => m,
        double x => (decimal)x,
        float x => (decimal)x,
        bool b => b ? 1m : 0m,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out var m) ? m : Tr.SayiCoz(s) ?? 0m,
        IConvertible c => c.ToDecimal(Inv),
        _ => 0m,
    };

    public static long Tam(object? d) => d switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) => l,
        _ => (long)Ondalik(d),
    };

    public static long? TamVeyaNull(object? d) => NullVeyaBos(d) ? null : Tam(d);

    public static bool Bool(object? d) => d switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" or "evet",
        _ => SayisalMi(d) && Ondalik(d) != 0m,
    };

    public static DateTime? Tarih(object? d)
    {
        if (d is DateTime t) return t;
        var s = Metin(d).Trim();
        return DateTime.TryParseExact(s, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" }, Inv,
            DateTimeStyles.None, out var sonuc) ? sonuc : null;
    }

    /// <summary>Null, blank text, false and numeric zero all count as empty (ids use 0 for none).</summary>
    public static bool Bos(object? d) => NullVeyaBos(d) || d is bool b && !b || SayisalMi(d) && Ondalik(d) == 0m;

    /// <summary>Only null or blank text is empty here; a zero is a value.</summary>
    public static bool NullVeyaBos(object? d) => d is null or DBNull || d is string s && string.IsNullOrWhiteSpace(s);

    public static bool SayisalMi(object? d) => d switch
    {
        byte or short or int or long or float or double or decimal => true,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out _),
        _ => false,
    };
}

/// <summary>The program's clock: dates come from here so every part reads the same day.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>A rule refused the operation; its message is meant for the user.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Field checks failed: field name to message.</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;

    public IReadOnlyDictionary<string, string> Hatalar { get; }
}

/// <summary>How a save runs: Denetim covers field and permission checks, Sessiz the user notice.</summary>
public sealed class KaydetSecenek
{
    public bool Denetim { get; init; } = true;
    public bool Sessiz { get; init; }

    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public static KaydetSecenek DenetimsizSecenek { get; } = new() { Denetim = false };
}

using System.Globalization;
using System.Reflection;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// What Gezgin asks of the main window: open a record, a list, a new-record form, a page, a report
/// or a document. The shell sets <see cref="Gezgin.Hedef"/>; until then every request is ignored.
/// </summary>
public interface IGezginHedefi
{
    void Ac(string varlik, long id);

    void Liste(string varlik);

    /// <summary>The new record's id, or null when the form was cancelled.</summary>
    long? YeniKayit(string varlik);

    void Sayfa(string ad, Dictionary<string, string> parametreler);

    void Rapor(string ad);

    /// <summary>Writes the registered document of the record (BelgeYaz) and opens it.</summary>
    void Yazdir(string varlik, long id, string belge);
}

/// <summary>Navigation used by pages; it forwards to the shell's <see cref="IGezginHedefi"/>.</summary>
public static class Gezgin
{
    public static IGezginHedefi? Hedef { get; set; }

    public static void Ac(string varlik, long id) => Hedef?.Ac(varlik, id);

    public static void Liste(string varlik) => Hedef?.Liste(varlik);

    public static long? YeniKayit(string varlik) => Hedef?.YeniKayit(varlik);

    /// <summary>Opens a page; parameters are an anonymous object (see <see cref="MetinSozlugu"/>).</summary>
    public static void Sayfa(string ad, object? parametreler = null) => Hedef?.Sayfa(ad, MetinSozlugu(parametreler) ?? new());

    public static void Rapor(string ad) => Hedef?.Rapor(ad);

    public static void Yazdir(string varlik, long id, string belge) => Hedef?.Yazdir(varlik, id, belge);

    /// <summary>
    /// Page parameters as text: the public properties of an (anonymous) object, null ones left out;
    /// a plain value (a record id) becomes "id"; null gives null.
    /// </summary>
    public static Dictionary<string, string>? MetinSozlugu(object? parametreler)
    {
        if (parametreler == null) return null;
        var s = new Dictionary<string, string>(StringComparer.Ordinal);
        if (parametreler is IConvertible) s["id"] = Cevir.Metin(parametreler);
        else if (parametreler is IEnumerable<KeyValuePair<string, string>> sozluk)
            foreach (var (ad, deger) in sozluk) s[ad] = deger;
        else
            foreach (var p in parametreler.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.GetIndexParameters().Length == 0 && p.GetValue(parametreler) is { } deger) s[p.Name] = Cevir.Metin(deger);
        return s;
    }
}

/// <summary>
/// What a page is drawn with: its name and parameters as text. <see cref="Yenile"/> asks the shell to
/// draw the page again with the (possibly changed) parameters.
/// </summary>
public sealed class SayfaBaglami
{
    private readonly Action<SayfaBaglami>? _yenile;

    public SayfaBaglami(string ad, IDictionary<string, string>? parametreler = null, Action<SayfaBaglami>? yenile = null)
    {
        Ad = ad;
        Parametreler = parametreler == null ? new(StringComparer.Ordinal) : new(parametreler, StringComparer.Ordinal);
        _yenile = yenile;
    }

    public string Ad { get; }

    public Dictionary<string, string> Parametreler { get; }

    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var d) ? d : null;

    /// <summary>The parameter converted to <typeparamref name="T"/>; default when missing or unreadable.</summary>
    public T? Al<T>(string ad)
    {
        if (Al(ad) is not { } s) return default;
        if (s is T t) return t;
        try
        {
            return (T)Convert.ChangeType(s, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return default;
        }
    }

    public void Yenile() => _yenile?.Invoke(this);
}

/// <summary>A page with its title, subtitle and header action buttons.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }

    public string? Baslik { get; }

    public string? AltBaslik { get; set; }

    public List<UIElement> Aksiyonlar { get; } = new();
}

/*
 * Holds, per entity name, the callbacks a sector project registers. Save and delete hooks and
 * virtual-field calculators go into lists that grow in registration order. Action conditions,
 * document conditions and row tones keep a single function each, so a later registration replaces
 * an earlier one. The public registration methods fill these stores. IslemAcik, BelgeAcik and Renk
 * evaluate them and fall back to a default when nothing is registered. The internal accessors hand
 * the hook lists to the rest of CY.Veri. Every string key is compared ordinally, so entity names
 * are case-sensitive.
 */
namespace CY.Veri;

/// <summary>
/// The rules a sector project registers: save and delete hooks, virtual fields, action and
/// document conditions, row tones, the demo loader and the in-app tests. Registrations that need
/// screen types are extension methods in CY.Arayuz.
/// </summary>
public class Davranis
{
    /// <summary>
    /// Before-save hooks return a Kayit, unlike the after-save hooks in the next field, which
    /// return nothing.
    /// </summary>
    private readonly Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> _onceler = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> _sonralar = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Action<Kayit, Uygulama>>> _silOnceler = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Action<Kayit, Uygulama>>> _silSonralar = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> _sanallar = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the (entity, slot) tuple, whose default equality compares the string part
    /// ordinally, matching the other dictionaries.
    /// </summary>
    private readonly Dictionary<(string, int), Func<Kayit, Uygulama, bool>> _islemKosullari = new();
    private readonly Dictionary<string, Func<Kayit, Uygulama, bool>> _belgeKosullari = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<Kayit, Uygulama, string?>> _satirRenkleri = new(StringComparer.Ordinal);
    private readonly List<(string Ad, Action<Uygulama> Test)> _testler = new();

    /// <summary>
    /// Liste creates the entity's list on first use, so registering for an entity that has no hooks
    /// yet never throws, and hooks stay in the order they were added.
    /// </summary>
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesap) => Liste(_sanallar, varlik).Add((alan, hesap));
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> kanca) => Liste(_onceler, varlik).Add(kanca);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => Liste(_sonralar, varlik).Add(kanca);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Liste(_silOnceler, varlik).Add(kanca);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> kanca) => Liste(_silSonralar, varlik).Add(kanca);

    /// <summary>Enables the record action in <paramref name="slot"/> only when the condition holds.</summary>
    public void IslemKosulu(string varlik, int slot, Func<Kayit, Uygulama, bool> kosul) => _islemKosullari[(varlik, slot)] = kosul;

    /// <summary>
    /// Keyed by document name alone; a second registration for the same document replaces the
    /// first.
    /// </summary>
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => _belgeKosullari[belge] = kosul;

    /// <summary>The tone of a record's row in lists (gri, mavi, sari, kirmizi, yesil) or null.</summary>
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => _satirRenkleri[varlik] = renk;

    /// <summary>
    /// Only one loader is kept; calling Demo again replaces it, and DemoYukleyici stays null until
    /// Demo is called.
    /// </summary>
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;

    /// <summary>
    /// Tests are kept in a list, so they run in registration order and duplicate names are allowed.
    /// </summary>
    public void Test(string ad, Action<Uygulama> test) => _testler.Add((ad, test));

    public Action<Uygulama>? DemoYukleyici { get; private set; }

    /// <summary>
    /// Returns true when no condition is registered, so actions are enabled by default; otherwise
    /// the condition's result decides, and any exception it throws reaches the caller.
    /// </summary>
    public bool IslemAcik(string varlik, int slot, Kayit k, Uygulama app) =>
        !_islemKosullari.TryGetValue((varlik, slot), out var kosul) || kosul(k, app);

    /// <summary>
    /// Same default as IslemAcik: a document with no registered condition is always available.
    /// </summary>
    public bool BelgeAcik(string belge, Kayit k, Uygulama app) =>
        !_belgeKosullari.TryGetValue(belge, out var kosul) || kosul(k, app);

    /// <summary>
    /// Returns null both when the entity has no tone function and when the function itself returns
    /// null.
    /// </summary>
    public string? Renk(string varlik, Kayit k, Uygulama app) => _satirRenkleri.TryGetValue(varlik, out var renk) ? renk(k, app) : null;

    /// <summary>Runs every registered in-app test on <paramref name="app"/>; null means passed, otherwise the failure message.</summary>
    public List<(string Ad, string? Hata)> TestleriCalistir(Uygulama app)
    {
        var sonuclar = new List<(string, string?)>();
        // Each test runs inside its own try, so a throwing test records its message and the
        // remaining tests still run.
        foreach (var (ad, test) in _testler)
        {
            try
            {
                test(app);
                sonuclar.Add((ad, null));
            }
            catch (Exception e)
            {
                sonuclar.Add((ad, e.Message));
            }
        }
        return sonuclar;
    }

    /// <summary>
    /// These accessors go through Liste, so asking about an entity with no hooks adds an empty list
    /// for it. They return the stored list itself, typed as read-only, so hooks registered later
    /// also appear through it.
    /// </summary>
    internal IReadOnlyList<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>> Onceler(string v) => Liste(_onceler, v);
    internal IReadOnlyList<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> Sonralar(string v) => Liste(_sonralar, v);
    internal IReadOnlyList<Action<Kayit, Uygulama>> SilOnceler(string v) => Liste(_silOnceler, v);
    internal IReadOnlyList<Action<Kayit, Uygulama>> SilSonralar(string v) => Liste(_silSonralar, v);
    internal IReadOnlyList<(string Alan, Func<Kayit, Uygulama, object?> Hesap)> Sanallar(string v) => Liste(_sanallar, v);

    private static List<T> Liste<T>(Dictionary<string, List<T>> sozluk, string varlik)
    {
        // The chained assignment stores the new list in the dictionary and in the local variable
        // in one step.
        if (!sozluk.TryGetValue(varlik, out var liste)) sozluk[varlik] = liste = new List<T>();
        return liste;
    }
}

using System.Collections;

namespace CY.Veri;

/// <summary>One record: column name to value. A missing key reads as null.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.MetinVeyaNull(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.TamVeyaNull(this[alan]);
    public bool Bool(string alan) => Cevir.Bool(this[alan]);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);

    /// <summary>Copies the other record's keys over this one; the other record wins.</summary>
    public Kayit Birlestir(Kayit diger)
    {
        foreach (var (a, v) in diger) this[a] = v;
        return this;
    }

    public Kayit Kopya() => new(this);
}

/// <summary>
/// A filter: <c>["alan"] = deger</c> means equality, a key ending in " &gt;", " &gt;=", " &lt;",
/// " &lt;=" or " !=" compares with that operator, an array value means IN, and a bare string is
/// added as SQL as it stands. All parts are joined with AND.
/// </summary>
public class Kosul : IEnumerable<KeyValuePair<string, object?>>
{
    private static readonly string[] Isleclar = { ">=", "<=", "!=", ">", "<" };
    private readonly List<KeyValuePair<string, object?>> _ogeler = new();
    private readonly List<string> _ham = new();

    public object? this[string anahtar]
    {
        set
        {
            _ogeler.RemoveAll(x => x.Key == anahtar);
            _ogeler.Add(new(anahtar, value));
        }
    }

    public void Add(string anahtar, object? deger) => this[anahtar] = deger;

    public void Add(string hamSql) => _ham.Add(hamSql);

    public Kosul Kopya()
    {
        var k = new Kosul();
        k._ogeler.AddRange(_ogeler);
        k._ham.AddRange(_ham);
        return k;
    }

    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = a.Kopya();
        foreach (var (anahtar, deger) in b._ogeler) k[anahtar] = deger;
        k._ham.AddRange(b._ham);
        return k;
    }

    /// <summary>The WHERE text without the keyword, "1 = 1" when empty; values go to <paramref name="p"/>.</summary>
    public string Sql(List<object?> p)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in _ogeler)
        {
            var alan = anahtar.Trim();
            var islec = "=";
            foreach (var i in Isleclar)
            {
                if (!alan.EndsWith(" " + i, StringComparison.Ordinal)) continue;
                islec = i;
                alan = alan[..^i.Length].Trim();
                break;
            }
            if (deger is IEnumerable liste and not string)
            {
                var degerler = liste.Cast<object?>().ToList();
                p.AddRange(degerler);
                parcalar.Add(degerler.Count == 0 ? "0 = 1"
                    : "`" + alan + "` " + (islec == "!=" ? "NOT IN" : "IN") + " (" + string.Join(", ", degerler.Select(_ => "?")) + ")");
            }
            else
            {
                p.Add(deger);
                parcalar.Add("`" + alan + "` " + islec + " ?");
            }
        }
        parcalar.AddRange(_ham.Select(h => "(" + h + ")"));
        return parcalar.Count == 0 ? "1 = 1" : string.Join(" AND ", parcalar);
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() =>
        _ogeler.Concat(_ham.Select(h => new KeyValuePair<string, object?>(h, null))).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

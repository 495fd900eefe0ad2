using System.Collections;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// The data file (SQLite). SQL is given with backtick names and <c>?</c> placeholders taken in
/// order; a list passed as a value stands for one placeholder per item (for IN lists).
/// </summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _baglanti;
    private readonly Dictionary<string, HashSet<string>> _kolonlar = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _sqlOnbellek = new(StringComparer.Ordinal);
    private int _derinlik;

    public Db(string dosya)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        _baglanti.Open();
    }

    /// <summary>Records kept under a short key for the run (the demo's suppliers, for example).</summary>
    public KayitSozlugu Sir { get; } = new();

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var okuyucu = komut.ExecuteReader();
        var satirlar = new List<Kayit>();
        while (okuyucu.Read())
        {
            var k = new Kayit();
            for (var i = 0; i < okuyucu.FieldCount; i++)
                k[okuyucu.GetName(i)] = okuyucu.GetValue(i) switch { DBNull => null, double d => (decimal)d, var v => v };
            satirlar.Add(k);
        }
        return satirlar;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    public object? Deger(string sql, params object?[] p) => Satir(sql, p)?.Values.FirstOrDefault();

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    public string? DegerMetin(string sql, params object?[] p) => Cevir.MetinVeyaNull(Deger(sql, p));

    public List<object?> Kolon(string sql, params object?[] p) => Satirlar(sql, p).Select(k => k.Values.FirstOrDefault()).ToList();

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    public int Sorgu(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Plain INSERT of the table's own columns (other keys are left out); gives the new id.</summary>
    public long Ekle(string tablo, Kayit degerler)
    {
        var alanlar = degerler.Keys.Where(Kolonlar(tablo).Contains).ToList();
        Sorgu("INSERT INTO `" + tablo + "` (" + string.Join(", ", alanlar.Select(a => "`" + a + "`")) + ") VALUES ("
            + string.Join(", ", alanlar.Select(_ => "?")) + ")", alanlar.Select(a => degerler[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Plain UPDATE of the given columns of one row.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Keys.Where(a => a != "id" && Kolonlar(tablo).Contains(a)).ToList();
        if (alanlar.Count == 0) return;
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", alanlar.Select(a => "`" + a + "` = ?")) + " WHERE `id` = ?",
            alanlar.Select(a => degerler[a]).Append(id).ToArray());
    }

    public void SilId(string tablo, long id) => Sorgu("DELETE FROM `" + tablo + "` WHERE `id` = ?", id);

    /// <summary>Runs the work as one transaction; nested calls become savepoints. An exception rolls back and is rethrown.</summary>
    public void Islem(Action islem) => Islem(() => { islem(); return 0; });

    public T Islem<T>(Func<T> islem)
    {
        var ad = "k" + _derinlik++;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            var sonuc = islem();
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally
        {
            _derinlik--;
        }
    }

    /// <summary>An SQL expression giving the yyyy-MM-dd day of a date-time column.</summary>
    public string GunIfadesi(string kolonSql) => "substr(" + kolonSql + ", 1, 10)";

    /// <summary>The column names of a table (empty when it does not exist).</summary>
    public HashSet<string> Kolonlar(string tablo)
    {
        if (!_kolonlar.TryGetValue(tablo, out var kolonlar))
        {
            kolonlar = Satirlar("SELECT `name` FROM pragma_table_info(?)", tablo).Select(k => k.Metin("name")).ToHashSet(StringComparer.Ordinal);
            if (kolonlar.Count > 0) _kolonlar[tablo] = kolonlar;
        }
        return kolonlar;
    }

    private SqliteCommand Komut(string sql, object?[]? p)
    {
        var komut = _baglanti.CreateCommand();
        komut.CommandText = AdliSql(sql);
        var degerler = (p ?? Array.Empty<object?>())
            .SelectMany(d => d is IEnumerable liste and not string and not byte[] ? liste.Cast<object?>() : new[] { d });
        var i = 0;
        foreach (var d in degerler)
            komut.Parameters.AddWithValue("@p" + ++i, d switch
            {
                null => DBNull.Value,
                bool b => b ? 1L : 0L,
                decimal m => (double)m,
                int n => (long)n,
                _ => d,
            });
        return komut;
    }

    // Numbers each "?" outside quotes as @p1, @p2 … since the SQLite driver binds by name.
    private string AdliSql(string sql)
    {
        if (_sqlOnbellek.TryGetValue(sql, out var hazir)) return hazir;
        var sb = new StringBuilder();
        char? tirnak = null;
        var n = 0;
        foreach (var c in sql)
        {
            if (tirnak == null && c is '\'' or '"' or '`') tirnak = c;
            else if (c == tirnak) tirnak = null;
            if (c == '?' && tirnak == null) sb.Append("@p").Append(++n);
            else sb.Append(c);
        }
        return _sqlOnbellek[sql] = sb.ToString();
    }

    public void Dispose() => _baglanti.Dispose();
}

/// <summary>Records by a short key; a missing key reads null.</summary>
public sealed class KayitSozlugu
{
    private readonly Dictionary<string, Kayit> _kayitlar = new(StringComparer.Ordinal);

    public Kayit? this[string anahtar]
    {
        get => _kayitlar.GetValueOrDefault(anahtar);
        set
        {
            if (value is null) _kayitlar.Remove(anahtar);
            else _kayitlar[anahtar] = value;
        }
    }
}

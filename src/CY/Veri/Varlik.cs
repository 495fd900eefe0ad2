namespace CY.Veri;

/// <summary>One field of an entity. Virtual fields (<c>Sanal</c>) are computed, not stored.</summary>
public sealed class AlanTanimi
{
    public AlanTanimi(string ad, string tur, string etiket)
    {
        Ad = ad;
        Tur = tur;
        Etiket = etiket;
    }

    public string Ad { get; }

    /// <summary>metin, uzun, sifre, tam, ondalik, para, miktar, bool, tarih, tarihsaat, secim, coklu, ref or sanal.</summary>
    public string Tur { get; }

    public string Etiket { get; }
    public bool Zorunlu { get; init; }
    public object? Varsayilan { get; init; }

    /// <summary>The referenced table of a <c>ref</c> field.</summary>
    public string? Ref { get; init; }

    /// <summary>Choice value to label, in display order.</summary>
    public IReadOnlyDictionary<string, string>? Secenekler { get; init; }

    /// <summary>Choice value to tone (yesil, sari, kirmizi …).</summary>
    public IReadOnlyDictionary<string, string>? Renkler { get; init; }

    public bool Saklanir => Tur != "sanal";

    public string SqlTur => Tur switch
    {
        "tam" or "bool" or "ref" => "INTEGER",
        "ondalik" or "para" or "miktar" => "REAL",
        _ => "TEXT",
    };
}

/// <summary>A record action shown on the record page in slot order; it opens a page with parameters.</summary>
public sealed record IslemTanimi(string Etiket, string Simge, string Sayfa, Func<Kayit, object> Parametreler);

/// <summary>One entity: its table, labels, fields, lines, computed fields, actions and documents.</summary>
public sealed class VarlikTanimi
{
    public VarlikTanimi(string ad, string tekil, string cogul, string gorunum, string sira, params AlanTanimi[] alanlar)
    {
        Ad = ad;
        Tekil = tekil;
        Cogul = cogul;
        Gorunum = gorunum;
        Sira = sira;
        Alanlar = alanlar;
    }

    public string Ad { get; }
    public string Tekil { get; }
    public string Cogul { get; }

    /// <summary>The field that names a record (GorunumAdi).</summary>
    public string Gorunum { get; }

    /// <summary>Default ORDER BY of lists.</summary>
    public string Sira { get; }

    public IReadOnlyList<AlanTanimi> Alanlar { get; }

    /// <summary>Line-item table and the key in it that points at this header.</summary>
    public string? KalemTablosu { get; init; }
    public string? KalemAnahtari { get; init; }

    /// <summary>An auto number: field and prefix, e.g. fis_no with "S" gives S-202612-00001.</summary>
    public (string Alan, string Onek)? Numara { get; init; }

    /// <summary>Computed fields of the header and its lines (lines are null when none were sent).</summary>
    public Action<Kayit, List<Kayit>?>? Hesap { get; init; }

    public IReadOnlyList<IslemTanimi> Islemler { get; init; } = Array.Empty<IslemTanimi>();

    /// <summary>Documents offered on the record page: registered code and label.</summary>
    public IReadOnlyList<(string Kod, string Ad)> Belgeler { get; init; } = Array.Empty<(string, string)>();

    /// <summary>Columns of the generic list; null takes the first plain fields.</summary>
    public IReadOnlyList<string>? Liste { get; init; }

    /// <summary>Fields the rules compute; the record form leaves them out.</summary>
    public IReadOnlyList<string> Hesaplanan { get; init; } = Array.Empty<string>();

    /// <summary>System tables stay out of the ordinary menus.</summary>
    public bool Sistem { get; init; }

    public AlanTanimi? Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad);
}

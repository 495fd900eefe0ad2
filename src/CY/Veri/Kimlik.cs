using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>
/// The signed-in user. While no active user exists the program runs without a login and with full
/// authority; otherwise the start screen signs a user in.
/// </summary>
public sealed class Kimlik
{
    private const string Onek = "pbkdf2$";
    private const int Tekrar = 100_000;

    // Tables each role may change; managers and sessions without a login may change anything.
    private static readonly Dictionary<string, string[]> Yazma = new(StringComparer.Ordinal)
    {
        ["kasiyer"] = new[] { "satis", "musteri", "veresiye_hareket", "kasa_gun", "gider" },
        ["reyon"] = new[] { "urun", "urun_kategori", "parti_skt", "stok_hareket", "sayim", "alis_fatura", "tedarikci_eslestirme" },
        ["muhasebe"] = new[] { "alis_fatura", "tedarikci", "tedarikci_hareket", "tedarikci_eslestirme", "gider", "kasa_gun", "mevzuat_takip" },
    };

    private readonly Db _db;

    public Kimlik(Db db) => _db = db;

    public Kayit? Kullanici { get; private set; }
    public bool Girisli => Kullanici != null;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    public bool Yonetici => Rol == "yonetici";

    /// <summary>A login is asked for only when at least one active user exists.</summary>
    public bool GirisGerekli => _db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici` WHERE `aktif` = 1") > 0;

    public bool GirisYap(string kullaniciAdi, string sifre)
    {
        var k = _db.Satir("SELECT * FROM `sistem_kullanici` WHERE `kullanici_adi` = ? AND `aktif` = 1", kullaniciAdi.Trim());
        if (k == null || !SifreDogrula(sifre, k.MetinVeyaNull("sifre"))) return false;
        Kullanici = k;
        return true;
    }

    /// <summary>"oku" or "yaz" on a table; system tables stay with managers.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (!Girisli || Yonetici) return true;
        if (varlik.StartsWith("sistem_", StringComparison.Ordinal)) return false;
        return islem == "oku" || Yazma.TryGetValue(Rol ?? string.Empty, out var tablolar) && tablolar.Contains(varlik);
    }

    public static bool SifreDogrula(string sifre, string? kayitliSifre)
    {
        var p = (kayitliSifre ?? string.Empty).Split('$');
        if (p.Length != 3 || !OzetMi(kayitliSifre!)) return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[1]), Tekrar, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[2]));
    }

    public static string SifreOzeti(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        return Onek + Convert.ToBase64String(tuz) + "$"
            + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tekrar, HashAlgorithmName.SHA256, 32));
    }

    public static bool OzetMi(string sifre) => sifre.StartsWith(Onek, StringComparison.Ordinal);
}

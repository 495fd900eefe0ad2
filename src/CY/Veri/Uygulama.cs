using System.Globalization;

namespace CY.Veri;

/// <summary>Folders of one data set: the data file, stored attachments and written documents.</summary>
public sealed class Yollar
{
    public Yollar(string veriKlasoru) => VeriKlasoru = veriKlasoru;

    public string VeriKlasoru { get; }
    public string BelgelerKlasoru => Path.Combine(VeriKlasoru, "Belgeler");
    public string EklerKlasoru => Path.Combine(VeriKlasoru, "Ekler");
    public string VeriDosyasi => Path.Combine(VeriKlasoru, "veri.db");
}

/// <summary>
/// One open data set with the sector's rules: every read and save of records goes through here, so
/// the hooks registered on <see cref="Davranis"/> run for every entry point.
/// </summary>
public class Uygulama : IDisposable
{
    public Uygulama(string veriKlasoru, Davranis davranis)
    {
        Directory.CreateDirectory(veriKlasoru);
        Yollar = new Yollar(veriKlasoru);
        Davranis = davranis;
        Db = new Db(Yollar.VeriDosyasi);
        foreach (var v in Sema.Varliklar.Values)
        {
            var kolonlar = v.Alanlar.Where(a => a.Saklanir).Select(a => ", `" + a.Ad + "` " + a.SqlTur);
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `" + v.Ad + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT" + string.Concat(kolonlar) + ")");
        }
        Kimlik = new Kimlik(Db);
    }

    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Yollar Yollar { get; }
    public Davranis Davranis { get; }

    /// <summary>Notices for the user: kind (basari, bilgi, uyari, hata) and text.</summary>
    public event Action<string, string>? Bildirildi;

    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);

    /// <summary>An in-app test assertion: a false condition fails the test with the message.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException(mesaj);
    }

    public VarlikTanimi Varlik(string tablo) =>
        Sema.Varliklar.TryGetValue(tablo, out var v) ? v : throw new Hata("Tanımsız kayıt türü: " + tablo);

    public bool VarlikVar(string tablo) => Sema.Varliklar.ContainsKey(tablo);

    /// <summary>
    /// Saves a record: a partial update is merged into the stored row, computed fields are filled,
    /// the KaydetOnce hooks run (their result is saved), header and lines are written, then the
    /// KaydetSonra hooks and the audit row. All of it is one transaction; a rule's Hata undoes it.
    /// Lines, when given, replace the stored ones. An id that does not exist yet is inserted as is.
    /// </summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? Satirlar = null, KaydetSecenek? Secenek = null)
    {
        var v = Varlik(tablo);
        var secenek = Secenek ?? new KaydetSecenek();
        var kaydedilenId = Surerken(() => Db.Islem(() =>
        {
            var eski = id is long i ? Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", i) : null;
            var yeni = eski?.Kopya() ?? new Kayit();
            foreach (var (a, d) in kayit) yeni[a] = d;
            if (eski == null)
            {
                yeni.Remove("id");
                if (id != null) yeni["id"] = id;
                foreach (var a in v.Alanlar.Where(a => a.Varsayilan != null && !yeni.ContainsKey(a.Ad))) yeni[a.Ad] = a.Varsayilan;
            }
            var kalemler = Satirlar?.ToList();
            v.Hesap?.Invoke(yeni, kalemler);
            if (secenek.Denetim) Denetle(v, yeni);
            foreach (var once in Davranis.Onceler(tablo)) yeni = once(yeni, eski, this, kalemler);
            // Again, since a hook may have changed what the computed fields rest on (payments).
            v.Hesap?.Invoke(yeni, kalemler);
            if (eski == null && v.Numara is { } numara && yeni.Bos(numara.Alan)) yeni[numara.Alan] = YeniNumara(tablo, numara.Alan, numara.Onek);
            var yeniId = eski == null ? Db.Ekle(tablo, yeni) : eski.Id;
            if (eski != null) Db.Guncelle(tablo, yeni, yeniId);
            yeni["id"] = yeniId;
            if (kalemler != null && v.KalemTablosu is { } kt) KalemleriYaz(kt, v.KalemAnahtari!, yeniId, kalemler);
            foreach (var sonra in Davranis.Sonralar(tablo)) sonra(yeni, eski, this, kalemler);
            // Internal recalculations (Denetim off) are not user edits, so they leave no audit row.
            if (secenek.Denetim) KayitEkle(eski == null ? "ekle" : "guncelle", tablo, yeniId, GorunumAdi(v, yeni));
            return yeniId;
        }));
        // Only the save the user started notifies, not those its hooks make.
        if (!secenek.Sessiz && _suren == 0) Bildir("basari", v.Tekil + " kaydedildi.");
        return kaydedilenId;
    }

    // Saves under way; more than one means a hook is saving.
    private int _suren;

    private long Surerken(Func<long> kaydet)
    {
        _suren++;
        try { return kaydet(); }
        finally { _suren--; }
    }

    /// <summary>Deletes a record and its lines; SilOnce hooks may refuse with a Hata.</summary>
    public void Sil(string tablo, long id)
    {
        var v = Varlik(tablo);
        Db.Islem(() =>
        {
            var k = Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", id) ?? throw new Hata(v.Tekil + " bulunamadı.");
            foreach (var once in Davranis.SilOnceler(tablo)) once(k, this);
            if (v.KalemTablosu != null) Db.Sorgu("DELETE FROM `" + v.KalemTablosu + "` WHERE `" + v.KalemAnahtari + "` = ?", id);
            Db.SilId(tablo, id);
            foreach (var sonra in Davranis.SilSonralar(tablo)) sonra(k, this);
            KayitEkle("sil", tablo, id, GorunumAdi(v, k));
        });
        Bildir("basari", v.Tekil + " silindi.");
    }

    /// <summary>The stored row with its virtual fields, or null.</summary>
    public Kayit? Bul(string tablo, long id) =>
        Listele(tablo, new Kosul { ["id"] = id }, null, 1).FirstOrDefault();

    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sira = null, int? limit = null, int offset = 0)
    {
        var p = new List<object?>();
        var sql = "SELECT * FROM `" + tablo + "` WHERE " + (kosul ?? new Kosul()).Sql(p) + " ORDER BY " + (sira ?? Varlik(tablo).Sira);
        if (limit != null) sql += " LIMIT " + limit.Value.ToString(CultureInfo.InvariantCulture) + " OFFSET " + offset.ToString(CultureInfo.InvariantCulture);
        var satirlar = Db.Satirlar(sql, p.ToArray());
        foreach (var k in satirlar)
            foreach (var (alan, hesap) in Davranis.Sanallar(tablo))
                k[alan] = hesap(k, this);
        return satirlar;
    }

    public int Say(string tablo, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM `" + tablo + "` WHERE " + (kosul ?? new Kosul()).Sql(p), p.ToArray());
    }

    public decimal Topla(string tablo, string alan, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return Db.DegerOndalik("SELECT COALESCE(SUM(`" + alan + "`), 0) FROM `" + tablo + "` WHERE " + (kosul ?? new Kosul()).Sql(p), p.ToArray());
    }

    /// <summary>The stored lines of a header, in the order they were written.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var v = Varlik(tablo);
        return v.KalemTablosu == null ? new List<Kayit>()
            : Db.Satirlar("SELECT * FROM `" + v.KalemTablosu + "` WHERE `" + v.KalemAnahtari + "` = ? ORDER BY `id`", id);
    }

    /// <summary>A general setting (sistem_ayar), or the default when it is not set.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `sistem_ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar(anahtar) ?? varsayilan;

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) =>
        Ayar(anahtar) is { } s && Tr.SayiCoz(s) is { } d ? d : varsayilan;

    public bool SektorAyarBool(string anahtar, bool varsayilan = false) =>
        Ayar(anahtar) is { } s ? Cevir.Bool(s) : varsayilan;

    public long SektorAyarTam(string anahtar, long varsayilan) =>
        Ayar(anahtar) is { } s && Tr.SayiCoz(s) is { } d ? (long)d : varsayilan;

    public string GorunumAdi(string tablo, long id)
    {
        var k = Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", id);
        return k == null ? "#" + id.ToString(CultureInfo.InvariantCulture) : GorunumAdi(Varlik(tablo), k);
    }

    /// <summary>The display name of a row already at hand.</summary>
    public static string GorunumAdi(VarlikTanimi v, Kayit k)
    {
        var alan = v.Alan(v.Gorunum);
        var ad = alan?.Tur is "tarih" or "tarihsaat" ? Tr.TarihBicim(k[v.Gorunum]) : k.Metin(v.Gorunum);
        return ad.Length > 0 ? ad : "#" + k.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The label of a coded value; a multi-choice value lists its labels.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var secenekler = VarlikVar(tablo) ? Varlik(tablo).Alan(alan)?.Secenekler : null;
        var metin = Cevir.Metin(deger);
        if (secenekler == null) return metin;
        return string.Join(", ", metin.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => secenekler.TryGetValue(d, out var e) ? e : d));
    }

    public string KullaniciAdi(long? kullaniciId)
    {
        var k = kullaniciId is > 0 ? Db.Satir("SELECT `ad_soyad`, `kullanici_adi` FROM `sistem_kullanici` WHERE `id` = ?", kullaniciId.Value) : null;
        return k == null ? string.Empty : !k.Bos("ad_soyad") ? k.Metin("ad_soyad") : k.Metin("kullanici_adi");
    }

    /// <summary>Writes one audit row (sistem_kayit) with the current user.</summary>
    public void KayitEkle(string islem, string? varlik, long? kayitId, string ozet)
    {
        var kullanici = Kimlik.Kullanici?.Id;
        Db.Ekle("sistem_kayit", new Kayit
        {
            ["tarih"] = Tr.Simdi(), ["varlik"] = varlik, ["kayit_id"] = kayitId, ["islem"] = islem, ["ozet"] = ozet,
            ["kullanici_id"] = kullanici, ["kullanici_ad"] = KullaniciAdi(kullanici),
        });
    }

    /// <summary>Copies an attachment into the data folder and gives the stored path.</summary>
    public string? DosyaKaydet(string kaynakYol, string varlik)
    {
        if (!File.Exists(kaynakYol)) return null;
        var klasor = Path.Combine(Yollar.EklerKlasoru, varlik);
        Directory.CreateDirectory(klasor);
        var hedef = Path.Combine(klasor, Saat.Simdi.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Path.GetFileName(kaynakYol));
        File.Copy(kaynakYol, hedef, true);
        return hedef;
    }

    public void Dispose() => Db.Dispose();

    private static void Denetle(VarlikTanimi v, Kayit k)
    {
        var hatalar = v.Alanlar.Where(a => a.Zorunlu && k.Bos(a.Ad)).ToDictionary(a => a.Ad, a => a.Etiket + " boş bırakılamaz.");
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    // Prefix-yyyyMM-00001, counting on from the highest number of the month.
    private string YeniNumara(string tablo, string alan, string onek)
    {
        var bas = onek + "-" + Saat.Bugun.ToString("yyyyMM", CultureInfo.InvariantCulture) + "-";
        var son = Db.DegerTam("SELECT MAX(CAST(substr(`" + alan + "`, ?) AS INTEGER)) FROM `" + tablo + "` WHERE `" + alan + "` LIKE ?", bas.Length + 1, bas + "%");
        return bas + (son + 1).ToString("00000", CultureInfo.InvariantCulture);
    }

    // Lines that carry the id of a stored line of this header are updated, the rest inserted, and
    // stored lines left out of the list deleted, so line ids stay stable for what points at them.
    private void KalemleriYaz(string tablo, string anahtar, long ustId, List<Kayit> kalemler)
    {
        var mevcut = Db.KolonTam("SELECT `id` FROM `" + tablo + "` WHERE `" + anahtar + "` = ?", ustId).ToHashSet();
        foreach (var k in kalemler)
        {
            k[anahtar] = ustId;
            if (mevcut.Remove(k.Id)) Db.Guncelle(tablo, k, k.Id);
            else
            {
                k.Remove("id");
                k["id"] = Db.Ekle(tablo, k);
            }
        }
        foreach (var id in mevcut) Db.SilId(tablo, id);
    }
}

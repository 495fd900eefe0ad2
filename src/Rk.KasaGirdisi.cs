/*
 * Holds plain data types with no behaviour beyond one sum: checkout input with its basket and
 * removed lines, receipt lines, and four aging buckets. Amounts typed at the register stay as
 * unparsed strings here.
 */
namespace RafKasaMarket;

using System;
using System.Collections.Generic;

public static partial class Rk
{

public sealed record Yaslandirma(decimal G0_30, decimal G31_60, decimal G61_90, decimal G90Ustu)
{
    /// <summary>
    /// Adds the four buckets, so 100 + 50 + 0 + 25 gives 175.
    /// </summary>
    public decimal Toplam => G0_30 + G31_60 + G61_90 + G90Ustu;
}

public sealed record SepetGirdisi(long UrunId, string Miktar, string BirimFiyat, string IndirimYuzde, string OkunanBarkod);

public sealed class KasaGirdisi
{
    public string OnaySifre { get; init; }
    public long? MusteriId { get; init; }
    public string OkcFisNo { get; init; }
    public string Aciklama { get; init; }
    public string FisIndirimi { get; init; }
    public string Nakit { get; init; }
    public string Kart { get; init; }
    public string Veresiye { get; init; }
    public string AlinanNakit { get; init; }
    /// <summary>
    /// Collections default to empty, so callers that leave them out can still iterate them without
    /// a null check.
    /// </summary>
    public IReadOnlyList<SepetGirdisi> Kalemler { get; init; } = Array.Empty<SepetGirdisi>();
    public IReadOnlyList<SilinenSatir> Silinen { get; init; } = Array.Empty<SilinenSatir>();
    public long SatisId { get; init; }
    public long IadeKaynakId { get; init; }
    public IReadOnlyDictionary<long, string> IadeMiktarlari { get; init; } = new Dictionary<long, string>();
    /// <summary>
    /// Defaults to "nakit" when the initializer leaves it out.
    /// </summary>
    public string IadeYontemi { get; init; } = "nakit";
}

public sealed record SilinenSatir(string Ad, decimal Miktar, decimal Tutar);

public sealed record FisSatiri(string Ad, string MiktarFiyat, string Tutar);
}

/*
 * Declares immutable, value-equal records nested in the partial class Rk that carry results
 * between parts of the program: receipt contents, discount figures, audit rows, parsed scale
 * barcodes, barcode lookups and per-product rules.
 */
namespace RafKasaMarket;

using CY.Veri;
using System.Collections.Generic;

public static partial class Rk
{
    /// <summary>
    /// Every receipt value is held as an already-formatted string, and each total row carries its
    /// own bold flag.
    /// </summary>
    public sealed record FisVerisi(
        string FirmaAdi,
        IReadOnlyList<string> FirmaSatirlari,
        bool Iade,
        string FisNo,
        string TarihSaat,
        string Kasiyer,
        IReadOnlyList<FisSatiri> Satirlar,
        IReadOnlyList<(string Etiket, string Deger, bool Kalin)> Toplamlar,
        IReadOnlyList<(string Sinif, string Deger)> Kdv,
        IReadOnlyList<(string Ad, string Deger)> Odemeler,
        string Musteri,
        string MusteriBakiye,
        string OkcFisNo);

    public sealed record SktIndirimi(decimal Oran, decimal Fiyat, bool Zararina, int Gun);

    /// <summary>
    /// Tutar defaults to null, so callers may leave the amount out.
    /// </summary>
    public sealed record DenetimSatiri(
        string Zaman,
        string Tur,
        long? SatisId,
        string FisNo,
        string Ozet,
        string Kullanici,
        decimal? Tutar = null);

    /// <summary>
    /// Kg and Tutar are both nullable, so either one may be absent.
    /// </summary>
    public sealed record TeraziBarkodu(
        string Onek,
        string Mod,
        long Plu,
        long Deger,
        decimal? Kg,
        decimal? Tutar,
        bool Kontrol);

    /// <summary>
    /// Terazi is nullable, so a result can exist without scale-barcode fields.
    /// </summary>
    public sealed record BarkodSonucu(
        Kayit Urun,
        decimal Miktar,
        TeraziBarkodu? Terazi);

    public sealed record UrunKurali(
        Kayit? Kategori,
        decimal Marj,
        string Yuvarlama,
        bool Skt,
        int SktUyariGun,
        bool Alkol,
        bool Tutun);
}

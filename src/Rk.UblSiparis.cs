/*
 * Plain immutable record types with value equality, nested in the static partial class Rk, holding
 * invoice, party, line and order-row data; no behavior is defined here.
 */
using System.Collections.Generic;
using CY.Veri;

namespace RafKasaMarket;

public static partial class Rk
{
    public sealed record UblKalem(string Ad, string Kod, string Barkod, decimal Miktar, string BirimKodu,
        decimal BirimFiyat, decimal Iskonto1, decimal Iskonto2, decimal KdvOrani, decimal Tutar);

    public sealed record UblTaraf(string Vkn, string Unvan, string VergiDairesi, string Telefon, string Eposta);

    /// <summary>
    /// Record equality compares Kalemler with the list's own Equals, which for an ordinary list is
    /// reference identity rather than item by item.
    /// </summary>
    public sealed record UblFatura(string FaturaNo, string Ettn, string Tarih, string Vade, string Tur,
        UblTaraf Tedarikci, IReadOnlyList<UblKalem> Kalemler, decimal Odenecek, decimal KdvToplam);

    /// <summary>
    /// Koli is nullable, so a row may carry no value there, while KoliIci always holds a number.
    /// </summary>
    public sealed record SiparisSatiri(Kayit Urun, decimal Stok, decimal Kritik, bool Kritikte, decimal Satis28,
        decimal Gunluk, int Sure, decimal Oneri, long? Koli, long KoliIci, decimal Tutar);
}

/*
 * Turns a sale's line items into stock movements and records disposals from expiry-tracked
 * batches. For a sale, each item's quantity is split across batches by FefoDagit and written as
 * negative movements, and the item is pointed at the first batch used. For a return, the quantity
 * goes back as one positive movement. A disposal writes a "fire" movement and updates the batch
 * row.
 */
using CY.Veri;

namespace RafKasaMarket;

public static partial class Rk
{
    /// <summary>Satış fişinin kalemlerini stok hareketine döker. Satışta miktar FEFO ile partilere dağıtılır ve kalemin partisi ilk partiye çekilir; iadede miktar kalemin partisine geri yazılır.</summary>
    internal static void SatisStokIsle(Uygulama app, long id, Db db, Kayit s, bool iade)
    {
        foreach (Kayit k in app.Kalemler("satis", id))
        {
            Kayit? urun = db.Satir("SELECT * FROM `urun` WHERE `id` = ?", [k.Tam("urun_id")]);
            decimal miktar = k.Ondalik("miktar");
            // Items whose product row no longer exists, or with zero or negative quantity, produce
            // no movement.
            if (urun == null || miktar <= 0)
            {
                continue;
            }
            if (iade)
            {
                Kayit h = Hareket();
                h["tur"] = "satis_iade";
                h["miktar"] = miktar;
                // A stored batch id of 0 means no batch, so it is written as null.
                h["parti_id"] = k.Tam("parti_id") != 0 ? k.Tam("parti_id") : null;
                app.Kaydet("stok_hareket", h, null, null, KaydetSecenek.DenetimsizSecenek);
            }
            else
            {
                long? ilkParti = null;
                // Each (batch, quantity) pair from the split becomes its own movement, so one item
                // can yield several rows.
                foreach ((long? partiId, decimal adet) in FefoDagit(app, urun, miktar))
                {
                    if (!ilkParti.HasValue)
                    {
                        ilkParti = partiId;
                    }
                    Kayit h = Hareket();
                    h["tur"] = "satis";
                    h["miktar"] = -adet;
                    h["parti_id"] = partiId;
                    app.Kaydet("stok_hareket", h, null, null, KaydetSecenek.DenetimsizSecenek);
                }
                // If the split yields nothing, ilkParti stays null and compares as 0, so an item
                // that has a batch id has it cleared to null.
                if (k.Tam("parti_id") != ilkParti.GetValueOrDefault())
                {
                    db.Guncelle("satis_kalem", new Kayit { ["parti_id"] = ilkParti }, k.Id);
                }
            }

            // Shared movement fields; the cost falls back to the product's average cost when the
            // item has no unit cost.
            Kayit Hareket() => new Kayit
            {
                ["tarih_saat"] = s["tarih_saat"], ["urun_id"] = urun!.Id,
                ["birim_maliyet"] = Cevir.NullVeyaBos(k["birim_maliyet"]) ? urun.Ondalik("ortalama_maliyet") : k.Ondalik("birim_maliyet"),
                ["kaynak_tur"] = "satis", ["kaynak_id"] = id, ["aciklama"] = s["fis_no"],
            };
        }
    }

    /// <summary>Partiden imha/fire düşer: stok hareketi yazar, partinin imha bilgisini günceller; kalan tükenirse parti "imha" olur.</summary>
    internal static void PartiImhaKaydet(Uygulama app, long partiId, Kayit p, Kayit? urun, decimal m, decimal kalan, string neden, string tarih)
        => Sistem(() =>
        {
            decimal maliyet = p.Ondalik("birim_maliyet") != 0 ? p.Ondalik("birim_maliyet") : urun?.Ondalik("ortalama_maliyet") ?? 0m;
            app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih_saat"] = tarih, ["urun_id"] = p.Tam("urun_id"), ["tur"] = "fire",
                ["miktar"] = -m, ["birim_maliyet"] = maliyet, ["parti_id"] = partiId,
                ["kaynak_tur"] = "parti_skt", ["kaynak_id"] = partiId,
                ["aciklama"] = "İmha / fire: " + neden,
            }, null, null, KaydetSecenek.DenetimsizSecenek);
            // Tolerance of 0.0005 absorbs decimal residue: with 2.000 remaining, disposing 1.9996
            // still marks the batch "imha".
            bool tam = m + 0.0005m >= kalan;
            app.Kaydet("parti_skt", new Kayit
            {
                ["durum"] = tam ? "imha" : p.Metin("durum"), ["imha_tarihi"] = Gun(tarih),
                ["imha_nedeni"] = neden, ["imha_miktari"] = Y(p.Ondalik("imha_miktari") + m, 3),
            }, partiId);
        });
}

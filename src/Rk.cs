/*
 * Holds the market's business rules: a reorder suggestion built from the last 28 days of stock
 * movements, helpers that turn suggestions into a supplier's order text, and hooks for saving and
 * deleting products, supplier code mappings, customers and sales. The hooks receive the new
 * record, the previous record (null on insert), the application and the line items. The "Once"
 * hooks fill in and check fields and reject a save by throwing Hata, while UrunSonra writes
 * follow-up rows after a product is saved. A price change flows through UrunOnce, which may move
 * it into bekleyen_fiyat, and then UrunSonra, which records it in fiyat_degisim. Values read
 * through Ctx (fiyat_onay, fiyat_sebep, fiyat_kaynak, fiyat_tarih, patron_onayi) change which
 * branch these hooks take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace RafKasaMarket
{
    /// <summary>Raf &amp; Kasa Market iş kuralları.</summary>
    public static partial class Rk
    {
        #region Eşikler ve okumalar (rapor/pano/hareket)

        /// <summary>Tedarik önerisi: son 28 günlük satışa göre tedarik süresi ve emniyet günü kadar stok hedeflenir; kritik stoğun altındakiler her zaman önerilir. Sonuç tedarikçiye göre gruplanır.</summary>
        public static Dictionary<long, List<SiparisSatiri>> SiparisOnerisi(Uygulama app, long? tedarikciId = null, bool sadeceKritik = false)
        {
            Db db = app.Db;
            Dictionary<long, decimal> satisToplam = new Dictionary<long, decimal>();
            // The quantity sum is negated, so sale movements stored with negative miktar give a
            // positive sold count and returns reduce it. Math.Max sets a product to zero when its
            // returns outweigh its sales in the window.
            foreach (Kayit k in db.Satirlar("SELECT `urun_id`, 0 - SUM(`miktar`) AS m FROM `stok_hareket` WHERE `tur` IN ('satis','satis_iade') AND `tarih_saat` >= ? GROUP BY `urun_id`",
                AnEkle(-28)))
                satisToplam[k.Tam("urun_id")] = Math.Max(0m, k.Ondalik("m"));
            // Safety days are added to the lead time, defaulting to 3 when the setting is absent.
            long emniyet = app.SektorAyarTam("emniyet_gun", 3);
            Kosul kosul = new Kosul { ["aktif"] = 1 };
            // A supplier filter applies only for a positive id, so null or 0 lists every active
            // product.
            if (tedarikciId.HasValue && tedarikciId.Value > 0) kosul["varsayilan_tedarikci_id"] = tedarikciId.Value;
            Dictionary<long, List<SiparisSatiri>> sonuc = new Dictionary<long, List<SiparisSatiri>>();
            foreach (Kayit u in app.Listele("urun", kosul, "ad ASC"))
            {
                // Worked example: 56 sold in 28 days gives 2 per day. A lead time of 0 becomes 7,
                // plus 3 safety days, so the target is 2 × 10 = 20 units.
                decimal satisAdet28 = satisToplam.ContainsKey(u.Id) ? satisToplam[u.Id] : 0m;
                decimal gunlukOrt = satisAdet28 / 28m;
                // A lead time of 0 falls back to 7 days, and a negative value is raised to 1.
                int tedarikGun = (int)Math.Max(1, u.Tam("tedarik_suresi_gun") != 0 ? u.Tam("tedarik_suresi_gun") : 7);
                decimal hedef = gunlukOrt * (tedarikGun + emniyet);
                decimal stokM = u.Ondalik("stok_miktari");
                decimal kritik = u.Ondalik("kritik_stok");
                // A product counts as critical only when kritik_stok is positive, so 0 switches
                // the check off.
                bool kritikte = kritik > 0 && stokM <= kritik;
                decimal miktar = Math.Max(0m, hedef - stokM);
                // When sales history already covers the target but stock sits at or under the
                // critical level, the order tops up to twice that level, with at least 1 unit. For
                // example, critical 5 and stock 3 give 7.
                if (kritikte && miktar <= 0.0005m)
                    miktar = Math.Max(1m, kritik * 2 - stokM);
                // The 0.0005 tolerance drops products whose shortfall is only a rounding
                // remainder.
                if (miktar <= 0.0005m) continue;
                // The critical-only filter runs after the quantity is computed, because kritikte
                // is decided during that computation.
                if (sadeceKritik && !kritikte) continue;
                // The case size is at least 1, which keeps the division below from being by zero.
                long koli = Math.Max(1L, u.Tam("koli_ici_adet"));
                bool terazi = u.Bool("terazi_urunu") || u.Metin("satis_birimi") == "kg" || u.Metin("satis_birimi") == "lt";
                // Weighed, kg or litre goods are rounded to one decimal. Counted goods are rounded
                // up to whole cases, so 17 needed in cases of 6 gives 18.
                decimal oneriMik = terazi ? Y(miktar, 1)
                    : Math.Ceiling(miktar / koli) * koli;
                long varsayilanTedarikciId = u.Tam("varsayilan_tedarikci_id");
                List<SiparisSatiri> satirlar;
                // Lines are grouped by the product's default supplier id, and a list is created
                // the first time an id appears.
                if (!sonuc.TryGetValue(varsayilanTedarikciId, out satirlar)) sonuc[varsayilanTedarikciId] = satirlar = new List<SiparisSatiri>();
                // The last purchase cost is used, falling back to the average cost when the last
                // cost is 0.
                decimal maliyet = u.Ondalik("son_alis_maliyeti") != 0 ? u.Ondalik("son_alis_maliyeti") : u.Ondalik("ortalama_maliyet");
                // The case count is null for weighed goods, and the line value is the suggested
                // quantity times the chosen cost, rounded to 2 places.
                satirlar.Add(new SiparisSatiri(u, stokM, kritik, kritikte, Y(satisAdet28, 3),
                    Y(gunlukOrt, 2), tedarikGun, oneriMik,
                    terazi ? null : (long?)Math.Ceiling(oneriMik / koli), koli, Y(oneriMik * maliyet, 2)));
            }
            return sonuc;
        }

        #endregion

        #region Tedarik mantığı (saf)

        /// <summary>Tedarikçinin ziyaret programı (virgülle ayrılmış gün adları) verilen güne denk geliyor mu?</summary>
        public static bool ZiyaretGunu(string gunler, int gunNo)
        {
            // A null schedule matches no day. Each comma-separated name is trimmed and looked up
            // in GunNo, and names not found there are ignored.
            return (gunler ?? string.Empty).Split(',').Any(g =>
            {
                int q; return GunNo.TryGetValue(g.Trim(), out q) && q == gunNo;
            });
        }

        /// <summary>Ölçü türüne göre sipariş birimi.</summary>
        public static string SiparisBirimi(Kayit u) =>
            u.Bool("terazi_urunu") || u.Metin("satis_birimi") == "kg" ? "kg"
                : u.Metin("satis_birimi") == "lt" ? "lt" : "adet";

        /// <summary>Tedarikçiye gönderilecek sipariş metni.</summary>
        public static string SiparisMetni(Uygulama app, Kayit tedarikci, IEnumerable<SiparisSatiri> satirlar)
        {
            // The greeting is added only when a supplier record is given, using the contact person
            // or else the company title.
            StringBuilder s = new StringBuilder();
            if (tedarikci != null)
            {
                string yetkili = tedarikci.Metin("yetkili");
                s.Append("Merhaba ").Append(!string.IsNullOrEmpty(yetkili) ? yetkili : tedarikci.Metin("unvan")).Append(",\n");
            }
            // Without a firm name setting, the heading uses "Market".
            string firma = app.Ayar("firma_adi", null);
            s.Append(!string.IsNullOrEmpty(firma) ? firma : "Market").Append(" sipariş listesi (")
             .Append(Tr.TarihBicim(Tr.Bugun())).Append("):\n");
            foreach (SiparisSatiri r in satirlar)
            {
                s.Append("- ").Append(r.Urun.Metin("ad")).Append(": ")
                 .Append(Tr.SayiKisa(r.Oneri, 1)).Append(' ')
                 .Append(SiparisBirimi(r.Urun));
                // The case count is shown only for a positive count and a case size above 1, so
                // weighed goods and single-unit packs show just the quantity.
                if (r.Koli.HasValue && r.Koli.Value > 0 && r.KoliIci > 1)
                    s.Append(" (").Append(r.Koli.Value.ToString(Inv)).Append(" koli)");
                s.Append('\n');
            }
            s.Append("Teşekkürler.");
            return s.ToString();
        }

        /// <summary>
        /// Zero ids are dropped and duplicate ids are removed.
        /// </summary>
        private static IEnumerable<long> Benzersiz(params long[] idler) =>
            idler.Where(x => x != 0).Distinct();

        #endregion

        #region Kurallar ve olaylar

        /// <summary>Ürün kaydı öncesi: barkod ve PLU denetimi, varsayılan değerler, reyon fiyat değişikliğinin onaya alınması.</summary>
        public static Kayit UrunOnce(Kayit u, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            // The value returned by BosaNull is written back, so the checks below and the saved
            // record use the same barcode.
            string barkod = BosaNull(u["barkod"]);
            u["barkod"] = barkod;
            // Only 8- or 13-digit barcodes get the check-digit test. A failure only warns, is
            // skipped in system context, and suggests the code that EanYap builds from all digits
            // but the last.
            if (barkod != null && Regex.IsMatch(barkod, @"^(\d{8}|\d{13})$") && !EanGecerli(barkod) && !SistemMi())
                app.Bildir("uyari", "Barkod kontrol hanesi tutmuyor: " + barkod + " (doğrusu "
                    + EanYap(barkod.Substring(0, barkod.Length - 1)) + "). Barkodu kontrol edin.");
            // The duplicate lookup runs only when the barcode is new or has changed.
            if (barkod != null && (eski == null || eski.MetinVeyaNull("barkod") != barkod))
            {
                BarkodSonucu bilinen = BarkodBul(app, barkod);
                // A match on another product rejects the save, unless BarkodBul reports a Terazi
                // value for that match.
                if (bilinen != null && bilinen.Urun.Id != (eski == null ? 0 : eski.Id) && bilinen.Terazi == null)
                    throw new Hata("Bu barkod «" + bilinen.Urun.Metin("ad") + "» ürününde kayıtlı.");
            }
            // The category is read once and supplies both the default VAT rate and expiry tracking
            // for new products.
            Kayit kat = !u.Bos("kategori_id") ? app.Db.Satir("SELECT * FROM `urun_kategori` WHERE `id` = ?", u.Tam("kategori_id")) : null;
            if (u["kdv_orani"] == null && kat != null)
                u["kdv_orani"] = kat.Ondalik("varsayilan_kdv");
            if (eski == null)
            {
                // A new product always starts at zero stock. Any opening stock is added as a devir
                // movement in UrunSonra.
                u["stok_miktari"] = 0m;
                if (kat != null && kat.Bool("skt_takibi")) u["skt_takibi"] = 1L;
            }
            if (u.Bool("terazi_urunu"))
            {
                // Weighed goods must have a PLU, and their sales unit is forced to kg unless it is
                // litres.
                if (u.Bos("plu_kodu"))
                    throw new Hata("Terazide tartılan ürün için PLU kodu girin (terazi barkodundaki ürün numarası).");
                if (u.Metin("satis_birimi") != "lt") u["satis_birimi"] = "kg";
            }
            // The PLU must be unique among other products. On insert the record is compared
            // against id 0.
            if (!u.Bos("plu_kodu") && app.Db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `plu_kodu` = ? AND `id` <> ?", u.Tam("plu_kodu"), eski == null ? 0L : eski.Id) > 0)
                throw new Hata("PLU " + u.Metin("plu_kodu") + " başka bir üründe kullanılıyor.");
            if (u.Bos("birim_fiyat_bazi"))
                u["birim_fiyat_bazi"] = VarsayilanBaz(u.MetinVeyaNull("olcu_birimi"), u.MetinVeyaNull("satis_birimi"));
            if (u.Ondalik("ortalama_maliyet") <= 0 && u.Ondalik("son_alis_maliyeti") > 0)
                u["ortalama_maliyet"] = u.Ondalik("son_alis_maliyeti");
            // On an edit by a "reyon" user without a fiyat_onay context, with approval enabled
            // (default on), a price change of more than 0.0001 is held back. The new price moves
            // to bekleyen_fiyat and the old price is restored.
            if (eski != null && Cevir.Bos(Ctx("fiyat_onay")) && app.Kimlik.Rol == "reyon"
                && app.SektorAyarBool("fiyat_onayi", true)
                && Math.Abs(u.Ondalik("satis_fiyati") - eski.Ondalik("satis_fiyati")) > 0.0001m)
            {
                u["bekleyen_fiyat"] = u.Ondalik("satis_fiyati");
                u["satis_fiyati"] = eski.Ondalik("satis_fiyati");
            }
            // The unit price is computed last, so it reflects the price actually saved, not a
            // price held for approval.
            u["birim_fiyat"] = BirimFiyat(u);
            return u;
        }

        /// <summary>Fiyat geçmişi, etiket bayrağı ve açılış stoğu.</summary>
        public static void UrunSonra(Kayit u, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            long id = u.Id;
            object ft = Ctx("fiyat_tarih");
            // The change date comes from the fiyat_tarih context if given, otherwise today.
            string gun = Gun(!Cevir.NullVeyaBos(ft) ? Cevir.Metin(ft) : Tr.Bugun());
            // A new product gets a history row from price 0, a pending label flag and, when set,
            // an opening stock movement. That movement has kaynak_tur "urun", which UrunSilOnce
            // treats as the product's own row.
            if (eski == null)
            {
                if (u.Ondalik("satis_fiyati") > 0)
                    FiyatKaydi(app, u, 0, u.Ondalik("satis_fiyati"), "yeni_urun", "onaylandi", null);
                app.Db.Guncelle("urun", new Kayit { ["etiket_bekliyor"] = 1, ["son_fiyat_degisim"] = gun }, id);
                if (u.Ondalik("acilis_stogu") > 0)
                    Sistem(() => app.Kaydet("stok_hareket", new Kayit { ["tarih_saat"] = !Cevir.NullVeyaBos(ft) ? Cevir.Metin(ft) : Tr.Simdi(), ["urun_id"] = id, ["tur"] = "devir", ["miktar"] = u.Ondalik("acilis_stogu"), ["birim_maliyet"] = u.Ondalik("ortalama_maliyet"), ["kaynak_tur"] = "urun", ["kaynak_id"] = id, ["aciklama"] = "Açılış stoğu" }, null, null, KaydetSecenek.DenetimsizSecenek));
                return;
            }
            decimal eskiFiyat = eski.Ondalik("satis_fiyati"), fiyat = u.Ondalik("satis_fiyati");
            if (Math.Abs(fiyat - eskiFiyat) > 0.0001m)
            {
                // With a fiyat_onay context, the change request with that id is marked approved
                // and given the old price. Otherwise a new approved history row is written.
                long onayId = Cevir.Tam(Ctx("fiyat_onay"));
                if (onayId != 0)
                    Sistem(() => app.Kaydet("fiyat_degisim", new Kayit { ["onay_durumu"] = "onaylandi", ["eski_fiyat"] = eskiFiyat, ["tarih_saat"] = Tr.Simdi() }, onayId, null, KaydetSecenek.DenetimsizSecenek));
                else
                {
                    object sebep = Ctx("fiyat_sebep");
                    FiyatKaydi(app, u, eskiFiyat, fiyat, sebep != null && !Cevir.Bos(sebep) ? Cevir.Metin(sebep) : "manuel", "onaylandi", Cevir.MetinVeyaNull(Ctx("fiyat_kaynak")));
                }
                app.Db.Guncelle("urun", new Kayit { ["etiket_bekliyor"] = 1, ["son_fiyat_degisim"] = gun }, id);
            }
            object bek = u["bekleyen_fiyat"];
            // The request step runs only when the pending price is positive and differs from the
            // previous pending price, so repeat saves of the same pending price add nothing.
            if (bek != null && Cevir.Ondalik(bek) > 0 && Degisti(bek, eski["bekleyen_fiyat"]))
            {
                long varOlan = app.Db.DegerTam("SELECT `id` FROM `fiyat_degisim` WHERE `urun_id` = ? AND `onay_durumu` = 'onay_bekliyor' ORDER BY `id` DESC LIMIT 1", id);
                // Without an open request, one is created from the current price to the pending
                // price. Otherwise the latest open request gets the new price, so a product has at
                // most one open request from this path.
                if (varOlan == 0)
                {
                    object sebep = Ctx("fiyat_sebep");
                    FiyatKaydi(app, u, fiyat, Cevir.Ondalik(bek), sebep != null && !Cevir.Bos(sebep) ? Cevir.Metin(sebep) : "manuel", "onay_bekliyor", Cevir.MetinVeyaNull(Ctx("fiyat_kaynak")));
                }
                else
                    Sistem(() => app.Kaydet("fiyat_degisim", new Kayit { ["yeni_fiyat"] = Cevir.Ondalik(bek), ["tarih_saat"] = Tr.Simdi(), ["kullanici"] = KullaniciId(app) }, varOlan, null, KaydetSecenek.DenetimsizSecenek));
                if (!SistemMi()) app.Bildir("bilgi", "Yeni satış fiyatı (" + Tr.ParaBicim(bek, "₺") + ") patron onayına gönderildi; onaylanana kadar kasada eski fiyat geçerlidir.");
            }
        }

        /// <summary>Kayıt silme öncesi: hareket görmüş ürün silinmez (pasifleştirilir).</summary>
        public static void UrunSilOnce(Kayit u, Uygulama app)
        {
            long id = u.Id; Db db = app.Db;
            // Deletion is refused if any sale, purchase or count line refers to the product, or
            // any stock movement other than its own opening movement does.
            if (db.DegerTam("SELECT COUNT(*) FROM `satis_kalem` WHERE `urun_id` = ?", id) + db.DegerTam("SELECT COUNT(*) FROM `alis_kalem` WHERE `urun_id` = ?", id) + db.DegerTam("SELECT COUNT(*) FROM `sayim_kalem` WHERE `urun_id` = ?", id) + db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `urun_id` = ? AND COALESCE(`kaynak_tur`,'') <> 'urun'", id) > 0)
                throw new Hata("Bu ürün satış, alış, sayım ya da stok hareketlerinde kullanılmış; silinemez. Satıştan kaldırmak için \"Satışta\" işaretini kapatın.");
            // The product's opening movements and its price, supplier code and expiry rows are
            // removed before the product row itself.
            db.Sorgu("DELETE FROM `stok_hareket` WHERE `urun_id` = ? AND `kaynak_tur` = 'urun'", id);
            db.Sorgu("DELETE FROM `fiyat_degisim` WHERE `urun_id` = ?", id);
            db.Sorgu("DELETE FROM `tedarikci_eslestirme` WHERE `urun_id` = ?", id);
            db.Sorgu("DELETE FROM `parti_skt` WHERE `urun_id` = ?", id);
        }

        /// <summary>Ürün listesi satır rengi: gri pasif, kırmızı kritik stok, sarı etiket bekliyor.</summary>
        public static string UrunSatirRengi(Kayit k)
        {
            // The checks run in order, so an inactive product shows grey even when it is at
            // critical stock or waiting for a label.
            if (!k.Bool("aktif")) return "gri";
            if (k.Ondalik("kritik_stok") > 0 && k.Ondalik("stok_miktari") <= k.Ondalik("kritik_stok")) return "kirmizi";
            if (k.Bool("etiket_bekliyor")) return "sari";
            return null;
        }

        /// <summary>
        /// At least one of the supplier code or invoice barcode is required. Codes must be unique
        /// per supplier, but barcodes are not checked for duplicates.
        /// </summary>
        public static Kayit EslestirmeOnce(Kayit e, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            e["tedarikci_kodu"] = BosaNull(e["tedarikci_kodu"]);
            e["tedarikci_barkod"] = BosaNull(e["tedarikci_barkod"]);
            if (e.Bos("tedarikci_kodu") && e.Bos("tedarikci_barkod"))
                throw new Hata("Tedarikçi ürün kodu ya da faturadaki barkoddan en az biri gerekli.");
            if (!e.Bos("tedarikci_kodu")
                && app.Db.DegerTam("SELECT COUNT(*) FROM `tedarikci_eslestirme` WHERE `tedarikci_id` = ? AND `tedarikci_kodu` = ? AND `id` <> ?",
                    e.Tam("tedarikci_id"), e.Metin("tedarikci_kodu"), eski == null ? 0L : eski.Id) > 0)
                throw new Hata("Bu tedarikçinin \"" + e.Metin("tedarikci_kodu") + "\" kodu zaten başka bir ürünle eşleştirilmiş.");
            return e;
        }

        public static Kayit MusteriOnce(Kayit m, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            // An edit recomputes the credit fields through VeresiyeHesapla. A new customer gets a
            // zero balance and empty dates, overwriting any submitted values.
            if (eski != null) return m.Birlestir(VeresiyeHesapla(app, eski.Id, m));
            return m.Birlestir(new Kayit
            {
                ["bakiye"] = 0m, ["en_eski_borc_tarihi"] = null, ["sonraki_odeme"] = null,
                ["son_tahsilat"] = null, ["son_alisveris"] = null
            });
        }

        public static void MusteriSilOnce(Kayit m, Uygulama app)
        {
            // A balance under 0.004 in absolute value counts as settled.
            if (Math.Abs(m.Ondalik("bakiye")) > 0.004m)
                throw new Hata("Bakiyesi olan müşteri silinemez; durumunu \"Kapalı\" yapın.");
        }

        /// <summary>En eski borçtan bu yana geçen gün sayısı; borç yoksa null.</summary>
        public static object MusteriGecikme(Kayit k) =>
            k.Bos("en_eski_borc_tarihi") ? null : (long)Math.Max(0, Tr.GunFarki(k.Metin("en_eski_borc_tarihi"), Tr.Bugun()));

        public static string MusteriSatirRengi(Kayit k)
        {
            if (k.Metin("durum") == "kapali") return "gri";
            // A stored gecikme_gun value is used when present; otherwise the delay is computed
            // from the oldest debt date.
            long gec = k["gecikme_gun"] == null ? Cevir.Tam(MusteriGecikme(k)) : k.Tam("gecikme_gun");
            // Red means the customer is over a positive credit limit or more than 60 days overdue,
            // and yellow means any other positive balance.
            if ((k.Ondalik("kredi_limiti") > 0 && k.Ondalik("bakiye") > k.Ondalik("kredi_limiti")) || gec > 60) return "kirmizi";
            if (k.Ondalik("bakiye") > 0) return "sari";
            return null;
        }

        /// <summary>Satış fişi kaydı öncesi: durum geçişleri, KDV/kâr/ciro hesabı, ödeme ve veresiye limit denetimleri.</summary>
        public static Kayit SatisOnce(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            // A sale with no status is treated as completed.
            string durum = s["durum"] == null ? "tamamlandi" : s.Metin("durum");
            bool sist = SistemMi();
            string eskiDurum = eski == null ? null : eski.Metin("durum");
            // Completed and return slips are locked for users who are not authorised, except in
            // system context.
            if (eski != null && (eskiDurum == "tamamlandi" || eskiDurum == "iade") && !Yetkili(app) && !sist)
                throw new Hata("Tamamlanmış fiş yalnızca yönetici tarafından değiştirilebilir; müşteri iadesi için \"İade al\" işlemini kullanın.");
            if (eski != null && eskiDurum == "iptal" && durum != "iptal") throw new Hata("İptal edilmiş fiş yeniden açılamaz.");
            if (eski != null && eskiDurum == "iade" && durum != "iade" && durum != "iptal")
                throw new Hata("İade fişinin durumu yalnızca \"İptal\" yapılabilir.");
            // A sale with a return in force is not cancelled, as it is not deleted: the return's stock would stay.
            if (eski != null && durum == "iptal" && eskiDurum == "tamamlandi" && app.Say("satis", new Kosul { ["iade_kaynak_id"] = eski.Id, ["durum"] = "iade" }) > 0)
                throw new Hata("Bu fişe yapılmış iade var; önce iade fişini iptal edin.");
            // The link to the original sale is kept only on returns, including a return being
            // cancelled.
            if (durum != "iade" && (eski == null || eskiDurum != "iade")) s["iade_kaynak_id"] = null;
            // A held sale is detached from any cash day.
            if (durum == "beklemede") s["kasa_gun_id"] = null;
            // When no lines are submitted, the stored lines are loaded, so totals are recomputed
            // from what the sale already holds.
            List<Kayit> kal = kalemler ?? (eski == null ? new List<Kayit>() : app.Kalemler("satis", eski.Id));
            decimal ara = s.Ondalik("ara_toplam"), fisIndirimi = s.Ondalik("fis_indirimi");
            if (fisIndirimi < 0 || fisIndirimi > ara + 0.004m)
                throw new Hata("Fiş indirimi ara toplamdan büyük olamaz.");
            decimal netToplam = Y(ara - fisIndirimi, 2);
            // The slip discount is spread in proportion to each line. Example: subtotal 200 with
            // discount 20 gives a rate of 0.1, so a 100 line at 20% VAT becomes 90, with VAT 90 ×
            // 20 / 120 = 15 and net 75.
            decimal indirimOrani = ara > 0 ? fisIndirimi / ara : 0m;
            decimal kdv = 0m, brut = 0m;
            foreach (Kayit k in kal)
            {
                decimal tutar = k.Ondalik("tutar") * (1m - indirimOrani), oran = k.Ondalik("kdv_orani");
                kdv += tutar * oran / (100m + oran);
                // A line without a unit cost is costed at the product's current average cost.
                decimal maliyet = Cevir.NullVeyaBos(k["birim_maliyet"])
                    ? app.Db.DegerOndalik("SELECT `ortalama_maliyet` FROM `urun` WHERE `id` = ?", k.Tam("urun_id")) : k.Ondalik("birim_maliyet");
                brut += tutar / (1m + oran / 100m) - k.Ondalik("miktar") * maliyet;
            }
            // Returns make profit and net turnover negative, and held or cancelled slips make them
            // zero. The VAT total is not signed.
            int isaret = durum == "tamamlandi" ? 1 : durum == "iade" ? -1 : 0; // iptal/beklemede etkisiz
            s["kdv_toplam"] = Y(kdv, 2);
            s["brut_kar"] = Y(brut * isaret, 2);
            s["net_ciro"] = Y(netToplam * isaret, 2);
            if (durum == "tamamlandi" || durum == "iade")
            {
                if (kal.Count == 0) throw new Hata("Fişte en az bir ürün olmalı.");
                decimal nakit = s.Ondalik("nakit"), kart = s.Ondalik("kart"), veresiye = s.Ondalik("veresiye");
                if (nakit < 0 || kart < 0 || veresiye < 0) throw new Hata("Ödeme tutarları eksi olamaz.");
                // When no payment is entered, the whole net total is taken as cash.
                if (nakit + kart + veresiye < 0.005m)
                {
                    nakit = netToplam;
                    s["nakit"] = nakit;
                }
                // The payments must add up to the net total within 0.009.
                if (Math.Abs(nakit + kart + veresiye - netToplam) > 0.009m)
                    throw new Hata("Ödeme toplamı (" + Tr.ParaBicim(nakit + kart + veresiye, "₺") + ") fiş toplamına (" + Tr.ParaBicim(netToplam, "₺") + ") eşit olmalı.");
                if (!Cevir.NullVeyaBos(s["alinan_nakit"]) && s.Ondalik("alinan_nakit") + 0.004m < nakit)
                    throw new Hata("Müşteriden alınan nakit, nakit ödeme tutarından az olamaz.");
                // More than one payment type above 0.004 makes the sale "karma"; otherwise card
                // wins over credit, which wins over cash.
                int turSayisi = new[] { nakit, kart, veresiye }.Count(x => x > 0.004m);
                s["odeme_turu"] = turSayisi > 1 ? "karma" : kart > 0.004m ? "kart" : veresiye > 0.004m ? "veresiye" : "nakit";
                if (durum == "tamamlandi" && !sist && app.SektorAyarBool("okc_fis_zorunlu", false)
                    && s.Metin("okc_fis_no").Trim().Length == 0)
                    throw new Hata("ÖKC fiş numarasını girin.");
            }
            else
                s["odeme_turu"] = null;
            // The full checks run on insert, on a status change, or when lines are submitted. A
            // header-only edit in the same status skips them.
            bool tamYol = eski == null || eskiDurum != durum || kalemler != null;
            if (durum == "tamamlandi" && tamYol)
            {
                SatisKurallari(app, s, kal);
                decimal veresiye = s.Ondalik("veresiye");
                if (veresiye > 0.004m)
                {
                    if (s.Bos("musteri_id")) throw new Hata("Veresiye satış için müşteri seçin.");
                    Kayit musteri = app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", s.Tam("musteri_id")) ?? throw new Hata("Müşteri bulunamadı.");
                    if (musteri.Metin("durum") == "limit_donduruldu" || musteri.Metin("durum") == "kapali")
                        throw new Hata(musteri.Metin("ad_soyad") + " için veresiye satış kapalı (" + app.Goster("musteri", "durum", musteri["durum"]) + ").");
                    // The credit this sale already added for the same customer is taken out first,
                    // so a re-save does not count it twice. Example: balance 500 including the old
                    // 100, new credit 150, gives 550.
                    decimal eskiVeresiye = eski != null && eskiDurum == "tamamlandi" && eski.Tam("musteri_id") == musteri.Id ? eski.Ondalik("veresiye") : 0m;
                    decimal bakiyeTl = musteri.Ondalik("bakiye") - eskiVeresiye + veresiye;
                    decimal limit = musteri.Ondalik("kredi_limiti");
                    // Going over the limit is blocked for other users. An authorised user passes,
                    // and the approval flag is set. A submitted flag counts only when the till
                    // checked a manager's password for it.
                    if (limit > 0 && bakiyeTl > limit + 0.004m && !(s.Bool("yonetici_onayi") && Cevir.Bool(Ctx("patron_onayi"))))
                    {
                        // An authorised user passes over the limit. The flag is set and a warning
                        // is shown outside system context.
                        if (!Yetkili(app)) throw new Hata(musteri.Metin("ad_soyad") + " kredi limitini aşıyor (limit " + Tr.ParaBicim(limit, "₺") + ", satıştan sonra bakiye " + Tr.ParaBicim(bakiyeTl, "₺") + "). Patron onayı gerekli.");
                        s["yonetici_onayi"] = 1L;
                        if (!sist) app.Bildir("uyari", musteri.Metin("ad_soyad") + " kredi limitini aştı; satış yönetici onayıyla kaydedildi.");
                    }
                }
                // A walk-in sale over the invoice threshold (default 9900) only triggers a
                // warning.
                if (s.Bos("musteri_id") && netToplam > app.SektorAyarOndalik("fatura_siniri", 9900m) && !sist)
                    app.Bildir("uyari", "Fiş tutarı fatura düzenleme sınırını aşıyor: alıcının TCKN/VKN bilgisiyle fatura (e-Arşiv) düzenlenmelidir.");
            }
            if (durum == "iade" && tamYol) IadeDenetle(app, s, kal, eski);
            // The cash-day check runs on every save with both the new and previous cash day ids.
            KilitDenetle(app, s["kasa_gun_id"], eski == null ? null : eski["kasa_gun_id"]);
            return s;
        }

        #endregion
    }
}

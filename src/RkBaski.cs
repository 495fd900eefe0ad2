/*
 * Builds QuestPDF documents for two outputs: an A4 sheet of shelf labels laid out in a fixed grid,
 * and an 80 mm receipt whose height grows with its content. EtiketPdf hands off to EtiketBelgesi,
 * which creates the table and has EtiketCiz draw each cell. FisPdf stacks the receipt sections
 * from a FisVerisi in a fixed order. Both paths call BelgeYazici.LisansAyarla before
 * Document.Create. KaydetVeAc takes the finished bytes, writes them to the app's documents folder,
 * logs the export, then prints or opens the file.
 */
using CY.Belge;
using CY.Veri;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RafKasaMarket;

/// <summary>
/// Baskı katmanı — raf etiketleri ve termal fiş. PDF'ler kaydedilip yazdırılır
/// ya da açılır.
/// </summary>
public static class RkBaski
{
    // Etiketler için yazı tipleri; sabit genişlikli yazı fişte ve barkod metninde kullanılır.
    private static readonly string[] YaziTipleri = ["Segoe UI", "Arial", "Lato"];
    /// <summary>
    /// These arrays are passed as font family lists. The monospaced list is used for the receipt
    /// body and for any barcode printed as plain text.
    /// </summary>
    private static readonly string[] SabitYazi = ["Consolas", "Courier New", "Lato"];

    private static readonly Color Siyah = Color.FromHex("#111111");
    private static readonly Color Gri = Color.FromHex("#374151");
    private static readonly Color Soluk = Color.FromHex("#6B7280");
    private static readonly Color Cizgi = Color.FromHex("#CBD5E1");
    private static readonly Color Kirmizi = Color.FromHex("#B91C1C");

    /// <summary>Raf etiketi — acil indirimdeyse indirimli fiyat + eski fiyat.</summary>
    public sealed record EtiketIndirimi(decimal Fiyat, string Metin);

    /// <summary>
    /// A null Indirim gives a regular label with the normal sale price. A value switches the label
    /// to the red discount layout.
    /// </summary>
    public sealed record Etiket(Kayit Urun, EtiketIndirimi? Indirim = null);

    /// <summary>Barkodlu raf etiketleri — 3x8 (70x37mm) veya 4x10 (52,5x29,7mm) şablonu.</summary>
    public static byte[] EtiketPdf(IReadOnlyList<Etiket> etiketler, string sablon = "3x8",
        string baslik = "Raf etiketleri")
    {
        return EtiketBelgesi(etiketler, sablon, baslik).GeneratePdf();
    }

    /// <summary>Aynı belge, PDF'e dönüştürülmeden.</summary>
    public static Document EtiketBelgesi(IReadOnlyList<Etiket> etiketler, string sablon = "3x8",
        string baslik = "Raf etiketleri")
    {
        BelgeYazici.LisansAyarla();
        // Only the exact string "4x10" picks the small template. Any other value, including null
        // or a differently cased string, falls back to 3x8.
        bool kucuk = sablon == "4x10";
        int sutun = kucuk ? 4 : 3;
        int satir = kucuk ? 10 : 8;
        // The page margin is zero, so the grid covers the whole A4 sheet. Eight rows give 297/8 =
        // 37.125 mm cells and ten rows give 29.7 mm. Columns split the 210 mm width into 70 mm or
        // 52.5 mm.
        float hucreYuksek = 297f / satir;

        var doc = Document.Create(c => c.Page(p =>
        {
            p.Size(PageSizes.A4);
            p.Margin(0);
            p.DefaultTextStyle(t => t.FontFamily(YaziTipleri).FontColor(Siyah));
            p.Content().Table(tb =>
            {
                tb.ColumnsDefinition(cd =>
                {
                    for (int s = 0; s < sutun; s++) cd.RelativeColumn(1);
                });

                // Cells fill each row left to right, in list order. The height is fixed, and
                // ScaleToFit shrinks a label that would not fit instead of letting it overflow the
                // cell.
                foreach (var e in etiketler)
                    tb.Cell().Height(hucreYuksek, Unit.Millimetre).Border(0.4f).BorderColor(Cizgi)
                      .PaddingVertical(kucuk ? 1.5f : 2.5f, Unit.Millimetre)
                      .PaddingHorizontal(kucuk ? 2f : 3f, Unit.Millimetre)
                      .ScaleToFit()
                      .Element(x => EtiketCiz(x, e, kucuk));
            });
        }));
        doc.WithMetadata(new DocumentMetadata
        {
            Title = baslik, Creator = "RafKasa Market", Producer = "Demo Bilişim"
        });
        return doc;
    }

    private static void EtiketCiz(IContainer x, Etiket e, bool kucuk)
    {
        var u = e.Urun;
        var indirim = e.Indirim;
        // With a discount, the large price is the discount price and the unit price line is left
        // empty. Without one, the price is satis_fiyati and the unit price text comes from
        // Rk.BirimFiyatMetni.
        decimal fiyat = indirim?.Fiyat ?? u.Ondalik("satis_fiyati");
        string birimFiyat = indirim != null ? string.Empty : Rk.BirimFiyatMetni(u);
        // Either flag is enough to add the "/kg" suffix after the currency sign.
        bool kg = u.Bool("terazi_urunu") || u.Metin("satis_birimi") == "kg";

        x.Decoration(d =>
        {
            d.Before().Column(col =>
            {
                // The product name is cut to 44 characters on small labels and 60 on large ones,
                // so the header stays compact.
                col.Item().Text(Tr.Kisalt(u.Metin("ad"), kucuk ? 44 : 60))
                    .SemiBold().FontSize(kucuk ? 7.5f : 9f).LineHeight(1.1f);
                // The struck-through old price appears only on discounted labels, under the name.
                if (indirim != null)
                    col.Item().Text(Tr.ParaBicim(u["satis_fiyati"], "₺"))
                        .Strikethrough().FontColor(Soluk).FontSize(8);
            });

            d.Content().AlignBottom().Text(t =>
            {
                t.Span(Tr.SayiBicimiUygula(fiyat, 2))
                    .ExtraBold().FontSize(kucuk ? 15 : 21)
                    .FontColor(indirim != null ? Kirmizi : Siyah);
                t.Span(" ₺" + (kg ? "/kg" : string.Empty))
                    .SemiBold().FontSize(kucuk ? 7 : 9.5f)
                    .FontColor(indirim != null ? Kirmizi : Siyah);
            });

            d.After().Column(col =>
            {
                col.Item().PaddingTop(0.5f, Unit.Millimetre).Row(r =>
                {
                    string? alt = indirim?.Metin;
                    // The discount text takes priority. Without it the line reads "Birim fiyat …"
                    // when a unit price exists, and is otherwise an empty string, which still
                    // holds the row's left slot.
                    alt ??= birimFiyat.Length > 0 ? "Birim fiyat " + birimFiyat : string.Empty;
                    r.RelativeItem().Text(alt).FontSize(kucuk ? 5.5f : 6.5f).FontColor(Gri);
                    // When son_fiyat_degisim is empty, today's date is printed instead, so the
                    // date field is never blank.
                    r.AutoItem().PaddingLeft(2, Unit.Millimetre)
                        .Text("Değişim: "
                            + Tr.TarihBicim(u.Bos("son_fiyat_degisim") ? Tr.Bugun() : u.Metin("son_fiyat_degisim")))
                        .FontSize(kucuk ? 5.5f : 6.5f).FontColor(Gri);
                });

                // The fallbacks run in order: an SVG barcode if Rk.BarkodSvg returns one, then the
                // raw barcode in monospace, then "PLU" plus the PLU code. If none is available,
                // nothing is drawn.
                string? barkodSvg = Rk.BarkodSvg(u.MetinVeyaNull("barkod"),
                    kucuk ? 5 : 7);
                if (barkodSvg != null)
                    col.Item().PaddingTop(0.5f, Unit.Millimetre)
                        .Height(kucuk ? 5 : 7.5f, Unit.Millimetre).Width(kucuk ? 30 : 38, Unit.Millimetre)
                        .Svg(barkodSvg).FitArea();
                else if (!u.Bos("barkod"))
                    col.Item().PaddingTop(0.5f, Unit.Millimetre).Text(u.Metin("barkod"))
                        .FontFamily(SabitYazi).FontSize(7).FontColor(Gri);
                else if (!u.Bos("plu_kodu"))
                    col.Item().Text("PLU " + u.Metin("plu_kodu")).FontSize(7).FontColor(Gri);
            });
        });
    }

    /// <summary>80mm termal fiş.</summary>
    public static byte[] FisPdf(Rk.FisVerisi f)
    {
        // The license setup must come before Document.Create, as it does in EtiketBelgesi.
        BelgeYazici.LisansAyarla();
        var doc = Document.Create(c => c.Page(p =>
        {
            // A continuous page keeps the whole receipt on one strip 80 mm wide, however many
            // lines it has.
            p.ContinuousSize(80, Unit.Millimetre);
            p.Margin(3, Unit.Millimetre);
            p.DefaultTextStyle(t => t.FontFamily(SabitYazi).FontSize(8.5f).FontColor(Siyah)
                                     .LineHeight(1.25f));
            p.Content().Column(col =>
            {
                col.Item().AlignCenter().Text(f.FirmaAdi).Bold().FontSize(10);
                foreach (string s in f.FirmaSatirlari)
                    col.Item().AlignCenter().Text(s).FontSize(7.5f);

                col.Item().PaddingTop(4).AlignCenter()
                    .Text(f.Iade ? "İADE BİLGİ FİŞİ" : "BİLGİ FİŞİ").Bold();
                col.Item().AlignCenter().Text("MALİ DEĞERİ YOKTUR").FontSize(7);

                col.Item().PaddingTop(4).Row(r =>
                {
                    r.RelativeItem().Text("Fiş: " + f.FisNo);
                    r.AutoItem().Text(f.TarihSaat);
                });
                col.Item().Text("Kasiyer: " + f.Kasiyer);
                Ayrac(col);

                // Each sale line takes two rows: the name alone, then the quantity and price text
                // in grey on the left with the line amount on the right.
                foreach (var s in f.Satirlar)
                {
                    col.Item().Text(s.Ad);
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text(s.MiktarFiyat).FontSize(7.8f).FontColor(Gri);
                        r.AutoItem().Text(s.Tutar);
                    });
                }
                Ayrac(col);

                // Rows flagged kalin get extra vertical padding and 11.5 pt bold on both cells, so
                // a grand total stands out from the subtotals.
                foreach (var (etiket, tutar, kalin) in f.Toplamlar)
                    col.Item().PaddingVertical(kalin ? 2 : 0).Row(r =>
                    {
                        var a = r.RelativeItem().Text(etiket);
                        var b = r.AutoItem().Text(tutar);
                        if (kalin) { a.Bold().FontSize(11.5f); b.Bold().FontSize(11.5f); }
                    });
                foreach (var (etiket, tutar) in f.Kdv)
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text(etiket).FontSize(7.8f).FontColor(Gri);
                        r.AutoItem().Text(tutar).FontSize(7.8f).FontColor(Gri);
                    });

                // The payments block and its separator are drawn only when at least one payment
                // exists, so no empty rule is printed.
                if (f.Odemeler.Count > 0)
                {
                    Ayrac(col);
                    foreach (var (etiket, tutar) in f.Odemeler)
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().Text(etiket);
                            r.AutoItem().Text(tutar);
                        });
                }

                // The customer block appears only for a named customer. Its balance line is also
                // skipped when MusteriBakiye is null.
                if (f.Musteri != null)
                {
                    Ayrac(col);
                    col.Item().Text("Müşteri: " + f.Musteri);
                    if (f.MusteriBakiye != null)
                        col.Item().Text(t =>
                        {
                            t.Span("Güncel veresiye bakiyesi: ");
                            t.Span(f.MusteriBakiye).Bold();
                        });
                }

                if (f.OkcFisNo != null)
                    col.Item().Text("ÖKC fiş no: " + f.OkcFisNo);

                col.Item().PaddingTop(8).AlignCenter()
                    .Text("Bizi tercih ettiğiniz için teşekkürler.");
            });
        }));
        doc.WithMetadata(new DocumentMetadata
        {
            Title = "Fiş " + f.FisNo, Creator = "RafKasa Market", Producer = "Demo Bilişim"
        });
        return doc.GeneratePdf();
    }

    /// <summary>
    /// Draws a thin black rule with 3 pt of space above and below, used between receipt sections.
    /// </summary>
    private static void Ayrac(ColumnDescriptor col) =>
        col.Item().PaddingVertical(3).LineHorizontal(0.6f).LineColor(Siyah);

    // -------------------------------------------------------------------
    // Yazdır/kaydet
    // -------------------------------------------------------------------
    public static string? KaydetVeAc(Uygulama app, byte[] pdf, string dosyaAdi, bool yazdir = false)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // call.
            Directory.CreateDirectory(app.Yollar.BelgelerKlasoru);
            // The name goes through BelgeBicim.GuvenliDosyaAdi before ".pdf" is added.
            // WriteAllBytes overwrites an existing file with the same resulting name.
            string yol = Path.Combine(app.Yollar.BelgelerKlasoru,
                BelgeBicim.GuvenliDosyaAdi(dosyaAdi) + ".pdf");
            File.WriteAllBytes(yol, pdf);
            // The export is logged before printing or opening, so the log entry is written even if
            // printing later falls back.
            app.KayitEkle("disa", null, null, Path.GetFileName(yol));
            // Because of short-circuiting, PdfYazdir is called only when yazdir is true. If it
            // returns false, the file is opened instead, so the user always sees the document in
            // some form.
            if (!yazdir || !Yazdirici.PdfYazdir(yol))
                Yazdirici.Ac(yol);
            return yol;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or InvalidOperationException or DocumentLayoutException)
        {
            CY.Arayuz.Ileti.Hata("Belge oluşturulamadı: " + ex.Message, "Hata");
            return null;
        }
    }
}

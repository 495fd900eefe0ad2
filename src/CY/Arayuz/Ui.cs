/*
 * Builds WPF elements in code for every screen: text, stacks, cards, grids, forms, alerts, badges,
 * figure cards, bar charts, buttons and field controls. Brush properties are bound to theme keys
 * with SetResourceReference, so the dictionary Tema.Sozluk builds must be merged for them to be
 * coloured. Tone names become strong and "Zemin" keys through RenkPaleti.Anahtar, and icons are
 * glyphs looked up in Tema.Simgeler by name. Dikey and Yatay drop null children, so callers can
 * pass optional pieces inline. Cards, figure cards and buttons share the private Kutu and Simge
 * helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Factory of the screen building blocks. Colours come from theme keys (<see cref="Tema"/>), tones
/// through <see cref="RenkPaleti"/>, icons by name. Imported with <c>using static</c>, so it declares
/// no nested types and its helpers stay private.
/// </summary>
public static class Ui
{
    // ---- text ----

    public static TextBlock Yazi(string metin, bool gri = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        // Size, weight and wrapping are fixed at creation. Only the colour is a resource
        // reference: MutedBrush when gri is true, TextBrush otherwise.
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, gri ? "MutedBrush" : "TextBrush");
        return t;
    }

    /// <summary>A small upper-case heading over a group.</summary>
    public static TextBlock UstBaslik(string metin) => Yazi(Tr.TrBuyuk(metin), true, 11.5, true);

    /// <summary>
    /// Level 1 is 22 points, 2 is 18, 3 is 15 and anything else 13. Headings are always bold and
    /// always wrap.
    /// </summary>
    public static UIElement Baslik(string metin, int seviye = 2) =>
        Yazi(metin, false, seviye switch { 1 => 22, 2 => 18, 3 => 15, _ => 13 }, true, true);

    public static UIElement Ipucu(string metin)
    {
        // Muted 11.5-point wrapping text, set 4 units below the element it explains.
        var t = Yazi(metin, true, 11.5, false, true);
        t.Margin = new Thickness(0, 4, 0, 0);
        return t;
    }

    /// <summary>One paragraph of runs; each part says whether it is bold.</summary>
    public static UIElement ZenginYazi(string bas, params (string Metin, bool Kalin)[] parcalar)
    {
        // Setting Text gives the TextBlock one normal-weight run holding bas, and each part is
        // then appended as its own Run. ZenginYazi("Toplam ", ("120", true), (" kayıt", false))
        // shows only 120 in bold.
        var t = Yazi(bas, false, 13, false, true);
        foreach (var (metin, kalin) in parcalar)
            t.Inlines.Add(new Run(metin) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
        return t;
    }

    // ---- layout ----

    public static Yigin Dikey(double bosluk, params UIElement?[] ogeler) => Dizi(Orientation.Vertical, bosluk, ogeler);

    /// <summary>
    /// Both stack helpers build a Yigin with the given gap. Dizi skips null entries, so a
    /// conditional element can be passed as null.
    /// </summary>
    public static Yigin Yatay(double bosluk, params UIElement?[] ogeler) => Dizi(Orientation.Horizontal, bosluk, ogeler);

    /// <summary>A card; the title and an element on its right (buttons) form an optional header.</summary>
    public static UIElement Kart(UIElement? icerik, string? baslik = null, UIElement? sag = null)
    {
        // A card with no content still gets an empty Grid as its body, so the frame keeps its
        // padding.
        UIElement govde = icerik ?? new Grid();
        if (baslik != null || sag != null)
        {
            // The header is only built when a title or a right-hand element is given, and sits 12
            // units above the body.
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            if (sag != null)
            {
                // The right-hand element is added first and docked right. The title is the last
                // child and fills what remains, because DockPanel stretches its last child.
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            // With only a right-hand element the title is an empty string, so the header layout
            // stays the same.
            var b = Yazi(baslik ?? string.Empty, false, 15, true, true);
            b.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(b);
            // icerik, not govde, is stacked under the header. A null icerik is dropped by Dizi,
            // leaving just the header.
            govde = Dikey(0, ust, icerik);
        }
        return Kutu(govde, new Thickness(16));
    }

    /// <summary>A titled section of a record page (DetayEk).</summary>
    public static UIElement Bolum(string baslik, UIElement? icerik) => Dikey(8, Baslik(baslik, 3), icerik);

    /// <summary>Columns sharing the width by ratio.</summary>
    public static UIElement Kolonlar(params (UIElement Oge, double Oran)[] kolonlar)
    {
        // Star widths split the width by ratio: (a, 2) and (b, 1) give two thirds and one third.
        // Every column after the first has a 16-unit left margin inside its cell, so the gap comes
        // out of that column's share.
        var g = new Grid();
        for (var i = 0; i < kolonlar.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(kolonlar[i].Oran, GridUnitType.Star) });
            var hucre = new Border { Child = kolonlar[i].Oge, Margin = new Thickness(i == 0 ? 0 : 16, 0, 0, 0) };
            Grid.SetColumn(hucre, i);
            g.Children.Add(hucre);
        }
        return g;
    }

    /// <summary>
    /// Equal cells, <paramref name="kolon"/> per row (0: one per cell, at most four); fewer when a
    /// cell would get narrower than <paramref name="minGenislik"/>.
    /// </summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int kolon = 0, double bosluk = 16, double minGenislik = 0)
    {
        var liste = ogeler.ToList();
        // A kolon above zero is taken as given. Otherwise the item count is clamped to 1..4, so no
        // items give one column and six items give four.
        var enCok = kolon > 0 ? kolon : Math.Clamp(liste.Count, 1, 4);
        // The negative margin takes back the outer half-gap of the edge cells.
        var g = new UniformGrid { Columns = enCok, Margin = new Thickness(-bosluk / 2) };
        foreach (var o in liste) g.Children.Add(new Border { Child = o, Margin = new Thickness(bosluk / 2) });
        // With a minimum width, every resize recomputes how many cells fit: width divided by
        // (minGenislik + bosluk), truncated and clamped between 1 and the starting column count.
        // At 700 wide, with a 200 minimum and a 16 gap, 700 / 216 = 3.2 gives three columns.
        if (minGenislik > 0)
            g.SizeChanged += (_, e) => g.Columns = Math.Clamp((int)(e.NewSize.Width / (minGenislik + bosluk)), 1, enCok);
        return g;
    }

    public static FormIzgarasi Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        var f = new FormIzgarasi();
        foreach (var (alan, genislik) in alanlar)
        {
            // The width share is stored as the FormIzgarasi.Genislik attached property before the
            // field is added; the panel reads it during layout.
            FormIzgarasi.SetGenislik(alan, genislik);
            f.Children.Add(alan);
        }
        return f;
    }

    /// <summary>Label over value, in columns. A value is text, an element or null (a dash).</summary>
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> ogeler, int kolon = 2)
    {
        var hucreler = new List<UIElement>();
        foreach (var (ad, deger) in ogeler)
        {
            // Labels take the FieldLabel style by resource reference, so they follow the theme
            // dictionary's style.
            var e = new TextBlock { Text = ad, Margin = new Thickness(0, 0, 0, 3) };
            e.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            // An element value is shown as is. Other values go through Cevir.Metin, and a null or
            // empty result shows a muted dash, so a missing value still fills its cell.
            var d = deger as UIElement ?? (Cevir.Metin(deger) is { Length: > 0 } m ? Yazi(m, false, 13, false, true) : Yazi("—", true));
            hucreler.Add(Dikey(0, e, d));
        }
        // Each label/value pair becomes one equal cell of an Izgara with a 12-unit gap, kolon
        // pairs per row.
        return Izgara(hucreler, kolon, 12);
    }

    public static void KoseleriKirp(FrameworkElement oge, CornerRadius kose)
    {
        // All four corners use the kose.TopLeft radius. Before the first layout ActualWidth and
        // ActualHeight are 0, so the first clip is empty until SizeChanged sets it to the real
        // size.
        void Kirp() => oge.Clip = new RectangleGeometry(new Rect(0, 0, oge.ActualWidth, oge.ActualHeight), kose.TopLeft, kose.TopLeft);
        oge.SizeChanged += (_, _) => Kirp();
        Kirp();
    }

    // ---- state and figures ----

    /// <summary>An inline alert; tur is hata, uyari, basari or bilgi.</summary>
    public static UIElement Uyari(string metin, string tur)
    {
        // hata, uyari and basari pick the danger, warning and success brushes. Any other tur,
        // bilgi included, falls to the info colours with the document icon.
        var (zemin, renk, simge) = tur switch
        {
            "hata" => ("DangerLightBrush", "DangerBrush", "uyari"),
            "uyari" => ("WarnLightBrush", "WarnBrush", "uyari"),
            "basari" => ("OkLightBrush", "OkBrush", "onay"),
            _ => ("InfoLightBrush", "InfoBrush", "belge"),
        };
        var s = Simge(simge);
        s.Margin = new Thickness(0, 2, 10, 0);
        s.VerticalAlignment = VerticalAlignment.Top;
        // The icon is docked left. The text, as the last DockPanel child, fills the rest and
        // wraps.
        DockPanel.SetDock(s, Dock.Left);
        var b = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8),
            Child = new DockPanel { Children = { s, new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, FontSize = 13 } } },
        };
        b.SetResourceReference(Border.BackgroundProperty, zemin);
        // TextElement.Foreground is inherited, so setting it on the border colours both the icon
        // and the message text.
        b.SetResourceReference(TextElement.ForegroundProperty, renk);
        return b;
    }

    /// <summary>A pill badge in a tone; <paramref name="nokta"/> adds a dot of the tone before the text.</summary>
    public static Border Rozet(string metin, string ton, bool nokta = false)
    {
        // No colour is set on the text here; it inherits the tone's strong brush set on the border
        // below.
        var t = new TextBlock { Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var ic = new StackPanel { Orientation = Orientation.Horizontal };
        if (nokta)
        {
            // The dot is a 6-unit circle (corner radius half its size) in the tone's strong
            // colour.
            var n = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            n.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(ton));
            ic.Children.Add(n);
        }
        ic.Children.Add(t);
        // Left and centre alignment keep the pill as wide as its text instead of stretching across
        // its parent.
        var b = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2), Child = ic,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        // The background uses the tone's light "Zemin" key and the text its strong key, the same
        // pair Tema.Sozluk registers for each tone and for "ana".
        b.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(ton, "Zemin"));
        b.SetResourceReference(TextElement.ForegroundProperty, RenkPaleti.Anahtar(ton));
        return b;
    }

    /// <summary>Empty state: icon, text and an optional action.</summary>
    public static UIElement Bos(string metin, string? simge = null, UIElement? eylem = null)
    {
        // Starts as an empty Yigin with a 10-unit gap; icon, text and action are appended in that
        // order when present.
        var y = Dikey(10);
        y.Margin = new Thickness(0, 20, 0, 20);
        if (simge != null)
        {
            var s = Simge(simge);
            s.FontSize = 32;
            s.HorizontalAlignment = HorizontalAlignment.Center;
            s.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            y.Children.Add(s);
        }
        var t = Yazi(metin, true, 13, false, true);
        t.TextAlignment = TextAlignment.Center;
        // The message is centred and capped at 460 units wide, so long text wraps into a compact
        // block.
        t.MaxWidth = 460;
        y.Children.Add(t);
        // Only a FrameworkElement can be centred; any other UIElement is added with its own
        // alignment.
        if (eylem is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        if (eylem != null) y.Children.Add(eylem);
        return y;
    }

    /// <summary>A figure card: icon tile, title, value, optional note; clickable when given an action.</summary>
    public static UIElement Istatistik(string baslik, string deger, string simge, string ton, string? alt = null, Action? aksiyon = null)
    {
        // SimgeKarosu returns a Border, so the cast to FrameworkElement holds.
        var karo = (FrameworkElement)SimgeKarosu(simge, ton);
        karo.Margin = new Thickness(0, 0, 12, 0);
        karo.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(karo, Dock.Left);
        // Dikey drops a null note, so cards without alt show just the title and value.
        var metin = Dikey(2, Yazi(baslik, true, 12, false, true), Yazi(deger, false, 20, true, true), alt == null ? null : Yazi(alt, true, 11.5, false, true));
        var kart = Kutu(new DockPanel { Children = { karo, metin } }, new Thickness(14));
        if (aksiyon != null)
        {
            // The action runs on left-button release anywhere on the card; the hand cursor is its
            // only hover cue.
            kart.Cursor = Cursors.Hand;
            kart.MouseLeftButtonUp += (_, _) => aksiyon();
        }
        return kart;
    }

    public static UIElement SimgeKarosu(string simge, string ton)
    {
        // Draws a 36 by 36 rounded tile in the tone's light colour, with a 16-point glyph in the
        // strong colour.
        var s = Simge(simge);
        s.FontSize = 16;
        s.HorizontalAlignment = HorizontalAlignment.Center;
        s.VerticalAlignment = VerticalAlignment.Center;
        s.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(ton));
        var b = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Child = s };
        b.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(ton, "Zemin"));
        return b;
    }

    /// <summary>Bars scaled to the largest value, labels under them; null when there is nothing to draw.</summary>
    public static UIElement? CubukGrafik(IEnumerable<(string Etiket, double Deger)> veriler, string bicim, double yukseklik, string ton)
    {
        var liste = veriler.ToList();
        // No data returns null, which Dikey and Yatay skip, so callers can place the chart without
        // checking.
        if (liste.Count == 0) return null;
        // The largest value fills the bar row. The 1e-9 floor keeps the division finite when every
        // value is zero or negative. Values 50 and 100 with yukseklik 120 give bars 60 and 120
        // tall.
        var enBuyuk = Math.Max(liste.Max(v => v.Deger), 1e-9);
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            // The value is clamped to plus or minus 1e15 before the decimal cast, which keeps the
            // conversion within decimal's range. The clamped amount is used only for the tooltip
            // text.
            var tutar = (decimal)Math.Clamp(deger, -1e15, 1e15);
            g.ColumnDefinitions.Add(new ColumnDefinition());
            // Negative values draw as zero-height bars. The tooltip shows the label and the value,
            // formatted by Tr.ParaBicim when bicim is "para" and by Tr.SayiKisa with 2 otherwise.
            var cubuk = new Border
            {
                Height = Math.Max(0, deger) / enBuyuk * yukseklik, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2, 0, 2, 0),
                CornerRadius = new CornerRadius(3, 3, 0, 0), ToolTip = etiket + ": " + (bicim == "para" ? Tr.ParaBicim(tutar) : Tr.SayiKisa(tutar, 2)),
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(ton));
            // Labels go in the auto-height second row, one per column, so a long label makes the
            // grid taller rather than shrinking the bars.
            var yazi = Yazi(etiket, true, 10.5);
            yazi.HorizontalAlignment = HorizontalAlignment.Center;
            yazi.Margin = new Thickness(0, 4, 0, 0);
            Grid.SetColumn(cubuk, i);
            Grid.SetColumn(yazi, i);
            Grid.SetRow(yazi, 1);
            g.Children.Add(cubuk);
            g.Children.Add(yazi);
        }
        return g;
    }

    // ---- buttons ----

    /// <summary>A button in a theme style: ana, ikincil, hayalet, tehlike or basari. It keeps its own width unless a page stretches it.</summary>
    public static Button Buton(string metin, string stil = "ikincil", string? simge = null, Action? acilinca = null)
    {
        // Without an icon the content is the bare string; with one it is a horizontal stack of
        // glyph and text 6 units apart. Left alignment keeps the button at its natural width.
        var b = new Button { HorizontalAlignment = HorizontalAlignment.Left, Content = simge == null ? metin : Yatay(6, Simge(simge), new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center }) };
        // The style is looked up as "Buton." plus stil, so stil must be one of the five names
        // Tema.Sozluk defines for the button to get the flat template.
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton." + stil);
        // A null action leaves the button without a handler; callers can still attach one to the
        // returned Button.
        if (acilinca != null) b.Click += (_, _) => acilinca();
        return b;
    }

    public static Button SimgeButon(string simge, string ipucu, Action tikla)
    {
        // Built as an empty ghost button and then given the glyph as its only content; the tooltip
        // carries the meaning. The smaller padding takes effect because the template binds the
        // border's padding to the control's.
        var b = Buton(string.Empty, "hayalet", null, tikla);
        b.Content = Simge(simge);
        b.ToolTip = ipucu;
        b.Padding = new Thickness(6, 4, 6, 4);
        return b;
    }

    /// <summary>A link: a ghost button in the accent colour.</summary>
    public static Button Baglanti(string metin, Action tikla)
    {
        var b = Buton(metin, "hayalet", null, tikla);
        // These local values take precedence over the style's setters. They turn the ghost button
        // into accent-coloured, normal-weight, left-aligned link text.
        b.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        b.FontWeight = FontWeights.Normal;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Padding = new Thickness(4, 2, 4, 2);
        return b;
    }

    // ---- fields ----

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false) =>
        new(etiket, deger, ipucu, zorunlu, false);

    /// <summary>
    /// Metin and UzunMetin build the same MetinAlani and differ in the last constructor argument.
    /// UzunMetin also always passes false for zorunlu.
    /// </summary>
    public static MetinAlani UzunMetin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu, false, true);

    public static SifreAlani Sifre(string? etiket) => new(etiket);

    /// <param name="bos">Label of an extra first choice meaning "none" (its value is null).</param>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bos = null) =>
        new(etiket, ogeler, secili, bos);

    public static AramaliSecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? ipucu = null, bool zorunlu = false) =>
        new(etiket, ogeler, secili, ipucu, zorunlu);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);

    public static OnayKutusuAlani OnayKutusu(string etiket, bool deger = false) => new(etiket, deger);

    /// <summary>A table; <paramref name="satirTiklama"/> gets the index of the clicked row.</summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar, object?[]? toplam = null,
        Action<int>? satirTiklama = null, string bos = "Kayıt bulunamadı.", bool cizgiler = true, object? etiket = null, bool sikisik = false) =>
        new(sutunlar.ToList(), satirlar, toplam, satirTiklama, bos, cizgiler, etiket, sikisik);

    // ---- helpers ----

    private static Yigin Dizi(Orientation yon, double bosluk, UIElement?[] ogeler)
    {
        // Nulls are skipped here, which is what lets every stack helper accept optional elements.
        var y = new Yigin { Orientation = yon, Bosluk = bosluk };
        foreach (var o in ogeler)
            if (o != null) y.Children.Add(o);
        return y;
    }

    private static Border Kutu(UIElement icerik, Thickness ic)
    {
        // The shared card frame has 10-unit corners, a one-unit LineBrush border and a
        // SurfaceBrush background, with the inner padding the caller gives.
        var b = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = ic, Child = icerik };
        b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return b;
    }

    /// <summary>
    /// An unknown icon name gives an empty string, so the element is blank instead of throwing.
    /// </summary>
    private static TextBlock Simge(string ad) => new()
    {
        Text = Tema.Simgeler.GetValueOrDefault(ad, string.Empty), FontFamily = Tema.SimgeYazisi, VerticalAlignment = VerticalAlignment.Center,
    };
}

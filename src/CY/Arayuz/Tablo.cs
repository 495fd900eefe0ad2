using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A table column: title, right alignment, width ("Auto", "*", "1.4*" or pixels), minimum width, wrapping.</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double minGenislik = 0, bool sar = false)
    {
        Baslik = baslik;
        Sag = sag;
        Genislik = genislik;
        MinGenislik = minGenislik;
        Sar = sar;
    }

    public string Baslik { get; }
    public bool Sag { get; }
    public string Genislik { get; }
    public double MinGenislik { get; }
    public bool Sar { get; }

    /// <summary>"Tutar:sag" is a right-aligned column titled "Tutar".</summary>
    public static implicit operator TabloSutunu(string baslik) =>
        baslik.EndsWith(":sag", StringComparison.Ordinal) ? new(baslik[..^4], true) : new(baslik);

    internal GridLength Uzunluk()
    {
        var g = Genislik.Trim();
        if (g.EndsWith('*'))
            return new GridLength(double.TryParse(g[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var oran) ? oran : 1, GridUnitType.Star);
        return double.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? new GridLength(px) : GridLength.Auto;
    }
}

/// <summary>
/// A read-only table on a Grid: header, rows, optional footer, a text for no rows. A cell is text,
/// any element or null. A click on a row that no control in it handled reports the row index.
/// </summary>
public sealed class TabloGorunumu : Border
{
    internal TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar, object?[]? toplam,
        Action<int>? satirTiklama, string bos, bool cizgiler, object? etiket, bool sikisik)
    {
        Tag = etiket;
        var g = new Grid();
        foreach (var s in sutunlar) g.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Uzunluk(), MinWidth = s.MinGenislik });
        // Without a star column the lines would stop at the last cell; a filler column keeps them full width.
        if (!sutunlar.Any(s => s.Uzunluk().IsStar)) g.ColumnDefinitions.Add(new ColumnDefinition());
        var kolonSayisi = g.ColumnDefinitions.Count;
        var bosluk = sikisik ? new Thickness(6, 3, 6, 3) : new Thickness(8, 6, 8, 6);

        // tur: 0 header, 1 row, 2 footer.
        void Satir(IReadOnlyList<object?> hucreler, int tur)
        {
            var no = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { BorderThickness = new Thickness(0, tur == 2 ? 1 : 0, 0, tur != 2 && cizgiler ? 1 : 0) };
            zemin.SetResourceReference(BorderBrushProperty, "LineBrush");
            if (tur == 0) zemin.SetResourceReference(BackgroundProperty, "BackgroundBrush");
            // A clear background makes the gaps between cells part of the row for clicks.
            else zemin.Background = Brushes.Transparent;
            Grid.SetRow(zemin, no);
            Grid.SetColumnSpan(zemin, kolonSayisi);
            g.Children.Add(zemin);
            for (var i = 0; i < sutunlar.Count && i < hucreler.Count; i++)
            {
                var s = sutunlar[i];
                var oge = hucreler[i] switch
                {
                    null => null,
                    UIElement u => u,
                    var d => Yazi(d as string ?? Cevir.Metin(d), s, tur),
                };
                if (oge == null) continue;
                var kutu = new Border { Padding = bosluk, Child = oge, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = s.Sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch };
                Grid.SetRow(kutu, no);
                Grid.SetColumn(kutu, i);
                g.Children.Add(kutu);
            }
        }

        Satir(sutunlar.Select(s => s.Baslik).ToList(), 0);
        var sayi = 0;
        foreach (var r in satirlar)
        {
            Satir(r, 1);
            sayi++;
        }
        if (sayi == 0)
        {
            var yok = Ui.Yazi(bos, true, 13, false, true);
            yok.Margin = new Thickness(8, 14, 8, 14);
            Grid.SetRow(yok, g.RowDefinitions.Count);
            Grid.SetColumnSpan(yok, kolonSayisi);
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(yok);
        }
        if (toplam != null) Satir(toplam, 2);

        if (satirTiklama != null && sayi > 0)
        {
            g.Cursor = Cursors.Hand;
            g.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
            {
                var d = e.OriginalSource as DependencyObject;
                while (d != null && Ust(d) != g) d = Ust(d);
                // Data rows start after the header row.
                if (d is UIElement u && Grid.GetRow(u) - 1 is var i && i >= 0 && i < sayi) satirTiklama(i);
            }));
        }
        Child = g;
    }

    private static DependencyObject? Ust(DependencyObject d) =>
        d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    private static TextBlock Yazi(string metin, TabloSutunu s, int tur)
    {
        var t = Ui.Yazi(metin, tur == 0, tur == 0 ? 12 : 13, tur != 1, s.Sar && tur != 0);
        t.TextAlignment = s.Sag ? TextAlignment.Right : TextAlignment.Left;
        return t;
    }
}

/*
 * Two custom WPF panels used for layout. Yigin stacks visible children in one direction, with a
 * fixed gap only between them. FormIzgarasi places form fields in twelve-column rows, reading each
 * child's share from the Genislik attached property and wrapping when a row would exceed twelve
 * twelfths. Collapsed children take neither space nor gap in either panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>A stack with a fixed gap between its visible children.</summary>
public class Yigin : StackPanel
{
    /// <summary>
    /// A plain property, not a dependency property: setting it does not invalidate layout, so it
    /// takes effect on the next measure.
    /// </summary>
    public double Bosluk { get; set; }

    protected override Size MeasureOverride(Size alan)
    {
        var yatay = Orientation == Orientation.Horizontal;
        // Children are measured with unlimited length along the stacking axis and the panel's own
        // extent across it.
        var sinir = yatay ? new Size(double.PositiveInfinity, alan.Height) : new Size(alan.Width, double.PositiveInfinity);
        double uzun = 0, kisa = 0;
        var n = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children are still measured but add neither size nor gap.
            c.Measure(sinir);
            if (c.Visibility == Visibility.Collapsed) continue;
            // The gap is added before every visible child after the first. Heights 20, 30 and 40
            // with Bosluk 8 give 20 + 8 + 30 + 8 + 40 = 106.
            uzun += (yatay ? c.DesiredSize.Width : c.DesiredSize.Height) + (n++ > 0 ? Bosluk : 0);
            kisa = Math.Max(kisa, yatay ? c.DesiredSize.Height : c.DesiredSize.Width);
        }
        return yatay ? new Size(uzun, kisa) : new Size(kisa, uzun);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        var yatay = Orientation == Orientation.Horizontal;
        double konum = 0;
        var n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (n++ > 0) konum += Bosluk;
            var d = c.DesiredSize;
            // Each child gets its desired length along the axis and the full arranged extent
            // across it.
            c.Arrange(yatay ? new Rect(konum, 0, d.Width, alan.Height) : new Rect(0, konum, alan.Width, d.Height));
            konum += yatay ? d.Width : d.Height;
        }
        return alan;
    }
}

/// <summary>Share of a form row: Tam whole, Yarim half, Ucte/UcteBir/Normal a third, UcteIki/Cok two thirds.</summary>
public enum AlanGenisligi
{
    Tam,
    Yarim,
    Ucte,
    UcteBir,
    UcteIki,
    Cok,
    Normal,
}

/// <summary>Form fields in rows; each field takes its share of the width and wraps to a new row when full.</summary>
public class FormIzgarasi : Panel
{
    /// <summary>
    /// Defaults to Tam, a full row. AffectsParentMeasure makes a change to a field's share re-run
    /// the form's measure.
    /// </summary>
    public static readonly DependencyProperty GenislikProperty = DependencyProperty.RegisterAttached(
        "Genislik", typeof(AlanGenisligi), typeof(FormIzgarasi), new FrameworkPropertyMetadata(AlanGenisligi.Tam, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    private const double Bosluk = 12;

    public static void SetGenislik(UIElement e, AlanGenisligi g) => e.SetValue(GenislikProperty, g);

    public static AlanGenisligi GetGenislik(UIElement e) => (AlanGenisligi)e.GetValue(GenislikProperty);

    protected override Size MeasureOverride(Size alan) => Diz(alan, false);

    protected override Size ArrangeOverride(Size alan) => Diz(alan, true);

    // Twelfths of a row.
    private static int Pay(AlanGenisligi g) => g switch
    {
        AlanGenisligi.Yarim => 6,
        AlanGenisligi.Ucte or AlanGenisligi.UcteBir or AlanGenisligi.Normal => 4,
        AlanGenisligi.UcteIki or AlanGenisligi.Cok => 8,
        _ => 12,
    };

    // One pass for both measure and arrange: a row is as tall as its tallest field.
    private Size Diz(Size alan, bool yerlestir)
    {
        // Under an unlimited width, such as inside a horizontal scroller, the form assumes 720.
        var genislik = double.IsInfinity(alan.Width) ? 720 : alan.Width;
        // One twelfth of the width including its share of the gap. At 708 wide the unit is (708 +
        // 12) / 12 = 60, so a Yarim field is 6 * 60 - 12 = 348 wide and the second half starts at
        // 360, exactly one 12-unit gap later.
        var birim = (genislik + Bosluk) / 12;
        var satir = new List<(UIElement Oge, double X, double Genislik)>();
        double y = 0;
        var dolu = 0;
        void Bitir()
        {
            // A row is placed only once its last field is known, because its height is the tallest
            // DesiredSize in it.
            if (satir.Count == 0) return;
            var h = satir.Max(s => s.Oge.DesiredSize.Height);
            if (yerlestir)
                foreach (var s in satir) s.Oge.Arrange(new Rect(s.X, y, s.Genislik, h));
            y += h + Bosluk;
            satir.Clear();
            dolu = 0;
        }
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            // Pay converts the share to twelfths: 6 for Yarim; 4 for Ucte, UcteBir and Normal; 8
            // for UcteIki and Cok; 12 otherwise. A field that does not fit closes the current row,
            // so Ucte, Ucte, Yarim (4 + 4 + 6) puts the half on a new row.
            var pay = Pay(GetGenislik(c));
            if (dolu + pay > 12) Bitir();
            var g = Math.Max(0, pay * birim - Bosluk);
            // Only the measure pass measures children; the arrange pass reuses their DesiredSize
            // from it.
            if (!yerlestir) c.Measure(new Size(g, double.PositiveInfinity));
            satir.Add((c, dolu * birim, g));
            dolu += pay;
        }
        Bitir();
        // The last row's trailing gap is removed, and an empty form reports zero height.
        return new Size(genislik, Math.Max(0, y - Bosluk));
    }
}

/*
 * Builds the application's WPF resource dictionary in code. It holds frozen brushes for text,
 * surfaces and alert states, a strong and a light brush per named tone, a label style and five
 * flat button styles, plus the icon-name-to-glyph table that Ui reads when it draws icons. Each
 * call to Sozluk creates new objects. The brand colour passed in drives AccentBrush, its 15% tint
 * and the "ana" tone, which share the same brush instances. The styles reach brushes through
 * DynamicResource keys, so they resolve against whatever dictionary is merged when they are
 * applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// The one theme dictionary: text and state brushes, a brush per tone and its light "Zemin"
/// variant, the FieldLabel style, the button styles and a glyph per icon name. The main window
/// merges <see cref="Sozluk"/> into the application resources; controls look keys up dynamically.
/// </summary>
public static class Tema
{
    /// <summary>Icon fonts that ship with Windows: Fluent Icons on 11, MDL2 Assets on 10.</summary>
    public static readonly FontFamily SimgeYazisi = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Keyed by ordinal, case-sensitive name. Ui.Simge looks names up with GetValueOrDefault, so an
    /// unknown name yields an empty glyph rather than an exception. Each value is one character
    /// drawn in SimgeYazisi.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Simgeler = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ara"] = "\uE721", ["artis"] = "\uEB11", ["belge"] = "\uE8A5", ["cuzdan"] = "\uE910", ["duzenle"] = "\uE70F",
        ["ekle"] = "\uE710", ["etiket"] = "\uE8EC", ["filtre"] = "\uE71C", ["fis"] = "\uE7C3", ["gelen"] = "\uE8B5",
        ["geri"] = "\uE72B", ["goz"] = "\uE890", ["grafik"] = "\uE9D2", ["hesap"] = "\uE8EF", ["indir"] = "\uE896",
        ["kamyon"] = "\uE806", ["kapat"] = "\uE711", ["kart"] = "\uE8C7", ["kaydet"] = "\uE74E", ["kilit"] = "\uE72E",
        ["kitap"] = "\uE82D", ["klasor"] = "\uE8B7", ["kullanici"] = "\uE77B", ["kutu"] = "\uE7B8", ["liste"] = "\uE8FD",
        ["onay"] = "\uE73E", ["para"] = "\uE825", ["pdf"] = "\uEA90", ["saat"] = "\uE823", ["sepet"] = "\uE7BF",
        ["sil"] = "\uE74D", ["takvim"] = "\uE787", ["uyari"] = "\uE7BA", ["whatsapp"] = "\uE8BD", ["yazdir"] = "\uE749",
        ["yukle"] = "\uE898", ["yuzde"] = "\uE94C",
    };

    // Tone: strong colour and light background ("Zemin"). "ana" follows the brand colour.
    private static readonly Dictionary<string, (string Renk, string Zemin)> TonRenkleri = new(StringComparer.Ordinal)
    {
        ["yesil"] = ("#16A34A", "#DCFCE7"), ["mavi"] = ("#2563EB", "#DBEAFE"), ["sari"] = ("#CA8A04", "#FEF9C3"),
        ["kirmizi"] = ("#DC2626", "#FEE2E2"), ["gri"] = ("#6B7280", "#F3F4F6"), ["turuncu"] = ("#EA580C", "#FFEDD5"),
        ["mor"] = ("#7C3AED", "#EDE9FE"), ["turkuaz"] = ("#0D9488", "#CCFBF1"),
    };

    /// <summary>
    /// True for every key of TonRenkleri and for "ana". "ana" has no entry there because Sozluk
    /// registers its brushes from the brand colour instead.
    /// </summary>
    public static bool TonVar(string ton) => ton == "ana" || TonRenkleri.ContainsKey(ton);

    /// <summary>A fresh dictionary; <paramref name="anaRenk"/> is the brand colour (Marka.Renk).</summary>
    public static ResourceDictionary Sozluk(string anaRenk = "#15803D")
    {
        // Every call builds new brush and style objects, so elements that reference keys
        // dynamically pick up whichever dictionary is merged. anaRenk must be a colour string
        // ColorConverter can parse, such as "#15803D".
        var s = new ResourceDictionary();
        // Local helper that stores a frozen brush under a key in the dictionary being built.
        void Firca(string anahtar, string renk) => s[anahtar] = Donmus(renk);
        Firca("TextBrush", "#111827"); Firca("MutedBrush", "#6B7280"); Firca("LineBrush", "#E5E7EB");
        Firca("SurfaceBrush", "#FFFFFF"); Firca("BackgroundBrush", "#F3F4F6");
        Firca("DangerBrush", "#DC2626"); Firca("DangerLightBrush", "#FEE2E2");
        Firca("WarnBrush", "#B45309"); Firca("WarnLightBrush", "#FEF3C7");
        Firca("OkBrush", "#15803D"); Firca("OkLightBrush", "#DCFCE7");
        Firca("InfoBrush", "#1D4ED8"); Firca("InfoLightBrush", "#DBEAFE");
        // Parsed once, because the accent brush and its light tint both derive from this Color.
        var ana = (Color)ColorConverter.ConvertFromString(anaRenk);
        s["AccentBrush"] = Donmus(ana);
        // The light accent is the brand colour at 15% over white.
        s["AccentLightBrush"] = Donmus(Color.FromRgb(Karis(ana.R), Karis(ana.G), Karis(ana.B)));
        // Each tone gets two keys built by RenkPaleti.Anahtar: one for the strong colour and one
        // with the "Zemin" suffix for the background. Ui builds its lookups through the same call,
        // so the keys agree.
        foreach (var (ton, (renk, zemin)) in TonRenkleri)
        {
            Firca(RenkPaleti.Anahtar(ton), renk);
            Firca(RenkPaleti.Anahtar(ton, "Zemin"), zemin);
        }
        // The "ana" tone keys hold the very same frozen brush objects as AccentBrush and
        // AccentLightBrush. This makes tone-based controls such as badges and icon tiles follow
        // the brand colour.
        s[RenkPaleti.Anahtar("ana")] = s["AccentBrush"];
        s[RenkPaleti.Anahtar("ana", "Zemin")] = s["AccentLightBrush"];

        var etiket = new Style(typeof(TextBlock));
        etiket.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        etiket.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        // DynamicResourceExtension as a setter value resolves MutedBrush when the style is
        // applied, not here, so the label colour follows the dictionary in use.
        etiket.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedBrush")));
        s["FieldLabel"] = etiket;

        // Filled variants get a fixed white brush as foreground; the others get a theme key, and
        // ButonStili tells the two apart by type. Ui.Buton finds these styles by "Buton." plus the
        // style name.
        s["Buton.ana"] = ButonStili("AccentBrush", null, Brushes.White);
        s["Buton.ikincil"] = ButonStili("SurfaceBrush", "LineBrush", "TextBrush");
        s["Buton.hayalet"] = ButonStili(null, null, "TextBrush");
        s["Buton.tehlike"] = ButonStili("DangerBrush", null, Brushes.White);
        s["Buton.basari"] = ButonStili("OkBrush", null, Brushes.White);
        return s;
    }

    /// <summary>
    /// Mixes one channel towards white, keeping 15% of its distance from 255; the byte cast
    /// truncates. For the default #15803D: R 21 gives 255 - 234 * 0.15 = 219.9, so 219. G 128 gives
    /// 235 and B 61 gives 225. Results always lie between 216 (for 0) and 255.
    /// </summary>
    private static byte Karis(byte b) => (byte)(255 - (255 - b) * 0.15);

    private static SolidColorBrush Donmus(string renk) => Donmus((Color)ColorConverter.ConvertFromString(renk));

    /// <summary>
    /// A frozen brush is read-only, so one instance can be shared by many elements and threads and
    /// WPF need not watch it for changes. The same instance backs both AccentBrush and the "ana"
    /// key.
    /// </summary>
    private static SolidColorBrush Donmus(Color renk)
    {
        var f = new SolidColorBrush(renk);
        f.Freeze();
        return f;
    }

    // A flat rounded button; null background or border means transparent. Foreground is a key or a brush.
    private static Style ButonStili(string? zemin, string? cerceve, object yazi)
    {
        var st = new Style(typeof(Button));
        // A null key becomes Transparent rather than null, so the whole button surface stays
        // hit-testable for clicks and hover even without a visible background.
        object Deger(string? anahtar) => anahtar == null ? Brushes.Transparent : new DynamicResourceExtension(anahtar);
        st.Setters.Add(new Setter(Control.BackgroundProperty, Deger(zemin)));
        st.Setters.Add(new Setter(Control.BorderBrushProperty, Deger(cerceve)));
        // No border key means zero thickness, so ghost and filled buttons lose no space to an
        // invisible border.
        st.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(cerceve == null ? 0 : 1)));
        // A string is a resource key resolved dynamically; anything else, such as Brushes.White,
        // is used as the brush itself.
        st.Setters.Add(new Setter(Control.ForegroundProperty, yazi is string k ? new DynamicResourceExtension(k) : yazi));
        st.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
        st.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        st.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        st.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        st.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // The root Border is named "kutu" so the template triggers below can set its Opacity
        // through TargetName.
        var kutu = new FrameworkElementFactory(typeof(Border), "kutu");
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // TemplateBindings pass the control's own Background, BorderBrush, BorderThickness and
        // Padding to the border. Local values set by Ui.Baglanti or Ui.SimgeButon therefore
        // override the style's setters and still show.
        kutu.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kutu.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kutu.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kutu.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        // The content's alignment comes from the control's content-alignment properties, which
        // this style centres and Ui.Baglanti sets to left.
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        kutu.AppendChild(icerik);
        var sablon = new ControlTemplate(typeof(Button)) { VisualTree = kutu };
        // Hover dims the border to 0.85 and pressing dims it to 0.7. The pressed trigger comes
        // later in the collection, so it wins when both are true.
        sablon.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85, "kutu") } });
        sablon.Triggers.Add(new Trigger { Property = ButtonBase.IsPressedProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.7, "kutu") } });
        // A disabled button is drawn at 0.45 opacity; this is its only disabled cue, because the
        // default template is replaced.
        sablon.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.45, "kutu") } });
        // Setting Template replaces the default button chrome entirely, so all look and feel comes
        // from the border and triggers built here.
        st.Setters.Add(new Setter(Control.TemplateProperty, sablon));
        return st;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace CY.Arayuz;

/// <summary>One choice of a select field. Deger and Etiket are properties so WPF can bind them.</summary>
public sealed class SecimOgesi
{
    public SecimOgesi(string? deger, string etiket, string? ton = null)
    {
        Deger = deger;
        Etiket = etiket;
        Ton = ton;
    }

    public string? Deger { get; }
    public string Etiket { get; }
    public string? Ton { get; }

    public override string ToString() => Etiket;
}

/// <summary>A labelled input: the label (FieldLabel style) above the control.</summary>
public abstract class EtiketliAlan : ContentControl
{
    private readonly StackPanel _panel = new();

    protected EtiketliAlan(string? etiket, bool zorunlu = false)
    {
        // The wrapper is no tab stop; focus goes straight to the input.
        Focusable = false;
        IsTabStop = false;
        Content = _panel;
        if (etiket == null) return;
        var e = new TextBlock { Text = etiket + (zorunlu ? " *" : ""), Margin = new Thickness(0, 0, 0, 5), TextWrapping = TextWrapping.Wrap };
        e.SetResourceReference(StyleProperty, "FieldLabel");
        _panel.Children.Add(e);
    }

    protected void Yerlestir(UIElement girdi) => _panel.Children.Add(girdi);

    // WPF text boxes have no placeholder: a grey hint lies over the box while it is empty.
    protected static UIElement IpucuKatmani(TextBox kutu, string? ipucu)
    {
        if (string.IsNullOrEmpty(ipucu)) return kutu;
        var t = new TextBlock
        {
            Text = ipucu, IsHitTestVisible = false, Margin = new Thickness(7, kutu.AcceptsReturn ? 5 : 0, 7, 0),
            VerticalAlignment = kutu.AcceptsReturn ? VerticalAlignment.Top : VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        t.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(FontSize)) { Source = kutu });
        void Guncelle() => t.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        return new Grid { Children = { kutu, t } };
    }
}

public class MetinAlani : EtiketliAlan
{
    internal MetinAlani(string? etiket, string? deger, string? ipucu, bool zorunlu, bool uzun) : base(etiket, zorunlu)
    {
        Kutu = new TextBox { Text = deger ?? string.Empty, Padding = new Thickness(4) };
        if (uzun)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 70;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        Yerlestir(IpucuKatmani(Kutu, ipucu));
    }

    public TextBox Kutu { get; }

    public string Deger
    {
        get => Kutu.Text;
        set => Kutu.Text = value ?? string.Empty;
    }

    public void Odaklan()
    {
        Kutu.Focus();
        Kutu.SelectAll();
    }
}

public class SifreAlani : EtiketliAlan
{
    internal SifreAlani(string? etiket) : base(etiket)
    {
        Kutu = new PasswordBox { Padding = new Thickness(4) };
        Yerlestir(Kutu);
    }

    public PasswordBox Kutu { get; }

    public string Deger
    {
        get => Kutu.Password;
        set => Kutu.Password = value ?? string.Empty;
    }

    public void Odaklan() => Kutu.Focus();
}

public class SecimAlani : EtiketliAlan
{
    private readonly ComboBox _kutu = new() { DisplayMemberPath = nameof(SecimOgesi.Etiket), Padding = new Thickness(6, 4, 6, 4) };

    /// <param name="bos">Label of an extra first choice whose value is null.</param>
    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bos) : base(etiket)
    {
        var liste = ogeler.ToList();
        if (bos != null) liste.Insert(0, new SecimOgesi(null, bos));
        _kutu.ItemsSource = liste;
        _kutu.SelectedItem = liste.FirstOrDefault(o => o.Deger == secili);
        _kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Yerlestir(_kutu);
    }

    public string? SeciliDeger => (_kutu.SelectedItem as SecimOgesi)?.Deger;

    public event EventHandler? Degisti;
}

/// <summary>
/// A select field for long lists: typing filters the choices in a drop-down; Up/Down and Enter or
/// a click pick one. Text that matches no pick falls back to the picked label when focus leaves;
/// an emptied box clears the choice.
/// </summary>
public class AramaliSecimAlani : EtiketliAlan
{
    private const int EnCok = 50;
    private readonly TextBox _kutu = new() { Padding = new Thickness(4) };
    private readonly ListBox _liste = new() { MaxHeight = 280, MinWidth = 240, BorderThickness = new Thickness(0) };
    private readonly Popup _acilir;
    private readonly List<SecimOgesi> _ogeler;
    private SecimOgesi? _secili;

    internal AramaliSecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? ipucu, bool zorunlu) : base(etiket, zorunlu)
    {
        _ogeler = ogeler.ToList();
        _secili = _ogeler.FirstOrDefault(o => o.Deger == secili);
        _kutu.Text = _secili?.Etiket ?? string.Empty;
        var cerceve = new Border { Child = _liste, BorderThickness = new Thickness(1) };
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        cerceve.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _acilir = new Popup { PlacementTarget = _kutu, Placement = PlacementMode.Bottom, StaysOpen = false, Child = cerceve };
        _kutu.TextChanged += (_, _) => { if (_kutu.IsKeyboardFocusWithin && _kutu.Text != _secili?.Etiket) Listele(); };
        _kutu.PreviewKeyDown += Tus;
        _kutu.LostKeyboardFocus += (_, e) =>
        {
            if (e.NewFocus is DependencyObject d && _liste.IsAncestorOf(d)) return;
            _acilir.IsOpen = false;
            if (_kutu.Text.Trim().Length == 0 && _secili != null) Sec(null);
            else _kutu.Text = _secili?.Etiket ?? string.Empty;
        };
        _liste.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            // Only a click on an item picks; the scroll bar is part of the list too.
            if (ItemsControl.ContainerFromElement(_liste, e.OriginalSource as DependencyObject) is not ListBoxItem oge) return;
            Sec(oge.Tag as SecimOgesi);
            _kutu.Focus();
        }), true);
        Yerlestir(new Grid { Children = { IpucuKatmani(_kutu, ipucu), _acilir } });
    }

    public string? SeciliDeger => _secili?.Deger;

    public event EventHandler? Degisti;

    public void Odaklan()
    {
        _kutu.Focus();
        _kutu.SelectAll();
    }

    private void Listele()
    {
        var aranan = _kutu.Text.Trim();
        _liste.Items.Clear();
        foreach (var o in _ogeler.Where(o => o.Etiket.Contains(aranan, StringComparison.CurrentCultureIgnoreCase)).Take(EnCok))
        {
            var t = new TextBlock { Text = o.Etiket };
            if (o.Ton != null) t.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(o.Ton));
            _liste.Items.Add(new ListBoxItem { Content = t, Tag = o });
        }
        _liste.SelectedIndex = _liste.Items.Count > 0 ? 0 : -1;
        _acilir.IsOpen = _liste.Items.Count > 0;
    }

    private void Tus(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Down or Key.Up)
        {
            e.Handled = true;
            if (!_acilir.IsOpen) Listele();
            else if (_liste.Items.Count > 0) _liste.SelectedIndex = Math.Clamp(_liste.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _liste.Items.Count - 1);
            if (_liste.SelectedItem != null) _liste.ScrollIntoView(_liste.SelectedItem);
        }
        else if (e.Key == Key.Enter && _acilir.IsOpen)
        {
            e.Handled = true;
            Sec((_liste.SelectedItem as ListBoxItem)?.Tag as SecimOgesi);
        }
        else if (e.Key == Key.Escape && _acilir.IsOpen)
        {
            e.Handled = true;
            _acilir.IsOpen = false;
        }
    }

    private void Sec(SecimOgesi? o)
    {
        _acilir.IsOpen = false;
        var degisti = o != _secili;
        _secili = o;
        _kutu.Text = o?.Etiket ?? string.Empty;
        _kutu.CaretIndex = _kutu.Text.Length;
        if (degisti) Degisti?.Invoke(this, EventArgs.Empty);
    }
}

public class TarihAlani : EtiketliAlan
{
    private readonly DatePicker _kutu = new();

    internal TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        _kutu.SelectedDate = deger;
        Yerlestir(_kutu);
    }

    public DateTime? Deger => _kutu.SelectedDate;
}

public class OnayKutusuAlani : EtiketliAlan
{
    private readonly CheckBox _kutu;

    internal OnayKutusuAlani(string etiket, bool deger) : base(null)
    {
        _kutu = new CheckBox { Content = etiket, IsChecked = deger, VerticalContentAlignment = VerticalAlignment.Center };
        Yerlestir(_kutu);
    }

    public bool Deger => _kutu.IsChecked == true;
}

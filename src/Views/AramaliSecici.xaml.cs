/*
 * Provides a text box whose typed text filters items into a popup list; a value can only be chosen
 * from that list. Items are copied into _items, and display, value and search text are read by
 * reflection or through a custom delegate. On focus loss, an exact case-insensitive text match
 * becomes the selection, and anything else is cleared. Two flags coordinate the events: _yaziliyor
 * stops TextChanged from refiltering during programmatic writes, and _aciliyor stops window clicks
 * from closing the list while a deferred open is pending.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace ElroVio.Views;

/// <summary>Yalnız arama/listeden seçim kabul eden liste kutusu.</summary>
public partial class AramaliSecici : UserControl
{
    private List<object> _items = [];
    private object? _selectedItem;
    private bool _yaziliyor;
    private bool _aciliyor;
    private Window? _pencere;
    private Point? _sonKonum;

    public AramaliSecici()
    {
        InitializeComponent();
    }

    public string DisplayMemberPath { get; set; } = "";
    public string Placeholder
    {
        get => TxtPlaceholder.Text;
        set => TxtPlaceholder.Text = value;
    }
    public string SelectedValuePath { get; set; } = "Id";
    public Func<object, string>? AramaMetni { get; set; }

    public IEnumerable ItemsSource
    {
        get => _items;
        set
        {
            // A null source becomes an empty list. A previous selection not found in the new
            // items, by Equals, is cleared along with its text.
            _items = value?.Cast<object>().ToList() ?? [];
            if (_selectedItem != null && !_items.Contains(_selectedItem))
                SelectedItem = null;
        }
    }

    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            _selectedItem = value;
            // Writes the display text through MetinYaz, so setting a selection does not trigger
            // filtering.
            MetinYaz(value == null ? "" : Metin(value));
        }
    }

    public object? SelectedValue
    {
        get => _selectedItem == null ? null : Deger(_selectedItem);
        set
        {
            if (value == null)
            {
                SelectedItem = null;
                return;
            }
            // Values are compared as invariant strings, so an int 5 matches a string "5". When
            // nothing matches, the selection and the text are cleared.
            var aranan = Convert.ToString(value, CultureInfo.InvariantCulture);
            SelectedItem = _items.FirstOrDefault(o =>
                Convert.ToString(Deger(o), CultureInfo.InvariantCulture) == aranan);
        }
    }

    /// <summary>
    /// Without DisplayMemberPath this uses ToString. A missing property or a null value gives "".
    /// </summary>
    private string Metin(object o) => string.IsNullOrEmpty(DisplayMemberPath)
        ? o.ToString() ?? ""
        : o.GetType().GetProperty(DisplayMemberPath)?.GetValue(o)?.ToString() ?? "";

    /// <summary>
    /// An empty path makes the item itself the value.
    /// </summary>
    private object? Deger(object o) => string.IsNullOrEmpty(SelectedValuePath)
        ? o
        : o.GetType().GetProperty(SelectedValuePath)?.GetValue(o);

    /// <summary>
    /// AramaMetni only changes what the filter searches; the list still shows Metin.
    /// </summary>
    private string AramaIcinMetin(object o) => AramaMetni?.Invoke(o) ?? Metin(o);

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The host window's mouse-down and deactivation are hooked here and unhooked on unload, so
        // clicking elsewhere or switching windows closes the list.
        _pencere = Window.GetWindow(this);
        if (_pencere == null)
            return;

        _pencere.PreviewMouseDown += Pencere_PreviewMouseDown;
        _pencere.Deactivated += Pencere_Kapat;
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_pencere == null)
            return;

        _pencere.PreviewMouseDown -= Pencere_PreviewMouseDown;
        _pencere.Deactivated -= Pencere_Kapat;
        _pencere = null;
    }

    private void Pencere_Kapat(object? sender, EventArgs e) => PopupListe.IsOpen = false;

    private void TxtArama_LayoutUpdated(object? sender, EventArgs e)
    {
        // PointToScreen throws when the box is not connected to a presentation source, so the
        // check must come first.
        if (!PopupListe.IsOpen || PresentationSource.FromVisual(TxtArama) == null)
            return;

        var konum = TxtArama.PointToScreen(new Point(0, 0));
        if (_sonKonum == konum)
            return;

        _sonKonum = konum;
        // Yalnız ofset değiştirerek Popup'ın yeniden konumlanmasını sağlıyoruz.
        var yatayFark = PopupListe.HorizontalOffset;
        PopupListe.HorizontalOffset = yatayFark + 1;
        PopupListe.HorizontalOffset = yatayFark;
    }

    private void Pencere_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside the popup or the box, or during a pending open, leave the list open.
        if (_aciliyor || PopupListe.IsMouseOver || TxtArama.IsMouseOver)
            return;

        PopupListe.IsOpen = false;
    }

    /// <summary>
    /// Defers opening to Input priority and holds _aciliyor until the open has run.
    /// </summary>
    private void SonraAc()
    {
        _aciliyor = true;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                ListeyiGoster();
            }
            finally
            {
                _aciliyor = false;
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void TxtArama_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!PopupListe.IsOpen)
            SonraAc();
    }

    private void TxtArama_TextChanged(object sender, TextChangedEventArgs e)
    {
        GorunumGuncelle();
        if (_yaziliyor)
            return;

        // Typing text that differs from the selected item's text drops the selection. The field is
        // cleared directly, so the typed text is kept.
        var yazi = TxtArama.Text?.Trim() ?? "";
        if (_selectedItem != null && !string.Equals(yazi, Metin(_selectedItem).Trim(), StringComparison.Ordinal))
            _selectedItem = null;

        ListeyiGoster();
    }

    private void TxtArama_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!PopupListe.IsOpen)
        {
            if (e.Key == Key.Down)
            {
                ListeyiGoster();
                e.Handled = true;
            }
            return;
        }
        if (LstSonuc.Items.Count == 0)
            return;

        // Enter picks the highlighted row, or the first row if none is highlighted. With 3 rows
        // and none highlighted, Down selects index 0 and stops at 2; Up clamps at 0.
        switch (e.Key)
        {
            case Key.Enter:
                if ((LstSonuc.SelectedItem ?? LstSonuc.Items[0]) is Oge secilen)
                    Sec(secilen.Item);
                e.Handled = true;
                break;
            case Key.Escape:
                PopupListe.IsOpen = false;
                e.Handled = true;
                break;
            case Key.Down:
                LstSonuc.SelectedIndex = Math.Min(LstSonuc.Items.Count - 1, LstSonuc.SelectedIndex + 1);
                LstSonuc.ScrollIntoView(LstSonuc.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                LstSonuc.SelectedIndex = Math.Max(0, LstSonuc.SelectedIndex - 1);
                LstSonuc.ScrollIntoView(LstSonuc.SelectedItem);
                e.Handled = true;
                break;
        }
    }

    private void TxtArama_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        PopupListe.IsOpen = false;
        if (_selectedItem != null) return;
        var txt = TxtArama.Text?.Trim() ?? "";
        if (txt.Length == 0) return;
        // Case-insensitive exact match on trimmed display text: "kg" selects an item shown as
        // "KG", and unmatched text is erased.
        var eslesen = _items.FirstOrDefault(o => string.Equals(Metin(o).Trim(), txt, StringComparison.OrdinalIgnoreCase));
        if (eslesen != null) SelectedItem = eslesen;
        else MetinYaz("");
    }

    private void ListeyiGoster()
    {
        var txt = TxtArama.Text?.Trim() ?? "";
        // The full list is shown when the text is empty or equals the selected item's text, so
        // reopening after a choice lists every item. Otherwise rows are filtered by
        // case-insensitive substring.
        var liste = (txt.Length == 0 || _selectedItem != null &&
            string.Equals(txt, Metin(_selectedItem).Trim(), StringComparison.Ordinal)
            ? _items
            : _items.Where(o => AramaIcinMetin(o).Contains(txt, StringComparison.OrdinalIgnoreCase)))
            .Select(o => new Oge(o, Metin(o))).ToList();
        LstSonuc.ItemsSource = liste;
        // Matches by reference, giving -1 when the selected item is absent. The popup opens only
        // if there are rows.
        LstSonuc.SelectedIndex = _selectedItem == null ? -1 : liste.FindIndex(x => x.Item == _selectedItem);
        PopupListe.IsOpen = liste.Count > 0;
        if (LstSonuc.SelectedItem != null)
            LstSonuc.ScrollIntoView(LstSonuc.SelectedItem);
    }

    private void LstSonuc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject kaynak
            || FindVisualParent<ListBoxItem>(kaynak)?.DataContext is not Oge oge)
            return;
        // Handling the event at preview stage picks the item before the ListBox processes the
        // click itself.
        e.Handled = true;
        Sec(oge.Item);
    }

    private void Sec(object item)
    {
        SelectedItem = item;
        PopupListe.IsOpen = false;
    }

    private void BtnTemizle_Click(object sender, RoutedEventArgs e)
    {
        SelectedItem = null;
        TxtArama.Focus();
        // Refocuses the box and reopens the full list after clearing.
        SonraAc();
    }

    private void MetinYaz(string text)
    {
        // TextChanged fires synchronously during the assignment, which is why the flag surrounds
        // it.
        _yaziliyor = true;
        TxtArama.Text = text;
        TxtArama.CaretIndex = text.Length;
        _yaziliyor = false;
        GorunumGuncelle();
    }

    private void GorunumGuncelle()
    {
        var bos = string.IsNullOrEmpty(TxtArama.Text);
        TxtPlaceholder.Visibility = bos ? Visibility.Visible : Visibility.Collapsed;
        BtnTemizle.Visibility = bos ? Visibility.Collapsed : Visibility.Visible;
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T hit)
                return hit;
            // Visuals are walked by visual parent; other elements, such as content elements, are
            // walked by logical parent.
            child = child is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }
        return null;
    }

    /// <summary>
    /// One list row, pairing the source item with its display text.
    /// </summary>
    private sealed record Oge(object Item, string Metin);
}

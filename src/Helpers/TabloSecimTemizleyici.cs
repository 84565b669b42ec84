/*
 * Clears DataGrid selections in a window whenever an ordinary button in that window is clicked.
 * Kaydet installs a class handler for Click on every Window. OnButtonClick ignores buttons that
 * are template parts or that sit inside column headers, calendars, date pickers or combo boxes,
 * then queues Temizle at Background priority. Temizle walks the visual tree with Altlar and, for
 * each grid, resets writable IsSelected flags on items, unchecks checkboxes in column headers and
 * clears row and cell selection. AtasiVar climbs the parent chain to test whether an element sits
 * inside a given control type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElroVio.Helpers;

/// <summary>
/// Pencerede bir butona tıklandığında penceredeki DataGrid seçimlerini temizler.
/// Kontrol şablonu içindeki butonlar ile başlık, takvim, tarih seçici ve açılır liste butonları tetiklemez.
/// </summary>
public static class TabloSecimTemizleyici
{
    public static void Kaydet()
    {
        // The final true makes the handler run even for Click events that are already marked
        // handled; each call registers one more class handler.
        EventManager.RegisterClassHandler(typeof(Window), ButtonBase.ClickEvent,
            new RoutedEventHandler(OnButtonClick), true);
    }

    private static void OnButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
            return;
        // Only Button instances qualify, so other ButtonBase types such as ToggleButton or
        // CheckBox never trigger clearing.
        var button = e.OriginalSource as Button;
        if (button == null)
            return;

        // Kontrol şablonu parçası olan butonlar tetiklemez
        if (button.TemplatedParent is Control)
            return;

        if (AtasiVar<System.Windows.Controls.Primitives.DataGridColumnHeader>(button) ||
            AtasiVar<Calendar>(button) ||
            AtasiVar<DatePicker>(button) ||
            AtasiVar<ComboBox>(button))
            return;

        // Deferring to Background priority lets the button's own Click handlers finish first, so
        // they still see the selection before it is cleared.
        window.Dispatcher.BeginInvoke(new Action(() => Temizle(window)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void Temizle(Window window)
    {
        // The window may have closed between the click and the queued call.
        if (!window.IsLoaded)
            return;

        foreach (var grid in Altlar<DataGrid>(window))
        {
            // A failure in one grid is swallowed, so the remaining grids are still processed.
            try
            {
                // Öğelerdeki yazılabilir IsSelected özelliğini sıfırla
                foreach (var item in grid.Items)
                {
                    if (item == null) continue;
                    // The reflection lookup is cached per item type, including null for types with
                    // no public, writable bool IsSelected, so each type is inspected only once.
                    var prop = IsSelectedProps.GetOrAdd(item.GetType(), t =>
                    {
                        var p = t.GetProperty("IsSelected", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        return (p != null && p.PropertyType == typeof(bool) && p.CanWrite && p.GetSetMethod() != null) ? p : null;
                    });
                    if (prop != null && (bool)(prop.GetValue(item) ?? false))
                        prop.SetValue(item, false);
                }

                // Only checkboxes under a column header are touched; checkboxes inside cells keep
                // their state.
                foreach (var cb in Altlar<CheckBox>(grid).Where(c => AtasiVar<System.Windows.Controls.Primitives.DataGridColumnHeader>(c)))
                    if (cb.IsChecked == true)
                        cb.IsChecked = false;

                if (grid.SelectedItems.Count > 0 || grid.SelectedItem != null)
                    grid.UnselectAll();

                if (grid.SelectionUnit != DataGridSelectionUnit.FullRow && grid.SelectedCells.Count > 0)
                    grid.UnselectAllCells();
            }
            catch { }
        }
    }

    private static bool AtasiVar<T>(DependencyObject child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T) return true;
            // Visual elements climb the visual tree and fall back to the logical parent where the
            // visual tree ends; non-visual elements such as content elements follow the logical
            // parent only.
            child = child is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }
        return false;
    }

    private static IEnumerable<T> Altlar<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // The search is depth-first and keeps descending below a match, so nested grids are
            // found as well.
            if (child is T ok) yield return ok;
            foreach (var alt in Altlar<T>(child))
                yield return alt;
        }
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, System.Reflection.PropertyInfo?> IsSelectedProps = new();
}

/*
 * Shows all history entries in two views, a list and a thumbnail grid, which are bound to the same
 * row list. Because both share one default collection view, the search filter is applied once and
 * affects both, and switching views only changes which control is visible. The window rebuilds its
 * rows whenever HistoryStore raises Changed and stops listening when it closes. Each right-click
 * rebuilds the context menu from HistoryActions.CommandsFor, with a remove command added at the
 * end.
 */
using Caldevel.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CheckBox = System.Windows.Controls.CheckBox;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Caldevel.History;

/// <summary>
/// Het 'venster van alles': alle opnames als lijst, of dezelfde opnames als grid met beeldjes.
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>
    /// Wraps one entry with display values. Availability and the thumbnail are read once when the
    /// row is created, so they only change on the next Reload.
    /// </summary>
    private sealed class HistoryRow
    {
        public HistoryRow(HistoryEntry entry)
        {
            Entry = entry;
            IsAvailable = entry.FileExists || !string.IsNullOrEmpty(entry.Url);
            Thumbnail = LoadThumbnail(entry);
        }

        public HistoryEntry Entry { get; }
        public bool IsAvailable { get; }
        public ImageSource? Thumbnail { get; }
        /// <summary>
        /// Lets the template show a placeholder instead of an empty image when there is no
        /// thumbnail.
        /// </summary>
        public Visibility NoThumbnailVisibility => Thumbnail is null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Day-month-year with a 24-hour clock, independent of the system's culture settings.
        /// </summary>
        public string TimeText => Entry.Time.ToString("dd-MM-yyyy HH:mm:ss");
        public string? Folder => Entry.FilePath is { Length: > 0 } path ? Path.GetDirectoryName(path) : null;

        /// <summary>De info daarachter: soort, afmetingen, waar het staat en de link.</summary>
        public string ToolTip => string.Join("\n", new[]
        {
            Entry.KindText + (Entry.Width > 0 ? $", {Entry.Width} x {Entry.Height}" : ""),
            Entry.FilePath,
            Entry.Url,
        }.Where(line => !string.IsNullOrEmpty(line)));

        /// <summary>
        /// A case-insensitive substring match on name, path or link; a missing path or link simply
        /// does not match.
        /// </summary>
        public bool Matches(string query) =>
            Entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (Entry.FilePath?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (Entry.Url?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

        private static ImageSource? LoadThumbnail(HistoryEntry entry)
        {
            string? path = HistoryStore.ThumbnailPath(entry);
            // A missing or unnamed thumbnail yields null, so the row shows its placeholder.
            if (path is null || !File.Exists(path)) return null;

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad; // het bestand niet vasthouden
                image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
                image.EndInit();
                // Freezing makes the finished image read-only, so WPF can share it without
                // tracking changes.
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                // A corrupt or unreadable thumbnail file falls back to the placeholder rather than
                // breaking the whole list.
                return null;
            }
        }
    }

    /// <summary>
    /// Replaced by a new list on each Reload; the filter is always applied to the default view of
    /// the current list.
    /// </summary>
    private List<HistoryRow> _rows = [];

    public HistoryWindow(bool images)
    {
        InitializeComponent();
        ThemeManager.Attach(this);

        Reload();
        ShowImages(images);

        HistoryStore.Changed += Reload;
        // The event is static, so without unsubscribing a closed window would stay referenced and
        // keep reloading.
        Closed += (_, _) => HistoryStore.Changed -= Reload;
    }

    /// <summary>Schakelt naar de gevraagde weergave.</summary>
    public void ShowImages(bool images) => (images ? GridToggle : ListToggle).IsChecked = true;

    private void Reload()
    {
        // New rows each time, so thumbnails and availability are read from disk again.
        _rows = HistoryStore.Entries.Select(entry => new HistoryRow(entry)).ToList();
        ListItems.ItemsSource = _rows;
        // The same list for both controls gives both the same default view, which is what makes
        // one filter cover both.
        GridItems.ItemsSource = _rows;
        // A new list has a new view without a filter, so the current search text must be applied
        // again after every reload.
        ApplyFilter();
    }

    /// <summary>
    /// Filtert de rijen van beide weergaven op de zoektekst.
    /// </summary>
    private void ApplyFilter()
    {
        string query = SearchBox.Text.Trim();

        ICollectionView view = CollectionViewSource.GetDefaultView(_rows);
        // An empty query removes the filter completely.
        view.Filter = query.Length == 0 ? null : item => ((HistoryRow)item).Matches(query);
        // Enumerating the view counts only rows that pass the filter: with 12 rows and 3 matches
        // the text reads "3 van 12 items".
        int shown = view.Cast<object>().Count();

        CountText.Text = query.Length == 0 ? $"{_rows.Count} items" : $"{shown} van {_rows.Count} items";
        // The empty-state text depends on the total number of rows, not on how many match the
        // search.
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.IsEnabled = _rows.Count > 0;
    }

    private void View_Checked(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true selects the grid.
        bool images = GridToggle.IsChecked == true;
        GridItems.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
        ListItems.Visibility = images ? Visibility.Collapsed : Visibility.Visible;
        Title = images ? "caldevel afbeeldingsgeschiedenis" : "caldevel geschiedenis";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void Item_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The double-clicked container's DataContext is its row; clicks outside a row do nothing.
        if (sender is FrameworkElement { DataContext: HistoryRow row })
            HistoryActions.Open(row.Entry);
    }

    private void Items_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var selector = (System.Windows.Controls.Primitives.Selector)sender;

        // Een rechtermuisklik hoort de rij te gelden waar de muis staat, niet wat er toevallig
        // geselecteerd was.
        if (e.OriginalSource is DependencyObject origin
            && ItemsControl.ContainerFromElement(selector, origin) is FrameworkElement { DataContext: HistoryRow rightClicked })
        {
            selector.SelectedItem = rightClicked;
        }

        // With no row under the mouse or selected, or no menu, marking the event handled stops an
        // empty menu from opening.
        if (selector.SelectedItem is not HistoryRow row || selector.ContextMenu is not { } menu)
        {
            e.Handled = true;
            return;
        }

        // Rebuilt on every opening so enabled states match the file and link as they are now.
        menu.Items.Clear();
        foreach (var command in HistoryActions.CommandsFor(row.Entry))
        {
            menu.Items.Add(command is null
                ? new Separator()
                : MenuItemFor(command.Label, command.Glyph, command.Enabled, command.Run));
        }

        menu.Items.Add(new Separator());
        // Always enabled; removing raises Changed, which triggers Reload and refreshes both views.
        menu.Items.Add(MenuItemFor("Uit geschiedenis verwijderen", "\uE74D", true,
            () => HistoryStore.Remove(row.Entry)));
    }

    private static System.Windows.Controls.MenuItem MenuItemFor(string label, string glyph, bool enabled, Action run)
    {
        // The glyph is drawn with the application's IconText style, and FindResource throws if
        // that resource is missing.
        var item = new System.Windows.Controls.MenuItem
        {
            Header = label,
            IsEnabled = enabled,
            Icon = new System.Windows.Controls.TextBlock
            {
                Text = glyph,
                Style = (Style)Application.Current.FindResource("IconText"),
                FontSize = 14,
            },
        };
        item.Click += (_, _) => run();
        return item;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not wipe the history.
        if (MessageBox.Show(this, "De hele geschiedenis wissen? Je opgeslagen bestanden en uploads blijven gewoon bestaan.",
                "caldevel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            // Clearing also deletes the stored thumbnails and raises Changed, which empties both
            // views through Reload.
            HistoryStore.Clear();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

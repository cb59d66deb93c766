/*
 * Implements an emoji picker: a toggle button whose face shows the current emoji, and a popup that
 * lists emoji as section header rows and fixed-width cell rows, with category tabs, a search box,
 * a preview pane and skin-tone swatches. Opening the popup rebuilds the tabs and the rows. Typing,
 * choosing a tone or clicking a tab rebuilds or scrolls the list. Scrolling feeds back into which
 * tab is checked through the shared section index in _sections. Picking an emoji unchecks the
 * toggle, moves the emoji to the front of the caller-owned Recent list, updates the face and
 * raises EmojiPicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Caldevel.Editor.Annotations;
using Caldevel.Editor.Emoji;

namespace Caldevel.Editor;

/// <summary>Section header row in the emoji list.</summary>
public sealed record EmojiHeaderRow(string Title);

/// <summary>A row of emoji cells.</summary>
public sealed record EmojiCellRow(IReadOnlyList<EmojiCell> Cells);

/// <summary>One emoji cell; the actual image is created on first bind.</summary>
public sealed class EmojiCell
{
    /// <summary>
    /// Null until Image is first read, then reused for the life of the cell. Tone is fixed at
    /// construction, so showing another tone needs new cells, which BuildRows creates.
    /// </summary>
    private ImageSource? _image;

    public EmojiCell(EmojiInfo info, SkinTone tone)
    {
        Info = info;
        Tone = tone;
    }

    public EmojiInfo Info { get; }
    public SkinTone Tone { get; }

    // Built lazily so only the rows that are shown cost image memory.
    public ImageSource Image => _image ??= EmojiCatalog.Get(Info, Tone);
}

/// <summary>A button with an emoji face that opens a popup with a searchable, colour-graded
/// emoji grid. <see cref="Recent"/> holds the recently picked emoji (most recently picked first).</summary>
public partial class EmojiPickerButton : UserControl
{
    /// <summary>
    /// After each pick Recent is trimmed to this many entries, so a 19th entry pushes out the one
    /// at index 18.
    /// </summary>
    public const int MaxRecent = 18;
    /// <summary>
    /// BuildRows cuts each section into rows of this many cells; a section of 20 emoji gives rows
    /// of 9, 9 and 2.
    /// </summary>
    private const int Columns = 9;
    /// <summary>
    /// Shared key between Sections and BuildTabs, so the recent tab can find its section in
    /// _sections.
    /// </summary>
    private const string RecentId = "Recent";

    /// <summary>
    /// Array order is the order the swatches appear in TonePanel; Color only fills the swatch and
    /// Name feeds its tooltip in lower case.
    /// </summary>
    private static readonly (SkinTone Tone, Color Color, string Name)[] Tones =
    {
        (SkinTone.Default, Color.FromRgb(255, 201, 58), "Standaard"),
        (SkinTone.Light, Color.FromRgb(250, 220, 188), "Licht"),
        (SkinTone.MediumLight, Color.FromRgb(224, 187, 149), "Middellicht"),
        (SkinTone.Medium, Color.FromRgb(191, 143, 104), "Middel"),
        (SkinTone.MediumDark, Color.FromRgb(155, 100, 61), "Middeldonker"),
        (SkinTone.Dark, Color.FromRgb(89, 69, 57), "Donker"),
    };
    /// <summary>
    /// Created once and shared by every instance to mark the selected swatch's border.
    /// </summary>
    private static readonly Brush AccentBrush = RenderHelpers.Freeze(new SolidColorBrush(Palette.Accent));

    public event Action<string>? EmojiPicked;
    public event Action<SkinTone>? SkinToneChanged;

    /// <summary>Most recently picked first; the control updates it in place.</summary>
    public List<string>? Recent { get; set; }

    public bool IsOpen => PopupPanel.IsOpen;

    /// <summary>
    /// Unified code of the current emoji, the same form stored in Recent and passed to EmojiPicked;
    /// the setter redraws the face at once.
    /// </summary>
    private string _emoji = "1f44d";
    public string Emoji
    {
        get => _emoji;
        set { _emoji = value; UpdateFace(); }
    }

    /// <summary>
    /// Setting this from outside only refreshes the swatch highlight and the face; rebuilding the
    /// list and raising SkinToneChanged happen only through SetTone.
    /// </summary>
    private SkinTone _tone;
    public SkinTone SkinTone
    {
        get => _tone;
        set { _tone = value; UpdateToneButtons(); UpdateFace(); }
    }

    public EmojiPickerButton()
    {
        InitializeComponent();
        BuildTones();
        // UpdateFace does nothing while hidden, so this handler applies the emoji or tone that was
        // set in the meantime.
        IsVisibleChanged += (_, _) => UpdateFace();
    }

    // ---------------------------------------------------------------------
    // Face (the button content)
    // ---------------------------------------------------------------------

    private void UpdateFace()
    {
        // Skip while hidden; IsVisibleChanged refreshes the face once shown.
        if (!IsVisible) return;
        Face.Source = EmojiCatalog.Get(_emoji, _tone);
        // The tooltip changes only for codes the catalog knows; an unknown code keeps the previous
        // tooltip.
        if (EmojiCatalog.Find(_emoji) is { } info)
            Toggle.ToolTip = "Emoji kiezen (" + info.Name + ")";
    }

    // ---------------------------------------------------------------------
    // Popup
    // ---------------------------------------------------------------------

    private void Popup_Opened(object? sender, EventArgs e)
    {
        // Tabs are rebuilt on every open so the recent tab appears only when Recent resolves to at
        // least one known emoji.
        BuildTabs();
        SearchBox.Text = string.Empty; // reset on each open
        BuildRows();
        ShowPreview(EmojiCatalog.Find(_emoji));
        ScrollToRow(0);
        // Focus is queued on the dispatcher at Input priority rather than set here, so it runs
        // after this handler returns.
        Dispatcher.BeginInvoke(new Func<IInputElement?>(() => Keyboard.Focus(SearchBox)),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Escape unchecks the toggle; Enter in the search box picks the first cell of the first cell
    /// row, which is the top search result, and does nothing when the list is empty.
    /// </summary>
    private void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Toggle.IsChecked = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && SearchBox.IsKeyboardFocused &&
                 EmojiList.Items.OfType<EmojiCellRow>().FirstOrDefault() is { } firstRow &&
                 firstRow.Cells.FirstOrDefault() is { } first)
        {
            Pick(first.Info);
            e.Handled = true;
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is updated even while closed, so it stays correct when Popup_Opened
        // clears the text.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!PopupPanel.IsOpen) return;
        BuildRows();
        ScrollToRow(0);
    }

    private void Cell_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: EmojiCell cell }) Pick(cell.Info);
    }

    private void Cell_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: EmojiCell cell }) ShowPreview(cell.Info);
    }

    /// <summary>
    /// Remove followed by Insert at 0 keeps each code once: picking the emoji at index 5 moves it
    /// to index 0 without changing the count. With Recent null, no history is kept.
    /// </summary>
    private void Pick(EmojiInfo info)
    {
        if (Recent is not null)
        {
            Recent.Remove(info.Unified);
            Recent.Insert(0, info.Unified);
            if (Recent.Count > MaxRecent) Recent.RemoveRange(MaxRecent, Recent.Count - MaxRecent);
        }
        Toggle.IsChecked = false;
        // The face is updated before EmojiPicked is raised, so handlers see the new Emoji value.
        Emoji = info.Unified;
        EmojiPicked?.Invoke(info.Unified);
    }

    private void ShowPreview(EmojiInfo? info)
    {
        if (info is null)
        {
            PreviewImage.Source = null;
            PreviewName.Text = PreviewCode.Text = string.Empty;
            return;
        }
        PreviewImage.Source = EmojiCatalog.Get(info, _tone);
        // Only the first letter is upper-cased; an empty name is passed through, which avoids
        // indexing an empty string.
        PreviewName.Text = info.Name.Length > 0 ? char.ToUpper(info.Name[0]) + info.Name[1..] : info.Name;
        PreviewCode.Text = ":" + info.ShortName + ":";
    }

    // ---------------------------------------------------------------------
    // List models
    // ---------------------------------------------------------------------

    private IEnumerable<(string Id, string Title, IEnumerable<EmojiInfo> Emoji)> Sections()
    {
        // A search shows only its results; otherwise recents, then each catalog category.
        var query = SearchBox.Text.Trim();
        if (query.Length > 0)
        {
            yield return ("Search", "Zoekresultaten", EmojiCatalog.Search(query));
            yield break;
        }
        var recent = RecentEmoji();
        if (recent.Count > 0) yield return (RecentId, "Recent gebruikt", recent);
        // Sections follow the order in which categories first occur in EmojiCatalog.All, while
        // tabs follow EmojiCatalog.Categories; a group whose key matches no category is dropped.
        foreach (var group in EmojiCatalog.All.GroupBy(e => e.Category))
        {
            var category = EmojiCatalog.Categories.FirstOrDefault(c => c.Id == group.Key);
            if (category is not null) yield return (category.Id, category.Title, group);
        }
    }

    /// <summary>
    /// Codes the catalog cannot find are skipped, so the recent section can be shorter than Recent.
    /// </summary>
    private List<EmojiInfo> RecentEmoji() => (Recent ?? new()).Select(EmojiCatalog.Find).OfType<EmojiInfo>().ToList();

    /// <summary>
    /// Id of each shown section with the index of its header row, in ascending row order; tab
    /// clicks scroll to these rows and UpdateActiveTab maps a row back to a section.
    /// </summary>
    private readonly List<(string Id, int Row)> _sections = new();

    private void BuildRows()
    {
        var rows = new List<object>();
        _sections.Clear();
        foreach (var section in Sections())
        {
            // Cells take the current tone, so a rebuild after a tone change yields images in the
            // new tone. Empty sections are skipped, so no header or tab target appears without
            // cells.
            var cells = section.Emoji.Select(info => new EmojiCell(info, _tone)).ToList();
            if (cells.Count == 0) continue;
            // Recorded before the header is added, so Row is the header's own index.
            _sections.Add((section.Id, rows.Count));
            rows.Add(new EmojiHeaderRow(section.Title));
            for (var i = 0; i < cells.Count; i += Columns)
                rows.Add(new EmojiCellRow(cells.GetRange(i, Math.Min(Columns, cells.Count - i))));
        }
        EmojiList.ItemsSource = rows;
        NoResultsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Resets the highlight to the first section; SetTone restores its offset afterwards, and
        // the resulting scroll change updates the highlight again.
        UpdateActiveTab(0);
    }

    private ScrollViewer? _scroller;
    /// <summary>
    /// The scroller is looked up once from the list template; ApplyTemplate makes sure the part
    /// exists first. The ScrollChanged handler is attached only on the lookup that finds it, and a
    /// missing part means a retry on every access.
    /// </summary>
    private ScrollViewer? Scroller
    {
        get
        {
            if (_scroller is null)
            {
                EmojiList.ApplyTemplate();
                _scroller = EmojiList.Template.FindName("PART_Scroller", EmojiList) as ScrollViewer;
                if (_scroller is not null)
                    _scroller.ScrollChanged += (_, _) => UpdateActiveTab((int)Math.Floor(_scroller.VerticalOffset));
            }
            return _scroller;
        }
    }

    private void ScrollToRow(int row) => Scroller?.ScrollToVerticalOffset(row); // rows are 1 unit tall (virtualized)

    // ---------------------------------------------------------------------
    // Tabs
    // ---------------------------------------------------------------------

    private readonly Dictionary<string, ToggleButton> _tabs = new();
    /// <summary>
    /// Guards UpdateActiveTab against re-entry while it sets IsChecked on the tabs.
    /// </summary>
    private bool _syncingTabs;

    private void BuildTabs()
    {
        TabPanel.Children.Clear();
        _tabs.Clear();
        if (RecentEmoji().Count > 0)
            AddTab(RecentId, "Recent gebruikt", new TextBlock { Text = "\uE81C", Style = (Style)FindResource("IconText") });
        foreach (var category in EmojiCatalog.Categories)
        {
            var icon = new Image { Source = EmojiCatalog.Get(category.IconEmoji, SkinTone.Default), Width = 18, Height = 18 };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            AddTab(category.Id, category.Title, icon);
        }
    }

    private void AddTab(string id, string title, UIElement content)
    {
        var tab = new ToggleButton
        {
            Style = (Style)FindResource("ToolToggle"),
            MinWidth = 0, MinHeight = 0, Width = 35, Height = 32, Padding = new Thickness(2), Margin = new Thickness(0),
            ToolTip = title,
            Content = content,
        };
        // Clearing the search first rebuilds the rows through TextChanged, so _sections holds the
        // full sections before the lookup. An id with no shown section leaves the scroll as it is
        // and highlights row 0.
        tab.Click += (_, _) =>
        {
            if (SearchBox.Text.Length > 0) SearchBox.Text = string.Empty;
            var index = _sections.FindIndex(s => s.Id == id);
            if (index >= 0) ScrollToRow(_sections[index].Row);
            UpdateActiveTab(index >= 0 ? _sections[index].Row : 0);
        };
        _tabs[id] = tab;
        TabPanel.Children.Add(tab);
    }

    private void UpdateActiveTab(int firstVisibleRow)
    {
        if (_syncingTabs) return;
        _syncingTabs = true;
        // Takes the last section whose header is at or above the row: with headers at 0, 3 and 10,
        // row 7 selects the section at 3. With no sections the Id is null and every tab is
        // unchecked.
        var activeId = _sections.LastOrDefault(s => s.Row <= firstVisibleRow).Id;
        foreach (var (id, tab) in _tabs) tab.IsChecked = id == activeId;
        _syncingTabs = false;
    }

    // ---------------------------------------------------------------------
    // Skin tone
    // ---------------------------------------------------------------------

    private void BuildTones()
    {
        foreach (var (tone, color, name) in Tones)
        {
            var swatch = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), BorderThickness = new Thickness(1),
            };
            var button = new Button
            {
                Style = (Style)FindResource("FlatButton"),
                MinWidth = 0, MinHeight = 0, Padding = new Thickness(3), Margin = new Thickness(0),
                Content = swatch, Tag = tone, ToolTip = "Huidskleur: " + name.ToLowerInvariant(),
            };
            // Each handler captures its own tone from the loop.
            button.Click += (_, _) => SetTone(tone);
            TonePanel.Children.Add(button);
        }
        UpdateToneButtons();
    }

    private void SetTone(SkinTone tone)
    {
        // Choosing the current tone again does nothing, so no rebuild or event happens.
        if (tone == _tone) return;
        SkinTone = tone;
        // BuildRows replaces ItemsSource, so the offset is saved and restored; row counts do not
        // depend on tone, so the same rows come back into view.
        var offset = Scroller?.VerticalOffset ?? 0;
        BuildRows();
        Scroller?.ScrollToVerticalOffset(offset);
        ShowPreview(EmojiCatalog.Find(_emoji));
        SkinToneChanged?.Invoke(tone);
    }

    private void UpdateToneButtons()
    {
        // Only the button whose Tag matches the current tone gets the accent border; all others
        // become transparent.
        foreach (var button in TonePanel.Children.OfType<Button>())
            button.BorderBrush = button.Tag is SkinTone tone && tone == _tone ? AccentBrush : Brushes.Transparent;
    }
}

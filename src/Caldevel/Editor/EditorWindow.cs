/*
 * Runs the annotation editor window for one image. It connects the drawing surface, the style
 * panel, the toolbars and the save, copy and upload commands to a single EditorDocument.
 * Left-button gestures on the surface form a small state machine (down, move, up). Each gesture
 * snapshots the document on mouse down and pushes that snapshot onto the undo stack only when the
 * gesture really changed something. Style changes, nudges and inline text edits use the same
 * capture-then-commit pattern, and rapid repeats on the same target merge into one undo step.
 * Toolbar order, layout, visibility, position and lock state are read from and written back to
 * AppSettings, which is saved on close. A dirty flag tracks unexported changes and drives the
 * discard and close confirmations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Editor.Annotations;
using Caldevel.Infrastructure;
using Caldevel.Settings;

using Caldevel.Update;
using Caldevel.Upload;
using Microsoft.Win32;

namespace Caldevel.Editor
{
    public partial class EditorWindow : Window
    {
        // Vaste stappen per eigenschap. De keuzelijst toont het dichtstbijzijnde item,
        // dus elke stap moet bestaan als item.
        private static readonly double[] ThicknessValues = { 0, 1, 2, 3, 4, 6, 8, 12, 16, 20, 24, 32 };
        /// <summary>
        /// Font sizes offered in the font combo. UpdatePropsPanel snaps a style's FontSize to the
        /// nearest entry. For example, 15 is 1 away from both 14 and 16, and the tie goes to 14
        /// because it comes first in the array.
        /// </summary>
        private static readonly double[] FontSizeValues = { 10, 12, 14, 16, 18, 20, 24, 28, 32, 40, 48, 64 };
        /// <summary>
        /// Size steps for every sized tool except Emoji. UpdatePropsPanel swaps SizeCombo between
        /// this array and EmojiSizeValues depending on the active kind.
        /// </summary>
        private static readonly double[] SizeValues = { 16, 20, 24, 28, 32, 40, 48, 56, 64, 80 };
        /// <summary>
        /// Emoji size steps. A style size of 40 is 8 away from both 32 and 48, so the combo shows
        /// 32, the earlier entry.
        /// </summary>
        private static readonly double[] EmojiSizeValues = { 24, 32, 48, 64, 96, 128 };
        /// <summary>
        /// Corner radii offered for corner-capable shapes. A radius of 7 ties between 4 and 10, so
        /// the combo shows 4.
        /// </summary>
        private static readonly double[] CornerValues = { 0, 4, 10, 20 };
        /// <summary>
        /// The enum-valued lists below are selected by exact value in UpdatePropsPanel, not by the
        /// nearest match.
        /// </summary>
        private static readonly LineDash[] DashValues = { LineDash.Solid, LineDash.Dash, LineDash.Dot };
        /// <summary>
        /// The array order is the order the numbering choices appear in the combo.
        /// </summary>
        private static readonly StepNumbering[] NumberingValues =
            { StepNumbering.Numbers, StepNumbering.LowerAlpha, StepNumbering.UpperAlpha, StepNumbering.Roman };
        /// <summary>
        /// Cursor kinds offered for the Cursor tool, in display order.
        /// </summary>
        private static readonly CursorKind[] CursorKindValues =
            { CursorKind.Arrow, CursorKind.Click, CursorKind.Hand };
        /// <summary>
        /// Blur modes offered for the Blur tool, in display order.
        /// </summary>
        private static readonly BlurMode[] BlurModeValues = { BlurMode.Pixelate, BlurMode.Blur };

        // De standaardvolgorde waarin de knoppen in de werkbalk staan, zodat
        // "Standaard herstellen" ze weer achter elkaar kan zetten.
        private readonly List<string> _defaultToolbarOrder = new();

        // De standaardvolgorde bij de indeling met twee balken.
        private readonly List<string> _defaultSplitOrder = new();

        /// <summary>
        /// Maps each toolbar item id to its element, filled once from the initial ToolbarItems
        /// children. ApplyToolbarLayout clears both panels and re-adds elements from here, so this
        /// dictionary is what keeps every item reachable while it is detached.
        /// </summary>
        private readonly Dictionary<string, UIElement> _toolbarItems = new();

        /// <summary>
        /// Preferred split-layout sequence. Ids missing from _toolbarItems are dropped in
        /// InitializeToolbar, and any real item not named here is appended after these.
        /// </summary>
        private static readonly string[] DefaultSplitOrder =
        {
            "SplitSpacer1", "Select", "Sep1", "Rectangle", "Ellipse", "Line", "Arrow", "Text", "Step", "Cursor",
            "Emoji", "Highlight", "Blur", "Sep2", "Crop", "Sep3", "Undo", "Redo", "Delete", "Sep4", "Clear",
            "SplitSpacer2", "Settings", "New", "Screencast", "Spacer", "Save", "Upload", "Copy", "Sep5", "Spacer2",
            "ZoomOut", "Zoom", "ZoomIn",
        };

        // In de indeling met twee balken staan deze knoppen in de onderste balk.
        private static readonly HashSet<string> SplitBottomIds = new()
        {
            "New", "Screencast", "Spacer", "Save", "Upload", "Copy", "Sep5", "Spacer2",
            "ZoomOut", "Zoom", "ZoomIn",
        };

        // Deze spacers bestaan alleen in de indeling met twee balken.
        private static readonly HashSet<string> SplitOnlyIds = new() { "SplitSpacer1", "SplitSpacer2" };

        /// <summary>
        /// The gesture the current left-button drag performs. Anything other than None means the
        /// surface holds mouse capture.
        /// </summary>
        private enum DragMode { None, Creating, Moving, Handle, Cropping }

        /// <summary>
        /// The single document being edited: base image plus an ordered annotation list whose last
        /// item is the front-most.
        /// </summary>
        private readonly EditorDocument _doc;
        /// <summary>
        /// Shared settings object. This window both reads and mutates it, and writes it to disk in
        /// OnClosing.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Stack of DocumentState snapshots. Its Changed event refreshes the Undo and Redo button
        /// states.
        /// </summary>
        private readonly UndoStack _undo = new();
        /// <summary>
        /// Drives ShowTemporaryHint. Three seconds after the last temporary message, one tick stops
        /// the timer and puts back the regular hint.
        /// </summary>
        private readonly DispatcherTimer _hintResetTimer = new() { Interval = TimeSpan.FromSeconds(3) };

        // Welke indeling de werkbalken nu hebben aangelegd. Waarde ≠ instelling is
        // het teken dat de splitsing bij het wisselen van actief venster moet worden
        // doorgevoerd.
        private EditorLayout _appliedLayout;

        // --- Toolbar state -------------------------------------------------
        private ToolKind _tool;
        /// <summary>
        /// Current selection, mirrored to Surface.Selected. Always change it through SetSelected so
        /// the props panel, buttons and merge state follow.
        /// </summary>
        private Annotation? _selected;

        // --- Drag state ----------------------------------------------------
        private DragMode _drag = DragMode.None;
        /// <summary>
        /// Anchor of the gesture. Rectangles, crops and straight highlights are built from it, and
        /// the 0.5 change threshold is measured against it.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Previous pointer position. Moving drags apply only the delta since this point, so motion
        /// accumulates step by step.
        /// </summary>
        private Point _lastPoint;
        /// <summary>
        /// The annotation being drawn in a Creating drag. It is removed again on mouse up if it
        /// turned out degenerate.
        /// </summary>
        private Annotation? _active;
        /// <summary>
        /// Handle being dragged in Handle mode; -1 when no handle drag is running.
        /// </summary>
        private int _handleIndex = -1;
        /// <summary>
        /// Becomes true once the pointer has moved more than 0.5 surface units from the anchor.
        /// Move and handle drags commit an undo step only then, so a plain click on an item adds no
        /// step.
        /// </summary>
        private bool _dragChanged;
        /// <summary>
        /// Set for click-placed kinds (Step, Cursor, Emoji). Their creation must be committed on
        /// mouse up even if the pointer never moved.
        /// </summary>
        private bool _createdOnDown;
        /// <summary>
        /// Captured on every left-button down and cleared on mouse up or cancel. CancelDrag
        /// restores it to roll back a half-finished gesture.
        /// </summary>
        private DocumentState? _pending;          // state captured before the gesture started
        /// <summary>
        /// Every pointer position of the current highlight drag. It is kept even while the stroke
        /// shows as straight, so releasing Shift brings the full freehand path back.
        /// </summary>
        private List<Point>? _strokePoints;       // freehand highlight

        // --- Inline text editing -------------------------------------------
        private TextBox? _textEditor;
        /// <summary>
        /// The text annotation under edit. It stays in the document but is hidden while the overlay
        /// shows its content.
        /// </summary>
        private TextAnnotation? _editingText;
        /// <summary>
        /// Snapshot taken before the edit began. CommitTextEdit pushes it only if the edit produced
        /// a real change.
        /// </summary>
        private DocumentState? _textPending;
        /// <summary>
        /// A new text that ends up empty is removed without an undo step. An existing text that is
        /// emptied is deleted with one.
        /// </summary>
        private bool _textIsNew;
        /// <summary>
        /// Text at the start of the edit, compared on commit to decide whether an existing text
        /// changed.
        /// </summary>
        private string _textOriginal = string.Empty;

        // --- Style-panel state ---------------------------------------------
        private bool _suppressStyleEvents = true;
        /// <summary>
        /// Merge key shared by ChangeStyle and Nudge. The same target, the same property name and
        /// less than 1.5 s since the last change mean no new undo snapshot. SetSelected clears the
        /// target, so a new selection always starts a fresh step.
        /// </summary>
        private Annotation? _lastStyleTarget;
        private string? _lastStyleProp;
        private DateTime _lastStyleTime;

        // --- Zoom ----------------------------------------------------------
        private double _zoom = 1;
        /// <summary>
        /// True while the view should track the window size. Any explicit zoom through SetZoom
        /// without fit clears it.
        /// </summary>
        private bool _fitMode = true;

        /// <summary>
        /// Unexported changes exist. It is set by Commit and RestoreState and cleared by a
        /// successful save, copy or upload.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set right before a Close that the user already confirmed. OnClosing then skips its
        /// prompt and the clipboard-ignore call.
        /// </summary>
        private bool _discarding;
        /// <summary>
        /// Set once the result has been saved, copied or uploaded. On a normal close it makes the
        /// app ignore what is currently on the clipboard.
        /// </summary>
        private bool _exported;
        /// <summary>
        /// The document's starting image reference. It is compared by reference with _doc.Image to
        /// tell whether the pixels were replaced (by crop, flatten or restore), even when no
        /// annotations remain.
        /// </summary>
        private readonly BitmapSource _openedImage;
        /// <summary>
        /// Toolbars hidden with Ctrl+H. ApplyToolbarLayout reads it so a layout change does not
        /// bring the bottom bar back.
        /// </summary>
        private bool _toolbarsHidden;
        /// <summary>
        /// Name fed to the file-name template and dialog suggestion; "Knipsel" is used when it is
        /// null.
        /// </summary>
        private readonly string? _windowName;

        /// <summary>
        /// isBlank only changes the initial hint text. windowName flows into save file names.
        /// </summary>
        public EditorWindow(BitmapSource image, AppSettings settings, bool isBlank = false, string? windowName = null)
        {
            InitializeComponent();
            ThemeManager.Attach(this);

            _settings = settings;
            _windowName = windowName;
            // The document wraps the image; _openedImage is read back from the document so later
            // reference comparisons use the document's own image object.
            _doc = new EditorDocument(image);
            _openedImage = _doc.Image;
            Surface.Document = _doc;

            // Combo sources are assigned while _suppressStyleEvents is still true, so selection
            // changes during setup cannot reach ChangeStyle.
            ThicknessCombo.ItemsSource = ThicknessValues;
            FontSizeCombo.ItemsSource = FontSizeValues;
            SizeCombo.ItemsSource = SizeValues;
            CornerCombo.ItemsSource = CornerValues;
            DashCombo.ItemsSource = DashValues;
            NumberingCombo.ItemsSource = NumberingValues;
            CursorKindCombo.ItemsSource = CursorKindValues;
            BlurModeCombo.ItemsSource = BlurModeValues;

            // Every picker routes through ChangeStyle with a property key. The key decides which
            // rapid changes merge into one undo step.
            StrokePicker.ColorChanged += c => ChangeStyle("stroke", s => s.Stroke = c);
            FillPicker.ColorChanged += c => ChangeStyle("fill", s => s.Fill = c);
            ForegroundPicker.ColorChanged += c => ChangeStyle("foreground", s => s.Foreground = c);

            // The picker is given the settings' recent-emoji list, so the recent list lives in the
            // settings.
            EmojiPicker.Recent = settings.RecentEmoji;
            EmojiPicker.EmojiPicked += emoji => ChangeStyle("emoji", s => s.Emoji = emoji);
            EmojiPicker.SkinToneChanged += tone => ChangeStyle("skintone", s => s.SkinTone = tone);

            // Undo stack changes refresh the Undo and Redo buttons.
            _undo.Changed += UpdateCommandStates;
            // The tick stops the timer and puts back the regular hint.
            _hintResetTimer.Tick += (_, _) => { _hintResetTimer.Stop(); UpdateHint(); };

            // Fitting waits for Loaded because the scroller's ActualWidth and ActualHeight are not
            // measured before then, and ZoomToFit returns early on non-positive sizes.
            Loaded += (_, _) => { ZoomToFit(); Surface.Focus(); };
            // Window resizes refit only while fit mode is on; a manual zoom stays as it is.
            SizeChanged += (_, _) => { if (_fitMode) ZoomToFit(); };
            // The applied scale is divided by the DPI scale, so a DPI change must recompute it.
            DpiChanged += (_, _) => ApplyZoom();
            PreviewKeyDown += OnPreviewKeyDown;
            // The update service is app-wide, so the handler is removed on Closed to stop it from
            // calling into a closed window.
            App.Instance.Updates.AvailabilityChanged += OnUpdateAvailabilityChanged;
            Closed += (_, _) => App.Instance.Updates.AvailabilityChanged -= OnUpdateAvailabilityChanged;
            ShowUpdateBadge();

            // The toolbar is built before style events are enabled. The first SelectTool then
            // fires Tool_Checked, which fills the props panel with the tool's style.
            InitializeToolbar();
            ApplySaveButton();
            _suppressStyleEvents = false;

            // Crop is never restored as the starting tool; a saved Crop falls back to Rectangle.
            SelectTool(settings.LastTool == ToolKind.Crop ? ToolKind.Rectangle : settings.LastTool);
            UpdateCommandStates();
            UpdateInfo();

            if (isBlank)
            {
                // Replaces the tool hint set during SelectTool; the next UpdateHint overwrites it.
                HintText.Text = "Leeg canvas: teken direct, plak een afbeelding met Ctrl+V of open er een met Ctrl+O.";
            }
        }

        /// <summary>
        /// Records every toolbar item by id, derives the two default orders, lays the bars out,
        /// then applies hidden ids, the upload button and the lock state.
        /// </summary>
        private void InitializeToolbar()
        {
            // De splitbalknoppen horen niet in de volgorde van de ene werkbalk.
            foreach (var child in ToolbarItems.Items)
            {
                // Split-only spacers are kept in the dictionary but not in the single-bar default
                // order.
                _toolbarItems[ItemId(child)] = child;
                if (!SplitOnlyIds.Contains(ItemId(child))) _defaultToolbarOrder.Add(ItemId(child));
            }

            // The split default is DefaultSplitOrder filtered to existing ids, followed by every
            // remaining single-layout id in its original position order.
            _defaultSplitOrder.AddRange(DefaultSplitOrder.Where(_toolbarItems.ContainsKey));
            _defaultSplitOrder.AddRange(_defaultToolbarOrder.Except(_defaultSplitOrder));
            ApplyToolbarLayout();

            // Hidden ids from the settings collapse their element. Elements not listed become
            // visible, including any that the XAML left collapsed.
            foreach (var child in _toolbarItems.Values)
            {
                child.Visibility = _settings.ToolbarHidden.Contains(ItemId(child))
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Runs after the hidden ids are applied because it also depends on the uploader
            // configuration and may collapse the upload button again.
            ApplyUploadButton();
            ApplyToolbarLock();
        }

        /// <summary>
        /// Items without an id map to the empty string.
        /// </summary>
        private static string ItemId(UIElement item) => ToolbarPanel.GetItemId(item) ?? string.Empty;

        /// <summary>
        /// The split layout forces the main bar to the top and fills the second bar (ActionItems)
        /// with SplitBottomIds.
        /// </summary>
        private bool IsSplitLayout => _settings.EditorLayout == EditorLayout.Split;

        /// <summary>
        /// Main bar items followed by bottom bar items in display order. This sequence is what the
        /// split layout stores as its order.
        /// </summary>
        private IEnumerable<UIElement> AllToolbarItems => ToolbarItems.Items.Concat(ActionItems.Items);

        /// <summary>Zet de knoppen in de volgorde van de gekozen indeling in de werkbalken.</summary>
        private void ApplyToolbarLayout()
        {
            // Rebuilds both bars from the saved order of the active layout, merged with that
            // layout's defaults so items unknown to the saved list still appear.
            var split = IsSplitLayout;
            // Remembers the layout actually built, so OnActivated can spot a layout changed
            // elsewhere and rebuild.
            _appliedLayout = _settings.EditorLayout;
            var order = split
                ? MergeToolbarOrder(_settings.SplitToolbarOrder, _defaultSplitOrder)
                : MergeToolbarOrder(_settings.ToolbarOrder, _defaultToolbarOrder);

            // Both panels are emptied before re-adding. Because the merged order has each id at
            // most once, no element is added to two panels.
            ToolbarItems.Children.Clear();
            ActionItems.Children.Clear();
            // The single layout skips the split-only spacers. The split layout sends
            // SplitBottomIds to ActionItems and everything else to ToolbarItems.
            foreach (var id in order.Where(id => split || !SplitOnlyIds.Contains(id)))
                (split && SplitBottomIds.Contains(id) ? ActionItems : ToolbarItems).Children.Add(_toolbarItems[id]);

            // The bottom bar shows only in the split layout and while toolbars are not hidden with
            // Ctrl+H.
            ActionBar.Visibility = split && !_toolbarsHidden ? Visibility.Visible : Visibility.Collapsed;
            ApplyToolbarPosition();
        }

        /// <summary>
        /// Keeps the saved ids that still exist, drops duplicates, then inserts each missing
        /// default right after its default predecessor. Example: saved [B, A, X] with defaults [A,
        /// B, C] keeps [B, A] (X is unknown), then inserts C after B to give [B, C, A]. Each
        /// default is handled in order, so defaults[i-1] is always present by the time defaults[i]
        /// is inserted and IndexOf never returns -1.
        /// </summary>
        private List<string> MergeToolbarOrder(IReadOnlyList<string> saved, IReadOnlyList<string> defaults)
        {
            var order = saved.Where(_toolbarItems.ContainsKey).Distinct().ToList();
            for (var i = 0; i < defaults.Count; i++)
            {
                var id = defaults[i];
                if (!order.Contains(id)) order.Insert(i == 0 ? 0 : order.IndexOf(defaults[i - 1]) + 1, id);
            }

            return order;
        }

        /// <summary>
        /// Docks the main bar, turns it vertical for the left and right sides, and draws its
        /// one-pixel border on the side that faces the canvas.
        /// </summary>
        private void ApplyToolbarPosition()
        {
            // The split layout ignores the saved position and always docks at the top.
            var position = IsSplitLayout ? Dock.Top : _settings.ToolbarPosition;
            var vertical = position is Dock.Left or Dock.Right;

            DockPanel.SetDock(Toolbar, position);
            ToolbarItems.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            Toolbar.Padding = vertical ? new Thickness(6, 8, 6, 8) : new Thickness(8, 6, 8, 6);
            Toolbar.BorderThickness = position switch
            {
                Dock.Bottom => new Thickness(0, 1, 0, 0),
                Dock.Left => new Thickness(0, 0, 1, 0),
                Dock.Right => new Thickness(1, 0, 0, 0),
                _ => new Thickness(0, 0, 0, 1),
            };

            // Orientation and available width change, so the action labels are re-evaluated.
            UpdateToolbarLayout();
        }

        /// <summary>
        /// A resource reference rather than a fixed brush, so a theme change recolours the bars.
        /// The hint is refreshed because the unlocked-toolbar hint takes priority over the tool
        /// hint.
        /// </summary>
        private void ApplyToolbarLock()
        {
            var locked = _settings.ToolbarLocked;
            var background = locked ? "ToolbarBrush" : "UnlockedToolbarBrush";
            ToolbarItems.IsLocked = locked;
            ActionItems.IsLocked = locked;
            Toolbar.SetResourceReference(BackgroundProperty, background);
            ActionBar.SetResourceReference(BackgroundProperty, background);
            UpdateHint();
        }

        /// <summary>
        /// Only width matters, because labels are hidden based on the horizontal single-line
        /// length.
        /// </summary>
        private void Toolbar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged) UpdateToolbarLayout();
        }

        /// <summary>Verbergt de labels van de actieknoppen als een horizontale balk
        /// anders niet op één regel past; de tooltips tonen hun naam en sneltoets.</summary>
        private void UpdateToolbarLayout()
        {
            UpdateActionLabels(Toolbar, ToolbarItems);
            UpdateActionLabels(ActionBar, ActionItems);
        }

        /// <summary>
        /// Labels are first shown so the panel measures at its full single-line length, then kept
        /// only if that length fits the bar's inner width. Measuring with labels already hidden
        /// would report the short length and make them reappear on every pass.
        /// </summary>
        private void UpdateActionLabels(Border bar, ToolbarPanel panel)
        {
            // Alleen de labels van knoppen die in deze balk staan.
            var labels = new[] { NewLabel, ClearLabel, ScreencastLabel, SaveLabel, UploadLabel, CopyLabel }
                .Where(label => ReferenceEquals(PanelOf(label), panel))
                .ToList();
            // This bar holds none of the labelled action buttons, so there is nothing to decide.
            if (labels.Count == 0) return;

            if (panel.Orientation == Orientation.Vertical)
            {
                // Verticaal altijd zonder labels.
                SetActionLabelsVisible(panel, labels, false);
                return;
            }

            // Inner width is the bar width minus its padding and borders on both sides.
            var available = bar.ActualWidth - bar.Padding.Left - bar.Padding.Right
                - bar.BorderThickness.Left - bar.BorderThickness.Right;
            SetActionLabelsVisible(panel, labels, true);
            // Unconstrained measure, so SingleLineLength reflects everything on one line.
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            SetActionLabelsVisible(panel, labels, panel.SingleLineLength <= available);
        }

        /// <summary>
        /// Walks visual parents to the nearest ToolbarPanel. Labels can sit in either bar depending
        /// on the layout, so their panel is looked up each time.
        /// </summary>
        private static ToolbarPanel? PanelOf(DependencyObject element)
        {
            for (var candidate = element; candidate != null; candidate = VisualTreeHelper.GetParent(candidate))
            {
                if (candidate is ToolbarPanel panel) return panel;
            }

            return null;
        }

        /// <summary>
        /// Sets each label's visibility and invalidates the measure of every element between the
        /// label and the panel, so the buttons actually shrink or grow.
        /// </summary>
        private static void SetActionLabelsVisible(ToolbarPanel panel,
            IEnumerable<TextBlock> labels, bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            foreach (var label in labels)
            {
                label.Visibility = visibility;
                // Ook de elementen tussen het label en de balk opnieuw laten meten.
                for (var candidate = (DependencyObject)label;
                     candidate != null && !ReferenceEquals(candidate, panel);
                     candidate = VisualTreeHelper.GetParent(candidate))
                    (candidate as UIElement)?.InvalidateMeasure();
            }

            // The panel itself is invalidated last so it re-measures its children.
            panel.InvalidateMeasure();
        }

        /// <summary>
        /// Persists the current order for the active layout. On reload ApplyToolbarLayout places
        /// each id in a bar according to SplitBottomIds, so only the sequence carries over, not
        /// which bar an item was dragged into.
        /// </summary>
        private void ToolbarItems_OrderChanged(object? sender, EventArgs e)
        {
            if (IsSplitLayout)
                _settings.SplitToolbarOrder = AllToolbarItems.Select(ItemId).ToList();
            else _settings.ToolbarOrder = ToolbarItems.Items.Select(ItemId).ToList();

            UpdateToolbarLayout();
        }

        /// <summary>
        /// Changing the setting and rebuilding at once also updates _appliedLayout, so the next
        /// OnActivated does not rebuild again.
        /// </summary>
        private void SetEditorLayout(EditorLayout layout)
        {
            _settings.EditorLayout = layout;
            ApplyToolbarLayout();
        }

        private void Toolbar_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The handler is shared by both bars; the sender decides which panel the group swap
            // acts on.
            var toolbar = (Border)sender;
            var panel = ReferenceEquals(toolbar, ActionBar) ? ActionItems : ToolbarItems;
            var menu = toolbar.ContextMenu!;
            // The menu is rebuilt on every open, so its check marks always match the current
            // settings.
            menu.Items.Clear();

            var lockItem = new MenuItem { Header = "Werkbalk vergrendelen", IsCheckable = true, IsChecked = _settings.ToolbarLocked };
            // IsCheckable toggles IsChecked before Click runs, so the handler reads the new value.
            lockItem.Click += (_, _) => SetToolbarLocked(lockItem.IsChecked);
            menu.Items.Add(lockItem);

            var layout = new MenuItem { Header = "Indeling" };
            // One checkable entry per layout; the current layout is checked.
            foreach (var (value, header) in new[]
                     {
                         (EditorLayout.Split, "Split-weergave: gereedschappen boven, opslaan onder"),
                         (EditorLayout.Single, "Eén werkbalk")
                     })
            {
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = _settings.EditorLayout == value };
                item.Click += (_, _) => SetEditorLayout(value);
                layout.Items.Add(item);
            }

            menu.Items.Add(layout);

            // Position choices appear only in the single layout, because the split layout ignores
            // the position setting.
            if (!IsSplitLayout)
            {
                var position = new MenuItem { Header = "Positie" };
                foreach (var (dock, header) in new[]
                         {
                             (Dock.Top, "Boven"), (Dock.Bottom, "Onder"), (Dock.Left, "Links"), (Dock.Right, "Rechts"),
                         })
                {
                    var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = _settings.ToolbarPosition == dock };
                    // The position is applied directly, without rebuilding the item order.
                    item.Click += (_, _) => { _settings.ToolbarPosition = dock; ApplyToolbarPosition(); };
                    position.Items.Add(item);
                }

                menu.Items.Add(position);
            }

            // Group swapping needs at least one spacer in this bar to divide the groups.
            if (panel.Items.OfType<ToolbarSpacer>().Any())
            {
                var swap = new MenuItem { Header = "Groepen omwisselen" };
                swap.Click += (_, _) => SwapToolbarGroups(panel);
                menu.Items.Add(swap);
            }

            var buttons = new MenuItem { Header = "Knoppen tonen" };
            // The list covers both bars. Items without a title are skipped, and the upload button
            // is left out while no uploader is configured.
            foreach (var element in AllToolbarItems)
            {
                if (ToolbarPanel.GetTitle(element) is not { } title || (element == UploadButton && !CanUpload))
                    continue;

                // StaysOpenOnClick lets several buttons be toggled without reopening the menu.
                var item = new MenuItem { Header = title, IsCheckable = true, IsChecked = element.Visibility == Visibility.Visible, StaysOpenOnClick = true };
                item.Click += (_, _) => SetToolbarItemVisible(element, item.IsChecked);
                buttons.Items.Add(item);
            }

            menu.Items.Add(buttons);
            menu.Items.Add(new Separator());

            var reset = new MenuItem { Header = "Standaard herstellen" };
            reset.Click += (_, _) => ResetToolbar();
            menu.Items.Add(reset);
        }

        /// <summary>
        /// The lock change also restyles both bars and refreshes the hint.
        /// </summary>
        private void SetToolbarLocked(bool locked)
        {
            _settings.ToolbarLocked = locked;
            ApplyToolbarLock();
        }

        /// <summary>
        /// Remove-then-add keeps an id in the hidden list at most once, whatever the starting
        /// state.
        /// </summary>
        private void SetToolbarItemVisible(UIElement element, bool visible)
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            var id = ItemId(element);
            _settings.ToolbarHidden.Remove(id);
            if (!visible) _settings.ToolbarHidden.Add(id);
            UpdateToolbarLayout();
        }

        /// <summary>
        /// Splits the panel into groups at each spacer and reverses the group order, keeping the
        /// spacers in their original sequence. Example: [a, S1, b, S2, c] becomes [c, S1, b, S2,
        /// a]; [a, b, S, c] becomes [c, S, a, b].
        /// </summary>
        private void SwapToolbarGroups(ToolbarPanel panel)
        {
            // Starts with one empty group so items before the first spacer have a place to go.
            var groups = new List<List<UIElement>> { new() };
            var spacers = new List<UIElement>();
            foreach (var item in panel.Items)
            {
                if (item is ToolbarSpacer)
                {
                    spacers.Add(item);
                    groups.Add(new List<UIElement>());
                }
                else
                {
                    // ^1 is always the group opened by the latest spacer, or the initial group.
                    groups[^1].Add(item);
                }
            }

            // After reversal groups[0] is the old last group, and groups[i+1] follows spacers[i].
            groups.Reverse();
            var swapped = new List<UIElement>(groups[0]);
            for (var i = 0; i < spacers.Count; i++)
            {
                swapped.Add(spacers[i]);
                swapped.AddRange(groups[i + 1]);
            }

            panel.Children.Clear();
            swapped.ForEach(item => panel.Children.Add(item));
            // Calls the order handler directly, so the swapped sequence is saved and labels are
            // re-evaluated.
            ToolbarItems_OrderChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Empty saved orders make MergeToolbarOrder rebuild exactly the default order. The layout
        /// choice itself is left unchanged.
        /// </summary>
        private void ResetToolbar()
        {
            _settings.ToolbarOrder = new List<string>();
            _settings.SplitToolbarOrder = new List<string>();
            _settings.ToolbarHidden = new List<string>();
            _settings.ToolbarPosition = Dock.Top;
            _settings.ToolbarLocked = true;
            ApplyToolbarLayout();
            // Visibility is reset after the rebuild. ApplyUploadButton then collapses the upload
            // button again if no uploader is configured.
            foreach (var child in _toolbarItems.Values)
                child.Visibility = Visibility.Visible;
            ApplyUploadButton();
            ApplyToolbarLock();
        }

        // --- Tool selection -------------------------------------------------

        private void SelectTool(ToolKind tool)
        {
            // Selects by checking the radio button whose Tag equals the enum name; the Checked
            // handler does the actual switch. A button that is already checked raises no Checked
            // event, so nothing runs again.
            foreach (var child in _toolbarItems.Values.OfType<RadioButton>())
            {
                if (child.Tag as string == tool.ToString())
                {
                    child.IsChecked = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Ignores senders that are not tool radio buttons with a parsable Tag.
        /// </summary>
        private void Tool_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb || rb.Tag is not string tag || !Enum.TryParse(tag, out ToolKind tool))
                return;

            // An open text edit and any running drag end before the tool changes, so no gesture
            // outlives its tool.
            CommitTextEdit();
            CancelDrag();

            _tool = tool;
            _settings.LastTool = tool;
            // Switching to Select keeps the current selection; every other tool clears it.
            if (tool != ToolKind.Select)
            {
                SetSelected(null);
            }

            Surface.Cursor = CursorForTool(tool);
            // Emoji data starts loading as soon as the Emoji tool is chosen.
            if (tool == ToolKind.Emoji) Caldevel.Editor.Emoji.EmojiCatalog.Preload();
            UpdatePropsPanel();
            UpdateHint();
        }

        /// <summary>
        /// Select gets an arrow, Text an I-beam, click-placed tools a hand, and drag-drawn tools
        /// and Crop a crosshair.
        /// </summary>
        private static Cursor CursorForTool(ToolKind tool) => tool switch
        {
            ToolKind.Select => Cursors.Arrow,
            ToolKind.Text => Cursors.IBeam,
            ToolKind.Step or ToolKind.Cursor or ToolKind.Emoji => Cursors.Hand,
            _ => Cursors.Cross,
        };

        /// <summary>
        /// Returns the tool's default style from the settings. ChangeStyle mutates this object to
        /// change the default, so callers that need their own copy must clone it.
        /// </summary>
        private StyleSet StyleFor(ToolKind tool) => _settings.StyleFor(tool);

        /// <summary>
        /// Builds a zero-size annotation at the press point with a clone of the tool's default
        /// style. Select, Crop and Text return null; text is created separately in the mouse-down
        /// handler.
        /// </summary>
        private Annotation? CreateAnnotation(ToolKind tool, Point p)
        {
            var style = StyleFor(tool).Clone();
            return tool switch
            {
                ToolKind.Rectangle => new ShapeAnnotation(false) { Rect = new Rect(p, p), Style = style },
                ToolKind.Ellipse => new ShapeAnnotation(true) { Rect = new Rect(p, p), Style = style },
                ToolKind.Line => new LineAnnotation(false) { Start = p, End = p, Style = style },
                ToolKind.Arrow => new LineAnnotation(true) { Start = p, End = p, Style = style },
                ToolKind.Highlight => new HighlightAnnotation { Points = { p, p }, Straight = _settings.StraightHighlight, Style = style },
                ToolKind.Blur => new BlurAnnotation { Rect = new Rect(p, p), Style = style },
                ToolKind.Step => new StepAnnotation { Center = p, Style = style },
                ToolKind.Cursor => new CursorAnnotation { Position = p, Style = style },
                ToolKind.Emoji => new EmojiAnnotation { Center = p, Style = style },
                _ => null,
            };
        }

        // --- Mouse handling -------------------------------------------------

        /// <summary>Hit-test tolerance in screen pixels, converted to image pixels.</summary>
        private double HitTolerance => 4.0 / Surface.ViewScale;

        /// <summary>
        /// Returns the top-most item under the point by scanning from the end of the list, which is
        /// the front of the z-order.
        /// </summary>
        private Annotation? HitTest(Point p)
        {
            for (var i = _doc.Items.Count - 1; i >= 0; i--)
            {
                // Uses the zoom-adjusted tolerance: at a ViewScale of 2 this is 2 image units, at
                // 0.5 it is 8.
                if (_doc.Items[i].HitTest(p, HitTolerance))
                    return _doc.Items[i];
            }

            return null;
        }

        private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the canvas first finishes any inline text edit.
            CommitTextEdit();
            Surface.Focus();

            var p = e.GetPosition(Surface);
            // Per-gesture state is reset on every press, and a snapshot is captured before
            // anything can change.
            _dragStart = _lastPoint = p;
            _dragChanged = false;
            _createdOnDown = false;
            _pending = _doc.CaptureState();

            // Handles of the current selection take precedence over everything.
            if (_selected != null)
            {
                // Handles of the selected item win over everything else. A double-click on a
                // removable handle deletes it and commits at once, without starting a drag.
                var handle = Surface.HitHandle(_selected, p);
                if (handle >= 0 && e.ClickCount == 2 && _selected.RemoveHandle(handle))
                {
                    Commit(_pending);
                    _pending = null;
                    Surface.InvalidateVisual();
                    return;
                }

                if (handle >= 0)
                {
                    _handleIndex = handle;
                    // The item is told which handle is grabbed before MoveHandle calls start
                    // arriving.
                    _selected.BeginHandleDrag(handle);
                    StartDrag(DragMode.Handle);
                    return;
                }
            }

            switch (_tool)
            {
                // Select tool: a double-click on text opens the editor; a press on any other item
                // starts moving it. An empty press just clears the selection.
                case ToolKind.Select:
                {
                    var hit = HitTest(p);
                    SetSelected(hit);
                    if (hit is TextAnnotation text && e.ClickCount == 2)
                    {
                        BeginTextEdit(text, false, _pending);
                        return;
                    }
                    else if (hit != null)
                    {
                        StartDrag(DragMode.Moving);
                    }
                    break;
                }

                case ToolKind.Crop:
                    // The crop frame starts as a zero-size rect at the press point and grows in
                    // MouseMove.
                    Surface.CropRect = new Rect(p, p);
                    StartDrag(DragMode.Cropping);
                    break;

                case ToolKind.Text:
                {
                    // Click on existing text edits it instead of starting a new one.
                    if (HitTest(p) is TextAnnotation existing)
                    {
                        SetSelected(existing);
                        BeginTextEdit(existing, false, _pending);
                    }
                    else
                    {
                        var text = new TextAnnotation { Position = p, Style = StyleFor(ToolKind.Text).Clone() };
                        _doc.Items.Add(text);
                        BeginTextEdit(text, true, _pending);
                    }

                    // Returns without the final invalidate because BeginTextEdit already repaints.
                    return;
                }

                case ToolKind.Step:
                case ToolKind.Cursor:
                case ToolKind.Emoji:
                {
                    // Click-placed kinds are added and selected on press. The Moving drag lets the
                    // pointer reposition the item before release.
                    var item = CreateAnnotation(_tool, p);
                    if (item == null) return;
                    _doc.Items.Add(item);
                    SetSelected(item);
                    _createdOnDown = true;
                    StartDrag(DragMode.Moving); // a click-drop that can be nudged afterwards
                    break;
                }

                default:
                {
                    // Drag-drawn kinds (shapes, lines, highlight, blur) are added on press and
                    // shaped in MouseMove. Selection is cleared so no handles show while drawing.
                    _active = CreateAnnotation(_tool, p);
                    if (_active == null) return;
                    // The freehand path starts with the press point.
                    _strokePoints = new List<Point> { p };
                    _doc.Items.Add(_active);
                    SetSelected(null);
                    StartDrag(DragMode.Creating);
                    break;
                }
            }

            Surface.InvalidateVisual();
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming while the pointer leaves the
        /// surface.
        /// </summary>
        private void StartDrag(DragMode mode)
        {
            _drag = mode;
            Surface.CaptureMouse();
        }

        private void Surface_MouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(Surface);
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            // Without a drag the move only updates the hover cursor.
            if (_drag == DragMode.None)
            {
                UpdateHoverCursor(p);
                return;
            }

            switch (_drag)
            {
                case DragMode.Creating:
                    if (_active != null) UpdateCreating(_active, p, shift);
                    break;

                case DragMode.Moving:
                    // Moves by the delta since the previous event, so the offset accumulates.
                    _selected?.Move(p - _lastPoint);
                    break;

                case DragMode.Handle:
                    _selected?.MoveHandle(_handleIndex, p, shift);
                    break;

                case DragMode.Cropping:
                    // The crop frame is clipped to the image; Shift passes the constraint flag to
                    // FromAnchor.
                    Surface.CropRect = ClampToImage(RectAnnotation.FromAnchor(_dragStart, p, shift));
                    break;
            }

            // Any move more than 0.5 units from the anchor marks the drag as changed for the rest
            // of the gesture, even if the pointer returns.
            if ((p - _dragStart).Length > 0.5) _dragChanged = true;
            _lastPoint = p;
            Surface.InvalidateVisual();
        }

        /// <summary>
        /// Reshapes the item being drawn. Rectangles span from the anchor, lines snap to 45-degree
        /// steps with Shift, and highlights switch between freehand and straight.
        /// </summary>
        private void UpdateCreating(Annotation item, Point p, bool shift)
        {
            switch (item)
            {
                case RectAnnotation rect:
                    rect.Rect = RectAnnotation.FromAnchor(_dragStart, p, shift);
                    break;

                case LineAnnotation line:
                    // Only the end point moves; the start stays at the press point.
                    line.End = shift ? RenderHelpers.SnapAngle(line.Start, p, 45) : p;
                    break;

                case HighlightAnnotation highlight:
                    // Points are collected on every move, even while the stroke shows as straight.
                    _strokePoints?.Add(p);
                    // Shift flips the saved preference. With StraightHighlight on and Shift held,
                    // the stroke is freehand.
                    var straight = _settings.StraightHighlight ^ shift;
                    highlight.Straight = straight;
                    // A straight stroke keeps the anchor's Y, so it is always horizontal from the
                    // start X to the current X. A freehand stroke gets a copy of the collected
                    // points.
                    highlight.Points = straight
                        ? new List<Point> { _dragStart, new(p.X, _dragStart.Y) }
                        : new List<Point>(_strokePoints ?? new List<Point> { _dragStart, p });
                    break;
            }
        }

        private void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releases without an active drag are ignored.
            if (_drag == DragMode.None) return;
            var completed = _drag;
            // The drag mode is cleared before capture is released. ReleaseMouseCapture raises
            // LostMouseCapture, which would otherwise call this handler again.
            _drag = DragMode.None;
            Surface.ReleaseMouseCapture();

            switch (completed)
            {
                case DragMode.Creating:
                    if (_active != null)
                    {
                        // A degenerate shape is removed silently; nothing was committed, so no
                        // undo step remains.
                        if (_active.IsDegenerate)
                        {
                            _doc.Items.Remove(_active);
                        }
                        else
                        {
                            // A real shape commits the snapshot taken on press and becomes the
                            // selection.
                            Commit(_pending);
                            SetSelected(_active);
                        }
                        _active = null;
                        _strokePoints = null;
                    }
                    break;

                case DragMode.Moving:
                case DragMode.Handle:
                    // Moves and handle drags record a step only if they changed something or
                    // created the item on press.
                    if (_dragChanged || _createdOnDown) Commit(_pending);
                    break;

                case DragMode.Cropping:
                    // Crop decides for itself whether to commit, using the same pending snapshot.
                    ApplyCrop();
                    break;
            }

            // The snapshot is dropped for every gesture kind, whether committed or not.
            _pending = null;
            Surface.InvalidateVisual();
            UpdatePropsPanel();
        }

        private void Surface_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture lost while the button is already up (for example a release the surface never
            // saw) is treated as a normal release. If the button is still down, the drag state is
            // left alone.
            if (_drag != DragMode.None && Mouse.LeftButton == MouseButtonState.Released)
            {
                Surface_MouseLeftButtonUp(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
            }
        }

        /// <summary>
        /// Aborts a running gesture: restores the pre-gesture snapshot, drops the crop frame and
        /// clears the selection.
        /// </summary>
        private void CancelDrag()
        {
            if (_drag == DragMode.None) return;
            _drag = DragMode.None;
            Surface.ReleaseMouseCapture();
            if (_pending != null) _doc.Restore(_pending);
            _active = null;
            _pending = null;
            Surface.CropRect = null;
            SetSelected(null);
        }

        /// <summary>
        /// Hover feedback follows the same priority as mouse down: handles of the selection first,
        /// then tool-specific hits, then the tool cursor.
        /// </summary>
        private void UpdateHoverCursor(Point p)
        {
            if (_selected != null)
            {
                var handle = Surface.HitHandle(_selected, p);
                if (handle >= 0)
                {
                    Surface.Cursor = HandleCursor(_selected, handle);
                    return;
                }
            }

            if (_tool == ToolKind.Select)
            {
                // In Select mode a move cursor signals that something can be grabbed.
                Surface.Cursor = HitTest(p) != null ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }

            // The Text tool shows an I-beam over existing text, which a click would edit.
            if (_tool == ToolKind.Text && HitTest(p) is TextAnnotation)
            {
                Surface.Cursor = Cursors.IBeam;
                return;
            }

            Surface.Cursor = CursorForTool(_tool);
        }

        /// <summary>
        /// For rectangle-based items, handles 0 and 4 and handles 2 and 6 get diagonal resize
        /// cursors, 1 and 5 vertical, and any other index horizontal. Every other item kind gets
        /// the move cursor on all handles.
        /// </summary>
        private static Cursor HandleCursor(Annotation item, int handle) => item switch
        {
            RectAnnotation => handle switch
            {
                0 or 4 => Cursors.SizeNWSE,
                2 or 6 => Cursors.SizeNESW,
                1 or 5 => Cursors.SizeNS,
                _ => Cursors.SizeWE,
            },
            _ => Cursors.SizeAll,
        };

        /// <summary>
        /// Right-click first selects the item under the pointer (or clears the selection), then
        /// builds a fresh menu whose enabled states come from that item's position in the list.
        /// </summary>
        private void Surface_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            CommitTextEdit();
            var point = e.GetPosition(Surface);
            var hit = HitTest(point);
            SetSelected(hit);

            var hasHit = hit != null;
            // Example: with three items and the hit at index 0, Front and Forward are enabled and
            // Backward and Back are disabled.
            var index = hit != null ? _doc.Items.IndexOf(hit) : -1;
            var last = _doc.Items.Count - 1;

            var menu = new ContextMenu { PlacementTarget = Surface };
            // The glyphs are icon-font code points shown through the IconFont resource; the
            // gesture text is display only.
            menu.Items.Add(MenuItem("Ongedaan maken", "\uE7A7", "Ctrl+Z", Undo, _undo.CanUndo));
            menu.Items.Add(MenuItem("Opnieuw", "\uE7A6", "Ctrl+Y", Redo, _undo.CanRedo));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Verwijder", "\uE74D", "Delete", DeleteSelected, hasHit));
            menu.Items.Add(MenuItem("Verwijder alles", "\uE894", "Shift+Delete", DeleteAll, last >= 0));
            menu.Items.Add(MenuItem("Samenvoegen", "\uE81E", "Ctrl+Shift+F", Flatten, last >= 0));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Knip", "\uE8C6", "Ctrl+X", () => CutAnnotation(hit), hasHit));
            menu.Items.Add(MenuItem("Kopieer", "\uE8C8", "Ctrl+Shift+C", () => CopyAnnotation(hit), hasHit));
            // Paste from the menu centres the pasted item on the right-click point.
            menu.Items.Add(MenuItem("Plak", "\uE77F", "Ctrl+V", () => Paste(point), CanPaste()));
            menu.Items.Add(MenuItem("Dupliceren", "\uE710", "Ctrl+D", () => Duplicate(hit), hasHit));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Naar voorgrond", "\uE898", "Home", () => Reorder(hit, ZOrder.Front), hasHit && index < last));
            menu.Items.Add(MenuItem("Naar voren", "\uE74A", "PageUp", () => Reorder(hit, ZOrder.Forward), hasHit && index < last));
            menu.Items.Add(MenuItem("Naar achteren", "\uE74B", "PageDown", () => Reorder(hit, ZOrder.Backward), hasHit && index > 0));
            menu.Items.Add(MenuItem("Naar achtergrond", "\uE896", "End", () => Reorder(hit, ZOrder.Back), hasHit && index > 0));
            menu.Items.Add(new Separator());
            // The entry's label follows the current state, and both variants call the same toggle.
            menu.Items.Add(_toolbarsHidden
                ? MenuItem("Werkbalken tonen", "\uE7B3", "Ctrl+H", ToggleToolbars, true)
                : MenuItem("Werkbalken verbergen", "\uED1A", "Ctrl+H", ToggleToolbars, true));
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Builds an icon menu item that calls the given action when clicked. The gesture text is
        /// shown but not bound to any key.
        /// </summary>
        private static MenuItem MenuItem(string header, string glyph, string gesture, Action action, bool isEnabled = true)
        {
            var item = new MenuItem
            {
                Header = header,
                InputGestureText = gesture,
                IsEnabled = isEnabled,
                Icon = new TextBlock
                {
                    Text = glyph,
                    FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            item.Click += (_, _) => action();
            return item;
        }

        // --- Commands -------------------------------------------------------

        private void Commit(DocumentState? stateBefore)
        {
            // A null snapshot still marks the document dirty but adds no undo step. The text-edit
            // and crop paths rely on this when their pending state is null.
            if (stateBefore != null) _undo.Push(stateBefore);
            _dirty = true;
        }

        /// <summary>
        /// Central selection setter. It resets the merge target so the next style change or nudge
        /// always starts a new undo step, then refreshes the props panel, buttons and surface.
        /// </summary>
        private void SetSelected(Annotation? item)
        {
            _selected = item;
            Surface.Selected = item;
            _lastStyleTarget = null;
            UpdatePropsPanel();
            UpdateCommandStates();
            Surface.InvalidateVisual();
        }

        private void DeleteSelected()
        {
            // The snapshot is taken before removal so undo brings the item back.
            if (_selected == null) return;
            Commit(_doc.CaptureState());
            _doc.Items.Remove(_selected);
            SetSelected(null);
        }

        private void DeleteAll()
        {
            // Nothing to clear means no undo step.
            if (_doc.Items.Count == 0) return;
            Commit(_doc.CaptureState());
            _doc.Items.Clear();
            SetSelected(null);
        }

        private void Flatten()
        {
            // Any open text edit is committed first so the typed text is part of the flattened
            // image.
            CommitTextEdit();
            if (_doc.Items.Count == 0) return;
            Commit(_doc.CaptureState());
            // The current rendering, annotations included, becomes the new base image. Undo
            // restores the snapshot with the original image and items.
            _doc.Flatten(DocumentRenderer.Export(_doc));
            SetSelected(null);
            ShowTemporaryHint("Annotaties samengevoegd met de afbeelding.");
        }

        private enum ZOrder { Front, Forward, Backward, Back }

        /// <summary>
        /// Moves an item within the z-order, where the last index is the front.
        /// </summary>
        private void Reorder(Annotation item, ZOrder order)
        {
            var index = _doc.Items.IndexOf(item);
            var last = _doc.Items.Count - 1;
            // Example with four items (last is 3) and the item at index 1: Forward targets 2,
            // Front 3, Backward 0, Back 0.
            var target = order switch
            {
                ZOrder.Front => last,
                ZOrder.Forward => Math.Min(index + 1, last),
                ZOrder.Backward => Math.Max(index - 1, 0),
                _ => 0,
            };
            // An item not in the document, or a move that changes nothing, returns before any
            // snapshot is taken.
            if (index < 0 || target == index) return;
            Commit(_doc.CaptureState());
            _doc.Items.RemoveAt(index);
            _doc.Items.Insert(target, item);
            Surface.InvalidateVisual();
        }

        private void CopyAnnotation(Annotation item)
        {
            // Set returns false when the clipboard cannot be written; the user gets a hint to
            // retry.
            if (!AnnotationClipboard.Set(item))
                ShowTemporaryHint("Kopiëren mislukt: het klembord is bezet. Probeer het opnieuw.");
        }

        private void CutAnnotation(Annotation item)
        {
            // On a clipboard failure nothing is deleted.
            if (!AnnotationClipboard.Set(item))
            {
                ShowTemporaryHint("Knippen mislukt: het klembord is bezet. Probeer het opnieuw.");
                return;
            }

            // Cut goes through the regular delete path, so it is undoable and updates the
            // selection.
            SetSelected(item);
            DeleteSelected();
        }

        private void Paste(Point? at = null)
        {
            // Without a copied annotation on the clipboard, paste falls back to opening a
            // clipboard image.
            if (AnnotationClipboard.Get() is not { } item)
            {
                PasteImage();
                return;
            }

            Commit(_doc.CaptureState());
            var bounds = item.Bounds;
            // With a target point the item is centred on it. Example: bounds (10, 10, 20, 20) have
            // centre (20, 20), so pasting at (100, 50) moves it by (80, 30). Without a point it
            // shifts by 12 screen pixels converted to image units.
            var delta = at is { } p
                ? p - new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2)
                : new Vector(12.0 / Surface.ViewScale, 12.0 / Surface.ViewScale);
            item.Move(delta);
            _doc.Items.Add(item);
            SetSelected(item);
        }

        /// <summary>
        /// Reports whether an annotation or any image data is available for paste.
        /// </summary>
        private static bool CanPaste()
        {
            if (AnnotationClipboard.Get() != null) return true;
            try
            {
                // Clipboard queries throw ExternalException while another process holds the
                // clipboard; that case counts as nothing to paste.
                return Clipboard.ContainsImage() || Clipboard.ContainsData("PNG") || Clipboard.ContainsFileDropList();
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return false;
            }
        }

        /// <summary>
        /// Hides or shows the toolbars and the props bar together; the bottom bar takes part only
        /// in the split layout.
        /// </summary>
        private void ToggleToolbars()
        {
            _toolbarsHidden = !_toolbarsHidden;
            var visibility = _toolbarsHidden ? Visibility.Collapsed : Visibility.Visible;
            Toolbar.Visibility = visibility;
            PropsBar.Visibility = visibility;
            ActionBar.Visibility = IsSplitLayout ? visibility : Visibility.Collapsed;
            if (_toolbarsHidden)
            {
                // The hint tells how to bring the bars back, since no button remains visible.
                ShowTemporaryHint("Werkbalken verborgen. Ctrl+H of rechtsklik op het canvas om ze terug te halen.");
            }
        }

        /// <summary>
        /// Copies the item and offsets it 12 screen pixels down and right, scaled to image units,
        /// so the copy does not hide the original.
        /// </summary>
        private void Duplicate(Annotation item)
        {
            Commit(_doc.CaptureState());
            var copy = item.Clone();
            var offset = 12.0 / Surface.ViewScale;
            copy.Move(new Vector(offset, offset));
            _doc.Items.Add(copy);
            SetSelected(copy);
        }

        private void Nudge(Vector delta)
        {
            // Nudging needs a selection.
            if (_selected == null) return;
            // Merge repeated nudges on the same item into one undo step.
            if (_lastStyleTarget != _selected || _lastStyleProp != "nudge"
                || DateTime.Now - _lastStyleTime >= TimeSpan.FromSeconds(1.5))
            {
                Commit(_doc.CaptureState());
            }

            _lastStyleTarget = _selected;
            _lastStyleProp = "nudge";
            _lastStyleTime = DateTime.Now;
            _selected.Move(delta);
            Surface.InvalidateVisual();
        }

        /// <summary>
        /// The current state goes to the stack with the undo call so that redo can return to it. A
        /// null result means nothing to undo.
        /// </summary>
        private void Undo()
        {
            // Open text edits and drags end first so the undo acts on a settled document.
            CommitTextEdit();
            CancelDrag();
            var before = _doc.CaptureState();
            var restored = _undo.Undo(before);
            if (restored != null) RestoreState(restored);
        }

        private void Redo()
        {
            // Mirrors Undo: open edits and drags end first, and the current state is handed to the
            // stack.
            CommitTextEdit();
            CancelDrag();
            var before = _doc.CaptureState();
            var restored = _undo.Redo(before);
            if (restored != null) RestoreState(restored);
        }

        /// <summary>
        /// Applies a snapshot from the undo stack. The image size is compared before restoring,
        /// because a crop may have changed the dimensions and the zoom and info text must follow.
        /// </summary>
        private void RestoreState(DocumentState state)
        {
            var sizeChanged = state.Image.PixelWidth != _doc.Width || state.Image.PixelHeight != _doc.Height;
            _doc.Restore(state);
            _dirty = true;
            SetSelected(null);
            if (sizeChanged) OnDocumentSizeChanged();
        }

        private void ApplyCrop()
        {
            // The frame is removed from the surface before any early return, so a cancelled crop
            // leaves nothing on screen.
            var rect = Surface.CropRect;
            Surface.CropRect = null;
            if (rect is not { } r) return;

            // Math.Round rounds halves to even. Example: (10.4, 20.6, 100.5, 50.2) becomes (10,
            // 21, 100, 50). With a 105-pixel-wide image the width is then cut to 105 - 10 = 95.
            var px = new Int32Rect(
                (int)Math.Round(r.X), (int)Math.Round(r.Y),
                (int)Math.Round(r.Width), (int)Math.Round(r.Height));
            px.Width = Math.Min(px.Width, _doc.Width - px.X);
            px.Height = Math.Min(px.Height, _doc.Height - px.Y);
            // Anything narrower or shorter than 4 pixels is ignored without an undo step.
            if (px.Width < 4 || px.Height < 4) return;
            // The snapshot from the mouse press holds the uncropped image, so undo restores it.
            Commit(_pending);
            _doc.Crop(px);
            SetSelected(null);
            OnDocumentSizeChanged();
            ShowTemporaryHint("Bijgesneden. Ctrl+Z maakt dit ongedaan.");
        }

        /// <summary>
        /// Clips the rect to the image. A rect entirely outside gives Rect.Empty from Intersect,
        /// which is replaced by a zero-size rect at the anchor.
        /// </summary>
        private Rect ClampToImage(Rect r)
        {
            r.Intersect(new Rect(0, 0, _doc.Width, _doc.Height));
            return r.IsEmpty ? new Rect(_dragStart, _dragStart) : r;
        }

        /// <summary>
        /// The surface re-measures for the new image size. A refit is queued at Loaded priority so
        /// it runs after the pending layout pass.
        /// </summary>
        private void OnDocumentSizeChanged()
        {
            Surface.InvalidateMeasure();
            if (_fitMode)
            {
                Dispatcher.BeginInvoke(ZoomToFit, DispatcherPriority.Loaded);
            }

            UpdateInfo();
        }

        // --- Inline text editing --------------------------------------------

        /// <summary>Starts editing a new or existing text in place on the text layer.</summary>
        private void BeginTextEdit(TextAnnotation text, bool isNew, DocumentState? stateBefore)
        {
            // Records what CommitTextEdit needs: the target, whether it is new, the pre-edit
            // snapshot and the original text.
            _editingText = text;
            _textIsNew = isNew;
            _textPending = stateBefore;
            _textOriginal = text.Text;
            text.IsHidden = true; // the editor shows the text while editing
            SetSelected(text);

            var editor = new TextBox
            {
                Text = text.Text,
                AcceptsReturn = true,
                AcceptsTab = false,
                TextWrapping = TextWrapping.Wrap,
                MinWidth = 40,
                FontFamily = new FontFamily("Segoe UI"),
            };

            // The editor copies the annotation's look and is placed at the text's position on the
            // text layer.
            ApplyTextEditorStyle(editor, text);
            Canvas.SetLeft(editor, text.Position.X);
            Canvas.SetTop(editor, text.Position.Y);

            // Escape and Ctrl+Enter finish the edit and return focus to the surface; plain Enter
            // inserts a new line because AcceptsReturn is set.
            editor.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape || (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
                {
                    CommitTextEdit();
                    Surface.Focus();
                    e.Handled = true;
                }
            };
            editor.LostKeyboardFocus += (_, e) =>
            {
                // No new focus target, or an inactive window (for example after switching apps),
                // keeps the edit open.
                if (e.NewFocus == null || !IsActive) return;
                // Focus moving to the style panel or one of its popups keeps the
                // editor open; anything else commits.
                if (e.NewFocus is DependencyObject dep && IsInside(dep, PropsPanel)) return;
                // Focus moving into popups, such as the colour or emoji pickers, also keeps the
                // edit open, so style changes can be made mid-edit.
                if (e.NewFocus is Popup) return;
                if (e.NewFocus is DependencyObject dep2 && IsInsidePopup(dep2)) return;
                CommitTextEdit();
            };

            TextLayer.Children.Add(editor);
            _textEditor = editor;
            // Focus is deferred until the TextBox is in the tree. All text is selected so typing
            // replaces an existing text.
            Dispatcher.BeginInvoke(() =>
            {
                editor.Focus();
                editor.CaretIndex = editor.Text.Length;
                editor.SelectAll();
            }, DispatcherPriority.Input);

            Surface.InvalidateVisual();
            UpdateHint();
        }

        /// <summary>
        /// Walks up from the element, using the visual parent where there is one and the logical
        /// parent otherwise, and reports whether the container is an ancestor.
        /// </summary>
        private static bool IsInside(DependencyObject element, DependencyObject container)
        {
            for (DependencyObject? current = element; current != null;
                 current = current is Visual or System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, container)) return true;
            }

            return false;
        }

        /// <summary>A Popup's content lives in its own PopupRoot; walk up to spot it.</summary>
        private static bool IsInsidePopup(DependencyObject element)
        {
            for (DependencyObject? current = element; current != null;
                 current = current is Visual
                     ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                if (current is Popup || current.GetType().Name == "PopupRoot") return true;
            }

            return false;
        }

        /// <summary>
        /// Mirrors the rendered text (foreground, bold, size, border, fill and padding)
        /// so the text does not jump while editing.
        /// </summary>
        private static void ApplyTextEditorStyle(TextBox editor, TextAnnotation text)
        {
            var style = text.Style;
            // The editor border is never thinner than 1. Without a visible stroke it falls back to
            // a 1-pixel accent border so the edit area stays visible.
            var border = style.Thickness > 0 && style.Stroke.A > 0 ? style.Thickness : 1;
            editor.FontSize = style.FontSize;
            editor.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
            editor.Foreground = new SolidColorBrush(style.Foreground);
            // A fully transparent fill gets a faint white background so the editor stands out from
            // the image.
            editor.Background = style.Fill.A > 0
                ? new SolidColorBrush(style.Fill)
                : new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
            editor.BorderBrush = style.Thickness > 0 && style.Stroke.A > 0
                ? new SolidColorBrush(style.Stroke)
                : new SolidColorBrush(Palette.Accent);
            editor.BorderThickness = new Thickness(border);
            editor.CaretBrush = new SolidColorBrush(style.Foreground);
            // Padding makes up for the border and 2 units of TextBox inner spacing. Example: text
            // padding 10 with border 3 gives 5; padding 2 with border 1 would be -1 and is clamped
            // to 0.
            var padding = Math.Max(0, text.Padding - border - 2);
            editor.Padding = new Thickness(padding);
        }

        private void CommitTextEdit()
        {
            // Without an active edit this does nothing, so every path can call it freely.
            if (_textEditor == null || _editingText == null) return;

            var editor = _textEditor;
            var text = _editingText;
            // The fields are cleared before the editor is removed. Removing it can move keyboard
            // focus, and the LostKeyboardFocus handler calling back in then hits the guard above.
            _textEditor = null;
            _editingText = null;

            TextLayer.Children.Remove(editor);
            text.IsHidden = false;

            // Trailing whitespace and blank lines are trimmed. A text that is empty or only
            // whitespace is removed.
            var value = editor.Text.TrimEnd();
            if (string.IsNullOrWhiteSpace(value))
            {
                // An emptied existing text is deleted with an undo step. An empty new text
                // disappears as if it was never placed.
                if (!_textIsNew) Commit(_textPending);
                _doc.Items.Remove(text);
                SetSelected(null);
            }
            else
            {
                text.Text = value;
                // A new text always commits; an existing one commits only if its content actually
                // changed.
                if (_textIsNew || value != _textOriginal) Commit(_textPending);
                SetSelected(text);
            }

            _textPending = null;
            Surface.InvalidateVisual();
            UpdateHint();
        }

        // --- Style panel ------------------------------------------------------

        private void UpdatePropsPanel()
        {
            // A selection decides which properties are shown and with which values; otherwise the
            // active tool and its default style do.
            var tool = _selected?.Kind ?? _tool;
            var style = _selected?.Style ?? StyleFor(_tool);
            var props = StyleSet.PropsFor(tool);

            // Each group is shown only if the kind's property flags include it. NoPropsText
            // appears only when no property applies.
            SetVisible(StrokeGroup, props.HasFlag(StyleProps.Stroke));
            SetVisible(FillGroup, props.HasFlag(StyleProps.Fill));
            SetVisible(ForegroundGroup, props.HasFlag(StyleProps.Foreground));
            SetVisible(ThicknessGroup, props.HasFlag(StyleProps.Thickness));
            SetVisible(DashGroup, props.HasFlag(StyleProps.Dash));
            SetVisible(CornerGroup, props.HasFlag(StyleProps.Corner));
            SetVisible(FontGroup, props.HasFlag(StyleProps.Font));
            SetVisible(NumberingGroup, props.HasFlag(StyleProps.Numbering));
            SetVisible(CursorGroup, props.HasFlag(StyleProps.CursorKind));
            SetVisible(EmojiGroup, props.HasFlag(StyleProps.Emoji));
            SetVisible(SizeGroup, props.HasFlag(StyleProps.Size));
            SetVisible(BlurGroup, props.HasFlag(StyleProps.Blur));
            SetVisible(StraightGroup, props.HasFlag(StyleProps.Straight));
            SetVisible(ShadowGroup, props.HasFlag(StyleProps.Shadow));
            NoPropsText.Text = tool switch
            {
                ToolKind.Select => "Selecteer een object om de eigenschappen ervan te wijzigen.",
                ToolKind.Crop => "Sleep een kader over het deel dat je wilt bewaren.",
                _ => string.Empty,
            };
            SetVisible(NoPropsText, props == StyleProps.None);

            // For filled-outline kinds the stroke picker acts as the main colour, so its look and
            // tooltip change.
            var outline = tool is ToolKind.Rectangle or ToolKind.Ellipse or ToolKind.Highlight;
            StrokePicker.ShowAsOutline = !outline;
            StrokePicker.ToolTip = outline ? "Kleur" : "Randkleur";
            FillPicker.ToolTip = tool switch
            {
                ToolKind.Text => "Achtergrondkleur",
                ToolKind.Step => "Kleur",
                _ => "Vulkleur",
            };
            ThicknessCombo.ToolTip = tool == ToolKind.Text ? "Randdikte" : "Dikte";

            // The controls are set while events are suppressed, so filling them does not feed back
            // into ChangeStyle. The finally block re-enables events even if a setter throws.
            _suppressStyleEvents = true;
            try
            {
                StrokePicker.SelectedColor = style.Stroke;
                FillPicker.SelectedColor = style.Fill;
                ForegroundPicker.SelectedColor = style.Foreground;
                ThicknessCombo.SelectedItem = Nearest(ThicknessValues, style.Thickness);
                FontSizeCombo.SelectedItem = Nearest(FontSizeValues, style.FontSize);
                // Een emoji heeft eigen groottestappen.
                var sizes = tool == ToolKind.Emoji ? EmojiSizeValues : SizeValues;
                // ItemsSource is replaced only when it differs, so the size list is not reset
                // needlessly.
                if (!ReferenceEquals(SizeCombo.ItemsSource, sizes)) SizeCombo.ItemsSource = sizes;
                SizeCombo.SelectedItem = Nearest(sizes, style.Size);
                EmojiPicker.Emoji = style.Emoji;
                EmojiPicker.SkinTone = style.SkinTone;
                DashCombo.SelectedItem = style.Dash;
                CornerCombo.SelectedItem = Nearest(CornerValues, style.CornerRadius);
                NumberingCombo.SelectedItem = style.StepNumbering;
                CursorKindCombo.SelectedItem = style.CursorKind;
                BlurModeCombo.SelectedItem = style.BlurMode;
                BlurStrengthSlider.Value = style.BlurStrength;
                BoldToggle.IsChecked = style.Bold;
                ShadowCheck.IsChecked = style.Shadow;
                // Straight highlighting is a setting, not a style property, so it comes from the
                // settings.
                StraightCheck.IsChecked = _settings.StraightHighlight;
            }
            finally
            {
                _suppressStyleEvents = false;
            }
        }

        private static void SetVisible(UIElement element, bool visible)
            => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Picks the step closest to the value. OrderBy is stable, so on a tie the value that comes
        /// earlier in the array wins.
        /// </summary>
        private static double Nearest(double[] values, double value)
            => values.OrderBy(v => Math.Abs(v - value)).First();

        /// <summary>
        /// Applies a style change to the selection, or to the current tool's default when nothing
        /// is selected. With a selection it also updates that kind's default and may add an undo
        /// step.
        /// </summary>
        private void ChangeStyle(string prop, Action<StyleSet> apply)
        {
            if (_suppressStyleEvents) return;

            if (_selected != null)
            {
                // While a new text is being typed, its pending snapshot from before creation
                // already covers style changes, so no separate step is pushed.
                var isEditingNew = _editingText != null && _textIsNew;
                // Example: dragging the blur slider fires many changes under one key within 1.5 s
                // of each other, which produces a single undo step.
                var merge = _lastStyleTarget == _selected && _lastStyleProp == prop
                            && DateTime.Now - _lastStyleTime < TimeSpan.FromSeconds(1.5);
                if (!merge && !isEditingNew) Commit(_doc.CaptureState());
                _lastStyleTarget = _selected;
                _lastStyleProp = prop;
                _lastStyleTime = DateTime.Now;

                apply(_selected.Style);
                // The selected item's kind default is updated too, so the next item of that kind
                // uses the same style.
                apply(StyleFor(_selected.Kind)); // remember as the new default for that tool
                _dirty = true;

                // An open text editor is restyled at once to match.
                if (_textEditor != null && _editingText != null)
                    ApplyTextEditorStyle(_textEditor, _editingText);
            }
            else
            {
                // Without a selection only the tool default changes: no undo step, and the
                // document is not marked dirty.
                apply(StyleFor(_tool));
            }

            Surface.InvalidateVisual();
        }

        private void Thickness_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Pattern matching skips the null item that appears while the list is cleared.
            if (ThicknessCombo.SelectedItem is double value)
                ChangeStyle("thickness", s => s.Thickness = value);
        }

        private void FontSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (FontSizeCombo.SelectedItem is double value)
                ChangeStyle("font", s => s.FontSize = value);
        }

        private void Size_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SizeCombo.SelectedItem is double value)
                ChangeStyle("size", s => s.Size = value);
        }

        private void Dash_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (DashCombo.SelectedItem is LineDash value)
                ChangeStyle("dash", s => s.Dash = value);
        }

        private void Corner_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (CornerCombo.SelectedItem is double value)
                ChangeStyle("corner", s => s.CornerRadius = value);
        }

        private void Numbering_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (NumberingCombo.SelectedItem is StepNumbering value)
                ChangeStyle("numbering", s => s.StepNumbering = value);
        }

        private void CursorKind_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (CursorKindCombo.SelectedItem is CursorKind value)
                ChangeStyle("cursor", s => s.CursorKind = value);
        }

        private void BlurMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (BlurModeCombo.SelectedItem is BlurMode value)
                ChangeStyle("blurmode", s => s.BlurMode = value);
        }

        private void BlurStrength_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is rounded to a whole strength, e.g. 7.6 becomes 8.
            var value = (int)Math.Round(e.NewValue);
            ChangeStyle("blurstrength", s => s.BlurStrength = value);
        }

        private void Bold_Changed(object sender, RoutedEventArgs e)
        {
            var value = BoldToggle.IsChecked == true;
            ChangeStyle("bold", s => s.Bold = value);
        }

        private void Shadow_Changed(object sender, RoutedEventArgs e)
        {
            var value = ShadowCheck.IsChecked == true;
            ChangeStyle("shadow", s => s.Shadow = value);
        }

        private void Straight_Changed(object sender, RoutedEventArgs e)
        {
            // Straight highlighting is a setting, not part of a style, so it bypasses ChangeStyle
            // and never creates an undo step.
            if (_suppressStyleEvents) return;
            _settings.StraightHighlight = StraightCheck.IsChecked == true;
            UpdateHint();
        }

        // --- Zoom -------------------------------------------------------------

        private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;

        /// <summary>
        /// Any call without fit leaves fit mode. Zoom is clamped between 5% and 800%.
        /// </summary>
        private void SetZoom(double zoom, bool fit = false)
        {
            _fitMode = fit;
            _zoom = Math.Clamp(zoom, 0.05, 8.0);
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            // Dividing by the DPI scale makes zoom 1 mean one image pixel per physical pixel.
            // Example: at 150% display scaling and zoom 1, the scale is 0.667. ViewScale gets the
            // same value, so the hit tolerance and paste offsets follow it.
            var scale = _zoom / DpiScale;
            ZoomTransform.ScaleX = scale;
            ZoomTransform.ScaleY = scale;
            Surface.ViewScale = scale;
            // At 100% and above pixels are shown hard-edged; below that they are smoothed.
            RenderOptions.SetBitmapScalingMode(Surface, _zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            ZoomText.Text = $"{Math.Round(_zoom * 100)}%";
            Surface.InvalidateVisual();
            UpdateInfo();
        }

        private void ZoomToFit()
        {
            // A 64-unit margin in each direction is kept free, and the fit waits while the
            // scroller has no size or the document is empty.
            var availableWidth = Scroller.ActualWidth - 64;
            var availableHeight = Scroller.ActualHeight - 64;
            if (availableWidth <= 0 || availableHeight <= 0 || _doc.Width == 0 || _doc.Height == 0)
                return;

            // Example: a 1064 × 664 scroller, a 2000 × 1200 image and a DPI scale of 1 give
            // min(1000/2000, 600/1200) = 0.5. The outer Math.Min keeps a small image from being
            // enlarged beyond 100%.
            var fitZoom = Math.Min(availableWidth / _doc.Width, availableHeight / _doc.Height) * DpiScale;
            SetZoom(Math.Min(1.0, fitZoom), fit: true);
        }

        private void ZoomBy(double factor) => SetZoom(_zoom * factor);

        private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel zooms; a plain wheel scrolls as usual.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            // Each notch scales by 15%, in or out.
            ZoomBy(e.Delta > 0 ? 1.15 : 1.0 / 1.15);
            e.Handled = true;
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomBy(1.25);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomBy(1.0 / 1.25);

        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: from fit mode or any zoom other than 100% it goes to 100%, and at
            // 100% it goes back to fit.
            if (_fitMode || Math.Abs(_zoom - 1) > 0.001) SetZoom(1.0);
            else ZoomToFit();
        }

        // --- Save behaviour ---------------------------------------------------

        private bool CopiesOnSave => _settings.SaveButton == SaveButtonChoice.SaveAndCopy;

        /// <summary>Het label en de tooltip van de opslaanknop volgen de keuze in de
        /// instellingen.</summary>
        private void ApplySaveButton()
        {
            // Keeps the save button in line with the SaveButton setting. It returns early when the
            // label is already right, so repeated activations do not re-layout the toolbar.
            var copies = CopiesOnSave;
            var label = copies ? "Opslaan en kopiëren" : "Opslaan";
            if (SaveLabel.Text == label) return;
            SaveLabel.Text = label;
            // The title is updated too, so the toolbar's show-buttons menu lists the new name.
            ToolbarPanel.SetTitle(SaveButton, label);
            SaveButton.ToolTip = copies
                ? "Opslaan en naar het klembord kopiëren (Ctrl+S); Shift+klik of Ctrl+Shift+S = opslaan als"
                : "Opslaan (Ctrl+S); Shift+klik of Ctrl+Shift+S = opslaan als";
            UpdateToolbarLayout();
        }

        protected override void OnActivated(EventArgs e)
        {
            // Activation picks up settings changed while the window was inactive: layout, save
            // button mode and uploader.
            base.OnActivated(e);
            if (_appliedLayout != _settings.EditorLayout) ApplyToolbarLayout();
            ApplySaveButton();
            ApplyUploadButton();
        }

        /// <summary>
        /// True only when an uploader is set and reports itself configured.
        /// </summary>
        private bool CanUpload => _settings.Uploader is { } uploader && uploader.IsConfigured;

        private void ApplyUploadButton()
        {
            // The upload button is visible only if uploading is possible and the user has not
            // hidden it.
            var visibility = CanUpload && !_settings.ToolbarHidden.Contains(ItemId(UploadButton))
                ? Visibility.Visible : Visibility.Collapsed;
            if (UploadButton.Visibility == visibility) return;
            UploadButton.Visibility = visibility;
            UpdateToolbarLayout();
        }

        /// <summary>Uploads the composed image and copies the link.</summary>
        private async void Upload()
        {
            // A disabled button also guards against a second upload (for example via Ctrl+U) while
            // one is still running.
            if (_settings.Uploader is not { } uploader || !uploader.IsConfigured || !UploadButton.IsEnabled)
                return;

            // The open text edit is committed before rendering so it ends up in the uploaded
            // image.
            CommitTextEdit();
            var image = DocumentRenderer.Export(_doc);
            UploadButton.IsEnabled = false;
            ShowTemporaryHint("Uploaden naar " + uploader.DisplayName + "...");
            try
            {
                // The image is sent as PNG under the default timestamp name.
                using var png = ImageExporter.EncodePng(image);
                var file = DefaultName + ".png";
                var link = await ZiplineUploader.UploadAsync(uploader, png, file, "image/png");
                // A successful upload is recorded in the history with its link and no file path,
                // and counts as exported.
                History.HistoryStore.Add(History.HistoryKind.Snip, null, link, image);
                _dirty = false;
                _exported = true;
                ShowTemporaryHint(ClipboardWriter.SetText(link)
                    ? "Geüpload, link gekopieerd: " + link
                    : "Geüpload: " + link + ". Kopiëren mislukt: het klembord is bezet.");
            }
            catch (Exception ex)
            {
                // On failure the document stays dirty and the error message is shown.
                ShowTemporaryHint("Uploaden mislukt.");
                System.Windows.MessageBox.Show(this, "Uploaden is mislukt.\n\n" + ex.Message,
                    "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The button is re-enabled whether the upload succeeded or failed.
                UploadButton.IsEnabled = true;
            }
        }

        private void Upload_Click(object sender, RoutedEventArgs e) => Upload();

        private void CopyToClipboard()
        {
            // Any open text edit is committed before the image is rendered.
            CommitTextEdit();
            var image = DocumentRenderer.Export(_doc);
            // Only a successful copy clears the dirty flag. OnClosing checks this flag after its
            // copy attempt to decide whether closing may go on.
            if (ClipboardWriter.SetImage(image, null))
            {
                _dirty = false;
                _exported = true;
                ShowTemporaryHint("Gekopieerd naar het klembord.");
                return;
            }

            ShowTemporaryHint("Kopiëren mislukt: het klembord is bezet. Probeer het opnieuw.");
        }

        /// <summary>
        /// Recomputed on every access, so each save or upload gets the current time.
        /// </summary>
        private static string DefaultName => $"Knipsel {DateTime.Now:yyyy-MM-dd HHmmss}";

        /// <summary>
        /// Slaat zonder vraag op in de map uit de instellingen. Zonder map wordt
        /// gevraagd waar het knipsel moet komen.
        /// </summary>
        /// <returns>Of er daadwerkelijk naar een bestand is geschreven.</returns>
        private bool Save()
        {
            // Saves straight to the configured folder. Without a folder, or when the template
            // cannot resolve, it falls back to the Save As dialog.
            var directory = _settings.SnipSaveFolder;
            if (string.IsNullOrEmpty(directory)) return SaveAs();

            CommitTextEdit();
            string path;
            try
            {
                // The window name, or "Knipsel", and the timestamp name feed the file-name
                // template.
                path = FileNameTemplate.Resolve(directory, _settings.SnipFileNameTemplate, _windowName ?? "Knipsel", DefaultName, ".png");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "De opslagmap uit de instellingen is niet bruikbaar:\n" + directory
                    + "\n\n" + ex.Message + "\n\nKies zelf waar je het knipsel opslaat.",
                    "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return SaveAs();
            }

            return WriteTo(path);
        }

        private bool SaveAs()
        {
            // Asks where to save, starting in the last used folder if it still exists, else in
            // Pictures.
            CommitTextEdit();
            var lastFolder = _settings.LastSaveFolder;
            var directory = lastFolder != null && Directory.Exists(lastFolder)
                ? lastFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            var dialog = new SaveFileDialog
            {
                Title = "Knipsel opslaan",
                Filter = "PNG-afbeelding (*.png)|*.png|JPEG-afbeelding (*.jpg)|*.jpg",
                FileName = FileNameTemplate.SuggestedName(_settings.SnipFileNameTemplate, _windowName ?? "Knipsel", DefaultName),
                DefaultExt = ".png",
                InitialDirectory = directory,
                AddExtension = true,
            };
            // A cancelled dialog returns false and changes nothing.
            if (dialog.ShowDialog(this) is not true) return false;

            if (!WriteTo(dialog.FileName)) return false;
            // The folder is remembered only after a successful write.
            _settings.LastSaveFolder = Path.GetDirectoryName(dialog.FileName);

            return true;
        }

        private bool WriteTo(string path)
        {
            try
            {
                // The path is registered with the capture service before the file is written.
                App.Instance.Capture.IgnorePath(path);
                var image = DocumentRenderer.Export(_doc);
                ImageExporter.Save(image, path);
                // Every successful save is recorded in the history with its path and the rendered
                // image.
                History.HistoryStore.Add(History.HistoryKind.Snip, path, null, image);
                _dirty = false;
                _exported = true;
                var name = Path.GetFileName(path);
                // In save-and-copy mode the same rendered image also goes to the clipboard. A busy
                // clipboard only changes the hint; the save still counts as done.
                if (CopiesOnSave)
                {
                    ShowTemporaryHint(ClipboardWriter.SetImage(image, path)
                        ? "Opgeslagen en gekopieerd: " + name + "."
                        : "Opgeslagen als " + name + ". Kopiëren mislukt: het klembord is bezet.");
                }
                else
                {
                    ShowTemporaryHint("Opgeslagen als " + name + ".");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any save failure is shown to the user and leaves the document dirty.
                System.Windows.MessageBox.Show(this, "Opslaan is mislukt:\n\n" + ex.Message,
                    "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e) => CopyToClipboard();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Shift+click forces the dialog even when a save folder is configured.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) SaveAs();
            else Save();
        }

        // --- Footer buttons -------------------------------------------------

        private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
        private void Redo_Click(object sender, RoutedEventArgs e) => Redo();
        private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();

        private void Settings_Click(object sender, RoutedEventArgs e) => App.Instance.ShowSettings();

        private void OnUpdateAvailabilityChanged(object? sender, EventArgs e) => ShowUpdateBadge();

        private void ShowUpdateBadge()
        {
            // The badge and the tooltip both follow the update service's state.
            var available = App.Instance.Updates.IsUpdateAvailable;
            SettingsBadge.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            SettingsButton.ToolTip = available ? "Instellingen - nieuwe versie beschikbaar" : "Instellingen";
        }

        private void NewSnip_Click(object sender, RoutedEventArgs e) => DiscardAndStartNewSnip();
        private void Clear_Click(object sender, RoutedEventArgs e) => DiscardAndStartBlank();

        private void DiscardAndStartBlank()
        {
            // Returns without doing anything if the user declines.
            if (!ConfirmDiscard("Wil je het knipsel weggooien en opnieuw beginnen met een leeg canvas?")) return;
            // _discarding is set before Close so OnClosing skips its own prompt. The current
            // clipboard is ignored so its contents are not picked up as a new capture.
            _discarding = true;
            App.Instance.IgnoreCurrentClipboard();
            App.Instance.OpenBlankEditor(this);
            Close();
        }

        private void Screencast_Click(object sender, RoutedEventArgs e)
        {
            // The text edit and any drag are finished before the window is minimised.
            CommitTextEdit();
            CancelDrag();
            // Hide this editor and wait a moment so it is fully gone before recording.
            WindowState = WindowState.Minimized;
            // A one-shot timer: the first tick stops it and then starts the recording.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                App.Instance.StartRecording();
            };
            timer.Start();
        }

        private void DiscardAndStartNewSnip()
        {
            // This editor closes before the new snip starts.
            if (!ConfirmDiscard("Wil je doorgaan en een nieuw knipsel maken?")) return;
            _discarding = true;
            Close();
            App.Instance.StartNewSnip();
        }

        private void PasteImage()
        {
            // Reads an image from the clipboard; without one only a hint is shown.
            var image = Capture.ClipboardImageReader.TryRead(true);
            if (image == null)
            {
                ShowTemporaryHint("Er staat geen afbeelding op het klembord.");
                return;
            }

            // The image opens in a new editor after the discard check.
            ReplaceWith(image, "Wil je doorgaan en de afbeelding van het klembord openen?");
        }

        private void Window_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Only drops that look like images get the copy effect; anything else falls through to
            // default handling.
            if (!Capture.ClipboardImageReader.CanDrop(e.Data)) return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Window_PreviewDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (!Capture.ClipboardImageReader.CanDrop(e.Data)) return;
            e.Handled = true;

            // De vraag en het nieuwe venster volgen pas als de sleepbeweging is afgerond.
            var image = Capture.ClipboardImageReader.FromDrop(e.Data);
            // Unreadable drop data shows a hint and the window stays as it is.
            if (image == null)
            {
                ShowTemporaryHint("Deze afbeelding kon niet worden geopend.");
                return;
            }

            // Deferred so the confirmation and the new window wait until the drag has finished.
            Dispatcher.BeginInvoke(() =>
                ReplaceWith(image, "Wil je doorgaan en deze afbeelding openen?"));
        }

        private void OpenImageFile()
        {
            // Any edit in progress ends before the file picker opens.
            CommitTextEdit();
            CancelDrag();

            var path = App.Instance.PickImageFile(this);
            if (path == null) return;

            BitmapSource image;
            try
            {
                // Load errors are reported with the file name, and the current document is kept.
                image = PixelUtil.LoadFile(path);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    $"Kan '{Path.GetFileName(path)}' niet openen.\n\n{ex.Message}",
                    "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ReplaceWith(image, "Wil je doorgaan en deze afbeelding openen?");
        }

        private void ReplaceWith(BitmapSource image, string question)
        {
            // Replaces this editor with a new one for the image, after confirmation. The flag is
            // set first so closing does not ask again.
            if (!ConfirmDiscard(question)) return;
            _discarding = true;
            App.Instance.OpenEditor(image);
            Close();
        }

        /// <summary>Asks before unsaved annotations or image edits are discarded.</summary>
        private bool ConfirmDiscard(string question)
        {
            // Pending edits are settled first so the dirty check sees the final state.
            CommitTextEdit();
            CancelDrag();
            // No prompt when nothing is dirty, or when no annotations remain and the image is
            // still the one the window opened with.
            if (!_dirty || (_doc.Items.Count == 0 && _doc.Image == _openedImage)) return true;

            return System.Windows.MessageBox.Show(this,
                "Dit knipsel en je aantekeningen worden gewist.\n\n" + question,
                "caldevel", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Commits pending text so the check below sees the final state.
            CommitTextEdit();
            // Asks only for real unsaved work. Cancel keeps the window open and Yes copies to the
            // clipboard.
            if (!_discarding && _dirty && (_doc.Items.Count > 0 || _doc.Image != _openedImage))
            {
                var result = System.Windows.MessageBox.Show(this,
                    "Je aantekeningen zijn nog niet gekopieerd of opgeslagen.\n\n" +
                    "Wil je het resultaat naar het klembord kopiëren voordat je sluit?",
                    "caldevel", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                if (result == MessageBoxResult.Yes)
                {
                    CopyToClipboard();
                    // If the copy failed the document is still dirty, so closing is cancelled
                    // rather than losing the work.
                    if (_dirty)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }

            // After a save, copy or upload the app ignores the current clipboard contents on
            // close. A discarding close has already done this where needed.
            if (!_discarding && _exported)
                App.Instance.IgnoreCurrentClipboard();

            // The settings are written on every close, including all toolbar and style defaults
            // changed in this window.
            SettingsStore.Save(_settings);
            base.OnClosing(e);
        }

        // --- Keyboard --------------------------------------------------------

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts stay off while text is being typed or the emoji picker is open, so keys
            // reach those controls.
            if ((_textEditor != null && _textEditor.IsKeyboardFocusWithin) || EmojiPicker.IsOpen)
                return;

            var mods = Keyboard.Modifiers;
            var ctrl = mods.HasFlag(ModifierKeys.Control);
            var shift = mods.HasFlag(ModifierKeys.Shift);
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Ctrl shortcuts. Unknown keys return without marking the event handled.
            if (ctrl)
            {
                switch (key)
                {
                    // Ctrl+Shift+Z is a second redo shortcut.
                    case Key.Z: if (shift) Redo(); else Undo(); break;
                    case Key.Y: Redo(); break;
                    case Key.C:
                        // Ctrl+C copies the whole image; Ctrl+Shift+C copies the selected
                        // annotation.
                        if (!shift) CopyToClipboard();
                        else if (_selected != null) CopyAnnotation(_selected);
                        break;
                    case Key.X when _selected != null: CutAnnotation(_selected); break;
                    // Paste without a point offsets the item by 12 screen pixels.
                    case Key.V: Paste(); break;
                    case Key.D when _selected != null: Duplicate(_selected); break;
                    case Key.S: if (shift) SaveAs(); else Save(); break;
                    case Key.U when CanUpload: Upload(); break;
                    case Key.N: DiscardAndStartNewSnip(); break;
                    // Ctrl+Delete discards the snip and opens a blank canvas after confirmation.
                    case Key.Delete: DiscardAndStartBlank(); break;
                    case Key.O: OpenImageFile(); break;

                    case Key.F when shift: Flatten(); break;
                    case Key.H: ToggleToolbars(); break;

                    case Key.OemPlus:
                    case Key.Add: ZoomBy(1.25); break;
                    case Key.OemMinus:
                    // 0.8 is the exact inverse of the 1.25 zoom-in step.
                    case Key.Subtract: ZoomBy(0.8); break;
                    case Key.D0:
                    case Key.NumPad0: ZoomToFit(); break;
                    case Key.D1:
                    case Key.NumPad1: SetZoom(1); break;

                    default: return;
                }

                e.Handled = true;
                return;
            }

            // Plain or Shift-only keys. Any other modifier combination falls through unhandled.
            if (mods is ModifierKeys.None or ModifierKeys.Shift)
            {
                // Shift makes arrow nudges 10 units instead of 1.
                var step = shift ? 10.0 : 1.0;
                switch (key)
                {
                    case Key.Back: DeleteSelected(); break;
                    case Key.Delete:
                        if (shift) DeleteAll();
                        else DeleteSelected();
                        break;
                    case Key.Escape:
                        // Escape cancels a running drag first; otherwise it clears the selection.
                        if (_drag != DragMode.None) CancelDrag();
                        else SetSelected(null);
                        break;
                    case Key.Enter when _selected is TextAnnotation text:
                        // Enter on a selected text opens it for editing with a fresh snapshot.
                        BeginTextEdit(text, false, _doc.CaptureState());
                        break;
                    case Key.Home when _selected != null: Reorder(_selected, ZOrder.Front); break;
                    case Key.PageUp when _selected != null: Reorder(_selected, ZOrder.Forward); break;
                    case Key.PageDown when _selected != null: Reorder(_selected, ZOrder.Backward); break;
                    case Key.End when _selected != null: Reorder(_selected, ZOrder.Back); break;
                    case Key.Left when _selected != null: Nudge(new Vector(-step, 0)); break;
                    case Key.Right when _selected != null: Nudge(new Vector(step, 0)); break;
                    case Key.Up when _selected != null: Nudge(new Vector(0, -step)); break;
                    case Key.Down when _selected != null: Nudge(new Vector(0, step)); break;

                    // Single letters pick tools through SelectTool, so the radio buttons stay in
                    // sync.
                    case Key.V: SelectTool(ToolKind.Select); break;
                    case Key.R: SelectTool(ToolKind.Rectangle); break;
                    case Key.E: SelectTool(ToolKind.Ellipse); break;
                    case Key.L: SelectTool(ToolKind.Line); break;
                    case Key.A: SelectTool(ToolKind.Arrow); break;
                    case Key.T: SelectTool(ToolKind.Text); break;
                    case Key.S: SelectTool(ToolKind.Step); break;
                    case Key.C: SelectTool(ToolKind.Cursor); break;
                    case Key.J: SelectTool(ToolKind.Emoji); break;
                    case Key.H: SelectTool(ToolKind.Highlight); break;
                    case Key.B: SelectTool(ToolKind.Blur); break;
                    case Key.X: SelectTool(ToolKind.Crop); break;
                    default: return;
                }

                e.Handled = true;
            }
        }

        // --- Command states / hints -------------------------------------------

        private void UpdateCommandStates()
        {
            // Delete is enabled only when something is selected.
            UndoButton.IsEnabled = _undo.CanUndo;
            RedoButton.IsEnabled = _undo.CanRedo;
            DeleteButton.IsEnabled = _selected != null;
        }

        /// <summary>
        /// Shows the image size in pixels and the zoom as a rounded percentage.
        /// </summary>
        private void UpdateInfo() =>
            InfoText.Text = $"{_doc.Width} × {_doc.Height} px   ·   {Math.Round(_zoom * 100)}%";

        /// <summary>Shows feedback that gives way to the normal hint after a few seconds.</summary>
        private void ShowTemporaryHint(string message)
        {
            // Restarting the timer makes the message last the full three seconds after the latest
            // call.
            HintText.Text = message;
            _hintResetTimer.Stop();
            _hintResetTimer.Start();
        }

        private void UpdateHint()
        {
            // Hint priority: text editing first, then the unlocked-toolbar notice, then the active
            // tool's instructions.
            if (_editingText != null)
            {
                HintText.Text = "Typ je tekst. Enter = nieuwe regel, Ctrl+Enter of Esc = klaar.";
                return;
            }

            if (!_settings.ToolbarLocked)
            {
                HintText.Text = "Werkbalk ontgrendeld: sleep knoppen naar een andere plek. Rechtsklik op de werkbalk om hem weer vast te zetten.";
                return;
            }

            HintText.Text = _tool switch
            {
                ToolKind.Select => "Klik om te selecteren, sleep om te verplaatsen. Dubbelklik op tekst om te bewerken. Pijltoetsen verschuiven.",
                ToolKind.Rectangle => "Sleep om een rechthoek te tekenen. Shift = vierkant.",
                ToolKind.Ellipse => "Sleep om een ellips te tekenen. Shift = cirkel.",
                ToolKind.Line => "Sleep om een lijn te tekenen. Shift = hoeken van 45°. Sleep een middenpunt om te buigen; dubbelklik op een buigpunt om het te verwijderen.",
                ToolKind.Arrow => "Sleep om een pijl te tekenen. Shift = hoeken van 45°. Sleep een middenpunt om te buigen; dubbelklik op een buigpunt om het te verwijderen.",
                ToolKind.Text => "Klik om een tekstkader te plaatsen, of klik op bestaande tekst om die te bewerken.",
                ToolKind.Step => "Klik om een genummerde stap te plaatsen. De nummering loopt automatisch door.",
                ToolKind.Cursor => "Klik om een cursor te plaatsen; de punt komt precies op de klikplek.",
                ToolKind.Emoji => "Klik om de gekozen emoji te plaatsen; kies een andere emoji in de balk eronder.",
                ToolKind.Highlight => _settings.StraightHighlight
                    ? "Sleep om een rechte horizontale markering te zetten. Houd Shift ingedrukt voor uit de vrije hand."
                    : "Sleep om uit de vrije hand te markeren. Houd Shift ingedrukt voor een rechte horizontale streep.",
                ToolKind.Blur => "Sleep over het gebied dat je wilt pixeleren of vervagen.",
                ToolKind.Crop => "Sleep een kader over het deel dat je wilt bewaren. Esc annuleert.",
                _ => string.Empty,
            };
        }
    }
}

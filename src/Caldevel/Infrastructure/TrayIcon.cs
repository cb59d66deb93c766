/*
 * Puts an icon in the Windows system tray and builds its right-click menu. Most menu items, and a
 * left click on the icon, only raise events for the rest of the app to handle; the folder and
 * recent-item submenus run their actions directly. Those two submenus are rebuilt each time they
 * open, from FoldersProvider and from HistoryStore. The capture delay lives in _delaySeconds, is
 * kept in step between a slider and a number box, and is reported through CaptureDelayChanged only
 * when its submenu closes with a changed value. ApplyTheme switches the process-wide menu renderer
 * between the nested dark renderer and the default one, and it needs the constructor to have
 * finished first.
 */
using System.IO;
using System.Linq;
using Caldevel.History;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Caldevel.Infrastructure;

/// <summary>
/// WinForms-notifyicon in het systeemvak met het contextmenu van de app.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// SetRecordItem puts this default text back whenever it is passed null.
    /// </summary>
    private const string RecordText = "Screencast opnemen (MP4)...";

    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _clipboardItem;
    private readonly Forms.ToolStripMenuItem _pauseItem;
    private readonly Forms.ToolStripMenuItem _snipItem;
    private readonly Forms.ToolStripMenuItem _windowItem;
    private readonly Forms.ToolStripMenuItem _recordItem;
    private readonly Forms.ToolStripMenuItem _gifItem;
    private readonly Forms.ToolStripMenuItem _foldersItem;
    private readonly Forms.ToolStripMenuItem _recentItem;
    private readonly Forms.ToolStripMenuItem _delayItem;

    /// <summary>
    /// These start as null! because BuildDelayItem assigns them during the constructor, not in
    /// their declarations. ApplyTheme and ShowCaptureDelay rely on them being set.
    /// </summary>
    private Forms.Panel _delayPanel = null!;
    private Forms.TrackBar _delaySlider = null!;
    private Forms.NumericUpDown _delayNumber = null!;
    private Forms.Label _delayUnit = null!;
    /// <summary>
    /// _delaySeconds is the delay currently shown. _savedDelaySeconds is the last value that was
    /// reported, or set from outside. Comparing the two decides whether closing the submenu raises
    /// an event.
    /// </summary>
    private int _delaySeconds;
    private int _savedDelaySeconds;

    /// <summary>
    /// Raised only from the delay submenu's DropDownClosed handler, and only when the value differs
    /// from the saved one.
    /// </summary>
    public event Action<int>? CaptureDelayChanged;

    public event Action? OpenFromClipboardRequested;
    public event Action? SnipRequested;
    public event Action? WindowSnipRequested;
    public event Action? RecordRequested;
    public event Action? GifRequested;
    public event Action? OpenFileRequested;
    public event Action? SettingsRequested;
    public event Action? ExitRequested;
    public event Action<bool>? PauseChanged;
    /// <summary>
    /// The argument is false for the general history item and true for the image history item.
    /// </summary>
    public event Action<bool>? HistoryRequested;

    /// <summary>
    /// Levert de mappen voor het submenu "Map openen"; een item
    /// zonder pad wordt uitgegrijsd.
    /// </summary>
    public Func<IReadOnlyList<(string Label, string? Path)>>? FoldersProvider { get; set; }

    public TrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        // This item raises the same event as a left click on the icon. It is shown in bold to set
        // it apart.
        _clipboardItem = new Forms.ToolStripMenuItem("Bewerken vanaf klembord",
            null, (_, _) => OpenFromClipboardRequested?.Invoke())
        {
            Font = new Drawing.Font(Drawing.SystemFonts.MenuFont ?? Forms.Control.DefaultFont, Drawing.FontStyle.Bold),
        };
        menu.Items.Add(_clipboardItem);
        menu.Items.Add("Afbeelding openen...", null, (_, _) => OpenFileRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        _snipItem = new Forms.ToolStripMenuItem("Rechthoek knippen", null, (_, _) => SnipRequested?.Invoke());
        menu.Items.Add(_snipItem);
        _windowItem = new Forms.ToolStripMenuItem("Venster knippen", null, (_, _) => WindowSnipRequested?.Invoke());
        menu.Items.Add(_windowItem);
        _delayItem = BuildDelayItem();
        menu.Items.Add(_delayItem);
        _recordItem = new Forms.ToolStripMenuItem(RecordText, null, (_, _) => RecordRequested?.Invoke());
        menu.Items.Add(_recordItem);
        _gifItem = new Forms.ToolStripMenuItem("Screencast opnemen (GIF)...", null, (_, _) => GifRequested?.Invoke());
        menu.Items.Add(_gifItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        _foldersItem = new Forms.ToolStripMenuItem("Map openen");
        // The placeholder gives the item a submenu, so DropDownOpening can fire. BuildFolders
        // replaces it with real entries on every open.
        _foldersItem.DropDownItems.Add(new Forms.ToolStripMenuItem("..."));
        _foldersItem.DropDownOpening += (_, _) => BuildFolders();
        menu.Items.Add(_foldersItem);
        menu.Items.Add("Geschiedenis...", null, (_, _) => HistoryRequested?.Invoke(false));
        menu.Items.Add("Afbeeldingsgeschiedenis...", null, (_, _) => HistoryRequested?.Invoke(true));

        _recentItem = new Forms.ToolStripMenuItem("Recente items");
        _recentItem.DropDownItems.Add(new Forms.ToolStripMenuItem("..."));
        _recentItem.DropDownOpening += (_, _) => BuildRecent();
        menu.Items.Add(_recentItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        _pauseItem = new Forms.ToolStripMenuItem("Knipsels niet automatisch oppikken")
        {
            CheckOnClick = true,
        };
        // CheckOnClick flips Checked on each click, and CheckedChanged forwards the new state. The
        // event also fires if Checked is set from code.
        _pauseItem.CheckedChanged += (_, _) => PauseChanged?.Invoke(_pauseItem.Checked);
        menu.Items.Add(_pauseItem);
        menu.Items.Add("Instellingen...", null, (_, _) => SettingsRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Afsluiten", null, (_, _) => ExitRequested?.Invoke());

        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = IdleText,
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Linkerklik opent het klembord in de editor.
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button is handled here; the right button opens the ContextMenuStrip on
            // its own.
            if (e.Button is Forms.MouseButtons.Left)
            {
                OpenFromClipboardRequested?.Invoke();
            }
        };
    }

    public bool IsPaused => _pauseItem.Checked;

    /// <summary>
    /// Sets only the shortcut text shown beside each item. ShortcutKeyDisplayString binds no keys.
    /// </summary>
    public void SetHotkeys(string snip, string window, string record, string gif, string clipboard)
    {
        _clipboardItem.ShortcutKeyDisplayString = clipboard;
        _snipItem.ShortcutKeyDisplayString = snip;
        _windowItem.ShortcutKeyDisplayString = window;
        _recordItem.ShortcutKeyDisplayString = record;
        _gifItem.ShortcutKeyDisplayString = gif;
    }

    /// <summary>
    /// Zet de tekst van het opneemitem; een eigen tekst verbergt
    /// het GIF-item.
    /// </summary>
    public void SetRecordItem(string? text, bool recording)
    {
        // With null, the default text comes back and the GIF item is shown again. Any non-null
        // text hides the GIF item. The tooltip follows the recording flag, not the text.
        _recordItem.Text = text ?? RecordText;
        _gifItem.Visible = text is null;
        _icon.Text = recording ? "caldevel - opname loopt" : IdleText;
    }

    public void SetCaptureDelay(int seconds)
    {
        // The saved value is updated first. Otherwise the next close of the submenu would report
        // this outside value back as a user change.
        _savedDelaySeconds = seconds;
        ShowCaptureDelay(seconds);
    }

    private Forms.ToolStripMenuItem BuildDelayItem()
    {
        var item = new Forms.ToolStripMenuItem();
        // The slider range of 0 to 60 matches the number box, so ShowCaptureDelay can copy values
        // between them. Values outside that range are not accepted by either control.
        _delaySlider = new Forms.TrackBar
        {
            Minimum = 0,
            Maximum = 60,
            TickFrequency = 5,
            LargeChange = 5,
            SmallChange = 1,
            AutoSize = false,
            Width = 200,
            Height = 32,
            Location = new Drawing.Point(4, 6),
        };
        _delayNumber = new Forms.NumericUpDown
        {
            Minimum = 0,
            Maximum = 60,
            Width = 52,
            Location = new Drawing.Point(_delaySlider.Right + 6, 10),
            TextAlign = Forms.HorizontalAlignment.Right,
        };
        _delayUnit = new Forms.Label
        {
            Text = "seconden",
            AutoSize = true,
            Location = new Drawing.Point(_delayNumber.Right + 4, 13),
        };
        // The panel width follows the label: its left edge, plus its preferred width, plus 10
        // pixels of padding. The height is fixed at 44.
        _delayPanel = new Forms.Panel
        {
            Size = new Drawing.Size(_delayUnit.Left + _delayUnit.PreferredWidth + 10, 44),
            BackColor = Forms.ProfessionalColors.ToolStripDropDownBackground,
        };
        _delaySlider.BackColor = _delayPanel.BackColor;
        _delayPanel.Controls.AddRange([_delaySlider, _delayNumber, _delayUnit]);

        // Both controls feed ShowCaptureDelay. It writes to the other control only when that
        // control's value differs, so updating one does not start an endless chain of ValueChanged
        // events.
        _delaySlider.ValueChanged += (_, _) => ShowCaptureDelay(_delaySlider.Value);
        _delayNumber.ValueChanged += (_, _) => ShowCaptureDelay((int)_delayNumber.Value);
        _delayNumber.KeyDown += (_, e) =>
        {
            // Enter or Escape in the number box closes the whole menu. That closes this submenu
            // too, so the DropDownClosed handler commits the value.
            if (e.KeyCode is Forms.Keys.Enter or Forms.Keys.Escape)
            {
                e.SuppressKeyPress = true;
                _icon.ContextMenuStrip?.Close();
            }
        };
        // Auto-sizing is switched off so the host keeps the panel's computed size, and it gets no
        // margin.
        item.DropDownItems.Add(new Forms.ToolStripControlHost(_delayPanel)
        {
            AutoSize = false,
            Size = _delayPanel.Size,
            Margin = Forms.Padding.Empty,
        });
        // Pas doorgeven als het menu sluit, niet bij elke stap
        // van de schuif.
        item.DropDownClosed += (_, _) =>
        {
            // The shown delay is first synced from the number box, then compared. For example,
            // saved 3, slid to 10 and back to 3 raises nothing, while ending on 10 saves and
            // reports 10.
            ShowCaptureDelay((int)_delayNumber.Value);
            if (_delaySeconds != _savedDelaySeconds)
            {
                _savedDelaySeconds = _delaySeconds;
                CaptureDelayChanged?.Invoke(_delaySeconds);
            }
        };
        // The text is set here directly because _delayItem is not assigned until this method
        // returns, so ShowCaptureDelay cannot be used yet.
        item.Text = "Schermafdruk vertraging: 0s";
        return item;
    }

    /// <summary>
    /// This is the single place that updates the field, both controls and the menu label. The
    /// equality checks stop the assignments from firing ValueChanged back into this method.
    /// </summary>
    private void ShowCaptureDelay(int seconds)
    {
        _delaySeconds = seconds;
        if (_delaySlider.Value != seconds)
        {
            _delaySlider.Value = seconds;
        }
        if ((int)_delayNumber.Value != seconds)
        {
            _delayNumber.Value = seconds;
        }
        _delayItem.Text = $"Schermafdruk vertraging: {seconds}s";
    }

    /// <summary>
    /// In test builds the tooltip also shows the current version.
    /// </summary>
    private static string IdleText =>
        AppIdentity.IsTest ? $"caldevel {Update.UpdateChecker.CurrentVersion}" : "caldevel";

    private void BuildFolders()
    {
        // This removes the placeholder or the previous entries before the list is rebuilt.
        _foldersItem.DropDownItems.Clear();
        // If no provider is set, the loop runs over an empty list and leaves the submenu empty.
        foreach (var (label, path) in FoldersProvider?.Invoke() ?? [])
        {
            var item = new Forms.ToolStripMenuItem(label)
            {
                // Zonder pad wordt het item uitgegrijsd in plaats
                // van stilletjes niets te doen.
                Enabled = path is not null,
                ToolTipText = path,
            };
            if (path is not null)
            {
                item.Click += (_, _) => Caldevel.History.HistoryActions.OpenFolder(path);
            }
            _foldersItem.DropDownItems.Add(item);
        }
    }

    private void BuildRecent()
    {
        // Kopie, want Dispose haalt het item uit de lijst; het
        // submenu van een item gaat met het item mee.
        foreach (var old in _recentItem.DropDownItems.Cast<Forms.ToolStripItem>().ToList())
        {
            old.Image?.Dispose();
            old.Dispose();
        }
        _recentItem.DropDownItems.Clear();
        // Asks HistoryStore for at most ten recent entries. An empty result shows a single
        // disabled hint item instead.
        var items = HistoryStore.Recent(10).ToList();
        if (items.Count == 0)
        {
            _recentItem.DropDownItems.Add(new Forms.ToolStripMenuItem("Nog niets opgeslagen")
            {
                Enabled = false,
            });
            return;
        }
        foreach (var entry in items)
        {
            // Een klik opent het item; het submenu toont de
            // acties per item.
            var item = new Forms.ToolStripMenuItem($"[{entry.Time:HH:mm:ss}] {entry.Url ?? entry.Name}")
            {
                Image = LoadThumbnail(entry),
                ToolTipText = entry.FilePath,
            };
            // The menu is closed before the entry is opened.
            item.Click += (_, _) =>
            {
                _icon.ContextMenuStrip?.Close();
                HistoryActions.Open(entry);
            };
            // A null command becomes a separator in the item's submenu.
            foreach (var command in HistoryActions.CommandsFor(entry))
            {
                if (command is null)
                {
                    item.DropDownItems.Add(new Forms.ToolStripSeparator());
                    continue;
                }
                // The foreach variable is new on each pass, so every lambda runs its own command.
                item.DropDownItems.Add(new Forms.ToolStripMenuItem(command.Label, null, (_, _) => command.Run())
                {
                    Enabled = command.Enabled,
                });
            }
            _recentItem.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Verkleinde miniatuur op icoongrootte voor in het menu.
    /// </summary>
    private static Drawing.Image? LoadThumbnail(HistoryEntry entry)
    {
        // With no thumbnail path, or no file at that path, the item gets no image.
        var path = HistoryStore.ThumbnailPath(entry);
        if (path is null || !File.Exists(path))
        {
            return null;
        }
        try
        {
            // The file is read into memory, so GDI+ decodes from a MemoryStream and never holds
            // the file open.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var source = Drawing.Image.FromStream(stream);
            var size = Forms.SystemInformation.SmallIconSize;
            // The image is scaled to fit inside the small icon size and keeps its aspect ratio.
            // For a 16x16 icon and a 400x200 source: scale = min(0.04, 0.08) = 0.04, giving 16x8
            // drawn at (0, 4).
            var scale = Math.Min(
                (double)size.Width / source.Width,
                (double)size.Height / source.Height);
            var canvas = new Drawing.Bitmap(size.Width, size.Height);
            using var graphics = Drawing.Graphics.FromImage(canvas);
            graphics.InterpolationMode =
                Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Max(1, …) keeps a very narrow or very flat source from shrinking to zero pixels.
            var width = Math.Max(1, (int)(source.Width * scale));
            var height = Math.Max(1, (int)(source.Height * scale));
            graphics.DrawImage(source, (size.Width - width) / 2, (size.Height - height) / 2,
                width, height);
            return canvas;
        }
        catch (Exception)
        {
            // Kapot bestand: een item zonder plaatje in plaats van
            // een kapot menu.
            return null;
        }
    }

    public void ShowBalloon(string title, string text)
    {
        // The balloon is asked to stay for 4000 milliseconds with the info icon.
        _icon.ShowBalloonTip(4000, title, text, Forms.ToolTipIcon.Info);
    }

    private static Drawing.Icon LoadIcon()
    {
        // The icon comes from an application resource. If no resource comes back, the standard
        // application icon is used instead.
        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/TrayIcon.ico"));
        if (resource is null)
        {
            return Drawing.SystemIcons.Application;
        }
        using var stream = resource.Stream;
        // Asks for the icon image that best fits the small icon size.
        return new Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed, so it leaves the tray area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Donkere kleuren voor het menu.
    /// </summary>
    private sealed class DarkMenuColors : Forms.ProfessionalColorTable
    {
        /// <summary>
        /// These colors are shared: the renderer uses Text and Highlight, and ApplyTheme uses
        /// Background, Text and Input for the hosted controls.
        /// </summary>
        public static readonly Drawing.Color Background = Drawing.Color.FromArgb(43, 43, 43);
        public static readonly Drawing.Color Highlight = Drawing.Color.FromArgb(61, 61, 61);
        public static readonly Drawing.Color Border = Drawing.Color.FromArgb(69, 69, 69);
        public static readonly Drawing.Color Input = Drawing.Color.FromArgb(45, 45, 45);
        public static readonly Drawing.Color Text = Drawing.Color.FromArgb(242, 242, 242);

        // Achtergrond.
        public override Drawing.Color ToolStripDropDownBackground => Background;
        /// <summary>
        /// Using the same color for the begin, middle and end of the gradients gives a flat image
        /// margin.
        /// </summary>
        public override Drawing.Color ImageMarginGradientBegin => Background;
        public override Drawing.Color ImageMarginGradientMiddle => Background;
        public override Drawing.Color ImageMarginGradientEnd => Background;
        public override Drawing.Color MenuBorder => Border;

        // Selectie en ingedrukt.
        public override Drawing.Color MenuItemBorder => Highlight;
        public override Drawing.Color MenuItemSelected => Highlight;
        public override Drawing.Color MenuItemSelectedGradientBegin => Highlight;
        public override Drawing.Color MenuItemSelectedGradientEnd => Highlight;
        public override Drawing.Color MenuItemPressedGradientBegin => Highlight;
        public override Drawing.Color MenuItemPressedGradientEnd => Highlight;

        public override Drawing.Color SeparatorDark => Border;

        // Scheidingslijn en vinkjes.
        public override Drawing.Color SeparatorLight => Background;
        public override Drawing.Color CheckBackground => Highlight;
        public override Drawing.Color CheckSelectedBackground => Highlight;
        public override Drawing.Color CheckPressedBackground => Highlight;
    }

    private sealed class DarkMenuRenderer : Forms.ToolStripProfessionalRenderer
    {
        public DarkMenuRenderer() : base(new DarkMenuColors())
        {
            // Rechte hoeken.
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(Forms.ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items get a fixed mid-grey; enabled items get the light text color.
            e.TextColor = e.Item.Enabled
                ? DarkMenuColors.Text
                : Drawing.Color.FromArgb(128, 128, 128);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(Forms.ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = DarkMenuColors.Text;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(Forms.ToolStripItemImageRenderEventArgs e)
        {
            // This draws its own check mark instead of the default one: the box is filled with the
            // highlight color, then a three-point line is drawn across it. For a 16x16 box the
            // points are (3.52, 8.32), (6.72, 11.52) and (12.48, 4.8), measured from the box
            // corner.
            var box = e.ImageRectangle;
            using (var brush = new Drawing.SolidBrush(DarkMenuColors.Highlight))
            {
                e.Graphics.FillRectangle(brush, box);
            }
            using var pen = new Drawing.Pen(DarkMenuColors.Text, 1.6f);
            // The smoothing mode is saved and restored, because this Graphics object goes on to
            // paint other parts of the menu.
            var smoothing = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(pen,
            [
                new Drawing.PointF(
                    box.Left + box.Width * 0.22f, box.Top + box.Height * 0.52f),
                new Drawing.PointF(
                    box.Left + box.Width * 0.42f, box.Top + box.Height * 0.72f),
                new Drawing.PointF(
                    box.Left + box.Width * 0.78f, box.Top + box.Height * 0.30f),
            ]);
            e.Graphics.SmoothingMode = smoothing;
        }
    }

    /// <summary>
    /// Zet het menu en de vertragingsschuif in licht of donker thema.
    /// </summary>
    public void ApplyTheme(bool dark)
    {
        // De renderer geldt voor alle menu's in het proces.
        Forms.ToolStripManager.Renderer = dark
            ? new DarkMenuRenderer()
            : new Forms.ToolStripProfessionalRenderer();
        // The renderer does not paint the controls hosted in the delay panel, so their colors are
        // set here by hand.
        var back = dark ? DarkMenuColors.Background : Forms.ProfessionalColors.ToolStripDropDownBackground;
        var text = dark ? DarkMenuColors.Text : Drawing.SystemColors.ControlText;
        _delayPanel.BackColor = back;
        _delaySlider.BackColor = back;
        _delayUnit.ForeColor = text;
        // The number box gets its own input colors: a dark field with light text, or the system
        // window colors.
        _delayNumber.BackColor = dark ? DarkMenuColors.Input : Drawing.SystemColors.Window;
        _delayNumber.ForeColor = dark ? DarkMenuColors.Text : Drawing.SystemColors.WindowText;
    }
}

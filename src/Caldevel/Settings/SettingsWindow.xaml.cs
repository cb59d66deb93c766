/*
 * A settings window that loads the shared AppSettings into its controls and writes them back only
 * when Save is clicked; Cancel and closing discard every edit. The hotkeys, save folders and
 * uploader are held in fields until then, so an import, a reset or a new key changes nothing
 * outside the window until it is saved. To capture a hotkey, the app's keyboard hook is pointed at
 * OnHotkeyPressed, and StopListening ends that on key presses, deactivation, tab changes, save and
 * close. The update tab checks releases on its first visit, renders their notes, and can download
 * an installer and hand it to the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Capture;
using Caldevel.Editor;
using Caldevel.Infrastructure;
using Caldevel.Update;
using Caldevel.Upload;
using Microsoft.Win32;

namespace Caldevel.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The resting hint under the hotkey buttons while the hook works; StopListening puts it back
    /// after any prompt or refusal message.
    /// </summary>
    private const string HotkeyHintText =
        "caldevel vangt deze toetsen in alle programma's af; bij Print Screen opent het " +
        "Windows-knipprogramma dan niet óók.";

    /// <summary>
    /// Keys must match those of _hotkeys, _hotkeyButtons and the buttons' Tag values; the duplicate
    /// message in OnHotkeyPressed looks names up here, and a missing key would throw.
    /// </summary>
    private static readonly Dictionary<string, string> HotkeyNames = new()
    {
        ["Snip"] = "rechthoek knippen",
        ["Window"] = "venster knippen",
        ["Record"] = "screencast (MP4)",
        ["Gif"] = "screencast (GIF)",
        ["Clipboard"] = "bewerken vanaf klembord",
    };

    /// <summary>
    /// The live settings object; it is written only in Save_Click and then persisted through
    /// App.Instance.SaveSettings.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Working copy of the hotkey strings per action id, where an empty string means no hotkey; it
    /// is filled by LoadFrom, edited by capture and clearing, and copied to _settings on save.
    /// </summary>
    private readonly Dictionary<string, string> _hotkeys;
    private readonly Dictionary<string, Button> _hotkeyButtons;

    //  The capture action that is being redefined, or null.
    private string? _listeningFor;

    /// <summary>
    /// Null means no fixed folder, which ShowSaveFolder shows as asking each time; Browse and Clear
    /// change only these fields.
    /// </summary>
    private string? _snipFolder;
    private string? _videoFolder;
    /// <summary>
    /// Pending uploader; import replaces it, remove sets it to null, and Save stores whatever it
    /// holds then.
    /// </summary>
    private UploaderConfig? _uploader;

    //  The editor layout and its toolbar orders are defaults the user can go back to; the
    //  flag marks that choice until saving.
    private bool _resetEditor;

    //  Update check for the update tab. Checked once per opening of the window; the check
    //  button does it again.
    private bool _updateChecked;
    /// <summary>
    /// The release offered by the update button, set by ShowReleases and cleared at the start of
    /// every check; Update_Click does nothing while it is null.
    /// </summary>
    private ReleaseInfo? _update;
    /// <summary>
    /// Source of the check or download that runs now; a new check cancels the old one, and closing
    /// the window cancels whichever is current.
    /// </summary>
    private CancellationTokenSource? _updateCts;

    public SettingsWindow(AppSettings settings)
    {
        // The named controls used below exist only after this call.
        InitializeComponent();
        ThemeManager.Attach(this);
        _settings = settings;
        Title = "caldevel instellingen";
        // ScreenshotsFolder can be null, in which case a message is shown instead of a path.
        FolderText.Text = CaptureCoordinator.ScreenshotsFolder ?? "Map Schermafbeeldingen niet gevonden.";
        AutostartBox.IsChecked = ShellIntegration.IsAutostartEnabled();
        OpenWithBox.IsChecked = ShellIntegration.IsOpenWithRegistered();

        //  The snipping tool switch only applies while the clipboard is watched at all;
        //  the box greys out to say so.
        WatchClipboardBox.Checked += (_, _) => OnlySnippingToolBox.IsEnabled = true;
        WatchClipboardBox.Unchecked += (_, _) => OnlySnippingToolBox.IsEnabled = false;

        _uploader = settings.Uploader;
        ShowUploader();

        // Both dictionaries must exist before LoadFrom runs, because ShowHotkey reads the hotkey
        // text and writes into the button.
        _hotkeys = new Dictionary<string, string>();
        _hotkeyButtons = new Dictionary<string, Button>
        {
            ["Snip"] = SnipHotkeyButton,
            ["Window"] = WindowHotkeyButton,
            ["Record"] = RecordHotkeyButton,
            ["Gif"] = GifHotkeyButton,
            ["Clipboard"] = ClipboardHotkeyButton,
        };

        // Without an active hook the hint warns instead, and HotkeyButton_Click then refuses to
        // start listening, so this text stays.
        HotkeyHint.Text = App.Instance.HotkeyHook?.IsActive == true
            ? HotkeyHintText
            : "De toetsenbordhaak kon niet worden gestart; de sneltoetsen werken nu niet.";

        //  Leaving the window ends the "press a key" state, and closing it must not leave
        //  the hook calling back into a closed window.
        Deactivated += (_, _) => StopListening();
        // An app-wide event; it is removed again in Closed so the shared update state does not
        // keep a closed window alive or redraw its badge.
        App.Instance.Updates.AvailabilityChanged += OnUpdateAvailabilityChanged;
        Closed += (_, _) =>
        {
            StopListening();
            // Any awaited check or download ends with OperationCanceledException, which both
            // handlers treat as a silent stop.
            _updateCts?.Cancel();
            App.Instance.Updates.AvailabilityChanged -= OnUpdateAvailabilityChanged;
        };
        // Shows what the app already knows about updates before this window does a check of its
        // own.
        ShowUpdateBadge();
        CurrentVersionText.Text = $"Geïnstalleerde versie: {UpdateChecker.CurrentVersion}";

        // Runs last, after the hotkey buttons are mapped and the uploader is shown.
        LoadFrom(settings);
        // Caps the height at the work area, which excludes the taskbar, so the window does not
        // extend past the screen.
        MaxHeight = SystemParameters.WorkArea.Height;
    }

    /// <summary>
    /// Fills every control from the given settings: the live ones when opening, a fresh default
    /// object on reset. It does not touch _uploader or the autostart and open-with boxes, so a
    /// reset keeps those as they are.
    /// </summary>
    private void LoadFrom(AppSettings settings)
    {
        WatchClipboardBox.IsChecked = settings.WatchClipboard;
        OnlySnippingToolBox.IsChecked = settings.OnlyFromSnippingTool;
        // Set directly because Checked and Unchecked fire only when the value changes; loading a
        // state the box already has would otherwise leave the enabled state as it was.
        OnlySnippingToolBox.IsEnabled = settings.WatchClipboard;
        WatchFolderBox.IsChecked = settings.WatchScreenshotsFolder;
        ActionNotifyRadio.IsChecked = settings.Action == CaptureAction.Notify;
        ActionOpenRadio.IsChecked = settings.Action == CaptureAction.OpenEditor;
        ActionNothingRadio.IsChecked = settings.Action == CaptureAction.Nothing;

        StraightHighlightBox.IsChecked = settings.StraightHighlight;
        ColorModeLightRadio.IsChecked = settings.ColorMode == ColorMode.Light;
        ColorModeDarkRadio.IsChecked = settings.ColorMode == ColorMode.Dark;
        ColorModeSystemRadio.IsChecked = settings.ColorMode == ColorMode.System;
        LayoutSplitRadio.IsChecked = settings.EditorLayout == EditorLayout.Split;
        // Any layout other than Split checks the single radio, so exactly one of the two is
        // checked.
        LayoutSingleRadio.IsChecked = settings.EditorLayout != EditorLayout.Split;

        AutoUpdateCheckBox.IsChecked = settings.CheckForUpdates;

        MagnifierBox.IsChecked = settings.ShowMagnifier;

        _snipFolder = settings.SnipSaveFolder;
        _videoFolder = settings.VideoSaveFolder;
        ShowSaveFolders();
        SnipTemplateBox.Text = settings.SnipFileNameTemplate ?? string.Empty;
        VideoTemplateBox.Text = settings.VideoFileNameTemplate ?? string.Empty;
        ShowTemplatePreviews();
        SaveAndCopyRadio.IsChecked = settings.SaveButton == SaveButtonChoice.SaveAndCopy;
        // Likewise, every choice other than SaveAndCopy shows as save-only.
        SaveOnlyRadio.IsChecked = settings.SaveButton != SaveButtonChoice.SaveAndCopy;

        _hotkeys["Snip"] = settings.SnipHotkey;
        _hotkeys["Window"] = settings.WindowHotkey;
        _hotkeys["Record"] = settings.RecordHotkey;
        _hotkeys["Gif"] = settings.GifHotkey;
        _hotkeys["Clipboard"] = settings.ClipboardHotkey;
        // Redraws each button from the strings just loaded.
        foreach (var name in _hotkeys.Keys)
            ShowHotkey(name);

        SystemAudioBox.IsChecked = settings.RecordSystemAudio;
        MicrophoneBox.IsChecked = settings.RecordMicrophone;
        ShowCursorBox.IsChecked = settings.RecordShowCursor;
        HighlightClicksBox.IsChecked = settings.RecordHighlightClicks;

        // A stored rate outside the list is still offered: a RecordFps of 24 gives items 15, 30,
        // 60 and 24, with 24 selected.
        FillChoices(VideoFpsCombo, new[] { 15, 30, 60 }, settings.RecordFps,
            fps => $"{fps} beelden/s");
        FillChoices(GifFpsCombo, new[] { 5, 10, 15, 20, 25 }, settings.GifFps,
            fps => $"{fps} beelden/s");
        // Zero stands for keeping the original width, labelled as such.
        FillChoices(GifWidthCombo, new[] { 0, 1920, 1280, 960, 800, 640, 480 }, settings.GifMaxWidth,
            width => width == 0 ? "Originele breedte" : $"max. {width} px breed");
    }

    /// <summary>
    /// Only the controls and fields are reset; nothing reaches _settings until Save. Listening
    /// stops first, because a capture still in progress would otherwise write into the hotkeys
    /// LoadFrom just replaced. The flag makes Save also reset editor values this window does not
    /// show.
    /// </summary>
    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        StopListening();
        LoadFrom(new AppSettings());
        _resetEditor = true;
        ResetStatus.Visibility = Visibility.Visible;
    }

    private static void FillChoices(ComboBox combo, int[] values, int current, Func<int, string> label)
    {
        combo.Items.Clear();
        // A value not in the list is appended at the end, not sorted in, and the array passed in
        // is left unchanged.
        var candidates = values.Contains(current) ? values : values.Append(current).ToArray();
        foreach (var c in candidates)
        {
            var item = new ComboBoxItem { Content = label(c), Tag = c };
            combo.Items.Add(item);
            if (c == current)
                combo.SelectedItem = item;
        }
    }

    /// <summary>
    /// Reads the int Tag of the selected item; with nothing selected, or a Tag that is not an int,
    /// the caller's fallback is used, as Save does with 30, 10 and 800.
    /// </summary>
    private static int SelectedValue(ComboBox combo, int fallback) =>
        combo.SelectedItem is ComboBoxItem { Tag: int value } ? value : fallback;

    //  ------------------------------------------------------------
    //  Hotkeys
    //  ------------------------------------------------------------

    private void ShowHotkey(string id)
    {
        // Empty and unparsable strings both show as "(geen)".
        var text = HotkeyGesture.TryParse(_hotkeys[id], out var g) ? g.DisplayText : "(geen)";
        _hotkeyButtons[id].Content = text;
    }

    private void HotkeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs an active hook and a sender whose Tag is an action id; both the dictionaries are
        // indexed with it below.
        if (App.Instance.HotkeyHook is not { IsActive: true } hook
            || sender is not FrameworkElement { Tag: string id })
        {
            return;
        }

        // Ends any earlier capture first, so that button gets its text back and only one action
        // listens at a time.
        StopListening();
        _listeningFor = id;
        // The hook now hands key presses to OnHotkeyPressed until StopListening sets Capture back
        // to null.
        hook.Capture = OnHotkeyPressed;
        _hotkeyButtons[id].Content = "Druk op een toets...";
        HotkeyHint.Text = "Esc = annuleren  ·  Delete = geen sneltoets";
    }

    /// <summary>
    /// The checks run in order: unmodified Escape cancels, unmodified Backspace or Delete clears, a
    /// refused key or a duplicate keeps listening with a hint, and anything else is stored.
    /// Ctrl+Escape, for example, skips the first check and is judged like any other key.
    /// </summary>
    private void OnHotkeyPressed(HotkeyGesture pressed)
    {
        // Ignores a press that arrives after listening has ended.
        if (_listeningFor is not { } id)
            return;

        if (pressed is { Modifiers: ModifierKeys.None, Key: Key.Escape })
        {
            StopListening();
            return;
        }

        //  Backspace and Delete, unmodified, clear the hotkey.
        if (pressed.Modifiers == ModifierKeys.None
            && (pressed.Key == Key.Back || pressed.Key == Key.Delete))
        {
            // StopListening then redraws the button, which shows "(geen)" for the empty string.
            _hotkeys[id] = string.Empty;
            StopListening();
            return;
        }

        // Listening continues; only the hint changes, and the next press is judged again.
        if (!pressed.IsAllowed)
        {
            HotkeyHint.Text = pressed.DisplayText
                + " gebruik je om te typen. Kies Print Screen, Pause, een F-toets of een combinatie met Ctrl, Alt of Win.";
            return;
        }

        // Each other action's stored text is parsed and compared with the pressed gesture; empty
        // or unparsable entries never match, and the action's own entry is skipped so it can be
        // set to the same key again.
        foreach (var (other, text) in _hotkeys)
        {
            if (other == id)
                continue;
            if (HotkeyGesture.TryParse(text, out var otherGesture) && otherGesture == pressed)
            {
                HotkeyHint.Text = pressed.DisplayText + " is al de sneltoets voor "
                    + HotkeyNames[other] + "; kies een andere.";
                return;
            }
        }

        // Stored as text and parsed back by ShowHotkey and by the duplicate check, so ToString and
        // TryParse must round-trip.
        _hotkeys[id] = pressed.ToString();
        StopListening();
    }

    /// <summary>
    /// Returns at once when nothing is being captured, so Deactivated, Closed, tab changes, reset
    /// and save can all call it however often.
    /// </summary>
    private void StopListening()
    {
        if (_listeningFor is not { } id)
            return;

        _listeningFor = null;
        // The hook can be absent; the field and the button are still reset.
        if (App.Instance.HotkeyHook is { } hook)
            hook.Capture = null;
        ShowHotkey(id);
        HotkeyHint.Text = HotkeyHintText;
    }

    /// <summary>
    /// Listening stops first so a pending capture cannot write into this entry after it is cleared.
    /// </summary>
    private void ClearHotkey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
            return;

        StopListening();
        _hotkeys[id] = string.Empty;
        ShowHotkey(id);
    }

    //  ------------------------------------------------------------
    //  Save folders
    //  ------------------------------------------------------------

    private void ShowSaveFolders()
    {
        ShowSaveFolder(SnipFolderText, _snipFolder);
        ShowSaveFolder(VideoFolderText, _videoFolder);
    }

    private static void ShowSaveFolder(TextBlock text, string? folder)
    {
        // A null or empty folder shows as asking every time, in the subtle brush; the tooltip
        // carries the full path for long folders.
        text.Text = string.IsNullOrEmpty(folder) ? "Elke keer vragen" : folder;
        text.ToolTip = folder;
        // A resource reference rather than a fixed brush, so the colour follows a later theme
        // change.
        text.SetResourceReference(TextBlock.ForegroundProperty,
            string.IsNullOrEmpty(folder) ? "SubtleTextBrush" : "InkBrush");
    }

    private void Template_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        ShowTemplatePreviews();

    /// <summary>
    /// Runs on every keystroke in either template box as well as from LoadFrom, and rewrites the
    /// help text each time.
    /// </summary>
    private void ShowTemplatePreviews()
    {
        TemplateHelp.Text = "%J jaar, %M maand, %D dag, %V programmanaam van het venster, "
            + "%R6 zes willekeurige tekens, %N3 oplopend nummer met drie cijfers (001). "
            + "Met / maak je submappen. De extensie kiest caldevel zelf.";
        // The box goes through NullIfBlank, as Save does, so the preview shows what would be
        // stored: "  %J/x  " is previewed as "%J/x".
        SnipTemplatePreview.Text = "Voorbeeld: "
            + FileNameTemplate.Preview(
                NullIfBlank(SnipTemplateBox.Text), "Cursor", $"Knipsel {DateTime.Now:yyyy-MM-dd HHmmss}", ".png");
        VideoTemplatePreview.Text = "Voorbeeld: "
            + FileNameTemplate.Preview(
                NullIfBlank(VideoTemplateBox.Text), "Cursor", $"Screencast {DateTime.Now:yyyy-MM-dd HHmmss}", ".mp4");
    }

    /// <summary>
    /// Whitespace-only text becomes null; anything else is trimmed, so " %D " becomes "%D".
    /// </summary>
    private static string? NullIfBlank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private void BrowseSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        // A Tag of "Snip" selects the snip folder; any other sender edits the video folder, the
        // same rule as in ClearSaveFolder_Click.
        var forSnip = sender is FrameworkElement { Tag: "Snip" };
        var current = forSnip ? _snipFolder : _videoFolder;

        var dialog = new OpenFolderDialog
        {
            Title = forSnip ? "Map voor knipsels kiezen" : "Map voor screencasts kiezen",
            InitialDirectory = !string.IsNullOrEmpty(current) && Directory.Exists(current)
                ? current
                : Environment.GetFolderPath(forSnip ? Environment.SpecialFolder.MyPictures : Environment.SpecialFolder.MyVideos),
        };
        // Cancelling the dialog keeps the current folder.
        if (dialog.ShowDialog(this) != true)
            return;

        if (forSnip)
            _snipFolder = dialog.FolderName;
        else
            _videoFolder = dialog.FolderName;
        ShowSaveFolders();
    }

    private void ClearSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: "Snip" })
            _snipFolder = null;
        else
            _videoFolder = null;
        ShowSaveFolders();
    }

    //  ------------------------------------------------------------
    //  Zipline-uploader
    //  ------------------------------------------------------------

    private void ShowUploader()
    {
        // An uploader that is present but not configured counts as not set, which disables test
        // and remove.
        var configured = _uploader is { IsConfigured: true };
        UploaderText.Text = configured ? _uploader!.DisplayName : "Niet ingesteld";
        UploaderText.ToolTip = configured ? _uploader!.RequestUrl : null;
        UploaderText.SetResourceReference(TextBlock.ForegroundProperty,
            configured ? "InkBrush" : "SubtleTextBrush");
        TestUploaderButton.IsEnabled = configured;
        RemoveUploaderButton.IsEnabled = configured;
    }

    /// <summary>
    /// De uitkomst of het verloop onder de knop, met de link naar de upload als die er is;
    /// zonder tekst en link verdwijnt de regel.
    /// </summary>
    private void ShowUploaderStatus(string? message, string? url = null, string? suffix = null)
    {
        // Rebuilt on every call; the link and suffix runs are added only when a URL is given, so a
        // suffix without a URL is dropped.
        UploaderStatus.Inlines.Clear();
        UploaderStatus.Inlines.Add(new Run(message ?? string.Empty));

        if (url is not null)
        {
            var link = new Hyperlink(new Run(url))
            {
                ToolTip = "Openen in de browser",
            };
            link.Click += (_, _) => OpenUrl(url);
            UploaderStatus.Inlines.Add(link);
            UploaderStatus.Inlines.Add(new Run(suffix ?? string.Empty));
        }

        // Hidden only when there is neither text nor a link, which is how ShowUploaderStatus(null)
        // clears the line.
        UploaderStatus.Visibility = string.IsNullOrEmpty(message) && url is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            //  Geen browser beschikbaar; dan gebeurt er niets.
        }
    }

    /// <summary>
    /// _uploader is replaced only when the import succeeds; on an exception the previous uploader
    /// and its display stay.
    /// </summary>
    private void ImportUploader_Click(object sender, RoutedEventArgs e)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dialog = new OpenFileDialog
        {
            Title = "Zipline-uploader importeren",
            Filter = "Zipline-uploader (*.sxcu;*.sh)|*.sxcu;*.sh"
                + "|ShareX-uploader (*.sxcu)|*.sxcu"
                + "|Shell script (*.sh)|*.sh"
                + "|Alle bestanden (*.*)|*.*",
            InitialDirectory = profile is not null && Directory.Exists(Path.Combine(profile, "Downloads"))
                ? Path.Combine(profile, "Downloads")
                : string.Empty, //  De dialoog neemt dan zelf de laatst gekozen map.
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            _uploader = UploaderImporter.FromFile(dialog.FileName);
            ShowUploader();
            //  Pas bij het opslaan geldt hij.
            ShowUploaderStatus("Geïmporteerd: " + _uploader.Name + ". Klik op Opslaan om dit te bewaren.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Dit bestand kan niet worden gebruikt:\n" + dialog.FileName + "\n\n" + ex.Message,
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An async void handler, so every failure of the upload is caught here and shown in a message
    /// box.
    /// </summary>
    private async void TestUploader_Click(object sender, RoutedEventArgs e)
    {
        // A local copy, so a Remove click during the await does not change which uploader the test
        // uses.
        var uploader = _uploader;
        if (uploader is not { IsConfigured: true })
            return;

        TestUploaderButton.IsEnabled = false;
        ShowUploaderStatus("Testplaatje uploaden...");
        try
        {
            using var png = ImageExporter.EncodePng(CreateTestImage());
            var url = await ZiplineUploader.UploadAsync(
                uploader, png, "caldevel-test.png", "image/png", null);

            // The suffix saying the link was copied appears only when SetText reports success.
            var copied = ClipboardWriter.SetText(url);
            ShowUploaderStatus("Gelukt: ", url,
                copied ? " (gekopieerd)" : null);
        }
        catch (Exception ex)
        {
            // Hides the "uploading" line before the warning is shown.
            ShowUploaderStatus(null);
            MessageBox.Show(this, "De test-upload is mislukt.\n\n" + ex.Message,
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enabled only if an uploader is still configured, since it may have been removed
            // while the upload ran.
            TestUploaderButton.IsEnabled = _uploader is { IsConfigured: true };
        }
    }

    /// <summary>
    /// Een klein effen plaatje in de accentkleur, om de uploader mee te testen.
    /// </summary>
    private static BitmapSource CreateTestImage()
    {
        // The accent colour when the resource is a SolidColorBrush, otherwise SteelBlue.
        var accent = Application.Current.Resources["AccentBrush"] is SolidColorBrush brush
            ? brush.Color
            : System.Windows.Media.Colors.SteelBlue;

        const int size = 64;
        // Bgra32 takes four bytes per pixel in blue, green, red, alpha order: 64 × 64 × 4 = 16384
        // bytes, with a stride of 64 × 4 = 256 bytes per row and alpha 0xFF for opaque pixels.
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = accent.B;
            pixels[i + 1] = accent.G;
            pixels[i + 2] = accent.R;
            pixels[i + 3] = 0xFF;
        }

        return BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, stride: size * 4);
    }

    private void RemoveUploader_Click(object sender, RoutedEventArgs e)
    {
        // Only the pending value changes; the saved uploader stays until Save.
        _uploader = null;
        ShowUploader();
        ShowUploaderStatus(null);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        //  Editor layout and toolbars go back to their defaults, written into the same
        //  settings object the editor saves from.
        if (_resetEditor)
        {
            // A fresh AppSettings supplies the default values copied below.
            var defaults = new AppSettings();
            _settings.ToolStyles = defaults.ToolStyles;
            _settings.LastTool = defaults.LastTool;
            _settings.LastSaveFolder = defaults.LastSaveFolder;
            _settings.LastVideoFolder = defaults.LastVideoFolder;
            _settings.ToolbarPosition = defaults.ToolbarPosition;
            _settings.ToolbarLocked = defaults.ToolbarLocked;
            _settings.ToolbarOrder = defaults.ToolbarOrder;
            _settings.SplitToolbarOrder = defaults.SplitToolbarOrder;
            _settings.ToolbarHidden = defaults.ToolbarHidden;
        }

        _settings.Uploader = _uploader;
        _settings.SnipSaveFolder = _snipFolder;
        _settings.VideoSaveFolder = _videoFolder;
        _settings.SnipFileNameTemplate = NullIfBlank(SnipTemplateBox.Text);
        _settings.VideoFileNameTemplate = NullIfBlank(VideoTemplateBox.Text);
        _settings.SaveButton = SaveAndCopyRadio.IsChecked == true
            ? SaveButtonChoice.SaveAndCopy
            : SaveButtonChoice.SaveOnly;
        _settings.WatchClipboard = WatchClipboardBox.IsChecked == true;
        _settings.OnlyFromSnippingTool = OnlySnippingToolBox.IsChecked == true;
        _settings.WatchScreenshotsFolder = WatchFolderBox.IsChecked == true;
        // Notify is the fallback when neither the open nor the nothing radio is checked; Light
        // plays that role for the colour mode below.
        _settings.Action = ActionOpenRadio.IsChecked == true ? CaptureAction.OpenEditor
            : ActionNothingRadio.IsChecked == true ? CaptureAction.Nothing : CaptureAction.Notify;
        _settings.StraightHighlight = StraightHighlightBox.IsChecked == true;
        _settings.ColorMode = ColorModeDarkRadio.IsChecked == true ? ColorMode.Dark
            : ColorModeSystemRadio.IsChecked == true ? ColorMode.System : ColorMode.Light;
        _settings.EditorLayout = LayoutSplitRadio.IsChecked == true ? EditorLayout.Split : EditorLayout.Single;
        _settings.CheckForUpdates = AutoUpdateCheckBox.IsChecked == true;
        _settings.ShowMagnifier = MagnifierBox.IsChecked == true;
        // Ends a pending capture before the hotkeys are copied, so its button text is restored;
        // keys already stored in _hotkeys are kept.
        StopListening();
        _settings.SnipHotkey = _hotkeys["Snip"];
        _settings.WindowHotkey = _hotkeys["Window"];
        _settings.RecordHotkey = _hotkeys["Record"];
        _settings.GifHotkey = _hotkeys["Gif"];
        _settings.ClipboardHotkey = _hotkeys["Clipboard"];
        _settings.RecordSystemAudio = SystemAudioBox.IsChecked == true;
        _settings.RecordMicrophone = MicrophoneBox.IsChecked == true;
        _settings.RecordShowCursor = ShowCursorBox.IsChecked == true;
        _settings.RecordHighlightClicks = HighlightClicksBox.IsChecked == true;
        _settings.RecordFps = SelectedValue(VideoFpsCombo, 30);
        _settings.GifFps = SelectedValue(GifFpsCombo, 10);
        _settings.GifMaxWidth = SelectedValue(GifWidthCombo, 800);

        // A failure here only warns: the settings are still saved and the window still closes.
        try
        {
            ShellIntegration.SetAutostart(AutostartBox.IsChecked == true);

            var wantsOpenWith = OpenWithBox.IsChecked == true;
            // Registers or unregisters only when the current registry state differs from the box.
            if (wantsOpenWith && !ShellIntegration.IsOpenWithRegistered())
                ShellIntegration.RegisterOpenWith();
            else if (!wantsOpenWith && ShellIntegration.IsOpenWithRegistered())
                ShellIntegration.UnregisterOpenWith();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Windows-integratie kon niet worden bijgewerkt:\n\n" + ex.Message,
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The settings object was filled above, so the app persists those values.
        App.Instance.SaveSettings();
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    //  ------------------------------------------------------------
    //  Updates
    //  ------------------------------------------------------------

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        //  Only a change of tab counts, not the ComboBoxes inside the tabs, whose selection
        //  bubbles up here.
        if (e.OriginalSource is TabControl)
        {
            // Switching tabs ends any hotkey capture, like deactivating the window does.
            StopListening();

            // The first visit to the update tab checks once per window; the task is discarded
            // because CheckForUpdatesAsync handles its own update and cancel errors.
            if (UpdateTab.IsSelected && !_updateChecked)
                _ = CheckForUpdatesAsync();
        }
    }

    /// <summary>
    /// The button always checks again, cancelling a check that is still running.
    /// </summary>
    private void CheckUpdate_Click(object sender, RoutedEventArgs e) => _ = CheckForUpdatesAsync();

    /// <summary>
    /// ShowReleases reports to App.Instance.Updates, which can raise this event and so redraw the
    /// badge.
    /// </summary>
    private void OnUpdateAvailabilityChanged(object? sender, EventArgs e) => ShowUpdateBadge();

    private void ShowUpdateBadge() =>
        UpdateTabBadge.Visibility = App.Instance.Updates.IsUpdateAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Failures to open the page are swallowed by OpenUrl.
    /// </summary>
    private void ReleasePage_Click(object sender, RoutedEventArgs e) =>
        OpenUrl("https://git.example/team/caldevel/releases");

    private async Task CheckForUpdatesAsync()
    {
        _updateChecked = true;
        // The earlier check is cancelled; its finally sees that _updateCts is no longer its own
        // and leaves the button alone.
        _updateCts?.Cancel();
        var cts = new CancellationTokenSource();
        _updateCts = cts;

        // The previous offer is cleared and the button hidden until ShowReleases finds a new one.
        _update = null;
        UpdateButton.Visibility = Visibility.Collapsed;
        CheckUpdateButton.IsEnabled = false;
        UpdateStatus.Text = "Controleren op updates...";

        try
        {
            var releases = await UpdateChecker.GetReleasesAsync(cts.Token);
            ShowReleases(releases);
        }
        catch (UpdateException ex)
        {
            UpdateStatus.Text = ex.Message;
            ShowChangelog(Array.Empty<ReleaseInfo>(), "Geen changelog beschikbaar.");
        }
        catch (OperationCanceledException)
        {
            //  Het venster is dicht of er is opnieuw gecontroleerd; de nieuwe check van dit
            //  moment besluit over de knop.
        }
        finally
        {
            // Only the latest check clears the field and re-enables the button: if check A is
            // replaced by check B, A's finally finds B stored and keeps the button disabled until
            // B ends.
            if (ReferenceEquals(_updateCts, cts))
            {
                _updateCts = null;
                CheckUpdateButton.IsEnabled = true;
            }
            // Each run disposes only the source it created.
            cts.Dispose();
        }
    }

    private void ShowReleases(IReadOnlyList<ReleaseInfo> releases)
    {
        var current = UpdateChecker.CurrentVersion;
        // The filter keeps the order GetReleasesAsync returned, so newer[0] is the first newer
        // release in that order.
        var newer = releases.Where(r => r.Version > current).ToList();

        // Reported even when there is none, so a null tells the app that no update is available.
        App.Instance.Updates.Report(newer.FirstOrDefault());

        if (newer.Count == 0)
        {
            UpdateStatus.Text = releases.Count == 0
                ? "Er zijn nog geen releases gepubliceerd."
                : $"Je gebruikt de nieuwste versie ({current}).";

            //  De notities van de eigen versie, of anders die van de laatste release.
            var mine = releases.FirstOrDefault(r => r.Version == current) ?? releases.FirstOrDefault();
            // One release is shown: the installed one if listed, otherwise the first in the list;
            // with no releases at all the empty text appears.
            ShowChangelog(mine is null ? Array.Empty<ReleaseInfo>() : new[] { mine }, "Geen changelog beschikbaar.");
            return;
        }

        //  Een testversie kan zichzelf niet bijwerken; de gewone installer zou haar
        //  overschrijven. Dit is dus alleen een melding, en geen aanbod om op te drukken.
        if (AppIdentity.IsTest)
        {
            // A test build only gets a message and the changelog; _update stays null, so no update
            // button appears.
            UpdateStatus.Text = $"Versie {newer[0].Version} is beschikbaar. Deze testversie werkt zichzelf niet bij; "
                + "de installer zou de gewone caldevel overschrijven.";
            ShowChangelog(newer, null);
            return;
        }

        // The first newer release that has an installer: with 2.1 without an installer listed
        // before 2.0 with one, 2.0 is offered and named in the status.
        _update = newer.FirstOrDefault(r => r.InstallerUrl is not null);
        if (_update is not null)
        {
            UpdateStatus.Text = $"Versie {_update.Version} is beschikbaar.";
            UpdateButton.Content = $"Updaten naar {_update.Version}";
            UpdateButton.Visibility = Visibility.Visible;
        }
        else
        {
            // None of the newer releases has an installer, so only the message is shown.
            UpdateStatus.Text = $"Versie {newer[0].Version} is beschikbaar, maar zonder installer. Download die via de releasepagina.";
        }

        ShowChangelog(newer, null);
    }

    /// <summary>
    /// Het overzicht: per release in <paramref name="releases"/> een kop, de releasedatum en
    /// de omschrijving; zonder releases de tekst <paramref name="emptyText"/>.
    /// </summary>
    private void ShowChangelog(IReadOnlyList<ReleaseInfo> releases, string? emptyText)
    {
        // A new document is built on every call and replaces the one in the viewer.
        var document = MarkdownRenderer.CreateDocument();
        var culture = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
        var repository = new Uri("https://git.example/team/caldevel/");

        foreach (var release in releases)
        {
            // The first heading has no top margin; later ones get 14, decided by whether the
            // document already has blocks.
            var banner = MarkdownRenderer.Heading($"Versie {release.Version}",
                17, new Thickness(0, document.Blocks.Count == 0 ? 0 : 14, 0, 0));
            document.Blocks.Add(banner);

            //  De datum staat altijd in het Nederlands, los van de taal van Windows.
            if (release.Date is { } date)
            {
                // The date is converted to local time and formatted with nl-NL, so the month name
                // is always Dutch.
                document.Blocks.Add(new Paragraph(new Run(date.ToLocalTime().ToString("d MMMM yyyy", culture)))
                {
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["SubtleTextBrush"],
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                });
            }

            // A blank or whitespace-only body shows a placeholder line instead of rendered text.
            if (string.IsNullOrWhiteSpace(release.Body))
            {
                document.Blocks.Add(new Paragraph(new Run("Geen beschrijving."))
                {
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["SubtleTextBrush"],
                });
            }
            else
            {
                // The body is rendered as Markdown into the same document, with the repository
                // base URI passed along.
                MarkdownRenderer.Append(document, release.Body, repository);
            }
        }

        // With no releases and a null emptyText the document stays empty; ShowReleases passes null
        // only with a non-empty list.
        if (releases.Count == 0 && emptyText is not null)
        {
            document.Blocks.Add(new Paragraph(new Run(emptyText))
            {
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["SubtleTextBrush"],
            });
        }

        ChangelogViewer.Document = document;
    }

    /// <summary>
    /// Asks for confirmation, downloads with progress, and starts the installer through the app
    /// only if the download succeeded; cancelling or a failed download returns with the button
    /// usable again.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_update is not { } release)
            return;

        //  De installer zet caldevel per gebruiker in LocalAppData\Programs\Caldevel; draait deze
        //  kopie ergens anders vandaan, dan wordt dat erbij gemeld.
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Caldevel");
        // ProcessPath can be null; that counts as not running from the install folder.
        var exe = Environment.ProcessPath;
        // Folders are compared case-insensitively, as Windows paths are.
        var runsFromInstallDir = exe is not null
            && string.Equals(Path.GetDirectoryName(exe), installDir, StringComparison.OrdinalIgnoreCase);

        var notice = $"caldevel wordt afgesloten, bijgewerkt naar versie {release.Version} en daarna opnieuw gestart. "
            + "Open editors en screencasts worden eerst gesloten.";
        if (!runsFromInstallDir)
            notice += "\n\nDeze caldevel is niet via de installer gestart; de nieuwe versie wordt geïnstalleerd in "
                + installDir + ".";

        // Any answer other than OK abandons the update.
        if (MessageBox.Show(this, notice, "caldevel bijwerken",
                MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        //  Sluiten van het venster breekt de download af.
        var cts = new CancellationTokenSource();
        // Stored so that closing the window cancels the download through the Closed handler.
        _updateCts = cts;

        UpdateButton.IsEnabled = false;
        CheckUpdateButton.IsEnabled = false;
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        UpdateStatus.Text = $"Versie {release.Version} downloaden...";

        string installer;
        try
        {
            // Progress created on the UI thread posts its callbacks back to it, so the bar can be
            // set directly.
            var progress = new Progress<double>(p => DownloadProgress.Value = p);
            installer = await UpdateInstaller.DownloadAsync(release, progress, cts.Token);
        }
        catch (OperationCanceledException)
        {
            //  Het venster is gesloten; de download is afgebroken.
            return;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
        {
            // The status goes back to the offer, so the user can try again.
            UpdateStatus.Text = $"Versie {release.Version} is beschikbaar.";
            MessageBox.Show(this, "De update kon niet worden gedownload.\n\n" + ex.Message,
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally
        {
            // Clears the field only if no later check has replaced it.
            if (ReferenceEquals(_updateCts, cts))
                _updateCts = null;
            cts.Dispose();
            // Controls are reset only while the window is still loaded, not after it has closed.
            if (IsLoaded)
            {
                DownloadProgress.Visibility = Visibility.Collapsed;
                UpdateButton.IsEnabled = true;
                CheckUpdateButton.IsEnabled = true;
            }
        }

        // Reached only after a successful download; the app receives the installer path that
        // DownloadAsync returned.
        UpdateStatus.Text = "Installer starten...";
        App.Instance.InstallUpdate(installer);
    }
}

/*
 * Shows a recorded screencast in a media player and lets the user pick a trim range on a custom
 * track. It then exports that range as MP4 or GIF to a file, to the clipboard or to an upload. The
 * trim state (_duration, _start, _end) is set when the media opens or fails to open, changed by
 * dragging or by the set-start and set-end buttons, and read by every export. UpdateTrim redraws
 * the track and then calls UpdatePlayhead and UpdateInfo. Exports run through ExportAsync, and
 * IsBusy holds while a token source sits in _export. On close the recording at _path is deleted,
 * retrying while the player still holds it.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Threading;
using Caldevel.Editor;
using Caldevel.History;
using Caldevel.Infrastructure;
using Caldevel.Settings;
using Caldevel.Upload;
using Microsoft.Win32;

namespace Caldevel.Recording;

/// <summary>
/// De venster met de opname van een screencast: bekijken, inkorten, opslaan of kopiëren.
/// </summary>
public partial class ScreencastWindow : Window
{
    /// <summary>
    /// Both trim clamps keep the selection at least this long; with _end at 5 s the start handle
    /// stops at 4.8 s.
    /// </summary>
    private static readonly TimeSpan MinimumLength = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// If the saved frame rate is not in this list, the constructor adds it in sorted order, so a
    /// saved 12 gives 5, 10, 12, 15, 20, 25.
    /// </summary>
    private static readonly int[] FpsChoices = [5, 10, 15, 20, 25];

    /// <summary>
    /// Zero means the original width. A saved width outside the list is inserted in descending
    /// order with 0 kept first, so 1024 gives 0, 1920, 1280, 1024, 960 and so on.
    /// </summary>
    private static readonly int[] WidthChoices = [0, 1920, 1280, 960, 800, 640, 480];

    /// <summary>
    /// The recording being previewed and exported; OnClosed deletes it.
    /// </summary>
    private readonly string _path;
    private readonly AppSettings _settings;
    /// <summary>
    /// Passed to the file name template; null falls back to "Screencast".
    /// </summary>
    private readonly string? _windowName;
    private readonly DispatcherTimer _playTimer = new()
    {
        // Kort genoeg om de afspeelkop vloeiend te laten lopen.
        Interval = TimeSpan.FromMilliseconds(40),
    };

    /// <summary>
    /// Zero when neither the player nor the frame reader gives a length; trimming and track clicks
    /// are then disabled.
    /// </summary>
    private TimeSpan _duration;
    /// <summary>
    /// Start and end of the selection, kept within zero and _duration by the clamps in ApplyDrag
    /// and the set buttons.
    /// </summary>
    private TimeSpan _start;
    private TimeSpan _end;
    /// <summary>
    /// Mirrors whether _playTimer runs; only SetPlaying changes it.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// True only after MediaOpened; playback and the reads of Player.Position and the natural video
    /// size depend on it.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// What the current mouse drag moves; None when no button is held on the track.
    /// </summary>
    private DragTarget _drag;
    /// <summary>
    /// Cancels the running export or upload; null when idle, which is what IsBusy tests.
    /// </summary>
    private CancellationTokenSource? _export;

    /// <summary>
    /// Of de screencast ergens is bewaard (opgeslagen, gekopieerd of geüpload). Bij sluiten zonder
    /// bewaren volgt een waarschuwing.
    /// </summary>
    private bool _kept;

    /// <summary>
    /// Het bestand of de link van het laatst bewaarde item, voor de knop 'openen'.
    /// </summary>
    private string? _lastSaved;

    internal ScreencastWindow(
        string path,
        AppSettings settings,
        ScreencastFormat? format = null,
        string? windowName = null)
    {
        InitializeComponent();
        ThemeManager.Attach(this);

        _path = path;
        _settings = settings;
        _windowName = windowName;

        // The collection expression builds a new array when the saved value has to be merged in.
        foreach (var fps in FpsChoices.Contains(settings.GifFps) ? FpsChoices : [..FpsChoices.Append(settings.GifFps).Order()])
        {
            AddChoice(FpsCombo, fps.ToString(CultureInfo.CurrentCulture), fps, fps == settings.GifFps);
        }

        foreach (var width in WidthChoices.Contains(settings.GifMaxWidth) ? WidthChoices : [..WidthChoices.Append(settings.GifMaxWidth).OrderByDescending(w => w == 0 ? int.MaxValue : w)])
        {
            AddChoice(WidthCombo, width == 0 ? "Origineel" : $"{width} px", width, width == settings.GifMaxWidth);
        }

        // Changing frame rate or width refreshes the info line, which shows the scaled GIF size.
        FpsCombo.SelectionChanged += (_, _) => UpdateInfo();
        WidthCombo.SelectionChanged += (_, _) => UpdateInfo();
        // The combos are filled first so that UpdateInfo, called from SetFormat, sees their
        // selections.
        SetFormat(format ?? settings.LastScreencastFormat);

        _playTimer.Tick += (_, _) => OnPlayTick();
        Player.Source = new Uri(path);
        // Laadt de media; bij het openen pauzeert het voorbeeld meteen.
        Player.Play();
    }

    /// <summary>
    /// The Tag carries the int value that GifFps and GifWidth read back.
    /// </summary>
    private static void AddChoice(ComboBox combo, string text, int value, bool selected)
    {
        var item = new ComboBoxItem { Content = text, Tag = value };
        combo.Items.Add(item);
        if (selected)
        {
            combo.SelectedItem = item;
        }
    }

    private ScreencastFormat Format =>
        GifToggle.IsChecked == true ? ScreencastFormat.Gif : ScreencastFormat.Mp4;

    /// <summary>
    /// Falls back to 10 fps when nothing is selected.
    /// </summary>
    private int GifFps =>
        FpsCombo.SelectedItem is ComboBoxItem { Tag: int fps } ? fps : 10;

    /// <summary>
    /// Falls back to 800 px when nothing is selected.
    /// </summary>
    private int GifWidth =>
        WidthCombo.SelectedItem is ComboBoxItem { Tag: int width } ? width : 800;

    private bool IsBusy => _export is not null;

    /// <summary>
    /// Pauses right away because the constructor called Play only to load the media. The selection
    /// is reset to the whole recording.
    /// </summary>
    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        Player.Pause();
        _duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;
        _start = TimeSpan.Zero;
        _end = _duration;
        _loaded = true;
        Player.Position = TimeSpan.Zero;
        PlayerMessage.Visibility = Visibility.Collapsed;
        UpdateTrim();
        UpdateInfo();
    }

    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // Het voorbeeld kan mislopen terwijl de screencast prima bruikbaar is.
        //
        // De duur komt dan uit het bestand zelf.
        PlayerMessage.Text = "Het voorbeeld kan niet worden afgespeeld (" + e.ErrorException.Message + ").\nOpslaan werkt wel; inkorten is dan niet mogelijk.";
        PlayerMessage.Visibility = Visibility.Visible;
        _loaded = false;

        // The reader is disposed at the end of the method; when it cannot be opened the duration
        // stays zero.
        using var reader = TryOpenReader();
        _duration = reader?.Duration ?? TimeSpan.Zero;
        _start = TimeSpan.Zero;
        _end = _duration;
        UpdateTrim();
        UpdateInfo();
    }

    private VideoFrameReader? TryOpenReader()
    {
        try
        {
            return new VideoFrameReader(_path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        SetPlaying(false);
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        TogglePlay();
    }

    private void Video_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        TogglePlay();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // Spatie speelt af of pauzeert; maar niet wanneer een keuzelijst de focus heeft.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not ComboBox)
        {
            TogglePlay();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Does nothing until the media has loaded.
    /// </summary>
    private void TogglePlay()
    {
        if (!_loaded)
        {
            return;
        }

        if (_playing)
        {
            SetPlaying(false);
            return;
        }

        // Aan het einde opnieuw afspelen kan niet; begin dan bij het begin van de selectie.
        var position = Player.Position;
        // A 50 ms margin counts as at the end: with the selection ending at 4.0 s, a position of
        // 3.96 s restarts at _start.
        if (position < _start || position >= _end - TimeSpan.FromMilliseconds(50))
        {
            Player.Position = _start;
        }

        SetPlaying(true);
    }

    /// <summary>
    /// The timer runs only while playing, so OnPlayTick never fires while paused.
    /// </summary>
    private void SetPlaying(bool playing)
    {
        _playing = playing;
        if (playing)
        {
            Player.Play();
            _playTimer.Start();
        }
        else
        {
            Player.Pause();
            _playTimer.Stop();
        }

        PlayIcon.Text = playing ? "\uE769" : "\uE768";
        UpdatePlayhead();
    }

    /// <summary>
    /// Stops at the selection end even though the media would keep going, and snaps the position to
    /// _end so the playhead lands exactly on it.
    /// </summary>
    private void OnPlayTick()
    {
        if (Player.Position >= _end)
        {
            SetPlaying(false);
            Player.Position = _end;
        }

        UpdatePlayhead();
    }

    /// <summary>
    /// Clamps to the whole recording, not to the selection, so the playhead can sit outside the
    /// trim.
    /// </summary>
    private void Seek(TimeSpan time)
    {
        Player.Position = Clamp(time, TimeSpan.Zero, _duration);
        UpdatePlayhead();
    }

    private double HandleWidth => StartHandle.Width;

    /// <summary>
    /// Pixel width between the two handles, at least 1 so ToTime never divides by zero.
    /// </summary>
    private double TrackWidth => Math.Max(1, TrimArea.ActualWidth - 2 * HandleWidth);

    /// <summary>
    /// With an area 420 px wide and 10 px handles the track is 400 px; in an 8 s recording, 2 s
    /// maps to 10 + 100 = 110.
    /// </summary>
    private double ToX(TimeSpan time) =>
        HandleWidth + (_duration.Ticks == 0 ? 0 : TrackWidth * time.Ticks / _duration.Ticks);

    /// <summary>
    /// Inverse of ToX, with the fraction clamped to 0–1: x = 110 gives 100 / 400 = 0.25 of 8 s,
    /// which is 2 s.
    /// </summary>
    private TimeSpan ToTime(double x)
    {
        return _duration.Ticks == 0
            ? TimeSpan.Zero
            : TimeSpan.FromTicks((long)(Math.Clamp((x - HandleWidth) / TrackWidth, 0, 1) * _duration.Ticks));
    }

    private void TrimArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTrim();
    }

    /// <summary>
    /// Ignored without a known duration and during an export so the selection cannot change under
    /// it.
    /// </summary>
    private void TrimArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_duration == TimeSpan.Zero || IsBusy)
        {
            return;
        }

        var x = e.GetPosition(TrimArea).X;
        // The handles sit outside the selection: the start handle to the left of startX, the end
        // handle to the right of endX. These are their centres.
        var startX = ToX(_start) - HandleWidth / 2;
        var endX = ToX(_end) + HandleWidth / 2;

        // A click within one handle width of a centre grabs that handle, the start handle first
        // when both are near. Any other click moves the playhead.
        _drag = Math.Abs(x - startX) <= HandleWidth ? DragTarget.Start
            : Math.Abs(x - endX) <= HandleWidth ? DragTarget.End
            : DragTarget.Playhead;

        // Afspelen pauzeert zodra je de selectie bijregelt.
        if (_drag != DragTarget.Playhead)
        {
            SetPlaying(false);
        }

        // Capturing the mouse keeps the drag going when the pointer leaves the track.
        TrimArea.CaptureMouse();
        ApplyDrag(x);
        e.Handled = true;
    }

    private void TrimArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drag != DragTarget.None)
        {
            ApplyDrag(e.GetPosition(TrimArea).X);
        }
    }

    private void TrimArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _drag = DragTarget.None;
        TrimArea.ReleaseMouseCapture();
    }

    /// <summary>
    /// The half-handle offset turns the handle centre under the cursor back into the selection edge
    /// it marks.
    /// </summary>
    private void ApplyDrag(double x)
    {
        switch (_drag)
        {
            case DragTarget.Start:
                _start = Clamp(ToTime(x + HandleWidth / 2), TimeSpan.Zero, _end - MinimumLength);
                // Seeking to the moved edge shows the frame at the cut.
                Seek(_start); // Veegt het voorbeeld zoals de knip eruitziet.
                break;
            case DragTarget.End:
                _end = Clamp(ToTime(x - HandleWidth / 2), _start + MinimumLength, _duration);
                Seek(_end);
                break;
            case DragTarget.Playhead:
                Seek(ToTime(x));
                break;
        }

        UpdateTrim();
    }

    /// <summary>
    /// Uses the current player position, clamped so the minimum length still fits before _end.
    /// </summary>
    private void SetStart_Click(object sender, RoutedEventArgs e)
    {
        _start = Clamp(Player.Position, TimeSpan.Zero, _end - MinimumLength);
        UpdateTrim();
    }

    private void SetEnd_Click(object sender, RoutedEventArgs e)
    {
        _end = Clamp(Player.Position, _start + MinimumLength, _duration);
        UpdateTrim();
    }

    /// <summary>
    /// When the range is empty the minimum wins: min 0.2 s and max 0.1 s give 0.2 s.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        return max < min ? min : value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// Called again on resize because every x position depends on the track's actual width.
    /// </summary>
    private void UpdateTrim()
    {
        TrackBorder.Width = Math.Max(0, TrimArea.ActualWidth);
        TrackBorder.Height = TrimArea.ActualHeight;

        var startX = ToX(_start);
        var endX = ToX(_end);
        Canvas.SetLeft(StartHandle, startX - HandleWidth);
        Canvas.SetLeft(EndHandle, endX);
        Canvas.SetLeft(SelectionBorder, startX);
        SelectionBorder.Width = Math.Max(0, endX - startX);

        SelectionText.Text = $"Selectie {FormatTime(_start)} – {FormatTime(_end)}  ·  {(_end - _start).TotalSeconds:0.0} s";

        UpdatePlayhead();
        UpdateInfo();
    }

    private void UpdatePlayhead()
    {
        // Before loading, the playhead rests at zero.
        var position = _loaded ? Player.Position : TimeSpan.Zero;
        Canvas.SetLeft(Playhead, ToX(position) - Playhead.Width / 2);
        PositionText.Text = $"{FormatTime(position)} / {FormatTime(_duration)}";
    }

    /// <summary>
    /// 75.34 s gives "1:15.3"; an hour or more adds the hours field. The invariant culture keeps
    /// the separators fixed.
    /// </summary>
    private static string FormatTime(TimeSpan time)
    {
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss\.f", CultureInfo.InvariantCulture)
            : time.ToString(@"m\:ss\.f", CultureInfo.InvariantCulture);
    }

    private void Format_Click(object sender, RoutedEventArgs e)
    {
        SetFormat(sender == GifToggle ? ScreencastFormat.Gif : ScreencastFormat.Mp4);
    }

    /// <summary>
    /// The two toggles behave as a pair, and the GIF options show only for GIF.
    /// </summary>
    private void SetFormat(ScreencastFormat format)
    {
        Mp4Toggle.IsChecked = format == ScreencastFormat.Mp4;
        GifToggle.IsChecked = format == ScreencastFormat.Gif;
        GifOptions.Visibility = format == ScreencastFormat.Gif ? Visibility.Visible : Visibility.Collapsed;

        // Zonder vaste opslagmap volgt een dialoog; dat laten de puntjes in het label zien.
        var saveAndCopy = _settings.SaveButton == SaveButtonChoice.SaveAndCopy;
        var ellipsis = string.IsNullOrEmpty(_settings.VideoSaveFolder) ? "..." : string.Empty;
        var formatText = format == ScreencastFormat.Gif ? "GIF" : "MP4";
        var saveText = saveAndCopy ? "Opslaan en kopiëren als " : "Opslaan als ";
        SaveText.Text = saveText + formatText + ellipsis;
        SaveButton.ToolTip = saveAndCopy
            ? "Slaat op en kopieert het bestand naar het klembord. Shift+klik = altijd vragen waar je opslaat."
            : "Shift+klik = altijd vragen waar je opslaat";

        // Shown only when an uploader is configured in the settings.
        UploadButton.Visibility = _settings.Uploader?.IsConfigured == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        UpdateInfo();
    }

    /// <summary>
    /// Re-applies the format on every activation so the labels and the upload button follow the
    /// current settings.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        SetFormat(Format);
    }

    /// <summary>
    /// Size and audio come from the player, so both stay empty when the preview could not load.
    /// </summary>
    private void UpdateInfo()
    {
        var width = _loaded ? Player.NaturalVideoWidth : 0;
        var height = _loaded ? Player.NaturalVideoHeight : 0;

        var size = width > 0 ? $"{width} × {height} px" : string.Empty;

        if (Format == ScreencastFormat.Gif)
        {
            var outputWidth = GifWidth;
            // The GIF size is scaled only when shrinking: 1920 × 1080 at 800 px becomes 800 × 450,
            // and a wider setting keeps the source size.
            if (width > 0 && outputWidth > 0 && outputWidth < width)
            {
                size = $"{outputWidth} × {(int)Math.Round(height * outputWidth / (double)width)} px";
            }

            var length = _end - _start;
            // Selections over 30 s get a warning to use MP4 instead.
            var sizeWarning = length.TotalSeconds > 30 ? "  ·  lange GIF's worden groot; overweeg MP4" : string.Empty;
            InfoText.Text = size + "  ·  GIF bevat geen geluid" + sizeWarning;
        }
        else
        {
            var audio = _loaded ? Player.HasAudio ? "met geluid" : "zonder geluid" : string.Empty;
            // Empty parts are left out so no stray separator appears.
            InfoText.Text = string.Join("  ·  ", new[] { size, audio }.Where(s => s.Length > 0));
        }
    }

    private string Extension => Format == ScreencastFormat.Gif ? ".gif" : ".mp4";

    /// <summary>
    /// Built from the current time on each read, so two reads a second apart differ.
    /// </summary>
    private static string DefaultName => $"Screencast {DateTime.Now:yyyy-MM-dd HHmmss}";

    private string DefaultFileName => DefaultName + Extension;

    private static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        "caldevel");

    /// <summary>
    /// Shift skips the fixed target and always opens the dialog. The fixed target is also null when
    /// no save folder is set or the template fails.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        SetPlaying(false);

        var fixedTarget = (Keyboard.Modifiers & ModifierKeys.Shift) == 0 ? FixedTarget() : null;
        var target = fixedTarget ?? AskTarget();
        if (target is null)
        {
            return;
        }

        // Alleen onthouden wanneer je het zelf hebt gekozen; anders staat er altijd dezelfde map als
        // 'laatst gekozen' in de dialoog.
        if (fixedTarget is null)
        {
            _settings.LastVideoFolder = Path.GetDirectoryName(target);
        }

        if (!await ExportAsync(target))
        {
            return;
        }

        _kept = true;
        RememberChoices();
        AddToHistory(file: target, url: null, exported: target);

        var saveAndCopyChoice = _settings.SaveButton == SaveButtonChoice.SaveAndCopy;
        // Counts as copied when copying isn't requested, so the warning below only appears after a
        // real clipboard failure.
        var copied = !saveAndCopyChoice || ClipboardWriter.SetFile(target);
        App.Instance.ShowBalloon(saveAndCopyChoice && copied ? "Screencast opgeslagen en gekopieerd" : "Screencast opgeslagen", target);

        if (!copied)
        {
            MessageBox.Show(
                this,
                "Het bestand is opgeslagen, maar kopiëren naar het klembord is mislukt. Het klembord is bezet.",
                "caldevel",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // The window closes after a successful save, also when only the copy failed.
        Close();
    }

    private string? FixedTarget()
    {
        var folder = _settings.VideoSaveFolder;
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }

        // Een verkeerd sjabloon of een map die niet kan worden gemaakt valt terug op de dialoog.
        try
        {
            // The window name stands in for the template's window part; DefaultName and Extension
            // complete the name.
            return FileNameTemplate.Resolve(folder, _settings.VideoFileNameTemplate, _windowName ?? "Screencast", DefaultName, Extension);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"De opslagmap uit de instellingen is niet bruikbaar:\n{folder}\n\n{ex.Message}\n\nKies zelf waar je de screencast opslaat.",
                "caldevel",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }
    }

    private string? AskTarget()
    {
        // Uses the last chosen folder if it still exists, otherwise the default videos subfolder,
        // which is created so the dialog can open in it.
        var folder = _settings.LastVideoFolder is { } last && Directory.Exists(last)
            ? last
            : DefaultFolder;
        Directory.CreateDirectory(folder);

        var isGif = Format == ScreencastFormat.Gif;
        var dialog = new SaveFileDialog
        {
            Title = "Screencast opslaan",
            Filter = isGif ? "GIF-animatie (*.gif)|*.gif" : "MP4-video (*.mp4)|*.mp4",
            FileName = FileNameTemplate.SuggestedName(_settings.VideoFileNameTemplate, _windowName ?? "Screencast", DefaultName) + Extension,
            InitialDirectory = folder,
            AddExtension = true,
        };

        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        SetPlaying(false);

        // A fresh eight-character subfolder per copy keeps the plain default file name without
        // colliding with earlier copies still on the clipboard.
        var folder = Path.Combine(RecordingSession.TempFolder, "Kopieën", Guid.NewGuid().ToString("N")[..8]);
        var target = Path.Combine(folder, DefaultFileName);
        if (!await ExportAsync(target))
        {
            return;
        }

        if (!ClipboardWriter.SetFile(target))
        {
            MessageBox.Show(this, "Kopiëren is mislukt: het klembord is bezet. Probeer het opnieuw.", "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Marked as kept only after the clipboard accepted the file; the window stays open and
        // offers to open the folder.
        _kept = true;
        RememberChoices();

        SavedRun.Text = Path.GetFileName(target) + " staat op het klembord; plak het waar je wilt.  ";
        OpenRun.Text = "Map openen";
        _lastSaved = target;
        SavedText.Visibility = Visibility.Visible;
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // The pattern match both checks the uploader and binds its configuration.
        if (IsBusy || _settings.Uploader is not { IsConfigured: true } config) return;
        SetPlaying(false);

        var folder = Path.Combine(RecordingSession.TempFolder, "Uploads", Guid.NewGuid().ToString("N")[..8]);
        var target = Path.Combine(folder, DefaultFileName);

        // ExportAsync creates and clears its own token source, so a second one is made below for
        // the upload phase; cancelling and closing still work while uploading.
        if (!await ExportAsync(target))
        {
            return;
        }

        _export = new CancellationTokenSource();
        SetBusy(true);
        // Progress reports in the range 0–1 are scaled to percent; Progress<T> posts them back to
        // the UI thread it was created on.
        var progress = new Progress<double>(value => Progress.Value = value * 100);

        try
        {
            var contentType = Format == ScreencastFormat.Gif ? "image/gif" : "video/mp4";
            string url;
            await using (var stream = File.OpenRead(target))
            {
                url = await ZiplineUploader.UploadAsync(
                    config,
                    stream,
                    Path.GetFileName(target),
                    contentType,
                    progress,
                    _export.Token);
            }

            _kept = true;
            RememberChoices();
            AddToHistory(file: null, url: url, exported: target);

            // The link is shown even when the clipboard is busy.
            var copied = ClipboardWriter.SetText(url);
            SavedRun.Text = copied
                ? "Geüpload; de link staat op het klembord: " + url + "  "
                : "Geüpload: " + url + "  ";
            OpenRun.Text = "Link openen";
            _lastSaved = url;
            SavedText.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            // Bewust geannuleerd.
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Uploaden is mislukt.\n\n" + ex.Message, "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _export.Dispose();
            _export = null;
            SetBusy(false);

            // De export is alleen voor de upload bedoeld.
            try { Directory.Delete(folder, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Neemt de geëxporteerde screencast op in de geschiedenis, opgeslagen of geüpload.
    /// </summary>
    private void AddToHistory(string? file, string? url, string exported)
    {
        var isGif = Format == ScreencastFormat.Gif;
        HistoryStore.Add(
            isGif ? HistoryKind.Gif : HistoryKind.Mp4,
            filePath: file,
            url: url,
            preview: isGif ? HistoryStore.PreviewOf(exported) : null);
    }

    /// <summary>
    /// Onthoudt de gekozen instellingen alleen bij een geslaagde bewaaractie, zodat een vergissing of
    /// geannuleerde exportpoging ze niet verandert.
    /// </summary>
    private void RememberChoices()
    {
        _settings.LastScreencastFormat = Format;
        _settings.GifFps = GifFps;
        _settings.GifMaxWidth = GifWidth;
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Exporteert de selectie naar <paramref name="target"/>; <c>false</c> bij een mislukking, al
    /// getoond.
    /// </summary>
    private async Task<bool> ExportAsync(string target)
    {
        _export = new CancellationTokenSource();
        SetBusy(true);
        var progress = new Progress<double>(value => Progress.Value = value * 100);

        try
        {
            if (Format == ScreencastFormat.Gif)
            {
                await GifExporter.ExportAsync(_path, target, _start, _end, GifFps, GifWidth, progress, _export.Token);
            }
            else
            {
                await VideoExporter.TrimMp4Async(_path, target, _start, _end, _duration, progress, _export.Token);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Opslaan is mislukt.\n\n" + ex.Message, "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            // Clearing _export here ends IsBusy, which re-enables saving and lets the window
            // close.
            _export.Dispose();
            _export = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// The progress bar is reset both when work starts and when it ends.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BusyPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.Value = 0;

        SaveButton.IsEnabled = !busy;
        CopyButton.IsEnabled = !busy;
        UploadButton.IsEnabled = !busy;
        Mp4Toggle.IsEnabled = !busy;
        GifToggle.IsEnabled = !busy;
        GifOptions.IsEnabled = !busy;

        Cursor = busy ? Cursors.AppStarting : null;
    }

    private void CancelExport_Click(object sender, RoutedEventArgs e)
    {
        _export?.Cancel();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_lastSaved is null)
        {
            return;
        }

        try
        {
            // http and https links open in the browser; anything else is treated as a file and
            // selected in Explorer.
            if (Uri.TryCreate(_lastSaved, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", StringComparison.Ordinal))
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_lastSaved}\"") { UseShellExecute = true });
            }
        }
        catch (Exception)
        {
            // De map is er niet meer.
        }
    }

    /// <summary>
    /// While busy, closing only cancels the work; the user closes again once it has stopped.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        if (IsBusy)
        {
            _export?.Cancel();
            e.Cancel = true;
            return;
        }

        // Closing without a kept copy asks first, with No as the default answer.
        if (!_kept)
        {
            var result = MessageBox.Show(
                this,
                "Deze opname is nog niet opgeslagen of gekopieerd. Weggooien?",
                "caldevel",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _playTimer.Stop();
        // Closing the player first releases its hold on the file before the delete.
        Player.Close();
        DeleteLater(_path, attempts: 5);
    }

    /// <summary>
    /// De mediaspeler houdt het bestand kort nog vast nadat het afspelen stopt; probeer het later opnieuw.
    /// </summary>
    private static void DeleteLater(string path, int attempts)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException) when (attempts > 1)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                DeleteLater(path, attempts - 1);
            };
            timer.Start();
        }
        catch (Exception)
        {
            // De map van de recorder ruimt het toch op.
        }
    }

    /// <summary>
    /// Which part of the trim track a drag moves.
    /// </summary>
    private enum DragTarget
    {
        None,
        Start,
        End,
        Playhead,
    }
}

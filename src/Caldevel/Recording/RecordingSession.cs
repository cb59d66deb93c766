using System.Drawing;
using System.IO;
using System.Windows.Threading;
using ScreenRecorderLib;

namespace Caldevel.Recording;

/// Eén opname, van Start tot het bestand er staat.
///
/// ScreenRecorderLib doet het beeldwerk. Caldevel geeft een bestand tot doel en wacht op
/// "klaar" of "mislukt"; beide meldingen komen terug op de UI-thread.
sealed class RecordingSession : IDisposable
{
    /// Alle opnamebestanden in deze submap van de tijdelijke map.
    public static string TempFolder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Caldevel");

    private readonly Dispatcher _dispatcher;
    private readonly RecordingRegion _region;

    private Recorder? _recorder;
    private bool _everRecorded;

    public RecordingSession(RecordingRegion region, RecordingOptions options, Dispatcher dispatcher)
    {
        _region = region;
        Options = options;
        _dispatcher = dispatcher;

        // The name carries a local timestamp to the second plus a GUID, so two sessions started in
        // the same second still get different files.
        OutputPath = System.IO.Path.Combine(
            TempFolder,
            $"opname-{DateTime.Now:yyyyMMdd-HHmmss}-{System.Guid.NewGuid():N}.mp4");
    }

    public event Action<string>? Completed;
    public event Action<string, bool>? Failed;

    public RecordingOptions Options { get; }

    /// Waar het bestand komt, in [TempFolder].
    public string OutputPath { get; }

    /// Gevraagde audio waarvoor geen apparaat gevonden werd. Wordt bij de start bepaald.
    public string? MissingAudio { get; private set; }

    /// Ruimt opnamebestanden op die ouder zijn dan een dag.
    public static void CleanupTempFolder()
    {
        // Any IO failure stops the rest of the sweep, including a file still held by a running
        // recording.
        try
        {
            if (!System.IO.Directory.Exists(TempFolder)) return;

            // Local time on both sides, matching GetLastWriteTime. A recording written within the
            // last 24 hours, including the current one, is never deleted.
            var cutoff = DateTime.Now.AddDays(-1);
            foreach (var file in System.IO.Directory.EnumerateFiles(TempFolder, "*", System.IO.SearchOption.AllDirectories))
            {
                if (System.IO.File.GetLastWriteTime(file) < cutoff) System.IO.File.Delete(file);
            }

            // Lege submappen opruimen, diepste eerst.
            foreach (var directory in System.IO.Directory.EnumerateDirectories(TempFolder, "*", System.IO.SearchOption.AllDirectories).Reverse())
            {
                if (!System.IO.Directory.EnumerateFileSystemEntries(directory).Any()) System.IO.Directory.Delete(directory);
            }
        }
        catch (Exception)
        {
            // Oudere opnames blijven even staan; de volgende sessie probeert het weer.
        }
    }

    /// <summary>
    /// False before Start and after Dispose, when there is no recorder.
    /// </summary>
    public bool IsPaused => _recorder?.Status == RecorderStatus.Paused;

    /// Start de opname naar [OutputPath].
    public void Start()
    {
        // The recorder writes into this folder, so it must exist first. This does nothing if the
        // folder is already there.
        Directory.CreateDirectory(TempFolder);

        _recorder = Recorder.CreateRecorder(BuildOptions());
        // Subscribed before Record so the first Recording status is not missed.
        _recorder.OnStatusChanged += (_, e) =>
        {
            if (e.Status == RecorderStatus.Recording) _everRecorded = true;
        };

        // De gebeurtenissen komen van ScreenRecorderLib op een achtergrondthread; via de
        // dispatcher terug naar de UI-thread.
        _recorder.OnRecordingComplete += (_, e) =>
            _dispatcher.BeginInvoke(() => Completed?.Invoke(e.FilePath));
        _recorder.OnRecordingFailed += (_, e) =>
        {
            // Read here, on the library thread, so the UI handler sees the value at the moment of
            // failure. True means frames were being recorded, false means the start itself failed.
            bool started = _everRecorded;
            _dispatcher.BeginInvoke(() => Failed?.Invoke(e.Error, started));
        };

        // Called last, after every handler is attached, so completion or failure cannot go
        // unobserved.
        _recorder.Record(OutputPath);
    }

    /// <summary>
    /// These three do nothing before Start or after Dispose.
    /// </summary>
    public void Pause() => _recorder?.Pause();
    public void Resume() => _recorder?.Resume();
    public void Stop() => _recorder?.Stop();

    private RecorderOptions BuildOptions()
    {
        Rectangle relative = _region.MonitorRelative;

        // The coordinates are relative to the named monitor, not to the virtual desktop.
        var source = new DisplayRecordingSource(_region.DeviceName)
        {
            SourceRect = new ScreenRect(relative.X, relative.Y, relative.Width, relative.Height),
            IsCursorCaptureEnabled = Options.ShowCursor
        };

        var sources = new List<AudioSourceBase>();
        var missing = new List<string>();

        if (Options.SystemAudio) AddAudio(sources, missing, AudioDevices.DefaultPlaybackId, id => new LoopbackAudioSource(id), "systeemgeluid");
        if (Options.Microphone) AddAudio(sources, missing, AudioDevices.DefaultMicrophoneId, id => new CaptureAudioSource(id), "microfoon");

        // Only set once Start has run. With both devices missing this gives "systeemgeluid en
        // microfoon".
        MissingAudio = missing.Count == 0 ? null : string.Join(" en ", missing);

        // The frame size equals the region, so Uniform stretch does not rescale. With no audio
        // source found, audio is switched off entirely.
        return new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = new List<RecordingSourceBase> { source } },
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video,
                OutputFrameSize = new ScreenSize(relative.Width, relative.Height),
                Stretch = StretchMode.Uniform
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = sources.Count > 0,
                AudioSources = sources
            },
            MouseOptions = new MouseOptions
            {
                IsMousePointerEnabled = Options.ShowCursor,
                IsMouseClicksDetected = Options.HighlightClicks,
                MouseClickDetectionMode = MouseDetectionMode.Hook,
                MouseLeftClickDetectionColor = "#FFD400",
                MouseRightClickDetectionColor = "#00B4FF",
                MouseClickDetectionRadius = 22,
                MouseClickDetectionDuration = 200
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.UnconstrainedVBR, EncoderProfile = H264Profile.High },
                Quality = 80,
                Framerate = Options.Fps,
                IsHardwareEncodingEnabled = true,
                IsMp4FastStartEnabled = true
            }
        };
    }

    /// Zonder apparaat geen bron — een dode [LoopbackAudioSource]/[CaptureAudioSource] zou de
    /// hele opname laten mislukken.
    private static void AddAudio(List<AudioSourceBase> sources, List<string> missing, string? deviceId,
        Func<string, AudioSourceBase> create, string label)
    {
        // Null means no default device of that kind exists.
        if (deviceId == null)
        {
            missing.Add(label);
            return;
        }

        sources.Add(create(deviceId));
    }

    public void Dispose()
    {
        _recorder?.Dispose();
        // Cleared so that later Pause, Stop and IsPaused become no-ops, and a second Dispose does
        // nothing.
        _recorder = null;
    }
}

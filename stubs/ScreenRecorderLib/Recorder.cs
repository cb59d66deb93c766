// Stand-in for ScreenRecorderLib, the native screen recorder library: the members caldevel uses.
// It records no pixels: it runs the recorder's status flow on a background thread, like the real
// one, and leaves an empty file at the output path.

namespace ScreenRecorderLib;

public enum RecorderStatus
{
    Idle,
    Recording,
    Paused,
    Finishing
}

public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs
{
    public RecorderStatus Status { get; } = status;
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class Recorder : IDisposable
{
    private Task _steps = Task.CompletedTask;
    private string? _path;

    /// The options are only carried: the stand-in records no pixels.
    public static Recorder CreateRecorder(RecorderOptions options) => new();

    public RecorderStatus Status { get; private set; }

    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public void Record(string path)
    {
        _path = path;
        Run(() => SetStatus(RecorderStatus.Recording));
    }

    public void Pause() => Run(() => SetStatus(RecorderStatus.Paused));
    public void Resume() => Run(() => SetStatus(RecorderStatus.Recording));

    public void Stop() => Run(() =>
    {
        SetStatus(RecorderStatus.Finishing);
        File.WriteAllBytes(_path!, []);
        SetStatus(RecorderStatus.Idle);
        OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(_path!));
    });

    /// Steps run one after another off the caller's thread, as the real recorder reports.
    private void Run(Action step) => _steps = _steps.ContinueWith(_ =>
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            SetStatus(RecorderStatus.Idle);
            OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex.Message));
        }
    }, TaskScheduler.Default);

    private void SetStatus(RecorderStatus status)
    {
        Status = status;
        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(status));
    }

    public void Dispose()
    {
        // Holds no native resources.
    }
}

// Stand-in for ScreenRecorderLib, the native screen recorder library: the option types caldevel
// sets. They are only carried; the stand-in records no pixels.

namespace ScreenRecorderLib;

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = [];
}

public abstract class RecordingSourceBase;

public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase
{
    public string DeviceName { get; } = deviceName;
    public ScreenRect? SourceRect { get; set; }
    public bool IsCursorCaptureEnabled { get; set; }
}

public sealed record ScreenRect(double Left, double Top, double Width, double Height);

public sealed record ScreenSize(double Width, double Height);

/// <summary>
/// Holds only Video here, whereas ScreenRecorderLib's RecorderMode also offers Slideshow and
/// Screenshot.
/// </summary>
public enum RecorderMode { Video }

public enum StretchMode { Uniform }

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public ScreenSize? OutputFrameSize { get; set; }
    public StretchMode Stretch { get; set; }
}

public abstract class AudioSourceBase(string deviceName)
{
    public string DeviceName { get; } = deviceName;
}

/// What a playback device plays (system sound).
public sealed class LoopbackAudioSource(string deviceName) : AudioSourceBase(deviceName);

/// A capture device, such as a microphone.
public sealed class CaptureAudioSource(string deviceName) : AudioSourceBase(deviceName);

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public List<AudioSourceBase> AudioSources { get; set; } = [];
}

public enum MouseDetectionMode { Hook }

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
    public bool IsMouseClicksDetected { get; set; }
    public MouseDetectionMode MouseClickDetectionMode { get; set; }
    public string? MouseLeftClickDetectionColor { get; set; }
    public string? MouseRightClickDetectionColor { get; set; }
    public int MouseClickDetectionRadius { get; set; }
    public int MouseClickDetectionDuration { get; set; }
}

public enum H264BitrateControlMode { UnconstrainedVBR }

public enum H264Profile { High }

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }
    public int Quality { get; set; }
    public int Framerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
}

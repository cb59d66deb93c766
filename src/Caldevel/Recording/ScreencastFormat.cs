namespace Caldevel.Recording;

/// Waarin een screencast wordt bewaard.
public enum ScreencastFormat
{
    Mp4,
    Gif
}

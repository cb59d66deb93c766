/*
 * Holds one frame's raw pixel bytes, size and timestamp.
 */
using System;
using System.Collections.Concurrent;
using ScreenRecorderLib;

namespace Caldevel.Recording;

internal sealed record VideoFrame(byte[] Pixels, int Width, int Height, TimeSpan Time);

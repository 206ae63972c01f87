using System.Windows;
using Windows.Graphics;

namespace TorveTra.Recording;

/// <summary>A monitor: where it is, how it's scaled, and whether it is the primary one.</summary>
public sealed record DisplayInfo(nint Handle, string DeviceName, string Name, Int32Rect Bounds, double Scale, bool IsPrimary);

/*
 * Defines enums for session content, window appearance and link-row layout.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Foundation;

public enum SessionMode { Video, Guide, VideoAndGuide }

/// <summary>The window's appearance mode.</summary>
public enum Appearance { System, Light, Dark }
public enum LinkRowStyle
{
    RowIsLink,
    LabelAndLink,
}

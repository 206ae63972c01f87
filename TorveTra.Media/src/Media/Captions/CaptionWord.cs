namespace TorveTra.Media.Captions;

/// <summary>A word the recognizer heard, and when it was said, in seconds of the recording.</summary>
public readonly record struct CaptionWord(string Text, double Start, double End);

namespace TorveTra.Media.Captions;

/// <summary>The speech recognizer cannot run on this computer, as its native library does not load.</summary>
public sealed class SpeechUnavailableException(string message, Exception inner) : Exception(message, inner);

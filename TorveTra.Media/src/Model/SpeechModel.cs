namespace TorveTra.Model;

/// <summary>
/// A whisper.cpp speech model that captions can be made with. Larger models hear more accurately
/// but take longer; Megabytes is the size of its download.
/// </summary>
public sealed record SpeechModel(string Name, int Megabytes)
{
    /// <summary>Every model on offer, smallest first.</summary>
    public static IReadOnlyList<SpeechModel> All { get; } = [new("Tiny", 75), new("Base", 142), new("Small", 466), new("Medium", 1533)];

    /// <summary>The model used until another is chosen.</summary>
    public static SpeechModel Default => All[1];

    /// <summary>The model of this name; an unset or unknown name gives the default.</summary>
    public static SpeechModel Named(string? name) => All.FirstOrDefault(m => m.Name == name) ?? Default;
}

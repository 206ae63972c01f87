namespace TorveTra.Direct;

/// <summary>A review being written: the stars, the name it is signed with and its text. Kept in the
/// settings until it is sent.</summary>
public sealed record ReviewDraft(int Rating, string Name, string Text);

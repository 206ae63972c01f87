using System.Globalization;

namespace TorveTra.Direct;

/// <summary>What a review must be before it is sent: one to five stars, a name of 2 to 60 characters
/// and a text of 20 to 800, both counted after cleaning.</summary>
public static class ReviewRules
{
    /// <summary>The first part that breaks a rule, or null.</summary>
    public static ReviewField? Problem(ReviewDraft draft)
    {
        if (draft.Rating is < 1 or > 5) return ReviewField.Rating;
        if (Length(CleanText(draft.Name)) is < 2 or > 60) return ReviewField.Name;
        if (Length(CleanText(draft.Text)) is < 20 or > 800) return ReviewField.Text;
        return null;
    }

    /// <summary>The text as it is sent: Windows line breaks as plain ones, no space at either end.</summary>
    public static string CleanText(string text) => text.Replace("\r\n", "\n").Trim();

    /// <summary>The characters a reader sees, so an emoji or an accented letter counts once.</summary>
    public static int Length(string text) => new StringInfo(text).LengthInTextElements;
}

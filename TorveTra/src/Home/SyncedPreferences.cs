using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveTra.Animation;
using TorveTra.Audio;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Sync;

namespace TorveTra.Home;

/// <summary>
/// The preferences a user would expect to follow them between computers — the ones
/// that change how recording and the editor <i>feel</i> — written over the typed
/// <see cref="Preferences"/> and the project's <see cref="BrandKit"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>The keys are the installed AE Shot Studio's own</b> (<c>appearance</c>,
/// <c>recording.countdown</c>, <c>editor.caption_language</c>…), so an older build
/// reads a file this one wrote without a hiccup and vice versa.
/// </para>
/// <para>
/// <b>The companion's own sync state never travels</b> — not the flag, not the folder it
/// syncs to, not the identity of this computer, not when either end last synced.
/// </para>
/// </remarks>
internal sealed class SyncedPreferences : ISyncedSettings
{
    /// <summary>
    /// What changed, so the shell knows what to refresh.
    /// </summary>
    [Flags]
    public enum Changes
    {
        /// <summary>
        /// Zero, so an import can start with no bits set, and Applied is raised only once some bit
        /// has been added.
        /// </summary>
        None = 0,

        /// <summary>
        /// The appearance changed.
        /// </summary>
        Appearance = 1,

        /// <summary>
        /// A click or typing sound changed.
        /// </summary>
        Sounds = 2,

        /// <summary>
        /// Any setting changed.
        /// </summary>
        Other = 4,
    }

    private readonly Preferences preferences;
    private readonly BrandKit brand;
    private readonly LookLibrary looks;

    /// <summary>
    /// The <see cref="Preferences"/> properties this class reads and writes.
    /// </summary>
    public static readonly IReadOnlySet<string> Properties = new HashSet<string>
    {
        nameof(Preferences.Appearance),
        nameof(Preferences.PlaySounds),
        nameof(Preferences.Countdown),
        nameof(Preferences.Camera),
        nameof(Preferences.SystemAudio),
        nameof(Preferences.Microphone),
        nameof(Preferences.RecordTyping),
        nameof(Preferences.RecordShortcuts),
        nameof(Preferences.GuideCamera),
        nameof(Preferences.GuideSystemAudio),
        nameof(Preferences.GuideMicrophone),
        nameof(Preferences.StepsOnClick),
        nameof(Preferences.GuideCaptureAnimation),
        nameof(Preferences.CaptionLanguage),
        nameof(Preferences.ClickSound),
        nameof(Preferences.TypingSound),
        nameof(Preferences.NewProjectStyleJson),
        nameof(Preferences.CheckForUpdates),
    };

    /// <summary>New-project defaults ride under this; their key is otherwise the same.</summary>
    public const string NewProject = "new_project.";

    /// <summary>
    /// What changed after an import was applied.
    /// </summary>
    public event System.Action<Changes>? Applied;

    public SyncedPreferences(Preferences preferences, BrandKit brand, LookLibrary looks)
    {
        this.preferences = preferences;
        this.brand = brand;
        this.looks = looks;
    }

    /// <summary>
    /// The second dictionary is always empty: every key here is meant for the shared file, and
    /// these keys match the ones Import reads.
    /// </summary>
    public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export()
    {
        Dictionary<string, JsonNode?> shared = new()
        {
            ["appearance"] = Name(preferences.Appearance),
            ["sounds.recording_start_stop"] = preferences.PlaySounds,
            ["recording.countdown"] = preferences.Countdown,
            ["recording.camera"] = preferences.Camera,
            ["recording.computer_audio"] = preferences.SystemAudio,
            ["recording.microphone"] = preferences.Microphone,
            ["recording.typing"] = preferences.RecordTyping,
            ["recording.shortcuts"] = preferences.RecordShortcuts,
            ["guide.camera"] = preferences.GuideCamera,
            ["guide.computer_audio"] = preferences.GuideSystemAudio,
            ["guide.microphone"] = preferences.GuideMicrophone,
            ["guide.steps_on_click"] = preferences.StepsOnClick,
            ["guide.capture_animation"] = CaptureMotion.Id(preferences.GuideCaptureAnimation),
            ["editor.caption_language"] = CaptionLanguage(preferences),
            ["sounds.click"] = Name(preferences.ClickSound),
            ["sounds.typing"] = Name(preferences.TypingSound),
            ["updates.check_automatically"] = preferences.CheckForUpdates,
        };
        // No brand colour is written as an empty string.
        shared["brand.color"] = brand.Color is { } color ? StyleFile.Hex(color) : "";
        // No font is written as an empty string; Import turns an empty or blank string back into
        // no font.
        shared["brand.font"] = brand.FontFamily ?? "";
        shared["looks.saved"] = new JsonArray(
            looks.Saved.Select(look => (JsonNode?)new JsonObject
            {
                // Import parses this with Guid.TryParse, which accepts either case, so the
                // upper-case form reads back to the same id.
                ["id"] = look.Id.ToString().ToUpperInvariant(),
                ["name"] = look.Name,
                ["style"] = StyleFile.File(look.Style, true),
            }).ToArray());
        // Each style key gets the prefix, so "x" becomes "new_project.x". A JsonNode can belong to
        // only one parent, so each node is cloned before it goes into this dictionary.
        foreach ((string key, JsonNode? node) in StyleFile.File(preferences.NewProjectStyle, false))
        {
            shared[NewProject + key] = node?.DeepClone();
        }
        return (shared, new Dictionary<string, JsonNode?>());
    }

    public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
    {
        // Values that are missing or invalid are ignored; only real changes are applied
        // and collected, so subscribers are told once at the end.
        Changes changes = Changes.None;
        // Setting the appearance raises both Appearance and Other, because apply always adds Other.
        apply(preferences.Appearance, Choice<Appearance>(shared, "appearance"), v => preferences.Appearance = v, Changes.Appearance);
        apply(preferences.PlaySounds, Flag(shared, "sounds.recording_start_stop"), v => preferences.PlaySounds = v);
        // Only the three values the countdown offers are accepted.
        if (shared.TryGetValue("recording.countdown", out JsonElement countdown)
            && countdown.ValueKind == JsonValueKind.Number
            && countdown.TryGetInt32(out int seconds)
            && seconds is 0 or 3 or 5)
        {
            // Only a whole number is accepted, so 3.5, 10 or a quoted "3" leaves the countdown as
            // it is.
            apply(preferences.Countdown, seconds, v => preferences.Countdown = v);
        }
        apply(preferences.Camera, Flag(shared, "recording.camera"), v => preferences.Camera = v);
        apply(preferences.SystemAudio, Flag(shared, "recording.computer_audio"), v => preferences.SystemAudio = v);
        apply(preferences.Microphone, Flag(shared, "recording.microphone"), v => preferences.Microphone = v);
        apply(preferences.RecordTyping, Flag(shared, "recording.typing"), v => preferences.RecordTyping = v);
        apply(preferences.RecordShortcuts, Flag(shared, "recording.shortcuts"), v => preferences.RecordShortcuts = v);
        apply(preferences.GuideCamera, Flag(shared, "guide.camera"), v => preferences.GuideCamera = v);
        apply(preferences.GuideSystemAudio, Flag(shared, "guide.computer_audio"), v => preferences.GuideSystemAudio = v);
        apply(preferences.GuideMicrophone, Flag(shared, "guide.microphone"), v => preferences.GuideMicrophone = v);
        apply(preferences.StepsOnClick, Flag(shared, "guide.steps_on_click"), v => preferences.StepsOnClick = v);
        if (shared.TryGetValue("guide.capture_animation", out JsonElement motion) && motion.ValueKind == JsonValueKind.String)
        {
            apply(preferences.GuideCaptureAnimation, CaptureMotion.FromId(motion.GetString()), v => preferences.GuideCaptureAnimation = v);
        }
        // The tag is compared with the language in effect, not the stored field. A file that
        // carries the language this computer already falls back to is not saved as a typed choice.
        if (shared.TryGetValue("editor.caption_language", out JsonElement language)
            && language.ValueKind == JsonValueKind.String
            && language.GetString().Trim() is { Length: > 0 } tag
            && SpeechLanguages.Match(tag) is not null
            && tag != CaptionLanguage(preferences))
        {
            // Checked against the catalog, so a code this build does not know is ignored.
            preferences.CaptionLanguage = tag;
            changes |= Changes.Other;
        }
        // Either sound raises Sounds as well as Other.
        apply(preferences.ClickSound, Choice<ClickSound>(shared, "sounds.click"), v => preferences.ClickSound = v, Changes.Sounds);
        apply(preferences.TypingSound, Choice<TypingSound>(shared, "sounds.typing"), v => preferences.TypingSound = v, Changes.Sounds);
        apply(preferences.CheckForUpdates, Flag(shared, "updates.check_automatically"), v => preferences.CheckForUpdates = v);
        if (shared.TryGetValue("brand.color", out JsonElement brandColor) && brandColor.ValueKind == JsonValueKind.String)
        {
            string text = brandColor.GetString();
            // Empty means "no brand colour", and is accepted as such; text that is not
            // a colour at all is ignored rather than guessed.
            Rgba? parsed = text.Length == 0 ? null : StyleFile.Color(text);
            if (text.Length == 0 || parsed is not null)
            {
                // Both sides are compared as Hex text, so two spellings of the same colour are not
                // a change. No colour compares as "" on both sides.
                if ((brand.Color is { } now ? StyleFile.Hex(now) : "") != (parsed is { } want ? StyleFile.Hex(want) : ""))
                {
                    brand.Color = parsed;
                    changes |= Changes.Other;
                }
            }
        }
        if (shared.TryGetValue("brand.font", out JsonElement brandFont) && brandFont.ValueKind == JsonValueKind.String)
        {
            // A blank or whitespace-only name becomes null, to match the "" that Export writes for
            // no font.
            string family = brandFont.GetString().Trim().Length == 0 ? null : brandFont.GetString().Trim();
            if (family != brand.FontFamily)
            {
                brand.FontFamily = family;
                changes |= Changes.Other;
            }
        }
        if (shared.TryGetValue("looks.saved", out JsonElement saved) && saved.ValueKind == JsonValueKind.Array)
        {
            List<Look> read = [];
            foreach (JsonElement entry in saved.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("name", out JsonElement label)
                    || label.ValueKind != JsonValueKind.String
                    || label.GetString().Trim().Length == 0
                    || !entry.TryGetProperty("style", out JsonElement look)
                    || look.ValueKind != JsonValueKind.Object)
                {
                    // A look with no name, or no style, is skipped — the others are kept.
                    continue;
                }
                // The name must be non-blank after trimming, but it is stored as written,
                // surrounding spaces included.
                Look saving = new()
                {
                    Name = label.GetString(),
                    Style = StyleFile.Style(look),
                };
                // A missing or unreadable id leaves the Look with whatever Id it was created with.
                if (entry.TryGetProperty("id", out JsonElement id)
                    && id.ValueKind == JsonValueKind.String
                    && Guid.TryParse(id.GetString(), out Guid guid))
                {
                    saving.Id = guid;
                }
                read.Add(saving);
            }
            // An empty array clears the list, but one whose entries were all skipped does not. So
            // [] clears it, and [{}] keeps the current looks.
            if (read.Count > 0 || saved.GetArrayLength() == 0)
            {
                // A list whose entries were all unreadable is not a reason to clear it.
                if (looks.Replace(read))
                {
                    changes |= Changes.Other;
                }
            }
        }
        ProjectStyle style = preferences.NewProjectStyle;
        bool restyled = false;
        foreach (KeyValuePair<string, JsonElement> entry in shared)
        {
            if (entry.Key.StartsWith(NewProject, StringComparison.Ordinal))
            {
                // The prefix is removed before Apply, so "new_project.x" applies "x", the reverse
                // of Export.
                restyled |= StyleFile.Apply(style, entry.Key[NewProject.Length..], entry.Value);
            }
        }
        if (restyled)
        {
            // Only a difference in the stored style counts as a change.
            string wrote = preferences.NewProjectStyleJson;
            // wrote holds the stored JSON from before this assignment. Comparing it with the JSON
            // afterwards means a key that Apply reported but that left the stored text the same
            // raises nothing.
            preferences.NewProjectStyle = style;
            if (wrote != preferences.NewProjectStyleJson)
            {
                changes |= Changes.Other;
            }
        }
        if (changes != Changes.None)
        {
            // Once, after every write, so subscribers see all changes already applied.
            Applied?.Invoke(changes);
        }

        // Sets the new value through set when it is present and is a change.
        void apply<T>(T now, T? value, Action<T> set, Changes kind = Changes.Other)
            where T : struct
        {
            // Null means the key was missing or invalid. Either null or an equal value leaves the
            // setting and the change bits untouched.
            if (value is not { } wanted || EqualityComparer<T>.Default.Equals(now, wanted))
            {
                return;
            }
            set(wanted);
            // Other is always added, so any applied change sets Other, and Appearance or Sounds
            // come on top of it.
            changes |= kind | Changes.Other;
        }
    }

    /// <summary>The caption language in effect — a typed one, or the Windows display
    /// language if it is supported, or English.</summary>
    internal static string CaptionLanguage(Preferences preferences) => preferences.CaptionLanguage is { Length: > 0 } typed && SpeechLanguages.Match(typed) is not null
        ? typed
        : (SpeechLanguages.Match(AppLanguage.WindowsDisplayLanguage.Name) is not null ? AppLanguage.WindowsDisplayLanguage.Name : "en");

    /// <summary>
    /// Lower-cased enum names, so Dark is written "dark". Choice compares with ordinal equality, so
    /// "Dark" in a file matches nothing.
    /// </summary>
    private static string Name<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();

    // A value that is not in the file selects nothing, rather than the first entry.
    private static T? Choice<T>(IReadOnlyDictionary<string, JsonElement> values, string key) where T : struct, Enum
    {
        // A missing key, a value that is not a string, or a name no member has all give null. The
        // enum's first member is never picked by default.
        if (!values.TryGetValue(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        foreach (T candidate in Enum.GetValues<T>())
        {
            if (Name(candidate) == value.GetString())
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Only JSON true or false count. The string "true", the number 1 or null give no value.
    /// </summary>
    private static bool? Flag(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
}

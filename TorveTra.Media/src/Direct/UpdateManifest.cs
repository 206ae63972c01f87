using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveTra.Direct;

/// <summary>
/// The update feed's manifest and the rules for reading it: a JSON object with <c>version</c>,
/// <c>download</c>, <c>notes</c>, <c>critical</c> and an optional <c>installer</c> with <c>file</c>,
/// <c>length</c>, <c>sha256</c> and a Base64 <c>signature</c>. Only addresses on the maker's site or
/// on the feed itself are followed; any other falls back to the site's own page.
/// </summary>
public static class UpdateManifest
{
    /// <summary>The product page on the maker's site, where every version can be downloaded.</summary>
    public static Uri DefaultDownload { get; } = new("https://belsarel.example/studio/");

    /// <summary>The "what's new" page on the maker's site.</summary>
    public static Uri DefaultNotes { get; } = new("https://belsarel.example/studio/whats-new");

    /// <summary>The version with every missing part as 0, so 1.2 and 1.2.0.0 compare equal.</summary>
    public static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>The version a text names, normalized, or null where it names none.</summary>
    public static Version? ParseVersion(string? text)
        => Version.TryParse(text, out Version? version) ? Normalize(version) : null;

    public static bool IsNewer(Version version, Version than) => Normalize(version) > Normalize(than);

    /// <summary>The address a link names when it is on a trusted site, else <paramref name="fallback"/>.</summary>
    public static Uri Link(string? link, Uri fallback)
        => Uri.TryCreate(link, UriKind.Absolute, out Uri? address)
            && (SameSite(address, DefaultDownload) || DirectServers.UpdateFeed is { } feed && SameSite(address, feed))
            ? address : fallback;

    private static bool SameSite(Uri one, Uri other)
        => Uri.Compare(one, other, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>The update a manifest describes, or null where the text is not a manifest.</summary>
    public static UpdateInfo? Read(string json)
    {
        try
        {
            JsonNode? root = JsonNode.Parse(json);
            if (ParseVersion((string?)root?["version"]) is not { } version) return null;
            return new UpdateInfo(version, Link((string?)root!["download"], DefaultDownload), Link((string?)root["notes"], DefaultNotes),
                Installer(root["installer"]), (bool?)root["critical"] ?? false);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// The installer, when every field is present, the length is positive and its file is on a
    /// trusted site. A faulty installer drops only itself: the update is then offered as a download.
    /// </summary>
    private static UpdateInstaller? Installer(JsonNode? node)
    {
        try
        {
            string? file = (string?)node?["file"];
            return Uri.TryCreate(file, UriKind.Absolute, out Uri? address) && Link(file, DefaultDownload) == address
                && (long?)node!["length"] is > 0 and long length && (string?)node["sha256"] is { } sha256 && (string?)node["signature"] is { } signature
                ? new UpdateInstaller(address, length, sha256, Convert.FromBase64String(signature)) : null;
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException) { return null; }
    }
}

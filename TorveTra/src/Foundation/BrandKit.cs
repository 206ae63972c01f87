using System.Text.Json;
using SkiaSharp;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;

namespace TorveTra.Foundation;

/// <summary>
/// The brand a new capture starts with: a background colour, a logo and a typeface. Kept in
/// brand.json beside the settings; the logo as a copy in the Brand folder there, so it stays when
/// the picture it came from goes.
/// </summary>
public sealed class BrandKit
{
    private static BrandKit? s_shared;
    private readonly string _folder;
    private Rgba? _color;
    private string? _fontFamily;
    private string? _logo;

    public BrandKit(string folder)
    {
        _folder = folder;
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
            _color = stored?.Color is { } hex ? StyleFile.Color(hex) : null;
            _fontFamily = stored?.Font;
            _logo = stored?.Logo;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // No brand kept yet, or none readable: the brand starts empty.
        }
    }

    public static BrandKit Shared => s_shared ??= new BrandKit(Preferences.Folder);

    /// <summary>Raised after any part of the brand changes.</summary>
    public event Action? Changed;

    /// <summary>The background colour, or null for none.</summary>
    public Rgba? Color
    {
        get => _color;
        set
        {
            if (_color == value) return;
            _color = value;
            Save();
        }
    }

    /// <summary>The typeface, or null for the standard one.</summary>
    public string? FontFamily
    {
        get => _fontFamily;
        set
        {
            if (_fontFamily == value) return;
            _fontFamily = value;
            Save();
        }
    }

    /// <summary>The logo's file, or null while there is none.</summary>
    public string? Logo => _logo is { } name && File.Exists(Path.Combine(LogoFolder, name)) ? Path.Combine(LogoFolder, name) : null;

    private string FilePath => Path.Combine(_folder, "brand.json");

    private string LogoFolder => Path.Combine(_folder, "Brand");

    /// <summary>
    /// Takes a copy of <paramref name="picture"/> as the logo, or drops the logo for null. A file that
    /// can't be read throws an IO error; one that is no picture, an <see cref="InvalidDataException"/>.
    /// </summary>
    public void SetLogo(string? picture)
    {
        string? name = null;
        if (picture is not null)
        {
            using (var stream = File.OpenRead(picture))
            using (var codec = SKCodec.Create(stream))
                if (codec is null) throw new InvalidDataException(Strings.Inspector_PictureUnreadable);
            // A fresh name each time, so a new logo never overwrites the one shown until now.
            name = "logo-" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(picture).ToLowerInvariant();
            Directory.CreateDirectory(LogoFolder);
            File.Copy(picture, Path.Combine(LogoFolder, name));
        }
        // The old copy names nothing any more; one that can't be deleted is left behind.
        if (Logo is { } old)
            try { File.Delete(old); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        _logo = name;
        Save();
    }

    /// <summary>
    /// <paramref name="style"/> with the brand on it, for a new capture in <paramref name="folder"/>:
    /// the colour as its background, the typeface, and a copy of the logo in the project.
    /// </summary>
    public ProjectStyle Started(ProjectStyle style, string folder)
    {
        if (Color is { } color)
        {
            style.BackgroundKind = BackgroundKind.SolidColor;
            style.Color = color;
        }
        if (FontFamily is { } family) style.FontFamily = family;
        if (Logo is { } logo)
        {
            string name = Path.GetFileName(logo);
            File.Copy(logo, Path.Combine(folder, name), overwrite: true);
            style.Logo = (style.Logo ?? new ProjectLogo()) with { File = name };
        }
        return style;
    }

    /// <summary>Writes the brand through a file beside it, then tells whoever listens.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            ProjectStore.WriteAtomically(FilePath, JsonSerializer.Serialize(new Stored(_color is { } color ? StyleFile.Hex(color) : null, _fontFamily, _logo)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Kept in memory for this run, as the settings are.
            Log.Write(error);
        }
        Changed?.Invoke();
    }

    private sealed record Stored(string? Color, string? Font, string? Logo);
}

namespace TorveTra.Direct;

/// <summary>A newer version: its number, the page it is downloaded from, its notes, the installer
/// when the feed offers one, and whether it fixes a problem serious enough to ask again.</summary>
public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);

/// <summary>The setup program of an update: where it is, its size in bytes, its SHA-256 (hex) and
/// the maker's signature of that hash.</summary>
public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature);

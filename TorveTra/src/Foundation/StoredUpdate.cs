/*
 * A release record kept in settings; optional fields default to null, zero or false.
 */
namespace TorveTra.Foundation;

public sealed record StoredUpdate(string Version, string Download, string Notes, string? File = null, long Length = 0, string? Sha256 = null, string? Signature = null, bool Critical = false);

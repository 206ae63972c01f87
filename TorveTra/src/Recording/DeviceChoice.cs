/*
 * Carries an audio or video device's identifier and its display name.
 */
namespace TorveTra.Recording;

public sealed record DeviceChoice(string Id, string Name);

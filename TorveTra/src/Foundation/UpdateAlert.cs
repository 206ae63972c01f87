/*
 * Pairs a version with a date for an alert kept in saved settings.
 */
namespace TorveTra.Foundation;

public sealed record UpdateAlert(string Version, System.DateTimeOffset Date);

using System.Net.Http;

namespace TorveTra.Direct;

/// <summary>Asks the update feed whether a version newer than the running one is out.</summary>
public sealed class UpdateChecker(HttpClient http)
{
    /// <summary>
    /// Reads the manifest from <see cref="DirectServers.UpdateFeed"/>, telling the feed which version
    /// of the app and of Windows ask, and compares its version with <paramref name="app"/>.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(Version app, Version windows, CancellationToken cancel)
    {
        if (DirectServers.UpdateFeed is not { } feed) return new UpdateCheck(UpdateStatus.NotConfigured);
        string reply;
        try
        {
            using HttpResponseMessage response = await http.GetAsync(new Uri(feed, $"?version={app}&windows={windows}"), cancel);
            if (!response.IsSuccessStatusCode) return new UpdateCheck(UpdateStatus.ServerError);
            reply = await response.Content.ReadAsStringAsync(cancel);
        }
        catch (HttpRequestException) { return new UpdateCheck(UpdateStatus.Unreachable); }
        // A timeout, not the caller's cancel.
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { return new UpdateCheck(UpdateStatus.Unreachable); }
        if (UpdateManifest.Read(reply) is not { } update) return new UpdateCheck(UpdateStatus.ServerError);
        return UpdateManifest.IsNewer(update.Version, app) ? new UpdateCheck(UpdateStatus.Available, update) : new UpdateCheck(UpdateStatus.Current);
    }
}

using System.Net.Http;
using TorveTra.Direct;
using TorveTra.Model;

namespace TorveTra.Media.Captions;

/// <summary>The speech models on this computer, in the models folder, and their download from the model host.</summary>
public static class SpeechModelStore
{
    private static readonly HttpClient s_http = new();

    /// <summary>Where the model's file is, or will be once downloaded.</summary>
    public static string PathOf(string folder, SpeechModel model) => Path.Combine(folder, $"ggml-{model.Name.ToLowerInvariant()}.bin");

    public static bool Has(string folder, SpeechModel model) => File.Exists(PathOf(folder, model));

    public static void Remove(string folder, SpeechModel model) => File.Delete(PathOf(folder, model));

    /// <summary>
    /// Downloads the model into the folder, from <paramref name="source"/> or else the model host.
    /// The file is written beside its place under another name and moved in only once complete,
    /// so a cancelled or failed download leaves nothing that <see cref="Has"/> counts.
    /// </summary>
    public static async Task DownloadAsync(SpeechModel model, string folder, ModelSource? source = null,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var path = PathOf(folder, model);
        var name = Path.GetFileName(path);
        var host = DirectServers.SpeechModels;
        if (source is null && host is null)
            throw new HttpRequestException("No address is set to download speech models from.");
        var address = host is null ? new Uri(name, UriKind.Relative) : new Uri(host.AbsoluteUri.TrimEnd('/') + "/" + name);

        Directory.CreateDirectory(folder);
        var partial = path + ".part";
        try
        {
            var (body, length) = await (source ?? Fetch)(address, cancel);
            await using (body)
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Without a length there is no total to report against.
                    if (length is > 0)
                        progress?.Report((double)done / length.Value);
                }

                if (length is { } total && done != total)
                    throw new InvalidDataException($"The {model.Name} speech model arrived incomplete.");
            }

            File.Move(partial, path, true);
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }

    private static async Task<(Stream Body, long? Length)> Fetch(Uri address, CancellationToken cancel)
    {
        var response = await s_http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadAsStreamAsync(cancel), response.Content.Headers.ContentLength);
    }
}

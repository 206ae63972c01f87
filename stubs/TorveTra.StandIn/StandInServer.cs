// Stands in for the servers TorveTra talks to, which can't be had here: the update feed
// (UpdateChecker), the installer download (UpdateDownloader), speech-model download
// (SpeechModelStore) and review submission (Reviewer).
// It listens on 127.0.0.1 only and works from the folder it is given:
//   GET  /update        the folder's update.json. Where its installer names a bare file of the
//                       folder, the file becomes its address here and its length and SHA-256 are
//                       filled in when missing. The signature is served as written: nothing here
//                       holds the maker's key, so no installer served here passes the app's check.
//   GET  /files/<path>  a file of the folder (or a folder below it).
//   POST /reviews       a review, checked as the server checks it: 422 with the refused field,
//                       409 where this name has sent one, 201 once kept in reviews.jsonl, 503 where
//                       it cannot be kept.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveTra.StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly string _base;
    private readonly HashSet<string> _reviewers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    private StandInServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        string kept = Path.Combine(_folder, "reviews.jsonl");
        if (File.Exists(kept))
            foreach (string line in File.ReadLines(kept))
                if ((string?)JsonNode.Parse(line)?["name"] is { } name) _reviewers.Add(name);
    }

    public static StandInServer Start(string folder, int port)
    {
        var server = new StandInServer(folder, port);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = request.Url!.AbsolutePath;
        try
        {
            if (request.HttpMethod == "GET" && path == "/update") Manifest(response);
            else if (request.HttpMethod == "GET" && path.StartsWith("/files/")) SendFile(response, InFolder(Uri.UnescapeDataString(path[7..])));
            else if (request.HttpMethod == "POST" && path == "/reviews") Review(request, response);
            else Send(response, 404, null);
        }
        // A request it cannot read, such as a review that is not a JSON object.
        catch (Exception)
        {
            Send(response, 400, null);
        }
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
        response.Close();
    }

    private void Manifest(HttpListenerResponse response)
    {
        string file = Path.Combine(_folder, "update.json");
        if (!File.Exists(file)) { Send(response, 404, null); return; }
        JsonNode manifest = JsonNode.Parse(File.ReadAllText(file))!;
        if (manifest["installer"] is JsonObject installer && (string?)installer["file"] is { } name && InFolder(name) is { } local)
        {
            installer["file"] = _base + "files/" + Uri.EscapeDataString(name);
            installer["length"] ??= new FileInfo(local).Length;
            installer["sha256"] ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(local)));
        }
        Send(response, 200, Encoding.UTF8.GetBytes(manifest.ToJsonString()), "application/json");
    }

    private void Review(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        JsonObject review = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
        string name = ((string?)review["name"] ?? "").Trim();
        string? refused = (int?)review["rating"] is not (>= 1 and <= 5) ? "rating"
            : Length(name) is < 2 or > 60 ? "name"
            : Length(((string?)review["text"] ?? "").Trim()) is < 20 or > 800 ? "text"
            : null;
        if (refused is not null) { Send(response, 422, Encoding.UTF8.GetBytes(new JsonObject { ["field"] = refused }.ToJsonString()), "application/json"); return; }
        lock (_gate)
        {
            if (_reviewers.Contains(name)) { Send(response, 409, null); return; }
            try { File.AppendAllText(Path.Combine(_folder, "reviews.jsonl"), review.ToJsonString() + "\n"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Send(response, 503, null); return; }
            _reviewers.Add(name);
        }
        Send(response, 201, null);
    }

    private static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>The file a relative path names inside the folder, or null where it names none.</summary>
    private string? InFolder(string relative)
    {
        string full = Path.GetFullPath(Path.Combine(_folder, relative));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(full) ? full : null;
    }

    private static void SendFile(HttpListenerResponse response, string? file)
        => Send(response, file is null ? 404 : 200, file is null ? null : File.ReadAllBytes(file));

    private static void Send(HttpListenerResponse response, int status, byte[]? body, string type = "application/octet-stream")
    {
        response.StatusCode = status;
        if (body is null) return;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
}

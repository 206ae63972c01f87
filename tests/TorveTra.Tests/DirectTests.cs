using System.Net;
using System.Net.Sockets;
using TorveTra.Direct;
using TorveTra.StandIn;

namespace TorveTra.Tests;

public class DirectTests
{
    static readonly HttpClient Http = new();

    /// <summary>The stand-in server on a free loopback port, serving a new folder; the settings point at it.</summary>
    static (StandInServer Server, string Folder) Serve()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("TORVETRA_UPDATE_FEED", $"http://127.0.0.1:{port}/update");
        Environment.SetEnvironmentVariable("TORVETRA_REVIEWS", $"http://127.0.0.1:{port}/reviews");
        return (StandInServer.Start(folder, port), folder);
    }

    static Task<UpdateCheck> Check(string app) => new UpdateChecker(Http).CheckAsync(new Version(app), new Version(10, 0, 19045), default);

    [Fact]
    public async Task NewerVersionIsFoundAndAnnouncedOnceOlderIgnored()
    {
        var (server, folder) = Serve();
        using var _ = server;
        File.WriteAllText(Path.Combine(folder, "update.json"),
            """{"version": "2.1.0", "notes": "https://elsewhere.example/notes", "installer": {"file": "Setup.exe", "signature": "AAAA"}}""");
        File.WriteAllBytes(Path.Combine(folder, "Setup.exe"), new byte[1000]);

        UpdateCheck check = await Check("2.0");
        Assert.Equal(UpdateStatus.Available, check.Status);
        UpdateInfo update = check.Update!;
        Assert.Equal(new Version(2, 1, 0, 0), update.Version);
        Assert.Equal(UpdateManifest.DefaultNotes, update.Notes);
        Assert.Equal(1000, update.Installer!.Length);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Assert.True(UpdateAnnouncement.ShouldAnnounce("2.1", false, "2.0", null, true, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("2.1", false, "2.1", null, true, now));
        // A critical update comes back at each launch and hourly.
        Assert.False(UpdateAnnouncement.ShouldAnnounce("2.1", true, "2.1", ("2.1", now.AddMinutes(-30)), false, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("2.1", true, "2.1", ("2.1", now.AddMinutes(-30)), true, now));
        Assert.True(UpdateAnnouncement.ShouldAnnounce("2.1", true, "2.1", ("2.1", now.AddHours(-2)), false, now));

        Assert.Equal(UpdateStatus.Current, (await Check("2.1")).Status);
        Assert.Equal(UpdateStatus.Current, (await Check("3.0")).Status);
        File.WriteAllText(Path.Combine(folder, "update.json"), "<html>");
        Assert.Equal(UpdateStatus.ServerError, (await Check("2.0")).Status);
        server.Dispose();
        Assert.Equal(UpdateStatus.Unreachable, (await Check("2.0")).Status);
        Environment.SetEnvironmentVariable("TORVETRA_UPDATE_FEED", null);
        Assert.Equal(UpdateStatus.NotConfigured, (await Check("2.0")).Status);
    }

    [Fact]
    public async Task DownloadNotMatchingItsHashOrSignatureIsRefused()
    {
        var (server, folder) = Serve();
        using var _ = server;
        File.WriteAllText(Path.Combine(folder, "update.json"),
            """{"version": "9.0", "installer": {"file": "Setup.exe", "signature": "AAAA"}}""");
        File.WriteAllBytes(Path.Combine(folder, "Setup.exe"), new byte[200_000]);
        UpdateInstaller installer = (await Check("1.0")).Update!.Installer!;
        string into = Path.Combine(folder, "download");
        var downloader = new UpdateDownloader(Http);
        double done = 0;
        async Task Refused(UpdateInstaller what, string why)
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(what, into, new Progress<double>(p => done = p), default));
            Assert.Contains(why, error.Message);
            Assert.Empty(Directory.GetFiles(into));
        }
        // Length and hash are right; nothing here holds the maker's key.
        await Refused(installer, "signature");
        await Refused(installer with { Sha256 = new string('0', 64) }, "SHA-256");
        await Refused(installer with { Length = 100_000 }, "length");
        Assert.True(done > 0);
    }

    [Fact]
    public async Task ReviewIsSentOnceAndAShortTextIsRefusedWithItsField()
    {
        var (server, _) = Serve();
        using var __ = server;
        ReviewDraft? kept = new(4, "x", "y");
        bool sent = false;
        var reviewer = new Reviewer(Http, () => kept, d => kept = d, () => sent = true);
        var good = new ReviewDraft(5, "  Ann  ", "Records my screen nicely, every time. 👍🏽");
        var shortText = good with { Text = "Nice 👍🏽👍🏽👍🏽👍🏽👍🏽👍🏽👍🏽👍🏽👍🏽👍🏽👍🏽" };

        Assert.Null(ReviewRules.Problem(good));
        Assert.Equal(ReviewField.Text, ReviewRules.Problem(shortText));
        Assert.Equal(ReviewField.Rating, ReviewRules.Problem(good with { Rating = 0 }));
        Assert.Equal(ReviewField.Name, ReviewRules.Problem(good with { Name = " A\r\n" }));

        Version app = new(2, 0), windows = new(10, 0);
        Assert.Equal(new ReviewOutcome.Invalid(ReviewField.Text, "text"), await reviewer.SendAsync(shortText, app, windows, "en"));
        Assert.False(sent);
        Assert.IsType<ReviewOutcome.Sent>(await reviewer.SendAsync(good, app, windows, "en"));
        Assert.True(sent);
        Assert.Null(reviewer.Draft);
        Assert.IsType<ReviewOutcome.AlreadySent>(await reviewer.SendAsync(good with { Name = "ann" }, app, windows, "en"));
    }
}

using TorveTra.Animation;
using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Model;
using TorveTra.Resources;
using TorveTra.Sync;

namespace TorveTra.Tests;

public class SyncTests
{
    /// <summary>One computer: its settings, brand and looks, followed by its own engine as App joins them.</summary>
    sealed class Computer
    {
        public readonly Preferences Preferences;
        public readonly BrandKit Brand;
        public readonly LookLibrary Looks;
        public readonly SyncedPreferences Synced;
        public readonly SettingsSyncEngine Engine;
        public SyncedPreferences.Changes Applied;

        public Computer(string home, Preferences preferences)
        {
            Preferences = preferences;
            // A language of its own, so the Windows display language (no Windows here) is not asked.
            preferences.CaptionLanguage = "en";
            Brand = new BrandKit(home);
            Looks = new LookLibrary(Path.Combine(home, "looks.json"));
            Synced = new SyncedPreferences(preferences, Brand, Looks);
            Synced.Applied += changes => Applied |= changes;
            Engine = new SettingsSyncEngine(new SyncState(preferences), Synced);
            SettingsSyncSection.Follow(preferences, Brand, Looks, Engine);
        }
    }

    /// <summary>Two computers and the folder they share; the first keeps its settings on disk.</summary>
    static (Computer A, Computer B, string Folder) Pair()
    {
        var root = Directory.CreateTempSubdirectory("sync").FullName;
        Preferences.UseFolder(Path.Combine(root, "a"));
        var folder = Directory.CreateDirectory(Path.Combine(root, "shared")).FullName;
        return (new Computer(Path.Combine(root, "a"), Preferences.Shared),
            new Computer(Path.Combine(root, "b"), Preferences.InMemory()), folder);
    }

    [Fact]
    public void AChangeOnOneComputerReachesTheOther()
    {
        var (a, b, folder) = Pair();
        a.Engine.Enable(folder, useFolder: false);
        b.Engine.Enable(folder, useFolder: true);

        a.Preferences.Countdown = 5;
        a.Preferences.Appearance = Appearance.Dark;
        a.Preferences.GuideCaptureAnimation = CaptureAnimation.Reveal;
        a.Brand.Color = Rgba.FromHex("#0A84FF");
        a.Looks.Replace([new Look { Name = "Launch", Style = new ProjectStyle { Gradient = 4 } }]);
        b.Engine.SyncNow();

        Assert.Equal(SettingsSyncStatus.Synced, b.Engine.Status);
        Assert.Equal((5, Appearance.Dark, CaptureAnimation.Reveal, "#0A84FF"),
            (b.Preferences.Countdown, b.Preferences.Appearance, b.Preferences.GuideCaptureAnimation, b.Brand.Color?.Hex));
        Assert.Equal(4, Assert.Single(b.Looks.Saved).Style.Gradient);
        Assert.True(b.Applied.HasFlag(SyncedPreferences.Changes.Appearance));

        // And back: a change there reaches here.
        b.Preferences.Countdown = 0;
        a.Engine.SyncNow();
        Assert.Equal((0, Appearance.Dark), (a.Preferences.Countdown, a.Preferences.Appearance));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TurningSyncOnKeepsTheCopyChosen(bool useFolder)
    {
        var (a, b, folder) = Pair();
        a.Preferences.Countdown = 5;
        a.Engine.Enable(folder, useFolder: false);
        b.Preferences.Countdown = 0;

        Assert.True(b.Engine.FolderHasSettings(folder));
        b.Engine.Enable(folder, useFolder);
        a.Engine.SyncNow();

        Assert.Equal(useFolder ? 5 : 0, b.Preferences.Countdown);
        Assert.Equal(useFolder ? 5 : 0, a.Preferences.Countdown);
    }

    [Fact]
    public void AFileThatCantBeReadIsReportedAndLeftAlone()
    {
        var (_, b, folder) = Pair();
        var file = Path.Combine(folder, SettingsSyncEngine.FileName);
        File.WriteAllText(file, "{ \"shared\": ");
        b.Preferences.Countdown = 0;

        b.Engine.Enable(folder, useFolder: true);

        Assert.Equal(SettingsSyncStatus.CannotRead, b.Engine.Status);
        Assert.Equal(Strings.SettingsSync_CannotRead, SettingsSyncSection.StatusText(b.Engine.Status, null));
        Assert.Equal((0, "{ \"shared\": "), (b.Preferences.Countdown, File.ReadAllText(file)));
    }
}

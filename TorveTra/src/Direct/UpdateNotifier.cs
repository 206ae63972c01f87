/*
 * Periodically looks for a newer version, saves what it finds in shared preferences, and offers it
 * through a dialog, a menu and the settings page. Start waits briefly, then loops hourly: it calls
 * CheckAsync when a check is due, and otherwise re-announces a stored critical update. CheckAsync
 * writes the result as a StoredUpdate, which the Available property rebuilds and validates on
 * every read, so the dialog, menu and settings section all work from that saved state. Announcing
 * waits until the user is not recording and Windows accepts notifications; Show then records the
 * announcement and opens at most one dialog at a time.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Direct;

public sealed class UpdateNotifier
{
    /// <summary>
    /// Computed once when the type is first used, and compared against every stored version.
    /// </summary>
    public static Version CurrentVersion { get; } = UpdateManifest.Normalize(DirectApp.CurrentVersion);

    private readonly UpdateChecker _checker;

    public bool InstallsAtOnce { get; init; }

    public static UpdateInfo? Available
    {
        get
        {
            StoredUpdate? value = Preferences.Shared.AvailableUpdate;
            // Returns null when nothing is stored, the version does not parse, or it is not newer
            // than the running version, so an entry saved before the app itself was updated no
            // longer counts.
            if (value is null || UpdateManifest.ParseVersion(value.Version) is not { } found || !UpdateManifest.IsNewer(found, CurrentVersion)) return null;
            UpdateInstaller? installer = null;
            // An installer is built only when every installer field is present, the length is
            // positive, and the file URL equals what UpdateManifest.Link returns for it; otherwise
            // the update is offered as a download only.
            if (value.File is { } file && value.Length > 0 && value.Sha256 is { } sha && value.Signature is { } signature && Uri.TryCreate(file, UriKind.Absolute, out Uri? uri) && UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == uri)
            {
                // A signature that is not valid base64 leaves the installer null instead of making
                // the getter throw.
                try { installer = new UpdateInstaller(uri, value.Length, sha, Convert.FromBase64String(signature)); }
                catch (FormatException) { }
            }
            return new UpdateInfo(found, UpdateManifest.Link(value.Download, UpdateManifest.DefaultDownload), UpdateManifest.Link(value.Notes, UpdateManifest.DefaultNotes), installer, value.Critical);
        }
    }

    /// <summary>
    /// Polled by AnnounceAsync every 30 seconds until it returns false.
    /// </summary>
    private readonly Func<bool> _isRecording;

    public UpdateNotifier(UpdateChecker checker, Func<bool> isRecording)
    {
        _checker = checker;
        _isRecording = isRecording;
    }

    /// <summary>
    /// Runs as async void, so it catches everything itself: check errors are swallowed per pass,
    /// and cancellation ends the loop through the outer catch.
    /// </summary>
    public async void Start(CancellationToken stop)
    {
        try
        {
            // The first pass comes after 5 seconds when installing at once, otherwise after 60
            // seconds.
            await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
            while (!stop.IsCancellationRequested)
            {
                // The first pass after launch is always due, because _checkedSinceLaunch stays
                // false until a check succeeds. For example, a last check 23 hours ago is not due
                // only if this session has already checked.
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // At most one check a day; a clock moved back counts as due.
                bool due = !_checkedSinceLaunch || Preferences.Shared.LastUpdateCheck is not { } last || now - last >= TimeSpan.FromDays(1) || now < last;
                try
                {
                    if (Preferences.Shared.CheckForUpdates || InstallsAtOnce)
                    {
                        // When no check is due, only a stored update marked critical is
                        // re-announced, and only if ShouldAnnounce agrees.
                        if (due) await CheckAsync(true, stop);
                        else if (Available is { Critical: true } known && ShouldAnnounce(known, false)) await AnnounceAsync(known, stop);
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException) { }
                // Between passes the loop sleeps an hour, so the one-day rule is checked hourly.
                await Task.Delay(TimeSpan.FromHours(1), stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Checks for an update, stores the result and, when asked, announces it.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        UpdateCheck check = await _checker.CheckAsync(CurrentVersion, DirectApp.WindowsVersion, stop);
        // Only Current and Available count as success. Other statuses leave LastUpdateCheck and
        // _checkedSinceLaunch unchanged, so the next hourly pass is due again.
        if (check.Status is not (UpdateStatus.Current or UpdateStatus.Available)) return check;
        Preferences.Shared.LastUpdateCheck = DateTimeOffset.UtcNow;
        // Captured before the flag is set, so only the first successful check in a session is
        // reported as first.
        bool firstCheckSinceLaunch = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;
        // A Current result, or an Available result without update data, clears the stored update.
        if (check is { Status: UpdateStatus.Available, Update: { } update })
        {
            UpdateInstaller? installer = update.Installer;
            // Without an installer the file, hash and signature are saved as null and the length
            // as 0, which Available later reads as download only.
            Preferences.Shared.AvailableUpdate = new StoredUpdate(
            Format(update.Version), update.Download.AbsoluteUri, update.Notes.AbsoluteUri, installer?.File.AbsoluteUri, installer?.Length ?? 0, installer?.Sha256, installer is null ? null : Convert.ToBase64String(installer.Signature), update.Critical);
            // The automatic install path returns before any announcement.
            if (InstallsAtOnce && installer is not null)
            {
                SelfUpdate.Shared.Install(update);
                return check;
            }
            if (announce && ShouldAnnounce(update, firstCheckSinceLaunch))
                await AnnounceAsync(update, stop);
        }
        else Preferences.Shared.AvailableUpdate = null;
        return check;
    }

    /// <summary>
    /// Passes the formatted version, the last announced version, and any pending critical alert as
    /// a (version, date) pair to UpdateAnnouncement, which makes the decision.
    /// </summary>
    private static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        UpdateAlert? pending = Preferences.Shared.CriticalUpdateAlert;
        return UpdateAnnouncement.ShouldAnnounce(
            Format(update.Version), update.Critical, Preferences.Shared.AnnouncedUpdate,
            pending is null ? null : (pending.Version, pending.Date),
            firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Shows the update once the user is neither recording nor busy, unless it
    /// has been announced in the meantime.
    /// </summary>
    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        // Taken before the wait. A critical alert dated at or after this moment means Show already
        // ran during the wait.
        DateTimeOffset decided = DateTimeOffset.UtcNow;
        while (_isRecording() || !UserAcceptsNotices()) await Task.Delay(TimeSpan.FromSeconds(30), stop);
        string version = Format(update.Version);
        // A critical update counts as already shown only if its alert matches this version and is
        // recent enough. A normal update counts as shown if its version equals AnnouncedUpdate.
        bool already = update.Critical
            ? Preferences.Shared.CriticalUpdateAlert is { Version: var n, Date: var d } && n == version && d >= decided
            : Preferences.Shared.AnnouncedUpdate == version;
        // The preference and the stored version are checked again, because either may have changed
        // while waiting.
        if (!already && Preferences.Shared.CheckForUpdates && Available?.Version == update.Version) Show();
    }

    /// <summary>
    /// Non-null only while a dialog from Show is open.
    /// </summary>
    private AlertDialog? _dialog;
    private bool _checkedSinceLaunch;
    /// <summary>
    /// Static, so the guard covers menu checks from every menu built.
    /// </summary>
    private static bool s_menuCheck;

    /// <summary>
    /// A nonzero return is a failed HRESULT. UserAcceptsNotices treats that failure as acceptance.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out Int32 state);

    /// <summary>
    /// Records the version as announced and offers the download or the install.
    /// A dialog already open is brought to the front instead.
    /// </summary>
    public async void Show()
    {
        // Reads the stored state again, so nothing opens if the update has gone.
        if (Available is not { } update) return;
        string version = Format(update.Version);
        // The announcement is recorded even when an open dialog is only brought to the front.
        Preferences.Shared.AnnouncedUpdate = version;
        if (update.Critical) Preferences.Shared.CriticalUpdateAlert = new UpdateAlert(version, DateTimeOffset.UtcNow);
        if (_dialog is not null)
        {
            _dialog.BringToFront();
            return;
        }
        string running = Home.AboutWindow.Version;
        // Offers a download when there is no installer, and otherwise one of two install dialogs,
        // critical or normal. In every variant, button 2 (Later) is marked destructive.
        _dialog = update.Installer is null
            ? new AlertDialog(Strings.Update_Title, Format(Strings.Update_Text, version, running),
                [Strings.Update_Download, Strings.Update_WhatsNew, Strings.Update_Later], destructive: 2)
            : update.Critical
                ? new AlertDialog(Format(Strings.Update_CriticalTitle, version), Format(Strings.Update_CriticalText, running),
                    [Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later], destructive: 2)
                : new AlertDialog(Format(Strings.Update_InstallTitle, version), Format(Strings.Update_InstallText, running),
                    [Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later], destructive: 2);
        int answer = await Present(_dialog, AppWindows.Latest);
        // Cleared after the dialog closes, so the next Show builds a new one.
        _dialog = null;
        // Answer 0 is the first button (download or install), and 1 opens the notes; any other
        // answer does nothing.
        if (answer == 0)
        {
            if (update.Installer is null) LinkOpener.Open(update.Download);
            else SelfUpdate.Shared.Install(update);
        }
        else if (answer == 1) LinkOpener.Open(update.Notes);
    }

    /// <summary>
    /// Whether Windows currently accepts notifications. A failed query counts
    /// as accepted.
    /// </summary>
    private static bool UserAcceptsNotices()
    {
        // Zero means the query succeeded, and only then is the state compared with 5. An
        // exception, for example when the call cannot be made, also counts as acceptance.
        try { return SHQueryUserNotificationState(out Int32 state) != 0 || state == /*QUNS_ACCEPTS_NOTIFICATIONS*/5; }
        catch (Exception) { return true; }
    }

    // The revision is shown only when it is set.
    public static string Format(Version version)
        => version.Revision > 0 ? version.ToString(4) : version.ToString(3);

    private static string Format(string text, params object[] values)
        => string.Format(CultureInfo.CurrentCulture, text, values);

    /// <summary>
    /// Settable; every dialog in this class is presented through it and returns the index of the
    /// chosen button.
    /// </summary>
    internal static Func<AlertDialog, Window, Task<int>> Present { get; set; } = (dialog, owner) => dialog.Present(owner);

    /// <summary>
    /// The update entries for a menu: check now, and open the available update.
    /// </summary>
    public static IEnumerable<MenuItem> MenuItems()
    {
        MenuItem check = new() { Header = Strings.Update_CheckForUpdates };
        check.Click += (_, _) => UpdateNotifier.CheckFromMenuAsync();
        yield return check;
        // The menu reflects the state at the moment it is built; the second item appears only when
        // an update is stored and a notifier exists.
        if (UpdateNotifier.Available is not null && DirectApp.Updates is { } notifier)
        {
            MenuItem pending = new() { Header = Strings.Update_AvailableMenu };
            pending.Click += (_, _) => notifier.Show();
            yield return pending;
        }
    }

    /// <summary>
    /// Checks on the user's request and reports the outcome in a dialog; a
    /// check already running is not started again.
    /// </summary>
    internal static async Task CheckFromMenuAsync()
    {
        // Set before the first await and cleared in finally, so a second click during a running
        // check simply returns.
        if (s_menuCheck) return;
        s_menuCheck = true;
        try
        {
            UpdateCheck check;
            // A missing notifier or a thrown check becomes NotConfigured, which the default arm
            // below reports as a server error.
            try { check = DirectApp.Updates is { } n ? await n.CheckAsync(false) : new UpdateCheck(UpdateStatus.NotConfigured); }
            catch (Exception) { check = new UpdateCheck(UpdateStatus.NotConfigured); }
            // A found update opens the update dialog instead of a status message.
            if (check.Status == UpdateStatus.Available)
            {
                DirectApp.Updates?.Show();
                return;
            }
            (string title, string text) = check.Status switch
            {
                UpdateStatus.Current => (Strings.Update_UpToDateTitle, Format(Strings.Update_UpToDate, Home.AboutWindow.Version)),
                UpdateStatus.Unreachable => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorOffline),
                _ => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorServer),
            };
            await Present(new AlertDialog(title, text, [Strings.Common_OK]), AppWindows.Latest);
        }
        finally { s_menuCheck = false; }
    }

    /// <summary>
    /// The update section of the settings page.
    /// </summary>
    public static IEnumerable<UIElement> SettingsSection()
    {
        Preferences preferences = Preferences.Shared;
        ProgressBar busy = new()
        {
            IsIndeterminate = true,
            Width = 48,
            Height = 4,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        Button updateNow = new()
        {
            Content = Strings.Update_Now,
            MinWidth = 96,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Button checkNow = new()
        {
            Content = Strings.Update_CheckNow,
            MinWidth = 96,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Assigned later from the header row before the click handler is attached, so CheckClick
        // never sees null.
        TextBlock statusText = null!;
        if (Application.Current.TryFindResource("AccentButtonStyle") is Style accentStyle)
            updateNow.Style = accentStyle;
        // Run again after each check, so the install button follows the stored state.
        void SetButtonVisibility()
            => updateNow.Visibility = Available is not null ? Visibility.Visible : Visibility.Collapsed;
        SetButtonVisibility();
        updateNow.Click += (_, _) =>
        {
            if (Available is not { } update) return;
            if (update.Installer is null) LinkOpener.Open(update.Download);
            else SelfUpdate.Shared.Install(update);
        };
        async void CheckClick(object sender, RoutedEventArgs e)
        {
            checkNow.IsEnabled = false;
            busy.Visibility = Visibility.Visible;
            statusText.Text = Strings.Update_Checking;
            UpdateCheck check;
            // The finally block restores the button and spinner even when the check throws.
            try { check = DirectApp.Updates is { } notifier ? await notifier.CheckAsync(false) : new UpdateCheck(UpdateStatus.NotConfigured); }
            catch (Exception) { check = new UpdateCheck(UpdateStatus.NotConfigured); }
            finally
            {
                busy.Visibility = Visibility.Collapsed;
                checkNow.IsEnabled = true;
            }
            statusText.Text = check.Status switch
            {
                UpdateStatus.Available => Format(Strings.Update_Available, Format(check.Update!.Version)),
                UpdateStatus.Current => Format(Strings.Update_UpToDate, Home.AboutWindow.Version),
                UpdateStatus.Unreachable => Strings.Update_ErrorOffline,
                _ => Strings.Update_ErrorServer,
            };
            SetButtonVisibility();
            if (check.Status == UpdateStatus.Available)
                DirectApp.Updates?.Show();
        }
        StackPanel actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        actions.Children.Add(busy);
        actions.Children.Add(checkNow);
        actions.Children.Add(updateNow);
        // Shows the available version if one is stored, otherwise the running version.
        string headerText = Available is { } available ? Format(Strings.Update_Available, Format(available.Version)) : $"Studio {Home.AboutWindow.Version}";
        Grid headerGrid = Home.SettingsPages.Row(headerText,
            actions
        );
        // Takes the first TextBlock of the row's first StackPanel as the status line, so it
        // depends on the layout that Row builds.
        statusText = headerGrid.Children.OfType<StackPanel>().First().Children.OfType<TextBlock>().First();
        // Polite live setting makes screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        // Attached only now, once statusText is set.
        checkNow.Click += CheckClick;
        yield return Home.SettingsPages.HeadingText(Strings.Update_Section);
        yield return Home.SettingsPages.Card(
            Home.SettingsPages.Row(Strings.Update_CheckAutomatically,
                Home.SettingsPages.Switch(preferences.CheckForUpdates, value => preferences.CheckForUpdates = value)),
            headerGrid
        );
        yield return Home.SettingsPages.FooterText(Strings.Update_Note);
    }
}

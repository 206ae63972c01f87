/*
 * Updates the app in place by downloading the new installer into a temp folder and launching it.
 * It then quits the app. Install shows one progress window, which is kept in _window and used as
 * the "update in progress" flag, and streams download progress into it. A user cancel simply
 * closes it. After download, QuitAndInstall postpones until no recording runs and no editor is
 * dirty. It then starts the installer with silent switches and quits. Any download or launch
 * failure is logged and offers to open the download link by hand.
 */
using System.Diagnostics;
using System.Net.Http;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Recording;
using TorveTra.Resources;

namespace TorveTra.Direct {

    /// <summary>Downloads the setup program for Windows and runs it.</summary>
    public sealed class SelfUpdate {

        /// <summary>The shared instance.</summary>
        public static SelfUpdate Shared { get; } = new();

        /// <summary>
        /// No client timeout, so long downloads are not cut off; only the cancel token stops them.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        static string Folder => Path.Combine(Path.GetTempPath(), "TorveTra Update");

        UpdateProgressWindow? _window;

        /// <summary>Downloads and starts the new version's installer, then quits.</summary>
        public async void Install(UpdateInfo update) {
            // A second call while an update runs only brings the existing progress window forward.
            if (_window is not null) { _window.BringToFront(); return; }
            UpdateInstaller? installer = update.Installer;
            if (installer is null) { Failed(update); return; }
            var cancel = new CancellationTokenSource();
            var window = new UpdateProgressWindow(cancel.Cancel);
            _window = window;
            window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
            AppWindows.Track(window);
            window.Show();
            window.Activate();
            string path;
            try {
                try {
                    // Clears leftovers from earlier runs; failure to delete is ignored and the
                    // download still proceeds.
                    if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
                } catch (Exception) { }
                path = await new UpdateDownloader(Http).DownloadAsync(installer, Folder, new Progress<double>(window.ShowDownloading), cancel.Token);
            } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                Close();
                return;
            } catch (Exception error) {
                Log.Write(error);
                Close();
                Failed(update);
                return;
            }
            QuitAndInstall(path, update);
        }

        /// <summary>Whether a recording is running or an editor has unsaved changes.</summary>
        static bool IsBusy()
            => SessionController.Shared.IsRunning || AppWindows.OfType<EditorWindow>().Any(w => w.IsDirty);

        void QuitAndInstall(string path, UpdateInfo update) {
            // If the progress window was closed meanwhile, the install is dropped.
            if (_window is not { } window) return;
            if (IsBusy()) {
                // Re-runs this same check through the window's callback until nothing is busy.
                window.ShowWaitingToQuit(() => QuitAndInstall(path, update));
                return;
            }
            window.ShowInstalling();
            try {
                Process.Start(new ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH") {
                    UseShellExecute = true
                });
            } catch (Exception error) {
                Log.Write(error);
                Close();
                Failed(update);
                return;
            }
            // Quits only after the installer process has started.
            AppQuit.Quit();
        }

        void Close() {
            _window?.CloseQuietly();
            _window = null;
        }

        static async void Failed(UpdateInfo update) {
            var alert = new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText,
                                        [Strings.Update_Download, Strings.Common_Cancel], 1);
            // Button 0 is Download; it opens the installer's file link, or the general download
            // link when there is no installer.
            if (await alert.Present(AppWindows.Latest) == 0)
                LinkOpener.Open(update.Installer?.File ?? update.Download);
        }
    }
}

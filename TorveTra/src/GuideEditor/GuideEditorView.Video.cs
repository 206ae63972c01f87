using System.Windows;
using System.Windows.Controls;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Home;
using TorveTra.Recording;
using TorveTra.Resources;

namespace TorveTra.GuideEditor;

public sealed partial class GuideEditorView
{
    /// <summary>Draws and encodes a video project of the guide away from the window, places it among the projects and opens it.</summary>
    async partial void MakeVideo(Button button)
    {
        // The video is encoded, so it needs what every video does.
        if (!MediaFoundationCheck.VideosWork(_owner)) return;
        button.IsEnabled = false;
        try
        {
            var guide = _model.Guide.Clone();
            string folder = _model.Folder, staging = StorageLocations.StagingFolder;
            var look = Preferences.Shared.NewProjectStyle;
            string made = await Task.Run(() => GuideVideoMaker.MakeProject(guide, folder, look, staging));
            Opener.PlaceAndOpen(made, guide.DisplayTitle);
        }
        catch (Exception problem)
        {
            Log.Write(problem);
            MessageDialog.Show(_owner, Strings.GuideEditor_VideoFailed, problem.Message, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
}

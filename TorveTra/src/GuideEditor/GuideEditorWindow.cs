using System.Globalization;
using System.Windows;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Resources;

namespace TorveTra.GuideEditor;

/// <summary>A guide opened on its own, in a window of its own that writes everything to disk as it closes.</summary>
public sealed class GuideEditorWindow : Window
{
    private readonly GuideEditorModel _model;

    /// <summary>Opens the guide in <paramref name="folder"/>, or brings forward the window it is open in already.</summary>
    public static void Open(string folder)
    {
        string full = Path.GetFullPath(folder);
        if (AppWindows.OfType<GuideEditorWindow>().FirstOrDefault(w => string.Equals(w._model.Folder, full, StringComparison.OrdinalIgnoreCase)) is { } open)
        {
            AppWindows.Activate(open);
            return;
        }
        GuideEditorModel model;
        try
        {
            model = GuideEditorModel.Open(full);
        }
        catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException)
        {
            Log.Write(error);
            MessageDialog.Show(AppWindows.Latest, string.Format(CultureInfo.CurrentCulture, Strings.Editor_GuideUnreadable, error.Message), null, MessageBoxImage.Error);
            return;
        }
        var window = new GuideEditorWindow(model);
        if (AppWindows.Offscreen) AppWindows.PlaceOffscreen(window);
        AppWindows.Track(window);
        window.Show();
        AppWindows.Activate(window);
    }

    private GuideEditorWindow(GuideEditorModel model)
    {
        _model = model;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = model.Guide.DisplayTitle;
        Width = 1280; Height = 800;
        MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        Content = new GuideEditorView(model, this);
        model.Changed += OnChanged;
        Closed += (_, _) =>
        {
            model.Changed -= OnChanged;
            model.Close();
        };
    }

    private void OnChanged(GuideEditorModel.Changes changes) => Title = _model.Guide.DisplayTitle;
}

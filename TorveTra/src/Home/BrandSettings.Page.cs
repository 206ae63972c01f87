using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorveTra.Foundation;
using TorveTra.Resources;

using SetPage = TorveTra.Home.SettingsPages;

namespace TorveTra.Home;

public static partial class BrandSettings
{
    private sealed partial class BrandPage
    {
        /// <summary>The installed typefaces by name, read once.</summary>
        private static List<string>? s_fonts;

        /// <summary>Draws the page from the brand as it is now: the colour, the logo and the typeface.</summary>
        private void Build()
        {
            var brand = BrandKit.Shared;
            Children.Clear();
            Children.Add(SetPage.Secondary(Strings.Brand_Intro));

            // The colour: switched on at the app's own accent, then any swatch or hex.
            var rows = new List<UIElement>
            {
                SetPage.Row(Strings.Brand_UseColor, SetPage.Switch(brand.Color is not null,
                    on => brand.Color = on ? DefaultColor : null)),
            };
            if (brand.Color is { } color) rows.Add(ColorChoice(color, chosen => brand.Color = chosen));

            // The logo: a look at it, and a way to choose or drop it; why the last choice failed, if it did.
            var logo = new StackPanel { Orientation = Orientation.Horizontal };
            var buttons = new List<UIElement> { SetPage.Button(Strings.Inspector_ChooseLogo, ChooseLogo) };
            if (brand.Logo is { } file)
            {
                buttons.Add(SetPage.Button(Strings.Inspector_Remove, () => brand.SetLogo(null)));
                // Read whole at once, so the file is free to go when another logo replaces it.
                try
                {
                    logo.Children.Add(new Image
                    {
                        Source = BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
                        Height = 32,
                        MaxWidth = 96,
                        Margin = new Thickness(0, 0, 12, 0),
                    });
                }
                catch (Exception error) when (error is IOException or NotSupportedException or FormatException) { Log.Write(error); }
            }
            logo.Children.Add(SetPage.Buttons([.. buttons]));
            var logoRow = SetPage.Row(Strings.Brand_Logo, logo, _problem ?? (brand.Logo is null ? Strings.Brand_NoLogo : null));
            if (_problem is not null)
                logoRow.Children.OfType<StackPanel>().First().Children.OfType<TextBlock>().Last()
                    .SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            rows.Add(logoRow);

            // The typeface: the standard one, or any installed.
            var fonts = s_fonts ??= [.. Fonts.SystemFontFamilies.Select(f => f.Source).Order(StringComparer.CurrentCultureIgnoreCase)];
            rows.Add(SetPage.Row(Strings.Brand_Font, SetPage.Choice([Strings.Brand_StandardFont, .. fonts],
                brand.FontFamily is { } family ? fonts.IndexOf(family) + 1 : 0,
                index => brand.FontFamily = index == 0 ? null : fonts[index - 1])));

            Children.Add(SetPage.Card([.. rows]));
        }
    }
}

/*
 * Builds the whole splash layout in code, with no XAML. The window itself is transparent and has
 * no system frame. The visible shape is a white Border with rounded corners, and ClipToBounds
 * trims its children to those corners. Inside, a DockPanel puts a thin accent strip at the top and
 * the progress bar with version text at the bottom. The logo and tagline panel comes last, so it
 * fills the remaining middle area and centres itself there. Colours come from the application's
 * AccentBrush resource plus fixed hex values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Avalonia.Layout;

namespace BriroNor.UI.Views;

/// <summary>
/// Frameless splash window shown at startup: an accent header strip, the
/// logo, an indeterminate progress bar with the version, and the branding
/// tagline.
/// </summary>
public sealed class SplashWindow : Window
{
    public SplashWindow(Branding brand)
    {
        Width = 560;
        Height = 330;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // No system title bar or border is drawn, so the user cannot drag or close the window
        // through window chrome.
        SystemDecorations = WindowDecorations.None;
        ShowInTaskbar = true;
        Title = brand.AppTitle;
        // The icon stream is opened from the brand assets at construction time, so the asset must
        // be packaged.
        Icon = new WindowIcon(AssetLoader.Open(Branding.BrandAsset("app.ico")));
        // A transparent background, together with the transparency hint below, lets the area
        // outside the rounded border show through instead of painting square corners.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        string version = Branding.Version;
        // Application.Current is dereferenced and AccentBrush is looked up, so the application and
        // its resources must be loaded before this window is created.
        var accent = (IBrush)Application.Current!.Resources["AccentBrush"]!;

        // DockPanel fills its last child by default, which is why the logo panel, added after the
        // top and bottom docked children, takes up the centre.
        Content = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            BorderBrush = new SolidColorBrush(Color.Parse("#E4E8EE")),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new DockPanel
            {
                Children =
                {
                    // Header strip in the accent colour.
                    new Border
                    {
                        // As the first child docked to the top, this 5 px strip runs across the
                        // full width above everything else.
                        Height = 5,
                        Background = accent,
                        [DockPanel.DockProperty] = Dock.Top
                    },
                    // Progress + version, docked to the bottom.
                    new StackPanel
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Margin = new Thickness(40, 0, 40, 26),
                        Spacing = 10,
                        Children =
                        {
                            new ProgressBar
                            {
                                // Indeterminate mode animates without any progress value, since
                                // nothing here reports how far startup has got.
                                IsIndeterminate = true,
                                Height = 4,
                                MinHeight = 4,
                                Foreground = accent,
                                Background = new SolidColorBrush(Color.Parse("#EEF1F5"))
                            },
                            new TextBlock
                            {
                                Text = "Version " + version + "  ·  Starting…",
                                FontSize = 12,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Foreground = new SolidColorBrush(Color.Parse("#667085"))
                            }
                        }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 18,
                        Children =
                        {
                            new Avalonia.Svg.Skia.Svg(new Uri("avares://BriroNor.UI/"))
                            {
                                // The path is resolved against the base URI given above, so it
                                // points at the logo packaged as an asset of BriroNor.UI.
                                Path = "/Assets/Brand/logo.svg",
                                Width = 340,
                                Height = 80,
                                Stretch = Stretch.Uniform
                            },
                            new TextBlock
                            {
                                Text = brand.Tagline,
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Foreground = new SolidColorBrush(Color.Parse("#101828"))
                            }
                        }
                    }
                }
            }
        };
    }
}

using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace BriroNor.UI;

/// <summary>The look every tool shares: the Fluent theme, the brand's brushes, the styles of the
/// classes the views use, and the icons.</summary>
public static class BrandTheme
{
    /// <summary>The icon art is missing; every icon is this blank placeholder ring.</summary>
    static readonly string Placeholder = "M12,3 A9,9 0 1 1 11.99,3 Z M12,5 A7,7 0 1 0 12.01,5 Z";

    static readonly string[] ResourceIcons =
        ["Key", "Cart", "Info", "FolderOpen", "Search", "Alert", "Shield", "Offline", "Check", "Save", "Convert"];

    public static Geometry Icon(string name) => Geometry.Parse(Placeholder);

    public static void Apply(Application app, Branding brand)
    {
        app.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        app.Styles.Add(new FluentTheme());
        app.Styles.Add(new StyleInclude(new Uri("avares://BriroNor.UI/"))
        {
            Source = new Uri("avares://BriroNor.UI/src/Themes/BrandStyles.axaml"),
        });
        var accent = Color.Parse(brand.AccentColor);
        app.Resources["AccentBrush"] = new SolidColorBrush(accent);
        app.Resources["AccentSoftBrush"] = new SolidColorBrush(accent, 0.1);
        app.Resources["LineBrush"] = new SolidColorBrush(Color.Parse("#E4E8EE"));
        app.Resources["PageBrush"] = new SolidColorBrush(Color.Parse("#F7F8FA"));
        app.Resources["OkBrush"] = new SolidColorBrush(Color.Parse("#12B76A"));
        app.Resources["OkSoftBrush"] = new SolidColorBrush(Color.Parse("#D1FADF"));
        foreach (var name in ResourceIcons) app.Resources["Icon" + name] = Icon(name);
    }
}

using Avalonia.Controls;

namespace BriroNor.UI.Views;

/// <summary>The view of a <see cref="ViewModels.PreviewViewModel"/>: folder tree, message list and
/// reading pane.</summary>
public partial class PreviewPane : UserControl
{
    public PreviewPane() => InitializeComponent();
}

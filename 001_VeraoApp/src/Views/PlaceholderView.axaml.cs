using Avalonia.Controls;

namespace Verao.App.Views;

/// <summary>Uma seção ainda por fazer: o que ela terá.</summary>
public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}

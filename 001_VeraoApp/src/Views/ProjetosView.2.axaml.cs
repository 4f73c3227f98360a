/*
 * Holds a shared items-panel template for the projects view that lays items out in horizontal
 * rows, wrapping when space runs out.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.App.ViewModels;
using Velopack;

namespace Verao.App.Views;

public partial class ProjetosView : UserControl
{
    /// <summary>
    /// Being static, one template serves every view instance, and each build runs the lambda to
    /// create a new WrapPanel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ProjetosItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal
    });
}

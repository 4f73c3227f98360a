/*
 * Code-behind that loads its XAML and forwards the load event and the save, invite and exit button
 * clicks to the view model's load, save, invite and exit methods, doing nothing while no such view
 * model is bound.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Verao.App.ViewModels;

namespace Verao.App.Views;

/// <summary>
/// Configurações — dados do escritório (admin), dados da conta e aparência.
/// </summary>
public partial class ConfiguracoesView : UserControl
{
    public ConfiguracoesView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Null whenever DataContext is unset or is another type, which is why every handler checks it
    /// first.
    /// </summary>
    private ConfiguracoesViewModel? Vm => DataContext as ConfiguracoesViewModel;

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Loading waits for the base handler and is awaited without blocking the UI thread.
        if (Vm != null) await Vm.CarregarAsync();
    }

    private async void Salvar_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm != null) await Vm.SalvarAsync();
    }

    private async void Convidar_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm != null) await Vm.ConvidarAsync();
    }

    /// <summary>
    /// Exit is the only action called synchronously.
    /// </summary>
    private void Sair_Click(object? sender, RoutedEventArgs e) => Vm?.Sair();
}

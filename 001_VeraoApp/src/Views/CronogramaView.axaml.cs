/*
 * Sends the panel's close and delete events, veil clicks and Escape presses to the
 * CronogramaViewModel in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Verao.App.ViewModels;

namespace Verao.App.Views;

public partial class CronogramaView : UserControl
{
    public CronogramaView()
    {
        InitializeComponent();

        // Modelo is read each time an event fires, so the handlers do nothing while DataContext is
        // not a CronogramaViewModel.
        Painel.Fechou += () => Modelo?.FecharPainel();
        Painel.Excluiu += id => Modelo?.ExcluirTarefa(id);
    }

    private CronogramaViewModel? Modelo => DataContext as CronogramaViewModel;

    // Clique no veu: fecha o painel e nada mais (sem deselecionar).
    private void Veu_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Modelo?.FecharPainel();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is consumed only while the panel is open; otherwise base handling runs.
        if (e.Key == Key.Escape && Modelo?.PainelAberto == true)
        {
            Modelo.FecharPainel();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Verao.App.ViewModels;

namespace Verao.App.Views;

public partial class TempoView : UserControl
{
    // tarefa que estava escolhida quando o campo ganhou foco — restaurada
    // se o usuário sair sem escolher nada do que digitou
    private OpcaoTempo? _tarefaAntes;

    public TempoView()
    {
        InitializeComponent();
    }

    private TempoViewModel? Modelo => DataContext as TempoViewModel;

    private Window? Janela => TopLevel.GetTopLevel(this) as Window;

    // Com o formulário aberto, Esc volta sem salvar — é o equivalente a
    // "cancelar".
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Modelo?.FormularioAberto == true)
        {
            Modelo.CancelarCommand.Execute(null);
            // Marked handled so the Escape goes no further once the form is cancelled.
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void Tarefa_GotFocus(object? sender, RoutedEventArgs e)
    {
        // Limpar o texto transforma o toque num "buscar outra tarefa":
        // a lista abre do zero.
        if (sender is not AutoCompleteBox caixa || Modelo == null)
        {
            return;
        }

        // Must be read before TextoTarefa is emptied, so the task in use can still be restored on
        // LostFocus.
        _tarefaAntes = Modelo.TarefaEscolhida;
        Modelo.TextoTarefa = "";
        caixa.IsDropDownOpen = true;
    }

    private void Tarefa_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (Modelo == null)
        {
            return;
        }

        // Tocou em “buscar outra tarefa” e saiu sem escolher nada: o
        // campo volta ao que estava — a tarefa em uso segue em uso.
        Modelo.TarefaEscolhida ??= _tarefaAntes;
        // Runs after the restore above, so it sees the task that ends up selected.
        Modelo.ConfirmarTextoTarefa();
    }

    // toda exclusão pede confirmação antes de apagar.
    private async void Excluir_Click(object? sender, RoutedEventArgs e)
    {
        // The row comes through the button's Tag. Without a window the dialog cannot be shown, so
        // nothing is deleted.
        if (sender is not Button { Tag: RegistroTempoViewModel linha } || Modelo == null || Janela == null)
        {
            return;
        }

        if (await AvisoDialog.Perguntar(
            Janela,
            "Excluir este lançamento?",
            $"{linha.DuracaoTexto} em “{linha.Tarefa}”, {linha.DiaTexto}. Esta ação não pode ser desfeita.",
            "Excluir"))
        {
            Modelo.Excluir(linha.Id);
        }
    }
}

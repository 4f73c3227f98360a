/*
 * Code-behind for the team list. Escape returns from an open record, and a left press on a row
 * opens that member's record. The row's delete button and the record's delete button both go
 * through one confirmation, which states how many tasks the member has before it calls the view
 * model's Excluir.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Verao.App.ViewModels;

namespace Verao.App.Views;

/// <summary>A equipe: a lista dos integrantes e a ficha do aberto (MembroView).</summary>
public partial class EquipeView : UserControl
{
    public EquipeView()
    {
        InitializeComponent();
    }

    private EquipeViewModel? Modelo => DataContext as EquipeViewModel;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is consumed only while a record is open. Otherwise it goes on to the base
        // handling.
        if (e.Key == Key.Escape && Modelo?.EstaEditando == true)
        {
            Modelo.VoltarCommand.Execute(null);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void Linha_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // O botão de excluir da linha não abre a ficha.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || (e.Source is Visual origem && origem.FindAncestorOfType<Button>(includeSelf: true) is not null))
            return;
        // The member comes from the DataContext of the row's Border.
        if (sender is Border { DataContext: MembroViewModel membro })
            Modelo?.Abrir(membro);
    }

    private async void ExcluirDaLista_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: MembroViewModel membro })
            await PerguntarEExcluir(membro);
    }

    private async void Excluir_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo?.Editando is { } membro)
            await PerguntarEExcluir(membro);
    }

    private async Task PerguntarEExcluir(MembroViewModel membro)
    {
        // Without a window to own the dialog, nothing is asked and nothing is deleted.
        if (Modelo is null || TopLevel.GetTopLevel(this) is not Window janela)
            return;
        var tarefas = Modelo.ContarTarefas(membro);
        // The task count is read before the question is shown. For example, 3 tasks gives "3
        // tarefas ficam sem responsável."
        var detalhe = tarefas switch
        {
            0 => "Não há tarefas com este integrante.",
            1 => "1 tarefa fica sem responsável.",
            _ => $"{tarefas} tarefas ficam sem responsável.",
        };
        // Deletes only when the dialog returns true for the "Excluir" choice.
        if (await AvisoDialog.Perguntar(janela, $"Excluir “{membro.Nome}”?",
                $"{detalhe} Esta ação não pode ser desfeita.", "Excluir"))
            Modelo.Excluir(membro);
    }
}

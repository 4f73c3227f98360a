/*
 * Code-behind for a contacts view. A left click on a row opens that contact for editing through
 * the view model, and Escape while editing runs the back command. Both delete buttons, one in the
 * row and one in the editor, share one confirmation step before removal. The view model and owner
 * window are looked up afresh on each use.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Verao.App.ViewModels;

namespace Verao.App.Views;

public partial class ContatosView : UserControl
{
    public ContatosView()
    {
        InitializeComponent();
    }

    private ContatosViewModel? Modelo => DataContext as ContatosViewModel;

    private Window? Janela => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Escape is consumed only while editing; otherwise the key passes on to base handling.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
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
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Cliques nos botões de ação (ex.: "Excluir contato") não devem disparar a edição da linha.
        if (e.Source is Visual origem && origem.FindAncestorOfType<Button>(includeSelf: true) is not null)
            return;

        // The row Border carries its contact as DataContext; any other sender is ignored.
        if (sender is Border { DataContext: ContatoViewModel contato })
            Modelo?.Abrir(contato);
    }

    private async void ExcluirDaLista_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { DataContext: ContatoViewModel contato })
            await PerguntarEExcluir(contato);
    }

    private async void Excluir_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Modelo?.Editando is { } contato)
            await PerguntarEExcluir(contato);
    }

    private async Task PerguntarEExcluir(ContatoViewModel contato)
    {
        // If there is no view model or no hosting Window, the user is not asked and nothing is
        // deleted.
        if (Modelo is null || Janela is null)
            return;

        var confirmar = await AvisoDialog.Perguntar(
            Janela,
            $"Excluir “{contato.Nome}”?",
            "O contato será removido do cadastro. Esta ação não pode ser desfeita.",
            "Excluir");
        // Only a true answer deletes; cancelling leaves the contact as it was.
        if (confirmar)
            Modelo.Excluir(contato);
    }
}

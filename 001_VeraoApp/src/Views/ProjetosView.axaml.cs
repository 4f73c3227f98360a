using System;
using Avalonia;
using Verao.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Verao.App.Views;

public partial class ProjetosView : UserControl
{
    /// <summary>
    /// Card whose context menu was opened most recently; the Edit and Delete menu items act on it.
    /// It stays null until the first context request and keeps the last card after the menu closes.
    /// </summary>
    private ProjetoCardViewModel? _projetoDoMenu;

    public ProjetosView()
    {
        InitializeComponent();
        Grade.ItemsPanel = ProjetosItemsPanel;
        // Each ProjetoCardViewModel item gets a card from CriarCartaoProjeto; both lambda
        // parameters are ignored.
        Grade.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ProjetoCardViewModel>((_, _) => CriarCartaoProjeto());
        // Tunnel routing makes this handler see every press in the view on its way down, before
        // the pressed child control receives it.
        AddHandler(PointerPressedEvent, AoClicarNaTela, RoutingStrategies.Tunnel);
    }

    private ProjetosViewModel? Modelo => DataContext as ProjetosViewModel;
    private Window? Janela => TopLevel.GetTopLevel(this) as Window;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is consumed only while the panel is open; otherwise the key goes on to the base
        // handler.
        if (e.Key == Key.Escape && Modelo?.PainelAberto == true)
        {
            Modelo.FecharPainel();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void AoClicarNaTela(object? sender, PointerPressedEventArgs e)
    {
        // Nothing is committed when no edit is active.
        if (Modelo?.Edicao is null) return;
        // A press inside a TextBox, or any of its descendants, is skipped so that editing a field
        // is not cut short; any other press commits all pending edits.
        if (e.Source is Visual v && v.FindAncestorOfType<TextBox>(includeSelf: true) is not null) return;
        Modelo.Edicao.ConfirmarTudo();
    }

    private void Projeto_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var ponto = e.GetCurrentPoint(this);
        // Only the left button opens a project, so a right click can raise the context menu
        // without opening it.
        if (!ponto.Properties.IsLeftButtonPressed) return;
        if (sender is Border { DataContext: ProjetoCardViewModel projeto })
            Modelo?.Abrir(projeto);
    }

    private void Projeto_ContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is Border { DataContext: ProjetoCardViewModel projeto })
            _projetoDoMenu = projeto;
    }

    private void MenuEditar_Click(object? sender, RoutedEventArgs e)
    {
        if (_projetoDoMenu is not null)
            Modelo?.Abrir(_projetoDoMenu);
    }

    private async void MenuExcluir_Click(object? sender, RoutedEventArgs e)
    {
        if (_projetoDoMenu is not null)
            await PerguntarEExcluir(_projetoDoMenu.Id, _projetoDoMenu.Nome);
    }

    private void Veu_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Modelo?.FecharPainel();
        // Marking the press handled keeps a click on the veil from acting on anything else once
        // the panel is closed.
        e.Handled = true;
    }

    private void FecharPainel_Click(object? sender, RoutedEventArgs e) => Modelo?.FecharPainel();

    private void AplicarModelo_Click(object? sender, RoutedEventArgs e) => Modelo?.Edicao?.AplicarModelo();

    private async void ExcluirProjeto_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo?.Edicao is { } ed)
            await PerguntarEExcluir(ed.Id, ed.Nome);
    }

    private async System.Threading.Tasks.Task PerguntarEExcluir(Guid id, string nome)
    {
        // Returns quietly when there is no view model or the view is not hosted in a Window, since
        // the dialog needs a parent window.
        if (Modelo is null || Janela is null) return;
        int tarefas = Modelo.ContarTarefas(id);
        // The message depends on the task count: for example, 3 tasks gives "Há 3 tarefas neste
        // projeto…", while 0 gives the plain removal warning.
        string msg = tarefas switch
        {
            0 => "O projeto será removido. Esta ação não pode ser desfeita.",
            1 => "Há 1 tarefa neste projeto. Ela não será apagada, apenas ficará sem projeto.",
            _ => $"Há {tarefas} tarefas neste projeto. Elas não serão apagadas, apenas ficarão sem projeto."
        };
        bool ok = await AvisoDialog.Perguntar(Janela, $"Excluir o projeto “{nome}”?", msg, "Excluir");
        // The project is removed only if the dialog returns true.
        if (ok) Modelo.Excluir(id);
    }

    private void Nome_LostFocus(object? sender, RoutedEventArgs e) => Modelo?.Edicao?.ConfirmarNome();
    private void Codigo_LostFocus(object? sender, RoutedEventArgs e) => Modelo?.Edicao?.ConfirmarCodigo();
    private void Cliente_LostFocus(object? sender, RoutedEventArgs e) => Modelo?.Edicao?.ConfirmarCliente();

    private void Nome_KeyDown(object? sender, KeyEventArgs e)
        => AoTeclar(e, () => Modelo?.Edicao?.ConfirmarNome());
    private void Codigo_KeyDown(object? sender, KeyEventArgs e)
        => AoTeclar(e, () => Modelo?.Edicao?.ConfirmarCodigo());
    private void Cliente_KeyDown(object? sender, KeyEventArgs e)
        => AoTeclar(e, () => Modelo?.Edicao?.ConfirmarCliente());

    private static void AoTeclar(KeyEventArgs e, Action confirmar)
    {
        // Enter and Escape both commit the field; Escape does not revert it. Any other key is left
        // unhandled.
        if (e.Key != Key.Enter && e.Key != Key.Escape) return;
        confirmar();
        e.Handled = true;
    }
}

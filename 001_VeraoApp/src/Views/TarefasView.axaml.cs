using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Verao.App.ViewModels;

namespace Verao.App.Views;

/// <summary>O quadro Kanban: colunas, cartões arrastáveis entre elas e a ficha da tarefa aberta.</summary>
public partial class TarefasView : UserControl
{
    /// <summary>O cartão arrastado dentro do processo.</summary>
    private static readonly DataFormat<TarefaViewModel> FormatoCartao =
        DataFormat.CreateInProcessFormat<TarefaViewModel>("gea-cartao-quadro");

    /// <summary>O botão que desceu sobre um cartão; passar de alguns pixels dali vira arraste.</summary>
    private PointerPressedEventArgs? _pressionado;

    public TarefasView()
    {
        InitializeComponent();
        Painel.Fechou += () => Modelo?.FecharPainel();
        Painel.Excluiu += _ => Modelo?.ExcluirTarefaAbertaCommand.Execute(null);
        AddHandler(DragDrop.DragOverEvent, AoArrastarSobre);
        AddHandler(DragDrop.DropEvent, AoSoltar);
    }

    private TarefasViewModel? Modelo => DataContext as TarefasViewModel;

    private Window? Janela => TopLevel.GetTopLevel(this) as Window;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Modelo?.PainelAberto == true)
        {
            Modelo.FecharPainel();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void Veu_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Modelo?.FecharPainel();
        e.Handled = true;
    }

    // ---- subtítulo ----

    private void Subtitulo_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Modelo is null) return;
        Modelo.EditandoSubtitulo = true;
        SubtituloCaixa.Focus();
    }

    private void Subtitulo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Modelo?.ConfirmarSubtitulo();
        e.Handled = true;
    }

    private void Subtitulo_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (Modelo?.EditandoSubtitulo == true) Modelo.ConfirmarSubtitulo();
    }

    // ---- colunas ----

    private void NomeColuna_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: ColunaViewModel coluna }) coluna.Editando = true;
    }

    private void NomeColuna_Aparece(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is TextBox { DataContext: ColunaViewModel { Editando: true } } caixa) { caixa.Focus(); caixa.SelectAll(); }
    }

    /// <summary>O toque duplo mostra a caixa que já estava na árvore: o cursor vai para ela quando aparece, com o nome selecionado para ser substituído.</summary>
    private void NomeColuna_Mudou(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty && sender is TextBox { IsVisible: true } caixa) { caixa.Focus(); caixa.SelectAll(); }
    }

    private void NomeColuna_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not Control { DataContext: ColunaViewModel coluna }) return;
        Modelo?.ConfirmarNomeColuna(coluna);
        e.Handled = true;
    }

    private void NomeColuna_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: ColunaViewModel { Editando: true } coluna }) Modelo?.ConfirmarNomeColuna(coluna);
    }

    private async void ExcluirColuna_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo is not { } modelo || Janela is null || sender is not Control { DataContext: ColunaViewModel coluna }) return;
        if (modelo.ContarTarefas(coluna) > 0)
        {
            await AvisoDialog.Informar(Janela, "A coluna não está vazia",
                $"Mova ou exclua as tarefas de “{coluna.Nome}” antes de excluir a coluna.");
            return;
        }
        if (await AvisoDialog.Perguntar(Janela, $"Excluir a coluna “{coluna.Nome}”?",
                "A coluna sai do quadro. Esta ação não pode ser desfeita.", "Excluir"))
            modelo.ExcluirColuna(coluna);
    }

    private void NovaTarefa_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not Control { DataContext: ColunaViewModel coluna }) return;
        Modelo?.AdicionarTarefa(coluna);
        e.Handled = true;
    }

    private async void ExcluirMarcadas_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo is not { } modelo || Janela is null) return;
        if (await AvisoDialog.Perguntar(Janela, "Excluir as tarefas marcadas?",
                $"{modelo.TextoMarcadas}, com os checklists. Esta ação não pode ser desfeita.", "Excluir"))
            modelo.ExcluirMarcadas();
    }

    // ---- cartões: clique abre (ou marca), arraste move de coluna ----

    private void Cartao_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || (e.Source is Visual origem && origem.FindAncestorOfType<CheckBox>(includeSelf: true) is not null))
            return;
        _pressionado = e;
    }

    private async void Cartao_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressionado is not { } de || Modelo?.Selecionando == true
            || sender is not Border { DataContext: TarefaViewModel cartao }) return;
        var (aqui, antes) = (e.GetPosition(this), de.GetPosition(this));
        if (Math.Abs(aqui.X - antes.X) + Math.Abs(aqui.Y - antes.Y) < 6) return;
        _pressionado = null;
        var dados = new DataTransfer();
        dados.Add(DataTransferItem.Create(FormatoCartao, cartao));
        await DragDrop.DoDragDropAsync(de, dados, DragDropEffects.Move);
    }

    private void Cartao_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_pressionado is null || Modelo is not { } modelo || sender is not Border { DataContext: TarefaViewModel cartao }) return;
        _pressionado = null;
        if (modelo.Selecionando) cartao.Selecionada = !cartao.Selecionada;
        else modelo.AbrirTarefa(cartao);
    }

    private static ColunaViewModel? ColunaSob(DragEventArgs e)
    {
        for (var visual = e.Source as Visual; visual is not null; visual = visual.GetVisualParent())
            if (visual is Border { Tag: ColunaViewModel coluna }) return coluna;
        return null;
    }

    private void AoArrastarSobre(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(FormatoCartao) && ColunaSob(e) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void AoSoltar(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer.TryGetValue(FormatoCartao) is not { } cartao) return;
        if (ColunaSob(e) is { } destino) Modelo?.MoverTarefa(cartao, destino);
        e.Handled = true;
    }
}

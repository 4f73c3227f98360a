using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Verao.App.ViewModels;

namespace Verao.App.Views;

/// <summary>
/// A coluna de edição da tarefa: título, descrição, projeto, responsável, prioridade,
/// prazo, tarefa anterior, início planejado, duração e checklist de subtarefas.
/// </summary>
public partial class EdicaoTarefaView : UserControl
{
    /// <summary>
    /// O formato do item de checklist arrastado dentro do processo.
    /// </summary>
    private static readonly DataFormat<ItemChecklistViewModel> FormatoItem =
        DataFormat.CreateInProcessFormat<ItemChecklistViewModel>("gea-item-checklist-painel");

    public EdicaoTarefaView()
    {
        InitializeComponent();

        // Reordenar o checklist por arraste vale para qualquer interior — a faixa e o
        // pegador —, escutado na coluna.
        AddHandler(DragDrop.DragOverEvent, AoArrastarSobre);
        // Drag events are handled on the column, not on each row, so a drop on any part of a row
        // reaches one handler. The rows still need DragDrop.AllowDrop to receive them.
        AddHandler(DragDrop.DropEvent, AoSoltar);
    }

    /// <summary>
    /// A coluna fecha.
    /// </summary>
    public event Action? Fechou;

    /// <summary>
    /// A tarefa foi excluída.
    /// </summary>
    public event Action<Guid>? Excluiu;

    /// <summary>
    /// Null when the control is not hosted in a Window.
    /// </summary>
    private Window? Janela => TopLevel.GetTopLevel(this) as Window;

    private EdicaoTarefaViewModel? Modelo => DataContext as EdicaoTarefaViewModel;

    private void Fechar_Click(object? sender, RoutedEventArgs e) => Fechou?.Invoke();

    private async void Excluir_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog needs an owner window. Without a model or a window, the click does nothing.
        if (Modelo is not { } edicao || Janela is null)
        {
            return;
        }

        if (await AvisoDialog.Perguntar(
            Janela,
            $"Excluir “{edicao.Titulo}”?",
            "A tarefa e todos os itens do checklist dela serão removidos. Esta ação não pode ser desfeita.",
            "Excluir"))
        {
            // The view only reports the Id. Whoever listens to Excluiu does the actual removal,
            // and only after the user confirms.
            Excluiu?.Invoke(edicao.Id);
        }
    }

    private void Titulo_LostFocus(object? sender, RoutedEventArgs e) => Modelo?.ConfirmarTitulo();

    private void Titulo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Escape)
        {
            // Enter ou Esc confirma o título.
            Modelo?.ConfirmarTitulo();
            // Handled keeps Enter and Esc from going on to other handlers after the title is
            // confirmed.
            e.Handled = true;
        }
    }

    private void Descricao_LostFocus(object? sender, RoutedEventArgs e) =>
        Modelo?.ConfirmarDescricao();

    private void Descricao_KeyDown(object? sender, KeyEventArgs e)
    {
        // Esc confirma — Enter quebra linha, que aqui a caixa aceita.
        if (e.Key != Avalonia.Input.Key.Escape)
        {
            return;
        }

        Modelo?.ConfirmarDescricao();
        e.Handled = true;
    }

    private void Responsavel_LostFocus(object? sender, RoutedEventArgs e) =>
        Modelo?.ConfirmarResponsavel();

    private void Responsavel_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Escape)
        {
            Modelo?.ConfirmarResponsavel();
            e.Handled = true;
        }
    }

    private void Duracao_LostFocus(object? sender, RoutedEventArgs e) => Modelo?.ConfirmarDuracao();

    private void Duracao_KeyDown(object? sender, KeyEventArgs e)
    {
        // O número se confirma com Enter, Esc ou ao perder o foco.
        if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Escape)
        {
            Modelo?.ConfirmarDuracao();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Confirma o texto de um item do checklist ao sair da caixinha.
    /// </summary>
    /// <param name="sender">O campo que perdeu foco.</param>
    /// <param name="e">O evento.</param>
    private void ItemChecklist_LostFocus(object? sender, RoutedEventArgs e)
    {
        // O contexto da caixa é o item; a coluna confirma o texto ao item certo.
        if (sender is TextBox { DataContext: ItemChecklistViewModel item })
        {
            item.ConfirmarTexto();
        }
    }

    /// <summary>
    /// Confirma o texto de um item ao dar Enter ou Esc.
    /// </summary>
    /// <param name="sender">O campo.</param>
    /// <param name="e">O evento.</param>
    private void ItemChecklist_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Avalonia.Input.Key.Enter or Avalonia.Input.Key.Escape))
        {
            return;
        }

        if (sender is TextBox { DataContext: ItemChecklistViewModel item })
        {
            item.ConfirmarTexto();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Adiciona um item novo ao checklist pela Enter na caixinha de adicionar.
    /// </summary>
    /// <param name="sender">A caixinha.</param>
    /// <param name="e">O evento.</param>
    private void NovoItem_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Avalonia.Input.Key.Enter or Avalonia.Input.Key.Return))
        {
            return;
        }

        // The command reads the new item's text from the NovoItemTexto binding, so no parameter is
        // passed.
        Modelo?.AdicionarItemCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Exclui um item do checklist pelo botão da faixa.
    /// </summary>
    /// <param name="sender">O botão.</param>
    /// <param name="e">O evento.</param>
    private void ExcluirItemChecklist_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ItemChecklistViewModel item })
        {
            // The row's data context tells the command which item to remove.
            Modelo?.ExcluirItemCommand.Execute(item);
        }
    }

    /// <summary>
    /// Inicia o arraste de um item do checklist — só pelo pegador, para a caixinha do
    /// texto seguir editável — com ele mesmo como o objeto transportado.
    /// </summary>
    /// <param name="sender">A faixa.</param>
    /// <param name="e">O evento.</param>
    private async void ItemChecklist_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press that starts on the handle of a row Border starts a drag. The item
        // itself is what the drag carries.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            VeioDoPegador(e.Source) &&
            sender is Border { DataContext: ItemChecklistViewModel item })
        {
            var dados = new DataTransfer();
            dados.Add(DataTransferItem.Create(FormatoItem, item));
            // The reorder happens in AoSoltar, not here. This await only ends once the drag does.
            await DragDrop.DoDragDropAsync(e, dados, DragDropEffects.Move);
        }
    }

    /// <summary>
    /// O ponteiro veio do pegador — a alça de reordenar — e não da caixinha do texto, que
    /// abre a própria edição ali mesmo? A faixa escuta o evento vindo das duas.
    /// </summary>
    /// <param name="origem">A origem do evento.</param>
    /// <returns>Verdadeiro se veio do pegador.</returns>
    private static bool VeioDoPegador(object? origem)
    {
        // Any ancestor Border with the "pegador" class counts, so pressing the path inside the
        // handle also starts a drag. A press on the text box or checkbox finds no handle and
        // leaves editing alone.
        for (var visual = origem as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Border { Classes: { } classes } && classes.Contains("pegador"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Aceita o arraste do checklist — e só ele.
    /// </summary>
    /// <param name="sender">A coluna.</param>
    /// <param name="e">O evento.</param>
    private void AoArrastarSobre(object? sender, DragEventArgs e)
    {
        // Shows Move only while a checklist item is dragged over a row. Other data, or a spot
        // between rows, shows None.
        e.DragEffects = e.DataTransfer.Contains(FormatoItem) &&
                        ItemSob(e) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Move o item arrastado para onde ele foi largado.
    /// </summary>
    /// <param name="sender">A coluna.</param>
    /// <param name="e">O evento.</param>
    private void AoSoltar(object? sender, DragEventArgs e)
    {
        // A drop without the in-process item format is ignored and stays unhandled.
        if (e.DataTransfer.TryGetValue(FormatoItem) is not { } arrastado)
        {
            return;
        }

        if (ItemSob(e) is { } alvo)
        {
            Modelo?.MoverItem(arrastado, alvo);
        }

        // Marked handled even when the drop lands outside a row and nothing moves.
        e.Handled = true;
    }

    /// <summary>
    /// O item de checklist sob a origem do arraste, pela etiqueta posta em cada faixa.
    /// </summary>
    /// <param name="e">O evento do arraste.</param>
    /// <returns>O item, ou nulo se a origem não está em um item do checklist.</returns>
    private static ItemChecklistViewModel? ItemSob(DragEventArgs e)
    {
        // Walks up from the drop source to the first row Border, whose Tag holds its item. Returns
        // null over padding, the new-item box or anything else outside a row, so those spots take
        // no drop.
        for (var visual = e.Source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Border { Tag: ItemChecklistViewModel item })
            {
                return item;
            }
        }

        return null;
    }
}

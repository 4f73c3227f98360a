/*
 * Drives the template screen. It turns clicks and keys into calls on ModelosViewModel and its
 * stage, task and checklist-item view models, which it finds through each control's DataContext.
 * It also runs the file pickers for import and export through ModelosEmArquivo. The view model's
 * PedirFoco event brings the view back to scroll to a task row and focus it. Confirmation and
 * error messages go through AvisoDialog, and every handler quietly stops when the view model or
 * the window is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Verao.App.ViewModels;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.Views;

/// <summary>
/// <para>A área de Templates: importar e exportar modelos, ver um modelo como cronograma e
/// editar as etapas, tarefas e checklists dele. O cronograma reaproveita a view do
/// projeto (<see cref="Gantt"/>).</para>
/// </summary>
public partial class ModelosView : UserControl
{
    /// <summary>
    /// Holds the view model whose PedirFoco event is subscribed. Modelo already returns the new
    /// DataContext when the change event fires, so this reference is the only way to unsubscribe
    /// from the old one.
    /// </summary>
    private ModelosViewModel? _ouvindo;

    public ModelosView()
    {
        InitializeComponent();

        // Moves the single PedirFoco subscription from the old view model to the new one. Without
        // the removal, a replaced view model would keep calling into this view.
        DataContextChanged += (_, _) =>
        {
            if (_ouvindo is not null)
            {
                _ouvindo.PedirFoco -= LevarAte;
            }
            _ouvindo = Modelo;
            if (_ouvindo is not null)
            {
                _ouvindo.PedirFoco += LevarAte;
            }
        };
    }

    private ModelosViewModel? Modelo => DataContext as ModelosViewModel;

    private Window? Janela => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Rola até a linha da tarefa e coloca o cursor no primeiro campo dela, com o texto
    /// já selecionado.
    /// </summary>
    private void LevarAte(Guid tarefaId)
    {
        // Runs at Background priority so it comes after pending binding and layout work. A task
        // that has just been added may not have a row yet when the event fires.
        Dispatcher.UIThread.Post(() =>
        {
            // Forces layout so the new row exists in the visual tree before the search.
            UpdateLayout();
            // A task row is the Border whose Tag holds that task's Guid. If none matches, or the
            // row has no TextBox, nothing is focused.
            var linha = this.GetVisualDescendants()
                .OfType<Border>()
                .FirstOrDefault(b => b.Tag is Guid id && id == tarefaId);
            if (linha is null)
            {
                return;
            }
            linha.BringIntoView();
            // The first TextBox in visual order is the field that receives the cursor.
            var campo = linha.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (campo is null)
            {
                return;
            }
            campo.Focus();
            campo.SelectAll();
        }, DispatcherPriority.Background);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Esc fecha o modelo aberto e volta à lista; só vale quando há um modelo aberto.
        if (e.Key == Key.Escape && Modelo?.EstaAberto == true)
        {
            Modelo.FecharCommand.Execute(null);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void Linha_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var ponteiro = e.GetCurrentPoint(this);
        if (!ponteiro.Properties.IsLeftButtonPressed)
        {
            return;
        }
        // The true argument also counts the source itself. A click on any button inside the row,
        // or on the button itself, is left to that button and does not also open the template.
        if (e.Source is Visual origem && origem.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }
        // Only rows bound to a ModeloNaLista open a template, using that item's Id.
        if (sender is Border { DataContext: ModelosViewModel.ModeloNaLista item })
        {
            Modelo?.Abrir(item.Id);
        }
    }

    private async void ExcluirModelo_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: ModelosViewModel.ModeloNaLista item }
            || Modelo is null || Janela is null)
        {
            return;
        }
        // Deletes only when the user confirms. A closed or cancelled dialog leaves the template as
        // it is.
        if (await AvisoDialog.Perguntar(Janela,
                $"Excluir “{item.Nome}”?",
                "O modelo e as tarefas dele serão removidos. Os projetos que já usaram este modelo não são afetados: as tarefas deles são do projeto, não do modelo.",
                "Excluir"))
        {
            Modelo.Excluir(item.Id);
        }
    }

    private void VerLista_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo is not null)
        {
            Modelo.Visao = VisaoModelo.Lista;
        }
    }

    private void VerCronograma_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo is not null)
        {
            Modelo.Visao = VisaoModelo.Cronograma;
        }
    }

    /// <summary>
    /// Leaving the name field and pressing Enter both call GravarNome. Enter is marked handled so
    /// it goes no further up the tree.
    /// </summary>
    private void Nome_LostFocus(object? sender, RoutedEventArgs e) => Modelo?.GravarNome();

    private void Nome_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        Modelo?.GravarNome();
        e.Handled = true;
    }

    private void Etapa_LostFocus(object? sender, RoutedEventArgs e) => Etapa(sender)?.Confirmar();

    /// <summary>
    /// Returns null when the sender is not a Control or is bound to another type. In that case the
    /// calling handler does nothing.
    /// </summary>
    private static EtapaDoModeloViewModel? Etapa(object? sender)
        => (sender as Control)?.DataContext as EtapaDoModeloViewModel;

    private void Etapa_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        Etapa(sender)?.Confirmar();
        e.Handled = true;
    }

    private void Campo_LostFocus(object? sender, RoutedEventArgs e) => Tarefa(sender)?.Confirmar();

    private static ModeloTarefaViewModel? Tarefa(object? sender)
        => (sender as Control)?.DataContext as ModeloTarefaViewModel;

    private void Campo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        Tarefa(sender)?.Confirmar();
        e.Handled = true;
    }

    private void Baixa_Click(object? sender, RoutedEventArgs e)
        => Tarefa(sender)?.DefinirPrioridade(Prioridade.Baixa);

    private void Media_Click(object? sender, RoutedEventArgs e)
        => Tarefa(sender)?.DefinirPrioridade(Prioridade.Media);

    private void Alta_Click(object? sender, RoutedEventArgs e)
        => Tarefa(sender)?.DefinirPrioridade(Prioridade.Alta);

    private async void ExcluirTarefa_Click(object? sender, RoutedEventArgs e)
    {
        if (Tarefa(sender) is not { } tarefa || Janela is null)
        {
            return;
        }
        if (await AvisoDialog.Perguntar(Janela,
                $"Excluir “{tarefa.Titulo}”?",
                "A tarefa e o checklist dela saem do modelo. Quem dependia dela fica sem tarefa anterior, em vez de sair junto.",
                "Excluir"))
        {
            // Runs only after the user confirms.
            tarefa.Excluir();
        }
    }

    private static ItemDoModeloViewModel? Item(object? sender)
        => (sender as Control)?.DataContext as ItemDoModeloViewModel;

    private void Item_LostFocus(object? sender, RoutedEventArgs e) => Item(sender)?.Confirmar();

    private void Item_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        Item(sender)?.Confirmar();
        e.Handled = true;
    }

    private void ExcluirItem_Click(object? sender, RoutedEventArgs e) => Item(sender)?.Excluir();

    private void NovoItem_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter
            || sender is not TextBox caixa)
        {
            return;
        }
        // The box is bound to the task, so the new item goes to that task. Null text is sent as an
        // empty string, and the box is cleared so the next entry starts empty.
        Tarefa(sender)?.AdicionarItem(caixa.Text ?? string.Empty);
        caixa.Text = string.Empty;
        e.Handled = true;
    }

    /// <summary>
    /// Lê um ou mais arquivos de modelo: JSON ou CSV, conforme a extensão de cada um.
    /// </summary>
    private async void Importar_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo is null || Janela is null)
        {
            return;
        }

        var lidos = await Janela.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar modelo",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Modelos") { Patterns = new[] { "*.csv", "*.json" } },
                new FilePickerFileType("Todos os arquivos") { Patterns = new[] { "*" } },
            },
        });
        // A cancelled picker returns an empty list, and the screen then stays unchanged.
        if (lidos.Count == 0)
        {
            return;
        }

        int quantos = 0;
        var problemas = new List<string>();
        foreach (var arquivo in lidos)
        {
            var caminho = arquivo.TryGetLocalPath();
            // Files without a local path are skipped. They are neither counted nor reported.
            if (caminho is null)
            {
                continue;
            }
            // Each file has its own try, so one bad file does not stop the rest.
            try
            {
                if (System.IO.Path.GetExtension(caminho).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    ModelosEmArquivo.ImportarJson(Modelo.Repositorio, caminho, null);
                }
                else
                {
                    ModelosEmArquivo.ImportarCsv(Modelo.Repositorio, caminho, null);
                }
                quantos++;
            }
            catch (Exception ex)
            {
                problemas.Add($"{System.IO.Path.GetFileName(caminho)}: {ex.Message}");
            }
        }
        // Reloads once after the loop, even when every file failed, so the list shows whatever did
        // get imported.
        Modelo.Carregar();

        if (problemas.Count > 0)
        {
            // The title comes from the count. For example, with three files of which one fails,
            // quantos is 2 and the title is "Importado em parte"; with none imported it is "Não
            // consegui importar".
            await AvisoDialog.Informar(Janela,
                quantos == 0 ? "Não consegui importar" : "Importado em parte",
                string.Join("\n\n", problemas));
        }
    }

    /// <summary>
    /// Grava o modelo aberto num arquivo JSON, que o importar lê de volta.
    /// </summary>
    private async void Exportar_Click(object? sender, RoutedEventArgs e)
    {
        var aberto = Modelo?.Aberto;
        if (aberto is null || Janela is null)
        {
            return;
        }
        // Saves the name first so a name still being edited is in the repository before it is
        // exported. The null-forgiving operator holds because aberto came from Modelo.
        Modelo!.GravarNome();

        var arquivo = await Janela.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exportar modelo",
            SuggestedFileName = $"{aberto.Nome}.json",
            DefaultExtension = "json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Modelo do Verão") { Patterns = new[] { "*.json" } },
            },
        });
        // A cancelled dialog gives a null file and so a null path, which ends the export without
        // writing anything.
        var caminho = arquivo?.TryGetLocalPath();
        if (caminho is null)
        {
            return;
        }

        try
        {
            // Any failure while writing is shown in a dialog rather than escaping this async void
            // handler.
            ModelosEmArquivo.ExportarJson(Modelo.Repositorio, aberto.Id, caminho);
        }
        catch (Exception ex)
        {
            await AvisoDialog.Informar(Janela, "Não consegui exportar", ex.Message);
        }
    }
}

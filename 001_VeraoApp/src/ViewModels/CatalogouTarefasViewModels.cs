namespace Verao.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Core.Modelos;
using Verao.Data;

/// <summary>
/// Uma tarefa da biblioteca, na linha da lista: traz o nome do antecessor quando houver e o
/// checklist do modelo. Os campos são editáveis na própria linha; <see cref="Confirmar"/> grava.
/// </summary>
public partial class ModeloTarefaViewModel : ViewModelBase
{
    private readonly ModeloTarefa _tarefa;
    private readonly Repositorio _repo;
    private readonly Action _aoMudar;

    public ObservableCollection<ItemDoModeloViewModel> Checklist { get; } = [];

    public ModeloTarefaViewModel(ModeloTarefa tarefa, Repositorio repo, string nomeDoAnterior, Action aoMudar)
    {
        _tarefa = tarefa;
        _repo = repo;
        _aoMudar = aoMudar;
        NomeDoAnterior = nomeDoAnterior;
        Etapa = tarefa.Etapa;
        Titulo = tarefa.Titulo;
        Duracao = tarefa.DuracaoDias.ToString();
        Folga = tarefa.FolgaDias.ToString();
        Prioridade = tarefa.Prioridade;

        // Each checklist item gets the same callback, so deleting one refreshes the whole list.
        foreach (var item in repo.ListarItensDoModelo(tarefa.Id))
        {
            Checklist.Add(new ItemDoModeloViewModel(item, repo, aoMudar));
        }
    }

    public Guid Id => _tarefa.Id;
    public string NomeDoAnterior { get; }
    /// <summary>
    /// An empty name means no predecessor; the view hides that part.
    /// </summary>
    public bool TemAnterior => NomeDoAnterior.Length > 0;

    [ObservableProperty]
    public partial string Etapa { get; set; }

    [ObservableProperty]
    public partial string Titulo { get; set; }

    [ObservableProperty]
    public partial string Duracao { get; set; }

    [ObservableProperty]
    public partial string Folga { get; set; }

    [ObservableProperty]
    public partial Prioridade Prioridade { get; set; }

    public bool TemChecklist => Checklist.Count > 0;
    /// <summary>
    /// Singular only for exactly one; zero reads "0 itens".
    /// </summary>
    public string ChecklistTexto => Checklist.Count is 1 ? "1 item" : $"{Checklist.Count} itens";

    public bool PrioridadeAlta => Prioridade == Prioridade.Alta;
    public bool PrioridadeMedia => Prioridade == Prioridade.Media;
    public bool PrioridadeBaixa => Prioridade == Prioridade.Baixa;

    /// <summary>
    /// Grava o que está na linha, sanando os números antes: duração mínima de um dia, folga zero
    /// ou mais, título que nunca fica em branco. Sem mudança nenhuma, não toca no banco.
    /// </summary>
    public void Confirmar()
    {
        // A blank, non-numeric, zero or negative duration becomes 1; "0" or "abc" both save as 1
        // day.
        var duracao = int.TryParse(Duracao, out var d) && d > 0 ? d : 1;
        // Folga accepts zero but not negatives; "-2" or "x" become 0.
        var folga = int.TryParse(Folga, out var f) && f >= 0 ? f : 0;
        // The cleaned numbers are written back so the row shows what will be stored.
        Duracao = duracao.ToString();
        Folga = folga.ToString();
        var titulo = Titulo.Trim();

        if (titulo.Length == 0) titulo = "Sem título";
        Titulo = titulo;

        // Etapa is compared trimmed, so whitespace-only edits to it count as no change and skip
        // the save.
        if (_tarefa.Etapa == Etapa.Trim() && _tarefa.Titulo == titulo
            && _tarefa.DuracaoDias == duracao && _tarefa.FolgaDias == folga
            && _tarefa.Prioridade == Prioridade)
        {
            return;
        }

        // Only now is the model mutated; an unchanged row never reaches SalvarTarefaDoModelo or
        // _aoMudar.
        _tarefa.Etapa = Etapa.Trim();
        _tarefa.Titulo = titulo;
        _tarefa.DuracaoDias = duracao;
        _tarefa.FolgaDias = folga;
        _tarefa.Prioridade = Prioridade;
        _repo.SalvarTarefaDoModelo(_tarefa);
        // The list is notified after every real save, so the caller may rebuild all rows,
        // including this one.
        _aoMudar();
    }

    /// <summary>
    /// Troca a prioridade pelo indicador: atualiza os três marcadores e grava em seguida pelo
    /// mesmo caminho do <see cref="Confirmar"/>.
    /// </summary>
    public void DefinirPrioridade(Prioridade p)
    {
        Prioridade = p;
        // The three flags are computed from Prioridade and are not raised by its generated setter,
        // so they are raised here by hand.
        OnPropertyChanged(nameof(PrioridadeAlta));
        OnPropertyChanged(nameof(PrioridadeMedia));
        OnPropertyChanged(nameof(PrioridadeBaixa));
        // Confirmar also saves pending edits to the other fields, not just the priority.
        Confirmar();
    }

    /// <summary>Exclui a tarefa do modelo e avisa a lista.</summary>
    public void Excluir()
    {
        _repo.ExcluirTarefaDoModelo(_tarefa.Id);
        _aoMudar();
    }

    /// <summary>O campo Adicionar da linha expandida: acrescenta o item pela <c>Repositorio</c>
    /// e avisa a lista para se atualizar.</summary>
    public void AdicionarItem(string texto)
    {
        // Whitespace-only text adds nothing and does not notify the list.
        if (texto.Trim().Length == 0) return;
        _repo.AdicionarItemDoModelo(_tarefa.Id, texto.Trim());
        _aoMudar();
    }
}

/// <summary>
/// Um item de checklist dentro da linha expandida: edição inline e exclusão, gravadas direto no banco.
/// </summary>
public partial class ItemDoModeloViewModel : ViewModelBase
{
    private readonly ModeloItem _item;
    private readonly Repositorio _repo;
    private readonly Action _aoMudar;

    public ItemDoModeloViewModel(ModeloItem item, Repositorio repo, Action aoMudar)
    {
        _item = item;
        _repo = repo;
        _aoMudar = aoMudar;
        Texto = item.Texto;
    }

    public Guid Id => _item.Id;

    [ObservableProperty]
    public partial string Texto { get; set; }

    /// <summary>Renomeia se houve mudança e o texto não ficou em branco.</summary>
    public void Confirmar()
    {
        var texto = Texto.Trim();
        // A blank result keeps the old text in the model but leaves the field as typed.
        if (texto.Length == 0 || texto == _item.Texto) return;
        _item.Texto = texto;
        // A rename does not call _aoMudar; the list is not rebuilt for it.
        _repo.SalvarItemDoModelo(_item.Id, texto);
    }

    /// <summary>O item some do modelo.</summary>
    public void Excluir()
    {
        _repo.ExcluirItemDoModelo(_item.Id);
        _aoMudar();
    }
}

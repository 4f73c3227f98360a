using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>
/// A tarefa aberta para leitura e ajuste. Cada campo propaga na troca,
/// como o seletor de situação — a ficha não tem botão de salvar.
/// </summary>
public partial class EdicaoTarefaViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    private readonly Tarefa _tarefa;
    // Ao editar pela lista, avisa-se ao recarregá-la quando a tarefa muda na ficha.
    private readonly Action _aoMudar;

    public Guid Id => _tarefa.Id;

    /// <summary>A trava recebida de quem abriu a ficha.</summary>
    public TravaDeFicha? Trava { get; }

    /// <summary>O fechamento da ficha confirma o que ficou pela metade — uma descrição
    ///     ou um item ainda em digitação não se perdem na borda.</summary>
    public void Encerrar()
    {
        // Confirm before going silent; reversing the order would make every confirm below return
        // without saving.
        ConfirmarTudo();
        // After closing, later property changes, such as controls letting go of their bindings, no
        // longer reach the repository.
        _silencioso = true;
    }

    /// <summary>Confirma os campos em texto (o responsável digitado também), como faz Encerrar.</summary>
    public void ConfirmarTudo()
    {
        // While silent, this does nothing, both during construction and after Encerrar.
        if (_silencioso)
            return;
        ConfirmarTitulo();
        ConfirmarDescricao();
        ConfirmarResponsavel();
        ConfirmarDuracao();
        foreach (var item in Checklist)
            item.ConfirmarTexto();
    }

    public List<Projeto> Projetos { get; }
    public ObservableCollection<Membro> Membros { get; } = new();
    public ObservableCollection<ItemChecklistViewModel> Checklist { get; } = new();

    /// <summary>
    /// Starts true so that filling the fields in the constructor fires the change hooks without
    /// saving. It is cleared only at the end of the constructor.
    /// </summary>
    private bool _silencioso = true;

    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _descricao = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResponsavelVinculado), nameof(PodeCriarMembro), nameof(SituacaoResponsavel))]
    private Membro? _responsavel;

    /// <summary>O que está escrito no campo. Quem fixa o membro é o vínculo, não a
    ///     escrita; nada é criado até o botão dizer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeCriarMembro), nameof(SituacaoResponsavel))]
    private string _textoResponsavel = "";
    [ObservableProperty] private Projeto? _projeto;
    [ObservableProperty] private Prioridade _prioridade;
    [ObservableProperty] private DateTime? _prazo;
    [ObservableProperty] private DateTime? _inicio;
    [ObservableProperty] private string _duracao = "1";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAnterior), nameof(SemAnterior))]
    private Tarefa? _anterior;
    public ObservableCollection<Tarefa> Anteriores { get; } = new();
    public bool TemAnterior => Anterior is not null;
    public bool SemAnterior => Anterior is null;
    [ObservableProperty] private string _novoItem = "";
    [ObservableProperty] private string _situacao = "";

    public EdicaoTarefaViewModel(Tarefa tarefa, Repositorio repo, Action aoMudar,
        TravaDeFicha? trava = null)
    {
        // The schedule is computed from every task, so the due date shown can differ from the one
        // stored on the task.
        var barras = Cronograma.Calcular(
            repo.ListarCronograma().Select(r => r.Tarefa), repo.CarregarCalendario(),
            DateOnly.FromDateTime(DateTime.Today));

        Trava = trava;
        _tarefa = tarefa;
        _repo = repo;
        _aoMudar = aoMudar;

        Projetos = repo.ListarProjetos(false);
        // Members must be loaded before Responsavel is looked up below, or the owner would resolve
        // to null.
        RecarregarMembros();

        Titulo = tarefa.Titulo;
        Descricao = tarefa.Descricao;
        Projeto = Projetos.FirstOrDefault(p => p.Id == tarefa.ProjetoId);
        Responsavel = Membros.FirstOrDefault(m => m.Id == tarefa.MembroId);
        TextoResponsavel = Responsavel?.Nome ?? "";
        Prioridade = tarefa.Prioridade;

        // O prazo provisório é o fim da barra do cronograma; sem barra, vale a
        // data que o usuário meteu.
        Prazo = (barras.TryGetValue(tarefa.Id, out var barra)
            ? (DateOnly?)barra.Fim
            : tarefa.Prazo)?.ToDateTime(TimeOnly.MinValue);
        Inicio = tarefa.Inicio?.ToDateTime(TimeOnly.MinValue);

        Duracao = Math.Max(1, tarefa.DuracaoDias).ToString();
        // Candidates are loaded before Anterior for the same reason. An id not among them leaves
        // no predecessor.
        RecarregarAnteriores();
        Anterior = Anteriores.FirstOrDefault(t => t.Id == tarefa.DependeDe);

        foreach (var item in repo.ListarChecklist(tarefa.Id))
            Checklist.Add(new ItemChecklistViewModel(item, repo, aoMudar));

        AtualizarSituacao();
        // From here on, every field change is saved.
        _silencioso = false;
    }

    // --- Seletor de prioridade: os três níveis do contrato como alternativas ---
    public bool PrioridadeBaixa => Prioridade == Prioridade.Baixa;
    public bool PrioridadeMedia => Prioridade == Prioridade.Media;
    public bool PrioridadeAlta => Prioridade == Prioridade.Alta;

    [RelayCommand]
    private void DefinirPrioridade(string nivel) =>
        Prioridade = nivel switch
        {
            "baixa" => Prioridade.Baixa,
            "alta" => Prioridade.Alta,
            _ => Prioridade.Media
        };

    /// <summary>Se o nome no campo está ligado a um membro de verdade.</summary>
    public bool ResponsavelVinculado => Responsavel is not null;

    /// <summary>O convite do botão: ganha forma quando o que está escrito não é
    ///     ninguém da equipe.</summary>
    public bool PodeCriarMembro =>
        !string.IsNullOrWhiteSpace(TextoResponsavel) && Responsavel is null;

    /// <summary>A legenda do campo: o estado da ligação, dito por extenso.</summary>
    public string SituacaoResponsavel =>
        Responsavel is not null ? "integrante da equipe"
        : !string.IsNullOrWhiteSpace(TextoResponsavel) ? "não está na equipe"
        : "";

    /// <summary>O texto vira o dono de verdade: acha o membro pelo nome, sem
    ///     diferenciar maiúsculas, ou fica sem dono até criar o membro pelo botão.
    ///     Apagar o nome quer dizer não tem dono.</summary>
    public void ConfirmarResponsavel()
    {
        TextoResponsavel = TextoResponsavel.Trim();
        // Quem digitou casando com um membro ganha o vínculo — como faz a escolha.
        if (Responsavel is null)
            Responsavel = Membros.FirstOrDefault(m => string.Equals(m.Nome, TextoResponsavel,
                StringComparison.CurrentCultureIgnoreCase));
        // This runs after the lookup, so an empty field always ends with no owner, even if one was
        // linked.
        if (string.IsNullOrEmpty(TextoResponsavel))
            Responsavel = null;
        Gravar();
    }

    /// <summary>Cumpre o convite: o que está digitado vira integrante da equipe e a
    ///     tarefa aponta para ele.</summary>
    [RelayCommand]
    private void CriarMembroResponsavel()
    {
        string nome = TextoResponsavel.Trim();
        if (string.IsNullOrEmpty(nome))
            return;

        // The new member is saved first, then reloaded, so Responsavel points at the instance held
        // in Membros.
        var id = _repo.CriarMembro(nome, "", "");
        RecarregarMembros();
        Responsavel = Membros.FirstOrDefault(m => m.Id == id);
    }

    /// <summary>A lista, relida ao mudar a equipe em outro lugar. O dono de hoje é
    ///     reencontrado na nova lista; se não estiver mais nela, fica o de antes.</summary>
    public void RecarregarMembros()
    {
        var anterior = Responsavel?.Id;
        Membros.Clear();
        foreach (var m in _repo.ListarMembros(false))
            Membros.Add(m);
        if (anterior is { } id)
            Responsavel = Membros.FirstOrDefault(m => m.Id == id) ?? Responsavel;
    }

    // --- Data: sem data até limpar, seletor para escolher ou trocar ---

    [RelayCommand]
    private void LimparPrazo() => Prazo = null;

    [RelayCommand]
    private void LimparInicio() => Inicio = null;

    /// <summary>Sem encadeamento até limpar, como o campo de prazo.</summary>
    [RelayCommand]
    private void LimparAnterior() => Anterior = null;

    /// <summary>Inteiro positivo; o que não for vira 1.</summary>
    public void ConfirmarDuracao()
    {
        // Examples: " 3 " becomes 3, while "0", "-2" and "abc" all become 1. The field is
        // rewritten with the normalised value.
        int dias = int.TryParse(Duracao.Trim(), out var n) && n > 0 ? n : 1;
        Duracao = dias.ToString();
        Gravar();
    }

    /// <summary>Quem pode antecedê-la: não ela mesma, nem o que ela já precede.</summary>
    private void RecarregarAnteriores()
    {
        var anteriorId = Anterior?.Id;
        Anteriores.Clear();
        foreach (var t in Cronograma.CandidatasA(_repo.ListarTarefasParaCronograma(), _tarefa.Id))
            Anteriores.Add(t);
        if (anteriorId is { } id)
            Anterior = Anteriores.FirstOrDefault(t => t.Id == id);
    }

    public void ConfirmarTitulo()
    {
        var t = Titulo.Trim();
        // A blank title reverts to the stored one and saves nothing.
        if (string.IsNullOrEmpty(t)) { Titulo = _tarefa.Titulo; return; }
        Titulo = t;
        Gravar();
    }

    public void ConfirmarDescricao() => Gravar();

    [RelayCommand]
    private void AdicionarItem()
    {
        string texto = NovoItem.Trim();
        if (string.IsNullOrEmpty(texto)) return;
        // The repository supplies the id, so the item is persisted before it appears in the list.
        var id = _repo.AdicionarItemChecklist(Id, texto);
        Checklist.Add(new ItemChecklistViewModel(
            new ItemChecklist { Id = id, TarefaId = Id, Texto = texto }, _repo, _aoMudar));
        NovoItem = "";
        _aoMudar();
    }

    [RelayCommand]
    private void ExcluirItem(ItemChecklistViewModel item)
    {
        _repo.ExcluirItemChecklist(item.Id);
        Checklist.Remove(item);
        _aoMudar();
    }

    /// <summary>Troca a posição na tela e no banco — os dois na mesma ordem.</summary>
    public void MoverItem(ItemChecklistViewModel arrastado, ItemChecklistViewModel alvo)
    {
        if (ReferenceEquals(arrastado, alvo))
            return;
        int de = Checklist.IndexOf(arrastado);
        int para = Checklist.IndexOf(alvo);
        if (de < 0 || para < 0)
            return;

        // The screen moves first, then the whole resulting order is written, so both stay the
        // same. For example, dragging index 3 onto index 0 shifts the items at 0 to 2 down by one.
        Checklist.Move(de, para);
        // Checklist edits go through the repository directly, not through Gravar.
        _repo.ReordenarChecklist(Checklist.Select(i => i.Id));
        _aoMudar();
    }

    /// <summary>
    /// Prazo is never written here; the due date shown comes from the schedule.
    /// </summary>
    private void Gravar()
    {
        if (_silencioso) return;
        _tarefa.Titulo = Titulo;
        _tarefa.Descricao = Descricao;
        _tarefa.ProjetoId = Projeto?.Id;
        _tarefa.MembroId = Responsavel?.Id;
        _tarefa.Prioridade = Prioridade;
        _tarefa.Inicio = Inicio is { } i ? DateOnly.FromDateTime(i) : null;
        // This is parsed again, because Duracao can still hold unconfirmed text when another field
        // triggers a save.
        _tarefa.DuracaoDias = int.TryParse(Duracao, out var d) && d > 0 ? d : 1;
        _tarefa.DependeDe = Anterior?.Id;
        _repo.SalvarTarefa(_tarefa);
        _aoMudar();
    }

    private void AtualizarSituacao()
    {
        if (_tarefa.ConcluidaEm is not null) { Situacao = "Concluída"; return; }
        if (Prazo is not { } p) { Situacao = "Sem prazo"; return; }
        // This is a difference in calendar days. A due date two days ago gives -2, which reads
        // "Atrasada em 2 dias".
        int dias = DateOnly.FromDateTime(p).DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber;
        Situacao = dias < 0 ? $"Atrasada em {-dias} {(-dias == 1 ? "dia" : "dias")}"
            : dias == 0 ? "Vence hoje"
            : dias == 1 ? "Vence amanhã"
            : $"Vence em {dias} dias";
    }

    partial void OnProjetoChanged(Projeto? value) => Gravar();
    partial void OnResponsavelChanged(Membro? value)
    {
        // A null value leaves the typed text in place, so the create-member button can still offer
        // it.
        if (value is not null)
            TextoResponsavel = value.Nome;
        Gravar();
    }
    partial void OnPrioridadeChanged(Prioridade value)
    {
        OnPropertyChanged(nameof(PrioridadeBaixa));
        OnPropertyChanged(nameof(PrioridadeMedia));
        OnPropertyChanged(nameof(PrioridadeAlta));
        Gravar();
    }
    partial void OnPrazoChanged(DateTime? value)
    {
        AtualizarSituacao();
        // Prazo is not part of what Gravar stores, so this only refreshes the status and saves the
        // other fields again.
        Gravar();
    }
    partial void OnInicioChanged(DateTime? value) => Gravar();
    partial void OnAnteriorChanged(Tarefa? value) => Gravar();
}

namespace Verao.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core.Modelos;
using Verao.Data;
using Verao.Data.Servidor;

/// <summary>
/// Um card da vista de projetos: os dados do projeto, a situação, a entrega e o progresso das
/// tarefas, já preparados para a tela.
/// </summary>
public sealed class ProjetoCardViewModel : ViewModelBase
{
    public ProjetoCardViewModel(Repositorio.ProjetoNoPainel dados)
    {
        var projeto = dados.Projeto;
        // Today is read once per card, so the overdue flag and the text agree.
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        Id = projeto.Id;
        Nome = projeto.Nome;
        Codigo = projeto.Codigo;
        Cliente = projeto.Cliente;
        Situacao = projeto.Situacao;
        TarefasAbertas = dados.TarefasAbertas;
        TarefasConcluidas = dados.TarefasConcluidas;
        Atrasado = projeto.EstaAtrasado(hoje);
        EntregaTexto = FormatarEntrega(projeto.Entrega, hoje);
    }

    public Guid Id { get; }
    public string Nome { get; }
    public string Codigo { get; }
    public string Cliente { get; }
    public SituacaoProjeto Situacao { get; }
    public int TarefasAbertas { get; }
    public int TarefasConcluidas { get; }
    public bool Atrasado { get; }
    public string EntregaTexto { get; }

    public bool TemCodigo => !string.IsNullOrWhiteSpace(Codigo);
    public bool TemCliente => !string.IsNullOrWhiteSpace(Cliente);
    public bool TemEntrega => !string.IsNullOrEmpty(EntregaTexto);

    public string SituacaoTexto => Situacao switch
    {
        SituacaoProjeto.Ativo => "Ativo",
        SituacaoProjeto.Pausado => "Pausado",
        SituacaoProjeto.Concluido => "Concluído",
        _ => "Arquivado",
    };

    // Um indicador por situação para a UI acender o certo.
    public bool Ativo => Situacao == SituacaoProjeto.Ativo;
    public bool Pausado => Situacao == SituacaoProjeto.Pausado;
    public bool Concluido => Situacao == SituacaoProjeto.Concluido;
    public bool Arquivado => Situacao == SituacaoProjeto.Arquivado;

    public int TotalTarefas => TarefasAbertas + TarefasConcluidas;
    public bool TemTarefas => TotalTarefas > 0;
    public string TarefasTexto => $"{TarefasConcluidas}/{TotalTarefas}";
    /// <summary>
    /// Guards division by zero for a project with no tasks.
    /// </summary>
    public double TarefasFracao => TotalTarefas == 0 ? 0 : (double)TarefasConcluidas / TotalTarefas;

    private static string FormatarEntrega(DateOnly? entrega, DateOnly hoje)
    {
        // No delivery date gives an empty string, which TemEntrega reads as false.
        if (entrega is not { } dia) return "";
        // Positive means days ahead, negative days overdue; a delivery three days ago gives -3,
        // "venceu há 3 dias".
        var dias = dia.DayNumber - hoje.DayNumber;
        return dias switch
        {
            0 => "entrega hoje",
            1 => "entrega amanhã",
            < 0 => $"venceu há {-dias} {(-dias == 1 ? "dia" : "dias")}",
            <= 30 => $"entrega em {dias} dias",
            _ => "entrega " + dia.ToString("dd MMM yyyy"),
        };
    }
}

/// <summary>
/// A vista Projetos do NavRail: a grelha de cards filtrada por situação. Clicar num card abre o
/// painel de edição; "Novo projeto" cria um projeto e já o abre no painel; excluir remove o
/// projeto e recarrega a grelha.
/// </summary>
public partial class ProjetosViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    // Avisa as outras vistas quando os projetos mudam.
    private readonly Action? _aoMudarProjetos;

    public ProjetosViewModel(Repositorio repo, Action? aoMudarProjetos = null, Sessao? sessao = null)
    {
        // The lock exists even without a session.
        Trava = new TravaDeFicha("projeto", sessao);
        _repo = repo;
        _aoMudarProjetos = aoMudarProjetos;
        Carregar();
    }

    /// <summary>
    /// A vez na fila de edição do projeto aberto no painel.
    /// </summary>
    public TravaDeFicha Trava { get; }

    public ObservableCollection<ProjetoCardViewModel> Projetos { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemProjetos))]
    public partial int Total { get; set; }

    // Filtros do painel: nascem todos ligados, menos os arquivados.
    [ObservableProperty]
    public partial bool MostrarAtivos { get; set; } = true;

    [ObservableProperty]
    public partial bool MostrarPausados { get; set; } = true;

    [ObservableProperty]
    public partial bool MostrarConcluidos { get; set; } = true;

    [ObservableProperty]
    public partial bool MostrarArquivados { get; set; }

    /// <summary>
    /// O painel de edição do projeto aberto, ou <see langword="null"/> quando a grelha volta a
    /// ocupar o espaço.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PainelAberto))]
    public partial EdicaoProjetoViewModel? Edicao { get; set; }

    public bool PainelAberto => Edicao is not null;
    public bool TemProjetos => Total > 0;

    /// <summary>
    /// Recarrega os cards do banco pelos filtros atuais.
    /// </summary>
    public void Carregar()
    {
        Projetos.Clear();
        // Filtering happens in memory after loading every project from the repository.
        foreach (var projeto in _repo.ListarProjetosDoPainel().Where(p => Visivel(p.Projeto.Situacao)))
        {
            Projetos.Add(new ProjetoCardViewModel(projeto));
        }
        // Total counts only the visible cards, so TemProjetos is false when filters hide
        // everything.
        Total = Projetos.Count;
    }

    private bool Visivel(SituacaoProjeto situacao) => situacao switch
    {
        SituacaoProjeto.Ativo => MostrarAtivos,
        SituacaoProjeto.Pausado => MostrarPausados,
        SituacaoProjeto.Concluido => MostrarConcluidos,
        _ => MostrarArquivados,
    };

    /// <summary>"Novo projeto": cria e abre o painel na ficha em branco, pronto para digitar o nome.</summary>
    [RelayCommand]
    private void NovoProjeto()
    {
        // The panel open before is closed first, as when a card is opened.
        Edicao?.Encerrar();
        var id = _repo.CriarProjeto("Novo projeto", "", "");
        // The grid reloads before the panel opens so the new card is already there.
        Carregar();
        _aoMudarProjetos?.Invoke();
        // The project is read back by id; if it is not found, no panel opens.
        if (_repo.ObterProjeto(id) is { } projeto)
        {
            Edicao = new EdicaoProjetoViewModel(projeto, _repo, RecarregarMantendoPainel);
            // The lock moves to the new project, as for an opened card.
            _ = Trava.AbrirAsync(id);
        }
    }

    /// <summary>Card clicado: abre o painel de edição daquele projeto no lugar da grelha.</summary>
    public void Abrir(ProjetoCardViewModel cartao)
    {
        // The previous panel is closed before another opens, so only one is live.
        Edicao?.Encerrar();
        // A card whose project is gone closes the panel that was open and refreshes the grid.
        if (_repo.ObterProjeto(cartao.Id) is not { } projeto)
        {
            FecharPainel();
            Carregar();
            return;
        }
        Edicao = new EdicaoProjetoViewModel(projeto, _repo, RecarregarMantendoPainel);
        // Not awaited; the panel opens before the lock answers.
        _ = Trava.AbrirAsync(cartao.Id);
    }

    /// <summary>Esc da vista ou "voltar": o painel fecha e a grelha volta a ocupar o espaço.</summary>
    public void FecharPainel()
    {
        Edicao?.Encerrar();
        Edicao = null;
        // The lock is released without awaiting, after the panel is cleared.
        _ = Trava.FecharAsync();
        _aoMudarProjetos?.Invoke();
    }

    // Uma edição no painel refaz os cards e avisa as outras vistas; o painel continua aberto.
    private void RecarregarMantendoPainel()
    {
        // Kept in a local and put back after Carregar so the open panel survives the reload.
        var edicao = Edicao;
        Carregar();
        Edicao = edicao;
        _aoMudarProjetos?.Invoke();
    }

    /// <summary>Quantas tarefas o projeto tem antes de pedir confirmação para excluir.</summary>
    public int ContarTarefas(Guid projetoId) => _repo.ContarTarefasDoProjeto(projetoId);

    /// <summary>Confirmou a exclusão: fecha o painel se era o do projeto e recarrega a grelha.</summary>
    public void Excluir(Guid projetoId)
    {
        // Closes the panel only when it shows the project being deleted.
        if (Edicao?.Id == projetoId)
        {
            Edicao.Encerrar();
            Edicao = null;
            _ = Trava.FecharAsync();
        }
        // Deleted after the panel is closed, so the panel never holds a removed project.
        _repo.ExcluirProjeto(projetoId);
        Carregar();
        _aoMudarProjetos?.Invoke();
    }

    /// <summary>
    /// Every filter toggle reloads from the repository.
    /// </summary>
    partial void OnMostrarAtivosChanged(bool value) => Carregar();
    partial void OnMostrarPausadosChanged(bool value) => Carregar();
    partial void OnMostrarConcluidosChanged(bool value) => Carregar();
    partial void OnMostrarArquivadosChanged(bool value) => Carregar();
}

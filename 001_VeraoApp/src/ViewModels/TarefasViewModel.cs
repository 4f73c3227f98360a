using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core;
using Verao.Core.Modelos;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

// Quadro Kanban das atividades do escritório: colunas (lista de Tarefas), drag-and-drop, e a ficha da tarefa
public partial class TarefasViewModel : ViewModelBase
{
    private readonly Repositorio _repo;

    public TravaDeFicha Trava { get; }

    public ObservableCollection<ColunaViewModel> Colunas { get; } = [];
    public ObservableCollection<Projeto> FiltroProjetos { get; } = [];

    [ObservableProperty] private Projeto? projetoFiltrado;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAtrasadas))]
    private int totalAtrasadas;
    [ObservableProperty] private string subtitulo = "";
    [ObservableProperty] private bool editandoSubtitulo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PainelAberto))]
    private EdicaoTarefaViewModel? edicao;

    public bool PainelAberto => Edicao != null;
    public bool TemAtrasadas => TotalAtrasadas > 0;

    public TarefasViewModel(Repositorio repo, Sessao? sessao = null)
    {
        Trava = new TravaDeFicha("tarefa", sessao);
        _repo = repo;
        Subtitulo = _repo.LerConfig("tarefas.subtitulo", "Quadro Kanban das atividades do escritório.");
        RecarregarProjetos();
        Carregar();
    }

    // o filtro de projetos: "Todos" sempre aparece
    public void RecarregarProjetos()
    {
        var escolhidoId = ProjetoFiltrado?.Id ?? Guid.Empty;
        FiltroProjetos.Clear();
        FiltroProjetos.Add(new Projeto { Id = Guid.Empty, Nome = "Todos os projetos" });
        foreach (var c in _repo.ListarProjetos(false))
            FiltroProjetos.Add(c);

        ProjetoFiltrado = FiltroProjetos.FirstOrDefault(p => p.Id == escolhidoId) ?? FiltroProjetos[0];
        Carregar();
    }

    // a associação de membros mudou — o painel aberto tem que se atualizar
    public void RecarregarEquipe()
    {
        Edicao?.RecarregarMembros();
        Carregar();
    }

    public void Carregar()
    {
        Colunas.Clear();
        var filtro = ProjetoFiltrado?.Id ?? Guid.Empty;

        // o cronograma é calculado a partir de hoje
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        // The schedule is computed from today's date on every reload. Delay flags can therefore
        // change from one day to the next without any edit.
        var plano = Cronograma.Calcular(_repo.ListarCronograma().Select(r => r.Tarefa),
                                        _repo.CarregarCalendario(), hoje);

        // As atividades já vêm do banco na ordem certa — só separa em baldes por coluna
        var tarefasPorColuna = _repo.ListarTarefasDoQuadro()
            .Where(d => filtro == Guid.Empty || d.Tarefa.ProjetoId == filtro)
            .Select(d =>
            {
                // tarefa que está no cronograma recebe o fim calculado e o atraso
                var aberta = plano.TryGetValue(d.Tarefa.Id, out var b);
                // Tasks missing from the computed schedule get null end date and null delay, so
                // the card relies on its own Prazo.
                return new TarefaViewModel(d,
                    aberta ? b.Fim : null,
                    aberta ? b.Atrasada : null);
            })
            .GroupBy(t => t.ColunaId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var c in _repo.ListarColunas())
        {
            var cov = new ColunaViewModel(c.Id, c.Nome, c.Conclui);
            if (tarefasPorColuna.TryGetValue(c.Id, out var tardv))
                foreach (var tar in tardv)
                {
                    // cada cartão avisa o quadro quando é marcado/desmarcado
                    tar.SelecaoMudou = ContarMarcadas;
                    cov.Tarefas.Add(tar);
                }
            Colunas.Add(cov);
        }

        // Calcula os itens atrasados
        TotalAtrasadas = Colunas.SelectMany(c => c.Tarefas).Count(t => t.Atrasada);

        // Carregar builds new cards that start unmarked, so the count has to drop to zero to match
        // them.
        TotalMarcadas = 0;
    }

    // ── seleção múltipla: marcar várias tarefas e excluir de uma vez ──
    [ObservableProperty] private bool selecionando;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemMarcadas), nameof(TextoMarcadas))]
    private int totalMarcadas;

    public bool TemMarcadas => TotalMarcadas > 0;
    public string TextoMarcadas => TotalMarcadas switch
    {
        0 => "Clique nos cartões que quer apagar",
        1 => "1 tarefa marcada",
        _ => $"{TotalMarcadas} tarefas marcadas"
    };

    [RelayCommand]
    private void AlternarSelecao() => Selecionando = !Selecionando;

    partial void OnSelecionandoChanged(bool value)
    {
        if (!value) // sair do modo limpa as marcas
            DesmarcarTudo();
    }

    public void DesmarcarTudo()
    {
        foreach (var t in Colunas.SelectMany(c => c.Tarefas))
            t.Selecionada = false;
        TotalMarcadas = 0;
    }

    private void ContarMarcadas()
        => TotalMarcadas = Colunas.SelectMany(c => c.Tarefas).Count(t => t.Selecionada);

    // as tarefas que estão marcadas (uma cópia em lista — quem chama pode mexer à vontade)
    public IReadOnlyList<TarefaViewModel> Marcadas =>
        Colunas.SelectMany(c => c.Tarefas).Where(t => t.Selecionada).ToList();

    public void ExcluirMarcadas()
    {
        var ids = Marcadas.Select(t => t.Id).ToList();
        if (ids.Count == 0) return;

        // se a ficha de uma delas está aberta, fecha
        if (Edicao is { } aberta && ids.Contains(aberta.Id))
        {
            aberta.Encerrar();
            Edicao = null;
            Trava.FecharAsync();
        }
        foreach (var id in ids)
            _repo.ExcluirTarefa(id);

        // Turning selection off runs DesmarcarTudo on the current cards through
        // OnSelecionandoChanged. Carregar then replaces those cards.
        Selecionando = false;     // sai do modo junto com a exclusão
        Carregar();
    }

    // ── ficha da tarefa como painel lateral ──
    public void AbrirTarefa(TarefaViewModel cartao)
    {
        // The previous panel is shut down before a new one replaces it, so only one panel is ever
        // open.
        Edicao?.Encerrar();
        var tarefa = _repo.ObterTarefa(cartao.Id);
        // If the task was removed elsewhere, the panel that was open closes, the board is refreshed
        // and no panel opens.
        if (tarefa == null) { FecharPainel(); Carregar(); return; }

        Edicao = new EdicaoTarefaViewModel(tarefa, _repo, RecarregarMantendoPainel, Trava);
        // The lock is requested only after the panel exists. Its task is not awaited, so the panel
        // shows right away.
        Trava.AbrirAsync(tarefa.Id);
    }

    public void FecharPainel()
    {
        Edicao?.Encerrar();
        Edicao = null;
        // The panel reference is cleared before the lock release is requested.
        Trava.FecharAsync();
    }

    // A ficha salva no banco e chama de volta: recarrega o quadro mantendo o painel aberto
    private void RecarregarMantendoPainel()
    {
        // The open panel is kept across the reload, so saving from it does not close it.
        var aberta = Edicao;
        Carregar();
        Edicao = aberta;
    }

    [RelayCommand]
    private void ExcluirTarefaAberta()
    {
        // This does nothing when no panel is open.
        if (Edicao is not { } ed) return;
        var id = ed.Id;
        ed.Encerrar();
        Edicao = null;
        Trava.FecharAsync();
        _repo.ExcluirTarefa(id);
        Carregar();
    }

    public void ConfirmarSubtitulo()
    {
        EditandoSubtitulo = false;
        var txt = Subtitulo.Trim();
        if (string.IsNullOrEmpty(txt))
        {
            // A blank subtitle is not saved. The stored value, or the default, is shown again.
            Subtitulo = _repo.LerConfig("tarefas.subtitulo", "Quadro Kanban das atividades do escritório.");
        }
        else
        {
            Subtitulo = txt;
            _repo.GravarConfig("tarefas.subtitulo", txt);
        }
    }

    // ---- ações do quadro ----

    [RelayCommand]
    private void AdicionarColuna()
    {
        var col = new ColunaViewModel(_repo.CriarColuna("Nova coluna"), "Nova coluna", false) { Editando = true };
        Colunas.Add(col);
    }

    public void ConfirmarNomeColuna(ColunaViewModel coluna)
    {
        coluna.Editando = false;
        var txt = coluna.Nome.Trim();
        // A blank column name is not saved. Reloading brings back the name stored in the database.
        if (string.IsNullOrEmpty(txt)) { Carregar(); return; }
        coluna.Nome = txt;
        _repo.RenomearColuna(coluna.Id, txt);
    }

    public int ContarTarefas(ColunaViewModel coluna) => _repo.ContarTarefasDaColuna(coluna.Id);

    public void ExcluirColuna(ColunaViewModel coluna)
    {
        // The column leaves the board only when the repository reports that it removed it.
        if (_repo.ExcluirColunaSeVazia(coluna.Id))
            Colunas.Remove(coluna);
    }

    public void AdicionarTarefa(ColunaViewModel coluna)
    {
        var titulo = coluna.NovaTarefa.Trim();
        if (string.IsNullOrEmpty(titulo)) return;
        // tarefa nasce no projeto filtrado; se o filtro for "Todos", usa o 1º projeto da lista
        var projetoId = (ProjetoFiltrado is { Id: var fid } && fid != Guid.Empty) ? fid :
            _repo.ListarProjetos(false).FirstOrDefault()?.Id;
        _repo.CriarTarefa(titulo, coluna.Id, projetoId);
        coluna.NovaTarefa = "";
        Carregar();
    }

    public void MoverTarefa(TarefaViewModel tarefa, ColunaViewModel destino)
    {
        // Dropping a card on its own column is ignored, which avoids a useless write and reload.
        if (tarefa.ColunaId == destino.Id) return;
        // The target column's Conclui flag goes to the repository along with the move.
        _repo.MoverTarefa(tarefa.Id, destino.Id, destino.Conclui);
        Carregar();
    }

    public void ExcluirTarefa(TarefaViewModel tarefa)
    {
        if (Edicao?.Id == tarefa.Id)
        {
            Edicao.Encerrar();
            Edicao = null;
            Trava.FecharAsync();
        }
        _repo.ExcluirTarefa(tarefa.Id);
        Carregar();
    }

    partial void OnProjetoFiltradoChanged(Projeto? value) => Carregar();
}

public partial class TarefaViewModel : ViewModelBase
{
    /// <summary>O cartão de uma linha do quadro; o fim e o atraso vêm do cronograma quando ele tem a tarefa.</summary>
    public TarefaViewModel(Repositorio.TarefaNoQuadro linha, DateOnly? fim, bool? atrasada)
    {
        var tarefa = linha.Tarefa;
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        Id = tarefa.Id;
        Titulo = tarefa.Titulo;
        ProjetoNome = linha.ProjetoNome;
        ProjetoCodigo = linha.ProjetoCodigo;
        ResponsavelIniciais = linha.ResponsavelIniciais;
        Prioridade = tarefa.Prioridade;
        ChecklistTotal = linha.ChecklistTotal;
        ChecklistFeitos = linha.ChecklistFeitos;
        Concluida = tarefa.ConcluidaEm is not null;
        ColunaId = tarefa.ColunaId;
        Prazo = fim ?? tarefa.Prazo;
        Atrasada = atrasada ?? tarefa.EstaAtrasada(hoje);
        PrazoTexto = FormatarPrazo(Prazo, hoje, Concluida);
    }

    public Guid Id { get; }
    public string Titulo { get; }
    public string ProjetoNome { get; }
    public string ProjetoCodigo { get; }
    public string ResponsavelIniciais { get; }
    public Prioridade Prioridade { get; }
    public DateOnly? Prazo { get; }
    public int ChecklistTotal { get; }
    public int ChecklistFeitos { get; }
    public bool Concluida { get; }

    // propriedade mutável por causa do drag-and-drop
    [ObservableProperty] private Guid colunaId;

    // seleção múltipla: o cartão vira uma caixinha marcável
    [ObservableProperty] private bool selecionada;

    // avisa o quadro para recontar as tarefas marcadas
    public Action? SelecaoMudou { get; set; }

    /// <summary>
    /// A card created without the callback is still allowed to change its mark.
    /// </summary>
    partial void OnSelecionadaChanged(bool value) => SelecaoMudou?.Invoke();

    public bool Atrasada { get; }
    public string PrazoTexto { get; }

    public bool TemProjeto => !string.IsNullOrWhiteSpace(ProjetoCodigo);
    public bool TemResponsavel => !string.IsNullOrWhiteSpace(ResponsavelIniciais);
    public bool TemChecklist => ChecklistTotal > 0;
    public string ChecklistTexto => $"{ChecklistFeitos}/{ChecklistTotal}";
    /// <summary>
    /// This guards against dividing by zero when there is no checklist. It yields 0 in that case.
    /// </summary>
    public double ChecklistFracao => ChecklistTotal == 0 ? 0 : (double)ChecklistFeitos / ChecklistTotal;
    public bool PrioridadeAlta => Prioridade == Prioridade.Alta;
    public bool PrioridadeMedia => Prioridade == Prioridade.Media;
    public bool PrioridadeBaixa => Prioridade == Prioridade.Baixa;

    // texto curto do prazo: relativo a hoje; tarefas concluídas mostram só a data
    private static string FormatarPrazo(DateOnly? prazo, DateOnly hoje, bool concluida)
    {
        if (prazo is not { } d) return "";
        // A finished task shows only the date, because "ontem" or "dias atrás" would read as
        // overdue.
        if (concluida) return d.ToString("dd MMM");
        // Worked example: due on day 10, with today on day 7, gives diff 3, shown as "em 3 dias".
        // A diff of 8 or more falls through to the plain date. A diff of -4 reads "4 dias atrás".
        var diff = d.DayNumber - hoje.DayNumber;
        return diff switch
        {
            0 => "hoje",
            1 => "amanhã",
            -1 => "ontem",
            < -1 => $"{-diff} dias atrás",
            <= 7 => $"em {diff} dias",
            _ => d.ToString("dd MMM"),
        };
    }
}

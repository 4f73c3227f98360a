using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>
/// A aba Cronograma: o gráfico de Gantt dentro do <i>espaço que cabe</i>.
///
/// O ponto de partida é o <i>projeto</i>: o filtro escolhe qual projeto o
/// gráfico mostra, e a janela de tempo escolhe que recorte dele se vê.
/// Aqui o aviso é só o número de tarefas em atraso, no pé do painel.
/// </summary>
public partial class CronogramaViewModel : GanttViewModel
{
    private readonly Repositorio _repo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EhSemana), nameof(EhMes), nameof(EhAno), nameof(EhProjeto), nameof(PodeAndar))]
    private PeriodoVisivel _periodo = PeriodoVisivel.Mes;

    /// <summary>Âncora da janela visível. Começa em <b>hoje</b>: a janela
    /// serve para saber quando o trabalho começa, e isso não se descobre no
    /// passado.</summary>
    private DateOnly _janela = DateOnly.FromDateTime(DateTime.Today);

    public ObservableCollection<Projeto> FiltroProjetos { get; } = new();

    /// <summary>
    /// O filtro alimenta o próprio cronograma: começa no projeto em andamento
    /// — de modo que a aba já abre onde o gestor está olhando.
    /// </summary>
    [ObservableProperty]
    private Projeto? _projetoFiltrado;

    /// <summary>O que a janela representa por extenso — alimenta a legenda.</summary>
    [ObservableProperty]
    private string _periodoTexto = "";

    /// <summary>Atrasos do recorte <i>inteiro</i> — no pé do painel.</summary>
    [ObservableProperty]
    private int _atrasadas;

    public bool TemAtrasadas => Atrasadas > 0;

    /// <param name="repo">Único ponto de acesso a dados (ADR 0015).</param>
    public CronogramaViewModel(Repositorio repo)
    {
        _repo = repo;
        RecarregarProjetos();
    }

    /// <summary>As escalas visíveis.</summary>
    public bool EhSemana => Periodo == PeriodoVisivel.Semana;

    /// <inheritdoc cref="EhSemana" />
    public bool EhMes => Periodo == PeriodoVisivel.Mes;

    /// <inheritdoc cref="EhSemana" />
    public bool EhAno => Periodo == PeriodoVisivel.Ano;

    /// <inheritdoc cref="EhSemana" />
    public bool EhProjeto => Periodo == PeriodoVisivel.Projeto;

    /// <summary>Muda a escala — e volta a janela para <b>hoje</b>: trocar de mês
    /// para ano não deve deixar o gestor navegando noutro século.</summary>
    [RelayCommand]
    private void DefinirPeriodo(string qual)
    {
        Periodo = qual switch
        {
            "semana" => PeriodoVisivel.Semana,
            "ano" => PeriodoVisivel.Ano,
            "projeto" => PeriodoVisivel.Projeto,
            _ => PeriodoVisivel.Mes
        };
        // The anchor is set after Periodo so that Carregar sees both the new scale and today.
        _janela = DateOnly.FromDateTime(DateTime.Today);
        Carregar();
    }

    /// <summary>A janela <b>anda</b> — pelo que está nela, não por dias úteis,
    /// porque «ir ao próximo mês» não é «andar N dias úteis». Em <b>projeto</b>
    /// não anda: a janela <i>é</i> o cronograma inteiro, e andar dela seria
    /// prometer uma navegação que não existe.</summary>
    [RelayCommand]
    private void Avancar() => Andar(1);

    /// <inheritdoc cref="Avancar" />
    [RelayCommand]
    private void Recuar() => Andar(-1);

    private void Andar(int passos)
    {
        // Project scale falls to the default and leaves the anchor unchanged.
        _janela = Periodo switch
        {
            PeriodoVisivel.Semana => _janela.AddDays(7 * passos),
            PeriodoVisivel.Mes => _janela.AddMonths(passos),
            PeriodoVisivel.Ano => _janela.AddYears(passos),
            _ => _janela
        };
        Carregar();
    }

    /// <summary>Em <b>projeto</b> a janela <i>é</i> o cronograma inteiro — não
    /// há o que andar, e um botão que faz nada hoje seria pior que botão
    /// nenhum. Volta a valer na escala seguinte.</summary>
    public bool PodeAndar => Periodo != PeriodoVisivel.Projeto;

    /// <summary>Lista de projetos para o filtro: em andamento primeiro (os
    /// únicos que cabem na primária), depois os demais.</summary>
    public void RecarregarProjetos()
    {
        // The Id is read before Clear, because clearing the list can reset the selection bound to
        // it.
        var escolhido = ProjetoFiltrado?.Id;
        FiltroProjetos.Clear();
        foreach (var p in _repo.ListarProjetos(false))
            FiltroProjetos.Add(p);

        // Preserva o que o gestor já estava vendo; na primeira vez, o projeto
        // em andamento (lista já vem ordenada por status + ano + nome).
        ProjetoFiltrado = FiltroProjetos.FirstOrDefault(p => p.Id == escolhido)
                          ?? FiltroProjetos.FirstOrDefault();
        // Setting ProjetoFiltrado to the same project raises no change, so this explicit load is
        // still needed after refreshing the list.
        Carregar();
    }

    partial void OnProjetoFiltradoChanged(Projeto? value) => Carregar();

    /// <summary>As barras do projeto filtrado que caem na janela do período.</summary>
    public override void Carregar()
    {
        Barras.Clear(); Ligacoes.Clear(); Dias.Clear(); Semanas.Clear();
        Total = 0; Atrasadas = 0; PeriodoTexto = ""; LarguraTotal = 0; AlturaTotal = 0;
        if (ProjetoFiltrado is not { } projeto) return;

        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var calendario = _repo.CarregarCalendario();
        var linhas = _repo.ListarCronograma();
        var calculo = Cronograma.Calcular(linhas.Select(l => l.Tarefa), calendario, hoje);
        var doProjeto = linhas.Where(l => l.Tarefa.ProjetoId == projeto.Id).ToList();
        Atrasadas = doProjeto.Count(l => calculo[l.Tarefa.Id].Atrasada);

        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var segunda = _janela.AddDays(-(((int)_janela.DayOfWeek + 6) % 7));
        var primeiroDoMes = new DateOnly(_janela.Year, _janela.Month, 1);
        var (inicio, fim, texto, largura) = Periodo switch
        {
            PeriodoVisivel.Semana => (segunda, segunda.AddDays(6),
                $"{segunda.ToString("d 'de' MMM", cultura)} a {segunda.AddDays(6).ToString("d 'de' MMM 'de' yyyy", cultura)}", 96d),
            PeriodoVisivel.Ano => (new DateOnly(_janela.Year, 1, 1), new DateOnly(_janela.Year, 12, 31), _janela.Year.ToString(), 8d),
            PeriodoVisivel.Projeto when doProjeto.Count > 0 =>
                (doProjeto.Min(l => calculo[l.Tarefa.Id].Inicio), doProjeto.Max(l => calculo[l.Tarefa.Id].Fim), "", 28d),
            PeriodoVisivel.Projeto => (hoje, hoje, "", 28d),
            _ => (primeiroDoMes, primeiroDoMes.AddMonths(1).AddDays(-1), primeiroDoMes.ToString("MMMM 'de' yyyy", cultura), 36d),
        };
        if (Periodo == PeriodoVisivel.Projeto)
            texto = $"{inicio.ToString("dd/MM/yyyy", cultura)} a {fim.ToString("dd/MM/yyyy", cultura)}";
        PeriodoTexto = $"{projeto.Nome} · {texto}";
        LarguraDia = largura;

        var visiveis = doProjeto.Where(l => calculo[l.Tarefa.Id].Fim >= inicio && calculo[l.Tarefa.Id].Inicio <= fim).ToList();
        MontarRegua(inicio, fim, calendario, hoje, visiveis.Count);
        var membros = _repo.ListarMembros(true).ToDictionary(m => m.Id, m => m.Iniciais);
        for (int i = 0; i < visiveis.Count; i++)
        {
            var (t, b) = (visiveis[i].Tarefa, calculo[visiveis[i].Tarefa.Id]);
            Barras.Add(new BarraViewModel
            {
                Id = t.Id, Titulo = t.Titulo, ProjetoCodigo = projeto.Codigo,
                Responsavel = t.MembroId is { } m && membros.TryGetValue(m, out var iniciais) ? iniciais : "",
                Inicio = b.Inicio, Fim = b.Fim, DiasUteis = calendario.ContarDiasUteis(b.Inicio, b.Fim),
                X = (b.Inicio.DayNumber - inicio.DayNumber) * LarguraDia, Largura = b.DiasCorridos * LarguraDia,
                LarguraDoGrafico = LarguraTotal, Y = i * AlturaLinha,
                Concluida = t.ConcluidaEm is not null, Atrasada = b.Atrasada, Progresso = visiveis[i].Progresso,
                ChecklistTotal = visiveis[i].ChecklistTotal, ChecklistFeitos = visiveis[i].ChecklistFeitos,
            });
        }
        Total = visiveis.Count;
        var anteriorDe = doProjeto.ToDictionary(l => l.Tarefa.Id, l => l.Tarefa.DependeDe);
        LigarBarras(id => anteriorDe.GetValueOrDefault(id));
    }

    /// <summary>Redimensiona a barra até o novo fim: a duração passa a ser os
    /// dias úteis entre o início e ele, nunca menos de um.</summary>
    public override void RedimensionarAte(Guid tarefaId, DateOnly novoFim)
    {
        var barra = Barras.FirstOrDefault(b => b.Id == tarefaId);
        if (barra is null) return;
        var duracao = Calendario.ContarDiasUteis(barra.Inicio, novoFim);
        // An end dragged before the start counts zero or negative workdays; the floor keeps every
        // task at least one day long.
        if (duracao < 1) duracao = 1;
        _repo.AtualizarDuracao(tarefaId, duracao);
        Carregar();
    }

    /// <summary>
    /// O painel de edição como fonte de verdade de «a tarefa aberta».
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PainelAberto))]
    private EdicaoTarefaViewModel? _edicao;

    public bool PainelAberto => Edicao is not null;

    /// <inheritdoc cref="GanttViewModel.AbrirTarefa" />
    public override void AbrirTarefa(Guid tarefaId)
    {
        // The open edit is closed before another is created, so only one panel edits a task at a
        // time.
        Edicao?.Encerrar();
        var t = _repo.ObterTarefa(tarefaId);
        // A task that no longer exists closes the panel instead of opening an empty one.
        Edicao = t is null ? null : new EdicaoTarefaViewModel(t, _repo, Carregar);
    }

    public void FecharPainel()
    {
        // A edição é encerrada <i>junto</i> com o painel.
        Edicao?.Encerrar();
        Edicao = null;
        Carregar();
    }

    /// <inheritdoc cref="GanttViewModel.ExcluirTarefa" />
    public override void ExcluirTarefa(Guid tarefaId)
    {
        // The panel is closed before deleting, so it never stays open on a task that no longer
        // exists.
        if (Edicao?.Id == tarefaId)
        {
            Edicao.Encerrar();
            Edicao = null;
        }
        _repo.ExcluirTarefa(tarefaId);
        Carregar();
    }

    /// <inheritdoc cref="GanttViewModel.MoverPara" />
    public override void MoverPara(Guid tarefaId, DateOnly novoInicio)
    {
        var t = _repo.ObterTarefa(tarefaId);
        if (t is null) return;
        // The drop day is pushed to the next workday first, so a task is never planned to start on
        // a weekend or a day off.
        novoInicio = Calendario.ProximoDiaUtil(novoInicio);

        if (t.DependeDe is { } anterior)
        {
            // Arrasta dentro de uma pilha = AFASTA da anterior (nunca aproxima).
            var calculo = Cronograma.Calcular(
                _repo.ListarCronograma().Select(r => r.Tarefa),
                Calendario, DateOnly.FromDateTime(DateTime.Today));
            // If the predecessor is missing from the computed schedule, nothing is saved, so the
            // drag is silently dropped.
            if (!calculo.TryGetValue(anterior, out var calcAnterior)) return;
            var inicioCandidato = Calendario.ProximoDiaUtil(calcAnterior.FimEfetivo.AddDays(1));
            // Slack counts the workdays between the first day the predecessor allows and the drop
            // day, minus one. Example: predecessor ends Friday, so the candidate is Monday;
            // dropping on Wednesday gives 3 - 1 = 2 days of slack.
            var folga = Calendario.ContarDiasUteis(inicioCandidato, novoInicio) - 1;
            // A dependent task keeps its stored start and only gets slack; Math.Max clamps to
            // zero, so dropping before the predecessor's end never pulls the task earlier.
            _repo.AtualizarPlano(tarefaId, t.Inicio, t.DuracaoDias, Math.Max(0, folga));
        }
        else
        {
            _repo.AtualizarPlano(tarefaId, novoInicio, t.DuracaoDias, 0);
        }
        Carregar();
    }

    /// <inheritdoc cref="GanttViewModel.MoverInicioPara" />
    public override void MoverInicioPara(Guid tarefaId, DateOnly novoInicio)
    {
        var barra = Barras.FirstOrDefault(b => b.Id == tarefaId);
        var t = _repo.ObterTarefa(tarefaId);
        if (barra is null || t is null) return;
        novoInicio = Calendario.ProximoDiaUtil(novoInicio);
        // A start dragged past the bar's end falls back to the current start, so the bar cannot be
        // inverted.
        if (novoInicio > barra.Fim) novoInicio = barra.Inicio;
        // Duration is recomputed from the new start to the unchanged end, never less than one day:
        // resizing from the left keeps the end fixed.
        var duracao = Math.Max(1, Calendario.ContarDiasUteis(novoInicio, barra.Fim));
        if (t.DependeDe is { } anterior)
        {
            var calculo = Cronograma.Calcular(
                _repo.ListarCronograma().Select(r => r.Tarefa),
                Calendario, DateOnly.FromDateTime(DateTime.Today));
            // As when moving, a predecessor missing from the computed schedule discards the
            // change.
            if (!calculo.TryGetValue(anterior, out var calcAnterior)) return;
            var novoInicioEfetivo = Calendario.ProximoDiaUtil(calcAnterior.FimEfetivo.AddDays(1));
            // Same slack rule as in MoverPara, measured from the predecessor's effective end.
            var folga = Calendario.ContarDiasUteis(novoInicioEfetivo, novoInicio) - 1;
            _repo.AtualizarPlano(tarefaId, t.Inicio, duracao, Math.Max(0, folga));
        }
        else
        {
            _repo.AtualizarPlano(tarefaId, novoInicio, duracao, 0);
        }
        Carregar();
    }

    /// <inheritdoc cref="GanttViewModel.AlternarDiaSemTrabalho" />
    public override void AlternarDiaSemTrabalho(DiaViewModel dia)
    {
        if (dia.EhFolgaMarcada) _repo.DesmarcarDiaSemTrabalho(dia.Data);
        else _repo.MarcarDiaSemTrabalho(dia.Data, "");
        Carregar();
    }

    [RelayCommand]
    private void Atualizar() => RecarregarProjetos();
}

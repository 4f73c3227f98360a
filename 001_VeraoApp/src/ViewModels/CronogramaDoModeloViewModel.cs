/*
 * Shows a template's tasks as a simulated Gantt chart, since a template has no real dates. Simular
 * loads the work calendar, sets Referencia to the next working day from today, delays each task by
 * its slack, and lets Cronograma.Calcular place the bars. Carregar lays out the ruler, bars and
 * links from that result. Dragging or resizing a bar turns the new dates back into the task's
 * duration and slack, saves the template task and calls _aoMudar, without redrawing here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Core;
using static Verao.Core.Cronograma;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>O cronograma de um MODELO — a simulação: cada tarefa vira uma
/// barra, em sequência, a partir do próximo dia útil.</summary>
public partial class CronogramaDoModeloViewModel : GanttViewModel
{
    private readonly Repositorio _repo;
    private readonly Action<Guid> _aoEditar;
    /// <summary>
    /// Called after every save or delete; nothing in this class calls Carregar itself after an
    /// edit.
    /// </summary>
    private readonly Action _aoMudar;
    /// <summary>
    /// Overwritten by every Simular call, so today's date only lasts until the first load or edit.
    /// </summary>
    public DateOnly Referencia { get; private set; } = DateOnly.FromDateTime(DateTime.Today);

    public CronogramaDoModeloViewModel(Repositorio repo, Action<Guid> aoEditar, Action aoMudar)
    {
        _repo = repo; _aoEditar = aoEditar; _aoMudar = aoMudar;
    }

    /// <summary>O modelo cuja simulação se vê; sem ele, nada.</summary>
    public Guid? ModeloId { get; set; }

    [ObservableProperty] private string _resumo = "";

    // Um modelo não tem datas reais (elas só nascem na obra): nada para marcar aqui.
    public override bool PodeMarcarDiaSemTrabalho => false;
    public override void AlternarDiaSemTrabalho(DiaViewModel dia) { }

    /// <summary>Monta as barras a partir do cálculo do núcleo, com a régua
    /// começando 2 dias antes e terminando 3 dias depois.</summary>
    public override void Carregar()
    {
        // Clearing all four collections first means an empty or missing template leaves a blank
        // chart.
        Barras.Clear(); Ligacoes.Clear(); Dias.Clear(); Semanas.Clear();
        var (tarefas, calculo, cal) = Simular();
        Total = tarefas.Count;
        if (tarefas.Count == 0) { LarguraTotal = 0; AlturaTotal = 0; Resumo = ""; return; }

        var inicio = tarefas.Min(t => calculo[t.Id].Inicio);
        var fim = tarefas.Max(t => calculo[t.Id].Fim);
        // The ruler pads the bars: bars spanning day 10 to day 14 give a ruler from day 8 to day
        // 17.
        var ini = inicio.AddDays(-2);
        var fimRegua = fim.AddDays(3);
        MontarRegua(ini, fimRegua, cal, DateOnly.FromDateTime(DateTime.Today), tarefas.Count);

        int i = 0;
        foreach (var t in tarefas)
        {
            var b = calculo[t.Id];
            Barras.Add(new BarraViewModel
            {
                Id = t.Id, Titulo = t.Titulo, ProjetoCodigo = t.Etapa, Responsavel = "",
                Inicio = b.Inicio, Fim = b.Fim,
                DiasUteis = cal.ContarDiasUteis(b.Inicio, b.Fim),
                X = (b.Inicio.DayNumber - ini.DayNumber) * LarguraDia,
                Largura = b.DiasCorridos * LarguraDia,
                LarguraDoGrafico = LarguraTotal,
                Y = i * 40d,
                Concluida = false, Atrasada = false, Progresso = 0,
                ChecklistTotal = _repo.ListarItensDoModelo(t.Id).Count,
                ChecklistFeitos = 0,
            });
            i++;
        }

        // LigarBarras gets each bar's predecessor from this map; ids not in the map yield null.
        var anteriorDe = tarefas.ToDictionary(t => t.Id, t => t.DependeDe);
        LigarBarras(id => anteriorDe.GetValueOrDefault(id));
        var diasUteis = cal.ContarDiasUteis(inicio, fim);
        Resumo = $"{(diasUteis == 1 ? "1 dia útil do começo ao fim" : $"{diasUteis} dias úteis do começo ao fim")}" +
                 $" · simulação a partir de {Referencia:dd MMM}";
    }

    /// <summary>A simulação do modelo: cada tarefa parte da referência (o
    /// próximo dia útil) adiada pela sua folga — a base de carregar, mover e
    /// redimensionar.</summary>
    private (List<ModeloTarefa> tarefas, Dictionary<Guid, Barra> calculo, CalendarioTrabalho cal) Simular()
    {
        var cal = _repo.CarregarCalendario();
        Referencia = cal.ProximoDiaUtil(DateOnly.FromDateTime(DateTime.Today));
        var tarefas = ModeloId is { } id ? _repo.ListarTarefasDoModelo(id) : new List<ModeloTarefa>();
        if (tarefas.Count == 0) return (tarefas, new(), cal);

        // Duration is raised to at least 1 and slack to at least 0 only for the simulation; the
        // stored template tasks keep their values.
        var tarefasSim = tarefas.Select(t => new Tarefa
        {
            Id = t.Id, Titulo = t.Titulo,
            Inicio = Adiar(cal, Referencia, t.FolgaDias),
            DuracaoDias = Math.Max(1, t.DuracaoDias),
            FolgaDias = Math.Max(0, t.FolgaDias),
            DependeDe = t.DependeDe,
        });
        return (tarefas, Cronograma.Calcular(tarefasSim, cal, Referencia), cal);
    }

    /// <summary>
    /// Steps forward one working day per unit of slack; with Monday to Friday as working days,
    /// starting on Monday with 2 gives Wednesday.
    /// </summary>
    static DateOnly Adiar(CalendarioTrabalho cal, DateOnly de, int diasUteis)
    {
        var alvo = cal.ProximoDiaUtil(de);
        for (int i = 0; i < Math.Max(0, diasUteis); i++) alvo = cal.ProximoDiaUtil(alvo.AddDays(1));
        return alvo;
    }

    public override void RedimensionarAte(Guid tarefaId, DateOnly novoFim)
    {
        var barra = Barras.FirstOrDefault(b => b.Id == tarefaId);
        var tarefa = Achar(tarefaId);
        if (barra == null || tarefa == null) return;
        // The start stays put; only the duration changes, counted in working days from the current
        // start to the dropped end, never below 1.
        tarefa.DuracaoDias = Math.Max(1, Calendario.ContarDiasUteis(barra.Inicio, novoFim));
        _repo.SalvarTarefaDoModelo(tarefa);
        _aoMudar();
    }

    public override void MoverPara(Guid tarefaId, DateOnly novoInicio)
    {
        var tarefa = Achar(tarefaId);
        if (tarefa == null) return;
        // The dropped date is snapped to a working day and stored as slack, not as a date.
        tarefa.FolgaDias = FolgaAte(tarefa, Calendario.ProximoDiaUtil(novoInicio));
        _repo.SalvarTarefaDoModelo(tarefa);
        _aoMudar();
    }

    /// <summary>Mexe no INÍCIO com o fim quieto: a duração cresce/encolhe e o
    /// início fixa-se pela folga.</summary>
    public override void MoverInicioPara(Guid tarefaId, DateOnly novoInicio)
    {
        var barra = Barras.FirstOrDefault(b => b.Id == tarefaId);
        var tarefa = Achar(tarefaId);
        if (barra == null || tarefa == null) return;
        novoInicio = Calendario.ProximoDiaUtil(novoInicio);
        // A start dropped past the end is ignored and the current start is kept, so the end never
        // moves.
        if (novoInicio > barra.Fim) novoInicio = barra.Inicio; // o fim não sai do lugar
        tarefa.DuracaoDias = Math.Max(1, Calendario.ContarDiasUteis(novoInicio, barra.Fim));
        tarefa.FolgaDias = FolgaAte(tarefa, novoInicio);
        _repo.SalvarTarefaDoModelo(tarefa);
        _aoMudar();
    }

    private int FolgaAte(ModeloTarefa tarefa, DateOnly novoInicio)
    {
        // Reruns the full simulation to learn where the predecessor currently ends.
        var (_, calculo, cal) = Simular();
        var anterior = tarefa.DependeDe is { } de && calculo.TryGetValue(de, out var b)
            ? cal.ProximoDiaUtil(b.FimEfetivo.AddDays(1))
            : Referencia; // sem antecessora, conta-se a partir da referência
        // Clamping to 0 means a start dropped before the predecessor's end, or before Referencia,
        // gives no slack rather than a negative one.
        return Math.Max(0, cal.ContarDiasUteis(anterior, novoInicio) - 1);
    }

    private ModeloTarefa? Achar(Guid tarefaId)
    {
        // Without a template selected, every edit does nothing.
        if (ModeloId is not { } mid) return null;
        // Reads the task fresh from the repository, so the edited and saved object is the stored
        // one, not the copy used by the last simulation.
        return _repo.ListarTarefasDoModelo(mid).FirstOrDefault(t => t.Id == tarefaId);
    }

    public override void AbrirTarefa(Guid tarefaId) => _aoEditar(tarefaId);

    /// <summary>
    /// Deletes at once and only notifies; the chart stays as drawn until reloaded.
    /// </summary>
    public override void ExcluirTarefa(Guid tarefaId) { _repo.ExcluirTarefaDoModelo(tarefaId); _aoMudar(); }
}

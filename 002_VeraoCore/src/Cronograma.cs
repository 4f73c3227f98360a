using Verao.Core.Modelos;

namespace Verao.Core;

/// <summary>
/// Calcula os prazos de execução das tarefas e a ordem em que dependem
/// umas das outras.
///
/// O cálculo opera sempre sobre datas úteis: o dia em que um trabalho começa
/// conta como sendo o primeiro dia dele, e a contagem pula sábados,
/// domingos e qualquer data marcada como folga.
/// </summary>
public static class Cronograma
{
    /// <summary>O período que uma tarefa ocupa na escala, já levando dependências em conta.</summary>
    public readonly record struct Barra(
        Guid TarefaId,
        DateOnly Inicio,
        DateOnly Fim,
        DateOnly FimEfetivo,
        bool Atrasada)
    {
        /// <summary>
        /// Os dias corridos que a barra ocupa na tela, do início ao fim da barra.
        /// </summary>
        public int DiasCorridos => Fim.DayNumber - Inicio.DayNumber + 1;
    }

    /// <summary>
    /// Calcula o prazo de cada tarefa, respeitando a ordem em que
    /// dependem umas das outras.
    ///
    /// Cada tarefa pode depender de outra: só começa depois de a anterior
    /// terminar, mais a folga marcada. Tarefas soltas, sem dependência
    /// nenhuma, começam na própria data de início (ou hoje, se não houver).
    ///
    /// Uma tarefa cujo fim planejado ficou antes de hoje sem ter sido
    /// concluída tem o fim empurrado para hoje e é marcada como atrasada.
    /// </summary>
    public static Dictionary<Guid, Barra> Calcular(
        IEnumerable<Tarefa> tarefas,
        CalendarioTrabalho calendario,
        DateOnly hoje)
    {
        // ToDictionary throws on a repeated Id, so every task Id must be unique.
        Dictionary<Guid, Tarefa> porId = tarefas.ToDictionary(t => t.Id);
        var barras = new Dictionary<Guid, Barra>();
        // Holds the ids on the current resolution path; meeting one again means a dependency
        // cycle.
        var visitando = new HashSet<Guid>();

        Barra Resolver(Guid id)
        {
            // Memoization: each task is built once, even when many others depend on it.
            if (barras.TryGetValue(id, out Barra ja)) return ja;

            // Every id reaching here is a key, because dependencies outside porId take the else
            // branch.
            Tarefa tarefa = porId[id];

            // The task met again on a cycle gets a bar built from its own date but not stored; the
            // outer call stores its real bar later.
            if (!visitando.Add(id))
            {
                // Ciclo de dependências: não pode travar o cálculo de tudo —
                // usa a data que já estiver salva.
                return Montar(tarefa, tarefa.Inicio ?? hoje);
            }

            DateOnly inicioBruto;
            // A dependency on an id missing from the set is treated as no dependency.
            if (tarefa.DependeDe is { } deId && porId.ContainsKey(deId))
            {
                Barra anterior = Resolver(deId);
                // Começa no dia útil seguinte ao fim da anterior, mais a
                // folga desejada (0 = emendado). A folga também conta em
                // dias úteis.
                inicioBruto = calendario.ProximoDiaUtil(anterior.FimEfetivo.AddDays(1));
                // Negative slack counts as 0. Example: predecessor ending Friday with slack 1
                // gives Monday, then Tuesday.
                for (int i = 0; i < Math.Max(0, tarefa.FolgaDias); i++)
                    inicioBruto = calendario.ProximoDiaUtil(inicioBruto.AddDays(1));
            }
            else
            {
                inicioBruto = tarefa.Inicio ?? hoje;
            }

            // Removed before storing so that later, separate paths to this task are not taken for
            // cycles.
            visitando.Remove(id);

            Barra barra = Montar(tarefa, inicioBruto);
            barras[id] = barra;
            return barra;
        }

        Barra Montar(Tarefa tarefa, DateOnly inicioBruto)
        {
            // The computed start may land on a day off, so it is moved to the next working day
            // here.
            DateOnly inicio = calendario.ProximoDiaUtil(inicioBruto);
            DateOnly fimPlanejado = calendario.Fim(inicio, tarefa.DuracaoDias);

            DateOnly fimEfetivo;
            bool atrasada;
            if (tarefa.ConcluidaEm is { } concluidaEm)
            {
                DateOnly concluida = DateOnly.FromDateTime(concluidaEm);
                // A completion recorded before the start is clamped to the start, so the effective
                // end never precedes the start.
                fimEfetivo = concluida < inicio ? inicio : concluida;
                atrasada = false;
            }
            else if (fimPlanejado < hoje)
            {
                fimEfetivo = hoje;
                atrasada = true;
            }
            else
            {
                fimEfetivo = fimPlanejado;
                atrasada = false;
            }

            // A barra vai até o mais tarde entre o fim planejado e o efetivo.
            DateOnly fimBarra = fimEfetivo > fimPlanejado ? fimEfetivo : fimPlanejado;
            // Dependents chain from FimEfetivo, so a late task pushes its successors to start
            // after today.
            return new Barra(tarefa.Id, inicio, fimBarra, fimEfetivo, atrasada);
        }

        // Iterates every task so that tasks no one depends on also get a bar.
        foreach (Tarefa t in porId.Values)
        {
            Resolver(t.Id);
        }
        return barras;
    }

    /// <summary>
    /// Diz se escolher <paramref name="candidataId"/> como dependência de
    /// <paramref name="tarefaId"/> é seguro — isto é, se não fecha um
    /// ciclo (a tarefa passar a depender, direta ou indiretamente, dela
    /// mesma).
    ///
    /// Uma tarefa só pode depender de outra do mesmo projeto.
    /// </summary>
    public static bool PodeDependerDe(
        IReadOnlyDictionary<Guid, Tarefa> porId,
        Guid tarefaId,
        Guid candidataId)
    {
        // A task can never depend on itself.
        if (tarefaId == candidataId) return false;
        if (!porId.TryGetValue(tarefaId, out Tarefa? tarefa) ||
            !porId.TryGetValue(candidataId, out Tarefa? candidata))
        {
            return false;
        }

        // Tasks with no project (null) share a ProjetoId, so they can depend on one another.
        if (tarefa.ProjetoId != candidata.ProjetoId) return false;

        // Follows the candidate's dependency chain; reaching tarefaId means the link would close a
        // cycle.
        Guid? atual = candidata.DependeDe;
        int visitadas = 0;
        while (atual is { } id)
        {
            // Caps the walk so an existing cycle that does not pass through tarefaId cannot loop
            // forever.
            if (visitadas++ >= porId.Count + 1) break; // já existe um ciclo antigo rodando
            if (id == tarefaId) return false;
            // A missing id ends the chain, so a dangling dependency counts as the end of it.
            atual = porId.TryGetValue(id, out Tarefa? t) ? t.DependeDe : null;
        }
        return true;
    }

    /// <summary>
    /// Tarefas das quais <paramref name="tarefaId"/> pode passar a depender,
    /// em ordem alfabética de título.
    /// </summary>
    public static List<Tarefa> CandidatasA(IEnumerable<Tarefa> tarefas, Guid tarefaId)
    {
        // Unlike Calcular, this throws on duplicate ids as well; the task itself is dropped by
        // PodeDependerDe.
        Dictionary<Guid, Tarefa> porId = tarefas.ToDictionary(t => t.Id);
        return porId.Values
            .Where(t => PodeDependerDe(porId, tarefaId, t.Id))
            .OrderBy(t => t.Titulo)
            .ToList();
    }
}

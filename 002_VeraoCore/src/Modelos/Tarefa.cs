namespace Verao.Core.Modelos;

/// <summary>
/// Um serviço do quadro, com responsável, prioridade, etapa, prazos e
/// dependência de outro serviço do mesmo trabalho.
/// </summary>
public sealed class Tarefa
{
    public Guid Id { get; set; }
    /// <summary>
    /// Null means a task with no project; PodeDependerDe still compares these values as equal.
    /// </summary>
    public Guid? ProjetoId { get; set; }
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public Guid? MembroId { get; set; }
    public Prioridade Prioridade { get; set; } = Prioridade.Media;

    /// <summary>
    /// Etapa macro livre a que a tarefa pertence (ex.: "Fase 1 - Discovery e Identidade").
    /// </summary>
    public string Etapa { get; set; } = "";
    public Guid ColunaId { get; set; }
    /// <summary>
    /// Deadline used by EstaAtrasada; Cronograma ignores it and uses Inicio plus DuracaoDias.
    /// </summary>
    public DateOnly? Prazo { get; set; }

    /// <summary>Em que dia o serviço começa.</summary>
    public DateOnly? Inicio { get; set; }

    /// <summary>
    /// Quantos dias úteis este serviço dura (ver <see cref="CalendarioTrabalho"/>).
    /// O dia em que ele começa já conta como o 1º.
    /// </summary>
    public int DuracaoDias { get; set; } = 1;

    /// <summary>
    /// O serviço anterior do mesmo trabalho do qual este depende, quando há
    /// dependência — ele só começa depois que aquele terminar. Nulo (padrão)
    /// significa um serviço solto, que começa na própria data de início.
    /// </summary>
    public Guid? DependeDe { get; set; }

    /// <summary>
    /// Folga em dias úteis entre o fim do serviço do qual este depende e o
    /// começo deste — 0 quer dizer emendado (começa no dia útil seguinte).
    /// </summary>
    public int FolgaDias { get; set; }

    /// <summary>Ordem dentro da coluna.</summary>
    public int Ordem { get; set; }

    public DateTime CriadaEm { get; set; } = DateTime.Now;

    /// <summary>Quando o trabalho deste serviço terminou. Nulo enquanto ainda falta fazer.</summary>
    public DateTime? ConcluidaEm { get; set; }

    /// <summary>
    /// Verdadeiro se o prazo já passou e a tarefa ainda não foi concluída.
    ///
    /// <para>
    /// Compara em dias, nunca pelo horário: uma tarefa com prazo de hoje
    /// vale o dia todo.
    /// </para>
    /// </summary>
    public bool EstaAtrasada(DateOnly hoje) =>
        ConcluidaEm is null && Prazo is { } prazo && prazo < hoje;
}

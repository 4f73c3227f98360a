namespace Verao.Core.Modelos;

/// <summary>
/// Uma tarefa dentro de um <see cref="ModeloProjeto"/>.
/// </summary>
public sealed class ModeloTarefa
{
    public Guid Id { get; set; }
    public Guid ModeloId { get; set; }
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public Prioridade Prioridade { get; set; } = Prioridade.Media;
    public string Etapa { get; set; } = "";
    /// <summary>
    /// Defaults to 1, matching Tarefa, which is the smallest duration Cronograma counts.
    /// </summary>
    public int DuracaoDias { get; set; } = 1;
    public int FolgaDias { get; set; }

    /// <summary>A tarefa do modelo da qual esta depende, quando há dependência.</summary>
    public Guid? DependeDe { get; set; }
    public int Ordem { get; set; }
}

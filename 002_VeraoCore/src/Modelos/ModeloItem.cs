namespace Verao.Core.Modelos;

/// <summary>
/// Um subitem de checklist de um <see cref="ModeloTarefa"/>. Espelha
/// <see cref="ItemChecklist"/>, mas aponta para a tarefa do modelo em vez
/// de uma tarefa real.
/// </summary>
public sealed class ModeloItem
{
    public Guid Id { get; set; }
    /// <summary>
    /// Points to the template task, not to a Tarefa.
    /// </summary>
    public Guid ModeloTarefaId { get; set; }
    public string Texto { get; set; } = "";
    /// <summary>
    /// Position within the template task's checklist.
    /// </summary>
    public int Ordem { get; set; }
}

namespace Verao.Core.Modelos;

/// <summary>
/// Um subitem "a fazer" dentro de um cartão de serviço, com marcação de
/// concluído.
/// </summary>
public sealed class ItemChecklist
{
    public Guid Id { get; set; }
    /// <summary>
    /// Links the item to its Tarefa; no check here makes sure that task exists.
    /// </summary>
    public Guid TarefaId { get; set; }
    public string Texto { get; set; } = "";
    public bool Feito { get; set; }
    public int Ordem { get; set; }
}

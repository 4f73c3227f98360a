namespace Verao.Core.Modelos;

/// <summary>
/// Uma etapa do andamento, exibida como coluna no quadro de serviços.
/// </summary>
public sealed class Coluna
{
    public Guid Id { get; set; }
    public string Nome { get; set; } = "";
    /// <summary>
    /// Position of the column on the board.
    /// </summary>
    public int Ordem { get; set; }

    /// <summary>
    /// Serviço que entra nesta etapa é dado por concluído — por
    /// exemplo, uma coluna "Entregue".
    /// </summary>
    public bool Conclui { get; set; }
}

namespace Verao.Core.Modelos;

/// <summary>
/// Ciclo de vida do trabalho. O que foi arquivado some da lista principal
/// sem apagar nada.
/// </summary>
public enum SituacaoProjeto { Ativo, Pausado, Concluido, Arquivado }

/// <summary>
/// Um trabalho, com suas próprias tarefas, o cliente para quem é entregue
/// e o prazo de entrega.
/// </summary>
public sealed class Projeto
{
    public Guid Id { get; set; }
    public string Nome { get; set; } = "";

    /// <summary>Código interno do trabalho.</summary>
    public string Codigo { get; set; } = "";

    /// <summary>Ligação com o contato que pediu este trabalho, quando ele existe no cadastro.</summary>
    public Guid? ContatoId { get; set; }

    /// <summary>Para quem o trabalho é entregue, em texto livre — continua sendo usado quando não há contato ligado.</summary>
    public string Cliente { get; set; } = "";

    /// <summary>
    /// Defaults to Ativo, the first enum value.
    /// </summary>
    public SituacaoProjeto Situacao { get; set; }
    public DateOnly? Inicio { get; set; }

    /// <summary>Prazo-limite do trabalho inteiro.</summary>
    public DateOnly? Entrega { get; set; }

    public DateTime CriadoEm { get; set; } = DateTime.Now;

    /// <summary>Verdadeiro para todo trabalho que não foi arquivado.</summary>
    public bool Visivel => Situacao != SituacaoProjeto.Arquivado;

    /// <summary>
    /// Verdadeiro se o trabalho está ativo ou pausado e o prazo de entrega
    /// já passou.
    /// </summary>
    public bool EstaAtrasado(DateOnly hoje) =>
        Situacao is SituacaoProjeto.Ativo or SituacaoProjeto.Pausado
        && Entrega is { } prazo
        && prazo < hoje;
}

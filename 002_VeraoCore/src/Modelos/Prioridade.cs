namespace Verao.Core.Modelos;

/// <summary>
/// Urgência de um serviço.
/// </summary>
public enum Prioridade
{
    /// <summary>
    /// The declared order is Baixa &lt; Media &lt; Alta, so sorting by this value ranks urgency.
    /// </summary>
    Baixa,
    Media,
    Alta,
}

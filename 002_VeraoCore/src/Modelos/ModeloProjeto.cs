namespace Verao.Core.Modelos;

/// <summary>
/// Um modelo de plano de execução de serviços: descreve um trabalho padrão
/// ("Divulgação no Meta") e a lista de suas tarefas já com etapa, duração e
/// dependência entre umas e outras — para começar a partir de um plano
/// pronto, em vez de redescrever os mesmos passos a cada trabalho parecido.
/// </summary>
public sealed class ModeloProjeto
{
    public Guid Id { get; set; }
    /// <summary>
    /// The template name shown when one is chosen.
    /// </summary>
    public string Nome { get; set; } = "";
    public string Descricao { get; set; } = "";
    public DateTime CriadoEm { get; set; } = DateTime.Now;
}

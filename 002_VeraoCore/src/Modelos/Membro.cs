namespace Verao.Core.Modelos;

/// <summary>
/// Uma pessoa da equipe do ateliê. Carrega, além do nome, cargo, iniciais,
/// documento, contato e endereço.
/// </summary>
public sealed class Membro
{
    public Guid Id { get; set; }
    public string Nome { get; set; } = "";
    public string Cargo { get; set; } = "";
    /// <summary>
    /// Stored as given, not derived from Nome here.
    /// </summary>
    public string Iniciais { get; set; } = "";
    public string Email { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Documento { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Cidade { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Observacoes { get; set; } = "";
    /// <summary>
    /// New members start active.
    /// </summary>
    public bool Ativo { get; set; } = true;
    public DateTime CriadoEm { get; set; } = DateTime.Now;
}

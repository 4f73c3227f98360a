namespace Verao.Core.Modelos;

/// <summary>Se o contato é uma pessoa (CPF) ou uma empresa (CNPJ).</summary>
public enum TipoPessoa { Fisica, Juridica }

/// <summary>
/// O papel do contato: cliente, fornecedor, colaborador ou outro.
/// </summary>
public enum PapelContato { Cliente, Fornecedor, Colaborador, Outro }

/// <summary>
/// Uma pessoa ou empresa de fora do ateliê que se relaciona com ele:
/// cliente, fornecedor, colaborador, entre outros. Fica separada de
/// <see cref="Membro"/>, que é só a equipe do ateliê.
///
/// Guarda o nome (razão social, se empresa), o documento (CPF para pessoa
/// física, CNPJ para jurídica — opcional), o e-mail, o telefone e o
/// endereço completo (CEP, logradouro, número, complemento, bairro, cidade
/// e UF).
/// </summary>
public sealed class Contato
{
    public Guid Id { get; set; }
    /// <summary>
    /// Decides whether Documento is checked as a CPF or a CNPJ.
    /// </summary>
    public TipoPessoa Tipo { get; set; }

    /// <summary>O que este contato representa dentro do ateliê.</summary>
    public PapelContato Papel { get; set; } = PapelContato.Cliente;

    public string Nome { get; set; } = "";
    /// <summary>
    /// May be stored with or without a mask; Documentos functions accept both forms.
    /// </summary>
    public string Documento { get; set; } = "";
    public string Email { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Cidade { get; set; } = "";
    /// <summary>
    /// Free text; no length or value is enforced here.
    /// </summary>
    public string Uf { get; set; } = "";
    public string Observacoes { get; set; } = "";
    /// <summary>
    /// Uses local time, unlike the DateOnly dates elsewhere.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.Now;
}

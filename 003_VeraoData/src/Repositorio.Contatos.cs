/*
 * Stores contacts in the contato table and reads them back through one positional reader,
 * LerContato. ListarContatos is the single query behind both the free-text search and the role
 * filter. ListarContatosPorPapel calls it with an empty search. New contacts are created with only
 * a name and a timestamp, and SalvarContato then writes the editable fields.
 */
namespace Verao.Data;

using System;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    /// <summary>
    /// LerContato reads columns by position in this order. The SELECT in ListarContatos writes the
    /// same list out inline, so a new column has to be added there and in LerContato at the same
    /// index.
    /// </summary>
    private const string CamposContato =
        "id, nome, tipo, papel, documento, email, telefone, cep, logradouro, numero, complemento, bairro, cidade, uf, observacoes, criado_em";

    // Lê uma linha já nas colunas de CamposContato.
    private static Contato LerContato(SqliteDataReader r)
        => new()
        {
            Id = Guid.Parse(r.GetString(0)),
            Nome = r.GetString(1),
            Tipo = (TipoPessoa)r.GetInt32(2),
            Papel = (PapelContato)r.GetInt32(3),
            Documento = r.GetString(4),
            Email = r.GetString(5),
            Telefone = r.GetString(6),
            Cep = r.GetString(7),
            Logradouro = r.GetString(8),
            Numero = r.GetString(9),
            Complemento = r.GetString(10),
            Bairro = r.GetString(11),
            Cidade = r.GetString(12),
            Uf = r.GetString(13),
            Observacoes = r.GetString(14),
            CriadoEm = LerDataHora(r, 15)
        };

    /// <summary>
    /// Busca por nome, e-mail, cidade ou bairro — texto como está. Documento e telefone
    /// são buscados só pelos dígitos do termo, então a máscara digitada não atrapalha.
    /// </summary>
    public List<Contato> ListarContatos(string busca = "",
                                        PapelContato? papel = null)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Trim turns a blank or space-only search into '', which matches every row. busca itself
        // must not be null, because Trim is called on it.
        var termo = busca.Trim();
        // digitos is whatever Documentos.SoDigitos returns for the term. When it is empty, the
        // $digitos <> '' guards switch off the documento and telefone clauses instead of letting
        // '%%' match every row.
        var digitos = Documentos.SoDigitos(termo);
        // Name, e-mail, city and district match as substrings with LIKE, which SQLite compares
        // case-insensitively for ASCII letters. The role condition is ANDed with the whole search
        // group.
        cmd.CommandText = """
            SELECT id, nome, tipo, papel, documento, email, telefone, cep, logradouro, numero, complemento, bairro, cidade, uf, observacoes, criado_em FROM contato
             WHERE ($busca = ''
                    OR nome     LIKE '%' || $busca || '%'
                    OR email    LIKE '%' || $busca || '%'
                    OR cidade   LIKE '%' || $busca || '%'
                    OR bairro   LIKE '%' || $busca || '%'
                    OR ($digitos <> '' AND documento LIKE '%' || $digitos || '%')
                    OR ($digitos <> '' AND telefone  LIKE '%' || $digitos || '%'))
               AND ($papel < 0 OR papel = $papel)
             ORDER BY nome;
            """;
        cmd.Parameters.AddWithValue("$busca", termo);
        cmd.Parameters.AddWithValue("$digitos", digitos);
        // A null papel is sent as -1, which the $papel < 0 clause reads as no role filter. Any
        // given role is compared with the stored integer.
        cmd.Parameters.AddWithValue("$papel", papel is null ? -1 : (int)papel.Value);

        var lista = new List<Contato>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(LerContato(r));
        }
        return lista;
    }

    /// <summary>
    /// Os contatos de um papel determinado.
    /// </summary>
    public List<Contato> ListarContatosPorPapel(PapelContato papel)
        => ListarContatos(papel: papel);

    public Guid CriarContato(string nome = "Novo contato")
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Only id, nome and criado_em are written, and every other column takes whatever default
        // the table defines.
        cmd.CommandText = "INSERT INTO contato (id, nome, criado_em) VALUES ($id, $nome, $criado);";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$nome", nome);
        // The creation time is stored in round-trip format with the local offset, which
        // LerDataHora parses back.
        cmd.Parameters.AddWithValue("$criado", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarContato(Contato c)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Writes every editable field from c. id and criado_em keep their values, and an id with
        // no row changes nothing.
        cmd.CommandText = """
            UPDATE contato
               SET nome = $nome, tipo = $tipo, papel = $papel, documento = $documento,
                   email = $email, telefone = $telefone, cep = $cep,
                   logradouro = $logradouro, numero = $numero, complemento = $complemento,
                   bairro = $bairro, cidade = $cidade, uf = $uf, observacoes = $observacoes
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$nome", c.Nome);
        cmd.Parameters.AddWithValue("$tipo", (int)c.Tipo);
        cmd.Parameters.AddWithValue("$papel", (int)c.Papel);
        cmd.Parameters.AddWithValue("$documento", c.Documento);
        cmd.Parameters.AddWithValue("$email", c.Email);
        cmd.Parameters.AddWithValue("$telefone", c.Telefone);
        cmd.Parameters.AddWithValue("$cep", c.Cep);
        cmd.Parameters.AddWithValue("$logradouro", c.Logradouro);
        cmd.Parameters.AddWithValue("$numero", c.Numero);
        cmd.Parameters.AddWithValue("$complemento", c.Complemento);
        cmd.Parameters.AddWithValue("$bairro", c.Bairro);
        cmd.Parameters.AddWithValue("$cidade", c.Cidade);
        cmd.Parameters.AddWithValue("$uf", c.Uf);
        cmd.Parameters.AddWithValue("$observacoes", c.Observacoes);
        cmd.Parameters.AddWithValue("$id", c.Id.ToString());
        cmd.ExecuteNonQuery();
    }

    public void ExcluirContato(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM contato WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }
}

/*
 * Manages team members in the membro table, reading every row through LerMembro in the
 * CamposMembro column order. ListarMembros leaves out inactive members unless asked, and
 * SalvarMembro writes the ativo flag, so deactivating a member is a save rather than a delete.
 * CriarMembro and the static Iniciais share the avatar-initials rule. ContarTarefasDoMembro lets
 * callers count the tasks that point at a member.
 */
namespace Verao.Data;

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    /// <summary>
    /// LerMembro reads columns by position in this order. The SELECTs in ListarMembros and
    /// ObterMembro repeat this list inline and must stay in step with it.
    /// </summary>
    private const string CamposMembro =
        "id, nome, cargo, iniciais, email, telefone, documento, cep, logradouro, numero, complemento, bairro, cidade, uf, observacoes, ativo, criado_em";

    // Inativos ficam fora de todo lugar que escolhe responsável — mas aparecem no
    // cadastro para reativar.
    private static Membro LerMembro(SqliteDataReader r)
        => new()
        {
            Id = Guid.Parse(r.GetString(0)),
            Nome = r.GetString(1),
            Cargo = r.GetString(2),
            Iniciais = r.GetString(3),
            Email = r.GetString(4),
            Telefone = r.GetString(5),
            Documento = r.GetString(6),
            Cep = r.GetString(7),
            Logradouro = r.GetString(8),
            Numero = r.GetString(9),
            Complemento = r.GetString(10),
            Bairro = r.GetString(11),
            Cidade = r.GetString(12),
            Uf = r.GetString(13),
            Observacoes = r.GetString(14),
            Ativo = r.GetInt32(15) == 1,
            CriadoEm = LerDataHora(r, 16)
        };

    public List<Membro> ListarMembros(bool incluirInativos = false)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // When inactive members are included, ativo DESC puts active rows (1) before inactive ones
        // (0), each group sorted by name. Otherwise only rows with ativo = 1 come back.
        cmd.CommandText = incluirInativos
            ? "SELECT id, nome, cargo, iniciais, email, telefone, documento, cep, logradouro, numero, complemento, bairro, cidade, uf, observacoes, ativo, criado_em FROM membro ORDER BY ativo DESC, nome;"
            : "SELECT id, nome, cargo, iniciais, email, telefone, documento, cep, logradouro, numero, complemento, bairro, cidade, uf, observacoes, ativo, criado_em FROM membro WHERE ativo = 1 ORDER BY nome;";

        var lista = new List<Membro>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(LerMembro(r));
        }
        return lista;
    }

    public Membro? ObterMembro(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, nome, cargo, iniciais, email, telefone, documento, cep, logradouro, numero, complemento, bairro, cidade, uf, observacoes, ativo, criado_em FROM membro WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        using var r = cmd.ExecuteReader();
        // Null when no row has this id.
        return r.Read() ? LerMembro(r) : null;
    }

    public Guid CriarMembro(string nome = "Novo integrante", string iniciais = "", string email = "")
    {
        // Blank or whitespace-only initials are derived from the name, and explicit ones are
        // stored as given.
        if (string.IsNullOrWhiteSpace(iniciais))
        {
            iniciais = Iniciais(nome);
        }
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // cargo, telefone, documento, the address fields and observacoes are not written here, so
        // they take the table's defaults. A new member always starts active.
        cmd.CommandText = """
            INSERT INTO membro (id, nome, iniciais, email, ativo, criado_em)
            VALUES ($id, $nome, $iniciais, $email, 1, $criado);
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.Parameters.AddWithValue("$iniciais", iniciais);
        cmd.Parameters.AddWithValue("$email", email);
        cmd.Parameters.AddWithValue("$criado", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarMembro(Membro m)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            UPDATE membro
               SET nome = $nome, cargo = $cargo, iniciais = $iniciais, email = $email,
                   telefone = $telefone, documento = $documento, cep = $cep,
                   logradouro = $logradouro, numero = $numero, complemento = $complemento,
                   bairro = $bairro, cidade = $cidade, uf = $uf,
                   observacoes = $observacoes, ativo = $ativo
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$nome", m.Nome);
        cmd.Parameters.AddWithValue("$cargo", m.Cargo);
        cmd.Parameters.AddWithValue("$iniciais", m.Iniciais);
        cmd.Parameters.AddWithValue("$email", m.Email);
        cmd.Parameters.AddWithValue("$telefone", m.Telefone);
        cmd.Parameters.AddWithValue("$documento", m.Documento);
        cmd.Parameters.AddWithValue("$cep", m.Cep);
        cmd.Parameters.AddWithValue("$logradouro", m.Logradouro);
        cmd.Parameters.AddWithValue("$numero", m.Numero);
        cmd.Parameters.AddWithValue("$complemento", m.Complemento);
        cmd.Parameters.AddWithValue("$bairro", m.Bairro);
        cmd.Parameters.AddWithValue("$cidade", m.Cidade);
        cmd.Parameters.AddWithValue("$uf", m.Uf);
        cmd.Parameters.AddWithValue("$observacoes", m.Observacoes);
        // ativo is written as 1 or 0. Setting it to false keeps the row, which ListarMembros(true)
        // still returns.
        cmd.Parameters.AddWithValue("$ativo", m.Ativo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", m.Id.ToString());
        cmd.ExecuteNonQuery();
    }

    public int ContarTarefasDoMembro(Guid membroId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Counts every task whose membro_id matches, whatever its column or completion.
        cmd.CommandText = "SELECT COUNT(*) FROM tarefa WHERE membro_id = $id;";
        cmd.Parameters.AddWithValue("$id", membroId.ToString());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void ExcluirMembro(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM membro WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    // Iniciais do avatar — primeira letra do primeiro e do último nome; nome único dá
    // as duas primeiras letras.
    public static string Iniciais(string nome)
    {
        // Empty entries are dropped, so repeated spaces don't create empty parts. Only ' ' splits,
        // so a tab stays inside a part.
        var partes = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0)
        {
            // An empty or space-only name gets "?".
            return "?";
        }
        if (partes.Length == 1)
        {
            // A single word gives up to its first two letters, uppercased: "ab" gives "AB", and a
            // one-letter name gives just that letter.
            return partes[0].Substring(0, Math.Min(2, partes[0].Length)).ToUpperInvariant();
        }
        // Two or more words give the first letter of the first and of the last word: "ab cd ef"
        // gives "AE".
        return $"{partes[0][0]}{partes[^1][0]}".ToUpperInvariant();
    }
}

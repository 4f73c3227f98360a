/*
 * Stores projects in the projeto table and reads them through LerProjeto, which expects the nine
 * columns of CamposProjeto in that order. ListarProjetosDoPainel reuses the same list with a "p."
 * prefix and adds two task counts. LerProjeto still reads positions 0–8, and the counts follow at
 * 9 and 10. At creation only name, code, client, situacao 0 and the creation time are written;
 * SalvarProjeto later sets status, dates and contact.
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
    // Projetos
    // ────────────────────────────────────────────────────────────

    public sealed record ProjetoNoPainel(Projeto Projeto, int TarefasAbertas, int TarefasConcluidas);

    /// <summary>
    /// LerProjeto reads by position in this order. Adding a column anywhere but at the end shifts
    /// every index in LerProjeto and the count indexes 9 and 10 in ListarProjetosDoPainel.
    /// </summary>
    private const string CamposProjeto =
        "id, nome, codigo, cliente, situacao, inicio, entrega, criado_em, contato_id";

    /// <summary>
    /// Inicio and Entrega become null when they are NULL or don't parse, and a NULL contato_id
    /// means no contact.
    /// </summary>
    private static Projeto LerProjeto(SqliteDataReader r)
        => new()
        {
            Id = Guid.Parse(r.GetString(0)),
            Nome = r.GetString(1),
            Codigo = r.GetString(2),
            Cliente = r.GetString(3),
            Situacao = (SituacaoProjeto)r.GetInt32(4),
            Inicio = LerDataOuNulo(r, 5),
            Entrega = LerDataOuNulo(r, 6),
            CriadoEm = LerDataHora(r, 7),
            ContatoId = r.IsDBNull(8) ? null : Guid.Parse(r.GetString(8))
        };

    public List<Projeto> ListarProjetos(bool incluirArquivados = false)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Without incluirArquivados, rows whose situacao is 3 are left out. Both queries sort by
        // situacao and then by name.
        cmd.CommandText = incluirArquivados
            ? "SELECT " + CamposProjeto + " FROM projeto ORDER BY situacao, nome;"
            : "SELECT " + CamposProjeto + " FROM projeto WHERE situacao <> 3 ORDER BY situacao, nome;";

        var lista = new List<Projeto>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(LerProjeto(r));
        }
        return lista;
    }

    public Projeto? ObterProjeto(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT " + CamposProjeto + " FROM projeto WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        using var r = cmd.ExecuteReader();
        // Null when no project has this id.
        return r.Read() ? LerProjeto(r) : null;
    }

    // Todos os projetos, com a contagem de tarefas abertas e concluídas de cada um.
    public List<ProjetoNoPainel> ListarProjetosDoPainel()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Prefixing each name turns "id, nome, …" into "p.id, p.nome, …". The subqueries bring in
        // tarefa, which also has an id column, so the project columns must be qualified.
        var campos = string.Join(", ", CamposProjeto.Split(", ").Select(c => "p." + c));
        // A task counts as open while concluida_em is NULL and as done otherwise. Unlike
        // ListarProjetos, this list has no situacao filter.
        cmd.CommandText = "SELECT " + campos + """
            ,
                   (SELECT COUNT(*) FROM tarefa t
                     WHERE t.projeto_id = p.id AND t.concluida_em IS NULL),
                   (SELECT COUNT(*) FROM tarefa t
                     WHERE t.projeto_id = p.id AND t.concluida_em IS NOT NULL)
              FROM projeto p
             ORDER BY p.situacao, p.nome;
            """;

        var lista = new List<ProjetoNoPainel>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new ProjetoNoPainel(LerProjeto(r), r.GetInt32(9), r.GetInt32(10)));
        }
        return lista;
    }

    public Guid CriarProjeto(string nome, string codigo = "", string cliente = "")
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // situacao starts at 0. inicio, entrega and contato_id are not written here.
        cmd.CommandText = """
            INSERT INTO projeto (id, nome, codigo, cliente, situacao, criado_em)
            VALUES ($id, $nome, $codigo, $cliente, 0, $criado);
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.Parameters.AddWithValue("$codigo", codigo);
        cmd.Parameters.AddWithValue("$cliente", cliente);
        cmd.Parameters.AddWithValue("$criado", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarProjeto(Projeto p)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            UPDATE projeto
               SET nome       = $nome,
                   codigo     = $codigo,
                   cliente    = $cliente,
                   contato_id = $contato,
                   situacao   = $situacao,
                   inicio     = $inicio,
                   entrega    = $entrega
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$nome", p.Nome);
        cmd.Parameters.AddWithValue("$codigo", p.Codigo);
        cmd.Parameters.AddWithValue("$cliente", p.Cliente);
        // A null contact, start or delivery date is stored as NULL, and dates go out as
        // yyyy-MM-dd.
        cmd.Parameters.AddWithValue("$contato", p.ContatoId is { } ct ? ct.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$situacao", (int)p.Situacao);
        cmd.Parameters.AddWithValue("$inicio", p.Inicio is { } i ? i.ToString(Iso) : DBNull.Value);
        cmd.Parameters.AddWithValue("$entrega", p.Entrega is { } e ? e.ToString(Iso) : DBNull.Value);
        cmd.Parameters.AddWithValue("$id", p.Id.ToString());
        cmd.ExecuteNonQuery();
    }

    public int ContarTarefasDoProjeto(Guid projetoId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Counts every task linked to the project, open or done.
        cmd.CommandText = "SELECT COUNT(*) FROM tarefa WHERE projeto_id = $id;";
        cmd.Parameters.AddWithValue("$id", projetoId.ToString());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void ExcluirProjeto(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM projeto WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }
}

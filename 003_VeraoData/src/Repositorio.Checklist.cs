/*
 * Reads and writes a task's checklist items in the checklist_item table, and each method opens its
 * own connection from _banco. Items keep their order through the ordem column. A new item goes
 * after the task's current maximum, and ReordenarChecklist renumbers a whole list from zero.
 * ListarChecklist returns the items sorted by ordem and then by id.
 */
namespace Verao.Data;

using System;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    // ItemChecklist
    // ────────────────────────────────────────────────────────────

    public List<ItemChecklist> ListarChecklist(Guid tarefaId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT id, tarefa_id, texto, feito, ordem
              FROM checklist_item WHERE tarefa_id = $t ORDER BY ordem, id;
            """;
        cmd.Parameters.AddWithValue("$t", tarefaId);
        var lista = new List<ItemChecklist>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // feito is stored as an integer, and only 1 reads as done; any other value reads as
            // not done.
            lista.Add(new ItemChecklist
            {
                Id = Guid.Parse(r.GetString(0)),
                TarefaId = Guid.Parse(r.GetString(1)),
                Texto = r.GetString(2),
                Feito = r.GetInt32(3) == 1,
                Ordem = r.GetInt32(4),
            });
        }
        return lista;
    }

    public Guid AdicionarItemChecklist(Guid tarefaId, string texto)
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // ordem is computed inside the INSERT as MAX(ordem)+1 among the same task's items, or 0
        // when the task has none. For items at 0, 1 and 4, the new one gets 5. A new item always
        // starts not done.
        cmd.CommandText = """
            INSERT INTO checklist_item (id, tarefa_id, texto, feito, ordem)
            VALUES ($id, $t, $x, 0,
                    COALESCE((SELECT MAX(ordem) + 1 FROM checklist_item WHERE tarefa_id = $t), 0));
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$t", tarefaId.ToString());
        cmd.Parameters.AddWithValue("$x", texto);
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarItemChecklist(Guid id, string texto, bool feito)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Text and done flag are written together. An id that matches no row changes nothing.
        cmd.CommandText = "UPDATE checklist_item SET texto = $x, feito = $f WHERE id = $id;";
        cmd.Parameters.AddWithValue("$x", texto);
        cmd.Parameters.AddWithValue("$f", feito ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>Regrava a ordem de uma tarefa inteira, do primeiro ao último.</summary>
    public void ReordenarChecklist(IEnumerable<Guid> idsNaOrdem)
    {
        using var con = _banco.Abrir();
        using var tx = con.BeginTransaction();
        var ordem = 0;
        // Positions follow the enumeration order: 0 for the first id, 1 for the next, and so on.
        // Ids that match no row are skipped by the UPDATE. All updates share one transaction, so
        // if one throws before Commit, the transaction is disposed uncommitted and none of the new
        // order is kept.
        foreach (var id in idsNaOrdem)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE checklist_item SET ordem = $o WHERE id = $id;";
            cmd.Parameters.AddWithValue("$o", ordem++);
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public void ExcluirItemChecklist(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM checklist_item WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

}

/*
 * Keeps the board's columns in the coluna table: it lists them in ordem/id order, creates them at
 * the end, renames them and deletes them. Deletion goes through ExcluirColunaSeVazia, which counts
 * the column's tasks again itself before deleting. That is the same count ContarTarefasDaColuna
 * gives callers for a warning.
 */
namespace Verao.Data;

using System;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    public List<Coluna> ListarColunas()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // conclui is an integer flag, and only 1 reads as true. AplicarModelo takes the first row
        // of this order as the column where new tasks start.
        cmd.CommandText = "SELECT id, nome, ordem, conclui FROM coluna ORDER BY ordem, id;";
        var lista = new List<Coluna>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new Coluna
            {
                Id = Guid.Parse(r.GetString(0)),
                Nome = r.GetString(1),
                Ordem = r.GetInt32(2),
                Conclui = r.GetInt32(3) == 1,
            });
        }
        return lista;
    }

    // Conclui nasce falso — mover para "Concluído" é ação do usuário (clique ou arrastar),
    // não efeito do nome.
    public Guid CriarColuna(string nome)
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // A new column goes after the highest ordem in the whole table, or at 0 when the table is
        // empty.
        cmd.CommandText = """
            INSERT INTO coluna (id, nome, ordem, conclui)
            VALUES ($id, $nome, COALESCE((SELECT MAX(ordem) + 1 FROM coluna), 0), 0);
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.ExecuteNonQuery();
        return id;
    }

    public void RenomearColuna(Guid id, string nome)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE coluna SET nome = $nome WHERE id = $id;";
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    // A FrmPrincipal conta para avisar antes; a camada de dado confere de novo, porque
    // excluir coluna com tarefas em cascata apagaria dado sem o usuário ver.
    public int ContarTarefasDaColuna(Guid colunaId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tarefa WHERE coluna_id = $id;";
        cmd.Parameters.AddWithValue("$id", colunaId.ToString());
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public bool ExcluirColunaSeVazia(Guid id)
    {
        using var con = _banco.Abrir();

        using var conferir = con.CreateCommand();
        conferir.CommandText = "SELECT COUNT(*) FROM tarefa WHERE coluna_id = $id;";
        conferir.Parameters.AddWithValue("$id", id.ToString());
        // Any task in the column stops the delete and returns false, and nothing is changed.
        if (Convert.ToInt32(conferir.ExecuteScalar()) > 0)
        {
            return false;
        }

        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM coluna WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
        // Returns true even when the id matched no column, since the DELETE's row count is not
        // checked.
        return true;
    }
}

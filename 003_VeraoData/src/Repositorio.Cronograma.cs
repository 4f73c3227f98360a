/*
 * Persists a task's schedule fields and the list of non-working days that CarregarCalendario hands
 * to CalendarioTrabalho. Dates are written and read as yyyy-MM-dd strings through the Iso format.
 */
namespace Verao.Data;

using System;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    // Atualiza tudo de uma vez — usado quando o escalonamento recalcula o plano.
    public void AtualizarPlano(Guid tarefaId, DateOnly? inicio, int duracao, int folga)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            UPDATE tarefa
               SET inicio = $i, duracao_dias = $d, folga_dias = $f
             WHERE id = $id;
            """;
        // A null inicio clears the stored start. Duration is raised to at least 1 and slack to at
        // least 0, so duracao 0 is stored as 1 and folga -2 as 0.
        cmd.Parameters.AddWithValue("$i", inicio is { } d ? d.ToString(Iso) : DBNull.Value);
        cmd.Parameters.AddWithValue("$d", Math.Max(1, duracao));
        cmd.Parameters.AddWithValue("$f", Math.Max(0, folga));
        cmd.Parameters.AddWithValue("$id", tarefaId.ToString());
        cmd.ExecuteNonQuery();
    }

    public void AtualizarDuracao(Guid tarefaId, int dias)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE tarefa SET duracao_dias = $d WHERE id = $id;";
        // Same lower bound of one day as AtualizarPlano: dias 0 or -3 are stored as 1.
        cmd.Parameters.AddWithValue("$d", Math.Max(1, dias));
        cmd.Parameters.AddWithValue("$id", tarefaId.ToString());
        cmd.ExecuteNonQuery();
    }

    public List<DateOnly> ListarDiasSemTrabalho()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT data FROM dia_sem_trabalho ORDER BY data;";
        var lista = new List<DateOnly>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // ParseExact throws on any stored value that is not in yyyy-MM-dd.
            lista.Add(DateOnly.ParseExact(r.GetString(0), Iso));
        }
        return lista;
    }

    public CalendarioTrabalho CarregarCalendario()
        => new(ListarDiasSemTrabalho());

    public void MarcarDiaSemTrabalho(DateOnly dia, string motivo = "")
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // The upsert is keyed on data. Marking a day that is already stored only replaces its
        // motivo and keeps the existing row, so the fresh Guid is used only on a first insert.
        cmd.CommandText = """
            INSERT INTO dia_sem_trabalho (id, data, motivo) VALUES ($id, $d, $m)
            ON CONFLICT(data) DO UPDATE SET motivo = excluded.motivo;
            """;
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid());
        cmd.Parameters.AddWithValue("$d", dia.ToString(Iso));
        cmd.Parameters.AddWithValue("$m", motivo);
        cmd.ExecuteNonQuery();
    }

    public void DesmarcarDiaSemTrabalho(DateOnly dia)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Unmarking a day that is not stored changes nothing.
        cmd.CommandText = "DELETE FROM dia_sem_trabalho WHERE data = $d;";
        cmd.Parameters.AddWithValue("$d", dia.ToString(Iso));
        cmd.ExecuteNonQuery();
    }
}

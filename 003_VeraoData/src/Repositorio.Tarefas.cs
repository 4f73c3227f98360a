/*
 * Reads and writes board tasks in the tarefa table and shapes them for two views. The board gets
 * TarefaNoQuadro, with project name, code, assignee initials and checklist counts. The schedule
 * gets TarefaNoCronograma, with the scheduling fields and a progress fraction. Every reader builds
 * Tarefa by column position, so each SELECT's column order must match its reader. Completion lives
 * in concluida_em, which CriarTarefa and MoverTarefa keep in step with the column's conclui flag;
 * SalvarTarefa never touches column, order or completion.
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
    /// One board row: the task, display strings that are '' when the task has no project or
    /// assignee, and checklist totals counted in SQL.
    /// </summary>
    public sealed record TarefaNoQuadro(
        Tarefa Tarefa,
        string ProjetoNome,
        string ProjetoCodigo,
        string ResponsavelIniciais,
        int ChecklistTotal,
        int ChecklistFeitos);

    /// <summary>
    /// Progresso examples: an open task with 3 of 4 items done gives 0.75, and with no items it
    /// gives 0. A task with ConcluidaEm set gives 1 whatever its checklist says.
    /// </summary>
    public sealed record TarefaNoCronograma(Tarefa Tarefa, int ChecklistTotal, int ChecklistFeitos)
    {
        // Concluída conta inteira; aberta avança pelo checklist.
        public double Progresso => Tarefa.ConcluidaEm.HasValue
            ? 1d
            : ChecklistTotal == 0 ? 0d : (double)ChecklistFeitos / ChecklistTotal;
    }

    public List<TarefaNoQuadro> ListarTarefasDoQuadro()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // The LEFT JOINs keep tasks without a project or member, and COALESCE turns the missing
        // names into ''. inicio, duracao_dias, depende_de and folga_dias are not selected, so
        // those properties keep their Tarefa defaults in this list.
        cmd.CommandText = """
            SELECT  t.id, t.titulo, t.descricao, t.projeto_id, t.membro_id, t.coluna_id,
                    t.prioridade, t.etapa, t.prazo, t.ordem, t.criada_em, t.concluida_em,
                    COALESCE(p.nome, ''), COALESCE(p.codigo, ''), COALESCE(m.iniciais, ''),
                    (SELECT COUNT(*) FROM checklist_item c WHERE c.tarefa_id = t.id),
                    (SELECT COUNT(*) FROM checklist_item c WHERE c.tarefa_id = t.id AND c.feito = 1)
            FROM tarefa t
            LEFT JOIN projeto p ON p.id = t.projeto_id
            LEFT JOIN membro  m ON m.id = t.membro_id
            ORDER BY t.coluna_id, t.ordem, t.id;
            """;
        var lista = new List<TarefaNoQuadro>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = new Tarefa
            {
                Id = Guid.Parse(r.GetString(0)),
                Titulo = r.GetString(1),
                Descricao = r.GetString(2),
                ProjetoId = r.IsDBNull(3) ? null : Guid.Parse(r.GetString(3)),
                MembroId = r.IsDBNull(4) ? null : Guid.Parse(r.GetString(4)),
                ColunaId = Guid.Parse(r.GetString(5)),
                Prioridade = (Prioridade)r.GetInt32(6),
                Etapa = r.GetString(7),
                Prazo = LerDataOuNulo(r, 8),
                Ordem = r.GetInt32(9),
                CriadaEm = LerDataHora(r, 10),
                ConcluidaEm = LerDataHoraOuNulo(r, 11),
            };
            lista.Add(new TarefaNoQuadro(
                t,
                ProjetoNome: r.GetString(12),
                ProjetoCodigo: r.GetString(13),
                ResponsavelIniciais: r.GetString(14),
                ChecklistTotal: r.GetInt32(15),
                ChecklistFeitos: r.GetInt32(16)));
        }
        return lista;
    }

    public Guid CriarTarefa(string titulo, Guid colunaId, Guid? projetoId = null)
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // A new task gets priority 1 and an empty description, and goes after the highest ordem in
        // its column (0 if the column is empty). It is stamped done at creation when the column's
        // conclui is 1. Member, deadline and schedule fields take table defaults.
        cmd.CommandText = """
            INSERT INTO tarefa (id, titulo, descricao, projeto_id, coluna_id, prioridade, ordem, criada_em, concluida_em)
            VALUES ($id, $titulo, '', $projeto, $coluna, 1,
                    COALESCE((SELECT MAX(ordem) + 1 FROM tarefa WHERE coluna_id = $coluna), 0),
                    $criada,
                    CASE WHEN (SELECT conclui FROM coluna WHERE id = $coluna) = 1
                         THEN $criada ELSE NULL END);
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.Parameters.AddWithValue("$titulo", titulo);
        cmd.Parameters.AddWithValue("$projeto", projetoId is { } pj ? pj.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$coluna", colunaId.ToString());
        // One timestamp fills criada_em and, when the column concludes, concluida_em as well.
        cmd.Parameters.AddWithValue("$criada", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    // Mantém concluida_em alinhado à coluna de destino.
    public void MoverTarefa(Guid tarefaId, Guid colunaDestinoId, bool destinoConclui)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // The task goes to the end of the destination, even within its own column, since MAX
        // includes its current ordem. Entering a concluding column sets a NULL concluida_em to now
        // and keeps one already set. Any other destination clears it.
        cmd.CommandText = """
            UPDATE tarefa
               SET coluna_id    = $coluna,
                   ordem        = COALESCE((SELECT MAX(ordem) + 1 FROM tarefa WHERE coluna_id = $coluna), 0),
                   concluida_em = CASE WHEN $conclui = 1 THEN COALESCE(concluida_em, $agora) ELSE NULL END
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$coluna", colunaDestinoId);
        // destinoConclui comes from the caller, not from the coluna row, so it must match the
        // destination's conclui flag.
        cmd.Parameters.AddWithValue("$conclui", destinoConclui ? 1 : 0);
        cmd.Parameters.AddWithValue("$agora", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$id", tarefaId.ToString());
        cmd.ExecuteNonQuery();
    }

    public void ExcluirTarefa(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM tarefa WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    public Tarefa? ObterTarefa(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Colunas nomeadas, não SELECT * — a leitura abaixo é posicional.
        cmd.CommandText = """
            SELECT id, titulo, descricao, projeto_id, membro_id, coluna_id,
                   prioridade, etapa, prazo, ordem, criada_em, concluida_em,
                   inicio, duracao_dias, depende_de, folga_dias
              FROM tarefa WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id.ToString());
        using var r = cmd.ExecuteReader();
        // Null when no task has this id.
        if (!r.Read())
        {
            return null;
        }
        return new Tarefa
        {
            Id = Guid.Parse(r.GetString(0)),
            Titulo = r.GetString(1),
            Descricao = r.GetString(2),
            ProjetoId = r.IsDBNull(3) ? null : Guid.Parse(r.GetString(3)),
            MembroId = r.IsDBNull(4) ? null : Guid.Parse(r.GetString(4)),
            ColunaId = Guid.Parse(r.GetString(5)),
            Prioridade = (Prioridade)r.GetInt32(6),
            Etapa = r.GetString(7),
            Prazo = LerDataOuNulo(r, 8),
            Ordem = r.GetInt32(9),
            CriadaEm = LerDataHora(r, 10),
            ConcluidaEm = LerDataHoraOuNulo(r, 11),
            Inicio = LerDataOuNulo(r, 12),
            DuracaoDias = r.GetInt32(13),
            DependeDe = r.IsDBNull(14) ? null : Guid.Parse(r.GetString(14)),
            FolgaDias = r.GetInt32(15),
        };
    }

    // Tarefas com dados de cronograma e a contagem do checklist de cada uma.
    public List<TarefaNoCronograma> ListarCronograma()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // ORDER BY projeto_id puts tasks without a project first, because SQLite sorts NULL before
        // any value in ascending order.
        cmd.CommandText = """
            SELECT t.id, t.titulo, t.descricao, t.projeto_id, t.membro_id, t.coluna_id,
                   t.prioridade, t.etapa, t.prazo, t.ordem, t.criada_em, t.concluida_em,
                   t.inicio, t.duracao_dias, t.depende_de, t.folga_dias,
                   (SELECT COUNT(*) FROM checklist_item c WHERE c.tarefa_id = t.id),
                   (SELECT COUNT(*) FROM checklist_item c WHERE c.tarefa_id = t.id AND c.feito = 1)
              FROM tarefa t
             ORDER BY t.projeto_id, t.ordem, t.id;
            """;
        var lista = new List<TarefaNoCronograma>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = new Tarefa
            {
                Id = Guid.Parse(r.GetString(0)),
                Titulo = r.GetString(1),
                Descricao = r.GetString(2),
                ProjetoId = r.IsDBNull(3) ? null : Guid.Parse(r.GetString(3)),
                MembroId = r.IsDBNull(4) ? null : Guid.Parse(r.GetString(4)),
                ColunaId = Guid.Parse(r.GetString(5)),
                Prioridade = (Prioridade)r.GetInt32(6),
                Etapa = r.GetString(7),
                Prazo = LerDataOuNulo(r, 8),
                Ordem = r.GetInt32(9),
                CriadaEm = LerDataHora(r, 10),
                ConcluidaEm = LerDataHoraOuNulo(r, 11),
                Inicio = LerDataOuNulo(r, 12),
                DuracaoDias = r.GetInt32(13),
                DependeDe = r.IsDBNull(14) ? null : Guid.Parse(r.GetString(14)),
                FolgaDias = r.GetInt32(15),
            };
            // The checklist counts at 16 and 17 follow the sixteen task columns, read in the same
            // order as in ObterTarefa.
            lista.Add(new TarefaNoCronograma(
                t,
                ChecklistTotal: r.GetInt32(16),
                ChecklistFeitos: r.GetInt32(17)));
        }
        return lista;
    }

    // Todas as tarefas com os campos de cronograma, sem a contagem de checklist.
    public List<Tarefa> ListarTarefasParaCronograma()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Same columns and order as ListarCronograma, without the two checklist subqueries.
        cmd.CommandText = """
            SELECT id, titulo, descricao, projeto_id, membro_id, coluna_id,
                   prioridade, etapa, prazo, ordem, criada_em, concluida_em,
                   inicio, duracao_dias, depende_de, folga_dias
              FROM tarefa
             ORDER BY projeto_id, ordem, id;
            """;
        var lista = new List<Tarefa>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new Tarefa
            {
                Id = Guid.Parse(r.GetString(0)),
                Titulo = r.GetString(1),
                Descricao = r.GetString(2),
                ProjetoId = r.IsDBNull(3) ? null : Guid.Parse(r.GetString(3)),
                MembroId = r.IsDBNull(4) ? null : Guid.Parse(r.GetString(4)),
                ColunaId = Guid.Parse(r.GetString(5)),
                Prioridade = (Prioridade)r.GetInt32(6),
                Etapa = r.GetString(7),
                Prazo = LerDataOuNulo(r, 8),
                Ordem = r.GetInt32(9),
                CriadaEm = LerDataHora(r, 10),
                ConcluidaEm = LerDataHoraOuNulo(r, 11),
                Inicio = LerDataOuNulo(r, 12),
                DuracaoDias = r.GetInt32(13),
                DependeDe = r.IsDBNull(14) ? null : Guid.Parse(r.GetString(14)),
                FolgaDias = r.GetInt32(15),
            });
        }
        return lista;
    }

    // Grava todos os campos editáveis do diálogo de detalhe.
    public void SalvarTarefa(Tarefa t)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Writes title, description, project, member, priority, stage, deadline and schedule; null
        // values become NULL. coluna_id, ordem, criada_em and concluida_em are left to CriarTarefa
        // and MoverTarefa.
        cmd.CommandText = """
            UPDATE tarefa
               SET titulo     = $titulo,
                   descricao  = $descricao,
                   projeto_id = $projeto,
                   membro_id  = $membro,
                   prioridade = $prioridade,
                   etapa      = $etapa,
                   prazo      = $prazo,
                   inicio     = $inicio,
                   duracao_dias = $duracao,
                   depende_de = $depende,
                   folga_dias = $folga
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$titulo", t.Titulo);
        cmd.Parameters.AddWithValue("$descricao", t.Descricao);
        cmd.Parameters.AddWithValue("$projeto", t.ProjetoId is { } pj ? pj.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$membro", t.MembroId is { } mb ? mb.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$prioridade", (int)t.Prioridade);
        cmd.Parameters.AddWithValue("$etapa", t.Etapa);
        cmd.Parameters.AddWithValue("$prazo", t.Prazo is { } d ? d.ToString(Iso) : DBNull.Value);
        cmd.Parameters.AddWithValue("$inicio", t.Inicio is { } i ? i.ToString(Iso) : DBNull.Value);
        // Duration is raised to at least 1 and slack to at least 0, as in AtualizarPlano.
        cmd.Parameters.AddWithValue("$duracao", Math.Max(1, t.DuracaoDias));
        cmd.Parameters.AddWithValue("$depende", t.DependeDe is { } dp ? dp.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("$folga", Math.Max(0, t.FolgaDias));
        cmd.Parameters.AddWithValue("$id", t.Id.ToString());
        cmd.ExecuteNonQuery();
    }
}

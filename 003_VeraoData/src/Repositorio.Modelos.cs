/*
 * Manages project templates on three levels: modelo, its modelo_tarefa rows, and the checklist
 * lines in modelo_item. It copies them either into a new template (DuplicarModelo) or into real
 * board tasks (AplicarModelo). Both copies run in two passes. The first creates every task and its
 * items and records old id → new id in a dictionary. The second writes the remaining fields and
 * remaps DependeDe through that dictionary, because a dependency can point to a task that is
 * created later. Deletes that span several levels run in one transaction, children first.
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
    /// What AplicarModelo created: the number of tasks and the number of checklist items, or (0, 0)
    /// when the template has no tasks.
    /// </summary>
    public readonly record struct ResumoAplicacao(int Tarefas, int Itens);

    // ── Leitura ────────────────────────────────────────────────────────────

    public List<ModeloProjeto> ListarModelos()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // Ordered by name, and ObterModelo searches this same list.
        cmd.CommandText = "SELECT id, nome, descricao, criado_em FROM modelo ORDER BY nome;";
        var lista = new List<ModeloProjeto>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new ModeloProjeto
            {
                Id = Guid.Parse(r.GetString(0)),
                Nome = r.GetString(1),
                Descricao = r.GetString(2),
                CriadoEm = LerDataHora(r, 3),
            });
        }
        return lista;
    }

    public ModeloProjeto? ObterModelo(Guid id)
        => ListarModelos().FirstOrDefault(m => m.Id == id);

    // ── Modelos (templates reutilizáveis) ──────────────────────────────────

    public Guid CriarModelo(string nome, string descricao = "")
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            INSERT INTO modelo (id, nome, descricao, criado_em)
            VALUES ($id, $nome, $desc, $criado);
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.Parameters.AddWithValue("$desc", descricao);
        cmd.Parameters.AddWithValue("$criado", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarModelo(ModeloProjeto m)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE modelo SET nome = $nome, descricao = $desc WHERE id = $id;";
        cmd.Parameters.AddWithValue("$nome", m.Nome);
        cmd.Parameters.AddWithValue("$desc", m.Descricao);
        cmd.Parameters.AddWithValue("$id", m.Id);
        cmd.ExecuteNonQuery();
    }

    public void ExcluirModelo(Guid id)
    {
        using var con = _banco.Abrir();
        // Itens e tarefas do modelo dependem dele — apaga os netos primeiro para
        // não deixar linha órfã.
        using var tx = con.BeginTransaction();

        // Every statement shares the connection and the transaction. If one throws, Commit is
        // never reached and disposing tx drops all the deletes.
        void Executar(string sql, Guid i)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$id", i);
            cmd.ExecuteNonQuery();
        }

        // Items are found through the template's tasks, so they must be deleted while those tasks
        // still exist.
        Executar("""
            DELETE FROM modelo_item
             WHERE modelo_tarefa_id IN (SELECT id FROM modelo_tarefa WHERE modelo_id = $id);
            """, id);
        Executar("DELETE FROM modelo_tarefa WHERE modelo_id = $id;", id);
        Executar("DELETE FROM modelo WHERE id = $id;", id);
        tx.Commit();
    }

    // ── Modelo: tarefas ────────────────────────────────────────────────────

    public List<ModeloTarefa> ListarTarefasDoModelo(Guid modeloId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT id, modelo_id, etapa, titulo, descricao, prioridade,
                   duracao_dias, folga_dias, depende_de, ordem
              FROM modelo_tarefa WHERE modelo_id = $m ORDER BY ordem, id;
            """;
        cmd.Parameters.AddWithValue("$m", modeloId);
        var lista = new List<ModeloTarefa>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // DependeDe is the only column here read as nullable; NULL means no dependency.
            lista.Add(new ModeloTarefa
            {
                Id = Guid.Parse(r.GetString(0)),
                ModeloId = Guid.Parse(r.GetString(1)),
                Etapa = r.GetString(2),
                Titulo = r.GetString(3),
                Descricao = r.GetString(4),
                Prioridade = (Prioridade)r.GetInt32(5),
                DuracaoDias = r.GetInt32(6),
                FolgaDias = r.GetInt32(7),
                DependeDe = r.IsDBNull(8) ? null : Guid.Parse(r.GetString(8)),
                Ordem = r.GetInt32(9),
            });
        }
        return lista;
    }

    public Guid CriarTarefaDoModelo(Guid modeloId, string titulo, string etapa = "")
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // The new task goes after the template's highest ordem, or at 0 for the first. Only etapa,
        // titulo and ordem are set, and the rest come from table defaults.
        cmd.CommandText = """
            INSERT INTO modelo_tarefa (id, modelo_id, etapa, titulo, ordem)
            VALUES ($id, $m, $etapa, $titulo,
                    COALESCE((SELECT MAX(ordem) + 1 FROM modelo_tarefa WHERE modelo_id = $m), 0));
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$m", modeloId);
        cmd.Parameters.AddWithValue("$etapa", etapa);
        cmd.Parameters.AddWithValue("$titulo", titulo);
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarTarefaDoModelo(ModeloTarefa t)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            UPDATE modelo_tarefa
               SET etapa = $etapa, titulo = $titulo, descricao = $desc,
                   prioridade = $prio, duracao_dias = $dur, folga_dias = $folga,
                   depende_de = $dep, ordem = $ordem
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$etapa", t.Etapa);
        cmd.Parameters.AddWithValue("$titulo", t.Titulo);
        cmd.Parameters.AddWithValue("$desc", t.Descricao);
        cmd.Parameters.AddWithValue("$prio", (int)t.Prioridade);
        // Duration is raised to at least 1 and slack to at least 0, as for real tasks. Ordem is
        // written as given, so saving can also move the task.
        cmd.Parameters.AddWithValue("$dur", Math.Max(1, t.DuracaoDias));
        cmd.Parameters.AddWithValue("$folga", Math.Max(0, t.FolgaDias));
        // A null dependency is stored as NULL.
        cmd.Parameters.AddWithValue("$dep", (object?)t.DependeDe ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ordem", t.Ordem);
        cmd.Parameters.AddWithValue("$id", t.Id);
        cmd.ExecuteNonQuery();
    }

    public void ExcluirTarefaDoModelo(Guid id)
    {
        using var con = _banco.Abrir();
        using var tx = con.BeginTransaction();

        void Executar(string sql)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        // Tarefas que dependiam desta voltam a "sem dependência" em vez de sumirem.
        Executar("UPDATE modelo_tarefa SET depende_de = NULL WHERE depende_de = $id;");
        // The task's checklist lines are deleted before the task row so none is left pointing at a
        // deleted task.
        Executar("DELETE FROM modelo_item WHERE modelo_tarefa_id = $id;");
        Executar("DELETE FROM modelo_tarefa WHERE id = $id;");
        tx.Commit();
    }

    /// <summary>
    /// Positions follow the enumeration order from 0. Ids that match no row are skipped, and the
    /// whole renumbering commits at once or not at all.
    /// </summary>
    public void ReordenarTarefasDoModelo(IEnumerable<Guid> idsNaOrdem)
    {
        using var con = _banco.Abrir();
        using var tx = con.BeginTransaction();
        var ordem = 0;
        foreach (var id in idsNaOrdem)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE modelo_tarefa SET ordem = $o WHERE id = $id;";
            cmd.Parameters.AddWithValue("$o", ordem++);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ── Modelo: itens do checklist ─────────────────────────────────────────

    public List<ModeloItem> ListarItensDoModelo(Guid modeloTarefaId)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT id, modelo_tarefa_id, texto, ordem
              FROM modelo_item WHERE modelo_tarefa_id = $t ORDER BY ordem, id;
            """;
        cmd.Parameters.AddWithValue("$t", modeloTarefaId);
        var lista = new List<ModeloItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new ModeloItem
            {
                Id = Guid.Parse(r.GetString(0)),
                ModeloTarefaId = Guid.Parse(r.GetString(1)),
                Texto = r.GetString(2),
                Ordem = r.GetInt32(3),
            });
        }
        return lista;
    }

    public Guid AdicionarItemDoModelo(Guid modeloTarefaId, string texto)
    {
        var id = Guid.NewGuid();
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        // The item goes after the highest ordem among the same task's items, or at 0 for the
        // first.
        cmd.CommandText = """
            INSERT INTO modelo_item (id, modelo_tarefa_id, texto, ordem)
            VALUES ($id, $t, $texto,
                    COALESCE((SELECT MAX(ordem) + 1 FROM modelo_item WHERE modelo_tarefa_id = $t), 0));
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$t", modeloTarefaId);
        cmd.Parameters.AddWithValue("$texto", texto);
        cmd.ExecuteNonQuery();
        return id;
    }

    public void SalvarItemDoModelo(Guid id, string texto)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE modelo_item SET texto = $texto WHERE id = $id;";
        cmd.Parameters.AddWithValue("$texto", texto);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void ExcluirItemDoModelo(Guid id)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM modelo_item WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // Cria um modelo novo a partir de outro, cópia completa (tarefas, itens).
    public Guid DuplicarModelo(Guid modeloId, string nomeNovo)
    {
        // Throws InvalidOperationException when the source template doesn't exist; at that point
        // nothing has been created yet.
        var origem = ObterModelo(modeloId)
            ?? throw new InvalidOperationException("Modelo não encontrado.");
        var novoId = CriarModelo(nomeNovo, origem.Descricao);

        var tarefas = ListarTarefasDoModelo(modeloId);
        var mapa = new Dictionary<Guid, Guid>(); // id antigo → id novo, para refazer dependências

        foreach (var t in tarefas)
        {
            // Only title, stage and a fresh ordem are set here, and the other fields wait for the
            // second pass.
            var novaTarefa = CriarTarefaDoModelo(novoId, t.Titulo, t.Etapa);
            mapa[t.Id] = novaTarefa;
            // Items are recreated in their listed order, so each copied task's items get ordem 0,
            // 1, 2 and so on.
            foreach (var i in ListarItensDoModelo(t.Id))
            {
                AdicionarItemDoModelo(novaTarefa, i.Texto);
            }
        }

        // Segundo passe: agora que todas as tarefas novas existem, religar dependências.
        foreach (var t in tarefas)
        {
            // The row is rebuilt from the source, including its Ordem, which replaces the ordem
            // given in the first pass.
            var atualizada = new ModeloTarefa
            {
                Id = mapa[t.Id],
                ModeloId = novoId,
                Etapa = t.Etapa,
                Titulo = t.Titulo,
                Descricao = t.Descricao,
                Prioridade = t.Prioridade,
                DuracaoDias = t.DuracaoDias,
                FolgaDias = t.FolgaDias,
                DependeDe = t.DependeDe is { } d && mapa.TryGetValue(d, out var novoD) ? novoD : null,
                Ordem = t.Ordem,
            };
            // Example: if B depends on A, the copy of B is saved depending on the copy of A. A
            // dependency on a task outside the source template has no key in mapa and becomes
            // null.
            SalvarTarefaDoModelo(atualizada);
        }
        return novoId;
    }

    // Copia um modelo para dentro de um projeto, como tarefas reais no quadro.
    // Checklist (modelo_item) é copiado para checklist_item. Não toca em membro
    // nem em prazo — cabe ao usuário decidir quem faz o quê e até quando.
    public ResumoAplicacao AplicarModelo(Guid modeloId, Guid projetoId, DateOnly inicio)
    {
        // An empty template returns (0, 0) before the columns are read, so it succeeds even on a
        // board with no columns.
        var modelo = ListarTarefasDoModelo(modeloId);
        if (modelo.Count == 0)
        {
            return new ResumoAplicacao(0, 0);
        }

        // A coluna inicial do projeto — "A fazer", que é a primeira.
        var colunas = ListarColunas();
        // Every new task goes to the first column in ordem/id order. A board without columns
        // throws before anything is created.
        var colunaInicial = colunas.FirstOrDefault()
            ?? throw new InvalidOperationException("O quadro não tem colunas.");

        // IDs novos para o projeto. O modelo não compartilha nada com o que é criado aqui.
        var mapa = new Dictionary<Guid, Guid>();
        var itens = 0;

        foreach (var t in modelo)
        {
            // CriarTarefa puts each task at the end of that column. If the column's conclui is
            // set, it also stamps concluida_em at creation.
            var novaTarefaId = CriarTarefa(t.Titulo, colunaInicial.Id, projetoId);
            mapa[t.Id] = novaTarefaId;

            foreach (var i in ListarItensDoModelo(t.Id))
            {
                // Each template item becomes an unchecked checklist item, appended in template
                // order, and itens counts them for the summary.
                AdicionarItemChecklist(novaTarefaId, i.Texto);
                itens++;
            }
        }

        // Segundo passe: dependências precisam do mapa completo, e início só
        // depois de as dependências existirem (tarefa sem dependência começa
        // na data escolhida; as demais ficam sem início).
        foreach (var origem in modelo)
        {
            // The task was created above, so ObterTarefa finds it. MembroId and Prazo stay as
            // CriarTarefa left them, because SalvarTarefa writes back the loaded values.
            var nova = ObterTarefa(mapa[origem.Id])!;
            nova.Etapa = origem.Etapa;
            nova.Descricao = origem.Descricao;
            nova.Prioridade = origem.Prioridade;
            nova.DuracaoDias = origem.DuracaoDias;
            nova.FolgaDias = origem.FolgaDias;
            nova.DependeDe = origem.DependeDe is { } d && mapa.TryGetValue(d, out var novoId) ? novoId : null;
            // Example: template tasks A (no dependency) and B (depends on A) give a new A that
            // starts on inicio and a new B that depends on it and has no start. A task whose
            // dependency lies outside the template loses it and so also starts on inicio.
            nova.Inicio = nova.DependeDe is null ? inicio : null;
            SalvarTarefa(nova);
        }

        // modelo.Count is the number of template tasks, which equals the number of tasks created.
        return new ResumoAplicacao(modelo.Count, itens);
    }
}

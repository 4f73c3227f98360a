/*
 * Fills an empty database with demonstration data: one team member, two projects with dates
 * relative to today, the default columns if there are none, and seven tasks with checklists.
 * Everything is built through the repository's own create and save methods. The local Nova then
 * fills in priority, deadline and assignee, which CriarTarefa does not set.
 */
namespace Verao.Data;

using System;
using System.Linq;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    // Dados de demonstração para o primeiro uso: só roda com o banco sem nenhuma tarefa.
    public void SemearSePrimeiraVez()
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tarefa;";
        // Only the tarefa table is checked. Members, projects or columns already present don't
        // stop the seeding, while a single existing task skips all of it.
        if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
        {
            return;
        }

        var membro = CriarMembro("Ana Ribeiro", "AR");
        var residenciaId = CriarProjeto("Residência Vila Nova", "RVN", "Família Teixeira");
        var lojaId = CriarProjeto("Reforma Loja Centro", "RLC", "Ótica Horizonte");

        var residencia = ObterProjeto(residenciaId)!;
        // Dates are offsets from today, so the sample projects are always under way: they started
        // 45 and 20 days ago and are due in 60 and 25 days.
        residencia.Inicio = DateOnly.FromDateTime(DateTime.Today.AddDays(-45));
        residencia.Entrega = DateOnly.FromDateTime(DateTime.Today.AddDays(60));
        SalvarProjeto(residencia);

        var loja = ObterProjeto(lojaId)!;
        loja.Inicio = DateOnly.FromDateTime(DateTime.Today.AddDays(-20));
        loja.Entrega = DateOnly.FromDateTime(DateTime.Today.AddDays(25));
        SalvarProjeto(loja);

        // Default columns are created only when the coluna table is empty, and in this order, so
        // "A fazer" gets ordem 0 and becomes the starting column. CriarColuna leaves conclui false
        // for all three.
        if (ListarColunas().Count == 0)
        {
            foreach (var nome in new[] { "A fazer", "Em andamento", "Concluído" })
            {
                CriarColuna(nome);
            }
        }
        // Reloaded so Col can find the ids, whether the columns were just created or already
        // existed.
        var colunas = ListarColunas();

        // diasAtePrazo counts from today: -12 gives a deadline twelve days past, and 5 gives one
        // five days ahead.
        Nova("Levantamento do terreno", "Concluído", residenciaId, Prioridade.Media, -12);
        Nova("Estudo preliminar — implantação", "Em andamento", residenciaId, Prioridade.Alta, 5,
             "Definir recuos", "Estudo de insolação", "Fluxos internos");
        Nova("Detalhamento das esquadrias", "A fazer", residenciaId, Prioridade.Baixa, 21);
        Nova("Aprovação na prefeitura", "Em andamento", residenciaId, Prioridade.Alta, -3,
             "Montar prancha", "Protocolar");
        Nova("Medição da loja", "Concluído", lojaId, Prioridade.Media, -20);
        Nova("Layout comercial", "Em andamento", lojaId, Prioridade.Media, 9,
             "Vitrine", "Balcão de atendimento", "Depósito", "Iluminação");
        Nova("Orçamento de marcenaria", "A fazer", lojaId, Prioridade.Alta, 14);

        // First throws when no column has exactly this name, for example when existing columns
        // were renamed.
        Guid Col(string nome) => colunas.First(c => c.Nome == nome).Id;

        // Cria a tarefa e acerta prioridade, prazo e responsável; o primeiro item do
        // checklist já nasce feito.
        void Nova(string titulo, string coluna, Guid projeto, Prioridade prioridade,
                  int? diasAtePrazo, params string[] check)
        {
            // CriarTarefa leaves priority at 1 with no member or deadline. The UPDATE below
            // overwrites those fields on its own connection.
            var tarefaId = CriarTarefa(titulo, Col(coluna), projeto);
            using var conexao = _banco.Abrir();
            using var atualizar = conexao.CreateCommand();
            atualizar.CommandText = "UPDATE tarefa SET prioridade = $p, prazo = $prazo, membro_id = $m WHERE id = $id;";
            atualizar.Parameters.AddWithValue("$p", (int)prioridade);
            atualizar.Parameters.AddWithValue("$prazo", diasAtePrazo is { } dias
                ? DateOnly.FromDateTime(DateTime.Today.AddDays(dias)).ToString(Iso)
                : DBNull.Value);
            atualizar.Parameters.AddWithValue("$m", membro);
            atualizar.Parameters.AddWithValue("$id", tarefaId.ToString());
            atualizar.ExecuteNonQuery();

            // Items are inserted directly, with ordem equal to their index. Only index 0 is marked
            // done, so the first item of each list starts checked.
            for (var i = 0; i < check.Length; i++)
            {
                using var item = conexao.CreateCommand();
                item.CommandText = """
                    INSERT INTO checklist_item (id, tarefa_id, texto, feito, ordem)
                    VALUES ($id, $t, $x, $f, $o);
                    """;
                item.Parameters.AddWithValue("$id", Guid.NewGuid());
                item.Parameters.AddWithValue("$t", tarefaId);
                item.Parameters.AddWithValue("$x", check[i]);
                item.Parameters.AddWithValue("$f", i == 0 ? 1 : 0);
                item.Parameters.AddWithValue("$o", i);
                item.ExecuteNonQuery();
            }
        }
    }
}

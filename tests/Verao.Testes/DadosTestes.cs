/*
 * Tests Repositorio and the schema code on a SQLite mirror database created for each test
 * instance. Data is written through the repository, and raw tables are checked with
 * Ambiente.Executar and Ambiente.Contar. The tests cover projects and dashboard counts, columns
 * and the column that concludes tasks, checklists, contact search and member initials. They also
 * cover template duplication and application, time tracking, days off, the triggers that queue
 * pending writes, the schema upgrade from version 1 to 10, and the import of the old database.
 * Tests that need a concluding column call Colunas first, which sets conclui in SQL on the second
 * column.
 */
using Microsoft.Data.Sqlite;
using Verao.Core.Modelos;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.Testes;

public class DadosTestes
{
    /// <summary>
    /// Kept beside _repo so tests can run raw SQL on the same database the repository uses.
    /// </summary>
    readonly Banco _banco = Ambiente.NovoEspelho();
    readonly Repositorio _repo;

    public DadosTestes() => _repo = new Repositorio(_banco);

    /// <summary>Colunas como o escritório as tem: a última conclui.</summary>
    (Guid aFazer, Guid feito) Colunas()
    {
        var aFazer = _repo.CriarColuna("A fazer");
        var feito = _repo.CriarColuna("Concluído");
        // Set directly in SQL because the test needs the last column to conclude tasks.
        Ambiente.Executar(_banco, $"update coluna set conclui = 1 where id = '{feito}';");
        return (aFazer, feito);
    }

    [Fact]
    public void Projetos_criar_salvar_contar_no_painel_e_esconder_arquivados()
    {
        var (aFazer, feito) = Colunas();
        var casa = _repo.CriarProjeto("Casa", "CS", "Família");
        var velho = _repo.CriarProjeto("Velho");
        _repo.CriarTarefa("aberta", aFazer, casa);
        _repo.CriarTarefa("feita", feito, casa);

        var p = _repo.ObterProjeto(velho)!;
        // Archived project with a delivery date. ListarProjetos hides it, but its Entrega still
        // reads back through ObterProjeto.
        p.Situacao = SituacaoProjeto.Arquivado;
        p.Entrega = new DateOnly(2027, 1, 5);
        _repo.SalvarProjeto(p);

        Assert.Equal(new[] { casa }, _repo.ListarProjetos().Select(x => x.Id));
        Assert.Equal(new DateOnly(2027, 1, 5), _repo.ObterProjeto(velho)!.Entrega);
        var painel = _repo.ListarProjetosDoPainel().Single(x => x.Projeto.Id == casa);
        // The dashboard counts the task in the concluding column as done and the other as open.
        Assert.Equal((1, 1), (painel.TarefasAbertas, painel.TarefasConcluidas));
        // Only two projects exist and one is archived, so the dashboard keeps archived projects
        // that ListarProjetos hides.
        Assert.Equal(2, _repo.ListarProjetosDoPainel().Count);
    }

    [Fact]
    public void Coluna_com_tarefa_nao_se_exclui()
    {
        var (aFazer, _) = Colunas();
        var vazia = _repo.CriarColuna("Extra");
        _repo.CriarTarefa("t", aFazer);

        // A column that still holds a task is kept and the call returns false. The empty one is
        // removed and the remaining order is unchanged.
        Assert.False(_repo.ExcluirColunaSeVazia(aFazer));
        Assert.True(_repo.ExcluirColunaSeVazia(vazia));
        Assert.Equal(new[] { "A fazer", "Concluído" }, _repo.ListarColunas().Select(c => c.Nome));
    }

    [Fact]
    public void Tarefa_na_coluna_que_conclui_ganha_e_perde_a_conclusao()
    {
        var (aFazer, feito) = Colunas();
        // A task created directly in the concluding column gets ConcluidaEm at once.
        var ja = _repo.CriarTarefa("já feita", feito);
        var t = _repo.CriarTarefa("t", aFazer);
        Assert.NotNull(_repo.ObterTarefa(ja)!.ConcluidaEm);
        Assert.Null(_repo.ObterTarefa(t)!.ConcluidaEm);

        // Moving into the concluding column stamps ConcluidaEm and gives Ordem 1, behind the task
        // already there.
        _repo.MoverTarefa(t, feito, true);
        var movida = _repo.ObterTarefa(t)!;
        Assert.Equal(feito, movida.ColunaId);
        Assert.NotNull(movida.ConcluidaEm);
        Assert.Equal(1, movida.Ordem);

        // Moving back out clears ConcluidaEm.
        _repo.MoverTarefa(t, aFazer, false);
        Assert.Null(_repo.ObterTarefa(t)!.ConcluidaEm);
        Assert.Equal(aFazer, _repo.ListarTarefasDoQuadro().Single(x => x.Tarefa.Id == t).Tarefa.ColunaId);
    }

    [Fact]
    public void Checklist_adicionar_marcar_e_reordenar()
    {
        var (aFazer, _) = Colunas();
        var t = _repo.CriarTarefa("t", aFazer);
        var a = _repo.AdicionarItemChecklist(t, "a");
        var b = _repo.AdicionarItemChecklist(t, "b");

        // Item a gets new text and is marked done. ReordenarChecklist then takes the ids in their
        // new order.
        _repo.SalvarItemChecklist(a, "a!", true);
        _repo.ReordenarChecklist(new[] { b, a });

        var itens = _repo.ListarChecklist(t);
        Assert.Equal(new[] { "b", "a!" }, itens.Select(i => i.Texto));
        Assert.True(itens[1].Feito);
        var cartao = _repo.ListarTarefasDoQuadro().Single();
        // The board card carries the checklist totals: two items, one of them done.
        Assert.Equal((2, 1), (cartao.ChecklistTotal, cartao.ChecklistFeitos));
    }

    [Fact]
    public void Contatos_busca_por_nome_por_digitos_do_documento_e_por_papel()
    {
        var ana = _repo.CriarContato("Ana Souza");
        var loja = _repo.CriarContato("Loja Azul");
        var c = _repo.ListarContatos().Single(x => x.Id == loja);
        c.Documento = "11222333000181";
        c.Papel = PapelContato.Fornecedor;
        _repo.SalvarContato(c);

        Assert.Equal(new[] { ana }, _repo.ListarContatos("souza").Select(x => x.Id));
        // Document search compares digits, so a masked query finds the CNPJ stored without a mask.
        Assert.Equal(new[] { loja }, _repo.ListarContatos("11.222.333").Select(x => x.Id));
        Assert.Equal(new[] { loja }, _repo.ListarContatosPorPapel(PapelContato.Fornecedor).Select(x => x.Id));
        // Ana never got a role yet is listed under Cliente, so a contact created without a role
        // counts as Cliente.
        Assert.Equal(new[] { ana }, _repo.ListarContatos(papel: PapelContato.Cliente).Select(x => x.Id));
    }

    [Fact]
    public void Membros_recebem_iniciais_pelo_nome()
    {
        var m = _repo.CriarMembro("Ana Maria Ribeiro");

        // Initials come from the first and last words. "Ana Maria Ribeiro" gives AR, explicit
        // initials win, a single word gives its first two letters in upper case, and blank input
        // gives "?".
        Assert.Equal("AR", _repo.ObterMembro(m)!.Iniciais);
        Assert.Equal("XY", _repo.ObterMembro(_repo.CriarMembro("Ana", "XY"))!.Iniciais);
        Assert.Equal("LI", Repositorio.Iniciais("li"));
        Assert.Equal("?", Repositorio.Iniciais("  "));
    }

    [Fact]
    public void Modelos_duplicar_mantem_dependencias_e_aplicar_copia_tarefas_e_checklist()
    {
        var (aFazer, _) = Colunas();
        var modelo = _repo.CriarModelo("Padrão");
        var a = _repo.CriarTarefaDoModelo(modelo, "A", "Fase 1");
        var b = _repo.CriarTarefaDoModelo(modelo, "B", "Fase 1");
        _repo.AdicionarItemDoModelo(a, "item 1");
        _repo.AdicionarItemDoModelo(a, "item 2");
        var tb = _repo.ListarTarefasDoModelo(modelo).Single(t => t.Id == b);
        tb.DependeDe = a;
        tb.DuracaoDias = 3;
        _repo.SalvarTarefaDoModelo(tb);

        var copia = _repo.DuplicarModelo(modelo, "Cópia");
        var tarefasCopia = _repo.ListarTarefasDoModelo(copia);
        var copiaA = tarefasCopia.Single(t => t.Titulo == "A");
        Assert.Equal(copiaA.Id, tarefasCopia.Single(t => t.Titulo == "B").DependeDe);
        Assert.Equal(2, _repo.ListarItensDoModelo(copiaA.Id).Count);

        var projeto = _repo.CriarProjeto("Obra");
        var inicio = new DateOnly(2026, 12, 14);
        var resumo = _repo.AplicarModelo(copia, projeto, inicio);

        Assert.Equal(new Repositorio.ResumoAplicacao(2, 2), resumo);
        var tarefas = _repo.ListarTarefasParaCronograma().Where(t => t.ProjetoId == projeto).ToList();
        var novaA = tarefas.Single(t => t.Titulo == "A");
        var novaB = tarefas.Single(t => t.Titulo == "B");
        Assert.Equal(inicio, novaA.Inicio);
        Assert.Null(novaB.Inicio);
        Assert.Equal(novaA.Id, novaB.DependeDe);
        Assert.Equal(3, novaB.DuracaoDias);
        Assert.Equal("Fase 1", novaB.Etapa);
        Assert.Equal(aFazer, novaA.ColunaId);
        Assert.Equal(new[] { "item 1", "item 2" }, _repo.ListarChecklist(novaA.Id).Select(i => i.Texto));
    }

    [Fact]
    public void Tempo_iniciar_fecha_o_aberto_parar_recusa_fim_antes_e_lista_por_dia()
    {
        var (aFazer, _) = Colunas();
        var t = _repo.CriarTarefa("Medir", aFazer);
        var eu = Guid.NewGuid();
        // A member row tied to the user id is inserted by SQL so ListarTrabalhando can show a name
        // and initials. The id is written in upper case, and the lookup still finds it.
        Ambiente.Executar(_banco, $"insert into membro (id, nome, iniciais, usuario_id) values ('{Guid.NewGuid()}', 'Ana Ribeiro', 'AR', '{eu.ToString().ToUpperInvariant()}');");

        var primeiro = _repo.IniciarTempo(t, eu);
        // A second start for the same user closes the first timer, so only the newer one stays
        // open.
        var segundo = _repo.IniciarTempo(t, eu);
        Assert.Equal(segundo, _repo.ObterTempoAberto(eu)!.Registro.Id);
        var quem = Assert.Single(_repo.ListarTrabalhando());
        Assert.Equal(("Ana Ribeiro", "AR", "Medir"), (quem.Nome, quem.Iniciais, quem.Tarefa));

        // An end one hour ago lies before the start, so the record stays open.
        _repo.PararTempo(segundo, DateTime.Now.AddHours(-1));
        Assert.NotNull(_repo.ObterTempoAberto(eu));
        // Without an end, the timer stops now.
        _repo.PararTempo(segundo);
        Assert.Null(_repo.ObterTempoAberto(eu));
        Assert.Empty(_repo.ListarTrabalhando());

        var ontem = DateTime.Today.AddDays(-1).AddHours(9);
        // Manual two-hour entry for yesterday morning.
        _repo.LancarTempo(t, eu, ontem, ontem.AddHours(2));
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        // Both of today's timers fall in today's range.
        Assert.Equal(new[] { segundo, primeiro }.OrderBy(x => x).ToHashSet(),
            _repo.ListarTempo(hoje, hoje).Select(r => r.Registro.Id).ToHashSet());
        // Yesterday's range holds only the manual entry, with a two-hour Duracao and the task
        // title joined in.
        var deOntem = Assert.Single(_repo.ListarTempo(hoje.AddDays(-1), hoje.AddDays(-1)));
        Assert.Equal(TimeSpan.FromHours(2), deOntem.Registro.Duracao);
        Assert.Equal("Medir", deOntem.TarefaTitulo);
    }

    [Fact]
    public void Dias_sem_trabalho_marcar_duas_vezes_guarda_um_e_entram_no_calendario()
    {
        var dia = new DateOnly(2026, 12, 24);
        _repo.MarcarDiaSemTrabalho(dia, "véspera");
        // Marking the same day again does not add a second row.
        _repo.MarcarDiaSemTrabalho(dia, "Natal");
        _repo.MarcarDiaSemTrabalho(dia.AddDays(7));

        // Counted straight in the table, which stores the date as year-month-day text.
        Assert.Equal(1, Ambiente.Contar(_banco, "select count(*) from dia_sem_trabalho where data = '2026-12-24';"));
        Assert.True(_repo.CarregarCalendario().EhFolgaMarcada(dia));

        // Unmarking removes only that day and keeps the one a week later.
        _repo.DesmarcarDiaSemTrabalho(dia);
        Assert.Equal(new[] { dia.AddDays(7) }, _repo.ListarDiasSemTrabalho());
    }

    [Fact]
    public void Gatilhos_do_espelho_marcam_cada_escrita_para_subir_menos_durante_a_descida()
    {
        // Reads the pending queue for a contact id: "apagar" if a delete entry exists, otherwise
        // "gravar" for a write entry, otherwise empty.
        string Operacao(Guid id) => Ambiente.Contar(_banco, $"select count(*) from pendente where linha_id = '{id}' and tabela = 'contato' and operacao = 'apagar'") == 1 ? "apagar"
            : Ambiente.Contar(_banco, $"select count(*) from pendente where linha_id = '{id}' and tabela = 'contato' and operacao = 'gravar'") == 1 ? "gravar" : "";

        var c = _repo.CriarContato("Ana");
        Assert.Equal("gravar", Operacao(c));
        // The queue is emptied so the update below is seen on its own.
        Ambiente.Executar(_banco, "delete from pendente;");
        _repo.SalvarContato(_repo.ListarContatos().Single());
        Assert.Equal("gravar", Operacao(c));
        _repo.ExcluirContato(c);
        Assert.Equal("apagar", Operacao(c));
        // One row remains for the contact, so the delete entry takes the place of the write entry
        // recorded by the update.
        Assert.Equal(1, Ambiente.Contar(_banco, "select count(*) from pendente;"));

        Ambiente.Executar(_banco, "delete from pendente;");
        // Baixando(con, true) marks a download in progress. Writes made meanwhile queue nothing
        // until it is switched back with false.
        using (var con = _banco.Abrir()) EsquemaEspelho.Baixando(con, true);
        var calado = _repo.CriarContato("Bia");
        _repo.ExcluirContato(calado);
        using (var con = _banco.Abrir()) EsquemaEspelho.Baixando(con, false);
        Assert.Equal(0, Ambiente.Contar(_banco, "select count(*) from pendente;"));
    }

    [Fact]
    public void Esquema_leva_um_banco_da_versao_1_a_10_e_tira_a_coluna_em_atraso()
    {
        // Separate file in the test folder, built with the version-1 layout and integer ids.
        var banco = new Banco(Path.Combine(Ambiente.Pasta, $"legado-{Guid.NewGuid():N}.db"));
        Ambiente.Executar(banco, """
            CREATE TABLE projeto (id INTEGER PRIMARY KEY AUTOINCREMENT, nome TEXT NOT NULL, codigo TEXT NOT NULL DEFAULT '',
                cliente TEXT NOT NULL DEFAULT '', ativo INTEGER NOT NULL DEFAULT 1, criado_em TEXT NOT NULL);
            CREATE TABLE membro (id INTEGER PRIMARY KEY AUTOINCREMENT, nome TEXT NOT NULL, iniciais TEXT NOT NULL DEFAULT '',
                email TEXT NOT NULL DEFAULT '', ativo INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE coluna (id INTEGER PRIMARY KEY AUTOINCREMENT, nome TEXT NOT NULL, ordem INTEGER NOT NULL, conclui INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE tarefa (id INTEGER PRIMARY KEY AUTOINCREMENT, titulo TEXT NOT NULL, descricao TEXT NOT NULL DEFAULT '',
                projeto_id INTEGER REFERENCES projeto(id) ON DELETE SET NULL, membro_id INTEGER REFERENCES membro(id) ON DELETE SET NULL,
                coluna_id INTEGER NOT NULL REFERENCES coluna(id), prioridade INTEGER NOT NULL DEFAULT 1, prazo TEXT,
                ordem INTEGER NOT NULL DEFAULT 0, criada_em TEXT NOT NULL, concluida_em TEXT);
            CREATE TABLE checklist_item (id INTEGER PRIMARY KEY AUTOINCREMENT, tarefa_id INTEGER NOT NULL REFERENCES tarefa(id) ON DELETE CASCADE,
                texto TEXT NOT NULL, feito INTEGER NOT NULL DEFAULT 0, ordem INTEGER NOT NULL DEFAULT 0);
            INSERT INTO coluna (nome, ordem, conclui) VALUES ('A fazer', 0, 0), ('Em andamento', 1, 0), ('Em atraso', 2, 0), ('Concluído', 3, 1);
            INSERT INTO tarefa (titulo, coluna_id, ordem, criada_em) VALUES ('andando', 2, 0, ''), ('atrasada', 3, 0, '');
            PRAGMA user_version = 1;
            """);

        // Garantir upgrades the file in place.
        Esquema.Garantir(banco);

        Assert.Equal(10, Ambiente.Contar(banco, "PRAGMA user_version;"));
        // The "Em atraso" column is removed, and its task moves to "Em andamento" (id 2), behind
        // the one already there.
        Assert.Equal(0, Ambiente.Contar(banco, "select count(*) from coluna where nome = 'Em atraso';"));
        Assert.Equal(2, Ambiente.Contar(banco, "select count(*) from tarefa where coluna_id = 2;"));
        Assert.Equal(1, Ambiente.Contar(banco, "select ordem from tarefa where titulo = 'atrasada';"));
        // Concluído drops from ordem 3 to 2, closing the gap left by the removed column.
        Assert.Equal(2, Ambiente.Contar(banco, "select ordem from coluna where nome = 'Concluído';"));
        // folga_dias exists after the upgrade and reads 0 for old rows.
        Assert.Equal(0, Ambiente.Contar(banco, "select folga_dias from tarefa where titulo = 'atrasada';"));
    }

    [Fact]
    public void Importacao_traz_o_banco_antigo_com_todas_as_ligacoes_uma_vez_so()
    {
        // Creates the old database at Banco.CaminhoAntigo with integer-id rows linked to each
        // other, the source the import reads.
        var antigo = new Banco(Banco.CaminhoAntigo());
        Esquema.Garantir(antigo);
        Ambiente.Executar(antigo, """
            INSERT INTO contato (nome, criado_em) VALUES ('Família Teixeira', '2026-01-01');
            INSERT INTO membro (nome, iniciais) VALUES ('Ana Ribeiro', 'AR');
            INSERT INTO projeto (nome, codigo, cliente, contato_id, criado_em) VALUES ('Residência', 'RVN', 'Família Teixeira', 1, '2026-01-01');
            INSERT INTO tarefa (titulo, projeto_id, membro_id, coluna_id, criada_em) VALUES ('Levantamento', 1, 1, 1, '2026-01-01');
            INSERT INTO tarefa (titulo, projeto_id, membro_id, coluna_id, criada_em, depende_de, folga_dias) VALUES ('Estudo', 1, 1, 2, '2026-01-01', 1, 2);
            INSERT INTO checklist_item (tarefa_id, texto, feito, ordem) VALUES (2, 'Recuos', 1, 0), (2, 'Fluxos', 0, 1);
            """);
        try
        {
            // PodeImportar is true before importing and false afterwards, so the import runs once.
            Assert.True(Importacao.PodeImportar(_banco));
            var resumo = Importacao.Importar(_banco);

            // The summary reports how many rows of each kind were carried over.
            Assert.Equal(new ResumoImportacao(1, 1, 1, 2, 2, 0), resumo);
            var contato = _repo.ListarContatos().Single();
            var projeto = _repo.ListarProjetos().Single();
            // Integer keys are remapped to the new ids: project to contact, tasks to project and
            // member, and Estudo to Levantamento.
            Assert.Equal(contato.Id, projeto.ContatoId);
            var membro = _repo.ListarMembros().Single();
            var tarefas = _repo.ListarTarefasParaCronograma();
            var estudo = tarefas.Single(t => t.Titulo == "Estudo");
            var levantamento = tarefas.Single(t => t.Titulo == "Levantamento");
            Assert.Equal(levantamento.Id, estudo.DependeDe);
            Assert.Equal(2, estudo.FolgaDias);
            Assert.All(tarefas, t => Assert.Equal((projeto.Id, membro.Id), (t.ProjetoId, t.MembroId)));
            // Old columns are matched to existing ones by name rather than duplicated, and
            // Concluído keeps its concluding flag.
            Assert.Equal(new[] { "Em andamento", "Concluído" }.Length, _repo.ListarColunas().Count(c => c.Nome is "Em andamento" or "Concluído"));
            Assert.True(_repo.ListarColunas().Single(c => c.Nome == "Concluído").Conclui);
            Assert.Equal(_repo.ListarColunas().Single(c => c.Nome == "Em andamento").Id, estudo.ColunaId);
            Assert.Equal(new[] { "Recuos", "Fluxos" }, _repo.ListarChecklist(estudo.Id).Select(i => i.Texto));

            Assert.False(Importacao.PodeImportar(_banco));
        }
        finally
        {
            // Pooled connections are dropped so SQLite releases the file before it is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(Banco.CaminhoAntigo());
        }
    }
}

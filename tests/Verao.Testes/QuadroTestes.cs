/*
 * Tests the task board (TarefasViewModel and TarefasView) and the task sheet
 * (EdicaoTarefaViewModel and its view) against a fresh database per test. The Quadro helper builds
 * the three default columns and flags the last one as completing. Rendered tests locate controls
 * in the visual tree, feed headless keyboard or pointer input and pump the dispatcher so that
 * bindings, focus and layout settle before the checks. The remaining tests call the view models
 * directly and verify what the repository stored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Verao.App.ViewModels;
using Verao.App.Views;
using Verao.Data;

namespace Verao.Testes;

/// <summary>O quadro de tarefas e a ficha da tarefa.</summary>
public class QuadroTestes
{
    readonly Banco _banco = Ambiente.NovoEspelho();
    readonly Repositorio _repo;

    public QuadroTestes() => _repo = new Repositorio(_banco);

    /// <summary>O quadro com as colunas de um escritório novo; a última conclui.</summary>
    TarefasViewModel Quadro()
    {
        foreach (var nome in new[] { "A fazer", "Em andamento", "Concluído" }) _repo.CriarColuna(nome);
        // Flags the third column through raw SQL as the one that completes tasks. MoverTarefa
        // relies on this: moving a card into it sets ConcluidaEm, and moving it back out clears
        // it.
        Ambiente.Executar(_banco, "update coluna set conclui = 1 where nome = 'Concluído';");
        return new TarefasViewModel(_repo);
    }

    [AvaloniaFact]
    public void Quadro_mostra_as_colunas_e_os_cartoes_e_o_clique_abre_a_ficha()
    {
        // The seed data is expected to hold the columns, the task and the project code that the
        // text assertions look for.
        _repo.SemearSePrimeiraVez();
        var quadro = new TarefasViewModel(_repo);
        var janela = TelasTestes.Mostrar(new TarefasView { DataContext = quadro });
        var textos = janela.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("A fazer", textos);
        Assert.Contains("Em andamento", textos);
        Assert.Contains("Layout comercial", textos);
        Assert.Contains("RVN", textos);

        // Several borders share the task's DataContext, so the "cartao" class narrows the search
        // to the card itself.
        var cartao = janela.GetVisualDescendants().OfType<Border>()
            .First(b => b.DataContext is TarefaViewModel { Titulo: "Layout comercial" } && b.Classes.Contains("cartao"));
        TelasTestes.Clicar(janela, cartao);

        Assert.Equal("Layout comercial", quadro.Edicao?.Titulo);
        Assert.True(janela.GetVisualDescendants().OfType<EdicaoTarefaView>().Single().IsEffectivelyVisible);
        janela.Close();
    }

    [AvaloniaFact]
    public void Nome_da_coluna_em_edicao_recebe_o_cursor_e_o_que_se_digita_substitui_o_nome()
    {
        var quadro = Quadro();
        var janela = TelasTestes.Mostrar(new TarefasView { DataContext = quadro });
        void Digitar(string texto)
        {
            // Running pending jobs first lets the focus change triggered by Editando take effect
            // before the keystrokes arrive. The typed text then replaces the name, and Enter
            // commits it.
            Dispatcher.UIThread.RunJobs();
            janela.KeyTextInput(texto);
            janela.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        }

        quadro.Colunas[1].Editando = true; // o que o toque duplo no nome faz
        Digitar("Em obra");
        Assert.Equal("Em obra", quadro.Colunas[1].Nome);

        // A newly added column is expected to open already in name-edit mode, so typing right away
        // renames it; it is the last in the list.
        quadro.AdicionarColunaCommand.Execute(null);
        Digitar("Revisao");
        Assert.Equal("Revisao", quadro.Colunas[^1].Nome);
        janela.Close();
    }

    // Na thread da tela: os DispatcherTimer do MainViewModel, criados em outra thread, fariam
    // dela a thread da tela e derrubariam a abertura do teste com tela que viesse a seguir.
    [AvaloniaFact]
    public void Sincronismo_nao_refaz_o_quadro_enquanto_uma_coluna_e_nomeada()
    {
        // MainViewModel needs a column in the repository; the board is reached through its
        // "Tarefas" section.
        _repo.CriarColuna("A fazer");
        var principal = new MainViewModel(_repo);
        var quadro = (TarefasViewModel)principal.Sections.Single(s => s.Title == "Tarefas").Conteudo;
        quadro.AdicionarColunaCommand.Execute(null);
        var nova = quadro.Colunas[^1];

        principal.RecarregarTudo(); // a coluna salva volta do servidor como mudança
        // After a full reload, the column being named must still be the same instance and still in
        // edit mode; rebuilding it would drop the typing in progress.
        Assert.Same(nova, quadro.Colunas[^1]);
        Assert.True(nova.Editando);
    }

    [Fact]
    public void Tarefa_nova_entra_na_coluna_e_a_coluna_que_conclui_marca_e_desmarca()
    {
        var quadro = Quadro();
        var aFazer = quadro.Colunas[0];
        // Surrounding spaces in the typed title are trimmed before the task is created.
        aFazer.NovaTarefa = "  Medir a sala ";
        quadro.AdicionarTarefa(aFazer);
        var cartao = Assert.Single(quadro.Colunas[0].Tarefas);
        Assert.Equal("Medir a sala", cartao.Titulo);

        quadro.MoverTarefa(cartao, quadro.Colunas[2]);
        Assert.NotNull(_repo.ObterTarefa(cartao.Id)!.ConcluidaEm);
        Assert.True(quadro.Colunas[2].Tarefas.Single().Concluida);

        quadro.MoverTarefa(quadro.Colunas[2].Tarefas.Single(), quadro.Colunas[1]);
        Assert.Null(_repo.ObterTarefa(cartao.Id)!.ConcluidaEm);

        // The assertions expect all three columns to remain, on screen and in the repository,
        // after asking to delete the column that now holds the task.
        quadro.ExcluirColuna(quadro.Colunas[1]);
        Assert.Equal(3, quadro.Colunas.Count);
        Assert.Equal(3, _repo.ListarColunas().Count);
    }

    [Fact]
    public void Marcar_dois_cartoes_e_excluir_as_marcadas_tira_os_dois()
    {
        var quadro = Quadro();
        foreach (var titulo in new[] { "A", "B", "C" }) _repo.CriarTarefa(titulo, quadro.Colunas[0].Id);
        // Tasks created directly through the repository only appear on the board after Carregar.
        quadro.Carregar();
        // Selection mode must be on before the cards' Selecionada flags are counted into
        // TextoMarcadas.
        quadro.AlternarSelecaoCommand.Execute(null);
        quadro.Colunas[0].Tarefas[0].Selecionada = true;
        quadro.Colunas[0].Tarefas[2].Selecionada = true;
        Assert.Equal("2 tarefas marcadas", quadro.TextoMarcadas);

        // Deletes the first and third tasks, leaves only "B", and ends selection mode.
        quadro.ExcluirMarcadas();

        Assert.Equal(new[] { "B" }, _repo.ListarTarefasDoQuadro().Select(t => t.Tarefa.Titulo));
        Assert.False(quadro.Selecionando);
    }

    [Fact]
    public void Ficha_cria_o_responsavel_digitado_e_lista_so_as_anteriores_possiveis()
    {
        var quadro = Quadro();
        var projeto = _repo.CriarProjeto("Obra");
        var coluna = quadro.Colunas[0].Id;
        var tarefa = _repo.CriarTarefa("Projeto executivo", coluna, projeto);
        var depende = _repo.CriarTarefa("Orçamento", coluna, projeto);
        var livre = _repo.CriarTarefa("Levantamento", coluna, projeto);
        _repo.CriarTarefa("De outra obra", coluna, _repo.CriarProjeto("Outra"));
        var t = _repo.ObterTarefa(depende)!;
        t.DependeDe = tarefa;
        _repo.SalvarTarefa(t);

        var ficha = new EdicaoTarefaViewModel(_repo.ObterTarefa(tarefa)!, _repo, () => { });
        // Only the unrelated task of the same project is offered as a predecessor. The task
        // itself, the task that already depends on it and the task of another project are all left
        // out.
        Assert.Equal(new[] { livre }, ficha.Anteriores.Select(a => a.Id));

        ficha.TextoResponsavel = "Bruno Costa";
        // No member matches the typed name, so the sheet offers to create one. Creating it derives
        // the initials from the first letters of the two words and assigns the new member to the
        // task.
        ficha.ConfirmarResponsavel();
        Assert.True(ficha.PodeCriarMembro);
        ficha.CriarMembroResponsavelCommand.Execute(null);
        var membro = Assert.Single(_repo.ListarMembros());
        Assert.Equal(("Bruno Costa", "BC"), (membro.Nome, membro.Iniciais));
        Assert.Equal(membro.Id, _repo.ObterTarefa(tarefa)!.MembroId);

        // O nome de quem já é da equipe, digitado sem sair do campo, vale ao fechar a ficha.
        quadro.Carregar();
        quadro.AbrirTarefa(quadro.Colunas[0].Tarefas.Single(c => c.Id == livre));
        // A case-different spelling of an existing member's name, left uncommitted in the field,
        // is still applied when the panel closes.
        quadro.Edicao!.TextoResponsavel = "bruno costa";
        quadro.FecharPainel();
        Assert.Equal(membro.Id, _repo.ObterTarefa(livre)!.MembroId);
    }

    [Fact]
    public void Checklist_da_ficha_grava_a_marca_e_reordena()
    {
        var quadro = Quadro();
        var tarefa = _repo.CriarTarefa("Planta", quadro.Colunas[0].Id);
        var ficha = new EdicaoTarefaViewModel(_repo.ObterTarefa(tarefa)!, _repo, () => { });
        foreach (var texto in new[] { "recuos", "cortes", "fachada" })
        {
            ficha.NovoItem = texto;
            ficha.AdicionarItemCommand.Execute(null);
        }

        // Marks "cortes" as done. Moving the third item before the first then gives fachada,
        // recuos, cortes, and both the mark and the order must be stored.
        ficha.Checklist[1].Feito = true;
        ficha.MoverItem(ficha.Checklist[2], ficha.Checklist[0]);

        var itens = _repo.ListarChecklist(tarefa);
        Assert.Equal(new[] { "fachada", "recuos", "cortes" }, itens.Select(i => i.Texto));
        Assert.True(itens.Single(i => i.Texto == "cortes").Feito);
    }

    [AvaloniaFact]
    public void Pegador_do_item_do_checklist_e_desenhado_e_recebe_o_ponteiro()
    {
        var quadro = Quadro();
        var tarefa = _repo.CriarTarefa("Planta", quadro.Colunas[0].Id);
        _repo.AdicionarItemChecklist(tarefa, "recuos");
        var janela = TelasTestes.Mostrar(new EdicaoTarefaView { DataContext = new EdicaoTarefaViewModel(_repo.ObterTarefa(tarefa)!, _repo, () => { }) });
        var pegador = janela.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("pegador"));

        // A non-null Stroke on the handle's path is taken as proof that the grip is drawn.
        Assert.NotNull(pegador.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Single().Stroke);
        // Scrolling into view, then a job pump, a render tick and another pump, lets layout and
        // rendering finish so that Bounds and hit testing reflect the real position.
        pegador.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        var meio = pegador.TranslatePoint(new Point(pegador.Bounds.Width / 2, pegador.Bounds.Height / 2), janela)!.Value;
        // The hit test at the handle's centre must land on the handle or on something inside it;
        // an overlay on top would make this fail.
        Assert.Contains(pegador, (janela.InputHitTest(meio) as Visual)!.GetSelfAndVisualAncestors());
        janela.Close();
    }
}

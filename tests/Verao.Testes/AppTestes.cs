/*
 * End-to-end tests of the app's view models and windows. The assembly attribute makes the Avalonia
 * headless runner build the real App through AppDeTeste, so AvaloniaFact tests run on its UI
 * thread, while plain Fact tests drive view models directly. Tests that need accounts use the
 * ServidorLocal fixture, which xUnit builds once and shares across the class; tests that only need
 * local data get a new mirror file from Ambiente.NovoEspelho.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using Verao.App.Tema;
using Verao.App.ViewModels;
using Verao.App.Views;
using Verao.Core.Modelos;
using Verao.Data;
using Verao.Data.Servidor;

[assembly: AvaloniaTestApplication(typeof(Verao.Testes.AppDeTeste))]

namespace Verao.Testes;

/// <summary>O próprio App do programa, na plataforma sem tela.</summary>
public static class AppDeTeste
{
    /// <summary>
    /// The runner calls this because the assembly attribute names this type; UseHeadless runs the
    /// real App with no screen.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Verao.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class AppTestes(ServidorLocal servidor) : IClassFixture<ServidorLocal>
{
    /// <summary>
    /// One EntradaViewModel goes through three confirmations. An address with no at sign must leave
    /// the message "Confira o e-mail.". A valid one must reach PassoEntrada.Escritorio with
    /// Concluiu still unraised. Only the step with the user and office names raises it.
    /// </summary>
    [Fact]
    public async Task Entrada_recusa_email_implausivel_cadastra_e_cria_o_escritorio()
    {
        var entrada = new EntradaViewModel(servidor.NovaSessao());
        var concluiu = false;
        entrada.Concluiu += () => concluiu = true;
        entrada.Alternar();
        entrada.Email = "ana-sem-arroba";
        entrada.Senha = entrada.SenhaRepetida = "segredo123";
        await entrada.ConfirmarAsync();
        Assert.Equal("Confira o e-mail.", entrada.Recado);

        entrada.Email = ServidorLocal.NovoEmail();
        await entrada.ConfirmarAsync();
        Assert.Equal(PassoEntrada.Escritorio, entrada.Passo);
        Assert.False(concluiu);

        entrada.NomeUsuario = "Ana Ribeiro";
        entrada.NomeEscritorio = "Atelier";
        await entrada.ConfirmarAsync();
        Assert.True(concluiu, entrada.Recado);
    }

    /// <summary>
    /// IsEffectivelyVisible also counts hidden parents, so these checks follow which part of
    /// JanelaEntrada is shown after signup, not just each TextBox's own flag.
    /// </summary>
    [AvaloniaFact]
    public async Task JanelaEntrada_mostra_os_campos_do_escritorio_depois_do_cadastro()
    {
        var entrada = new EntradaViewModel(servidor.NovaSessao());
        var janela = new JanelaEntrada { DataContext = entrada };
        janela.Show();
        Assert.True(janela.FindControl<TextBox>("CampoEmail")!.IsEffectivelyVisible);
        Assert.False(janela.FindControl<TextBox>("CampoEscritorio")!.IsEffectivelyVisible);

        entrada.Alternar();
        entrada.Email = ServidorLocal.NovoEmail();
        entrada.Senha = entrada.SenhaRepetida = "segredo123";
        await entrada.ConfirmarAsync();

        Assert.False(janela.FindControl<TextBox>("CampoEmail")!.IsEffectivelyVisible);
        Assert.True(janela.FindControl<TextBox>("CampoNome")!.IsEffectivelyVisible);
        Assert.True(janela.FindControl<TextBox>("CampoEscritorio")!.IsEffectivelyVisible);
        janela.Close();
    }

    /// <summary>
    /// The board must open on Tarefas, even though it is third in Sections. Each section, once
    /// selected, must put its matching view somewhere in the window's visual tree.
    /// </summary>
    [AvaloniaFact]
    public async Task MainWindow_abre_no_quadro_e_cada_secao_trazida_mostra_a_sua_tela()
    {
        var (sessao, repo) = await servidor.EscritorioEspelhado();
        var modelo = new MainViewModel(repo, sessao);
        Assert.Equal("Tarefas", modelo.SelectedSection.Title);
        Assert.Equal(new[] { "Projetos", "Equipe", "Tarefas", "Cronograma", "Templates", "Tempo", "Contatos",
                             "Documentos", "Financeiro", "Arquivos", "Configurações" },
                     modelo.Sections.Select(s => s.Title));
        Assert.Equal(("Escritório Verão", "Ana Ribeiro"), (modelo.Escritorio, modelo.Usuario));

        var janela = new MainWindow { DataContext = modelo };
        janela.Show();
        foreach (var secao in modelo.Sections)
        {
            modelo.SelectedSection = secao;
            // RunJobs drains queued dispatcher work, so the newly selected section's content is
            // built before the tree is searched.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // Replace changes every occurrence, so the namespace changes too:
            // Verao.App.ViewModels.ContatosViewModel becomes Verao.App.Views.ContatosView.
            var nome = secao.Conteudo.GetType().FullName!.Replace("ViewModel", "View");
            var tipo = typeof(MainWindow).Assembly.GetType(nome);
            if (tipo is null) continue; // tela que o issue dela ainda traz
            Assert.Contains(janela.GetVisualDescendants(), v => v.GetType() == tipo);
        }
        janela.Close();
    }

    /// <summary>
    /// A second ConfiguracoesViewModel on the same session loads the values again. The check
    /// therefore covers the round trip through the server, not fields the first instance kept in
    /// memory.
    /// </summary>
    [AvaloniaFact]
    public async Task Configuracoes_carrega_salva_o_que_uma_nova_carga_le_e_gera_convite()
    {
        var (sessao, _) = await servidor.EscritorioEspelhado();
        var config = new ConfiguracoesViewModel(sessao);
        await config.CarregarAsync();
        Assert.Equal("Escritório Verão", config.Nome);
        Assert.True(config.PodeEditarEscritorio);

        config.Cidade = "Ouro Preto";
        config.Uf = "mg";
        config.NomeUsuario = "Ana R.";
        await config.SalvarAsync();
        Assert.Equal("Salvo.", config.Recado);

        var outra = new ConfiguracoesViewModel(sessao);
        await outra.CarregarAsync();
        // Uf was typed as "mg" and must come back as "MG", so it is upper-cased somewhere on the
        // way.
        Assert.Equal(("Ouro Preto", "MG", "Ana R."), (outra.Cidade, outra.Uf, outra.NomeUsuario));

        outra.EmailConvite = "bia@escritorio.test";
        await outra.ConvidarAsync();
        // The code only has to be ten or more characters long. The real proof is that a separate
        // account accepting it ends up with the same EmpresaId.
        Assert.True(outra.CodigoConvite.Length >= 10);
        var convidada = servidor.NovaSessao();
        await convidada.CadastrarAsync("bia-" + ServidorLocal.NovoEmail(), "segredo2");
        await convidada.AceitarConviteAsync(outra.CodigoConvite, "Bia");
        Assert.Equal(sessao.EmpresaId, convidada.EmpresaId);
    }

    /// <summary>
    /// VoltarCommand after filling Editando is what stores each new contact: both names then show
    /// in the list and in the repository.
    /// </summary>
    [Fact]
    public void Contatos_busca_filtra_por_papel_cria_e_exclui()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        var contatos = new ContatosViewModel(repo);
        contatos.NovoCommand.Execute(null);
        Assert.True(contatos.EstaEditando);
        contatos.Editando!.Nome = "Loja Azul";
        contatos.Editando.DefinirPapelCommand.Execute("fornecedor");
        contatos.VoltarCommand.Execute(null);
        contatos.NovoCommand.Execute(null);
        contatos.Editando!.Nome = "Ana Souza";
        contatos.VoltarCommand.Execute(null);

        // "azul" must find "Loja Azul", so matching ignores case. Busca is cleared before
        // filtering, so only the role filter decides the next result.
        contatos.Busca = "azul";
        Assert.Equal(new[] { "Loja Azul" }, contatos.Contatos.Select(c => c.Nome));
        contatos.Busca = "";
        contatos.FiltrarCommand.Execute("fornecedor");
        Assert.True(contatos.FiltroFornecedores);
        Assert.Equal(new[] { "Loja Azul" }, contatos.Contatos.Select(c => c.Nome));

        contatos.FiltrarCommand.Execute("todos");
        contatos.Excluir(contatos.Contatos.Single(c => c.Nome == "Loja Azul"));
        Assert.Equal(new[] { "Ana Souza" }, contatos.Contatos.Select(c => c.Nome));
        Assert.Single(repo.ListarContatos());
    }

    /// <summary>
    /// The callback counts notices to the board; four are expected over the create, deactivate and
    /// delete steps.
    /// </summary>
    [Fact]
    public void Equipe_cria_desliga_e_exclui_avisando_o_quadro()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        var avisos = 0;
        var equipe = new EquipeViewModel(repo, () => avisos++);
        equipe.NovoCommand.Execute(null);
        equipe.Editando!.Nome = "Bruno Costa";
        equipe.VoltarCommand.Execute(null);
        var bruno = equipe.Membros.Single();
        Assert.Equal(("Bruno Costa", "BC"), (bruno.Nome, repo.ListarMembros().Single().Iniciais));

        equipe.Abrir(bruno);
        bruno.Ativo = false;
        equipe.VoltarCommand.Execute(null);
        // ListarMembros with no argument leaves inactive members out, while the view model still
        // lists Bruno as inactive. Only incluirInativos: true shows that Excluir really removed
        // him.
        Assert.Empty(repo.ListarMembros());
        Assert.False(equipe.Membros.Single().Ativo);

        equipe.Excluir(equipe.Membros.Single());
        Assert.Empty(equipe.Membros);
        Assert.Empty(repo.ListarMembros(incluirInativos: true));
        Assert.Equal(4, avisos);
    }

    [AvaloniaFact]
    public async Task Tempo_inicia_para_e_lanca_a_mao_conferindo_os_horarios()
    {
        var (sessao, repo) = await servidor.EscritorioEspelhado();
        var tarefa = repo.CriarTarefa("Medição", repo.ListarColunas()[0].Id);
        var tempo = new TempoViewModel(repo, sessao);
        var mudou = 0;
        tempo.CronometroMudou = () => mudou++;

        tempo.TarefaEscolhida = tempo.OpcoesTarefa.Single(o => o.Id == tarefa);
        tempo.IniciarCommand.Execute(null);
        Assert.True(tempo.CronometroAtivo);
        Assert.Equal("Medição", tempo.Ativo!.Tarefa);
        tempo.PararCommand.Execute(null);
        Assert.True(tempo.CronometroParado);
        Assert.Single(tempo.Lancamentos);

        tempo.NovoLancamentoCommand.Execute(null);
        tempo.TarefaFormulario = tempo.OpcoesTarefa.Single();
        tempo.InicioFormulario = "10:00";
        // An end of 9:30 before a start of 10:00 must be refused with a message, leaving the form
        // open and no entry added.
        tempo.FimFormulario = "9:30";
        tempo.SalvarCommand.Execute(null);
        Assert.Equal("O fim precisa ser depois do início.", tempo.ErroFormulario);
        Assert.True(tempo.FormularioAberto);

        tempo.InicioFormulario = "8:00";
        tempo.FimFormulario = "9:30";
        tempo.SalvarCommand.Execute(null);
        Assert.False(tempo.FormularioAberto);
        Assert.Equal(2, tempo.Lancamentos.Count);
        // The 8:00 to 9:30 entry is 90 minutes, shown as "1h 30min". The stopwatch entry, stopped
        // right after starting, must add under a minute.
        Assert.Equal("1h 30min", tempo.TotalTexto);
        Assert.Equal(3, mudou);
    }

    /// <summary>
    /// Renaming a stage must rewrite the Etapa of every template task in it, and the title is
    /// trimmed: "  Levantamento " is stored as "Levantamento" on tasks A and B, while C in Fase 2
    /// keeps its stage.
    /// </summary>
    [Fact]
    public void Etapa_renomeada_chega_a_cada_tarefa_dela()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        var modelo = repo.CriarModelo("Obra");
        repo.CriarTarefaDoModelo(modelo, "A", "Fase 1");
        repo.CriarTarefaDoModelo(modelo, "B", "Fase 1");
        repo.CriarTarefaDoModelo(modelo, "C", "Fase 2");
        var modelos = new ModelosViewModel(repo);
        modelos.Abrir(modelo);

        var etapa = modelos.Etapas.First(e => e.Titulo == "Fase 1");
        Assert.Equal("2 dias", etapa.TotalEmDias);
        etapa.Titulo = "  Levantamento ";
        etapa.Confirmar();

        Assert.Equal(new[] { "Levantamento", "Levantamento", "Fase 2" }, repo.ListarTarefasDoModelo(modelo).Select(t => t.Etapa));
        Assert.Equal(new[] { "Levantamento", "Fase 2" }, modelos.Etapas.Select(e => e.Titulo));
    }

    /// <summary>
    /// The lock is keyed by table name and row. Whoever opens the row first may edit; the second
    /// account sees it locked, with the owner's display name in AvisoTravado.
    /// </summary>
    [Fact]
    public async Task TravaDeFicha_diz_o_nome_de_quem_tem_a_ficha()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();
        var linha = Guid.NewGuid();
        var daDona = new TravaDeFicha("tarefa", dona);
        var daConvidada = new TravaDeFicha("tarefa", convidada);

        await daDona.AbrirAsync(linha);
        Assert.True(daDona.PodeEditar);
        await daConvidada.AbrirAsync(linha);
        Assert.True(daConvidada.EstaTravado);
        Assert.False(daConvidada.PodeEditar);
        Assert.Contains("Ana Ribeiro", daConvidada.AvisoTravado);

        // Once the owner closes, a fresh AbrirAsync by the other account must get the lock.
        await daDona.FecharAsync();
        await daConvidada.AbrirAsync(linha);
        Assert.True(daConvidada.PodeEditar);
        Assert.True(new TravaDeFicha("tarefa", null).PodeEditar);
    }

    [Fact]
    public async Task Projeto_novo_com_outro_painel_aberto_leva_a_trava_ao_projeto_novo()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();
        var repo = new Repositorio(Ambiente.NovoEspelho());
        var antigo = repo.CriarProjeto("Residência");
        var projetos = new ProjetosViewModel(repo, null, dona);
        using var daConvidada = new Tranca(convidada);
        // Locks reach the other account asynchronously, so Travado polls LerTodasAsync up to 50
        // times, 100 ms apart (about five seconds). It stops once the (table, id) key is present
        // or absent as expected.
        async Task<bool> Travado(Guid projeto, bool esperado)
        {
            for (var i = 0; i < 50; i++)
            {
                if ((await daConvidada.LerTodasAsync()).ContainsKey(("projeto", projeto)) == esperado) return true;
                await Task.Delay(100);
            }
            return false;
        }

        projetos.Abrir(projetos.Projetos.Single());
        Assert.True(await Travado(antigo, true));
        // Creating a project while another is open must move the lock: the new project gets it and
        // the old one is released.
        projetos.NovoProjetoCommand.Execute(null);
        Assert.True(await Travado(projetos.Edicao!.Id, true));
        Assert.True(await Travado(antigo, false));
    }

    /// <summary>
    /// Filtering by Obra must leave out the task of Outro, giving two bars. Depois depends on
    /// Solta, which gives the single link, and the grid has one day for each day of the current
    /// month.
    /// </summary>
    [Fact]
    public void Cronograma_mostra_o_mes_do_projeto_e_move_tarefa_solta()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        var coluna = repo.CriarColuna("A fazer");
        var projeto = repo.CriarProjeto("Obra", "OB");
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var solta = repo.CriarTarefa("Solta", coluna, projeto);
        var depois = repo.CriarTarefa("Depois", coluna, projeto);
        repo.AtualizarPlano(solta, hoje, 2, 0);
        var t = repo.ObterTarefa(depois)!;
        t.DependeDe = solta;
        repo.SalvarTarefa(t);
        repo.CriarTarefa("De outro", coluna, repo.CriarProjeto("Outro"));

        var cronograma = new CronogramaViewModel(repo);
        cronograma.ProjetoFiltrado = cronograma.FiltroProjetos.Single(p => p.Id == projeto);

        Assert.Equal(2, cronograma.Barras.Count);
        Assert.Single(cronograma.Ligacoes);
        Assert.True(cronograma.TemTarefas);
        var mes = new DateOnly(hoje.Year, hoje.Month, 1);
        Assert.Equal(DateTime.DaysInMonth(hoje.Year, hoje.Month), cronograma.Dias.Count);
        Assert.Equal($"Obra · {mes.ToString("MMMM 'de' yyyy", new System.Globalization.CultureInfo("pt-BR"))}", cronograma.PeriodoTexto);

        // Next Monday after today: ((int)DayOfWeek + 6) % 7 counts days since Monday. On a
        // Wednesday (3) that gives 2, and 7 - 2 = 5 lands on Monday. On a Monday it gives 0, so
        // the date moves a full 7 days ahead, never today.
        var segunda = hoje.AddDays(7 - ((int)hoje.DayOfWeek + 6) % 7);
        cronograma.MoverPara(solta, segunda);
        Assert.Equal(segunda, repo.ObterTarefa(solta)!.Inicio);
    }

    /// <summary>
    /// Ajustar must reach the requested contrast without overshooting past 6 in the first case. It
    /// must also leave black unchanged when it already meets 4.5 on the light background. Black on
    /// white must give 21, to three decimals.
    /// </summary>
    [Fact]
    public void Cor_Ajustar_chega_ao_contraste_pedido()
    {
        var fundo = Color.Parse("#F6F3EE");
        var ajustada = Color.Parse("#C9C1BA").Ajustar(fundo, 4.5, escuroFundo: true);
        Assert.InRange(Cor.Contraste(ajustada, fundo), 4.5, 6);
        var clara = Color.Parse("#5A5048").Ajustar(Color.Parse("#1B181D"), 7, escuroFundo: false);
        Assert.True(Cor.Contraste(clara, Color.Parse("#1B181D")) >= 7);
        Assert.Equal(Colors.Black, Colors.Black.Ajustar(fundo, 4.5, escuroFundo: true));
        Assert.Equal(21, Cor.Contraste(Colors.Black, Colors.White), 3);
    }
}

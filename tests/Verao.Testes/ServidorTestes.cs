/*
 * Tests accounts, offices, mirror synchronisation, live notifications and row locks against one
 * in-process server shared by all tests of the class. Every test creates accounts with NovoEmail,
 * so tests never collide on the shared server. Sessions talk to the server; Espelhar gives each
 * session a local database kept in step by an Espelho. Sync tests interleave local edits,
 * EnviarPendentesAsync uploads and AtualizarAsync downloads between two mirrors, and check what
 * each side ends up with.
 */
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.Testes;

/// <summary>
/// IClassFixture starts the server once for the class and passes the same instance to each test.
/// </summary>
public class ServidorTestes(ServidorLocal servidor) : IClassFixture<ServidorLocal>
{
    [Fact]
    public async Task Cadastro_entrada_e_mensagens_traduzidas()
    {
        string email = ServidorLocal.NovoEmail();
        using var nova = servidor.NovaSessao();
        await nova.CadastrarAsync(email, "segredo1");
        // A freshly registered account belongs to no office yet.
        Assert.True(nova.PrecisaEscolherEscritorio);

        using var outra = servidor.NovaSessao();
        await outra.EntrarAsync(email, "segredo1");
        // A second session logging in with the same credentials must see the same user as the
        // registering one.
        Assert.Equal(nova.Usuario, outra.Usuario);

        // Each failure must come back as an ErroServidor carrying a user-facing message.
        var errada = await Assert.ThrowsAsync<ErroServidor>(() => servidor.NovaSessao().EntrarAsync(email, "outra-senha"));
        Assert.Equal("E-mail ou senha incorretos.", errada.Message);
        var repetido = await Assert.ThrowsAsync<ErroServidor>(() => servidor.NovaSessao().CadastrarAsync(email, "segredo1"));
        Assert.Equal("Já existe uma conta com esse e-mail.", repetido.Message);
        var curta = await Assert.ThrowsAsync<ErroServidor>(() => servidor.NovaSessao().CadastrarAsync(ServidorLocal.NovoEmail(), "123"));
        Assert.Equal("A senha precisa ter pelo menos 6 caracteres.", curta.Message);
    }

    [Fact]
    public async Task Recuperar_verificar_e_entrar_com_a_senha_nova()
    {
        string email = ServidorLocal.NovoEmail();
        await servidor.NovaSessao().CadastrarAsync(email, "antiga1");
        using var sessao = servidor.NovaSessao();

        await sessao.PedirRecuperacaoAsync(email);
        // The recovery code is the last space-separated word of the newest log line that mentions
        // this e-mail.
        string codigo = servidor.UltimoLog(email)!.Split(' ').Last();
        // Picks a code guaranteed to differ from the real one: "000000", unless that is the real
        // code, in which case "111111".
        await Assert.ThrowsAsync<ErroServidor>(() => sessao.RedefinirSenhaAsync(email, "000000" == codigo ? "111111" : "000000", "nova-senha"));
        await sessao.RedefinirSenhaAsync(email, codigo, "nova-senha");

        await servidor.NovaSessao().EntrarAsync(email, "nova-senha");
        // Once reset, the new password works and the old one is refused.
        await Assert.ThrowsAsync<ErroServidor>(() => servidor.NovaSessao().EntrarAsync(email, "antiga1"));
    }

    [Fact]
    public async Task Uma_sessao_nova_retoma_a_guardada()
    {
        // A unique guard file lets the second session resume exactly what the first stored.
        string guarda = Path.Combine(Ambiente.Pasta, $"guarda-{Guid.NewGuid():N}.dat");
        var (dona, _) = await servidor.EscritorioComDuasContas();
        string email = ServidorLocal.NovoEmail();
        // The using block disposes the first session before the second one tries to resume from
        // the same file.
        using (var primeira = servidor.NovaSessao(guarda)) await primeira.CadastrarAsync(email, "segredo1");

        using var retomada = servidor.NovaSessao(guarda);
        Assert.True(await retomada.TentarRetomarAsync());
        Assert.Equal(email, retomada.Usuario!.Email);

        // Overwrites the guard with a token the server will not accept; the failed resume must
        // then delete the file.
        File.WriteAllText(guarda, "\0{\"RefreshToken\":\"vencido\",\"Email\":\"x\"}");
        Assert.False(await servidor.NovaSessao(guarda).TentarRetomarAsync());
        Assert.False(File.Exists(guarda));
        Assert.True(dona.EhAdministrador);
    }

    [Fact]
    public async Task Escritorio_criado_convite_e_segunda_conta_entra_sem_ser_administradora()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();

        Assert.True(dona.EhAdministrador);
        Assert.Equal("Escritório Verão", dona.NomeEmpresa);
        Assert.Equal(dona.EmpresaId, convidada.EmpresaId);
        Assert.False(convidada.EhAdministrador);
        Assert.Equal("Bruno Costa", convidada.NomeUsuario);

        string codigo = await dona.CriarConviteAsync("c@escritorio.test");
        Assert.True(codigo.Length >= 10);
        await Assert.ThrowsAsync<ErroServidor>(() => convidada.CriarConviteAsync("d@escritorio.test"));
        using var terceira = servidor.NovaSessao();
        await terceira.CadastrarAsync(ServidorLocal.NovoEmail(), "segredo3");
        await terceira.AceitarConviteAsync(codigo, "Clara");
        using var quarta = servidor.NovaSessao();
        await quarta.CadastrarAsync(ServidorLocal.NovoEmail(), "segredo4");
        await Assert.ThrowsAsync<ErroServidor>(() => quarta.AceitarConviteAsync(codigo, "Davi"));
    }

    /// <summary>
    /// Returns a repository over a new mirror database and the Espelho that keeps it in step with
    /// the session.
    /// </summary>
    static async Task<(Repositorio Repo, Espelho Espelho)> Espelhar(Sessao sessao)
    {
        var banco = Ambiente.NovoEspelho();
        var espelho = new Espelho(banco, sessao);
        Assert.True((await espelho.AtualizarAsync()).MudouAlgo); // a primeira vez baixa o espelho inteiro
        return (new Repositorio(banco), espelho);
    }

    /// <summary>Roda uma ação quando sai o pedido de gravar uma linha da tabela: o que se faz na tela durante o envio.</summary>
    sealed class DuranteOEnvio() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// The table to watch and the action to run; it is cleared before the action runs, so the
        /// action fires once.
        /// </summary>
        public (string Tabela, Action Acao)? Proxima;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            // Fires only on POSTs whose path ends in "/" plus the table name. The request body is
            // already built at this point, so an edit made in the action is not part of this
            // upload.
            if (Proxima is var (tabela, acao) && pedido.Method == HttpMethod.Post && pedido.RequestUri!.AbsolutePath.EndsWith("/" + tabela))
            {
                Proxima = null;
                acao();
            }
            // The request then goes out unchanged after the action.
            return base.SendAsync(pedido, ct);
        }
    }

    [Fact]
    public async Task Linha_editada_ou_apagada_durante_o_envio_segue_na_fila_para_a_rodada_seguinte()
    {
        var rede = new DuranteOEnvio();
        // This session sends through DuranteOEnvio, so the test can change rows while an upload is
        // in flight.
        var sessao = new Sessao(servidor.Config, new GuardaSessao(Path.Combine(Ambiente.Pasta, $"sessao-{Guid.NewGuid():N}.dat")), new HttpClient(rede));
        await sessao.CadastrarAsync(ServidorLocal.NovoEmail(), "segredo1");
        await sessao.CriarEscritorioAsync("Escritório Verão", "Ana Ribeiro");
        var (repo, espelho) = await Espelhar(sessao);
        // Both mirrors belong to the same session; the second one only observes what reaches the
        // server.
        var (repoB, b) = await Espelhar(sessao);
        var tarefa = repo.CriarTarefa("Medição", repo.ListarColunas()[0].Id);
        await espelho.EnviarPendentesAsync();

        void Renomear(string titulo) { var t = repo.ObterTarefa(tarefa)!; t.Titulo = titulo; repo.SalvarTarefa(t); }
        Renomear("Medição da sala");
        rede.Proxima = ("tarefa", () => Renomear("Medição da cozinha"));
        await espelho.EnviarPendentesAsync();
        // The row changed while it was being sent, so it stays pending. The next round uploads the
        // later title, which the second mirror then receives.
        Assert.Equal(1, espelho.Pendentes());
        await espelho.EnviarPendentesAsync();
        await b.AtualizarAsync();
        Assert.Equal("Medição da cozinha", repoB.ObterTarefa(tarefa)!.Titulo);

        // O projeto sobe antes da tarefa; apagada enquanto ele sobe, a tarefa não volta do servidor.
        Renomear("Medição final");
        repo.CriarProjeto("Obra");
        // The task is deleted while the project's POST is in flight, after its rename was queued
        // behind the project.
        rede.Proxima = ("projeto", () => repo.ExcluirTarefa(tarefa));
        await espelho.EnviarPendentesAsync();
        // The second round carries the deletion, leaving nothing pending and no task on the other
        // mirror.
        await espelho.EnviarPendentesAsync();
        await b.AtualizarAsync();
        Assert.Null(repoB.ObterTarefa(tarefa));
        Assert.Equal(0, espelho.Pendentes());
    }

    [Fact]
    public async Task Dois_espelhos_do_escritorio_trocam_criacao_exclusao_e_edicao_pendente()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();
        var (repoA, a) = await Espelhar(dona);
        var (repoB, b) = await Espelhar(convidada);
        // Creating an office is expected to give it these three columns, and both accounts appear
        // as members.
        Assert.Equal(new[] { "A fazer", "Em andamento", "Concluído" }, repoA.ListarColunas().Select(c => c.Nome));
        Assert.Equal(2, repoB.ListarMembros().Count);

        var coluna = repoA.ListarColunas()[0].Id;
        var tarefa = repoA.CriarTarefa("Levantamento", coluna);
        // The return value is the number of rows uploaded, here the single new task.
        Assert.Equal(1, await a.EnviarPendentesAsync());
        var resultado = await b.AtualizarAsync();
        Assert.True(resultado.MudouAlgo);
        Assert.Equal("Levantamento", repoB.ObterTarefa(tarefa)!.Titulo);

        // B edita sem subir; A edita a mesma tarefa e sobe; a edição de B não se perde.
        var deB = repoB.ObterTarefa(tarefa)!;
        deB.Titulo = "Levantamento (B)";
        repoB.SalvarTarefa(deB);
        var deA = repoA.ObterTarefa(tarefa)!;
        deA.Descricao = "de A";
        repoA.SalvarTarefa(deA);
        await a.EnviarPendentesAsync();
        await b.AtualizarAsync();
        // B's download does not overwrite its unsent title. A's next download then brings B's
        // title, so B's pending edit reaches the server during AtualizarAsync even though B never
        // calls EnviarPendentesAsync.
        Assert.Equal("Levantamento (B)", repoB.ObterTarefa(tarefa)!.Titulo);
        await a.AtualizarAsync();
        Assert.Equal("Levantamento (B)", repoA.ObterTarefa(tarefa)!.Titulo);

        repoA.ExcluirTarefa(tarefa);
        await a.EnviarPendentesAsync();
        // The download reports one removed row, and B is left with nothing pending.
        Assert.Equal(1, (await b.AtualizarAsync()).Removidos);
        Assert.Null(repoB.ObterTarefa(tarefa));
        Assert.Equal(0, b.Pendentes());
    }

    [Fact]
    public async Task Projeto_apagado_em_A_solta_as_tarefas_dele_em_B()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();
        var (repoA, a) = await Espelhar(dona);
        var (repoB, b) = await Espelhar(convidada);
        var projeto = repoA.CriarProjeto("Obra");
        var tarefa = repoA.CriarTarefa("Medição", repoA.ListarColunas()[0].Id, projeto);
        var item = repoA.AdicionarItemChecklist(tarefa, "trena");
        await a.EnviarPendentesAsync();
        await b.AtualizarAsync();
        Assert.Equal(projeto, repoB.ObterTarefa(tarefa)!.ProjetoId);

        // Deleting a project on A must keep its task on B, with ProjetoId cleared and the
        // checklist item still attached.
        repoA.ExcluirProjeto(projeto);
        await a.EnviarPendentesAsync();
        await b.AtualizarAsync();

        Assert.Null(repoB.ObterTarefa(tarefa)!.ProjetoId);
        Assert.Empty(repoB.ListarProjetos(incluirArquivados: true));
        Assert.Equal(item, Assert.Single(repoB.ListarChecklist(tarefa)).Id);
    }

    [Fact]
    public async Task TempoReal_avisa_B_quando_A_sobe_uma_tarefa()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();
        var (repoA, a) = await Espelhar(dona);
        using var escuta = new TempoReal(servidor.Config, convidada);
        var ligou = new TaskCompletionSource();
        var mudou = new TaskCompletionSource<string>();
        // The connection signal is awaited first, so that the upload happens only once B is
        // listening and its notification cannot be missed.
        escuta.Conexao += ligado => { if (ligado) ligou.TrySetResult(); };
        escuta.Mudou += tabela => { if (tabela == "tarefa") mudou.TrySetResult(tabela); };
        escuta.Comecar();
        await ligou.Task.WaitAsync(TimeSpan.FromSeconds(15));

        repoA.CriarTarefa("Nova", repoA.ListarColunas()[0].Id);
        await a.EnviarPendentesAsync();

        // Both waits time out after 15 seconds instead of hanging the run.
        Assert.Equal("tarefa", await mudou.Task.WaitAsync(TimeSpan.FromSeconds(15)));
    }

    [Fact]
    public async Task Tranca_diz_a_B_quem_tem_a_linha_e_solta_quando_A_libera()
    {
        var (dona, convidada) = await servidor.EscritorioComDuasContas();
        using var deA = new Tranca(dona);
        using var deB = new Tranca(convidada);
        var linha = Guid.NewGuid();

        // Taking a free row returns null. Another account that then tries it gets the holder's
        // display name back.
        Assert.Null(await deA.PegarAsync("tarefa", linha));
        Assert.Equal("Ana Ribeiro", await deB.PegarAsync("tarefa", linha));
        Assert.Equal("Ana Ribeiro", (await deB.LerTodasAsync())[("tarefa", linha)]);
        // A's own lock is expected not to appear in its LerTodasAsync result, while B sees it
        // keyed by table and row.
        Assert.Empty(await deA.LerTodasAsync());

        await deA.SoltarAsync();
        // After A releases, B takes the row and records it in Minha.
        Assert.Null(await deB.PegarAsync("tarefa", linha));
        Assert.Equal(("tarefa", linha), deB.Minha);
    }
}

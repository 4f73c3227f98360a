/*
 * Headless Avalonia tests that open the section views in an off-screen window, drive their view
 * models and check what the visual tree shows. Some tests use the shared server fixture for a
 * session and a mirrored repository, and others build a fresh repository with
 * Ambiente.NovoEspelho. The helpers Mostrar, Textos, Clicar and Linha are combined: show a view,
 * find a visible text or row, click it with a simulated mouse, then flush the dispatcher. After
 * every command or property change that should reach the screen, the tests call
 * Dispatcher.UIThread.RunJobs before reading texts.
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

/// <summary>As telas das seções, abertas numa janela sem tela, com o stand-in do servidor.</summary>
public class TelasTestes(ServidorLocal servidor) : IClassFixture<ServidorLocal>
{
    /// <summary>
    /// Fixed 1300×850 size so the layout realizes the rows and controls that the tests look up.
    /// </summary>
    internal static Window Mostrar(Control tela)
    {
        var janela = new Window { Content = tela, Width = 1300, Height = 850 };
        janela.Show();
        // Runs the queued layout and binding work so the visual tree is populated when the window
        // is returned.
        Dispatcher.UIThread.RunJobs();
        return janela;
    }

    /// <summary>
    /// Collects only effectively visible TextBlocks, so hidden panels do not count, and turns a
    /// null Text into an empty string.
    /// </summary>
    static List<string> Textos(Visual raiz) =>
        raiz.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public async Task Tempo_mostra_a_tarefa_rodando_com_relogio_que_anda_e_lista_o_lancamento()
    {
        var (sessao, repo) = await servidor.EscritorioEspelhado();
        var tarefa = repo.CriarTarefa("Levantamento", repo.ListarColunas()[0].Id);
        var tempo = new TempoViewModel(repo, sessao);
        var janela = Mostrar(new TempoView { DataContext = tempo });

        tempo.TarefaEscolhida = tempo.OpcoesTarefa.Single(o => o.Id == tarefa);
        tempo.IniciarCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Levantamento", Textos(janela));
        // Finds the clock as the one visible text shaped like hh:mm:ss (length 8, colons at index
        // 2 and 5); Single fails if none or several match.
        string Relogio() => Textos(janela).Single(t => t.Length == 8 && t[2] == ':' && t[5] == ':');
        var antes = Relogio();
        // Waits a little over two seconds so at least one whole second passes, even if the timer
        // started partway through a second.
        await Task.Delay(2100);
        Dispatcher.UIThread.RunJobs();
        Assert.NotEqual(antes, Relogio());

        tempo.PararCommand.Execute(null);
        tempo.NovoLancamentoCommand.Execute(null);
        // Single works because only one task was created in this test.
        tempo.TarefaFormulario = tempo.OpcoesTarefa.Single();
        tempo.DiaFormulario = DateTime.Today;
        tempo.InicioFormulario = "13:00";
        tempo.FimFormulario = "14:15";
        tempo.SalvarCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // 13:00 to 14:15 is 75 minutes, which the list is expected to show as "1h 15min".
        Assert.Contains("1h 15min", Textos(janela));
        Assert.Contains("13:00 – 14:15", Textos(janela));
        janela.Close();
    }

    [AvaloniaFact]
    public void Tempo_filtro_escolhido_fica_na_caixa()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        repo.CriarProjeto("Casa Azul");
        var tempo = new TempoViewModel(repo);
        var janela = Mostrar(new TempoView { DataContext = tempo });
        // Picks the combo box by its ItemsSource instance, not by position, since the view has
        // more than one ComboBox.
        var caixa = janela.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == tempo.OpcoesFiltro);
        // At first the box shows only the all-projects option as its text.
        Assert.Equal(new[] { "Todos os projetos" }, Textos(caixa));

        // The dropdown has to be open and laid out before GetRealizedContainers returns the items
        // to click.
        caixa.IsDropDownOpen = true;
        Dispatcher.UIThread.RunJobs();
        Clicar(janela, caixa.GetRealizedContainers().OfType<ComboBoxItem>().Single(i => i.DataContext is OpcaoTempo { Nome: "Casa Azul" }));
        Assert.Equal("Casa Azul", tempo.FiltroEscolhido?.Nome);
        Assert.Equal(new[] { "Casa Azul" }, Textos(caixa));
        // Adding a project and reloading rebuilds the options, and the chosen filter must still be
        // the one shown.
        repo.CriarProjeto("Loja");
        tempo.Carregar();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { "Casa Azul" }, Textos(caixa));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Cronometro_iniciado_poe_a_pessoa_na_Revoada_na_hora()
    {
        var (sessao, repo) = await servidor.EscritorioEspelhado();
        repo.CriarTarefa("Planta baixa", repo.ListarColunas()[0].Id);
        var modelo = new MainViewModel(repo, sessao);
        // Before any timer starts, Revoada is empty.
        Assert.Empty(modelo.Revoada);

        var tempo = (TempoViewModel)modelo.Sections.Single(s => s.Title == "Tempo").Conteudo;
        tempo.Carregar();
        tempo.TarefaEscolhida = tempo.OpcoesTarefa.Single();
        tempo.IniciarCommand.Execute(null);

        // Starting the timer updates MainViewModel.Revoada at once, with no dispatcher flush, to
        // one entry made of a name and the task title.
        Assert.Equal(new[] { "Ana Ribeiro · Planta baixa" }, modelo.Revoada);
    }

    /// <summary>Clica com o botão esquerdo no meio do controle.</summary>
    internal static void Clicar(Window janela, Control alvo)
    {
        // TranslatePoint returns null when the control shares no visual root with the window, so
        // the target must already be inside it.
        var meio = alvo.TranslatePoint(new Point(alvo.Bounds.Width / 2, alvo.Bounds.Height / 2), janela)!.Value;
        janela.MouseDown(meio, MouseButton.Left);
        janela.MouseUp(meio, MouseButton.Left);
        // Flushes the dispatcher so the click's effects, such as opening the form, are visible to
        // the next assertion.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Returns the first linhaLista Border in visual order whose visible texts include the name.
    /// </summary>
    static Border Linha(Window janela, string nome) => janela.GetVisualDescendants().OfType<Border>()
        .First(b => b.Classes.Contains("linhaLista") && Textos(b).Contains(nome));

    [AvaloniaFact]
    public void Contatos_e_Equipe_listam_as_linhas_e_o_clique_abre_a_ficha()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        var ana = repo.CriarContato("Ana Souza");
        repo.CriarContato("Loja Azul");
        repo.CriarMembro("Bruno Costa");
        // This member is switched off and saved, so the team list should mark it as "Desligado".
        var desligada = repo.ObterMembro(repo.CriarMembro("Clara Dias"))!;
        desligada.Ativo = false;
        repo.SalvarMembro(desligada);

        var contatos = new ContatosViewModel(repo);
        var janela = Mostrar(new ContatosView { DataContext = contatos });
        Assert.Contains("Loja Azul", Textos(janela));
        Clicar(janela, Linha(janela, "Ana Souza"));
        Assert.Equal(ana, contatos.Editando?.Id);
        Assert.Contains(janela.GetVisualDescendants(), v => v is ContatoView);
        janela.Close();

        // The second argument is given an empty action because this test does not check it.
        var equipe = new EquipeViewModel(repo, () => { });
        janela = Mostrar(new EquipeView { DataContext = equipe });
        Assert.Contains("Desligado", Textos(janela));
        Clicar(janela, Linha(janela, "Bruno Costa"));
        Assert.Equal("Bruno Costa", equipe.Editando?.Nome);
        Assert.Contains(janela.GetVisualDescendants(), v => v is MembroView);
        janela.Close();
    }

    /// <summary>
    /// Plain Fact: only the view model and repository are used, with no window.
    /// </summary>
    [Fact]
    public void Ficha_do_contato_confere_o_documento_pelo_tipo_e_mascara_o_telefone()
    {
        var repo = new Repositorio(Ambiente.NovoEspelho());
        repo.CriarContato("Loja");
        var contato = new ContatoViewModel(repo.ListarContatos().Single(), repo);
        contato.DefinirTipoCommand.Execute("juridica");
        contato.Documento = "11222333000181";
        contato.ConfirmarDocumento();
        Assert.True(contato.DocumentoOk);
        // After confirmation, the 14 digits are shown with the punctuation for the legal-entity
        // type.
        Assert.Equal("11.222.333/0001-81", contato.Documento);

        contato.DefinirTipoCommand.Execute("fisica");
        contato.Documento = "529.982.247-24";
        contato.ConfirmarDocumento();
        Assert.False(contato.DocumentoOk);
        contato.Telefone = "31912345678";
        contato.ConfirmarTelefone();
        Assert.Equal("(31) 91234-5678", contato.Telefone);

        // The repository keeps digits only for both document and phone, while the view model shows
        // the masked form.
        var gravado = repo.ListarContatos().Single();
        Assert.Equal(("52998224724", "31912345678"), (gravado.Documento, gravado.Telefone));
    }

    [AvaloniaFact]
    public async Task Integrante_desligado_sai_da_lista_de_responsaveis_da_ficha_aberta()
    {
        var (sessao, repo) = await servidor.EscritorioEspelhado();
        repo.CriarTarefa("Planta", repo.ListarColunas()[0].Id);
        repo.CriarMembro("Bruno Costa");
        var modelo = new MainViewModel(repo, sessao);
        var tarefas = (TarefasViewModel)modelo.Sections.Single(s => s.Title == "Tarefas").Conteudo;
        var equipe = (EquipeViewModel)modelo.Sections.Single(s => s.Title == "Equipe").Conteudo;
        // Opens the single task so that its form, Edicao, holds the list of members it can be
        // assigned to.
        tarefas.AbrirTarefa(tarefas.Colunas.SelectMany(c => c.Tarefas).Single());
        Assert.Contains(tarefas.Edicao!.Membros, m => m.Nome == "Bruno Costa");

        equipe.Abrir(equipe.Membros.Single(m => m.Nome == "Bruno Costa"));
        equipe.Editando!.Ativo = false;
        // Going back from the member form after turning off Ativo is what should reach the already
        // open task form.
        equipe.VoltarCommand.Execute(null);

        // The deactivated member must leave that form's list without reopening the task, while the
        // other member stays.
        Assert.DoesNotContain(tarefas.Edicao!.Membros, m => m.Nome == "Bruno Costa");
        Assert.Contains(tarefas.Edicao.Membros, m => m.Nome == "Ana Ribeiro");
    }
}

/*
 * Tests templates through Repositorio, the JSON and CSV readers and writers in ModelosEmArquivo,
 * and ModelosViewModel with its Gantt. It also runs ModelosView headless. Each instance works on a
 * new mirror database, and Arquivo writes every input file to the test folder under a unique name.
 * ModeloDeTres builds the common starting point: three tasks in two stages with no dependencies.
 * The tests then chain, drag, rename, export or reload that template.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Verao.App.ViewModels;
using Verao.App.Views;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.Testes;

/// <summary>Os templates: arquivos JSON e CSV, a corrente de dependências, o cronograma e a tela.</summary>
public class ModelosTestes
{
    readonly Repositorio _repo = new(Ambiente.NovoEspelho());

    static string Arquivo(string extensao, string conteudo = "")
    {
        // The Guid in the name keeps tests from sharing a file.
        var caminho = Path.Combine(Ambiente.Pasta, $"modelo-{Guid.NewGuid():N}.{extensao}");
        File.WriteAllText(caminho, conteudo);
        return caminho;
    }

    Guid ModeloDeTres()
    {
        var modelo = _repo.CriarModelo("Reforma", "loja pequena");
        // Order matters: Medição comes first and Layout and Detalhes share the Projeto stage, so
        // tests can index tasks by position.
        foreach (var (titulo, etapa) in new[] { ("Medição", "Levantamento"), ("Layout", "Projeto"), ("Detalhes", "Projeto") })
            _repo.CriarTarefaDoModelo(modelo, titulo, etapa);
        return modelo;
    }

    [Fact]
    public void Json_exportado_e_importado_de_volta_traz_o_mesmo_template()
    {
        var modelo = ModeloDeTres();
        var tarefas = _repo.ListarTarefasDoModelo(modelo);
        tarefas[1].DependeDe = tarefas[0].Id;
        tarefas[1].DuracaoDias = 4;
        tarefas[1].FolgaDias = 2;
        tarefas[1].Prioridade = Prioridade.Alta;
        tarefas[1].Descricao = "planta e cortes";
        // Only the second task is edited: it depends on the first and gets duration 4, slack 2,
        // high priority and a description.
        _repo.SalvarTarefaDoModelo(tarefas[1]);
        _repo.AdicionarItemDoModelo(tarefas[0].Id, "trena");
        _repo.AdicionarItemDoModelo(tarefas[0].Id, "fotos");
        var caminho = Arquivo("json");

        ModelosEmArquivo.ExportarJson(_repo, modelo, caminho);
        // A null name keeps the template name stored in the file. The last assertion shows that a
        // given name overrides it.
        var copia = ModelosEmArquivo.ImportarJson(_repo, caminho, null);

        Assert.Equal(("Reforma", "loja pequena"), (_repo.ObterModelo(copia)!.Nome, _repo.ObterModelo(copia)!.Descricao));
        var lidas = _repo.ListarTarefasDoModelo(copia);
        Assert.Equal(tarefas.Select(t => (t.Titulo, t.Etapa, t.DuracaoDias, t.FolgaDias, t.Prioridade, t.Descricao)),
                     lidas.Select(t => (t.Titulo, t.Etapa, t.DuracaoDias, t.FolgaDias, t.Prioridade, t.Descricao)));
        // The dependency points to the new copy of the first task, not to the exported id.
        Assert.Equal(new Guid?[] { null, lidas[0].Id, null }, lidas.Select(t => t.DependeDe));
        Assert.Equal(new[] { "trena", "fotos" }, _repo.ListarItensDoModelo(lidas[0].Id).Select(i => i.Texto));
        Assert.Equal("Outro nome", _repo.ObterModelo(ModelosEmArquivo.ImportarJson(_repo, caminho, "Outro nome"))!.Nome);
    }

    [Fact]
    public void Csv_faz_as_tarefas_na_ordem_do_arquivo_com_os_itens()
    {
        // Semicolon rows: the two Medição rows add two items to one task, and the empty item gives
        // Layout none. Levantamento appearing again later starts a new task, Visita, kept in file
        // order.
        var caminho = Arquivo("csv", "etapa;tarefa;item\nLevantamento;Medição;trena\nLevantamento;Medição;fotos\n" +
                                     "Projeto;Layout;\nLevantamento;Visita;endereço\n");

        var modelo = ModelosEmArquivo.ImportarCsv(_repo, caminho, null);

        // With no name given, the template takes the file name without its extension.
        Assert.Equal(Path.GetFileNameWithoutExtension(caminho), _repo.ObterModelo(modelo)!.Nome);
        var tarefas = _repo.ListarTarefasDoModelo(modelo);
        Assert.Equal(new[] { ("Levantamento", "Medição"), ("Projeto", "Layout"), ("Levantamento", "Visita") },
                     tarefas.Select(t => (t.Etapa, t.Titulo)));
        Assert.Equal(new[] { 2, 0, 1 }, tarefas.Select(t => _repo.ListarItensDoModelo(t.Id).Count));
        // Comma-separated input with the same header also imports, giving two tasks.
        Assert.Equal(2, _repo.ListarTarefasDoModelo(ModelosEmArquivo.ImportarCsv(_repo, Arquivo("csv", "etapa,tarefa,item\nA,B,c\nA,C,\n"), "Vírgulas")).Count);
    }

    [Fact]
    public void Arquivo_ilegivel_falha_com_mensagem()
    {
        // Unreadable input throws InvalidDataException that names the format, and the CSV message
        // quotes the expected header. No template is left behind.
        var json = Assert.Throws<InvalidDataException>(() => ModelosEmArquivo.ImportarJson(_repo, Arquivo("json", "{ isto não é json"), null));
        Assert.Contains("JSON", json.Message);
        var csv = Assert.Throws<InvalidDataException>(() => ModelosEmArquivo.ImportarCsv(_repo, Arquivo("csv", "nome,valor\n1,2\n"), null));
        Assert.Contains("etapa;tarefa;item", csv.Message);
        Assert.Empty(_repo.ListarModelos());
    }

    [Fact]
    public void Encadear_liga_na_ordem_da_lista_e_soltar_desliga()
    {
        var modelo = ModeloDeTres();
        var modelos = new ModelosViewModel(_repo);
        modelos.Abrir(modelo);

        // Chaining links each task to the one before it in list order, and the first has no
        // predecessor.
        modelos.EncadearEmFilaCommand.Execute(null);
        var tarefas = _repo.ListarTarefasDoModelo(modelo);
        Assert.Equal(new Guid?[] { null, tarefas[0].Id, tarefas[1].Id }, tarefas.Select(t => t.DependeDe));
        // The row shows its predecessor's title.
        Assert.Equal("Medição", modelos.Tarefas[1].NomeDoAnterior);

        // Releasing the chain clears every dependency.
        modelos.SoltarCorrenteCommand.Execute(null);
        Assert.All(_repo.ListarTarefasDoModelo(modelo), t => Assert.Null(t.DependeDe));
    }

    [Fact]
    public void No_cronograma_do_template_mover_vira_folga_e_esticar_vira_duracao()
    {
        var modelo = ModeloDeTres();
        var modelos = new ModelosViewModel(_repo);
        modelos.Abrir(modelo);
        var gantt = modelos.Gantt;
        var medicao = gantt.Barras.Single(b => b.Titulo == "Medição");
        var calendario = gantt.Calendario;

        // Fim counts the start as day one, so the fourth working day is three working days after
        // the reference. Moving there stores 3 days of slack.
        var tresDiasUteisDepois = calendario.Fim(gantt.Referencia, 4);
        gantt.MoverPara(medicao.Id, tresDiasUteisDepois);
        Assert.Equal(3, _repo.ListarTarefasDoModelo(modelo).Single(t => t.Titulo == "Medição").FolgaDias);

        var layout = gantt.Barras.Single(b => b.Titulo == "Layout");
        // Resizing to the fifth working day from the start stores duration 5, and the bar's end
        // follows.
        gantt.RedimensionarAte(layout.Id, calendario.Fim(layout.Inicio, 5));
        Assert.Equal(5, _repo.ListarTarefasDoModelo(modelo).Single(t => t.Titulo == "Layout").DuracaoDias);
        Assert.Equal(calendario.Fim(layout.Inicio, 5), gantt.Barras.Single(b => b.Titulo == "Layout").Fim);
    }

    [AvaloniaFact]
    public void Tela_lista_os_templates_e_abre_um_em_lista_e_em_cronograma()
    {
        var modelo = ModeloDeTres();
        _repo.CriarModelo("Vazio");
        var modelos = new ModelosViewModel(_repo);
        var janela = TelasTestes.Mostrar(new ModelosView { DataContext = modelos });
        // Only visible texts count, since hidden parts of the view remain in the visual tree.
        List<string?> Textos() => janela.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        List<string?> Caixas() => janela.GetVisualDescendants().OfType<TextBox>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Reforma", Textos());
        Assert.Contains("Vazio", Textos());
        // The summary line counts stages, tasks and checklist items of the template.
        Assert.Contains("2 etapas · 3 tarefas · 0 itens de checklist", Textos());

        modelos.Abrir(modelo);
        Dispatcher.UIThread.RunJobs();
        // The list view shows task titles and stage names in editable boxes.
        Assert.Contains("Layout", Caixas());
        Assert.Contains("Levantamento", Caixas());

        modelos.Visao = VisaoModelo.Cronograma;
        Dispatcher.UIThread.RunJobs();
        // In the timeline view the boxes are hidden and three bars show.
        Assert.DoesNotContain("Layout", Caixas());
        Assert.Equal(3, janela.GetVisualDescendants().OfType<Border>().Count(b => b.Classes.Contains("barra") && b.IsEffectivelyVisible));
        janela.Close();
    }

    [AvaloniaFact]
    public void Etapa_renomeada_com_Enter_grava_uma_vez_e_a_tela_segue_de_pe()
    {
        var modelo = ModeloDeTres();
        var modelos = new ModelosViewModel(_repo);
        var janela = TelasTestes.Mostrar(new ModelosView { DataContext = modelos });
        modelos.Abrir(modelo);
        Dispatcher.UIThread.RunJobs();

        var caixa = janela.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == "Projeto");
        caixa.Focus();
        caixa.Text = "Desenho";
        // Enter goes to the window while the box has focus, which commits the rename.
        janela.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        Dispatcher.UIThread.RunJobs();

        // The new stage name reaches every task of that stage, and the stage list still holds each
        // name once.
        Assert.Equal(new[] { "Levantamento", "Desenho", "Desenho" }, _repo.ListarTarefasDoModelo(modelo).Select(t => t.Etapa));
        Assert.Equal(new[] { "Levantamento", "Desenho" }, modelos.Etapas.Select(e => e.Titulo));
        janela.Close();
    }

    [AvaloniaFact]
    public void Sincronismo_nao_refaz_o_template_aberto_na_tela_mas_atualiza_as_outras_secoes()
    {
        var modelo = ModeloDeTres();
        var principal = new MainViewModel(_repo);
        // Sections are found by title, and Conteudo holds each section's view model.
        var secaoModelos = principal.Sections.Single(s => s.Title == "Templates");
        var modelos = (ModelosViewModel)secaoModelos.Conteudo;
        var quadro = (TarefasViewModel)principal.Sections.Single(s => s.Title == "Tarefas").Conteudo;
        principal.SelectedSection = secaoModelos;
        modelos.Abrir(modelo);
        var linha = modelos.Tarefas[0];

        // A reload while the template is on screen keeps the same row instance.
        principal.RecarregarTudo();
        Assert.Same(linha, modelos.Tarefas[0]);

        principal.SelectedSection = principal.Sections.Single(s => s.Conteudo == quadro);
        // Written straight through the repository, outside any view model.
        _repo.CriarTarefa("Vistoria", _repo.CriarColuna("A fazer")); // vinda de outro computador
        principal.RecarregarTudo();
        // Once the board is the selected section, the reload shows the new task in its only
        // column.
        Assert.Equal("Vistoria", quadro.Colunas.Single().Tarefas.Single().Titulo);
    }
}

/*
 * Tests the projects screen through ProjetosViewModel and ProjetosView. Each test builds its data
 * through a Repositorio over a fresh database from Ambiente.NovoEspelho, so tests share nothing.
 * The rendered tests then search the visual tree for styled cards, text blocks and text boxes. The
 * others drive the view model's commands and filters directly and read the results back from the
 * repository.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Verao.App.ViewModels;
using Verao.App.Views;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.Testes;

/// <summary>A tela de projetos: a grade de cartões, os filtros e o painel de edição.</summary>
public class ProjetosTestes
{
    /// <summary>
    /// Each test instance gets its own database, so data created in one test never shows up in
    /// another.
    /// </summary>
    readonly Banco _banco = Ambiente.NovoEspelho();
    readonly Repositorio _repo;

    public ProjetosTestes() => _repo = new Repositorio(_banco);

    [AvaloniaFact]
    public void Grade_mostra_um_cartao_por_projeto_e_o_clique_abre_o_painel()
    {
        var coluna = _repo.CriarColuna("A fazer");
        var id = _repo.CriarProjeto("Residência", "RVN", "Família Teixeira");
        var p = _repo.ObterProjeto(id)!;
        // A delivery date five days from today is what the card is expected to render as "entrega
        // em 5 dias".
        p.Entrega = DateOnly.FromDateTime(DateTime.Today.AddDays(5));
        p.Situacao = SituacaoProjeto.Pausado;
        _repo.SalvarProjeto(p);
        _repo.CriarTarefa("a", coluna, id);
        // Of the project's two tasks, only this one is moved with the true flag, which the card
        // counts as finished: 1 of 2 gives the "1/2" text and a progress value of 1 / 2 = 0.5.
        _repo.MoverTarefa(_repo.CriarTarefa("b", coluna, id), coluna, true);
        // A second project with no client or code makes the grid hold exactly two cards.
        _repo.CriarProjeto("Loja");

        var projetos = new ProjetosViewModel(_repo);
        var janela = TelasTestes.Mostrar(new ProjetosView { DataContext = projetos });

        // Cards are found by the "cartaoProjeto" style class, because other borders in the tree
        // carry no such class.
        var cartoes = janela.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("cartaoProjeto")).ToList();
        Assert.Equal(2, cartoes.Count);
        var cartao = cartoes.Single(c => c.DataContext is ProjetoCardViewModel { Nome: "Residência" });
        // Reads the joined inline text when the block is built from runs, and Text otherwise. Only
        // effectively visible blocks count, so hidden labels cannot satisfy the assertions.
        var textos = cartao.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Inlines?.Text ?? t.Text).ToList();
        Assert.Contains("RVN", textos);
        Assert.Contains("Família Teixeira", textos);
        Assert.Contains("Pausado", textos);
        Assert.Contains("1/2 tarefas concluídas", textos);
        Assert.Contains("entrega em 5 dias", textos);
        Assert.Equal(0.5, cartao.GetVisualDescendants().OfType<ProgressBar>().Single().Value);

        // Clicking the card is expected to open the edit panel for that project, with its name in
        // a visible text box.
        TelasTestes.Clicar(janela, cartao);
        Assert.Equal("Residência", projetos.Edicao?.Nome);
        Assert.Contains(janela.GetVisualDescendants().OfType<TextBox>(), t => t.IsEffectivelyVisible && t.Text == "Residência");
        janela.Close();
    }

    [Fact]
    public void Projeto_novo_abre_o_painel_e_o_cliente_digitado_se_liga_ao_contato()
    {
        var contato = _repo.CriarContato("Ótica Horizonte");
        var avisos = 0;
        // The second argument is a callback counted in avisos; the test only requires that saving
        // the client calls it at least once.
        var projetos = new ProjetosViewModel(_repo, () => avisos++);

        projetos.NovoProjetoCommand.Execute(null);
        var edicao = Assert.IsType<EdicaoProjetoViewModel>(projetos.Edicao);
        // Typed in lower case, the client still matches the existing contact. After confirmation
        // the project stores the contact's id and the field takes the contact's own spelling.
        edicao.Cliente = "ótica horizonte";
        edicao.ConfirmarCliente();

        Assert.Equal(contato, _repo.ObterProjeto(edicao.Id)!.ContatoId);
        Assert.Equal("Ótica Horizonte", edicao.Cliente);
        Assert.True(avisos > 0);
    }

    [Fact]
    public void Arquivado_so_aparece_com_o_filtro_ligado()
    {
        var id = _repo.CriarProjeto("Antigo");
        var p = _repo.ObterProjeto(id)!;
        p.Situacao = SituacaoProjeto.Arquivado;
        _repo.SalvarProjeto(p);
        _repo.CriarProjeto("Atual");
        var projetos = new ProjetosViewModel(_repo);
        // With the default filters only active projects are listed. Turning on archived shows
        // both, and then turning off active leaves only the archived one.
        Assert.Equal(new[] { "Atual" }, projetos.Projetos.Select(c => c.Nome));

        projetos.MostrarArquivados = true;
        Assert.Equal(2, projetos.Projetos.Count);
        projetos.MostrarAtivos = false;
        Assert.Equal(new[] { "Antigo" }, projetos.Projetos.Select(c => c.Nome));
    }

    [Fact]
    public void Aplicar_o_template_cria_as_tarefas_no_projeto()
    {
        _repo.CriarColuna("A fazer");
        var modelo = _repo.CriarModelo("Reforma");
        _repo.AdicionarItemDoModelo(_repo.CriarTarefaDoModelo(modelo, "Medição"), "trena");
        _repo.CriarTarefaDoModelo(modelo, "Layout");
        var projetos = new ProjetosViewModel(_repo);
        projetos.NovoProjetoCommand.Execute(null);
        var edicao = projetos.Edicao!;

        // Exactly one template exists, so Single picks it.
        edicao.ModeloEscolhido = edicao.Modelos.Single();
        edicao.AplicarModelo();

        // Order() sorts the titles, so the check does not depend on the order in which the
        // template creates its tasks.
        Assert.Equal(new[] { "Layout", "Medição" },
            _repo.ListarTarefasParaCronograma().Where(t => t.ProjetoId == edicao.Id).Select(t => t.Titulo).Order());
        Assert.StartsWith("2 tarefas e 1 item de checklist", edicao.RecadoModelo);
        // The card in the grid is expected to reflect the two new tasks without a manual reload.
        Assert.Equal(2, projetos.Projetos.Single().TotalTarefas);
    }
}

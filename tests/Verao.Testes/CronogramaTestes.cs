/*
 * Drives CronogramaViewModel against a Repositorio on a fresh mirror database. The constructor
 * seeds one project with two tasks: Estudo depends on Levantamento, which lasts three days and
 * starts on a Monday of next month. It also adds a task in another project that must never appear.
 * Every test starts from Cronograma(), which filters to the seeded project and steps one month
 * ahead so the window shows that Monday. The tests then check bars and the dependency link, period
 * navigation, moving into slack, resizing into duration, toggling days off and closing the panel
 * on delete.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Verao.App.ViewModels;
using Verao.App.Views;
using Verao.Data;

namespace Verao.Testes;

/// <summary>O cronograma de um projeto: janela, navegação, arraste e dias sem trabalho.</summary>
public class CronogramaTestes
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own mirror database.
    /// </summary>
    readonly Repositorio _repo = new(Ambiente.NovoEspelho());
    readonly Guid _projeto, _a, _b;
    // Uma segunda-feira do mês que vem, para as contas não dependerem do dia de hoje.
    readonly DateOnly _segunda;

    public CronogramaTestes()
    {
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        // First day of next month, then moved forward to its first Monday, so the plan is never in
        // the past and never starts on a weekend.
        _segunda = new DateOnly(hoje.Year, hoje.Month, 1).AddMonths(1);
        while (_segunda.DayOfWeek != DayOfWeek.Monday) _segunda = _segunda.AddDays(1);
        var coluna = _repo.CriarColuna("A fazer");
        _projeto = _repo.CriarProjeto("Obra", "OB");
        _a = _repo.CriarTarefa("Levantamento", coluna, _projeto);
        _b = _repo.CriarTarefa("Estudo", coluna, _projeto);
        // Levantamento starts on the Monday with a duration of 3, so it ends on Wednesday. The
        // move test below relies on that.
        _repo.AtualizarPlano(_a, _segunda, 3, 0);
        // Dependency and duration are set on the loaded task and saved. Estudo therefore has no
        // start of its own and follows Levantamento.
        var b = _repo.ObterTarefa(_b)!;
        b.DependeDe = _a;
        b.DuracaoDias = 2;
        _repo.SalvarTarefa(b);
        // Task in a second project, present only to show that the project filter leaves it out.
        _repo.CriarTarefa("De outra obra", coluna, _repo.CriarProjeto("Outra"));
    }

    CronogramaViewModel Cronograma()
    {
        var c = new CronogramaViewModel(_repo);
        // Single throws unless the seeded project appears exactly once among the filter options.
        c.ProjetoFiltrado = c.FiltroProjetos.Single(p => p.Id == _projeto);
        c.AvancarCommand.Execute(null); // o mês da segunda-feira
        return c;
    }

    BarraViewModel Barra(CronogramaViewModel c, Guid id) => c.Barras.Single(b => b.Id == id);

    [AvaloniaFact]
    public void CronogramaView_mostra_uma_barra_por_tarefa_do_projeto_e_a_ligacao()
    {
        var c = Cronograma();
        // Hosts the view in a headless window so its visual tree can be inspected.
        var janela = TelasTestes.Mostrar(new CronogramaView { DataContext = c });

        // Bars are found by the "barra" style class on Border. There are two because the other
        // project's task is filtered out.
        var barras = janela.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("barra")).ToList();
        Assert.Equal(2, barras.Count);
        Assert.Contains(barras, b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Estudo"));
        // Exactly one Path with class "ligacao" draws the link from Levantamento to Estudo.
        Assert.Single(janela.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>(), p => p.Classes.Contains("ligacao"));

        c.AbrirTarefa(_b);
        // RunJobs flushes queued dispatcher work so the edit panel's visibility is up to date
        // before the assertion.
        Dispatcher.UIThread.RunJobs();
        Assert.True(janela.GetVisualDescendants().OfType<EdicaoTarefaView>().Single().IsEffectivelyVisible);
        janela.Close();
    }

    [Fact]
    public void Escala_e_navegacao_mudam_a_janela_e_o_texto()
    {
        var c = Cronograma();
        var pt = new CultureInfo("pt-BR");
        // The label is the project name plus the month in Portuguese. It is built with pt-BR so
        // the machine culture does not matter.
        Assert.Equal($"Obra · {_segunda.ToString("MMMM 'de' yyyy", pt)}", c.PeriodoTexto);

        c.AvancarCommand.Execute(null);
        Assert.Equal($"Obra · {_segunda.AddMonths(1).ToString("MMMM 'de' yyyy", pt)}", c.PeriodoTexto);
        // The following month is empty because both tasks finish in the Monday's week.
        Assert.Empty(c.Barras);
        c.RecuarCommand.Execute(null);
        Assert.Equal(2, c.Barras.Count);

        c.DefinirPeriodoCommand.Execute("semana");
        // The week scale always shows seven days.
        Assert.Equal(7, c.Dias.Count);
        Assert.True(c.EhSemana);
        c.DefinirPeriodoCommand.Execute("ano");
        // The year label shows the current year.
        Assert.Equal($"Obra · {DateTime.Today.Year}", c.PeriodoTexto);
        c.DefinirPeriodoCommand.Execute("projeto");
        // The project scale fits the window to the project's tasks and disables navigation. It
        // runs from the Monday to Friday, because Estudo takes Thursday and Friday after
        // Levantamento ends on Wednesday.
        Assert.False(c.PodeAndar);
        Assert.Equal(_segunda, c.Dias[0].Data);
        Assert.Equal(_segunda.AddDays(4), c.Dias[^1].Data);
    }

    [Fact]
    public void Mover_a_dependente_vira_folga_e_nunca_antes_do_fim_da_anterior()
    {
        var c = Cronograma();
        // A anterior termina na quarta; largar a dependente na sexta dá um dia de folga.
        c.MoverPara(_b, _segunda.AddDays(4));
        // Levantamento ends on Wednesday, so Thursday is the earliest start. Dropping Estudo on
        // Friday stores one day of slack.
        Assert.Equal(1, _repo.ObterTarefa(_b)!.FolgaDias);
        Assert.Equal(_segunda.AddDays(4), Barra(c, _b).Inicio);

        c.MoverPara(_b, _segunda);
        Assert.Equal(0, _repo.ObterTarefa(_b)!.FolgaDias);
        // Dropping before Thursday clamps the slack to zero, and the bar stays on Thursday.
        Assert.Equal(_segunda.AddDays(3), Barra(c, _b).Inicio);
    }

    [Fact]
    public void Redimensionar_conta_dias_uteis_e_a_folga_marcada_alonga_a_barra()
    {
        var c = Cronograma();
        // Até a segunda seguinte: seis dias úteis (o fim de semana não conta).
        c.RedimensionarAte(_a, _segunda.AddDays(7));
        // Monday through Monday of the next week holds five working days plus one, which gives
        // six.
        Assert.Equal(6, _repo.ObterTarefa(_a)!.DuracaoDias);

        // Back to three days, ending Wednesday. Marking Tuesday off then pushes the end one day
        // later.
        c.RedimensionarAte(_a, _segunda.AddDays(2));
        var fim = Barra(c, _a).Fim;
        c.AlternarDiaSemTrabalho(c.Dias.Single(d => d.Data == _segunda.AddDays(1)));
        Assert.Equal(fim.AddDays(1), Barra(c, _a).Fim);
        Assert.True(c.Dias.Single(d => d.Data == _segunda.AddDays(1)).EhFolgaMarcada);

        c.AlternarDiaSemTrabalho(c.Dias.Single(d => d.Data == _segunda.AddDays(1)));
        Assert.Equal(fim, Barra(c, _a).Fim);
        // Toggling the same day twice leaves no stored day off.
        Assert.Empty(_repo.ListarDiasSemTrabalho());
    }

    [Fact]
    public void Excluir_a_tarefa_aberta_fecha_o_painel()
    {
        var c = Cronograma();
        c.AbrirTarefa(_a);
        Assert.True(c.PainelAberto);

        // Deleting the task shown in the panel also closes the panel, removes the row and drops
        // its bar.
        c.ExcluirTarefa(_a);

        Assert.False(c.PainelAberto);
        Assert.Null(_repo.ObterTarefa(_a));
        Assert.DoesNotContain(c.Barras, b => b.Id == _a);
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Verao.App.ViewModels;
using Verao.App.Views;

namespace Verao.Testes;

/// <summary>As telas das seções, abertas numa janela sem tela, com o stand-in do servidor.</summary>
public class TelasTestes(ServidorLocal servidor) : IClassFixture<ServidorLocal>
{
    static Window Mostrar(Control tela)
    {
        var janela = new Window { Content = tela, Width = 1300, Height = 850 };
        janela.Show();
        Dispatcher.UIThread.RunJobs();
        return janela;
    }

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
        string Relogio() => Textos(janela).Single(t => t.Length == 8 && t[2] == ':' && t[5] == ':');
        var antes = Relogio();
        await Task.Delay(2100);
        Dispatcher.UIThread.RunJobs();
        Assert.NotEqual(antes, Relogio());

        tempo.PararCommand.Execute(null);
        tempo.NovoLancamentoCommand.Execute(null);
        tempo.TarefaFormulario = tempo.OpcoesTarefa.Single();
        tempo.DiaFormulario = DateTime.Today;
        tempo.InicioFormulario = "13:00";
        tempo.FimFormulario = "14:15";
        tempo.SalvarCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("1h 15min", Textos(janela));
        Assert.Contains("13:00 – 14:15", Textos(janela));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Cronometro_iniciado_poe_a_pessoa_na_Revoada_na_hora()
    {
        var (sessao, repo) = await servidor.EscritorioEspelhado();
        repo.CriarTarefa("Planta baixa", repo.ListarColunas()[0].Id);
        var modelo = new MainViewModel(repo, sessao);
        Assert.Empty(modelo.Revoada);

        var tempo = (TempoViewModel)modelo.Sections.Single(s => s.Title == "Tempo").Conteudo;
        tempo.Carregar();
        tempo.TarefaEscolhida = tempo.OpcoesTarefa.Single();
        tempo.IniciarCommand.Execute(null);

        Assert.Equal(new[] { "Ana Ribeiro · Planta baixa" }, modelo.Revoada);
    }
}

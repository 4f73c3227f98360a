using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Verao.App.Tema;
using Verao.App.ViewModels;
using Verao.App.Views;
using Verao.Data.Servidor;

namespace Verao.App;

public class App : Application
{
    Abertura? _abertura;
    bool _preparando;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Luz.Comecar();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Janelas entram e saem (a do escritório troca de lugar), então o programa não pode acabar sozinho.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _abertura = new Abertura();
            // The handler reads the field at exit, so it disposes whichever Abertura is current,
            // including one created by Reiniciar.
            desktop.Exit += (_, _) => _abertura?.Dispose();

            // Antes do menu: a conta vem primeiro (Nuvem, decisão D4). Fechar esta janela sem entrar de vez encerra o programa.
            var entrada = new EntradaViewModel(_abertura.Sessao);
            var janela = new JanelaEntrada { DataContext = entrada };
            entrada.Concluiu += () => AbrirAplicativoAsync(desktop, janela);
            janela.Show();

            // Com a conta já guardada, a entrada se fecha sozinha e o menu abre.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // On false nothing happens here and the entry window stays open for the user.
                if (await entrada.TentarEntrarSozinhoAsync()) await AbrirAplicativoAsync(desktop, janela);
            });

            janela.Closed += (_, _) =>
            {
                if (desktop.MainWindow is null) desktop.Shutdown(); // a porta de saída; com o aplicativo aberto, ele continua rodando
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Conta trocada: encerra o aplicativo aberto e recomeça com a entrada vazia (Nuvem, decisão D4 revisada).
    void Reiniciar(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var anterior = desktop.MainWindow;
        // Restore explicit shutdown and clear MainWindow first, so closing the old window below
        // neither ends the program nor counts as an open menu for the new entry window.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.MainWindow = null;
        _abertura?.Dispose();

        _abertura = new Abertura();
        var entrada = new EntradaViewModel(_abertura.Sessao);
        var janela = new JanelaEntrada { DataContext = entrada };
        entrada.Concluiu += () => AbrirAplicativoAsync(desktop, janela);
        janela.Closed += (_, _) =>
        {
            if (desktop.MainWindow is null) desktop.Shutdown();
        };
        janela.Show();
        anterior?.Close();
    }

    // "3 projetos, 14 tarefas": emenda e plural dependem de um e de mais de um.
    static string Contar(int quantos, string singular, string plural) => $"{quantos} {(quantos == 1 ? singular : plural)}";

    // Por último, para quem entrou a conta do escritório encontrar o arquivo pronto (Nuvem D7).
    async Task AbrirAplicativoAsync(IClassicDesktopStyleApplicationLifetime desktop, JanelaEntrada entrada)
    {
        // Both Concluiu and the automatic entry reach this method; while one is preparing the office,
        // or once MainWindow is set, later calls do nothing.
        if (_abertura is null || desktop.MainWindow is not null) return; // já aberto: trocar de conta não abre de novo
        if (_preparando) return;
        _preparando = true;

        try { await _abertura.PrepararEscritorioAsync(); }
        finally { _preparando = false; }
        var modelo = new MainViewModel(_abertura.Repositorio, _abertura.Sessao, aoSair: () => Reiniciar(desktop));
        var janela = new MainWindow { DataContext = modelo };

        // O ciclo do espelho corre num segundo plano; o recado volta pelo despachador para não mexer na tela fora de hora.
        _abertura.Sincronizou += (r, queixa) => Dispatcher.UIThread.Post(() =>
        {
            modelo.RecadoSincronismo = queixa ?? "";
            // Reload only when the sync changed something and nobody is editing, so an edit in
            // progress is not overwritten.
            if (r.MudouAlgo && !modelo.AlguemEditando) modelo.RecarregarTudo();
        });
        _abertura.Conexao += (ligado, pendentes) => Dispatcher.UIThread.Post(() => modelo.MostrarConexao(ligado, pendentes));

        _abertura.ComecarCiclo();
        // A atualização para do programa para baixar, então só procura agora que o menu já abriu (e sem aguardar).
        _ = Atualizador.ProcurarAsync();

        // MainWindow is set before the entry window closes, so that window's Closed handler sees
        // it and does not shut down.
        desktop.MainWindow = janela;
        // From here on, closing the menu window ends the program.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Ao fechar a janela do aplicativo, o espelho tenta um último trecho.
        janela.Closing += (_, _) => _abertura.DespedirAsync();
        janela.Show();
        entrada.Close();

        if (_abertura.Importado is { } resumo)
        {
            // O cadastro antigo deste computador foi trazido para o escritório: avisa o que veio.
            await AvisoDialog.Informar(janela, "Seus dados vieram junto",
                "Encontrei o cadastro que você já tinha neste computador e trouxe para o escritório: " +
                $"{Contar(resumo.Projetos, "projeto", "projetos")}, {Contar(resumo.Tarefas, "tarefa", "tarefas")}, " +
                $"{Contar(resumo.Contatos, "contato", "contatos")}, {Contar(resumo.Membros, "integrante", "integrantes")}. " +
                "O arquivo antigo continua no lugar, intacto.");
        }
    }
}

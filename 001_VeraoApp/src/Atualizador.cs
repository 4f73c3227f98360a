using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace Verao.App;

public static class Atualizador
{
    public const string Endereco = "https://atualizacoes.example/";

    // Deve ser a primeira coisa do programa: quando o atualizador reabre o aplicativo, esta chamada resolve o evento na hora e sai.
    public static void Preparar() => VelopackApp.Build().Run();

    // Procura e baixa a nova versão; sem rede ou fora do instalado, segue como estava.
    public static async Task ProcurarAsync()
    {
        try
        {
            // The manager is built inside the try, so a bad source also fails quietly.
            var gerente = new UpdateManager(new SimpleWebSource(Endereco));
            if (!gerente.IsInstalled) return; // Visual Studio ou pasta copiada à mão: nada a atualizar

            var nova = await gerente.CheckForUpdatesAsync();
            if (nova is null) return;

            // This only downloads; nothing here applies the update or restarts.
            await gerente.DownloadUpdatesAsync(nova);
        }
        catch
        {
            // Atualização é cortesia: falhar não pode impedir ninguém de trabalhar hoje.
        }
    }
}

using System.Text.Json;

namespace Verao.Data.Servidor;

/// <summary>
/// Endereço e chave pública do servidor do escritório.
/// </summary>
/// <remarks>
/// O arquivo de fora, <c>servidor.json</c>, prevalece quando existe; sem ele vale o
/// que está embutido em <see cref="Padrao"/>.
/// </remarks>
public sealed class ConfigServidor
{
    private const string Arquivo = "servidor.json";

    /// <summary>
    /// Servidor usado quando não há <c>servidor.json</c> válido na pasta do programa.
    /// </summary>
    public static readonly ConfigServidor Padrao = new()
    {
        Url = "https://servidor.example",
        ChavePublica = "SUA_CHAVE_PUBLICA_AQUI"
    };

    /// <summary>Endereço base, sem barra no final. Ex.: <c>http://192.168.0.10:8000</c>.</summary>
    public required string Url { get; init; }

    /// <summary>Chave pública do servidor.</summary>
    public required string ChavePublica { get; init; }

    public string UrlRest => Url.TrimEnd('/') + "/rest/v1";
    public string UrlAuth => Url.TrimEnd('/') + "/auth/v1";
    public string UrlTempoReal => Url.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://")
                                  + "/realtime/v1/websocket";

    /// <summary>
    /// Lê o <c>servidor.json</c> da mesma pasta do programa. Sem ele, ou se estiver
    /// incompleto ou malformado, usa <see cref="Padrao"/>.
    /// </summary>
    public static ConfigServidor Carregar()
    {
        // BaseDirectory is the program's folder, not the working directory, so the file is found
        // however the program is started.
        var caminho = Path.Combine(AppContext.BaseDirectory, Arquivo);
        if (File.Exists(caminho))
        {
            try
            {
                var json = File.ReadAllText(caminho);
                var cfg = JsonSerializer.Deserialize<ConfigServidor>(json);
                // A file that parses but leaves Url or ChavePublica blank is treated like a
                // missing file and falls back to Padrao.
                if (cfg != null && !string.IsNullOrWhiteSpace(cfg.Url) && !string.IsNullOrWhiteSpace(cfg.ChavePublica))
                    return cfg;
            }
            catch { /* arquivo malformado → cai no padrão abaixo */ }
        }
        return Padrao;
    }
}

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.Testes;

/// <summary>
/// O stand-in do servidor rodando dentro do processo dos testes, em 127.0.0.1, e o que ele
/// escreve no log (onde saem os códigos de recuperação).
/// </summary>
public sealed class ServidorLocal : IAsyncLifetime, ILoggerProvider
{
    WebApplication _app = null!;
    readonly List<string> _log = new();

    public ConfigServidor Config { get; private set; } = null!;

    public async ValueTask InitializeAsync()
    {
        _app = Verao.Servidor.ServidorDoEscritorio.Montar(new[] { "--urls", "http://127.0.0.1:0", "--chave", "chave-teste" });
        _app.Services.GetRequiredService<ILoggerFactory>().AddProvider(this);
        await _app.StartAsync();
        string url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Config = new ConfigServidor { Url = url, ChavePublica = "chave-teste" };
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>Uma sessão do programa contra este servidor, com a sua própria guarda.</summary>
    public Sessao NovaSessao(string? guarda = null) =>
        new(Config, new GuardaSessao(guarda ?? Path.Combine(Ambiente.Pasta, $"sessao-{Guid.NewGuid():N}.dat")));

    public static string NovoEmail() => $"{Guid.NewGuid():N}@escritorio.test";

    /// <summary>Uma conta dona de um escritório e outra que entrou nele por convite.</summary>
    public async Task<(Sessao Dona, Sessao Convidada)> EscritorioComDuasContas()
    {
        var dona = NovaSessao();
        await dona.CadastrarAsync(NovoEmail(), "segredo1");
        await dona.CriarEscritorioAsync("Escritório Verão", "Ana Ribeiro");
        var convidada = NovaSessao();
        string email = NovoEmail();
        await convidada.CadastrarAsync(email, "segredo2");
        await convidada.AceitarConviteAsync(await dona.CriarConviteAsync(email), "Bruno Costa");
        return (dona, convidada);
    }

    /// <summary>Uma conta dona de um escritório e o espelho dele já baixado, como a abertura prepara.</summary>
    public async Task<(Sessao Sessao, Repositorio Repo)> EscritorioEspelhado()
    {
        var sessao = NovaSessao();
        await sessao.CadastrarAsync(NovoEmail(), "segredo1");
        await sessao.CriarEscritorioAsync("Escritório Verão", "Ana Ribeiro");
        var banco = Ambiente.NovoEspelho();
        await new Espelho(banco, sessao).BaixarTudoAsync();
        return (sessao, new Repositorio(banco));
    }

    public string? UltimoLog(string contendo)
    {
        lock (_log) return _log.LastOrDefault(l => l.Contains(contendo));
    }

    ILogger ILoggerProvider.CreateLogger(string categoria) => new Anotador(this);
    void IDisposable.Dispose() { }

    sealed class Anotador(ServidorLocal dono) : ILogger
    {
        public IDisposable? BeginScope<T>(T estado) where T : notnull => null;
        public bool IsEnabled(LogLevel nivel) => true;
        public void Log<T>(LogLevel nivel, EventId id, T estado, Exception? erro, Func<T, Exception?, string> formatar)
        {
            lock (dono._log) dono._log.Add(formatar(estado, erro));
        }
    }
}

using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.App;

/// <summary>
/// Abertura fica no espelho local e atenta ao servidor para devolver mudanças.
/// </summary>
public sealed class Abertura : IDisposable
{
    public Abertura(TimeSpan? intervalo = null, string? arquivoEspelho = null)
    {
        _arquivoEspelho = arquivoEspelho;
        Sessao = new Verao.Data.Servidor.Sessao();

        // Five minutes when no interval is given.
        _intervalo = intervalo ?? TimeSpan.FromMinutes(5);
        _vez = new SemaphoreSlim(1, 1);
        _online = true;
    }

    private string? _arquivoEspelho;

    public Sessao Sessao { get; }
    public Repositorio Repositorio { get; private set; } = null!;
    public Espelho Espelho { get; private set; } = null!;

    /// <summary>O texto antigo trazido na primeira abertura, nulo quando não havia nada a importar.</summary>
    public ResumoImportacao? Importado { get; private set; }

    /// <summary>Prepara o espelho deste escritório, baixa o que falta, importa os dados antigos uma única vez e envia o que ficou pendente. Chame antes de escrever qualquer coisa.</summary>
    public async Task PrepararEscritorioAsync()
    {
        var empresaId = Sessao.EmpresaId ?? throw new InvalidOperationException("Não há escritório aberto.");
        var banco = _arquivoEspelho is null ? Verao.Data.Banco.DoEscritorio(empresaId) : new Verao.Data.Banco(_arquivoEspelho);

        // The schema must exist before the repository and the mirror touch the file.
        using (var conexao = banco.Abrir()) EsquemaEspelho.Criar(conexao);

        Repositorio = new Repositorio(banco);
        Espelho = new Espelho(banco, Sessao);
        // The download finishes before the import check runs, so PodeImportar sees the mirror
        // already filled from the server.
        await Espelho.BaixarTudoAsync();

        if (Importacao.PodeImportar(banco))
        {
            var resumo = Importacao.Importar(banco);
            if (!resumo.Vazio) Importado = resumo;
            // Sends the imported rows right away rather than waiting for the cycle.
            await Espelho.EnviarPendentesAsync();
        }
    }

    /// <summary>A escuta em tempo real, ligada ao começar o ciclo.</summary>
    public TempoReal? Escuta { get; private set; }

    public event Action<Espelho.Resultado, string?>? Sincronizou;
    public event Action<bool, int>? Conexao;

    // fora da rede o servidor não responde; em vez de esconder isso atrás de uma tela de erro, a abertura segue funcionando e só avisa que o link caiu depois desta carência
    private static readonly TimeSpan Carencia = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Going online takes effect at once; going offline is reported only after the grace period, so
    /// short drops never reach the user.
    /// </summary>
    private void Anunciar(bool online)
    {
        if (online)
        {
            // Coming back cancels any pending offline notice.
            _carencia?.Cancel();
            _carencia?.Dispose();
            _carencia = null;
            // Raises the event only on an actual change of state.
            if (_online) return;
            _online = true;
            Conexao?.Invoke(true, 0);
            return;
        }

        // One grace timer at a time, and none while already offline.
        if (!_online || _carencia is not null) return;

        var mine = new CancellationTokenSource();
        _carencia = mine;
        var ct = mine.Token;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(Carencia, ct); }
            catch (OperationCanceledException) { return; }
            // Checked again because cancellation can land right after the delay completes.
            if (ct.IsCancellationRequested) return;
            _online = false;
            Conexao?.Invoke(false, 0);
        }, ct);
    }

    /// <summary>Abre a escuta e o ciclo de fundo.</summary>
    public void ComecarCiclo()
    {
        // Does nothing before PrepararEscritorioAsync has set the mirror, or when the cycle is
        // already running.
        if (Espelho is null || _ciclo is not null) return;
        _ciclo = new CancellationTokenSource();
        var ct = _ciclo.Token;

        LigarEscuta(ct);
        VigiarOQueFoiFeitoAqui(ct);

        // ciclo de fundo: sincroniza a cada intervalo, ou a cada 20s enquanto estiver sem conexão
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // While offline, retries every 20 seconds instead of waiting the full interval.
                var espera = _online ? _intervalo : TimeSpan.FromSeconds(20);
                try { await Task.Delay(espera, ct); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) return;
                await SincronizarAsync(ct);
            }
        }, ct);
    }

    /// <summary>
    /// Confere a fila local a cada 400 ms e, havendo pendências, pede uma sincronização logo em seguida. Sem isto o que o próprio PC acabou de gravar leva
    /// o intervalo inteiro para chegar ao servidor.
    /// </summary>
    private void VigiarOQueFoiFeitoAqui(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromMilliseconds(400), ct); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;

                int pendentes = 0;
                try { pendentes = Espelho?.Pendentes() ?? 0; }
                catch { continue; }

                if (pendentes > 0) Adiar(ct, TimeSpan.FromMilliseconds(250));
            }
        }, ct);
    }

    private void LigarEscuta(CancellationToken ct)
    {
        Escuta = new TempoReal(ConfigServidor.Carregar(), Sessao);
        Escuta.Mudou += (_) => Adiar(ct, TimeSpan.FromMilliseconds(250));
        Escuta.Conexao += (ligado) =>
        {
            if (ligado)
            {
                // voltou a escutar: o que foi feito offline ainda não chegou no outro aparelho
                Adiar(ct, TimeSpan.FromMilliseconds(200));
                return;
            }
            Anunciar(false);
        };
        Escuta.Comecar();
    }

    private void Adiar(CancellationToken ct, TimeSpan? quanto = null)
    {
        // The request flag is raised before checking the timer, so a change that arrives while a
        // delayed sync is already scheduled is still covered by that sync.
        Interlocked.Exchange(ref _pedido, 1);

        // Only one delayed sync is pending at a time; further calls within the delay fold into it.
        if (Interlocked.Exchange(ref _agendado, 1) == 1) return;

        _ = Task.Run(async () =>
        {
            try { await Task.Delay(quanto ?? TimeSpan.FromMilliseconds(250), ct); }
            catch (OperationCanceledException) { Interlocked.Exchange(ref _agendado, 0); return; }
            Interlocked.Exchange(ref _agendado, 0);
            await SincronizarAsync(ct);
        }, ct);
    }

    private readonly TimeSpan _intervalo;
    private CancellationTokenSource? _ciclo;
    private readonly SemaphoreSlim _vez;
    private bool _online;
    private CancellationTokenSource? _carencia;
    private int _agendado;
    private int _pedido;

    private async Task SincronizarAsync(CancellationToken ct)
    {
        if (Espelho is null) return;

        // A caller that cannot take the gate leaves this flag set, so the round already running
        // does one more pass instead of dropping the request.
        Interlocked.Exchange(ref _pedido, 1);

        // Never waits: if a round is in progress, this call returns at once and relies on the flag
        // above.
        if (!await _vez.WaitAsync(0)) return;
        try
        {
            // Repeats while new requests arrived during the previous round; each pass clears the
            // flag first.
            while (Interlocked.Exchange(ref _pedido, 0) == 1 && !ct.IsCancellationRequested)
                await UmaVoltaAsync(ct);
        }
        finally
        {
            _vez.Release();
        }
    }

    private async Task UmaVoltaAsync(CancellationToken ct)
    {
        try
        {
            var r = await Espelho.AtualizarAsync(ct);
            var falhas = Espelho.Falhas.Count > 0 ? string.Join(" · ", Espelho.Falhas) : null;
            // A finished round counts as online even when some items failed; those failures go out
            // with the result.
            Anunciar(true);
            Sincronizou?.Invoke(r, falhas);
        }
        catch (OperationCanceledException) { }
        catch (ErroServidor ex) when (ex.SemConexao) { Anunciar(false); }
        catch (Exception ex) { Sincronizou?.Invoke(default, Recado(ex)); }
    }

    private static string Recado(Exception e) => e switch
    {
        ErroServidor u => u.Message,
        _ => "Não consegui sincronizar agora. Vou tentar de novo em instantes.",
    };

    /// <summary>No fechamento, manda o que ficou pendurado antes de sair.</summary>
    public async Task DespedirAsync()
    {
        _ciclo?.Cancel();
        Escuta?.Dispose();
        if (Espelho is null) return;
        // Without a connection the pending items stay in the local queue for the next opening.
        try { await Espelho.EnviarPendentesAsync(); }
        catch { /* saiu do ar, vai na próxima */ }
    }

    public void Dispose()
    {
        _ciclo?.Cancel();
        _ciclo?.Dispose();
        _ciclo = null;
        _carencia?.Cancel();
        _carencia?.Dispose();
        _carencia = null;
        Escuta?.Dispose();
        Escuta = null;
        // The gate is disposed only when no round holds it; a round still running ends on the
        // cancelled cycle and releases it itself.
        if (_vez.Wait(0)) _vez.Dispose();
        Sessao.Dispose();
    }
}

using System.Text.Json.Nodes;

namespace Verao.Data.Servidor
{
    // Trava de edição: enquanto uma pessoa edita uma linha, as outras a veem
    // travada — pra duas pessoas não editarem a mesma linha ao mesmo tempo.
    // São as funções do servidor `travar` e `soltar`.
    public sealed class Tranca : IDisposable
    {
        // Renova de tempos em tempos, pra trava de quem está com a tarefa aberta
        // nunca cair de repente.
        private static readonly TimeSpan Renovacao = TimeSpan.FromSeconds(30);

        private Sessao _sessao;
        private CancellationTokenSource? _renovando;

        public Tranca(Sessao sessao) { _sessao = sessao; }

        // O que esta máquina tem travado agora — nunca é mais de um desses ao mesmo tempo.
        public (string Tabela, Guid Linha)? Minha { get; private set; }

        // null se travou (ou se o servidor falhou); o nome de quem tem a linha, se
        // não teve jeito.
        public async Task<string?> PegarAsync(string tabela, Guid linha, CancellationToken ct = default)
        {
            // Any lock this machine already holds is released first, so there is never more than
            // one.
            await SoltarAsync(ct);
            string guardador;
            try { guardador = await _sessao.RpcAsync<string>("travar",
                new { p_tabela = tabela, p_linha_id = linha }, ct); }
            catch (ErroServidor) { return null; }
            // An empty string means the lock was granted. Any other text is the name of the person
            // holding the row.
            if (guardador.Length > 0) return guardador;
            Minha = (tabela, linha);
            Renovar();
            return null;
        }

        public async Task SoltarAsync(CancellationToken ct = default)
        {
            if (Minha is not var (tabela, linha)) return;
            // Minha is cleared before the server call, so the renewal loop stops even if the
            // release fails or hangs.
            Minha = null;
            Parar();
            try { await _sessao.RpcAsync<object?>("soltar",
                new { p_tabela = tabela, p_linha_id = linha }, ct); }
            catch (ErroServidor) { }
        }

        // Renova a trava enquanto ela for desta máquina.
        private void Renovar()
        {
            Parar();
            _renovando = new CancellationTokenSource();
            var ct = _renovando.Token;
            Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // The table and row are captured once. A later PegarAsync cancels this loop
                    // and starts a new one.
                    if (Minha is not var (tabela, linha)) return;
                    try { await Task.Delay(Renovacao, ct); }
                    catch (OperationCanceledException) { return; }
                    // This checks again after the wait, because SoltarAsync may have run in the
                    // meantime. Otherwise it could renew a lock that was just released.
                    if (ct.IsCancellationRequested || Minha is null) return;
                    try { await _sessao.RpcAsync<string>("travar",
                        new { p_tabela = tabela, p_linha_id = linha }, ct); }
                    catch { }
                }
            }, ct);
        }

        private void Parar()
        {
            _renovando?.Cancel();
            _renovando?.Dispose();
            _renovando = null;
        }

        // De quem são as travas de agora, tirando as da própria pessoa.
        public async Task<Dictionary<(string Tabela, Guid Linha), string>> LerTodasAsync(
            CancellationToken ct = default)
        {
            var mapa = new Dictionary<(string, Guid), string>();
            try
            {
                var linhas = await _sessao.ObterAsync<JsonArray>(
                    "/bloqueio?select=tabela,linha_id,nome,usuario_id", ct);
                // Pula as travas do próprio usuário.
                var eu = _sessao.Usuario?.Id;
                foreach (var o in linhas?.OfType<JsonObject>() ?? [])
                {
                    var tabela = o["tabela"]?.GetValue<string>();
                    var texto = o["linha_id"]?.GetValue<string>();
                    var dono = o["usuario_id"]?.GetValue<string>();
                    if (tabela != null && texto != null && Guid.TryParse(texto, out var linha)
                        && !(eu != null && Guid.TryParse(dono, out var quem) && quem == eu))
                        mapa[(tabela, linha)] = o["nome"]?.GetValue<string>() ?? "outra pessoa";
                }
            }
            catch (ErroServidor) { }
            return mapa;
        }

        public void Dispose()
        {
            Parar();
            if (Minha is var (tabela, linha))
            {
                Minha = null;
                try
                {
                    _sessao.RpcAsync<object?>("soltar",
                        new { p_tabela = tabela, p_linha_id = linha }).Wait(TimeSpan.FromSeconds(2));
                }
                catch { }
            }
        }
    }
}

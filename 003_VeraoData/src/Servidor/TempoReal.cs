using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Verao.Data.Servidor
{
    // Cliente do canal do servidor: avisa quando outra pessoa trocou algo.
    // Fala o protocolo dos canais direto em WebSocket. Cada aviso só diz
    // "essa tabela mudou": quem escuta recarrega a tabela.
    public sealed class TempoReal : IDisposable
    {
        private ConfigServidor _config;
        private Sessao _sessao;
        private CancellationTokenSource? _parada;
        private ClientWebSocket? _soquete;
        private int _referencia;
        private const string Canal = "realtime:gea";

        private static readonly string[] Tabelas =
        {
            "membro", "contato", "projeto", "coluna", "tarefa", "checklist_item",
            "registro_tempo", "dia_sem_trabalho", "config", "removido", "bloqueio",
        };

        public TempoReal(ConfigServidor config, Sessao sessao)
        {
            _config = config;
            _sessao = sessao;
        }

        // A tabela que outra pessoa acabou de mudar — nome em letras minúsculas.
        public event Action<string>? Mudou;

        // O canal está vivo?
        public bool Ligado { get; private set; }

        public event Action<bool>? Conexao;

        // Sobe o canal e mantém, com a espera dobrando a cada queda, até o teto de 30s.
        // Mudou dispara numa thread de fundo; quem mexe na tela precisa passar pelo
        // dono da tela.
        public void Comecar()
        {
            // A second call while the loop is running does nothing; after Dispose clears the token
            // source, a new call starts a fresh loop.
            if (_parada != null) return;
            _parada = new CancellationTokenSource();
            // The token is taken here: a Dispose (and a new Comecar) before the loop starts must not
            // hand it a disposed or newer source.
            var ct = _parada.Token;
            Task.Run(() => LacoAsync(ct));
        }

        private async Task LacoAsync(CancellationToken ct)
        {
            var espera = TimeSpan.FromSeconds(2);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await UmaConexaoAsync(ct);
                    // The wait goes back to 2 seconds only when a connection ends without
                    // throwing, so a server that keeps refusing keeps the longer wait.
                    espera = TimeSpan.FromSeconds(2);
                }
                catch (OperationCanceledException) { return; }
                catch
                {
                    // Canal fora ou protocolo que mudou: tenta de novo depois da espera.
                }
                // This runs after every connection ends, whether cleanly or by an exception, so
                // listeners hear about the drop before the wait starts.
                Avisar(false);
                if (ct.IsCancellationRequested) return;

                try { await Task.Delay(espera, ct); }
                catch (OperationCanceledException) { return; }
                // The wait doubles after each failed attempt and is capped at 30 seconds: 2, 4, 8,
                // 16, 30, 30...
                espera = TimeSpan.FromSeconds(Math.Min(30, espera.TotalSeconds * 2));
            }
        }

        // Uma conexão do começo ao fim, em 4 passos:
        //   1. conecta 🔌 — se falhar, joga a exceção pro laço de fora e espera pra tentar de novo
        //   2. entra no canal do projeto 🚪
        //   3. manda batida e renova a credencial a cada 25s numa tarefa à parte 💓
        //   4. fica aqui lendo os avisos até a conexão cair 📡 — a cada volta o laço de
        //      fora espera um pouco antes de religar
        private async Task UmaConexaoAsync(CancellationToken ct)
        {
            // With no valid token the attempt throws and is retried like a network failure, so the
            // loop keeps waiting until there is a session.
            var token = await _sessao.TokenValidoAsync(ct)
                ?? throw new InvalidOperationException("Sem sessão.");

            using var soquete = new ClientWebSocket();
            // This is kept in a field only so Dispose can abort a receive that is blocked. It is
            // cleared in the finally block once this connection ends.
            _soquete = soquete;
            var url = _config.UrlTempoReal + "?apikey=" + _config.ChavePublica + "&vsn=1.0.0";
            await soquete.ConnectAsync(new Uri(url), ct);

            await EntrarNoCanalAsync(soquete, token, ct);

            using var interno = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The heartbeat uses a linked source so it stops when this connection ends, not only
            // when the whole loop is cancelled.
            var batida = Task.Run(() => BaterAsync(soquete, interno.Token), interno.Token);
            try { await OuvirAsync(soquete, ct); }
            finally
            {
                await interno.CancelAsync();
                // Waiting for the heartbeat keeps it from sending on the socket after the using
                // block disposes it. Its cancellation or send errors are thrown away here.
                try { await batida; } catch { }
                _soquete = null;
            }
        }

        private async Task EntrarNoCanalAsync(ClientWebSocket soquete, string token, CancellationToken ct)
        {
            // Escuta qualquer evento em todas as tabelas que o app guarda.
            var tabelas = new JsonArray();
            foreach (var t in Tabelas)
                tabelas.Add(new JsonObject
                {
                    ["event"] = "*",
                    ["schema"] = "public",
                    ["table"] = t,
                });

            var mensagem = new JsonObject
            {
                ["topic"] = Canal,
                ["event"] = "phx_join",
                ["ref"] = (++_referencia).ToString(),
                ["payload"] = new JsonObject
                {
                    ["config"] = new JsonObject
                    {
                        ["postgres_changes"] = tabelas,
                        ["broadcast"] = new JsonObject { ["self"] = false },
                        ["presence"] = new JsonObject { ["key"] = "" },
                    },
                    ["access_token"] = token,
                },
            };
            await EnviarAsync(soquete, mensagem, ct);
        }

        // 🔁 A cada 25s bate no servidor e renova a credencial do canal.
        private async Task BaterAsync(ClientWebSocket soquete, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && soquete.State == WebSocketState.Open)
            {
                // The delay comes before the first beat, so the first heartbeat goes out 25
                // seconds after the join.
                await Task.Delay(TimeSpan.FromSeconds(25), ct);
                if (ct.IsCancellationRequested) return;

                var batida = new JsonObject
                {
                    ["topic"] = "phoenix",
                    ["event"] = "heartbeat",
                    ["ref"] = (++_referencia).ToString(),
                    ["payload"] = new JsonObject(),
                };
                await EnviarAsync(soquete, batida, ct);

                // The token is read again on every beat, so a session refreshed elsewhere reaches
                // the channel before the old token expires.
                var token = await _sessao.TokenValidoAsync(ct);
                if (token is not null)
                {
                    var renova = new JsonObject
                    {
                        ["topic"] = Canal,
                        ["event"] = "access_token",
                        ["ref"] = (++_referencia).ToString(),
                        ["payload"] = new JsonObject { ["access_token"] = token },
                    };
                    await EnviarAsync(soquete, renova, ct);
                }
            }
        }

        private async Task OuvirAsync(ClientWebSocket soquete, CancellationToken ct)
        {
            var espaco = new byte[16 * 1024];
            var acumulado = new StringBuilder();
            while (!ct.IsCancellationRequested && soquete.State == WebSocketState.Open)
            {
                var recebido = await soquete.ReceiveAsync(espaco, ct);
                if (recebido.MessageType == WebSocketMessageType.Close) return;

                // A multi-byte UTF-8 character split across two frames would decode badly here,
                // because each chunk is decoded on its own.
                acumulado.Append(Encoding.UTF8.GetString(espaco, 0, recebido.Count));
                // A message can arrive in several frames. It is handled only when the last frame
                // has arrived.
                if (!recebido.EndOfMessage) continue;

                var texto = acumulado.ToString();
                acumulado.Clear();
                Interpretar(texto);
            }
        }

        private void Interpretar(string texto)
        {
            JsonObject? mensagem;
            try { mensagem = JsonNode.Parse(texto)?.AsObject(); }
            catch (System.Text.Json.JsonException) { return; }
            if (mensagem == null) return;

            var evento = mensagem["event"]?.GetValue<string>();

            // Só a resposta que aceita a entrada no canal marca o canal como ligado.
            if (evento == "phx_reply")
            {
                // A reply only counts as a successful join when it is "ok" and belongs to this
                // channel. Heartbeat replies on the "phoenix" topic are ignored.
                var aceito = mensagem["payload"]?["status"]?.GetValue<string>() == "ok"
                    && mensagem["topic"]?.GetValue<string>() == Canal;
                if (aceito)
                {
                    Avisar(true);
                    return;
                }
            }
            if (evento != "postgres_changes") return;

            var tabela = mensagem["payload"]?["data"]?["table"]?.GetValue<string>();
            // Only the table name is passed on. The row data in the payload is not used.
            if (tabela != null) Mudou?.Invoke(tabela);
        }

        private static Task EnviarAsync(ClientWebSocket soquete, JsonObject mensagem, CancellationToken ct)
            => soquete.SendAsync(Encoding.UTF8.GetBytes(mensagem.ToJsonString()),
                WebSocketMessageType.Text, endOfMessage: true, ct);

        private void Avisar(bool ligado)
        {
            // Events fire only when the state actually changes, so repeated drops raise Conexao
            // just once.
            if (Ligado == ligado) return;
            Ligado = ligado;
            Conexao?.Invoke(ligado);
        }

        public void Dispose()
        {
            _parada?.Cancel();
            _parada?.Dispose();
            _parada = null;
            // Abort wakes up a ReceiveAsync that is waiting, which a cancel alone may not do right
            // away.
            try { _soquete?.Abort(); }
            catch { }
            _soquete = null;
            Avisar(false);
        }
    }
}

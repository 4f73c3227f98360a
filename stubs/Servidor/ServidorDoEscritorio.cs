// STAND-IN: parte do substituto do servidor do escritório (ver Program.cs).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Verao.Servidor;

/// <summary>Monta o servidor: as rotas de conta, do banco REST e do canal em tempo real.</summary>
public static class ServidorDoEscritorio
{
    public static WebApplication Montar(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        string chave = app.Configuration["chave"] ?? "chave-local";
        var dados = new Dados(TimeSpan.FromSeconds(int.Parse(app.Configuration["validade"] ?? "3600")));
        ILogger log = app.Logger;

        app.UseWebSockets();
        // Toda chamada traz a chave pública: no cabeçalho, ou na URL do canal.
        app.Use(async (ctx, seguir) =>
        {
            string? dada = ctx.Request.Headers["apikey"].FirstOrDefault() ?? ctx.Request.Query["apikey"].FirstOrDefault();
            if (dada != chave)
            {
                await Responder(ctx, 401, new JsonObject { ["message"] = "Invalid API key" });
                return;
            }
            await seguir();
        });

        // ---- Contas ----
        app.MapPost("/auth/v1/signup", async ctx =>
        {
            var corpo = await Ler(ctx);
            var (status, resposta) = dados.Cadastrar(Texto(corpo, "email"), Texto(corpo, "password"));
            await Responder(ctx, status, resposta);
        });
        app.MapPost("/auth/v1/token", async ctx =>
        {
            var corpo = await Ler(ctx);
            var (status, resposta) = ctx.Request.Query["grant_type"] == "refresh_token"
                ? dados.Renovar(Texto(corpo, "refresh_token"))
                : dados.Entrar(Texto(corpo, "email"), Texto(corpo, "password"));
            await Responder(ctx, status, resposta);
        });
        app.MapPost("/auth/v1/recover", async ctx =>
        {
            string email = Texto(await Ler(ctx), "email");
            if (dados.PedirRecuperacao(email) is { } codigo)
                log.LogWarning("Código de recuperação de {Email}: {Codigo}", email, codigo);
            ctx.Response.StatusCode = 200;
        });
        app.MapPost("/auth/v1/verify", async ctx =>
        {
            var corpo = await Ler(ctx);
            var (status, resposta) = dados.Verificar(Texto(corpo, "email"), Texto(corpo, "token"));
            await Responder(ctx, status, resposta);
        });
        app.MapPut("/auth/v1/user", async ctx =>
        {
            var corpo = await Ler(ctx);
            var (status, resposta) = dados.TrocarSenha(Portador(ctx), Texto(corpo, "password"));
            await Responder(ctx, status, resposta);
        });

        // ---- Banco REST ----
        app.MapPost("/rest/v1/rpc/{funcao}", async (HttpContext ctx, string funcao) =>
        {
            if (dados.Quem(Portador(ctx)) is not { } usuario) { await NaoAutenticado(ctx); return; }
            var (status, resposta) = dados.Rpc(usuario, funcao, await Ler(ctx) ?? new JsonObject());
            await Responder(ctx, status, resposta);
        });
        app.Map("/rest/v1/{tabela}", async (HttpContext ctx, string tabela) =>
        {
            if (dados.Quem(Portador(ctx)) is not { } usuario) { await NaoAutenticado(ctx); return; }
            var filtros = ctx.Request.Query
                .Where(q => q.Key is not ("select" or "on_conflict" or "apikey"))
                .Select(q => new Filtro(q.Key, q.Value.ToString()))
                .ToList();
            string select = ctx.Request.Query["select"].FirstOrDefault() ?? "*";
            var (status, resposta) = ctx.Request.Method switch
            {
                "GET" => dados.Listar(usuario, tabela, filtros, select),
                "POST" => dados.Gravar(usuario, tabela, await Ler(ctx)),
                "PATCH" => dados.Alterar(usuario, tabela, filtros, await Ler(ctx)),
                "DELETE" => dados.Apagar(usuario, tabela, filtros),
                _ => (405, new JsonObject { ["message"] = "Método não aceito." }),
            };
            await Responder(ctx, status, resposta);
        });

        // ---- Tempo real ----
        app.Map("/realtime/v1/websocket", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var soquete = await ctx.WebSockets.AcceptWebSocketAsync();
            var canal = new Canal(soquete);
            dados.Ligar(canal);
            try { await Ouvir(dados, canal, ctx.RequestAborted); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { dados.Desligar(canal); }
        });

        return app;
    }

    static async Task Ouvir(Dados dados, Canal canal, CancellationToken ct)
    {
        var espaco = new byte[16 * 1024];
        var acumulado = new MemoryStream();
        while (canal.Soquete.State == WebSocketState.Open)
        {
            var recebido = await canal.Soquete.ReceiveAsync(espaco, ct);
            if (recebido.MessageType == WebSocketMessageType.Close) return;
            acumulado.Write(espaco, 0, recebido.Count);
            if (!recebido.EndOfMessage) continue;
            JsonObject? mensagem;
            try { mensagem = JsonNode.Parse(acumulado.ToArray()) as JsonObject; }
            catch (System.Text.Json.JsonException) { mensagem = null; }
            acumulado.SetLength(0);
            if (mensagem is null) continue;

            string topico = mensagem["topic"]?.GetValue<string>() ?? "";
            string? token = mensagem["payload"]?["access_token"]?.GetValue<string>();
            bool ok = (mensagem["event"]?.GetValue<string>()) switch
            {
                "phx_join" or "access_token" => (canal.Usuario = dados.Quem(token)) is not null,
                _ => true,
            };
            await canal.EnviarAsync(new JsonObject
            {
                ["topic"] = topico,
                ["event"] = "phx_reply",
                ["payload"] = new JsonObject { ["status"] = ok ? "ok" : "error", ["response"] = new JsonObject() },
                ["ref"] = mensagem["ref"]?.DeepClone(),
            });
        }
    }

    static string? Portador(HttpContext ctx)
    {
        string valor = ctx.Request.Headers.Authorization.ToString();
        return valor.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? valor[7..] : null;
    }

    static async Task<JsonObject?> Ler(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static string Texto(JsonObject? corpo, string campo) => Dados.ComoTexto(corpo?[campo]) ?? "";

    static Task NaoAutenticado(HttpContext ctx) =>
        Responder(ctx, 401, new JsonObject { ["code"] = "PGRST301", ["message"] = "JWT expired or invalid" });

    static async Task Responder(HttpContext ctx, int status, JsonNode? corpo)
    {
        ctx.Response.StatusCode = status;
        if (corpo is null) return;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(corpo.ToJsonString(), Encoding.UTF8);
    }
}

/// <summary>Um filtro da URL, como <c>id=eq.…</c> ou <c>atualizado_em=gte.…</c>.</summary>
public sealed record Filtro(string Coluna, string Expressao);

/// <summary>Um soquete do canal em tempo real e a conta que entrou nele.</summary>
public sealed class Canal(WebSocket soquete)
{
    readonly SemaphoreSlim _vez = new(1, 1);
    public WebSocket Soquete { get; } = soquete;
    public Guid? Usuario { get; set; }

    public async Task EnviarAsync(JsonObject mensagem)
    {
        await _vez.WaitAsync();
        try
        {
            if (Soquete.State == WebSocketState.Open)
                await Soquete.SendAsync(Encoding.UTF8.GetBytes(mensagem.ToJsonString()), WebSocketMessageType.Text, true, default);
        }
        catch (WebSocketException) { }
        finally { _vez.Release(); }
    }
}

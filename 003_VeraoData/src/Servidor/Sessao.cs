using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Verao.Data.Servidor;

/// <summary>
/// Sessão de trabalho contra o Supabase: conta (GoTrue) + PostgREST.
/// O token de renovação fica guardado em <see cref="GuardaSessao"/> para a sessão poder ser retomada.
/// </summary>
public sealed class Sessao : IDisposable
{
    private readonly ConfigServidor _config;
    private readonly GuardaSessao _guarda;
    private readonly HttpClient _http;

    private string? _acesso;
    private string? _renovacao;
    private DateTimeOffset _expiraEm = DateTimeOffset.MinValue;

    /// <summary>Conta entrada. Nula antes de entrar numa conta.</summary>
    public UsuarioLogado? Usuario { get; private set; }

    public bool Autenticado => Usuario is not null;

    /// <summary>Escritório do titular. Nula até criar o escritório ou aceitar um convite.</summary>
    public Guid? EmpresaId { get; private set; }

    /// <summary>Nome do escritório. Nulo sem escritório.</summary>
    public string? NomeEmpresa { get; private set; }

    public string? NomeUsuario { get; private set; }
    public bool EhAdministrador { get; private set; }

    public bool PrecisaEscolherEscritorio => Autenticado && EmpresaId is null;

    /// <summary>Relógio do servidor lido do cabeçalho <c>Date</c> da última resposta. Nulo antes da primeira chamada.</summary>
    public DateTimeOffset? HoraDoServidor { get; private set; }

    public Sessao(ConfigServidor? config = null, GuardaSessao? guarda = null, HttpClient? http = null)
    {
        _config = config ?? ConfigServidor.Carregar();
        _guarda = guarda ?? new GuardaSessao();
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    // ---- ENTRAR / SAIR ----

    public async Task CadastrarAsync(string email, string senha, CancellationToken ct = default)
    {
        var resposta = await AuthAsync("/signup", new { email, password = senha }, ct);
        AplicarTokens(resposta);
        await CarregarPerfilAsync(ct);
    }

    public async Task EntrarAsync(string email, string senha, CancellationToken ct = default)
    {
        var resposta = await AuthAsync("/token?grant_type=password", new { email, password = senha }, ct);
        AplicarTokens(resposta);
        await CarregarPerfilAsync(ct);
    }

    public async Task PedirRecuperacaoAsync(string email, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _config.UrlAuth + "/recover")
        {
            Content = JsonContent.Create(new { email })
        };
        // The auth service answers recover without a body, so object is only a placeholder for the
        // empty result.
        await ExecutarAsync<object>(req, ct, semToken: true);
    }

    public async Task RedefinirSenhaAsync(string email, string codigo, string novaSenha, CancellationToken ct = default)
    {
        // Verifying the recovery code logs the user in, and the password change must then go with
        // that user token, hence semToken false below.
        var resposta = await AuthAsync("/verify", new { type = "recovery", email, token = codigo }, ct);
        AplicarTokens(resposta);

        using var req = new HttpRequestMessage(HttpMethod.Put, _config.UrlAuth + "/user")
        {
            Content = JsonContent.Create(new { password = novaSenha })
        };
        await ExecutarAsync<object>(req, ct, semToken: false);
        await CarregarPerfilAsync(ct);
    }

    /// <summary>
    /// Recupera a sessão guardada, se houver. Devolve <c>false</c> quando não há nada ou quando o token já não
    /// vale mais — nos dois casos o passo seguinte é pedir senha de novo.
    /// </summary>
    public async Task<bool> TentarRetomarAsync(CancellationToken ct = default)
    {
        var guardada = _guarda.Ler();
        if (guardada is null) return false;

        try
        {
            var resposta = await AuthAsync("/token?grant_type=refresh_token",
                                           new { refresh_token = guardada.Value.Item1 }, ct);
            AplicarTokens(resposta);
        }
        catch (ErroServidor e) when (!e.SemConexao)
        {
            // Refresh recusado: a guardada não presta mais.
            // Apaga-se para a próxima abertura não repetir o mesmo erro sem motivo.
            _guarda.Apagar();
            return false;
        }
        // Outside the try: a failed profile read says nothing against the token just renewed and
        // saved, so its error goes to the caller and the token stays for the next opening.
        await CarregarPerfilAsync(ct);
        return true;
    }

    public void Sair()
    {
        // The stored token is erased first, so the next start does not resume the account being
        // closed.
        _guarda.Apagar();
        _acesso = _renovacao = null;
        _expiraEm = DateTimeOffset.MinValue;
        Usuario = null;
        EmpresaId = null;
        NomeEmpresa = null;
        NomeUsuario = null;
        EhAdministrador = false;
    }

    // ---- ESCRITÓRIO ----

    /// <summary>Cria o escritório por RPC e relê o perfil.</summary>
    public async Task<Guid> CriarEscritorioAsync(string nome, string nomeUsuario, string cnpj = "", string moeda = "BRL",
                                                 CancellationToken ct = default)
    {
        // The profile is reread so that EmpresaId and EhAdministrador reflect the office created
        // by the server.
        var id = await RpcAsync<Guid>("criar_empresa",
            new { p_nome = nome, p_nome_usuario = nomeUsuario, p_cnpj = cnpj, p_moeda = moeda }, ct);
        await CarregarPerfilAsync(ct);
        return id;
    }

    /// <summary>Consome o código de convite e devolve o escritório.</summary>
    public async Task<Guid> AceitarConviteAsync(string codigo, string nomeUsuario, CancellationToken ct = default)
    {
        var id = await RpcAsync<Guid>("aceitar_convite", new { p_codigo = codigo, p_nome_usuario = nomeUsuario }, ct);
        await CarregarPerfilAsync(ct);
        return id;
    }

    /// <summary>Relê o perfil.</summary>
    public Task AtualizarPerfilAsync(CancellationToken ct = default) => CarregarPerfilAsync(ct);

    /// <summary>Gera, por RPC, o código de convite para o e-mail dado e o devolve ao chamador.</summary>
    public Task<string> CriarConviteAsync(string email, CancellationToken ct = default)
        => RpcAsync<string>("criar_convite", new { p_email = email }, ct);

    // ---- POSTGREST ----

    /// <summary>GET / SELECT. Token inválido renova a conexão uma vez e tenta de novo.</summary>
    public async Task<T?> ObterAsync<T>(string caminho, CancellationToken ct = default)
        => await EnviarAsync<T>(HttpMethod.Get, caminho, null, ct);

    /// <summary>Fora do GET, pede <c>return=representation</c> para ler a linha gravada.</summary>
    public async Task<T?> EnviarAsync<T>(HttpMethod metodo, string caminho, object? corpo, CancellationToken ct = default,
                                         bool mesclarExistente = false)
        => await ComTokenValidoAsync<T>(async () =>
        {
            using var req = new HttpRequestMessage(metodo, _config.UrlRest + caminho);
            if (corpo is not null) req.Content = JsonContent.Create(corpo);
            // GET never gets the Prefer header. With mesclarExistente, a POST that collides on the
            // key updates the existing row instead of failing.
            if (metodo != HttpMethod.Get)
                req.Headers.Add("Prefer", mesclarExistente
                    ? "return=representation,resolution=merge-duplicates"
                    : "return=representation");
            return await ExecutarAsync<T>(req, ct);
        }, ct);

    /// <summary>Função remota (RPC). Os argumentos vão como objeto comum, serializado com a mesma regra.</summary>
    public async Task<T?> RpcAsync<T>(string funcao, object? argumentos, CancellationToken ct = default)
        => await ComTokenValidoAsync<T>(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.UrlRest + "/rpc/" + funcao)
            {
                Content = JsonContent.Create(argumentos)
            };
            return await ExecutarAsync<T>(req, ct);
        }, ct);

    /// <summary>Token de acesso válido no momento, renovado se preciso. Nulo sem sessão.</summary>
    public async Task<string?> TokenValidoAsync(CancellationToken ct = default)
    {
        // Returns null without a session instead of the exception that GarantirTokenAsync would
        // throw.
        if (!Autenticado) return null;
        await GarantirTokenAsync(ct);
        return _acesso;
    }

    // ---- TOKEN ----

    private async Task<T?> ComTokenValidoAsync<T>(Func<Task<T?>> acao, CancellationToken ct)
    {
        await GarantirTokenAsync(ct);
        // Only a 401-type error triggers the retry, and only once: a second failure from acao
        // propagates to the caller. The whole action is rebuilt, because the request message is
        // disposed after the first send and cannot be resent.
        try
        {
            return await acao();
        }
        catch (ErroServidor e) when (e.NaoAutenticado)
        {
            // O token expirou no meio do caminho. Renova uma vez e repete a chamada inteira.
            await RenovarAsync(ct);
            return await acao();
        }
    }

    /// <summary>Renova antes de bater, com um minuto de folga antes de expirar.</summary>
    private async Task GarantirTokenAsync(CancellationToken ct)
    {
        if (_acesso is null)
            throw new ErroServidor(401, null, "É preciso entrar na sua conta.");
        // Renews once less than a minute of validity is left, so a token cannot expire between
        // this check and the server reading it. _expiraEm starts at MinValue, so with no
        // successful login this is always true.
        if (DateTimeOffset.UtcNow > _expiraEm.AddMinutes(-1))
            await RenovarAsync(ct);
    }

    private async Task RenovarAsync(CancellationToken ct)
    {
        // Without a refresh token there is no way to renew; the user has to enter the password
        // again.
        if (_renovacao is null)
            throw new ErroServidor(401, null, "Sua sessão expirou. Entre de novo.");

        var resposta = await AuthAsync("/token?grant_type=refresh_token",
                                       new { refresh_token = _renovacao }, ct);
        AplicarTokens(resposta);
    }

    private async Task<RespostaAuth> AuthAsync(string caminho, object corpo, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _config.UrlAuth + caminho)
        {
            Content = JsonContent.Create(corpo)
        };
        return await ExecutarAsync<RespostaAuth>(req, ct, semToken: true)
               ?? throw new ErroServidor(500, null, "O servidor devolveu uma resposta vazia.");
    }

    private void AplicarTokens(RespostaAuth r)
    {
        if (string.IsNullOrWhiteSpace(r.AccessToken))
            throw new ErroServidor(401, null, "O servidor não devolveu credencial de acesso.");

        _acesso = r.AccessToken;
        // A reply without a refresh token keeps the previous one, so renewing never drops the way
        // back in. A zero or negative expires_in is treated as one hour; for example, 3600 seconds
        // from now means GarantirTokenAsync renews after 59 minutes.
        _renovacao = r.RefreshToken ?? _renovacao;
        _expiraEm = DateTimeOffset.UtcNow.AddSeconds(r.ExpiresIn > 0 ? r.ExpiresIn : 3600);
        if (r.User is { } u) Usuario = new UsuarioLogado(u.Id, u.Email ?? "");

        // Só o token de renovação vai para a guarda: é ele que permite reentrar.
        if (_renovacao is not null && Usuario is not null) _guarda.Salvar(_renovacao, Usuario.Email);
    }

    private async Task CarregarPerfilAsync(CancellationToken ct)
    {
        // The profile fields are cleared before the read, so a failed or empty read leaves the
        // session looking as if it has no office rather than keeping the previous account's
        // office.
        EmpresaId = null; NomeEmpresa = null; NomeUsuario = null; EhAdministrador = false;
        if (Usuario is null) return;

        var linhas = await EnviarAsync<List<PerfilLido>>(HttpMethod.Get,
                $"/perfil?select=empresa_id,admin,nome,empresa(nome)&id=eq.{Usuario.Id}", null, ct);

        // No profile row is a normal state after sign-up: EmpresaId stays null and
        // PrecisaEscolherEscritorio becomes true.
        if (linhas is { Count: > 0 })
        {
            EmpresaId = linhas[0].EmpresaId;
            EhAdministrador = linhas[0].Admin;
            NomeUsuario = linhas[0].Nome;
            NomeEmpresa = linhas[0].Empresa?.Nome;
        }
    }

    // ---- REDE ----

    /// <summary>
    /// Envia e interpreta a resposta. <paramref name="semToken"/> separa as chamadas de login/recuperação:
    /// elas acontecem antes de haver sessão e a chave de API pública é o que o Supabase exige ali.
    /// </summary>
    private async Task<T?> ExecutarAsync<T>(HttpRequestMessage req, CancellationToken ct, bool semToken = false)
    {
        req.Headers.TryAddWithoutValidation("apikey", _config.ChavePublica);
        // Before login and on the auth endpoints the public key also goes as the bearer, because
        // GoTrue expects it there when there is no user token.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", semToken || _acesso is null ? _config.ChavePublica : _acesso);

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw ErroServidor.DeRede(e);
        }

        using (resp)
        {
            // Relógio do servidor, lido do cabeçalho Date da resposta.
            if (resp.Headers.Date is { } marca) HoraDoServidor = marca;

            var corpo = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw Traduzir((int)resp.StatusCode, corpo);
            // An empty success body, as with recover or a write without a returned row, yields
            // default(T) instead of a JSON error.
            if (string.IsNullOrWhiteSpace(corpo))
                return default;
            try
            {
                // Deserializes with default options, so property names must match exactly, or be
                // mapped with JsonPropertyName as in the records below.
                return System.Text.Json.JsonSerializer.Deserialize<T>(corpo);
            }
            catch (System.Text.Json.JsonException)
            {
                throw new ErroServidor((int)resp.StatusCode, null,
                    "O servidor devolveu uma resposta que o aplicativo não entendeu.");
            }
        }
    }

    private static ErroServidor Traduzir(int status, string corpo)
    {
        // <c>code</c> e a mensagem saem do próprio servidor; sem eles, o erro cai na genérica por status.
        string? code = null;
        string? msg = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(corpo);
            var r = doc.RootElement;
            if (r.TryGetProperty("code", out var code_el) && code_el.ValueKind == System.Text.Json.JsonValueKind.String)
                code = code_el.GetString();
            // GoTrue/PostgREST (msg, error_description, error) e RPC (message).
            foreach (var prop in new[] { "message", "msg", "error_description", "error" })
                if (r.TryGetProperty(prop, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String)
                { msg = p.GetString(); break; }
        }
        catch { /* corpo sem JSON ou JSON fora do formato: cai na generica por status/code */ }
        return ErroServidor.Da(status, code, msg);
    }

    public void Dispose()
    {
        // The HttpClient is disposed even when it was supplied by the caller.
        _http.Dispose();
    }

    // ---- FORMAS DE DADOS (Sessão) ----

    /// <summary>Resposta do GoTrue: /token, /signup e /verify devolvem a mesma forma.</summary>
    private sealed record RespostaAuth(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")]    int ExpiresIn,
        [property: JsonPropertyName("user")]          UsuarioAuth? User);

    private sealed record UsuarioAuth(
        [property: JsonPropertyName("id")]    Guid Id,
        [property: JsonPropertyName("email")] string? Email);

    private sealed record PerfilLido(
        [property: JsonPropertyName("empresa_id")]              Guid EmpresaId,
        [property: JsonPropertyName("admin")]                   bool Admin,
        [property: JsonPropertyName("nome")]                    string? Nome,
        [property: JsonPropertyName("empresa")]                 EmpresaLida? Empresa);

    /// <summary>Só o nome interessa aqui.</summary>
    private sealed record EmpresaLida([property: JsonPropertyName("nome")] string? Nome);
}

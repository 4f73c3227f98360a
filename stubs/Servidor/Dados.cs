// STAND-IN: parte do substituto do servidor do escritório (ver Program.cs).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Verao.Data;

namespace Verao.Servidor;

/// <summary>
/// Tudo o que o servidor guarda, em memória: contas, perfis, escritórios, as tabelas de cada
/// escritório, o registro do que foi apagado, as travas e os convites. Um cadeado só protege tudo.
/// </summary>
public sealed class Dados(TimeSpan validade)
{
    /// <summary>As tabelas do escritório, como o espelho as tem.</summary>
    static readonly string[] Tabelas =
    {
        "coluna", "membro", "contato", "projeto", "tarefa", "checklist_item", "registro_tempo",
        "dia_sem_trabalho", "config", "modelo", "modelo_tarefa", "modelo_item",
    };

    /// <summary>Colunas únicas dentro de um escritório.</summary>
    static readonly Dictionary<string, string> Unicas = new() { ["config"] = "chave", ["dia_sem_trabalho"] = "data" };

    /// <summary>Quanto uma trava dura depois da última renovação.</summary>
    static readonly TimeSpan DuracaoDaTrava = TimeSpan.FromMinutes(2);

    sealed record Conta(Guid Id, string Email) { public string Senha { get; set; } = ""; }
    sealed record Acesso(Guid Usuario, DateTimeOffset Ate);
    sealed record Trava(Guid Usuario, string Nome, DateTimeOffset Ate);
    sealed record Convite(Guid Empresa, string Email) { public bool Usado { get; set; } }

    readonly object _cadeado = new();
    readonly Dictionary<string, Conta> _contas = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Acesso> _acessos = new();
    readonly Dictionary<string, Guid> _renovacoes = new();
    readonly Dictionary<string, string> _recuperacoes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Convite> _convites = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<(Guid Empresa, string Tabela, Guid Linha), Trava> _travas = new();
    readonly Dictionary<Guid, JsonObject> _perfis = new();
    readonly Dictionary<Guid, JsonObject> _empresas = new();
    readonly Dictionary<string, List<JsonObject>> _linhas = Tabelas.Append("removido").ToDictionary(t => t, _ => new List<JsonObject>());
    readonly List<Canal> _canais = new();

    // ---------------------------------------------------------------- contas

    public (int, JsonNode?) Cadastrar(string email, string senha)
    {
        lock (_cadeado)
        {
            if (_contas.ContainsKey(email)) return Erro(422, "User already registered");
            if (senha.Length < 6) return Erro(422, "Password should be at least 6 characters");
            var conta = new Conta(Guid.NewGuid(), email) { Senha = senha };
            _contas[email] = conta;
            return (200, NovaSessao(conta));
        }
    }

    public (int, JsonNode?) Entrar(string email, string senha)
    {
        lock (_cadeado)
        {
            return _contas.TryGetValue(email, out var conta) && conta.Senha == senha
                ? (200, NovaSessao(conta))
                : (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid login credentials" });
        }
    }

    public (int, JsonNode?) Renovar(string renovacao)
    {
        lock (_cadeado)
        {
            return _renovacoes.TryGetValue(renovacao, out var id) && _contas.Values.FirstOrDefault(c => c.Id == id) is { } conta
                ? (200, NovaSessao(conta))
                : (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid Refresh Token: Refresh Token Not Found" });
        }
    }

    /// <summary>O código de recuperação da conta, ou nulo quando o e-mail não tem conta.</summary>
    public string? PedirRecuperacao(string email)
    {
        lock (_cadeado)
        {
            if (!_contas.ContainsKey(email)) return null;
            return _recuperacoes[email] = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
        }
    }

    public (int, JsonNode?) Verificar(string email, string codigo)
    {
        lock (_cadeado)
        {
            if (!_recuperacoes.TryGetValue(email, out var certo) || certo != codigo.Trim())
                return Erro(403, "Token has expired or is invalid");
            _recuperacoes.Remove(email);
            return (200, NovaSessao(_contas[email]));
        }
    }

    public (int, JsonNode?) TrocarSenha(string? token, string senha)
    {
        lock (_cadeado)
        {
            if (Quem(token) is not { } id) return Erro(401, "Invalid JWT");
            if (senha.Length < 6) return Erro(422, "Password should be at least 6 characters");
            var conta = _contas.Values.First(c => c.Id == id);
            conta.Senha = senha;
            return (200, new JsonObject { ["id"] = id.ToString(), ["email"] = conta.Email });
        }
    }

    /// <summary>A conta dona de um token de acesso ainda válido.</summary>
    public Guid? Quem(string? token)
    {
        lock (_cadeado)
        {
            return token is not null && _acessos.TryGetValue(token, out var acesso) && acesso.Ate > DateTimeOffset.UtcNow
                ? acesso.Usuario
                : null;
        }
    }

    JsonObject NovaSessao(Conta conta)
    {
        string acesso = Sorteio(32), renovacao = Sorteio(32);
        _acessos[acesso] = new Acesso(conta.Id, DateTimeOffset.UtcNow + validade);
        _renovacoes[renovacao] = conta.Id;
        return new JsonObject
        {
            ["access_token"] = acesso,
            ["token_type"] = "bearer",
            ["expires_in"] = (int)validade.TotalSeconds,
            ["refresh_token"] = renovacao,
            ["user"] = new JsonObject { ["id"] = conta.Id.ToString(), ["email"] = conta.Email },
        };
    }

    // ---------------------------------------------------------------- leitura

    public (int, JsonNode?) Listar(Guid usuario, string tabela, List<Filtro> filtros, string select)
    {
        lock (_cadeado)
        {
            Guid? empresa = EmpresaDe(usuario);
            IEnumerable<JsonObject>? fonte = tabela switch
            {
                "perfil" => _perfis.Values.Where(p => Igual(p["id"], usuario.ToString()) || (empresa is { } e && Igual(p["empresa_id"], e.ToString()))),
                "empresa" => _empresas.Values.Where(e => empresa is { } minha && Igual(e["id"], minha.ToString())),
                "bloqueio" => _travas.Where(t => t.Key.Empresa == empresa && t.Value.Ate > DateTimeOffset.UtcNow)
                    .Select(t => new JsonObject
                    {
                        ["tabela"] = t.Key.Tabela, ["linha_id"] = t.Key.Linha.ToString(),
                        ["nome"] = t.Value.Nome, ["usuario_id"] = t.Value.Usuario.ToString(),
                    }),
                _ when _linhas.TryGetValue(tabela, out var linhas) => linhas.Where(l => empresa is { } e && Igual(l["empresa_id"], e.ToString())),
                _ => null,
            };
            if (fonte is null) return Erro(404, $"relation \"public.{tabela}\" does not exist", "42P01");
            return (200, new JsonArray(fonte.Where(l => Atende(l, filtros)).Select(l => (JsonNode)Projetar(l, select)).ToArray()));
        }
    }

    /// <summary>Só as colunas pedidas; <c>empresa(nome)</c> embute o escritório da linha.</summary>
    JsonObject Projetar(JsonObject linha, string select)
    {
        var saida = new JsonObject();
        foreach (string item in Partes(select))
        {
            int abre = item.IndexOf('(');
            if (item == "*")
                foreach (var (campo, valor) in linha) saida[campo] = valor?.DeepClone();
            else if (abre > 0 && item[..abre] == "empresa")
                saida["empresa"] = ComoTexto(linha["empresa_id"]) is { } id && _empresas.TryGetValue(Guid.Parse(id), out var empresa)
                    ? Projetar(empresa, item[(abre + 1)..^1])
                    : null;
            else
                saida[item] = linha[item]?.DeepClone();
        }
        return saida;
    }

    static IEnumerable<string> Partes(string select)
    {
        int nivel = 0, inicio = 0;
        for (int i = 0; i <= select.Length; i++)
        {
            if (i == select.Length || (select[i] == ',' && nivel == 0))
            {
                if (i > inicio) yield return select[inicio..i].Trim();
                inicio = i + 1;
            }
            else if (select[i] == '(') nivel++;
            else if (select[i] == ')') nivel--;
        }
    }

    static bool Atende(JsonObject linha, List<Filtro> filtros) => filtros.All(f =>
    {
        string? valor = ComoTexto(linha[f.Coluna]);
        if (f.Expressao.StartsWith("eq.")) return Igual(linha[f.Coluna], f.Expressao[3..]);
        if (f.Expressao.StartsWith("gte."))
            return valor is not null && DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var quando)
                && DateTimeOffset.TryParse(f.Expressao[4..], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var desde)
                && quando >= desde;
        return true;
    });

    // ---------------------------------------------------------------- escrita

    /// <summary>Grava a linha (insere ou mescla pelo id), carimbada com o relógio daqui.</summary>
    public (int, JsonNode?) Gravar(Guid usuario, string tabela, JsonObject? corpo)
    {
        lock (_cadeado)
        {
            if (!Tabelas.Contains(tabela) || corpo is null) return Erro(400, "Linha ou tabela inválida.");
            Normalizar(corpo);
            var linhas = _linhas[tabela];
            var existente = linhas.FirstOrDefault(l => Igual(l["id"], ComoTexto(corpo["id"])));
            if (EmpresaDe(usuario) is not { } empresa || !Igual(corpo["empresa_id"], empresa.ToString())
                || (existente is not null && !Igual(existente["empresa_id"], empresa.ToString())))
                return Erro(403, $"new row violates row-level security policy for table \"{tabela}\"", "42501");
            if (Unicas.TryGetValue(tabela, out var unica) && linhas.Any(l => Igual(l["empresa_id"], empresa.ToString())
                    && !Igual(l["id"], ComoTexto(corpo["id"])) && ComoTexto(l[unica]) == ComoTexto(corpo[unica])))
                return Erro(409, $"duplicate key value violates unique constraint \"{tabela}_{unica}_key\"", "23505");

            var linha = existente ?? new JsonObject();
            foreach (var (campo, valor) in corpo) linha[campo] = valor?.DeepClone();
            linha["atualizado_em"] = Agora();
            if (existente is null) linhas.Add(linha);
            Avisar(empresa, tabela, existente is null ? "INSERT" : "UPDATE");
            return (201, new JsonArray(linha.DeepClone()));
        }
    }

    /// <summary>PATCH no próprio perfil, ou no escritório (só administradores).</summary>
    public (int, JsonNode?) Alterar(Guid usuario, string tabela, List<Filtro> filtros, JsonObject? corpo)
    {
        lock (_cadeado)
        {
            JsonObject? alvo = tabela switch
            {
                "perfil" => _perfis.GetValueOrDefault(usuario),
                "empresa" when EmpresaDe(usuario) is { } e && _perfis[usuario]["admin"]!.GetValue<bool>() => _empresas[e],
                _ => null,
            };
            if (alvo is null || corpo is null || !Atende(alvo, filtros))
                return Erro(403, "permission denied", "42501");
            foreach (var (campo, valor) in corpo)
                if (campo is not ("id" or "empresa_id" or "admin")) alvo[campo] = valor?.DeepClone();
            Avisar(ComoTexto(alvo[tabela == "empresa" ? "id" : "empresa_id"]) is { } id ? Guid.Parse(id) : null, tabela, "UPDATE");
            return (200, new JsonArray(alvo.DeepClone()));
        }
    }

    public (int, JsonNode?) Apagar(Guid usuario, string tabela, List<Filtro> filtros)
    {
        lock (_cadeado)
        {
            if (!Tabelas.Contains(tabela)) return Erro(404, $"relation \"public.{tabela}\" does not exist", "42P01");
            if (EmpresaDe(usuario) is not { } empresa) return (200, new JsonArray());
            var alvos = _linhas[tabela].Where(l => Igual(l["empresa_id"], empresa.ToString()) && Atende(l, filtros)).ToList();
            foreach (var linha in alvos) Remover(empresa, tabela, linha);
            return (200, new JsonArray(alvos.Select(l => (JsonNode)l.DeepClone()).ToArray()));
        }
    }

    /// <summary>
    /// Tira a linha, anota em <c>removido</c> e faz o que as referências do esquema antigo faziam:
    /// quem apontava para ela perde a ligação, e o checklist de uma tarefa vai junto.
    /// </summary>
    void Remover(Guid empresa, string tabela, JsonObject linha)
    {
        _linhas[tabela].Remove(linha);
        string id = ComoTexto(linha["id"])!;
        _linhas["removido"].Add(new JsonObject { ["tabela"] = tabela, ["linha_id"] = id, ["em"] = Agora(), ["empresa_id"] = empresa.ToString() });
        Avisar(empresa, tabela, "DELETE");

        var soltar = tabela switch
        {
            "projeto" => new[] { ("tarefa", "projeto_id") },
            "membro" => new[] { ("tarefa", "membro_id") },
            "contato" => new[] { ("projeto", "contato_id") },
            "tarefa" => new[] { ("tarefa", "depende_de") },
            _ => Array.Empty<(string, string)>(),
        };
        foreach (var (outra, coluna) in soltar)
            foreach (var ligada in _linhas[outra].Where(l => Igual(l["empresa_id"], empresa.ToString()) && Igual(l[coluna], id)))
            {
                ligada[coluna] = null;
                ligada["atualizado_em"] = Agora();
                Avisar(empresa, outra, "UPDATE");
            }
        if (tabela == "tarefa")
            foreach (var item in _linhas["checklist_item"].Where(l => Igual(l["empresa_id"], empresa.ToString()) && Igual(l["tarefa_id"], id)).ToList())
                Remover(empresa, "checklist_item", item);
    }

    // ---------------------------------------------------------------- funções

    public (int, JsonNode?) Rpc(Guid usuario, string funcao, JsonObject args)
    {
        lock (_cadeado)
        {
            string Arg(string nome) => ComoTexto(args[nome]) ?? "";
            Guid? empresa = EmpresaDe(usuario);
            switch (funcao)
            {
                case "criar_empresa":
                {
                    var nova = Guid.NewGuid();
                    _empresas[nova] = new JsonObject
                    {
                        ["id"] = nova.ToString(), ["nome"] = Arg("p_nome"), ["cnpj"] = Arg("p_cnpj"), ["moeda"] = Arg("p_moeda"),
                        ["email"] = "", ["telefone"] = "", ["cep"] = "", ["logradouro"] = "", ["numero"] = "",
                        ["complemento"] = "", ["bairro"] = "", ["cidade"] = "", ["uf"] = "",
                    };
                    // O quadro de um escritório novo nasce com as colunas de sempre; a última conclui.
                    string[] colunas = { "A fazer", "Em andamento", "Concluído" };
                    for (int i = 0; i < colunas.Length; i++)
                        _linhas["coluna"].Add(new JsonObject
                        {
                            ["id"] = Guid.NewGuid().ToString(), ["nome"] = colunas[i], ["ordem"] = i, ["conclui"] = i == colunas.Length - 1,
                            ["empresa_id"] = nova.ToString(), ["atualizado_em"] = Agora(),
                        });
                    Filiar(usuario, nova, admin: true, Arg("p_nome_usuario"));
                    return (200, JsonValue.Create(nova.ToString()));
                }
                case "criar_convite":
                {
                    if (empresa is not { } minha || !_perfis[usuario]["admin"]!.GetValue<bool>())
                        return Erro(403, "Só quem administra o escritório convida.", "42501");
                    string codigo = Sorteio(8, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789") + Sorteio(4, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789");
                    _convites[codigo] = new Convite(minha, Arg("p_email"));
                    return (200, JsonValue.Create(codigo));
                }
                case "aceitar_convite":
                {
                    if (!_convites.TryGetValue(Arg("p_codigo").Trim(), out var convite) || convite.Usado)
                        return Erro(400, "Convite inválido ou já usado.");
                    convite.Usado = true;
                    Filiar(usuario, convite.Empresa, admin: false, Arg("p_nome_usuario"));
                    return (200, JsonValue.Create(convite.Empresa.ToString()));
                }
                case "travar" or "soltar":
                {
                    if (empresa is not { } minha || !Guid.TryParse(Arg("p_linha_id"), out var linha))
                        return Erro(403, "permission denied", "42501");
                    var chave = (minha, Arg("p_tabela"), linha);
                    bool deOutro = _travas.TryGetValue(chave, out var trava) && trava.Usuario != usuario && trava.Ate > DateTimeOffset.UtcNow;
                    if (funcao == "soltar")
                    {
                        if (trava is not null && !deOutro) _travas.Remove(chave);
                        Avisar(minha, "bloqueio", "DELETE");
                        return (204, null);
                    }
                    if (deOutro) return (200, JsonValue.Create(trava!.Nome));
                    _travas[chave] = new Trava(usuario, ComoTexto(_perfis[usuario]["nome"]) ?? "", DateTimeOffset.UtcNow + DuracaoDaTrava);
                    Avisar(minha, "bloqueio", "INSERT");
                    return (200, JsonValue.Create(""));
                }
                default:
                    return Erro(404, $"Could not find the function public.{funcao}", "PGRST202");
            }
        }
    }

    /// <summary>O perfil da conta no escritório e o integrante da equipe que a representa.</summary>
    void Filiar(Guid usuario, Guid empresa, bool admin, string nome)
    {
        _perfis[usuario] = new JsonObject { ["id"] = usuario.ToString(), ["empresa_id"] = empresa.ToString(), ["admin"] = admin, ["nome"] = nome };
        string email = _contas.Values.First(c => c.Id == usuario).Email;
        _linhas["membro"].Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["nome"] = nome, ["iniciais"] = Repositorio.Iniciais(nome), ["email"] = email,
            ["ativo"] = true, ["usuario_id"] = usuario.ToString(), ["criado_em"] = DateTime.Now.ToString("o"),
            ["empresa_id"] = empresa.ToString(), ["atualizado_em"] = Agora(),
        });
        Avisar(empresa, "membro", "INSERT");
    }

    // ---------------------------------------------------------------- tempo real

    public void Ligar(Canal canal) { lock (_cadeado) _canais.Add(canal); }

    public void Desligar(Canal canal) { lock (_cadeado) _canais.Remove(canal); }

    void Avisar(Guid? empresa, string tabela, string tipo)
    {
        var mensagem = new JsonObject
        {
            ["topic"] = "realtime:gea",
            ["event"] = "postgres_changes",
            ["payload"] = new JsonObject { ["data"] = new JsonObject { ["table"] = tabela, ["type"] = tipo } },
            ["ref"] = null,
        };
        foreach (var canal in _canais.Where(c => c.Usuario is { } u && EmpresaDe(u) == empresa && empresa is not null))
            _ = canal.EnviarAsync((JsonObject)mensagem.DeepClone());
    }

    // ---------------------------------------------------------------- peças

    Guid? EmpresaDe(Guid usuario) =>
        _perfis.TryGetValue(usuario, out var perfil) ? Guid.Parse(ComoTexto(perfil["empresa_id"])!) : null;

    /// <summary>Identificadores em minúsculas, para comparar do mesmo jeito venham como vierem.</summary>
    static void Normalizar(JsonObject linha)
    {
        foreach (var campo in linha.Select(p => p.Key).ToList())
            if ((campo == "id" || campo.EndsWith("_id") || campo == "depende_de") && Guid.TryParse(ComoTexto(linha[campo]), out var g))
                linha[campo] = g.ToString();
    }

    /// <summary>Compara como uuid quando os dois lados são uuid; senão, como texto.</summary>
    static bool Igual(JsonNode? valor, string? outro)
    {
        string? texto = ComoTexto(valor);
        if (texto is null || outro is null) return false;
        return Guid.TryParse(texto, out var a) && Guid.TryParse(outro, out var b) ? a == b : texto == outro;
    }

    public static string? ComoTexto(JsonNode? no) => no switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => no.ToJsonString(),
    };

    static string Agora() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);

    static string Sorteio(int tamanho, string alfabeto = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789") =>
        RandomNumberGenerator.GetString(alfabeto, tamanho);

    static (int, JsonNode?) Erro(int status, string mensagem, string? codigo = null) =>
        (status, new JsonObject { ["code"] = codigo, ["message"] = mensagem, ["msg"] = mensagem });
}

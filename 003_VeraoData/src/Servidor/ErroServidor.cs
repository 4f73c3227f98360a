namespace Verao.Data.Servidor;

/// <summary>
/// Falha devolvida pelo servidor do escritório, já nas palavras do programa.
/// </summary>
/// <remarks>
/// O servidor manda os erros em inglês; os mais comuns são traduzidos aqui para
/// a mensagem que a operadora vê na tela.
/// </remarks>
public sealed class ErroServidor : Exception
{
    /// <summary>HTTP status. 0 = não chegou a haver resposta (sem rede).</summary>
    public int Status { get; }

    /// <summary>Código SQLSTATE quando a falha veio do banco (ex.: <c>23505</c>).</summary>
    public string? Codigo { get; }

    /// <summary>
    /// Zero is never an HTTP status, so it can stand for "no response came back".
    /// </summary>
    public bool SemConexao => Status == 0;

    /// <summary>
    /// Sessão morta (HTTP 401/403). Distinto de <see cref="SemConexao"/> de propósito:
    /// "sem rede" pede para tentar de novo; "não autenticado" pede para <b>entrar de novo</b>.
    /// </summary>
    public bool NaoAutenticado => Status is 401 or 403;

    public ErroServidor(int status, string? codigo, string mensagem) : base(mensagem)
    {
        Status = status;
        Codigo = codigo;
    }

    /// <summary>
    /// The exception passed in is not kept; every network failure gets Status 0 and no code, so
    /// SemConexao is true and NaoAutenticado is false.
    /// </summary>
    public static ErroServidor DeRede(Exception e) =>
        new(0, null, "Sem conexão com o servidor. Verifique a internet e tente de novo.");

    /// <summary>
    /// Monta o erro a partir do corpo que o servidor devolve.
    /// A mensagem em inglês do servidor só vai para a tela se não houver tradução aqui.
    /// </summary>
    public static ErroServidor Da(int status, string? codigo, string? mensagem)
    {
        // Order matters: the SQLSTATE codes are checked first, then the server text in order, and
        // only the first match is used.
        string texto = codigo switch
        {
            "23505" => "Já existe um registro com esse valor.",
            "42501" => "Você não tem permissão para isso.",
            _ when mensagem is not null && mensagem.Contains("row-level security") =>
                "Você não tem permissão para gravar nesse escritório.",
            _ when mensagem is not null && mensagem.Contains("Invalid login credentials") =>
                "E-mail ou senha incorretos.",
            _ when mensagem is not null && mensagem.Contains("User already registered") =>
                "Já existe uma conta com esse e-mail.",
            _ when mensagem is not null && mensagem.Contains("Password should be") =>
                "A senha precisa ter pelo menos 6 caracteres.",
            _ => !string.IsNullOrWhiteSpace(mensagem)
                ? mensagem!
                : $"O servidor recusou a operação (código {status}).",
        };

        return new ErroServidor(status, codigo, texto);
    }
}

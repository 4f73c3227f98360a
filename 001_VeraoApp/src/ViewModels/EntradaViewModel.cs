/*
 * Drives a sign-in screen whose current step (sign in, sign up, password recovery, office setup)
 * is held in Passo and read from a Sessao. The titles, button text and Mostrando* flags are
 * computed from Passo, CodigoEnviado and TemConvite, and Avisar re-raises their change
 * notifications whenever one of those three changes. ConfirmarAsync validates the current step
 * with Validar, calls the matching Sessao method and puts any error in Recado. After a success it
 * either moves to the office step or raises Concluiu. TentarEntrarSozinhoAsync is the startup path
 * that tries a stored login before the screen is shown.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

/// Entrar, criar conta, pedir nova senha, e aí escritório.
public enum PassoEntrada { Entrar, Cadastrar, Escritorio, Recuperar }

public partial class EntradaViewModel : ViewModelBase
{
    public string[] Moedas { get; } = { "BRL", "USD", "EUR", "GBP" };
    private readonly Sessao _sessao;
    /// <summary>
    /// Raised only at the end of a successful ConfirmarAsync; TentarEntrarSozinhoAsync reports its
    /// success through its return value instead.
    /// </summary>
    public event Action? Concluiu;

    [ObservableProperty] public partial PassoEntrada Passo { get; set; } = PassoEntrada.Entrar;
    [ObservableProperty] public partial string Email { get; set; } = "";
    [ObservableProperty] public partial string Senha { get; set; } = "";
    [ObservableProperty] public partial string SenhaRepetida { get; set; } = "";
    [ObservableProperty] public partial string NomeUsuario { get; set; } = "";
    [ObservableProperty] public partial string NomeEscritorio { get; set; } = "";
    [ObservableProperty] public partial string Cnpj { get; set; } = "";
    [ObservableProperty] public partial string Moeda { get; set; } = "BRL";
    [ObservableProperty] public partial string CodigoConvite { get; set; } = "";

    [ObservableProperty]
    public partial string CodigoRecuperacao { get; set; } = "";

    [ObservableProperty]
    public partial bool CodigoEnviado { get; set; }

    [ObservableProperty]
    public partial bool TemConvite { get; set; }

    [ObservableProperty]
    public partial string Recado { get; set; } = "";

    [ObservableProperty] public partial bool Ocupado { get; set; }
    [ObservableProperty] public partial bool MostrarSenha { get; set; }

    public EntradaViewModel() : this(new Sessao(null))
    {
    }

    public EntradaViewModel(Sessao sessao)
    {
        _sessao = sessao;
    }

    /// <summary>
    /// The toolkit notifies only Passo itself, so this hook also refreshes every derived property
    /// through Avisar; it clears a message from the previous step and hides the password again.
    /// </summary>
    partial void OnPassoChanged(PassoEntrada value)
    {
        Recado = "";
        MostrarSenha = false;
        Avisar();
    }

    /// <summary>
    /// On the recovery step, CodigoEnviado switches the subtitle, the button text and which half of
    /// the form is shown.
    /// </summary>
    partial void OnCodigoEnviadoChanged(bool value) => Avisar();

    /// <summary>
    /// Switching between joining by invite and creating an office clears Recado, since a validation
    /// message from one form does not apply to the other.
    /// </summary>
    partial void OnTemConviteChanged(bool value)
    {
        Recado = "";
        Avisar();
    }

    /// <summary>
    /// TemRecado is derived from Recado, so without this the view would never see it change.
    /// </summary>
    partial void OnRecadoChanged(string value) => OnPropertyChanged(nameof(TemRecado));

    /// <summary>
    /// The default arm covers only Escritorio, the one remaining step.
    /// </summary>
    public string Titulo => Passo switch
    {
        PassoEntrada.Entrar => "Entrar",
        PassoEntrada.Cadastrar => "Criar conta",
        PassoEntrada.Recuperar => "Nova senha",
        _ => TemConvite ? "Entrar no escritório" : "Seu escritório",
    };

    public string Subtitulo => Passo switch
    {
        PassoEntrada.Entrar => "Use a conta do seu escritório.",
        PassoEntrada.Cadastrar => "Leva menos de um minuto.",
        PassoEntrada.Recuperar => CodigoEnviado
            ? "Enviei um código para o seu e-mail. Ele vale por uma hora."
            : "Diga o e-mail da conta e eu mando um código.",
        _ => TemConvite
            ? "Cole o código que chegou no seu e-mail."
            : "Estes dados aparecem nos documentos que o Verão gera.",
    };

    public string TextoBotao => Passo switch
    {
        PassoEntrada.Entrar => "Entrar",
        PassoEntrada.Cadastrar => "Criar conta",
        PassoEntrada.Recuperar => CodigoEnviado ? "Trocar a senha" : "Mandar o código",
        _ => TemConvite ? "Entrar" : "Criar escritório",
    };

    public string TextoAlternar => Passo == PassoEntrada.Entrar
        ? "Ainda não tenho conta"
        : "Já tenho conta";

    public bool MostrandoConta => Passo is PassoEntrada.Entrar or PassoEntrada.Cadastrar;
    public bool MostrandoCadastro => Passo == PassoEntrada.Cadastrar;
    public bool MostrandoEsqueci => Passo == PassoEntrada.Entrar;
    public bool MostrandoRecuperar => Passo == PassoEntrada.Recuperar;
    public bool MostrandoPedidoCodigo => Passo == PassoEntrada.Recuperar && !CodigoEnviado;
    public bool MostrandoTrocaSenha => Passo == PassoEntrada.Recuperar && CodigoEnviado;
    public bool MostrandoEscritorio => Passo == PassoEntrada.Escritorio;
    public bool MostrandoNovoEscritorio => Passo == PassoEntrada.Escritorio && !TemConvite;
    public bool MostrandoConvite => Passo == PassoEntrada.Escritorio && TemConvite;
    public bool TemRecado => !string.IsNullOrEmpty(Recado);

    /// <summary>
    /// Lists each computed property that depends on Passo, CodigoEnviado or TemConvite; a new one
    /// must be added here or the view keeps a stale value. TemRecado is raised separately from
    /// OnRecadoChanged.
    /// </summary>
    void Avisar()
    {
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(Subtitulo));
        OnPropertyChanged(nameof(TextoBotao));
        OnPropertyChanged(nameof(TextoAlternar));
        OnPropertyChanged(nameof(MostrandoConta));
        OnPropertyChanged(nameof(MostrandoCadastro));
        OnPropertyChanged(nameof(MostrandoEscritorio));
        OnPropertyChanged(nameof(MostrandoNovoEscritorio));
        OnPropertyChanged(nameof(MostrandoConvite));
        OnPropertyChanged(nameof(MostrandoEsqueci));
        OnPropertyChanged(nameof(MostrandoRecuperar));
        OnPropertyChanged(nameof(MostrandoPedidoCodigo));
        OnPropertyChanged(nameof(MostrandoTrocaSenha));
    }

    /// Limpa o código e as senhas, preservando o e-mail digitado, e vai
    /// para o passo de recuperação.
    public void EsqueciSenha()
    {
        // Email is left untouched; setting Passo last lets OnPassoChanged clear Recado and refresh
        // the view after the fields are reset.
        CodigoEnviado = false;
        CodigoRecuperacao = "";
        Senha = SenhaRepetida = "";
        Passo = PassoEntrada.Recuperar;
    }

    /// Volta para o passo de login preservando o e-mail digitado, assim
    /// o usuário não precisa redigitá-lo.
    public void VoltarParaEntrar()
    {
        CodigoEnviado = false;
        CodigoRecuperacao = "";
        Senha = SenhaRepetida = "";
        Passo = PassoEntrada.Entrar;
    }

    public void Alternar()
    {
        // From any step other than Entrar (sign up, recovery or office) this goes back to Entrar.
        Passo = Passo == PassoEntrada.Entrar ? PassoEntrada.Cadastrar : PassoEntrada.Entrar;
    }

    /// Ao abrir, tenta o login guardado antes de mostrar a tela.
    public async Task<bool> TentarEntrarSozinhoAsync()
    {
        // Any exception while resuming counts as not signed in, so startup falls back to showing
        // the screen instead of failing.
        try
        {
            if (!await _sessao.TentarRetomarAsync())
                return false;
        }
        catch
        {
            return false;
        }

        // A resumed session that still needs an office opens the office step, and returns false so
        // the screen stays visible.
        if (_sessao.PrecisaEscolherEscritorio)
        {
            Passo = PassoEntrada.Escritorio;
            return false;
        }

        return true;
    }

    public async Task ConfirmarAsync()
    {
        // Ignores repeated presses while a server call is still running.
        if (Ocupado)
            return;

        Recado = "";

        // Validation failures never reach the server; the message is shown and Ocupado stays
        // false.
        string? problema = Validar();
        if (problema is not null)
        {
            Recado = problema;
            return;
        }

        Ocupado = true;

        try
        {
            switch (Passo)
            {
                case PassoEntrada.Entrar:
                    await _sessao.EntrarAsync(Email.Trim(), Senha);
                    break;

                case PassoEntrada.Cadastrar:
                    await _sessao.CadastrarAsync(Email.Trim(), Senha);
                    break;

                case PassoEntrada.Recuperar:
                    // The first confirm on the recovery step only requests the code and stays on
                    // the step. This return still runs the finally block, so Ocupado is reset, but
                    // it skips the clearing and the session checks below.
                    if (!CodigoEnviado)
                    {
                        await _sessao.PedirRecuperacaoAsync(Email.Trim());
                        CodigoEnviado = true;
                        return;
                    }

                    // The second confirm sends the code and the new password; what follows depends
                    // on the Sessao flags checked after the try block.
                    await _sessao.RedefinirSenhaAsync(Email.Trim(), CodigoRecuperacao.Trim(), Senha);
                    break;

                case PassoEntrada.Escritorio:
                    if (TemConvite)
                        await _sessao.AceitarConviteAsync(CodigoConvite.Trim(), NomeUsuario.Trim());
                    else
                        await _sessao.CriarEscritorioAsync(NomeEscritorio.Trim(), NomeUsuario.Trim(), Cnpj.Trim(), Moeda);
                    break;
            }
        }
        catch (ErroServidor erro)
        {
            // Server errors are shown with their own message, other exceptions with a generic
            // connection message. In both cases the passwords are kept so the user can retry.
            Recado = erro.Message;
            return;
        }
        catch (Exception)
        {
            Recado = "Não consegui falar com o servidor. Verifique a conexão.";
            return;
        }
        finally
        {
            Ocupado = false;
        }

        // Passwords are cleared only after a successful call.
        Senha = SenhaRepetida = "";

        // This is checked before Autenticado, so a session that needs an office goes to the office
        // step instead of raising Concluiu.
        if (_sessao.PrecisaEscolherEscritorio)
        {
            Passo = PassoEntrada.Escritorio;
            return;
        }

        if (_sessao.Autenticado)
            Concluiu?.Invoke();
    }

    string? Validar()
    {
        switch (Passo)
        {
            case PassoEntrada.Entrar:
                if (!EmailPlausivel(Email)) return "Confira o e-mail.";
                if (Senha.Length == 0) return "Digite a senha.";
                break;

            case PassoEntrada.Recuperar:
                if (!EmailPlausivel(Email)) return "Confira o e-mail.";
                // Before the code is sent, only the e-mail is checked; the code and the new
                // passwords are checked on the second confirm.
                if (!CodigoEnviado) break;
                // The code must have at least 6 characters after trimming.
                if (CodigoRecuperacao.Trim().Length < 6) return "Digite o código que chegou no e-mail.";
                if (Senha.Length < 8) return "A senha nova precisa de pelo menos 8 caracteres.";
                if (Senha != SenhaRepetida) return "As duas senhas não são iguais.";
                break;

            case PassoEntrada.Cadastrar:
                if (!EmailPlausivel(Email)) return "Confira o e-mail.";
                if (Senha.Length < 8) return "A senha precisa de pelo menos 8 caracteres.";
                if (Senha != SenhaRepetida) return "As duas senhas não são iguais.";
                break;

            case PassoEntrada.Escritorio:
                if (NomeUsuario.Trim().Length < 2) return "Digite o seu nome.";
                // An invite code needs at least 10 characters after trimming. Cnpj and Moeda are
                // not validated on either branch.
                if (TemConvite && CodigoConvite.Trim().Length < 10) return "Cole o código completo do convite.";
                if (!TemConvite && NomeEscritorio.Trim().Length < 2) return "Digite o nome do escritório.";
                break;
        }

        return null;
    }

    static bool EmailPlausivel(string email)
    {
        string v = email.Trim();
        int arroba = v.IndexOf('@');
        return arroba > 0
            && v.LastIndexOf('.') > arroba + 1
            && v.Length > 5
            && !v.Contains(' ');
    }
}

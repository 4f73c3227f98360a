/*
 * Backs the settings screen by loading the office record and the user's profile from the server
 * through a Sessao, exposing them as bindable text and sending them back with PATCH requests.
 * CarregarAsync shares one running load between callers, and SalvarAsync refuses to run while that
 * load is in progress. The time-of-day light choice is read and written through the static
 * Luz.Escolha, and EscolherMomento re-announces every property derived from it. Failures become
 * the Recado message, which also drives TemRecado. Without a Sessao, loading, saving and inviting
 * return at once and the office fields count as editable.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.App.Tema;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

public partial class ConfiguracoesViewModel : ViewModelBase
{
    private readonly Sessao? _sessao;
    private readonly Action? _aoSair;
    /// <summary>
    /// True only while CarregarUmaVezAsync runs past its session check; SalvarAsync checks it so
    /// half-loaded fields are not written back.
    /// </summary>
    private bool _carregando;
    /// <summary>
    /// Holds the load in progress so concurrent CarregarAsync calls await the same task.
    /// </summary>
    private Task? _carga;

    [ObservableProperty]
    private string _nome = "";

    [ObservableProperty]
    private string _cnpj = "";

    [ObservableProperty]
    private string _emailEmpresa = "";

    [ObservableProperty]
    private string _telefone = "";

    [ObservableProperty]
    private string _cep = "";

    [ObservableProperty]
    private string _logradouro = "";

    [ObservableProperty]
    private string _numero = "";

    [ObservableProperty]
    private string _complemento = "";

    [ObservableProperty]
    private string _bairro = "";

    [ObservableProperty]
    private string _cidade = "";

    [ObservableProperty]
    private string _uf = "";

    [ObservableProperty]
    private string _moeda = "BRL";

    [ObservableProperty]
    private string _nomeUsuario = "";

    [ObservableProperty]
    private string _recado = "";

    /// <summary>
    /// Options offered for Moeda; a loaded code outside this list is still kept as it is.
    /// </summary>
    public string[] Moedas { get; } = { "BRL", "USD", "EUR", "GBP" };

    public ConfiguracoesViewModel()
    {
    }

    public ConfiguracoesViewModel(Sessao sessao, Action? aoSair = null)
    {
        _sessao = sessao;
        _aoSair = aoSair;
    }

    public string Titulo => "Configurações";

    public string Subtitulo => "Dados do escritório e da sua conta.";

    public string EmailUsuario => _sessao?.Usuario?.Email ?? "";

    public bool SeguirRelogio => Luz.Escolha == Momento.Relogio;

    public bool EhManha => Luz.Escolha == Momento.Manha;

    public bool EhTarde => Luz.Escolha == Momento.Tarde;

    public bool EhAnoitecer => Luz.Escolha == Momento.Anoitecer;

    public bool EhNoite => Luz.Escolha == Momento.Noite;

    public string HoraAgora
    {
        get
        {
            // A fixed moment ignores the clock; otherwise the text starts with the current time,
            // for example "São 14h05. ", followed by Sol.Resumo() when it returns one.
            if (Luz.Escolha != Momento.Relogio)
            {
                return "A luz fica parada nesta hora, em todas as telas.";
            }

            var agora = $"São {DateTime.Now:HH'h'mm}. ";
            var resumo = Sol.Resumo();
            return agora + (resumo != null ? resumo + " As cores acompanham." : "As cores mudam sozinhas ao longo do dia.");
        }
    }

    [RelayCommand]
    private void EscolherMomento(string qual)
    {
        // The command parameter must be a Momento member name; anything else leaves the choice
        // unchanged.
        if (!Enum.TryParse<Momento>(qual, out var momento))
        {
            return;
        }

        Luz.Escolha = momento;
        // These properties read Luz.Escolha directly and have no notifications of their own, so
        // they are raised here after it changes.
        foreach (var propriedade in new[]
                 {
                     nameof(SeguirRelogio), nameof(EhManha), nameof(EhTarde),
                     nameof(EhAnoitecer), nameof(EhNoite), nameof(HoraAgora)
                 })
        {
            OnPropertyChanged(propriedade);
        }
    }

    /// <summary>
    /// True with no session; otherwise follows the session's administrator flag, which the load
    /// refreshes.
    /// </summary>
    public bool PodeEditarEscritorio => _sessao?.EhAdministrador ?? true;

    public bool NaoPodeEditarEscritorio => !PodeEditarEscritorio;

    public bool TemRecado => !string.IsNullOrEmpty(Recado);

    public Task CarregarAsync()
    {
        // ??= starts a load only when none is pending; a second call during loading gets the same
        // task.
        return _carga ??= CarregarUmaVezAsync();
    }

    private async Task CarregarUmaVezAsync()
    {
        if (_sessao?.EmpresaId is not Guid id)
        {
            return;
        }

        _carregando = true;
        try
        {
            // The profile is refreshed first so the permission flags raised next reflect the
            // server.
            await _sessao.AtualizarPerfilAsync(default);
            OnPropertyChanged(nameof(PodeEditarEscritorio));
            OnPropertyChanged(nameof(NaoPodeEditarEscritorio));

            var linhas = await _sessao.ObterAsync<JsonArray>($"/empresa?select=*&id=eq.{id}", default);
            // The query filters by id, so one row is expected; a null or empty array leaves the
            // fields as they were.
            if (linhas != null && linhas.Count >= 1 && linhas[0] is JsonObject empresa)
            {
                Nome = Texto(empresa, "nome");
                Cnpj = Texto(empresa, "cnpj");
                EmailEmpresa = Texto(empresa, "email");
                Telefone = Texto(empresa, "telefone");
                Cep = Texto(empresa, "cep");
                Logradouro = Texto(empresa, "logradouro");
                Numero = Texto(empresa, "numero");
                Complemento = Texto(empresa, "complemento");
                Bairro = Texto(empresa, "bairro");
                Cidade = Texto(empresa, "cidade");
                Uf = Texto(empresa, "uf");
                var moeda = Texto(empresa, "moeda");
                // An empty currency falls back to BRL, the same default as the field.
                Moeda = string.IsNullOrEmpty(moeda) ? "BRL" : moeda;
            }

            NomeUsuario = _sessao.NomeUsuario ?? "";
            OnPropertyChanged(nameof(EmailUsuario));
        }
        catch (Exception erro)
        {
            // Any failure ends the load with a message instead of throwing to the caller.
            Recado = Recadinho(erro);
        }
        finally
        {
            _carregando = false;
            // Clearing the task lets a later CarregarAsync call fetch again, including after a
            // failure.
            _carga = null;
        }
    }

    public async Task SalvarAsync()
    {
        if (_sessao?.EmpresaId is not Guid empresaId || _carregando)
        {
            return;
        }

        Recado = "";
        // The name is checked after trimming and before any request, so " A " becomes "A" and is
        // rejected.
        if (Nome.Trim().Length < 2)
        {
            Recado = "O escritório precisa de um nome.";
            return;
        }

        try
        {
            // Non-administrators skip the office update but can still save their own name.
            if (PodeEditarEscritorio)
            {
                await _sessao.EnviarAsync<JsonArray>(HttpMethod.Patch, $"/empresa?id=eq.{empresaId}", new
                {
                    nome = Nome.Trim(),
                    cnpj = Cnpj.Trim(),
                    email = EmailEmpresa.Trim(),
                    telefone = Telefone.Trim(),
                    cep = Cep.Trim(),
                    logradouro = Logradouro.Trim(),
                    numero = Numero.Trim(),
                    complemento = Complemento.Trim(),
                    bairro = Bairro.Trim(),
                    cidade = Cidade.Trim(),
                    uf = Uf.Trim().ToUpperInvariant(),
                    moeda = Moeda
                }, default, false);
            }

            var usuario = _sessao.Usuario;
            // A blank user name is not sent, so it cannot erase the stored one.
            if (usuario is not null && NomeUsuario.Trim().Length > 0)
            {
                await _sessao.EnviarAsync<JsonArray>(HttpMethod.Patch, $"/perfil?id=eq.{usuario.Id}", new
                {
                    nome = NomeUsuario.Trim()
                }, default, false);
            }

            await _sessao.AtualizarPerfilAsync(default);
            // Reached only if every request above succeeded.
            Recado = "Salvo.";
        }
        catch (Exception erro)
        {
            Recado = Recadinho(erro);
        }
    }

    /// <summary>O e-mail de quem vai ser convidado e o código que o convite gerou.</summary>
    [ObservableProperty]
    private string _emailConvite = "";

    [ObservableProperty]
    private string _codigoConvite = "";

    /// <summary>Gera o código de convite para o e-mail; quem o recebe entra no escritório pela tela de entrada.</summary>
    public async Task ConvidarAsync()
    {
        if (_sessao is null)
        {
            return;
        }

        Recado = "";
        // The old code is cleared first so a failed invite leaves no stale code on screen.
        CodigoConvite = "";
        try
        {
            CodigoConvite = await _sessao.CriarConviteAsync(EmailConvite.Trim()) ?? "";
        }
        catch (Exception erro)
        {
            Recado = Recadinho(erro);
        }
    }

    public void Sair()
    {
        // The session is ended before the callback runs.
        _sessao?.Sair();
        _aoSair?.Invoke();
    }

    private static string Texto(JsonObject objeto, string chave)
    {
        // A missing key or JSON null yields an empty string; a non-string value makes GetValue
        // throw, which the load's catch turns into a message.
        return objeto[chave]?.GetValue<string>() ?? "";
    }

    private static string Recadinho(Exception erro)
    {
        // Only ErroServidor messages are shown as they are; any other exception gets a generic
        // connection message.
        if (erro is not ErroServidor erroServidor)
        {
            return "Não consegui falar com o servidor. Verifique a conexão.";
        }

        return erroServidor.Message;
    }

    partial void OnRecadoChanged(string value)
    {
        // TemRecado is derived from Recado, so it is re-raised on every change.
        OnPropertyChanged(nameof(TemRecado));
    }
}

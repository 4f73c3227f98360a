using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

/// <summary>
/// A trava de edição de uma ficha aberta (tarefa, projeto, contato, integrante), sobre a
/// <see cref="Tranca"/> do servidor. Sem sessão, nada trava.
/// </summary>
public partial class TravaDeFicha : ObservableObject
{
    private readonly string _tabela;
    private readonly Tranca? _tranca;

    public TravaDeFicha(string tabela, Sessao? sessao)
    {
        _tabela = tabela;
        _tranca = sessao is null ? null : new Tranca(sessao);
    }

    /// <summary>Outra pessoa está com a ficha aberta.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeEditar))]
    private bool _estaTravado;

    [ObservableProperty] private string _avisoTravado = "";

    public bool PodeEditar => !EstaTravado;

    /// <summary>Pega a trava da linha; se outra pessoa a tem, a ficha fica só para leitura.</summary>
    public async Task AbrirAsync(Guid linha)
    {
        EstaTravado = false;
        AvisoTravado = "";
        if (_tranca is null) return;
        if (await _tranca.PegarAsync(_tabela, linha) is not { } quem) return;
        AvisoTravado = $"{quem} está editando esta ficha agora. Dá para ler, mas não para mudar.";
        EstaTravado = true;
    }

    /// <summary>Solta a trava desta máquina.</summary>
    public async Task FecharAsync()
    {
        EstaTravado = false;
        AvisoTravado = "";
        if (_tranca is not null) await _tranca.SoltarAsync();
    }
}

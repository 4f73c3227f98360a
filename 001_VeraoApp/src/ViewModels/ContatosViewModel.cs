/*
 * Keeps the contact list and the contact record that is open in this tab. Changing the search text
 * or the role filter reloads the list from the repository. Opening a record sets Editando and asks
 * for the edit lock on that contact's id. Voltar and Excluir close the record and release the
 * lock. On Voltar, edits are committed only when the lock allows editing, so a record held by
 * someone else is closed without writing anything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core.Modelos;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

/// <summary>A aba Contatos: a lista com busca e filtro por papel, e a ficha do contato aberto.</summary>
public partial class ContatosViewModel : ViewModelBase
{
    private readonly Repositorio _repo;

    public ContatosViewModel(Repositorio repo, Sessao? sessao = null)
    {
        _repo = repo;
        // The lock is keyed by the "contato" table name. Without a session there is no Tranca, so
        // the record is never read-only.
        Trava = new TravaDeFicha("contato", sessao);
        Carregar();
    }

    public TravaDeFicha Trava { get; }

    public ObservableCollection<ContatoViewModel> Contatos { get; } = [];
    public bool TemContatos => Contatos.Count > 0;

    [ObservableProperty] private string _busca = "";

    /// <summary>O papel filtrado; nulo mostra todos.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FiltroTodos), nameof(FiltroClientes), nameof(FiltroFornecedores), nameof(FiltroColaboradores))]
    private PapelContato? _papel;

    public bool FiltroTodos => Papel is null;
    public bool FiltroClientes => Papel == PapelContato.Cliente;
    public bool FiltroFornecedores => Papel == PapelContato.Fornecedor;
    public bool FiltroColaboradores => Papel == PapelContato.Colaborador;

    /// <summary>O contato aberto na ficha.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Formulario), nameof(EstaEditando), nameof(EstaListando))]
    private ContatoViewModel? _editando;

    public ContatoViewModel? Formulario => Editando;
    public bool EstaEditando => Editando is not null;
    public bool EstaListando => Editando is null;

    partial void OnBuscaChanged(string value) => Carregar();
    partial void OnPapelChanged(PapelContato? value) => Carregar();

    public void Carregar()
    {
        // The list is cleared and refilled with new row view models. TemContatos is raised by hand
        // because changes to the collection do not notify that property.
        Contatos.Clear();
        foreach (var c in _repo.ListarContatos(Busca, Papel))
            Contatos.Add(new ContatoViewModel(c, _repo));
        OnPropertyChanged(nameof(TemContatos));
    }

    [RelayCommand]
    private void Filtrar(string qual) => Papel = qual switch
    {
        "cliente" => PapelContato.Cliente,
        "fornecedor" => PapelContato.Fornecedor,
        "colaborador" => PapelContato.Colaborador,
        _ => null,
    };

    [RelayCommand]
    private void Novo()
    {
        var id = _repo.CriarContato();
        // Finds the new row by calling ListarContatos without the search and role arguments,
        // because the current filter might hide it. First throws if the new id is not in the
        // result.
        Abrir(new ContatoViewModel(_repo.ListarContatos().First(c => c.Id == id), _repo));
    }

    /// <summary>Abre a ficha e pede a trava dela.</summary>
    public void Abrir(ContatoViewModel contato)
    {
        Editando = contato;
        // The lock request is not awaited. The record shows at once and becomes read-only later if
        // AbrirAsync finds that someone else holds the lock.
        _ = Trava.AbrirAsync(contato.Id);
    }

    [RelayCommand]
    private void Voltar()
    {
        if (Editando is null) return;
        // Pending field edits are written only when this machine may edit the record.
        if (Trava.PodeEditar) Editando.ConfirmarTudo();
        Editando = null;
        _ = Trava.FecharAsync();
        Carregar();
    }

    public void Excluir(ContatoViewModel contato)
    {
        // Deleting the contact that is open closes its record and releases the lock before the row
        // is removed.
        if (Editando?.Id == contato.Id)
        {
            Editando = null;
            _ = Trava.FecharAsync();
        }
        _repo.ExcluirContato(contato.Id);
        Carregar();
    }
}

/*
 * Uses the same list-and-record pattern as contacts, but for team members, and inactive members
 * are listed too. After creating a member, returning from a record and deleting a member, it calls
 * the _aoMudar callback supplied by the owner, so the owner can react to changes in the team.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.App.ViewModels;

/// <summary>A aba Equipe: todos os integrantes, os desligados também, e a ficha do integrante aberto.</summary>
public partial class EquipeViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    private readonly Action _aoMudar;

    public EquipeViewModel(Repositorio repo, Action aoMudar, Sessao? sessao = null)
    {
        _repo = repo;
        _aoMudar = aoMudar;
        // The lock is keyed by the "membro" table name. Without a session, the lock never makes
        // the record read-only.
        Trava = new TravaDeFicha("membro", sessao);
        Carregar();
    }

    public TravaDeFicha Trava { get; }

    public ObservableCollection<MembroViewModel> Membros { get; } = [];
    public bool TemMembros => Membros.Count > 0;

    /// <summary>O integrante aberto na ficha.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Formulario), nameof(EstaEditando), nameof(EstaListando))]
    private MembroViewModel? _editando;

    public MembroViewModel? Formulario => Editando;
    public bool EstaEditando => Editando is not null;
    public bool EstaListando => Editando is null;

    public void Carregar()
    {
        Membros.Clear();
        // Passing incluirInativos: true lets former members stay visible and open for editing.
        foreach (var m in _repo.ListarMembros(incluirInativos: true))
            Membros.Add(new MembroViewModel(m, _repo));
        OnPropertyChanged(nameof(TemMembros));
    }

    [RelayCommand]
    private void Novo()
    {
        var id = _repo.CriarMembro();
        // The owner is told about the new member before its record opens. The ! asserts that the
        // member that was just created can be read back.
        _aoMudar();
        Abrir(new MembroViewModel(_repo.ObterMembro(id)!, _repo));
    }

    /// <summary>Abre a ficha e pede a trava dela.</summary>
    public void Abrir(MembroViewModel membro)
    {
        Editando = membro;
        _ = Trava.AbrirAsync(membro.Id);
    }

    [RelayCommand]
    private void Voltar()
    {
        if (Editando is null) return;
        // Commits only when the lock is ours. The list reload and the owner callback run in either
        // case.
        if (Trava.PodeEditar) Editando.ConfirmarTudo();
        Editando = null;
        _ = Trava.FecharAsync();
        Carregar();
        _aoMudar();
    }

    /// <summary>Quantas tarefas o integrante tem — a confirmação da exclusão diz.</summary>
    public int ContarTarefas(MembroViewModel membro) => _repo.ContarTarefasDoMembro(membro.Id);

    public void Excluir(MembroViewModel membro)
    {
        // Deleting the member that is open first closes the record and releases its lock.
        if (Editando?.Id == membro.Id)
        {
            Editando = null;
            _ = Trava.FecharAsync();
        }
        _repo.ExcluirMembro(membro.Id);
        Carregar();
        _aoMudar();
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>Um item do checklist da ficha: marcar grava na hora; o texto grava ao confirmar.</summary>
public partial class ItemChecklistViewModel : ViewModelBase
{
    private readonly Repositorio _repo;
    private readonly Action _aoMudar;
    private string _gravado;

    public ItemChecklistViewModel(ItemChecklist item, Repositorio repo, Action aoMudar)
    {
        _repo = repo;
        _aoMudar = aoMudar;
        _gravado = item.Texto;
        Id = item.Id;
        _texto = item.Texto;
        _feito = item.Feito;
    }

    public Guid Id { get; }

    [ObservableProperty] private string _texto;
    [ObservableProperty] private bool _feito;

    partial void OnFeitoChanged(bool value)
    {
        _repo.SalvarItemChecklist(Id, _gravado, value);
        _aoMudar();
    }

    /// <summary>Texto em branco volta ao gravado; só grava quando mudou.</summary>
    public void ConfirmarTexto()
    {
        var texto = Texto.Trim();
        Texto = texto.Length == 0 ? _gravado : texto;
        if (Texto == _gravado) return;
        _gravado = Texto;
        _repo.SalvarItemChecklist(Id, Texto, Feito);
    }
}

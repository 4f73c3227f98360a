using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Verao.Core.Modelos;
using Verao.Data;

namespace Verao.App.ViewModels;

/// <summary>Como o modelo aberto se mostra: a lista de etapas ou o cronograma.</summary>
public enum VisaoModelo { Lista, Cronograma }

/// <summary>Uma etapa do modelo aberto: o nome editável, as tarefas dela e o total de dias.</summary>
public partial class EtapaDoModeloViewModel : ViewModelBase
{
    private readonly List<ModeloTarefa> _tarefas;
    private readonly Repositorio _repo;
    private readonly Action _aoMudar;

    public EtapaDoModeloViewModel(string etapa, List<ModeloTarefa> tarefas, Repositorio repo, Action aoMudar, bool recolhida)
    {
        Original = etapa;
        _titulo = etapa;
        _tarefas = tarefas;
        _repo = repo;
        _aoMudar = aoMudar;
        _recolhida = recolhida;
    }

    /// <summary>O nome da etapa quando ela foi carregada.</summary>
    public string Original { get; }

    [ObservableProperty] private string _titulo;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Aberta))]
    private bool _recolhida;

    public bool Aberta => !Recolhida;

    /// <summary>As linhas da etapa, postas pelo <see cref="ModelosViewModel"/>.</summary>
    public ObservableCollection<ModeloTarefaViewModel> Tarefas { get; } = [];

    public string TotalEmDias
    {
        get
        {
            var dias = _tarefas.Sum(t => t.DuracaoDias);
            return dias == 1 ? "1 dia" : $"{dias} dias";
        }
    }

    [RelayCommand]
    private void Alternar() => Recolhida = !Recolhida;

    /// <summary>Renomeia a etapa em cada tarefa dela, quando o nome mudou; chamar de novo não faz nada.</summary>
    public void Confirmar()
    {
        var nome = Titulo.Trim();
        Titulo = nome;
        if (_tarefas.All(t => t.Etapa == nome)) return;
        foreach (var tarefa in _tarefas)
        {
            tarefa.Etapa = nome;
            _repo.SalvarTarefaDoModelo(tarefa);
        }
        _aoMudar();
    }
}

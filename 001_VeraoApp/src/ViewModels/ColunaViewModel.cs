/*
 * View model for one board column: its name, an editing flag, draft text for a new task, and the
 * observable list of tasks it holds.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Verao.App.ViewModels;

public partial class ColunaViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _nome;

    [ObservableProperty]
    private bool _editando;

    [ObservableProperty]
    private string _novaTarefa = "";

    public Guid Id { get; }

    public bool Conclui { get; }

    public ObservableCollection<TarefaViewModel> Tarefas { get; } = new();

    public ColunaViewModel(Guid id, string nome, bool conclui)
    {
        Id = id;
        Nome = nome;
        Conclui = conclui;
        // Contagem is computed from Tarefas.Count, so every add or remove must re-announce it
        // here.
        Tarefas.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Contagem));
    }

    public string Contagem => Tarefas.Count.ToString();
}

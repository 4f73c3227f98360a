using CommunityToolkit.Mvvm.ComponentModel;

namespace Verao.App.ViewModels;

/// <summary>Base observável de todo view model; o ViewLocator acha a tela de quem herda dela.</summary>
public abstract class ViewModelBase : ObservableObject { }

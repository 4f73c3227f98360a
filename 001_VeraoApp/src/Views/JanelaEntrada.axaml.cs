using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Verao.App.ViewModels;

namespace Verao.App.Views;

/// <summary>A janela de entrada: conta, recuperação de senha e escritório, antes do aplicativo.</summary>
public partial class JanelaEntrada : Window
{
    public JanelaEntrada()
    {
        InitializeComponent();
    }

    private EntradaViewModel? Modelo => DataContext as EntradaViewModel;

    private async void Confirmar_Click(object? sender, RoutedEventArgs e)
    {
        if (Modelo is { } modelo) await modelo.ConfirmarAsync();
    }

    private void Alternar_Click(object? sender, RoutedEventArgs e) => Modelo?.Alternar();

    private void Esqueci_Click(object? sender, RoutedEventArgs e) => Modelo?.EsqueciSenha();

    private void Voltar_Click(object? sender, RoutedEventArgs e) => Modelo?.VoltarParaEntrar();

    // Enter confirma o passo, de qualquer campo.
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Enter || Modelo is not { } modelo) return;
        e.Handled = true;
        await modelo.ConfirmarAsync();
    }
}

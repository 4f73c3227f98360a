/*
 * Code-behind that forwards this control's UI events to the MembroViewModel in its DataContext.
 * Buttons set the model's Ativo flag, each field's loss of focus calls its matching Confirmar
 * method, and Enter or Escape confirms all fields at once. Every handler does nothing when the
 * DataContext is not that view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Verao.App.ViewModels;

namespace Verao.App.Views;
public partial class MembroView : UserControl
{
    public MembroView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Re-read on each access, so it follows DataContext changes; null when the context is absent
    /// or of another type.
    /// </summary>
    private MembroViewModel? Modelo
        => DataContext as MembroViewModel;

    private void Ativar_Click(
        object? sender,
        RoutedEventArgs e)
    {
        if (Modelo is not null)
        {
            Modelo.Ativo = true;
        }
    }

    private void Desligar_Click(
        object? sender,
        RoutedEventArgs e)
    {
        if (Modelo is not null)
        {
            Modelo.Ativo = false;
        }
    }
    private void Nome_LostFocus(
        object? sender,
        RoutedEventArgs e)
        => Modelo?.ConfirmarNome();

    private void Documento_LostFocus(
        object? sender,
        RoutedEventArgs e)
        => Modelo?.ConfirmarDocumento();

    private void Telefone_LostFocus(
        object? sender,
        RoutedEventArgs e)
        => Modelo?.ConfirmarTelefone();

    private void Cep_LostFocus(
        object? sender,
        RoutedEventArgs e)
        => Modelo?.ConfirmarCep();

    private void Uf_LostFocus(
        object? sender,
        RoutedEventArgs e)
        => Modelo?.ConfirmarUf();

    private void Texto_LostFocus(
        object? sender,
        RoutedEventArgs e)
        => Modelo?.ConfirmarTexto();

    private void Campo_KeyDown(
        object? sender,
        KeyEventArgs e)
    {
        // Other keys return unhandled and reach the field as usual.
        if (e.Key != Key.Enter &&
            e.Key != Key.Escape)
            return;

        Modelo?.ConfirmarTudo();

        // Focus moves from the field to the control itself, and Handled keeps the key from
        // bubbling further.
        Focus();
        e.Handled = true;
    }

    private void Observacoes_KeyDown(
        object? sender,
        KeyEventArgs e)
    {
        // Only Escape confirms here, so Enter is left to the notes field itself.
        if (e.Key != Key.Escape)
            return;

        Modelo?.ConfirmarTudo();

        Focus();
        e.Handled = true;
    }

}

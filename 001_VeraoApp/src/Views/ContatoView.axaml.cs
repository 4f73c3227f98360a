/*
 * Code-behind for the contact form that forwards field events to the ContatoViewModel found in
 * DataContext: losing focus confirms that one field, and the key handlers confirm every field
 * before taking focus off the input.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Verao.App.ViewModels;

namespace Verao.App.Views;

public partial class ContatoView : UserControl
{
    public ContatoView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Re-read on every event, so it is null whenever DataContext is unset or another type, and
    /// each handler then does nothing.
    /// </summary>
    private ContatoViewModel? Modelo => DataContext as ContatoViewModel;

    private void Nome_LostFocus(object? sender, RoutedEventArgs e)
        => Modelo?.ConfirmarNome();

    private void Documento_LostFocus(object? sender, RoutedEventArgs e)
        => Modelo?.ConfirmarDocumento();

    private void Telefone_LostFocus(object? sender, RoutedEventArgs e)
        => Modelo?.ConfirmarTelefone();

    private void Cep_LostFocus(object? sender, RoutedEventArgs e)
        => Modelo?.ConfirmarCep();

    private void Uf_LostFocus(object? sender, RoutedEventArgs e)
        => Modelo?.ConfirmarUf();

    private void Texto_LostFocus(object? sender, RoutedEventArgs e)
        => Modelo?.ConfirmarTexto();

    // Enter ou Esc confirma tudo e tira o foco do campo.
    private void Campo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Escape)
            return;
        Modelo?.ConfirmarTudo();
        // Focusing the UserControl itself takes focus away from the text box being edited.
        Focus();
        // Marks the key as consumed so it goes no further up the tree.
        e.Handled = true;
    }

    // Observações aceitam Enter como quebra de linha; Esc confirma.
    private void Observacoes_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        Modelo?.ConfirmarTudo();
        Focus();
        e.Handled = true;
    }
}

using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Verao.App.Views;

/// <summary>
/// Diálogo de aviso/confirmação próprio do Verão. Vive dentro do app e usa
/// os recursos <c>Fundo</c> e <c>Texto2</c> do tema.
/// </summary>
public partial class AvisoDialog : Window
{
    private bool _resposta;

    public AvisoDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Mostra um aviso simples, sem o botão de cancelar. O operador
    /// só clica em "Entendi".
    /// </summary>
    public static async Task Informar(Window dono, string titulo, string mensagem)
    {
        var janela = new AvisoDialog();
        janela.Configurar(titulo, mensagem, textoConfirmar: "Entendi", comCancelar: false);
        // The answer is ignored here; awaiting only keeps the caller waiting until the notice
        // closes.
        await janela.ShowDialog<bool>(dono);
    }

    /// <summary>
    /// Configura os textos antes de abrir. O botão de confirmar é o da direita
    /// (o caminho que destrói ou descarta), e o de cancelar é o da esquerda.
    /// </summary>
    public void Configurar(
        string titulo,
        string mensagem,
        string textoConfirmar = "Apagar",
        bool comCancelar = true)
    {
        Titulo.Text = titulo;
        Mensagem.Text = mensagem;
        BotaoConfirmar.Content = textoConfirmar;
        // With cancel hidden, the confirm button is the only button left to close the dialog.
        BotaoCancelar.IsVisible = comCancelar;
    }

    /// <summary>Mostra e devolve <c>true</c> se o operador confirmou.</summary>
    public static async Task<bool> Perguntar(
        Window dono,
        string titulo,
        string mensagem,
        string textoConfirmar = "Apagar")
    {
        var janela = new AvisoDialog();
        janela.Configurar(titulo, mensagem, textoConfirmar);
        // If the window closes without a value from a button, ShowDialog yields default(bool), so
        // that counts as not confirmed.
        return await janela.ShowDialog<bool>(dono);
    }

    private void AoTeclar(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Fechar(false);
        if (e.Key == Key.Enter) Fechar(true);
    }

    private void Confirmar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Fechar(true);
    }

    private void Cancelar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Fechar(false);
    }

    private void Fechar(bool resposta)
    {
        _resposta = resposta;
        // The value passed to Close is what ShowDialog returns to the caller.
        Close(_resposta);
    }
}

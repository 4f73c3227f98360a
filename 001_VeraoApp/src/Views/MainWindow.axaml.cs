using Avalonia.Controls;
using Avalonia.Input;
using Verao.App.Tema;

namespace Verao.App.Views;

/// <summary>A janela do aplicativo: o trilho das seções e a seção escolhida.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    // F12 tira a prévia da janela em cada momento do dia.
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.F12) return;
        e.Handled = true;
        var feitas = await Previa.GerarAsync(this);
        await AvisoDialog.Informar(this, "Prévia pronta", $"{feitas} imagens em {Previa.Pasta}.");
    }
}

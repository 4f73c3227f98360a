/*
 * Starts the desktop program: it runs the update hook first, sets pt-BR as the default culture for
 * every thread, then builds the Avalonia app around App and hands control to the classic desktop
 * lifetime.
 */
using Avalonia;
using System;
using System.Globalization;
using Verao.App.Tema;

namespace Verao.App;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Atualizador.Preparar();
        var cultura = new CultureInfo("pt-BR");
        CultureInfo.DefaultThreadCurrentCulture = cultura;
        CultureInfo.DefaultThreadCurrentUICulture = cultura;
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

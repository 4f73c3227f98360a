/*
 * Renders the window to a PNG once for each of four fixed moments, switching Luz.Escolha before
 * each capture. It returns how many images were saved. The finally block restores the earlier
 * choice even if a render or save throws; that assignment also rewrites the stored choice.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Verao.Data;

namespace Verao.App.Tema;

/// <summary>
/// Gera uma imagem da janela em cada momento do dia, numa pasta do aplicativo.
/// </summary>
public static class Previa
{
	static readonly Momento[] Horas = { Momento.Manha, Momento.Tarde, Momento.Anoitecer, Momento.Noite };

	public static string Pasta => System.IO.Path.Combine(PastaDoAplicativo.Raiz(), "previa");

	/// <summary>Devolve quantas imagens foram feitas.</summary>
	public static async Task<int> GerarAsync(Window janela)
	{
		System.IO.Directory.CreateDirectory(Pasta);
		var antes = Luz.Escolha;
		var carimbo = DateTime.Now.ToString("yyyy-MM-dd-HHmm");
		var largura = (int)System.Math.Round(janela.Bounds.Width);
		var altura = (int)System.Math.Round(janela.Bounds.Height);
		// The check returns before Escolha is touched, so a window without size leaves nothing to
		// restore.
		if (largura <= 0 || altura <= 0)
		{
			return 0;
		}
		var feitas = 0;
		try
		{
			foreach (var momento in Horas)
			{
				Luz.Escolha = momento;
				// The yield, the Render-priority jobs and the delay give the new brushes time to
				// reach the window before it is captured.
				await Task.Yield();
				Dispatcher.UIThread.RunJobs(DispatcherPriority.Render);
				await Task.Delay(120);
				using var bmp = new RenderTargetBitmap(new Avalonia.PixelSize(largura, altura), new Avalonia.Vector(96, 96));
				bmp.Render(janela);
				// Files written in the same minute share the stamp, so they overwrite each other.
				var nome = carimbo + "-" + momento.ToString().ToLowerInvariant() + ".png";
				bmp.Save(System.IO.Path.Combine(Pasta, nome), PngBitmapEncoderOptions.Default);
				feitas++;
			}
		}
		finally
		{
			Luz.Escolha = antes; // deixa o que o utilizador tinha escolhido
		}
		return feitas;
	}
}

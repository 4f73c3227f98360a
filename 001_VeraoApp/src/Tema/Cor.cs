using System;
using Avalonia.Media;

namespace Verao.App.Tema;

/// <summary>Contas de cor da paleta: mistura, contraste (WCAG 2) e o empurrão até um contraste mínimo.</summary>
internal static class Cor
{
	/// <summary>Mistura canal a canal: <paramref name="t"/> 0 devolve a primeira cor, 1 a segunda.</summary>
	public static Color Misturar(this Color de, Color ate, double t)
	{
		byte Canal(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
		return Color.FromArgb(Canal(de.A, ate.A), Canal(de.R, ate.R), Canal(de.G, ate.G), Canal(de.B, ate.B));
	}

	/// <summary>Razão de contraste entre duas cores, de 1 a 21, pela luminância relativa.</summary>
	public static double Contraste(Color a, Color b)
	{
		double la = Luminancia(a), lb = Luminancia(b);
		return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
	}

	/// <summary>
	/// Aproxima a cor do preto (com <paramref name="escuroFundo"/>) ou do branco até ela ter
	/// <paramref name="minimo"/> de contraste sobre <paramref name="fundo"/>.
	/// </summary>
	public static Color Ajustar(this Color cor, Color fundo, double minimo, bool escuroFundo) =>
		Empurrar(cor, fundo, minimo, escuroFundo ? Colors.Black : Colors.White);

	/// <summary>
	/// Afasta a cor de <paramref name="sobre"/>: para o branco com <paramref name="escuro"/>,
	/// senão para o preto, até o contraste chegar a <paramref name="minimo"/>.
	/// </summary>
	public static Color Afastar(this Color cor, Color sobre, double minimo, bool escuro) =>
		Empurrar(cor, sobre, minimo, escuro ? Colors.White : Colors.Black);

	static Color Empurrar(Color cor, Color contra, double minimo, Color destino)
	{
		for (var passo = 0; passo <= 50; passo++)
		{
			var tentativa = cor.Misturar(destino, passo / 50.0);
			if (Contraste(tentativa, contra) >= minimo)
			{
				return tentativa;
			}
		}
		return destino;
	}

	static double Luminancia(Color c)
	{
		static double Linear(byte canal)
		{
			var v = canal / 255.0;
			return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
		}
		return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
	}
}

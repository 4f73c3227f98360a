/*
 * Builds the named colors for a fractional hour. The hour picks the day or night table, and
 * background, surface and accent are interpolated between the two neighbouring rows. Every other
 * tone is then derived from those three through Misturar, Ajustar and Afastar, each with a minimum
 * contrast target. The result is a dictionary keyed by resource name.
 */
using Avalonia.Media;

namespace Verao.App.Tema;

/// <summary>
/// As cores de cada hora: fundo, superfície e marca interpolados entre pontos do dia ou da noite;
/// os demais tons derivados deles com contraste mínimo.
/// </summary>
internal static class Paleta
{
	/// <summary>
	/// These bounds match the first and last rows of the tables, and Sol declares the same pair
	/// when it maps the real clock onto this range.
	/// </summary>
	public const double Aurora = 6.2;
	public const double Crepusculo = 19.6;

	static Color C(string s) => Color.Parse(s);

	/// <summary>No escuro até a aurora; do crepúsculo em diante.</summary>
	public static bool EhNoite(double hora) => hora < Aurora || hora >= Crepusculo;

	/// <summary>
	/// Each row is an hour followed by background, surface and accent. Hours must ascend, because
	/// Bases searches for the first pair of rows that encloses the hour.
	/// </summary>
	static readonly (double h, string p, string s, string m)[] Claro =
	{
		(6.2,  "#F1F0F1", "#FBFBFC", "#A8695F"),
		(10.0, "#F3F2F1", "#FDFDFC", "#B06A5C"),
		(14.0, "#F5F4F1", "#FEFDFB", "#B76B57"),
		(18.0, "#F6F3EE", "#FFFCF7", "#BB6F58"),
		(19.6, "#EDE5DC", "#FAF4EC", "#B25E43")
	};

	/// <summary>
	/// Hours past 24 carry the night across midnight; 30.2 is Aurora plus 24.
	/// </summary>
	static readonly (double h, string p, string s, string m)[] Escuro =
	{
		(19.6, "#241E20", "#2F2829", "#D08466"),
		(22.0, "#1B181D", "#252126", "#CC7E62"),
		(26.0, "#161418", "#201D21", "#C87A5E"), // 02h
		(30.2, "#1D1A20", "#272329", "#CE8064")  // 06h12
	};

	static readonly Color TintaClara = C("#1F1B18");    // quase preto quente
	static readonly Color TintaEscura = C("#F0EAE5");   // quase branco quente
	static readonly Color SobreNoEscuro = C("#241E1A");

	/// <summary>Fundo, superfície e marca da hora, interpolados entre os pontos vizinhos da tabela.</summary>
	static (Color, Color, Color) Bases(double hora, bool escuro)
	{
		var tabela = escuro ? Escuro : Claro;
		// Early-morning hours are shifted onto the night table's 19.6–30.2 scale: 2.0 becomes
		// 26.0, landing on the 02h row.
		var h = escuro && hora < Aurora ? hora + 24 : hora;
		var de = tabela[0];
		var ate = tabela[0];
		var t = 0.0;
		// An hour at or beyond the last row is held at that row. One below the first row keeps the
		// first row, since de and ate start there with t = 0.
		if (h >= tabela[tabela.Length - 1].h)
		{
			de = tabela[tabela.Length - 1];
			ate = tabela[tabela.Length - 1];
		}
		else
		{
			for (var i = 0; i < tabela.Length - 1; i++)
			{
				if (h >= tabela[i].h && h <= tabela[i + 1].h)
				{
					de = tabela[i];
					ate = tabela[i + 1];
					// For example, a day hour of 12.0 falls between 10.0 and 14.0, giving t = 0.5.
					t = (h - de.h) / (ate.h - de.h);
					break;
				}
			}
		}
		return (C(de.p).Misturar(C(ate.p), t), C(de.s).Misturar(C(ate.s), t), C(de.m).Misturar(C(ate.m), t));
	}

	/// <summary>Todas as tintas da hora, pelo nome do recurso.</summary>
	public static System.Collections.Generic.Dictionary<string, Color> Para(double hora)
	{
		var escuro = EhNoite(hora);
		var (fundoC, sup, marca) = Bases(hora, escuro);
		var tinta = escuro ? TintaEscura : TintaClara;
		var sobre = escuro ? SobreNoEscuro : Colors.White;
		var claroNoEscuro = !escuro;
		var tintas = new System.Collections.Generic.Dictionary<string, Color>(25)
		{
			["Fundo"] = fundoC,
			["Superficie"] = sup,
			["SuperficieAlta"] = sup.Misturar(escuro ? tinta : Colors.White, escuro ? 0.10 : 0.55),
			["Linha"] = sup.Misturar(tinta, escuro ? 0.14 : 0.11),
			["Realce"] = fundoC.Misturar(tinta, escuro ? 0.07 : 0.05),
			["Texto"] = tinta.Ajustar(sup, 12.0, escuroFundo: claroNoEscuro),
			["Texto2"] = tinta.Misturar(fundoC, 0.30).Ajustar(fundoC, 7.0, escuroFundo: claroNoEscuro),
			["Texto3"] = tinta.Misturar(fundoC, 0.52).Ajustar(fundoC, 4.6, escuroFundo: claroNoEscuro),
			["LinhaForte"] = tinta.Misturar(fundoC, 0.66).Ajustar(fundoC, 3.0, escuroFundo: claroNoEscuro),
		};
		// The accent is moved away from the color drawn on top of it, to a contrast target of 5.0.
		var marcaBase = marca.Afastar(sobre, 5.0, escuro);
		tintas["Marca"] = marcaBase;
		tintas["MarcaSuave"] = sup.Misturar(marcaBase, escuro ? 0.20 : 0.14);
		tintas["MarcaForte"] = marcaBase.Ajustar(tintas["MarcaSuave"], 4.5, escuroFundo: claroNoEscuro);
		tintas["SobreMarca"] = sobre;
		var s = 1.0;
		// Starting from pure sobre, the mix steps down by 0.02 while the next step still keeps 4.5
		// contrast against the accent. If 0.60 passes and 0.58 fails, s stays 0.60.
		while (s > 0 && Cor.Contraste(marcaBase.Misturar(sobre, s - 0.02), marcaBase) >= 4.5)
		{
			s -= 0.02;
		}
		tintas["SobreMarcaFraca"] = marcaBase.Misturar(sobre, s);
		tintas["MarcaVeu"] = marcaBase.Afastar(sobre, 7.5, escuro);
		tintas["MarcaVeu2"] = marcaBase.Afastar(sobre, 8.8, escuro);
		tintas["MarcaVeuLinha"] = tintas["MarcaVeu"].Misturar(sobre, 0.45).Ajustar(tintas["MarcaVeu"], 3.0, escuroFundo: escuro);
		// The status colors start from fixed tones adjusted against the background. alerta is kept
		// so AlertaSuave can mix it into the surface.
		var alerta = C("#9E3B4E").Ajustar(fundoC, 4.5, escuroFundo: claroNoEscuro);
		tintas["Alerta"] = alerta;
		tintas["Atencao"] = C("#A8802F").Ajustar(fundoC, 4.5, escuroFundo: claroNoEscuro);
		tintas["Bom"] = C("#5F7F63").Ajustar(fundoC, 4.5, escuroFundo: claroNoEscuro);
		tintas["AlertaSuave"] = sup.Misturar(alerta, escuro ? 0.20 : 0.12);
		return tintas;
	}
}

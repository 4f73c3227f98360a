using System;
using System.Globalization;
using System.IO;
using Avalonia.Platform;

namespace Verao.App.Tema;

/// <summary>
/// Nascer e pôr do sol de hoje, onde a pessoa está. O lugar vem do fuso do computador, por uma
/// tabela de fusos que vem no aplicativo: sem rede e sem GPS. A conta segue as fórmulas
/// aproximadas da NOAA. O resultado é guardado por dia.
/// </summary>
internal static class Sol
{
	/// <summary>
	/// Must match Paleta.Aurora and Paleta.Crepusculo, since Canonica maps onto Paleta's ramp.
	/// </summary>
	public const double Aurora = 6.2;
	public const double Crepusculo = 19.6;

	static (double Lat, double Lon)? _lugar;
	static DateOnly _dia;
	static (double Nasce, double Põe)? _hoje;

	public static (double Lat, double Lon)? Lugar => _lugar ??= Descobrir();

	static (double, double)? Descobrir()
	{
		try
		{
			var win = TimeZoneInfo.Local.Id;
			// On Windows the local id is a Windows name and is converted; elsewhere it is already
			// IANA and is used as is.
			if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(win, out var iana))
			{
				iana = win; // Linux/Mac já chegam no IANA
			}
			using var s = AssetLoader.Open(new Uri("avares://Verao/Assets/fusos.csv"));
			using var r = new StreamReader(s);
			string linha;
			while ((linha = r.ReadLine()) != null)
			{
				if (linha.Length == 0 || linha[0] == '#')
				{
					continue;
				}
				var f = linha.Split(',');
				// Lines are "zone,lat,lon"; the first match wins, and lines with a wrong field
				// count or bad numbers are skipped.
				if (f.Length == 3 &&
					f[0].Equals(iana, StringComparison.OrdinalIgnoreCase) &&
					double.TryParse(f[1], CultureInfo.InvariantCulture, out var lat) &&
					double.TryParse(f[2], CultureInfo.InvariantCulture, out var lon))
				{
					return (lat, lon);
				}
			}
		}
		catch { } // sem o recurso, sem o dado: segue como se não houvesse nascer
		return null;
	}

	/// <summary>Nascer e pôr do sol de hoje, em horas locais. Guardado por dia.</summary>
	public static (double Nasce, double Põe)? Hoje()
	{
		var hoje = DateOnly.FromDateTime(DateTime.Now);
		if (_hoje is { } g && _dia == hoje)
		{
			return g;
		}
		_dia = hoje;
		// The null result is cached for the day too, so a zone with no sunrise is not recalculated
		// until the date changes.
		return Lugar is { } lugar ? (_hoje = Calcular(hoje, lugar.Lat, lugar.Lon)) : (_hoje = null);
	}

	/// <summary>Nascer e pôr do sol pelas fórmulas aproximadas da NOAA; null onde o sol não nasce ou não se põe.</summary>
	static (double, double)? Calcular(DateOnly dia, double lat, double lon)
	{
		double Volta(double n) => ((n % 24) + 24) % 24;
		var gama = 2 * Math.PI / 365 * (dia.DayOfYear - 1 + 0.5);
		var equacao = 229.18 * (0.000075 + 0.001868 * Math.Cos(gama) - 0.032077 * Math.Sin(gama)
			- 0.014615 * Math.Cos(2 * gama) - 0.040849 * Math.Sin(2 * gama)); // em minutos
		var declinação = 0.006918 - 0.399912 * Math.Cos(gama) + 0.070257 * Math.Sin(gama)
			- 0.006758 * Math.Cos(2 * gama) + 0.000907 * Math.Sin(2 * gama)
			- 0.002697 * Math.Cos(3 * gama) + 0.00148 * Math.Sin(3 * gama); // em radianos
		var latitude = lat * Math.PI / 180;
		// 90.833° is the zenith used for sunrise, covering refraction and the solar disc; a value
		// outside [-1, 1] means polar day or night.
		var cosHora = Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(latitude) * Math.Cos(declinação))
			- Math.Tan(latitude) * Math.Tan(declinação);
		if (cosHora < -1 || cosHora > 1)
		{
			return null;
		}
		var angulo = Math.Acos(cosHora) * 180 / Math.PI; // em graus
		// The offset at local midnight is used, so on a DST change day the times may be an hour
		// out.
		var fuso = TimeZoneInfo.Local.GetUtcOffset(dia.ToDateTime(TimeOnly.MinValue)).TotalHours;
		var nasce = (720 - 4 * (lon + angulo) - equacao) / 60 + fuso;
		var põe = (720 - 4 * (lon - angulo) - equacao) / 60 + fuso;
		return (Volta(nasce), Volta(põe));
	}

	/// <summary>Leva a hora do relógio para a rampa das cores: do nascer ao pôr vai da aurora ao
	/// crepúsculo; do pôr ao nascer seguinte, do crepúsculo de volta à aurora. Sem dados de hoje,
	/// devolve a própria hora.</summary>
	public static double Canonica(double hora)
	{
		if (Hoje() is not { } hoje)
		{
			return hora;
		}
		var (nasce, põe) = hoje;
		var duração = põe - nasce;
		var noite = 24 - duração;
		// Days or nights of half an hour or less use the plain clock, so the division below never
		// gets a near-zero value.
		if (duração <= 0.5 || noite <= 0.5)
		{
			return hora;
		}
		const double durDia = Crepusculo - Aurora;
		const double durNoite = 24 - durDia;
		if (hora >= nasce && hora < põe)
		{
			// Example: sunrise 5.0, sunset 21.0, hour 13.0 gives 6.2 + 8/16 × 13.4 = 12.9.
			return Aurora + (hora - nasce) / duração * durDia;
		}
		var passado = hora >= põe ? hora - põe : hora + 24 - põe;
		// Night runs from 19.6 for 10.6 hours and wraps past midnight, e.g. halfway through the
		// night gives 0.9.
		return (Crepusculo + passado / noite * durNoite) % 24;
	}

	/// <summary>Uma frase com o nascer e o pôr do sol de hoje; null sem dados.</summary>
	public static string Resumo()
	{
		if (Hoje() is not { } hoje)
		{
			return null;
		}
		var agora = DateTime.Now.TimeOfDay.TotalHours;
		var verbo = agora >= hoje.Põe || agora < hoje.Nasce ? "se pôs" : "se põe";
		return $"Aqui o sol nasceu às {aes(hoje.Nasce)} e {verbo} às {aes(hoje.Põe)}.";
	}

	/// <summary>
	/// Formats hours as "HHhMM"; 6.5 gives "06h30".
	/// </summary>
	internal static string aes(double h) { var t = TimeSpan.FromHours(h); return $"{t.Hours:00}h{t.Minutes:00}"; }
}

/*
 * Subtracts the number in the converter parameter from a double binding value, never going below
 * zero. Any value that isn't a double gives 0.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Verao.App.Tema;

namespace Verao.App.Conversores;

/// <summary>Reduz um valor numérico por uma constante do ConverterParameter.</summary>
public sealed class Menos : IValueConverter
{
	public static readonly Menos Instancia = new Menos();

	public object Convert(object valor, Type destino, object parametro, CultureInfo cultura)
	{
		if (valor is not double x)
		{
			return 0d;
		}
		double n;
		// The parameter is parsed with the invariant culture. A missing or unreadable parameter
		// subtracts nothing: 100 with "12.5" gives 87.5, and 10 with "20" is clamped to 0.
		var k = parametro is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out n) ? n : 0d;
		var r = x - k;
		return r < 0 ? 0d : r; // nunca negativo
	}
	public object ConvertBack(object valor, Type destino, object parametro, CultureInfo cultura)
		=> throw new NotSupportedException();
}

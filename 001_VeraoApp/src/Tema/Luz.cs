using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Verao.App.Tema;

/// <summary>
/// Aplica aos recursos da aplicação as cores da hora escolhida e guarda essa escolha
/// numa linha curta de arquivo.
/// </summary>
public static class Luz
{
	/// <summary>
	/// The file holds one enum name as text; anything else read back falls to the clock.
	/// </summary>
	static readonly string Arquivo = System.IO.Path.Combine(Verao.Data.PastaDoAplicativo.Raiz(), "aparencia.txt");

	/// <summary>Sem nada gravado: o relógio.</summary>
	static Momento _momento = Ler();
	static Avalonia.Threading.DispatcherTimer _relogio;

	/// <summary>
	/// Last palette applied; compared key by key so the minute timer only replaces brushes when a
	/// colour really changed.
	/// </summary>
	static Dictionary<string, Color> _atual;

	public static event Action Mudou;

	public static double HoraMostrada => Hora(_momento);

	static double Hora(Momento m) => m switch
	{
		Momento.Manha => 9.0,
		Momento.Tarde => 15.0,
		Momento.Anoitecer => 20.0,
		Momento.Noite => 22.5,
		_ => Sol.Canonica(DateTime.Now.TimeOfDay.TotalHours) // o minuto de agora: a luz anda em minutos
	};

	public static Momento Escolha
	{
		get => _momento;
		set
		{
			// Same value returns early, so re-assigning the current moment neither writes the file
			// nor repaints.
			if (_momento == value)
			{
				return;
			}
			_momento = value;
			Gravar(value);
			Aplicar();
		}
	}

	/// <summary>Aplica as cores e passa a olhar o relógio a cada minuto; só repinta se as cores mudarem.</summary>
	public static void Comecar()
	{
		Aplicar();
		_relogio = new Avalonia.Threading.DispatcherTimer(
			TimeSpan.FromMinutes(1), Avalonia.Threading.DispatcherPriority.Background,
			delegate { Aplicar(); });
		_relogio.Start();
	}

	static void Aplicar()
	{
		// Before the Avalonia application exists nothing is applied; the next call or timer tick
		// does it.
		if (Avalonia.Application.Current is not { } app)
		{
			return;
		}
		var hora = Hora(_momento);
		var agora = Paleta.Para(hora);
		// Both dictionaries come from Paleta.Para and so share the same keys, which keeps the
		// indexer from missing.
		if (_atual is null || agora.Any(par => _atual[par.Key] != par.Value))
		{
			_atual = agora;
			foreach (var (nome, c) in agora)
			{
				app.Resources[nome] = new SolidColorBrush(c);
			}
		}
		// The variant and Mudou run on every call, even when no brush changed.
		app.RequestedThemeVariant = Paleta.EhNoite(hora) ? ThemeVariant.Dark : ThemeVariant.Light;
		Mudou?.Invoke();
	}

	static Momento Ler()
	{
		try
		{
			if (System.IO.File.Exists(Arquivo) &&
				Enum.TryParse(System.IO.File.ReadAllText(Arquivo).Trim(), out Momento m))
			{
				return m;
			}
		}
		catch { }
		// A missing, unreadable or unparsable file all fall back to the clock.
		return Momento.Relogio;
	}

	static void Gravar(Momento m)
	{
		try { System.IO.File.WriteAllText(Arquivo, m.ToString()); }
		catch { }
	}
}

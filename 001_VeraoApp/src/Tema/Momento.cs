namespace Verao.App.Tema;

/// <summary>A hora cuja luz a tela mostra: a do relógio, ou uma das quatro fixas.</summary>
public enum Momento
{
	Relogio,
	Manha,
	Tarde,
	Anoitecer,
	Noite,
}

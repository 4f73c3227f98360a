namespace Verao.Data.Servidor;

/// <summary>A conta que entrou: o id dela no servidor e o e-mail.</summary>
public sealed record UsuarioLogado(Guid Id, string Email);

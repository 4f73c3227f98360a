namespace Verao.Data;

using System;

using Microsoft.Data.Sqlite;

using Verao.Core;
using Verao.Core.Modelos;

public sealed partial class Repositorio
{
    /// <summary>
    /// One database handle shared by every part of this class; each method opens its own connection
    /// from it and disposes it before returning.
    /// </summary>
    private readonly Banco _banco;

    /// <summary>
    /// The repository owns no connection state, so one instance can be reused for the whole
    /// session.
    /// </summary>
    public Repositorio(Banco banco)
    {
        _banco = banco;
    }

    // Data no formato ISO (AAAA-MM-DD) — assim "BETWEEN '2026-08-01' AND '2026-08-31'"
    // compara certo na string.
    private const string Iso = "yyyy-MM-dd";

    // Hora é guardada com fuso ("o") e lida nele; campo vazio ou ilegível vira o instante atual.
    private static DateTime LerDataHora(SqliteDataReader r, int coluna)
        => DateTime.TryParse(r.IsDBNull(coluna) ? null : r.GetString(coluna), out var d) ? d : DateTime.Now;

    /// <summary>
    /// Unlike LerDataHora, a null or unparsable value stays null, so an open timer or an unfinished
    /// task is not read as ending now.
    /// </summary>
    private static DateTime? LerDataHoraOuNulo(SqliteDataReader r, int coluna)
        => r.IsDBNull(coluna) || !DateTime.TryParse(r.GetString(coluna), out var d) ? null : d;

    // Lê uma data gravada em ISO num DateOnly?, caindo no nulo se o campo estiver
    // vazio — prazo e início do projeto são opcionais.
    private static DateOnly? LerDataOuNulo(SqliteDataReader r, int coluna)
        => r.IsDBNull(coluna) || !DateOnly.TryParse(r.GetString(coluna), out var d) ? null : d;

    /// <summary>
    /// A missing key, or a stored value that is not text, returns padrao; an empty stored string is
    /// returned as is and does not fall back to padrao.
    /// </summary>
    public string LerConfig(string chave, string padrao = "")
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT valor FROM config WHERE chave = $c;";
        cmd.Parameters.AddWithValue("$c", chave);
        // ExecuteScalar gives null when no row matches, which the "as string" cast turns into the
        // default.
        return cmd.ExecuteScalar() as string ?? padrao;
    }

    /// <summary>
    /// Upsert keyed on chave: saving a key twice replaces the value and keeps the first row's id,
    /// because the new Guid is discarded on conflict.
    /// </summary>
    public void GravarConfig(string chave, string valor)
    {
        using var con = _banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            INSERT INTO config (id, chave, valor) VALUES ($id, $c, $v)
            ON CONFLICT(chave) DO UPDATE SET valor = excluded.valor;
            """;
        // A fresh id is generated on every call but is only used when the key is new.
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid());
        cmd.Parameters.AddWithValue("$c", chave);
        cmd.Parameters.AddWithValue("$v", valor);
        cmd.ExecuteNonQuery();
    }
}

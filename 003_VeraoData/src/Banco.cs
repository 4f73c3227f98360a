using Microsoft.Data.Sqlite;

namespace Verao.Data;

/// <summary>
/// Acesso ao arquivo SQLite local.
///
/// O banco é UM arquivo na pasta do aplicativo: fazer backup é copiar 1 arquivo.
/// Cada operação abre uma conexão curta e a fecha ao terminar.
///
/// Toda conexão liga `foreign_keys = ON` (o SQLite deixa desligado por padrão, por compatibilidade).
/// </summary>
public sealed class Banco
{
    /// <summary>Senha do banco cifrado. Nula ou vazia = banco em claro (compatibilidade).</summary>
    private readonly string _chave;

    public string Caminho { get; }

    public Banco(string caminho = null, string chave = null)
    {
        // With no path given, the pre-mirror work database is used; the directory is created here
        // so the first Open can create the file.
        Caminho = caminho ?? CaminhoAntigo();
        _chave = chave;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Caminho));
    }

    /// <summary>Banco do espelho local do escritório.</summary>
    public static Banco DoEscritorio(System.Guid empresaId)
    {
        string caminho = CaminhoDoEspelho(empresaId);
        // A null key means the key could not be stored; the mirror then stays plain and no
        // conversion is attempted.
        var chave = ChaveDoEspelho.Obter(empresaId);
        if (chave != null)
            Cifra.ConverterSePreciso(caminho, chave);
        return new Banco(caminho, chave);
    }

    /// <summary>Caminho do espelho (um arquivo por empresa).</summary>
    public static string CaminhoDoEspelho(System.Guid empresaId) =>
        System.IO.Path.Combine(PastaDoAplicativo.Raiz(), $"espelho-{empresaId:N}.db");

    /// <summary>Caminho do banco de trabalho anterior ao espelho.</summary>
    public static string CaminhoAntigo() =>
        System.IO.Path.Combine(PastaDoAplicativo.Raiz(), "gea.db");

    public SqliteConnection Abrir()
    {
        // An empty password in the connection string opens the file unencrypted, so a null key
        // keeps the legacy plain format working.
        var con = new SqliteConnection(Cifra.TextoDeConexao(Caminho, _chave));
        con.Open();
        using var cmd = con.CreateCommand();
        // Foreign keys are per connection in SQLite, so this must run on every open; without it ON
        // DELETE SET NULL and CASCADE do nothing.
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        // A file that does not read with the key fails here; its connection is closed before the
        // error goes on, so no handle is left open on the file.
        try { cmd.ExecuteNonQuery(); }
        catch { con.Dispose(); throw; }
        return con;
    }
}

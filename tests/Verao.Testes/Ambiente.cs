/*
 * Gives the tests their own data folder and fresh mirror databases. At assembly load, Preparar
 * creates a temp folder unique to the run and points XDG_DATA_HOME at it. NovoEspelho makes a new
 * database file there with the mirror schema, and Executar and Contar run raw SQL against a given
 * file.
 */
using System.Runtime.CompilerServices;
using Verao.Data;
using Verao.Data.Servidor;

namespace Verao.Testes;

/// <summary>
/// A pasta de dados dos testes (XDG_DATA_HOME numa pasta temporária) e um espelho
/// novo preparado como o programa prepara o seu.
/// </summary>
public static class Ambiente
{
    public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "verao-testes-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Preparar()
    {
        Directory.CreateDirectory(Pasta);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pasta);
    }

    public static Banco NovoEspelho()
    {
        // A new file name on every call keeps one test's rows out of another's.
        var banco = new Banco(Path.Combine(Pasta, $"espelho-{Guid.NewGuid():N}.db"));
        using var con = banco.Abrir();
        EsquemaEspelho.Criar(con);
        return banco;
    }

    public static void Executar(Banco banco, string sql)
    {
        using var con = banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public static long Contar(Banco banco, string sql)
    {
        using var con = banco.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
}

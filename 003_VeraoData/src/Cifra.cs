using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Verao.Data;

/// <summary>
/// Cifragem do banco do espelho local (SQLCipher).
///
/// MIGRAÇÃO: o espelho da versão antiga é em claro. O primeiro acesso que encontra
/// o arquivo em claro o converte (ATTACH KEY + sqlcipher_export -> substitui o original).
/// </summary>
internal static class Cifra
{
    /// <summary>Texto de conexão: cifrado se houver chave; em claro (legado/testes) se não.</summary>
    public static string TextoDeConexao(string caminho, string chave) => new SqliteConnectionStringBuilder
    {
        DataSource = caminho,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Password = chave ?? ""
    }.ToString();

    /// <summary>
    /// Converte o espelho do formato antigo (texto puro) para o cifrado. O original
    /// fica guardado como cópia ".aberto.bak". Se algo falhar na exportação,
    /// o arquivo original segue no lugar.
    /// </summary>
    public static void ConverterSePreciso(string caminho, string chave)
    {
        // A missing file is left for SQLite to create already encrypted; an unreadable header
        // counts as encrypted, so a locked file is not converted.
        if (!File.Exists(caminho) || EstaCifrado(caminho)) return;
        string tmp = caminho + ".cifrado.tmp";
        string bak = caminho + ".aberto.bak";
        try
        {
            // Clears a temp file left by an earlier failed run, since ATTACH would otherwise open
            // that stale file.
            File.Delete(tmp);
            using (var con = new SqliteConnection(TextoDeConexao(caminho, null)))
            {
                con.Open();
                using var cmd = con.CreateCommand();
                // SQLite's quote() turns the path and key into escaped SQL literals, because
                // ATTACH ... KEY takes no bound parameters.
                cmd.CommandText = "SELECT quote($caminho), quote($chave);";
                cmd.Parameters.AddWithValue("$caminho", tmp);
                cmd.Parameters.AddWithValue("$chave", chave);
                string qPath, qKey;
                using (var r = cmd.ExecuteReader())
                {
                    r.Read();
                    qPath = r.GetString(0);
                    qKey = r.GetString(1);
                }
                cmd.Parameters.Clear();
                cmd.CommandText = $"ATTACH DATABASE {qPath} AS cifrado KEY {qKey};";
                cmd.ExecuteNonQuery();
                // Copies schema, data and user_version from the plain main database into the
                // attached encrypted file.
                cmd.CommandText = "SELECT sqlcipher_export('cifrado');";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DETACH DATABASE cifrado;";
                cmd.ExecuteNonQuery();
            }
            // Pooled connections can keep the file handle open, which would make the moves below
            // fail on Windows.
            SqliteConnection.ClearAllPools();
            // The previous backup is replaced; the plain original is kept as .aberto.bak and the
            // encrypted copy takes its name.
            File.Delete(bak);
            File.Move(caminho, bak);
            File.Move(tmp, caminho);
        }
        catch
        {
            // On any failure the plain original stays in place (put back from the backup when the
            // swap stopped halfway), so the next open retries the conversion.
            try { if (!File.Exists(caminho) && File.Exists(bak)) File.Move(bak, caminho); } catch { /* ignore */ }
            try { File.Delete(tmp); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Um banco em claro sempre começa pelo cabeçalho "SQLite format 3"; cifrado, não.
    /// </summary>
    private static bool EstaCifrado(string caminho)
    {
        try
        {
            using var fs = File.OpenRead(caminho);
            var cabecalho = new byte[16];
            // A file shorter than the 16-byte header is treated as plain, so conversion is
            // attempted.
            if (fs.Read(cabecalho, 0, 16) < 16) return false;
            // The plain header is "SQLite format 3" plus a NUL byte, 16 bytes in all; SQLCipher
            // files start with random salt.
            return !"SQLite format 3\0"u8.SequenceEqual(cabecalho);
        }
        catch { return true; }
    }
}

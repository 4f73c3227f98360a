using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Verao.Data;

/// <summary>
/// Senha do banco local cifrado (SQLCipher). Uma por empresa, guardada na máquina
/// protegida pelo Windows (DPAPI, presa à conta do usuário).
///
/// Se não for possível criar ou guardar a senha, o espelho segue abrindo em claro.
/// </summary>
public static class ChaveDoEspelho
{
    // Entropia adicional do DPAPI.
    private static readonly byte[] Tempero = Encoding.UTF8.GetBytes("Verao.espelho.v1");

    private static string Arquivo(System.Guid empresaId) => System.IO.Path.Combine(
        Verao.Data.PastaDoAplicativo.Raiz(), $"chave-{empresaId:N}.dat");

    /// <summary>
    /// A senha do espelho, criando uma na primeira vez. Se a chave guardada estiver
    /// ilegível (sistema movido de máquina sem o perfil do Windows), a chave e o espelho
    /// são apagados e refeitos do zero.
    /// </summary>
    public static string Obter(System.Guid empresaId)
    {
        string arq = Arquivo(empresaId);
        try
        {
            if (System.IO.File.Exists(arq))
                return Decifrar(System.IO.File.ReadAllBytes(arq));
        }
        catch (Exception e) when (e is not IOException)
        {
            // Reaching here means the stored key could not be unprotected; the mirror encrypted
            // with it is unreadable too, so both are deleted and a fresh key and mirror are made
            // below. A file that could not be read (locked, I/O error) is no such proof: that
            // error goes to the caller and the key and the mirror stay.
            try { System.IO.File.Delete(arq); } catch { /* ignore */ }
            try { System.IO.File.Delete(Banco.CaminhoDoEspelho(empresaId)); } catch { /* ignore */ }
        }
        try
        {
            // 32 random bytes become a 44-character Base64 string, used as the SQLCipher password.
            string chave = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // If writing fails, the key is dropped and null is returned, so no file is ever
            // encrypted with a key that was not saved.
            System.IO.File.WriteAllBytes(arq, Cifrar(chave));
            return chave;
        }
        catch
        {
            // Sem chave -> o espelho continua no formato anterior (em claro) e segue abrindo.
            return null;
        }
    }

    /// <summary>Apaga a chave guardada da empresa.</summary>
    public static void Esquecer(System.Guid empresaId)
    {
        try { 
            System.IO.File.Delete(Arquivo(empresaId));
        } catch { /* ignore */ }
    }

    /// <summary>
    /// CurrentUser scope plus the fixed entropy means only the same Windows user on this machine
    /// can read the key back.
    /// </summary>
    private static byte[] Cifrar(string claro) => ProtectedData.Protect(
        Encoding.UTF8.GetBytes(claro), Tempero, DataProtectionScope.CurrentUser);

    private static string Decifrar(byte[] guardado) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(guardado, Tempero, DataProtectionScope.CurrentUser));
}

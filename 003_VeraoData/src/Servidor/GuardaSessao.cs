using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Verao.Data.Servidor;

/// <summary>
/// Guarda a sessão entre aberturas do aplicativo.
///
/// O que fica pronto é só o que a nuvem aceita de volta: o refresh token e o
/// e-mail. O token de acesso não se guarda — vale minutos, e guardá-lo obrigaria
/// a decidir se ele ainda presta ao reabrir. Com o refresh in hand o cliente
/// renova na primeira chamada, que é também a forma de saber se a conta ainda
/// vale: não adianta abrir a tela inicial com um nome e recusar tudo em seguida.
///
/// <para>
/// A senha nunca se guarda, nem cifrada. O refresh token expira e é revogado,
/// e a senha é a única credencial que não depende de o servidor ter
/// permanecido de pé. Quem troca de aparelho tem de se autenticar de verdade,
/// não carregar a chave de casa consigo.
/// </para>
///
/// <para>
/// No Windows o arquivo é cifrado com o DPAPI sob a conta do usuário: outra conta
/// na mesma máquina não lê, e copiado para outro computador também não — que é o
/// comportamento desejado, porque o token não serve sem o servidor que o emitiu.
/// Nos outros sistemas o DPAPI não existe; ali o arquivo fica legível e a
/// proteção é a permissão do próprio arquivo e da pasta do aplicativo.
/// </para>
/// </summary>
public sealed class GuardaSessao
{
    /// <summary>
    /// This is the optional entropy for DPAPI. Changing these bytes makes every session already
    /// saved unreadable, and Ler then deletes it.
    /// </summary>
    static readonly byte[] Tempero = Encoding.UTF8.GetBytes("Verão.sessao.v1");

    readonly string _caminho;

    public GuardaSessao(string? caminho = null)
    {
        // A pasta do aplicativo, e não a do banco local: o banco é arquivo
        // escolhido pelo usuário e pode estar num compartilhamento, e a sessão
        // não tem a ver com onde os dados moram.
        _caminho = caminho
            ?? Path.Combine(PastaDoAplicativo.Raiz(), "sessao.dat");

        // The path comes from the caller, so it must include a directory. A bare file name makes
        // GetDirectoryName return an empty string, and CreateDirectory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(_caminho)!);
    }

    public void Salvar(string refreshToken, string email)
    {
        try
        {
            var claro = JsonSerializer.SerializeToUtf8Bytes(new Guardado(refreshToken, email));
            // The file is overwritten in place, not written to a temporary file first. A crash
            // partway leaves a broken file, which Ler discards.
            File.WriteAllBytes(_caminho, Cifrar(claro));
        }
        catch
        {
            // Guardar sessão é comodidade, não negócio: se não der, o usuário
            // entra de novo.
        }
    }

    public (string RefreshToken, string Email)? Ler()
    {
        try
        {
            if (!File.Exists(_caminho))
                return default;

            // Decryption fails for a file written under another user or on another machine. Off
            // Windows, a file with no bytes fails the slice. Both failures land in the catch
            // below.
            var g = JsonSerializer.Deserialize<Guardado>(Decifrar(File.ReadAllBytes(_caminho)));
            // A session with a blank token counts as logged out. The email is returned as stored,
            // even when empty.
            return g is not null && !string.IsNullOrWhiteSpace(g.RefreshToken)
                ? (g.RefreshToken, g.Email)
                : default;
        }
        catch
        {
            // Arquivo corrompido ou de outro usuário: apaga e segue deslogado,
            // em vez de travar a abertura do aplicativo.
            Apagar();
            // A failed read always deletes the file, so one bad read costs the saved login for
            // good.
            return default;
        }
    }

    public void Apagar()
    {
        // Errors are swallowed here, so the catch in Ler cannot throw a second time.
        try { if (File.Exists(_caminho)) File.Delete(_caminho); } catch { }
    }

    static byte[] Cifrar(byte[] claro)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(claro, Tempero, DataProtectionScope.CurrentUser);

        // Prefixo de versão: quando a proteção de outro sistema couber aqui,
        // o arquivo de hoje ainda é lido.
        var fora = new byte[claro.Length + 1];
        // Version byte 0 means plain JSON follows. Decifrar skips the first byte without checking
        // it.
        fora[0] = 0;
        claro.CopyTo(fora, 1);
        return fora;
    }

    static byte[] Decifrar(byte[] guardado)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(guardado, Tempero, DataProtectionScope.CurrentUser);

        // There is no check that the file came from this branch. A DPAPI-written file copied to
        // another system would be sliced and then fail as JSON.
        return guardado[1..];
    }

    sealed record Guardado(string RefreshToken, string Email);
}

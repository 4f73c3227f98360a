namespace Verao.Data;

/// <summary>
/// A pasta de dados do programa nesta máquina: espelhos, chaves, sessão guardada,
/// aparência e prévias ficam todos aqui.
/// </summary>
public static class PastaDoAplicativo
{
    /// <summary>
    /// A pasta local de dados do usuário mais <c>Verao</c>, criada se ainda não existir.
    /// </summary>
    public static string Raiz()
    {
        string pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Verao");
        Directory.CreateDirectory(pasta);
        return pasta;
    }
}

namespace Verao.Core;

/// <summary>
/// Validação e formatação de CPF, CNPJ, CEP e telefone brasileiros, para o
/// cadastro de contatos e membros.
///
/// Tudo aqui é estático e sem estado: dado o texto que o usuário digitou
/// (com ou sem máscara), devolve o mesmo documento formatado, ou diz se o
/// dígito verificador confere.
/// </summary>
public static class Documentos
{
    /// <summary>Devolve só os dígitos do texto, descartando pontuação, espaços e máscara (vazio se nada for dígito).</summary>
    public static string SoDigitos(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var builder = new System.Text.StringBuilder(texto.Length);
        foreach (char c in texto)
        {
            // Only ASCII 0–9 count; other Unicode digits are dropped, so the later '0' subtraction
            // stays in range.
            if (char.IsAsciiDigit(c)) builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>Verdadeiro se o texto (11 dígitos, com ou sem máscara) é um CPF com dígitos verificadores válidos.</summary>
    public static bool CpfValido(string? entrada)
    {
        string d = SoDigitos(entrada);
        if (d.Length != 11) return false;
        // Sequências com o mesmo dígito repetido passam no cálculo de dígito
        // verificador, mas são inválidas por definição da Receita Federal.
        if (d.All(c => c == d[0])) return false;

        // Weights run from 10 down to 2 for the first digit and from 11 down to 2 for the second,
        // which covers the first check digit.
        return DigitoCpf(d, 9) == d[9] - '0' && DigitoCpf(d, 10) == d[10] - '0';
    }

    private static int DigitoCpf(string d, int ate)
    {
        int soma = 0;
        for (int i = 0; i < ate; i++) soma += (d[i] - '0') * (ate + 1 - i);
        // Multiplying by 10 before the modulo gives the check digit directly; remainder 10 maps to
        // 0.
        int resto = soma * 10 % 11;
        return resto == 10 ? 0 : resto;
    }

    /// <summary>Verdadeiro se o texto (14 dígitos, com ou sem máscara) é um CNPJ com dígitos verificadores válidos.</summary>
    public static bool CnpjValido(string? entrada)
    {
        string d = SoDigitos(entrada);
        if (d.Length != 14) return false;
        // Repeated-digit sequences are rejected here as they are for CPF.
        if (d.All(c => c == d[0])) return false;

        // The second weight list is one longer because it also covers the first check digit at
        // position 12.
        int[] pesos1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        int[] pesos2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

        return DigitoCnpj(d, pesos1) == d[12] - '0' && DigitoCnpj(d, pesos2) == d[13] - '0';
    }

    private static int DigitoCnpj(string d, int[] pesos)
    {
        int soma = 0;
        for (int i = 0; i < pesos.Length; i++) soma += (d[i] - '0') * pesos[i];
        int resto = soma % 11;
        // Remainders 0 and 1 give digit 0; any other gives 11 minus the remainder.
        return resto < 2 ? 0 : 11 - resto;
    }

    /// <summary>
    /// Formata um CPF (11 dígitos, como "123.456.789-09") ou um CNPJ (14
    /// dígitos, como "11.222.333/0001-81") pelo tamanho do texto recebido,
    /// com ou sem máscara prévia. Qualquer outra quantidade de dígitos volta
    /// só os dígitos, sem inventar máscara.
    /// </summary>
    public static string FormatarDocumento(string? entrada)
    {
        string d = SoDigitos(entrada);
        return d.Length switch
        {
            11 => $"{d.Substring(0, 3)}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d.Substring(9)}",
            14 => $"{d.Substring(0, 2)}.{d.Substring(2, 3)}.{d.Substring(5, 3)}/{d.Substring(8, 4)}-{d.Substring(12)}",
            _ => d,
        };
    }

    /// <summary>
    /// Verdadeiro se o documento informado é válido para o tipo declarado
    /// (pessoa física/jurídica). Texto vazio é sempre considerado válido,
    /// já que o campo é opcional no cadastro.
    /// </summary>
    public static bool DocumentoValido(string? entrada, bool juridica)
    {
        string d = SoDigitos(entrada);
        // Only the digits are tested, so text with no digits at all counts as empty and passes.
        if (d.Length == 0) return true;
        // The declared type decides: an 11-digit value marked as juridica fails.
        return juridica ? CnpjValido(d) : CpfValido(d);
    }

    /// <summary>
    /// Formata um telefone de 10 ou 11 dígitos como "(31) 3333-4444" ou
    /// "(31) 91234-5678". Qualquer outra quantidade de dígitos volta só os
    /// dígitos, sem inventar máscara.
    /// </summary>
    public static string FormatarTelefone(string? entrada)
    {
        string d = SoDigitos(entrada);
        return d.Length switch
        {
            10 => $"({d.Substring(0, 2)}) {d.Substring(2, 4)}-{d.Substring(6)}",
            11 => $"({d.Substring(0, 2)}) {d.Substring(2, 5)}-{d.Substring(7)}",
            _ => d,
        };
    }

    /// <summary>Formata um CEP de 8 dígitos como "35500-000" (outros comprimentos volta só os dígitos).</summary>
    public static string FormatarCep(string? entrada)
    {
        string d = SoDigitos(entrada);
        // Any other length is returned without a hyphen.
        return d.Length == 8 ? $"{d.Substring(0, 5)}-{d.Substring(5)}" : d;
    }
}

/*
 * Formats and checks CPF numbers held as plain strings. Every method first reduces its input to
 * digits with ApenasDigitos, so masked and unmasked input behave the same. Formatar builds the
 * dotted mask for display, while EhValido and EhValidoOuVazio check the two check digits.
 */
using System.Linq;
using System.Text;

namespace TopoSuite.Services;

/// <summary>
/// Helpers de CPF para máscara visual (ponto e hífen) e validação dos dígitos verificadores.
/// Esta classe só opera sobre strings recebidas, nunca persiste nada por conta própria.
/// </summary>
public static class CpfHelper
{
    /// <summary>Remove toda formatação, deixando só dígitos.</summary>
    public static string ApenasDigitos(string? cpf)
    {
        if (string.IsNullOrEmpty(cpf)) return "";
        var sb = new StringBuilder(11);
        foreach (var ch in cpf)
            if (char.IsDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>Aplica a máscara 000.000.000-00 nos dígitos disponíveis (parcial durante a digitação).</summary>
    public static string Formatar(string? cpf)
    {
        var d = ApenasDigitos(cpf);
        if (d.Length == 0) return "";
        // The mask grows with the digit count: "1234567" becomes "123.456.7".
        if (d.Length <= 3)  return d;
        if (d.Length <= 6)  return d.Substring(0, 3) + "." + d.Substring(3);
        if (d.Length <= 9)  return $"{d.Substring(0, 3)}.{d.Substring(3, 3)}.{d.Substring(6)}";
        if (d.Length <= 11) return $"{d.Substring(0, 3)}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d.Substring(9)}";
        // Digits beyond the eleventh are dropped.
        return $"{d.Substring(0, 3)}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d.Substring(9, 2)}";
    }

    /// <summary>
    /// Valida os 2 dígitos verificadores. Rejeita sequências repetidas
    /// (000.000.000-00), que passam pela matemática mas não são CPFs reais.
    /// Algoritmo padrão RFB: ponderação 10→2 no DV1 sobre os 9 primeiros dígitos e
    /// 11→2 no DV2 sobre os 10 primeiros; resto &lt; 2 → DV = 0, senão DV = 11 - resto.
    /// </summary>
    public static bool EhValido(string? cpf)
    {
        var d = ApenasDigitos(cpf);
        if (d.Length != 11) return false;
        if (d.Distinct().Count() == 1) return false; // 000.000.000-00, 111..., etc.

        // Example: for 111444777 the first sum is 162, and 162 % 11 = 8, so DV1 = 3. With
        // 1114447773 the second sum is 204, remainder 6, so DV2 = 5, and "111.444.777-35" passes.
        int soma = 0;
        for (int i = 0; i < 9; i++)
            soma += (d[i] - '0') * (10 - i);
        int r1 = soma % 11;
        int dv1 = r1 < 2 ? 0 : 11 - r1;
        if (dv1 != (d[9] - '0')) return false;

        soma = 0;
        for (int i = 0; i < 10; i++)
            soma += (d[i] - '0') * (11 - i);
        int r2 = soma % 11;
        int dv2 = r2 < 2 ? 0 : 11 - r2;
        return dv2 == (d[10] - '0');
    }

    /// <summary>
    /// Variante tolerante para uso interno: campo vazio (sem nenhum dígito) é aceito
    /// como válido, evitando marcar como inválido um TextBox deixado em branco.
    /// </summary>
    public static bool EhValidoOuVazio(string? cpf)
    {
        var d = ApenasDigitos(cpf);
        // Input without any digit, such as whitespace or letters only, counts as empty and passes.
        if (d.Length == 0) return true;
        return EhValido(d);
    }
}

/*
 * Normalises Brazilian phone input. Digitos strips everything except ASCII digits, and both
 * EhValido and Formatar work only on that digit string, so any punctuation the user typed is
 * ignored.
 */
using System.Text;

namespace TopoSuite.Services;

// Utilitarios para telefone brasileiro em formato (DD) NNNNN-NNNN (celular)
// ou (DD) NNNN-NNNN (fixo). Aceita entrada parcial digitada pelo usuario.
public static class TelefoneHelper
{
    // Extrai apenas os digitos da entrada (remove parenteses, espacos, hifens).
    public static string Digitos(string entrada)
    {
        if (string.IsNullOrEmpty(entrada)) return "";
        var sb = new StringBuilder(entrada.Length);
        foreach (var c in entrada)
        {
            // Only '0' to '9' are kept; letters, symbols and other Unicode digits are dropped.
            if (c >= '0' && c <= '9') sb.Append(c);
        }
        return sb.ToString();
    }

    // Valida formato brasileiro com DDD ativo desde 2016 (ANATEL separacao
    // celular/fixo). Aceita apenas:
    //  - 11 digitos: DD + 9 + 8 -> celular (3o digito obrigatoriamente 9)
    //  - 10 digitos: DD + 8 -> fixo (3o digito NUNCA 0 nem 1; aceita 2-9)
    public static bool EhValido(string entrada)
    {
        var d = Digitos(entrada);
        // Length picks the kind of number: 11 digits is mobile and 10 is landline. Anything else
        // fails, including a number prefixed with country code 55.
        if (d.Length != 10 && d.Length != 11) return false;
        if (d[0] < '1' || d[0] > '9') return false; // DDD primeiro digito nao zero
        if (d[1] < '0' || d[1] > '9') return false; // DDD segundo digito
        // "(11) 98765-4321" gives 11987654321, whose third digit is 9, so it passes. "(11)
        // 1234-5678" has 10 digits with third digit 1, so it fails the landline check below.
        if (d.Length == 11 && d[2] != '9') return false; // celular: 3o tem que ser 9
        if (d.Length == 10)
        {
            // Fixo: 3o digito nao pode ser 0 nem 1 (ANATEL reserva esses).
            if (d[2] == '0' || d[2] == '1') return false;
        }
        return true;
    }

    // Formata mesmo com input parcial (usuario ainda digitando).
    public static string Formatar(string entrada)
    {
        var d = Digitos(entrada);
        if (d.Length == 0) return "";

        var sb = new StringBuilder();
        sb.Append('(');
        sb.Append(d[0]);
        if (d.Length >= 2) sb.Append(d[1]);
        // With one or two digits the parenthesis stays open: "1" gives "(1" and "11" gives "(11".
        // The closing ") " appears only once a third digit is typed.
        if (d.Length >= 3) sb.Append(") ");
        else return sb.ToString();

        // Up to 10 digits the 4-4 layout is used, so a mobile number still being typed looks like
        // a landline until its 11th digit arrives: "1198765" gives "(11) 9876-5", and
        // "11987654321" gives "(11) 98765-4321".
        if (d.Length <= 10)
        {
            // Fixo: 4-4
            var maxFirst = 6;
            for (var i = 2; i < d.Length && i < maxFirst; i++) sb.Append(d[i]);
            if (d.Length > maxFirst)
            {
                sb.Append('-');
                for (var i = maxFirst; i < d.Length; i++) sb.Append(d[i]);
            }
        }
        else
        {
            // Celular: 5-4
            var maxFirst = 7;
            for (var i = 2; i < d.Length && i < maxFirst; i++) sb.Append(d[i]);
            if (d.Length > maxFirst)
            {
                sb.Append('-');
                // Digits past the 11th are dropped from the output.
                for (var i = maxFirst; i < d.Length && i < 11; i++) sb.Append(d[i]);
            }
        }
        return sb.ToString();
    }
}

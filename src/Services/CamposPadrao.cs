/*
 * Maps free-typed legal-record fields onto fixed PT-BR option lists. Normalizar tries three steps
 * in order, each on accent-free uppercase text: an exact match, then the option sharing the most
 * words, then a close spelling match found with Damerau-Levenshtein distance. When none of them
 * applies, it returns the trimmed input unchanged. The per-field wrappers only choose which list
 * to match against.
 */
using System.Globalization;
using System.Linq;

namespace TopoSuite.Services;

/// <summary>
/// Listas oficiais para textos longos datilografados em prosa (estado civil, regime de bens,
/// tipo de representação, tipo de documento). Padroniza saída em PT-BR.
/// </summary>
public static class CamposPadrao
{
    public static readonly string[] EstadosCivis =
    {
        "Solteiro(a)", "Casado(a)", "Divorciado(a)", "Viúvo(a)",
        "Separado(a) Judicialmente", "União Estável"
    };

    public static readonly string[] RegimesBens =
    {
        "Comunhão Parcial de Bens", "Comunhão Universal de Bens", "Separação Total de Bens"
    };

    public static readonly string[] TiposRepresentacao =
    {
        "Inventariante", "Curador", "Tutor", "Procurador"
    };

    public static readonly string[] TiposDocumento =
    {
        "Matrícula", "Transcrição"
    };

    public static string Normalizar(string? valor, string[] valoresPadrao)
    {
        // Blank or null input becomes an empty string rather than a list entry.
        if (string.IsNullOrWhiteSpace(valor)) return "";

        var original = valor.Trim();
        var semAcentos = RemoverAcentos(original).ToUpperInvariant();

        // Exact step: "viuvo(a)" matches "Viúvo(a)" because accents are removed from both sides
        // and case is ignored.
        foreach (var padrao in valoresPadrao)
            if (RemoverAcentos(padrao).Equals(semAcentos, System.StringComparison.OrdinalIgnoreCase))
                return padrao;

        // Word step: "casado" gives {CASADO}, and "Casado(a)" tokenizes to {CASADO} because the
        // lone "A" is dropped, so the score is 1. When several options tie at the best score, the
        // text is ambiguous and is returned trimmed but otherwise as typed.
        var palavras = Tokenizar(semAcentos);
        if (palavras.Count > 0)
        {
            string? melhor = null;
            int melhorScore = 0;
            bool empate = false;
            foreach (var padrao in valoresPadrao)
            {
                var palavrasPadrao = Tokenizar(RemoverAcentos(padrao).ToUpperInvariant());
                var score = palavras.Count(t => palavrasPadrao.Contains(t));
                if (score > melhorScore) { melhorScore = score; melhor = padrao; empate = false; }
                else if (score > 0 && score == melhorScore) empate = true;
            }
            if (melhor is not null && melhorScore >= 1)
                return empate ? original : melhor;
        }

        // This step is only reached when no word is shared with any option, so it is what handles
        // misspellings.
        if (palavras.Count > 0)
        {
            int melhorDist = int.MaxValue;
            int segunda    = int.MaxValue;
            string? melhorPadrao = null;

            foreach (var padrao in valoresPadrao)
            {
                var palavrasPadrao = Tokenizar(RemoverAcentos(padrao).ToUpperInvariant());
                if (palavrasPadrao.Count == 0) continue;

                int menorDistToken = int.MaxValue;
                foreach (var t in palavras)
                {
                    foreach (var pp in palavrasPadrao)
                    {
                        // Words shorter than three letters, or differing in length by more than
                        // three, are never compared, which keeps short particles from producing
                        // accidental small distances.
                        if (t.Length < 3 || pp.Length < 3) continue;
                        if (System.Math.Abs(t.Length - pp.Length) > 3) continue;
                        int d = StringDistance.DamerauLevenshtein(t, pp);
                        if (d < menorDistToken) menorDistToken = d;
                    }
                }

                // Tracks the best and second-best per-option distances; an option tied with the
                // best lands in segunda, leaving a gap of zero, so a tie is never accepted.
                if (menorDistToken < melhorDist)
                {
                    segunda    = melhorDist;
                    melhorDist = menorDistToken;
                    melhorPadrao = padrao;
                }
                else if (menorDistToken < segunda)
                {
                    segunda = menorDistToken;
                }
            }

            // Accepts at most two edits and requires a lead of two over the runner-up, unless the
            // list has only one option. "Matricla" is one edit from MATRICULA and far from
            // TRANSCRICAO, so it returns "Matrícula".
            if (melhorPadrao is not null && melhorDist <= 2)
            {
                bool clara = (segunda - melhorDist) >= 2 || valoresPadrao.Length == 1;
                if (clara) return melhorPadrao;
            }
        }

        // Unmatched text comes back trimmed but otherwise as typed.
        return original;
    }

    private static readonly System.Collections.Generic.HashSet<string> _stopwords = new()
    {
        "DE", "DA", "DO", "DAS", "DOS", "E", "EM", "NO", "NA"
    };

    private static System.Collections.Generic.HashSet<string> Tokenizar(string texto)
    {
        // Parentheses become spaces so "CASADO(A)" splits into words. Stopwords and one-letter
        // words are dropped, and the stopword list only matches uppercase input.
        var t = texto.Replace('(', ' ').Replace(')', ' ');
        return t.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !_stopwords.Contains(p) && p.Length > 1)
                .ToHashSet();
    }

    public static string NormalizarEstadoCivil(string? valor)      => Normalizar(valor, EstadosCivis);
    public static string NormalizarRegimeBens(string? valor)       => Normalizar(valor, RegimesBens);
    public static string NormalizarTipoRepresentacao(string? valor)=> Normalizar(valor, TiposRepresentacao);

    /// <summary>
    /// Variante para TipoDocumento: tira ":" residual acoplado ao valor (ex.: "Matrícula:")
    /// antes de procurar na lista.
    /// </summary>
    public static string NormalizarTipoDocumento(string? valor)
    {
        // "Matrícula:" becomes "Matrícula" before matching; null becomes blank and so returns "".
        var limpo = (valor ?? "").Trim().TrimEnd(':').Trim();
        return Normalizar(limpo, TiposDocumento);
    }

    private static string RemoverAcentos(string texto)
    {
        // FormD splits each accented letter into a base letter plus a combining mark. Dropping the
        // marks and recomposing turns "Comunhão" into "Comunhao" and "ç" into "c".
        var normalizado = texto.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalizado.Length);
        foreach (var ch in normalizado)
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
            if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}

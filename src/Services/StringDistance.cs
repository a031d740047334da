/*
 * Counts how many single-character edits separate two strings, treating a swap of two neighbouring
 * characters as one edit.
 */
using System;

namespace TopoSuite.Services;

public static class StringDistance
{
    // Damerau-Levenshtein (com transposicao adjacente). Retorna o numero de
    // edicoes (inclui substituicao, insercao, delecao e transposicao).
    public static int DamerauLevenshtein(string a, string b)
    {
        // Null is treated as empty, so null versus "abc" returns 3.
        if (a == null) a = string.Empty;
        if (b == null) b = string.Empty;

        var n = a.Length;
        var m = b.Length;
        if (n == 0) return m;
        if (m == 0) return n;

        // d[i, j] holds the distance between the first i characters of a and the first j
        // characters of b; row and column 0 are the cost of inserting or deleting everything.
        var d = new int[n + 1, m + 1];
        for (var i = 0; i <= n; i++) d[i, 0] = i;
        for (var j = 0; j <= m; j++) d[0, j] = j;

        for (var i = 1; i <= n; i++)
        {
            for (var j = 1; j <= m; j++)
            {
                var custo = (a[i - 1] == b[j - 1]) ? 0 : 1;
                var melhor = Math.Min(d[i - 1, j] + 1,
                             Math.Min(d[i, j - 1] + 1,
                                      d[i - 1, j - 1] + custo));
                // Adjacent transposition: "ab" versus "ba" reaches d[0,0] + 1 = 1 instead of two
                // substitutions. This is the restricted form, in which each substring is edited at
                // most once, so "ca" to "abc" gives 3.
                if (i > 1 && j > 1
                    && a[i - 1] == b[j - 2]
                    && a[i - 2] == b[j - 1])
                {
                    melhor = Math.Min(melhor, d[i - 2, j - 2] + 1);
                }
                d[i, j] = melhor;
            }
        }
        return d[n, m];
    }
}

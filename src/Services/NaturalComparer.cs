/*
 * Orders strings so that a run of digits compares by its numeric value, while other characters
 * compare one at a time ignoring case, using two cursors that advance through both strings.
 */
using System;
using System.Collections.Generic;

namespace TopoSuite.Services
{
    /// <summary>
    /// Comparador "natural" que ordena runs de dígitos como números reais.
    /// Trata "Lote 2" < "Lote 10" (ao invés da ordem lexicográfica clássica
    /// que devolveria "Lote 10" antes de "Lote 2").
    /// </summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        public int Compare(string? x, string? y)
        {
            x ??= ""; y ??= "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    long nx = 0, ny = 0;
                    // Both digit runs are read in full before comparing, so "Lote 2" against "Lote
                    // 10" compares 2 with 10. Runs that differ only by leading zeros, such as "07"
                    // and "7", count as equal.
                    while (i < x.Length && char.IsDigit(x[i])) { nx = nx * 10 + (x[i] - '0'); i++; }
                    while (j < y.Length && char.IsDigit(y[j])) { ny = ny * 10 + (y[j] - '0'); j++; }
                    int c = nx.CompareTo(ny);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one side runs out, the side with fewer characters left sorts first, so "Lote"
            // precedes "Lote 1". A null is compared as an empty string.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}

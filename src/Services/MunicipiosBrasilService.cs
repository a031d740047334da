/*
 * Loads the embedded municipality list once and keeps a parallel array of accent-free lowercase
 * keys. Over that list it offers substring filtering, exact matching, suggestions ranked by edit
 * distance, and a guarded one-step typo correction. Every lookup passes its input through
 * Normalizar, so case, surrounding spaces and accents never decide a match. TryCorrigir tries
 * MatchExato first and only then falls back to Sugerir. If the resource cannot be read, the list
 * stays empty and every lookup finds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TopoSuite.Services
{
    /// <summary>
    /// Lookup da lista oficial de municípios (IBGE) embarcada como resource
    /// "Municipios_BR.txt" (TopoSuite.Resources.municipios_br.txt). A lista é a
    /// autoridade — o município informado precisa constar dela. O resource reusa
    /// o formato "Nome/UF" do CIVIL3D, convertido pra UTF-8.
    /// </summary>
    public static partial class MunicipiosBrasilService
    {
        /// <summary>
        /// In its default mode, Lazy runs Carregar once, on first use. Every later caller on any
        /// thread gets that same list, including an empty one if loading failed.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<string>> _lista = new Lazy<IReadOnlyList<string>>(Carregar);

        // Cache das chaves normalizadas, alinhado índice-a-índice com _lista.Value.
        // Filtrar() roda a cada tecla digitada no campo de busca; normalizar 5570
        // itens por keystroke travava a UI. Calculamos uma vez no primeiro acesso e
        // reusamos em todos os filtros seguintes, eliminando o custo proporcional
        // ao número de chars.
        private static readonly Lazy<(string[] Originais, string[] Normalizados)> _cache = new Lazy<(string[], string[])>(() =>
        {
            // Reading _lista.Value first means both arrays cover the same entries in the same
            // order, and Filtrar relies on index i naming the same municipality in both.
            var lista = _lista.Value;
            var origs = new string[lista.Count];
            var norms = new string[lista.Count];
            for (int i = 0; i < lista.Count; i++)
            {
                origs[i] = lista[i];
                // Keys keep the UF suffix: "São Paulo/SP" is stored as "sao paulo/sp", so a search
                // for "/sp" matches every entry of that state.
                norms[i] = Normalizar(lista[i]);
            }
            return (origs, norms);
        });

        public static IReadOnlyList<string> Listar() => _lista.Value;

        public static IReadOnlyList<string> Filtrar(string? entrada, int max = 200)
        {
            var (originais, normalizados) = _cache.Value;
            if (string.IsNullOrWhiteSpace(entrada))
            {
                // With no search text, the first max entries come back in list order. When max
                // covers the whole list, the cached array itself is returned rather than a copy.
                if (max >= originais.Length) return originais;
                var truncadas = new string[max];
                Array.Copy(originais, truncadas, max);
                return truncadas;
            }
            // "  SAO" and "são" both become "sao", which is found inside "sao paulo/sp".
            var chave = Normalizar(entrada!);
            var resultado = new List<string>(Math.Min(max, 256));
            // The scan stops as soon as max hits are collected, so results keep list order, and a
            // max of 0 gives an empty list.
            for (int i = 0; i < originais.Length && resultado.Count < max; i++)
                if (normalizados[i].Contains(chave)) resultado.Add(originais[i]);
            return resultado;
        }

        public static string? MatchExato(string? entrada)
        {
            if (string.IsNullOrWhiteSpace(entrada)) return null;
            var chave = Normalizar(entrada!);
            // The whole normalized entry must match, "/UF" included. The list's own spelling is
            // returned, not the input's.
            foreach (var nome in Listar())
                if (Normalizar(nome) == chave) return nome;
            return null;
        }

        /// <summary>
        /// Sugere os N municipios mais parecidos com a entrada, ordenados por
        /// distancia de edicao crescente. Compara apenas o campo "Nome"
        /// (sem o "/UF"), pra evitar match artificial por sufixo de estado.
        /// Se a entrada ja incluir "/UF", filtra a lista pelo UF antes de comparar.
        /// </summary>
        public static IReadOnlyList<(string Nome, int Distancia)> Sugerir(string? entrada, int max = 5)
        {
            if (string.IsNullOrWhiteSpace(entrada)) return Array.Empty<(string, int)>();
            // Only the name part is scored, so "Campinas/SP" is compared as "campinas".
            var (nomeEntrada, ufDigitada) = SepararNomeUf(entrada!);
            var nomeNorm = Normalizar(nomeEntrada);

            var candidatos = Listar();
            if (!string.IsNullOrEmpty(ufDigitada))
            {
                var ufNorm = ufDigitada.ToUpperInvariant();
                // A typed UF keeps only entries whose UF matches, ignoring case. An unknown UF
                // leaves no candidates and an empty result.
                candidatos = candidatos.Where(m => SepararNomeUf(m).Item2.Equals(ufNorm, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Ties on distance are broken by ordinal order of the full entry, which keeps the
            // ranking stable between calls.
            return candidatos
                .Select(c => { var (n, _) = SepararNomeUf(c); return (Nome: c, Distancia: DamerauLevenshtein(nomeNorm, Normalizar(n))); })
                .OrderBy(x => x.Distancia)
                .ThenBy(x => x.Nome, System.StringComparer.Ordinal)
                .Take(max)
                .ToList();
        }

        /// <summary>
        /// Tenta corrigir uma entrada com typo retornando a melhor sugestão.
        ///
        /// Se a entrada já tem match exato retorna-o direto (distância 0).
        /// Caso contrário pega o top-1 de <see cref="Sugerir"/> e usa como
        /// correção SE a distância é ≤ 2 e (não há empate com a 2ª opção
        /// ou a 2ª é pelo menos 2 pontos mais distante). Isso evita
        /// correções automáticas frágeis onde duas opções estão equidistantes
        /// (ex: "Praynia" → "Prainha/PA" 1 vs "Chaynia/PA" 2).
        /// </summary>
        public static bool TryCorrigir(string? entrada, out string corrigido, out int distancia)
        {
            // On every false return, corrigido holds the trimmed input and distancia stays -1.
            corrigido = (entrada ?? "").Trim();
            distancia = -1;
            if (string.IsNullOrWhiteSpace(corrigido)) return false;

            if (MatchExato(corrigido) is { } exato)
            {
                corrigido = exato;
                distancia = 0;
                return true;
            }

            var top = Sugerir(corrigido, max: 2);
            if (top.Count == 0) return false;
            var melhor = top[0];
            if (melhor.Distancia > 2) return false;
            // Worked cases: a best of 1 with a runner-up of 3 has a gap of 2 and is accepted. A
            // best of 1 with a runner-up of 2 is refused. A best of 3 is always refused. With a
            // single candidate, only the distance limit applies.
            if (top.Count > 1 && (top[1].Distancia - melhor.Distancia) < 2) return false;

            corrigido = melhor.Nome;
            distancia = melhor.Distancia;
            return true;
        }

        /// <summary>
        /// Separa "Nome/UF" em nome e UF, ambos sem espaços nas pontas. Sem "/" a
        /// entrada inteira é o nome e a UF volta vazia.
        /// </summary>
        private static (string Nome, string Uf) SepararNomeUf(string entrada)
        {
            // The last slash splits, so "Campinas / sp" gives ("Campinas", "sp"); the UF keeps the
            // input's case and callers compare it ignoring case. "Campinas/" gives an empty UF.
            var s = entrada.Trim();
            var barra = s.LastIndexOf('/');
            if (barra < 0) return (s, "");
            return (s.Substring(0, barra).Trim(), s.Substring(barra + 1).Trim());
        }

        internal static string Normalizar(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Decompõe em FormD (caracteres base + combining marks), remove as
            // combining marks (categoria Mn) e devolve em FormC já minúsculo. Isso
            // mapeia Á→A, Ç→C, Ñ→N etc. sem precisar de tabela dos 100+ pares.
            var formD = s.Trim().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(formD.Length);
            foreach (var c in formD)
            {
                // "Açaí" decomposes into A, c, cedilla, a, i, acute; dropping the marks and
                // lowercasing gives "acai".
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            // Lowercasing is culture-invariant, so keys are the same under any machine locale.
            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        // Distância de Levenshtein com transposição (Damerau-Levenshtein simplificado).
        // Cobre os casos típicos: substituição (Chaynea→Chaynia), inserção (Chaynai→Chaynia)
        // e transposição (Chaynai→Chaynia).
        internal static int DamerauLevenshtein(string a, string b) =>
            TopoSuite.Services.StringDistance.DamerauLevenshtein(a, b);

        private static IReadOnlyList<string> Carregar()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("TopoSuite.Resources.municipios_br.txt");
                // If the resource is absent or reading throws, the result is an empty list rather
                // than an exception, and Lazy keeps it for the life of the process.
                if (stream is null) return Array.Empty<string>();
                using var sr = new StreamReader(stream, Encoding.UTF8);
                var list = new List<string>(5600);
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    var t = line.Trim();
                    // Stray spaces and blank lines in the resource never become entries.
                    if (t.Length > 0) list.Add(t);
                }
                return list;
            }
            catch { return Array.Empty<string>(); }
        }
    }
}

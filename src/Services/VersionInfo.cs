/*
 * Supplies the plugin's own version string from a text resource embedded in the assembly and
 * compares dotted version strings numerically. UpdateNotifier uses both to decide whether a newer
 * release exists.
 */
using System;
using System.IO;
using System.Reflection;

namespace TopoSuite.Services;

// Helpers para versao do plugin com suporte a comparacao semver
// (major.minor.patch). Fonte da verdade e o arquivo Resources/VERSION
// embedado no .dll via EmbeddedResource (LogicalName TopoSuite.VERSION).
public static class VersionInfo
{
    private const string NomeRecursoEmbedado = "TopoSuite.VERSION";

    private static string _cache;

    public static string Atual
    {
        get
        {
            if (_cache != null)
            {
                return _cache;
            }
            // The fallback "desconhecida" is cached too, so a missing resource is looked up only
            // once per process.
            _cache = LerDoAssembly() ?? "desconhecida";
            return _cache;
        }
    }

    private static string LerDoAssembly()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Returns null when this assembly has no resource with that logical name.
            using var stream = asm.GetManifestResourceStream(NomeRecursoEmbedado);
            if (stream == null)
            {
                return null;
            }
            using var reader = new StreamReader(stream);
            var valor = reader.ReadToEnd()?.Trim();
            return string.IsNullOrWhiteSpace(valor) ? null : valor;
        }
        catch
        {
            return null;
        }
    }

    // Retorna -1 se a < b, 0 se iguais, 1 se a > b. Versoes invalidas vao como 0.0.0.
    public static int CompararSemver(string a, string b)
    {
        var (aMajor, aMinor, aPatch) = ParsePartes(a);
        var (bMajor, bMinor, bPatch) = ParsePartes(b);

        // Parts compare as integers, so "1.10.0" is newer than "1.9.3" because 10 > 9.
        if (aMajor != bMajor) return aMajor.CompareTo(bMajor);
        if (aMinor != bMinor) return aMinor.CompareTo(bMinor);
        return aPatch.CompareTo(bPatch);
    }

    private static (int major, int minor, int patch) ParsePartes(string versao)
    {
        if (string.IsNullOrWhiteSpace(versao))
        {
            return (0, 0, 0);
        }

        var partes = versao.Trim().Split('.');

        int.TryParse(partes.Length > 0 ? partes[0] : "0", out var major);
        int.TryParse(partes.Length > 1 ? partes[1] : "0", out var minor);
        int.TryParse(partes.Length > 2 ? partes[2] : "0", out var patch);

        return (major, minor, patch);
    }
}

/*
 * Opens files and folders through the Windows shell for the user. Any failure is written to
 * PluginLogger instead of being thrown, so callers can invoke these methods after their real work
 * is done.
 */
using System.Diagnostics;
using System.IO;

namespace TopoSuite.Services;

/// <summary>
/// Abertura de arquivos/pastas e reveal no Explorer.
/// </summary>
internal static class ArquivoHelper
{
    /// <summary>Tenta abrir com o programa padrão associado à extensão. Silencia erros.</summary>
    public static void AbrirArquivo(string? caminho)
    {
        // A missing or blank path returns quietly without logging; only shell launch failures are
        // logged.
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = caminho, UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            PluginLogger.Erro($"ArquivoHelper.AbrirArquivo({caminho})", ex);
        }
    }

    /// <summary>Abre o Explorer da pasta mãe e já seleciona o arquivo. Útil pra compartilhar.</summary>
    public static void AbrirPastaSelecionandoArquivo(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return;
        try
        {
            // Double quotes are stripped so the path stays inside the single quoted /select
            // argument given to explorer.exe. Unlike the other two methods, this one makes no
            // existence check.
            var seguro = caminho.Replace("\"", "");
            Process.Start("explorer.exe", $"/select,\"{seguro}\"");
        }
        catch (System.Exception ex)
        {
            PluginLogger.Erro($"ArquivoHelper.AbrirPastaSelecionandoArquivo({caminho})", ex);
        }
    }

    public static void AbrirPasta(string? pasta)
    {
        // Follows the same pattern as AbrirArquivo, but for directories, so the shell opens the
        // folder in Explorer.
        if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = pasta, UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            PluginLogger.Erro($"ArquivoHelper.AbrirPasta({pasta})", ex);
        }
    }
}

/*
 * Decides once per session whether to show the new-version dialog, comparing the running version
 * with the latest one reported by LicenseService. It runs after the access check in
 * LicenseGuard.Verificar, and its result tells that caller whether the plugin may go on; only
 * choosing Sair in the dialog returns false.
 */
using TopoSuite.Views;

namespace TopoSuite.Services;

internal static class UpdateNotifier
{
    /// <summary>
    /// Set only once a decision is reached or the dialog is shown. The early returns for missing
    /// data or an up-to-date version leave it false, so a later call checks again.
    /// </summary>
    private static bool _jaMostrouNestaSessao;

    // Retorna true se pode prosseguir (acesso liberado ou usuario escolheu Continuar mesmo com opcional).
    public static bool VerificarEExibir()
    {
        if (_jaMostrouNestaSessao)
        {
            return true; // nao re-exibe dentro da mesma sessao
        }

        var versaoUltima = LicenseService.UltimaVersaoDisponivel;
        var urlDownload = LicenseService.UrlDownloadUltimaVersao;
        var obrigatoria = LicenseService.AtualizacaoObrigatoria;

        if (string.IsNullOrWhiteSpace(versaoUltima) || string.IsNullOrWhiteSpace(urlDownload))
        {
            return true;
        }

        var versaoAtual = VersionInfo.Atual;
        var comparison = VersionInfo.CompararSemver(versaoAtual, versaoUltima);
        // An unreadable current version parses as 0.0.0, so it counts as older than any published
        // version above 0.0.0.
        if (comparison >= 0)
        {
            return true; // ja esta no mais recente ou mais novo (dev)
        }

        // Verifica "essa versao ignorada" se opcional
        var settings = PluginSettings.Carregar();
        // A mandatory update skips this check, so an earlier choice to ignore the version cannot
        // hide it.
        if (!obrigatoria)
        {
            var ignorada = settings.VersaoIgnorada?.Trim();
            if (string.Equals(ignorada, versaoUltima.Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                _jaMostrouNestaSessao = true;
                return true;
            }
        }

        // Set before the dialog opens, so the dialog is not shown again this session even if it
        // throws.
        _jaMostrouNestaSessao = true;

        try
        {
            var window = new NovaVersaoWindow(versaoAtual, versaoUltima, urlDownload, obrigatoria);
            window.ShowDialog();

            switch (window.Resultado)
            {
                case NovaVersaoWindow.ResultadoNovaVersao.IgnorarVersao:
                    // Saving the version makes later sessions skip this optional update; execution
                    // then falls through to return true.
                    settings.VersaoIgnorada = versaoUltima;
                    settings.Salvar();
                    break;
                case NovaVersaoWindow.ResultadoNovaVersao.Sair:
                    return false;
                case NovaVersaoWindow.ResultadoNovaVersao.LembrarDepois:
                default:
                    return true;
            }
        }
        catch (System.Exception ex)
        {
            // A failure to show the dialog is logged, and access is still allowed.
            PluginLogger.Erro("UpdateNotifier: falha ao exibir janela de nova versao", ex);
        }

        return true;
    }
}

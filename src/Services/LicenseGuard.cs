/*
 * Gates the plugin behind a signed-in, licensed account. Verificar runs the full startup sequence:
 * it makes sure someone is logged in, asks LicenseService for access, and shows a blocking message
 * for each kind of refusal. It then starts a timer that calls ReVerificar and shows the update
 * prompt. The other checks are cheaper: ValidarContexto and AssegurarPermissao read only the
 * revoked flag and the logged-in email, while ChecarEstado repeats the synchronous access query.
 */
using System;
using System.Threading;

using Autodesk.AutoCAD.ApplicationServices;

using TopoSuite.Views;

using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace TopoSuite.Services;

internal static partial class LicenseGuard
{
    private static readonly object _lock = new();
    /// <summary>
    /// Created at most once, guarded by _lock in IniciarTimer.
    /// </summary>
    private static Timer _timer;
    /// <summary>
    /// volatile, so each read sees the latest write from any thread; System.Threading.Timer
    /// callbacks run on thread-pool threads, not on AutoCAD's UI thread.
    /// </summary>
    private static volatile bool _revogado;

    // Chamado na inicializacao do plugin (Application.Idle).
    internal static bool Verificar()
    {
        if (_revogado)
        {
            MostrarBloqueio("Sua licença foi revogada ou expirou.\n\nAcesse licencas.example/toposuite para renovar.");
            return false;
        }

        // Garante login antes de verificar acesso
        if (LicenseService.ObterEmailLogado() == null)
        {
            var loginWin = new LoginWindow();
            loginWin.ShowDialog();
            if (!loginWin.LoginRealizado)
            {
                return false;
            }
        }

        var resultado = LicenseService.VerificarAcessoSync();

        // The service can still report no authentication, so login is offered once more and access
        // is queried again. A refusal after that ends here; an allowed result continues to the
        // machine-limit check below.
        if (resultado.Motivo == "NaoAutenticado")
        {
            var loginWin = new LoginWindow();
            loginWin.ShowDialog();
            if (!loginWin.LoginRealizado)
            {
                return false;
            }
            resultado = LicenseService.VerificarAcessoSync();

            if (!resultado.Permitido)
            {
                var motivo = resultado.Motivo switch
                {
                    "SemAssinatura" => "Seu período de trial ou assinatura expirou.",
                    "GracePeriodExpirado" => "Período offline expirado. Conecte-se à internet para renovar.",
                    _ => "Acesso não autorizado.",
                };
                MostrarBloqueio($"{motivo}\n\nAcesse licencas.example/toposuite para assinar.", resultado.Email);
                return false;
            }
        }

        // Checked before the generic refusal, so a session open on another computer gets its own
        // message naming that machine.
        if (resultado.Motivo == "MachineLimitReached")
        {
            MostrarBloqueio(
                $"Sessão ativa em outro computador: {resultado.MaquinaAtiva}\n\n" +
                "Faça logout naquele computador ou acesse\n" +
                "licencas.example/toposuite para encerrar a sessão remotamente.",
                resultado.Email);
            return false;
        }

        if (!resultado.Permitido)
        {
            var motivo = resultado.Motivo switch
            {
                "SemAssinatura" => "Seu período de trial ou assinatura expirou.",
                "GracePeriodExpirado" => "Período offline expirado. Conecte-se à internet para renovar.",
                _ => "Acesso não autorizado.",
            };
            MostrarBloqueio($"{motivo}\n\nAcesse licencas.example/toposuite para assinar.", resultado.Email);
            return false;
        }

        // Offline access still passes; a notice with the remaining hours is written to the command
        // line.
        if (resultado.Offline)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                $"\n[TopoSuite] Sem internet. Acesso offline ativo por mais {resultado.HorasRestantesOffline}h.\n");
        }

        // The timer starts only after access is granted and before the update prompt, so it is
        // already running even if the user then chooses Sair.
        IniciarTimer();

        if (!UpdateNotifier.VerificarEExibir())
        {
            return false;
        }

        return true;
    }

    // Chamado dentro de cada comando [CommandMethod].
    internal static bool ValidarContexto()
    {
        // Runs inside each command, so it stays off the network: only the revoked flag and the
        // stored email are read.
        if (_revogado)
        {
            return false;
        }

        // Se ainda nao fez login, Verificar() ja cuida na inicializacao.
        // Aqui so checamos o estado revogado em memoria (sem rede).
        return LicenseService.ObterEmailLogado() != null;
    }

    // Versao sincrona do check de acesso
    internal static bool ChecarEstado()
    {
        if (_revogado)
        {
            return false;
        }
        // Unlike ValidarContexto, this calls LicenseService synchronously and may wait on the
        // network.
        var r = LicenseService.VerificarAcessoSync();
        return r.Permitido;
    }

    // Lanca exceção se o guard nao esta autenticado. Comandos capturam e abortam silenciosamente.
    internal static void AssegurarPermissao()
    {
        if (_revogado || LicenseService.ObterEmailLogado() == null)
        {
            // The exception carries no message; callers only need it to stop the command.
            throw new System.InvalidOperationException();
        }
    }

    private static void IniciarTimer()
    {
        // Unlocked fast path. The second check inside the lock stops two callers from both
        // creating a timer.
        if (_timer != null)
        {
            return;
        }

        lock (_lock)
        {
            if (_timer != null)
            {
                return;
            }

            // The first call comes after 10 minutes, then every 10 minutes after that.
            _timer = new Timer(
                callback: ReVerificar,
                state: null,
                dueTime: TimeSpan.FromMinutes(10),
                period: TimeSpan.FromMinutes(10));
        }
    }

    // Callback do timer: repete o check de acesso e marca _revogado quando o acesso deixou de valer.
    // Once set, the flag stays until the plugin is reloaded, so every later command is refused.
    private static void ReVerificar(object? state)
    {
        try
        {
            if (!LicenseService.VerificarAcessoSync().Permitido)
            {
                _revogado = true;
            }
        }
        catch (System.Exception ex)
        {
            PluginLogger.Erro("LicenseGuard: falha na reverificacao periodica", ex);
        }
    }

    private static void MostrarBloqueio(string mensagem, string email = null)
    {
        var titulo = "TopoSuite — Acesso Bloqueado";
        // When the account email is known, it is shown above the message so the user sees which
        // login was blocked.
        System.Windows.MessageBox.Show(
            email != null ? $"Conta: {email}\n\n{mensagem}" : mensagem,
            titulo,
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
    }
}

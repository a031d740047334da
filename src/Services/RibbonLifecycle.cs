/*
 * Keeps the TopoSuite ribbon tab present for the whole session. Iniciar subscribes to Idle so the
 * tab is built once AutoCAD is idle and the ribbon exists, and to system variable changes so that
 * a workspace switch rebuilds the tab on the following idle. Parar undoes both subscriptions,
 * removes the tab and resets both flags, so Iniciar can run again.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

using autocadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services;

internal static class RibbonLifecycle
{
    /// <summary>
    /// Guards against subscribing the handlers twice if Iniciar is called more than once.
    /// </summary>
    private static bool _iniciado;
    /// <summary>
    /// True while an OnIdleRecriar subscription is waiting, so several WSCURRENT changes before the
    /// next idle cause only one rebuild.
    /// </summary>
    private static bool _idlePendenteRecriacao;

    public static void Iniciar()
    {
        if (_iniciado)
        {
            return;
        }
        _iniciado = true;

        autocadApp.Idle += OnIdleCriar;
        autocadApp.SystemVariableChanged += OnSystemVariableChanged;
    }

    public static void Parar()
    {
        // Each unsubscription is wrapped on its own so that one failure still lets the rest, and
        // the tab removal, run; removing a handler that was never added is harmless.
        try { autocadApp.Idle -= OnIdleCriar; } catch { }
        try { autocadApp.Idle -= OnIdleRecriar; } catch { }
        try { autocadApp.SystemVariableChanged -= OnSystemVariableChanged; } catch { }

        try
        {
            RibbonBuilder.RemoverAba();
        }
        catch
        {
            // Defensivo
        }

        _iniciado = false;
        _idlePendenteRecriacao = false;
    }

    private static void OnIdleCriar(object sender, EventArgs e)
    {
        // Unsubscribes first so the tab is created on one idle only. If the ribbon is still null,
        // it subscribes again and retries on the next idle.
        autocadApp.Idle -= OnIdleCriar;

        // Aguarda ComponentManager.Ribbon ficar disponivel (raro, mas pode demorar)
        if (Autodesk.Windows.ComponentManager.Ribbon == null)
        {
            autocadApp.Idle += OnIdleCriar;
            return;
        }

        try
        {
            // Errors are reported on the command line of the active drawing, if there is one, and
            // are not rethrown.
            RibbonBuilder.CriarAba();
        }
        catch (System.Exception ex)
        {
            autocadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                $"\n[TopoSuite] Erro ao criar aba da ribbon: {ex.Message}\n");
        }
    }

    private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
    {
        // WSCURRENT holds the current workspace name; changes to any other variable are ignored.
        if (e.Name != "WSCURRENT")
        {
            return;
        }

        // Workspace mudou — recriar apos idle pra evitar conflito de UI durante a troca
        if (_idlePendenteRecriacao)
        {
            return;
        }
        _idlePendenteRecriacao = true;
        autocadApp.Idle += OnIdleRecriar;
    }

    private static void OnIdleRecriar(object sender, EventArgs e)
    {
        autocadApp.Idle -= OnIdleRecriar;
        _idlePendenteRecriacao = false;

        try
        {
            RibbonBuilder.RemoverAba();
            RibbonBuilder.CriarAba();
        }
        catch (System.Exception ex)
        {
            autocadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                $"\n[TopoSuite] Erro ao recriar aba na troca de workspace: {ex.Message}\n");
        }
    }
}

/*
 * Registers a Closed handler on a WPF window that brings its native owner window back through
 * user32 calls, restoring it first if it is minimized.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TopoSuite.Services
{
    /// <summary>
    /// Helper pra restaurar o AutoCAD quando uma janela modal filha publicada via
    /// <c>ShowDialog()</c> sem <c>Owner</c> fecha. O fallback onde o Windows leva
    /// a thread principal pra trás também arrasta a janela filha do plugin, e se
    /// ela era o foco da thread, as janelas do AutoCAD passam a escurecidas até o
    /// usuário clicar nelas.
    ///
    /// Estratégia: anexa um handler <c>Closed</c> ANTES do <c>ShowDialog()</c>
    /// que lê o HWND do owner e chama <c>ShowWindow(SW_RESTORE)</c> quando o
    /// owner está minimizado, seguido de <c>SetForegroundWindow</c>. Handlers de
    /// evento executam antes da Window sair do estado RunClassicMessageLoop do
    /// ShowDialog, então o foco volta ainda dentro da contagem de modal da thread.
    /// </summary>
    internal static class OwnerRestore
    {
        /// <summary>
        /// Win32 ShowWindow command that returns a minimized window to its previous size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void Anexar(Window win)
        {
            // A null window is ignored and nothing is registered.
            if (win is null) return;
            // Closed dispara dentro do RunClassicMessageLoop, ANTES do
            // ShowDialog retornar — restauração de foco ainda vale porque a thread
            // ainda conta como modal no message loop.
            win.Closed += (_, _) =>
            {
                try
                {
                    // The native owner handle of the closing window. It is zero when no owner was
                    // set, and then nothing happens.
                    var owner = new WindowInteropHelper(win).Owner;
                    if (owner == IntPtr.Zero) return;
                    // Only a minimized owner is restored, so a maximized owner is not shrunk back
                    // to normal size.
                    if (IsIconic(owner))
                        ShowWindow(owner, SW_RESTORE);
                    SetForegroundWindow(owner);
                }
                catch { }
            };
        }
    }
}

/*
 * Turns a ribbon click into a typed AutoCAD command. One shared instance serves every TopoSuite
 * button: it takes the command text from the clicked item and queues it on the active drawing's
 * command line.
 */
using System;
using System.Windows.Input;

using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

using autocadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services;

// Handler simples: pega o CommandParameter (string com o comando TP atual) do
// RibbonCommandItem e envia para o Editor ativo via SendStringToExecute.
internal sealed class RibbonCommandHandler : ICommand
{
    /// <summary>
    /// The single instance that RibbonBuilder assigns to every button.
    /// </summary>
    public static RibbonCommandHandler Instance { get; } = new();

    /// <summary>
    /// The event is never raised: CanExecute always returns true, so buttons never need
    /// re-evaluating.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter)
    {
        try
        {
            var comando = ExtrairComando(parameter);
            if (string.IsNullOrWhiteSpace(comando))
            {
                return;
            }

            // A trailing space makes AutoCAD run the command as if Enter were pressed; without it
            // the text would sit on the command line waiting.
            if (!comando.EndsWith(" "))
            {
                comando += " ";
            }

            var doc = autocadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // The three false arguments mean: do not activate the document, do not wrap up an
            // inactive document, and do not echo the command.
            doc.SendStringToExecute(comando, false, false, false);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Ignora exceptions do AutoCAD ao acionar de fora do editor.
        }
        catch
        {
            // Defensivo — nao deixar exception de binding quebrar a UI.
        }
    }

    private static string ExtrairComando(object parameter)
    {
        // A ribbon button passes itself as the parameter, so the string is read from its
        // CommandParameter; a plain string is also accepted. Anything else gives null, and Execute
        // then does nothing.
        if (parameter is RibbonCommandItem item && item.CommandParameter is string s1)
        {
            return s1;
        }
        if (parameter is string s2)
        {
            return s2;
        }
        return null;
    }
}

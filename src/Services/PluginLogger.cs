/*
 * Appends timestamped lines tagged INFO or ERRO to toposuite.log, inside a TopoSuite folder under
 * the user's roaming application data.
 */
using System;
using System.IO;

namespace TopoSuite.Services
{
    internal static class PluginLogger
    {
        private static readonly string LogPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TopoSuite", "toposuite.log");

        internal static void Info(string msg) => Gravar("INFO", msg);
        /// <summary>
        /// Only the exception's type name and message are written, as "msg | IOException: text",
        /// with no stack trace.
        /// </summary>
        internal static void Erro(string msg, Exception? ex = null) =>
            Gravar("ERRO", ex != null ? $"{msg} | {ex.GetType().Name}: {ex.Message}" : msg);

        private static void Gravar(string nivel, string msg)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LogPath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Each call opens the file, appends one line and closes it again. Any failure is
                // swallowed, so logging never throws into the caller.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {msg}\n");
            }
            catch { }
        }
    }
}

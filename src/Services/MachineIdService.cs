/*
 * Produces a machine identifier by concatenating up to three sources: the registry MachineGuid,
 * the C: volume serial as eight hex digits, and the first firmware product UUID that is not the
 * all-F value. The result is hashed with SHA-256 into 64 lowercase hex characters. Each source is
 * read in its own try block, so a failing source only drops its own part. If all three fail, the
 * machine name is hashed instead. The result is cached in a static field, so later calls return
 * the first value without reading any source.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;

namespace TopoSuite.Services
{
    public static class MachineIdService
    {
        /// <summary>
        /// Holds the hash after the first call and is never reset.
        /// </summary>
        private static string? _cached;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            StringBuilder? lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder? lpFileSystemNameBuffer, int nFileSystemNameSize);

        public static string ObterMachineId()
        {
            if (_cached != null) return _cached;

            var raw = new StringBuilder();

            // 1. MachineGuid do registro (gerado no 1º boot, estável)
            try
            {
                using var key = Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value appends an empty string, leaving only the other sources
                // to contribute.
                raw.Append(key?.GetValue("MachineGuid")?.ToString() ?? "");
            }
            catch { }

            // 2. Serial do volume C: (Win32 API)
            try
            {
                GetVolumeInformation(@"C:\", null, 0,
                    out uint serial, out _, out _, null, 0);
                // X8 pads to eight uppercase hex digits, for example 0x1A2B becomes "00001A2B".
                raw.Append(serial.ToString("X8"));
            }
            catch { }

            // 3. UUID do firmware — exclui sentinelas conhecidas (FFFFFFFF...)
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in searcher.Get())
                {
                    var uuid = mo["UUID"]?.ToString();
                    if (!string.IsNullOrEmpty(uuid) &&
                        uuid != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    {
                        raw.Append(uuid);
                        break; // usa apenas o primeiro válido
                    }
                }
            }
            catch { }

            // Fallback garantido: nome da máquina (nunca falha)
            if (raw.Length == 0)
                raw.Append(Environment.MachineName);

            // The append order matters, because the same values in another order give a different
            // hash.
            _cached = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString()))
            ).ToLowerInvariant();
            return _cached;
        }
    }
}

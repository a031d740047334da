/*
 * Persists the user's professional profile per Windows user, as JSON protected with DPAPI in
 * CurrentUser scope, in the TopoSuite folder under application data. Carregar prefers perfil.dat.
 * Failing that, it migrates a plain perfil.json by re-saving it encrypted through Salvar and
 * deleting the plain copy, and otherwise returns an empty profile. Any failure while loading also
 * yields an empty profile, while Salvar lets its exceptions reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Gere o armazenamento global do perfil profissional do utilizador.
    /// Guardado em %APPDATA%\TopoSuite\perfil.dat (encriptado via DPAPI)
    /// </summary>
    public static class PerfilService
    {
        private static readonly string _pasta   = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TopoSuite");
        /// <summary>
        /// Only the migration step reads this plain JSON path; both methods rebuild the encrypted
        /// perfil.dat path locally.
        /// </summary>
        private static readonly string _arquivo = Path.Combine(_pasta, "perfil.json");
        private static readonly JsonSerializerOptions _jsonOpts = new()
            { WriteIndented = true, PropertyNameCaseInsensitive = true };

        public static PerfilProfissional Carregar()
        {
            try
            {
                // Tenta carregar formato encriptado
                string criptografado = Path.Combine(_pasta, "perfil.dat");
                if (File.Exists(criptografado))
                {
                    byte[] cifrado    = File.ReadAllBytes(criptografado);
                    // With CurrentUser scope only the same Windows user can unprotect the bytes;
                    // under another account Unprotect throws, and the outer catch returns an empty
                    // profile.
                    byte[] decifrado  = System.Security.Cryptography.ProtectedData.Unprotect(cifrado,
                        null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return JsonSerializer.Deserialize<PerfilProfissional>(System.Text.Encoding.UTF8.GetString(decifrado), _jsonOpts)
                           ?? new PerfilProfissional();
                }

                // Migração automática: formato JSON antigo → encripta e apaga o original
                if (File.Exists(_arquivo))
                {
                    string texto  = File.ReadAllText(_arquivo);
                    var    perfil = JsonSerializer.Deserialize<PerfilProfissional>(texto, _jsonOpts)
                                   ?? new PerfilProfissional();
                    // Salvar runs before the delete, so the plain file is removed only after
                    // perfil.dat is written. A failed delete is ignored, and later loads read
                    // perfil.dat first anyway.
                    Salvar(perfil); // re-guarda encriptado
                    try { File.Delete(_arquivo); } catch { }
                    return perfil;
                }

                return new PerfilProfissional();
            }
            catch { return new PerfilProfissional(); }
        }

        public static void Salvar(PerfilProfissional perfil)
        {
            Directory.CreateDirectory(_pasta);
            string json     = JsonSerializer.Serialize(perfil, _jsonOpts);
            byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(json);
            byte[] cifrado    = System.Security.Cryptography.ProtectedData.Protect(plainBytes,
                null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            string criptografado = Path.Combine(_pasta, "perfil.dat");
            File.WriteAllBytes(criptografado, cifrado);
        }
    }
}

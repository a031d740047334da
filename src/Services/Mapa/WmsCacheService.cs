/*
 * Keeps downloaded map tiles on disk, one file per URL, grouped in a folder per server host.
 * TentarLer and Gravar both get the path from MontarCaminho, which joins the cache root,
 * SlugProvedor's folder name and HashCurtoUrl's file name. A tile is therefore found only under
 * the exact URL string it was written with. Age is judged by the file's last write time, and each
 * public method swallows I/O errors so that callers never see a cache failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TopoSuite.Services.Mapa
{
    // Cache local de tiles WMS. Layout: {PASTA_WMS_CACHE}\{host}\{hash}.png.
    // Sem estado em memória; cada chamada faz seu próprio I/O.
    public static class WmsCacheService
    {
        /// <summary>
        /// Devolve os bytes do tile se o arquivo existe E tem modificação mais recente que
        /// <paramref name="validadeDias"/>. Tile expirado é apagado (best-effort) e retorna null.
        /// </summary>
        public static byte[] TentarLer(string url, int validadeDias)
        {
            try
            {
                var caminho = MontarCaminho(url);
                if (!File.Exists(caminho)) return null;

                // With a validadeDias of zero or less, practically every tile counts as expired
                // and is deleted on read.
                var validade = TimeSpan.FromDays(validadeDias);
                // E.g. with 7 days, a tile last written 8 days ago is deleted and null is
                // returned, while one written 6 days ago is read.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(caminho) > validade)
                {
                    try { File.Delete(caminho); } catch { /* ignore */ }
                    return null;
                }
                return File.ReadAllBytes(caminho);
            }
            catch
            {
                return null; // qualquer falha: cache simplesmente não participa.
            }
        }

        /// <summary>
        /// Grava bytes do tile. Não valida o PNG (responsabilidade do caller).
        /// Cria pasta do provedor se ausente.
        /// </summary>
        public static void Gravar(string url, byte[] bytes)
        {
            // Null or empty data is never written, so an empty file cannot later be served as a
            // tile.
            if (bytes == null || bytes.Length == 0) return;
            try
            {
                var caminho = MontarCaminho(url);
                var pasta = Path.GetDirectoryName(caminho);
                if (!string.IsNullOrEmpty(pasta) && !Directory.Exists(pasta))
                    Directory.CreateDirectory(pasta);

                // Overwrites any earlier tile for the same URL, which also restarts its age.
                File.WriteAllBytes(caminho, bytes);
            }
            catch
            {
                // Best-effort: falha de I/O (disco cheio, ACL) não é crítica.
            }
        }

        /// <summary>
        /// Apaga todo o cache WMS recursivamente. Best-effort: arquivos travados por outro processo
        /// são pulados. Devolve o total de bytes liberados.
        /// </summary>
        public static long LimparTudo()
        {
            try
            {
                if (!Directory.Exists(MapaConstantes.PASTA_WMS_CACHE)) return 0;
                long total = 0;
                // Only files are deleted; the host folders stay in place.
                foreach (var arq in Directory.EnumerateFiles(
                    MapaConstantes.PASTA_WMS_CACHE, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        total += new FileInfo(arq).Length;
                        File.Delete(arq);
                    }
                    catch { /* arquivo travado — pula */ }
                }
                return total;
            }
            catch { return 0; }
        }

        internal static string SlugProvedor(string url)
        {
            try
            {
                // Host only, lowercased, so the port and path do not affect the folder name; a
                // string that does not parse as an absolute URI falls to the fallback below.
                var host = new Uri(url).Host.ToLowerInvariant();
                var sb = new StringBuilder(host.Length);
                foreach (var c in host)
                {
                    // Permite letras, dígitos, '.' e '-' — preserva o domínio ("geoserver.car.gov.br")
                    // como pasta legível.
                    if (char.IsLetterOrDigit(c) || c == '.' || c == '-') sb.Append(c);
                    else sb.Append('_');
                }
                return sb.ToString();
            }
            catch
            {
                // Every unparseable URL shares this one folder, and files stay apart only by their
                // hashes.
                return "desconhecido";
            }
        }

        internal static string HashCurtoUrl(string url)
        {
            // The URL is hashed as its exact UTF-8 bytes, so URLs that differ only in parameter
            // order or letter case get separate files.
            using var sha1 = SHA1.Create();
            var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
            var sb = new StringBuilder(16);
            // The first 8 of SHA-1's 20 bytes as lowercase hex give a 16-character file name.
            for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        internal static string MontarCaminho(string url)
        {
            var provedor = SlugProvedor(url);
            var hash = HashCurtoUrl(url);
            // Every tile gets a .png name whatever its content.
            return Path.Combine(MapaConstantes.PASTA_WMS_CACHE, provedor, hash + ".png");
        }
    }
}

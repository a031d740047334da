/*
 * Signs users in, up and out against an online auth service, asks a subscription endpoint whether
 * the account may run on this machine, and keeps the answer as a LocalLicense. LoginAsync and
 * VerificarAcessoAsync both call CheckSubscriptionAsync. When it reports the machine limit held by
 * this same computer, they close the old server session and retry once with a fresh session token.
 * Every stored licence passes through SalvarLicenca and CarregarLicenca, which share the
 * _memoriaLicenca cache. Network failures fall back to VerificarOffline, which allows use until
 * OfflineGraceUntil unless the clock seems set back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Gerencia autenticação e licença via Supabase.
    /// Autentica com email/senha, verifica assinatura, obtém access_token,
    /// e armazena token em arquivo criptografado com DPAPI.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Base address prefixed to every auth (/auth/v1) and edge-function (/functions/v1)
        /// endpoint used below.
        /// </summary>
        private const string SupabaseUrl = "https://licencas.example";
        /// <summary>
        /// Sent as the apikey header on every request; the per-user bearer token is added
        /// separately where a call needs it.
        /// </summary>
        private const string AnonKey = "<SUPABASE_ANON_KEY>";
        /// <summary>
        /// CheckSubscriptionAsync prepends this marker to the active machine's name on
        /// machine_limit_reached; callers test it with StartsWith and slice it off, so
        /// "__machine_limit__PC-01" yields "PC-01".
        /// </summary>
        private const string OrphanSessionPrefix = "__machine_limit__";

        /// <summary>
        /// Written only while KeepLoggedIn is true, and deleted on logout, on a rejected token
        /// refresh, on a load failure, or on a save with KeepLoggedIn false.
        /// </summary>
        private static readonly string TokenPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TopoSuite", "license.dat");

        /// <summary>
        /// Set as a side effect of successful CheckSubscriptionAsync calls; null until a response
        /// carries latestVersion, and a later response without it keeps the last value.
        /// </summary>
        public static string? UltimaVersaoDisponivel { get; private set; } = null;
        public static string? UrlDownloadUltimaVersao { get; private set; } = null;
        /// <summary>
        /// Changes only when a response carries a non-null isMandatory; it becomes true only for
        /// JSON true.
        /// </summary>
        public static bool AtualizacaoObrigatoria { get; private set; } = false;

        /// <summary>
        /// Process-wide copy of the current licence; SalvarLicenca always sets it, CarregarLicenca
        /// returns it before reading disk, and logout or a rejected refresh clears it. With
        /// KeepLoggedIn false it is the only copy, so that session lasts only as long as the
        /// process.
        /// </summary>
        private static LocalLicense? _memoriaLicenca = null;

        /// <summary>
        /// Autentica com email e senha via Supabase Auth e obtém assinatura.
        /// </summary>
        public static async Task<(bool Sucesso, string Erro)> LoginAsync(string email, string password, bool keepLoggedIn = true)
        {
            // Password-grant body; the apikey header comes from CriarRequest, and no bearer token
            // exists yet.
            var body = JsonSerializer.Serialize(new
            {
                email = email,
                password = password
            });

            using var req = CriarRequest(
                HttpMethod.Post,
                $"{SupabaseUrl}/auth/v1/token?grant_type=password",
                body);

            HttpResponseMessage resp;
            try
            {
                // Transport exceptions become a "Sem conexão" message instead of propagating.
                resp = await Http.SendAsync(req);
            }
            catch (Exception ex)
            {
                return (false, "Sem conexão: " + ex.Message);
            }

            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Fallback text when the error body is not JSON or has none of the fields
                // ExtrairErro looks for.
                var erro = ExtrairErro(json) ?? "Email ou senha incorretos.";
                return (false, erro);
            }

            // Parse resposta de login
            using var doc = JsonDocument.Parse(json);
            // These fields are required: if a success response lacks one, GetProperty throws and
            // the exception reaches the caller of LoginAsync.
            var root = doc.RootElement;
            var accessToken = root.GetProperty("access_token").GetString() ?? "";
            var refreshToken = root.GetProperty("refresh_token").GetString() ?? "";
            var expiresIn = root.GetProperty("expires_in").GetInt32();
            var userId = root.GetProperty("user").GetProperty("id").GetString() ?? "";
            var userEmail = root.GetProperty("user").GetProperty("email").GetString() ?? "";

            // Verificar assinatura e obter accessUntil correto
            var sessionToken = Guid.NewGuid().ToString("N");
            var machineId = MachineIdService.ObterMachineId();

            var (licenca, erroSub) = await CheckSubscriptionAsync(accessToken, machineId, sessionToken, keepLoggedIn);

            // Limite de máquinas atingido pela própria máquina: sessão anterior desta mesma máquina
            // ainda ativa no servidor. Encerramos a sessão no servidor e refazemos o check-subscription
            // com um novo sessionToken.
            if (licenca != null
                && !licenca.HasAccess
                && erroSub?.StartsWith(OrphanSessionPrefix) == true)
            {
                // Leaves only the active machine's name, for example "PC-01".
                var maquinaOrfa = erroSub[OrphanSessionPrefix.Length..];

                // Retries only when the session is held by this computer's own name; otherwise the
                // no-access result flows on unchanged.
                if (string.Equals(maquinaOrfa, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    PluginLogger.Info("Sessão órfã detectada na própria máquina. Encerrando e retentando...");

                    try
                    {
                        using var logoutReq = new HttpRequestMessage(HttpMethod.Post,
                            $"{SupabaseUrl}/functions/v1/logout-session");
                        logoutReq.Headers.Add("apikey", AnonKey);
                        logoutReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        // The response is ignored; the repeated subscription check below decides
                        // the outcome.
                        await Http.SendAsync(logoutReq);
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Erro("Falha ao encerrar sessão órfã", ex);
                    }

                    // The retry uses a new token, and that token is the one stored in the licence
                    // below.
                    sessionToken = Guid.NewGuid().ToString("N");
                    (licenca, erroSub) = await CheckSubscriptionAsync(accessToken, machineId, sessionToken, keepLoggedIn);
                }
            }

            // Null comes from a failed request, an error status or trial_machine_used, and erroSub
            // then carries the message for the user.
            if (licenca == null)
                return (false, erroSub ?? "Erro ao verificar licença.");
            // The subscription result carries only plan fields, so identity, tokens and session
            // data from the login response are merged in before saving.
            licenca.UserId = userId;
            licenca.Email = userEmail;
            licenca.AccessToken = accessToken;
            licenca.RefreshToken = refreshToken;
            // expires_in is in seconds; for example, 3600 makes the token due one hour from now,
            // and VerificarAcessoAsync refreshes it from five minutes before that.
            licenca.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
            licenca.MachineId = machineId;
            licenca.SessionToken = sessionToken;
            licenca.KeepLoggedIn = keepLoggedIn;

            licenca.LastVerifiedAt = DateTime.UtcNow;
            // Starts the offline allowance; a login at 10:00 UTC lets VerificarOffline allow use
            // until 10:00 UTC the next day.
            licenca.OfflineGraceUntil = DateTime.UtcNow.AddHours(24);

            SalvarLicenca(licenca);
            return (true, "");
        }

        /// <summary>
        /// Cadastra novo usuário no Supabase Auth.
        /// </summary>
        public static async Task<(bool Sucesso, string Erro)> CadastrarAsync(string email, string password, string telefone = "")
        {
            // A dictionary is used so the optional "data" entry can be left out entirely.
            var data = new Dictionary<string, object?>
            {
                ["email"] = email,
                ["password"] = password
            };
            // The phone is sent as user metadata only when it has non-blank text.
            if (!string.IsNullOrWhiteSpace(telefone))
                data["data"] = new Dictionary<string, string> { ["telefone"] = telefone };

            var body = JsonSerializer.Serialize(data);

            using var req = CriarRequest(
                HttpMethod.Post,
                $"{SupabaseUrl}/auth/v1/signup",
                body);

            HttpResponseMessage resp;
            try
            {
                resp = await Http.SendAsync(req);
            }
            catch (Exception ex)
            {
                return (false, "Sem conexão: " + ex.Message);
            }

            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var erro = ExtrairErro(json) ?? "Erro ao criar conta.";
                return (false, erro);
            }

            // Verificar se confirmação de email é necessária
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An access_token in the response means a session was issued at once. Both outcomes
            // report success, and callers tell them apart by the "OK" or "CONFIRMAR_EMAIL" string.
            // No licence is stored here, so the user must still go through LoginAsync.
            if (root.TryGetProperty("access_token", out _))
                return (true, "OK"); // Login automático (confirmação desabilitada)
            
            return (true, "CONFIRMAR_EMAIL"); // Precisa confirmar email
        }

        /// <summary>
        /// Envia email de recuperação de senha.
        /// </summary>
        public static async Task<(bool Sucesso, string Erro)> RecuperarSenhaAsync(string email)
        {
            // redirect_to sets where the emailed recovery link sends the user.
            var body = JsonSerializer.Serialize(new
            {
                email = email,
                redirect_to = "https://portal.example/toposuite"
            });

            using var req = CriarRequest(
                HttpMethod.Post,
                $"{SupabaseUrl}/auth/v1/recover",
                body);

            try
            {
                var resp = await Http.SendAsync(req);
                // The body is not read; any non-success status gives the same generic message.
                return resp.IsSuccessStatusCode
                    ? (true, "")
                    : (false, "Não foi possível enviar o email de recuperação.");
            }
            catch
            {
                // Every exception, not only network ones, is reported as no connection.
                return (false, "Sem conexão com o servidor.");
            }
        }

        /// <summary>
        /// Verifica se o usuário tem acesso. Renova token se necessário.
        /// Usa versão síncrona para não travar o AutoCAD.
        /// </summary>
        public static AcessoResult VerificarAcessoSync()
        {
            try
            {
                // Task.Run lets the async check's awaits resume on a pool thread, because the
                // calling thread is blocked in GetResult and could not resume them.
                var task = Task.Run(() => VerificarAcessoAsync());
                var awaiter = task.GetAwaiter();
                // GetResult rethrows the original exception rather than an AggregateException; the
                // InnerException tests below also catch network errors that arrive wrapped.
                return awaiter.GetResult();
            }
            catch (Exception ex) when (ex is HttpRequestException
                                    || ex is TaskCanceledException
                                    || ex.InnerException is HttpRequestException
                                    || ex.InnerException is TaskCanceledException)
            {
                // Network failure or timeout: the decision falls to the stored licence and its
                // grace window.
                return VerificarOffline();
            }
            catch
            {
                // Any other failure, such as unparsable JSON from a token refresh, denies access
                // as not authenticated.
                return new AcessoResult { Permitido = false, Motivo = "NaoAutenticado" };
            }
        }

        /// <summary>
        /// Logout — encerra sessão no Supabase e limpa token local.
        /// Retorna false se o servidor não foi notificado.
        /// </summary>
        public static async Task<bool> LogoutAsync()
        {
            // Loads the licence from the cache or disk, so a licence that was never saved can
            // still be logged out during this process.
            var licenca = CarregarLicenca();
            bool servidorOk = false;

            // With no stored token the server is not contacted and the method returns false, but
            // the local data is still cleared below.
            if (licenca != null && !string.IsNullOrEmpty(licenca.AccessToken))
            {
                // Chama edge function para invalidar sessão no banco
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/functions/v1/logout-session");
                    req.Headers.Add("apikey", AnonKey);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenca.AccessToken);
                    // Envia sessionToken para invalidar a sessão certa
                    if (!string.IsNullOrEmpty(licenca.SessionToken))
                    {
                        // The session token tells the server which of the user's sessions to
                        // close; without one the request has no body.
                        req.Content = new StringContent(
                            JsonSerializer.Serialize(new { sessionId = licenca.SessionToken }),
                            Encoding.UTF8, "application/json");
                    }
                    var resp = await Http.SendAsync(req);
                    // Only a success status counts as the server having been notified.
                    servidorOk = resp.IsSuccessStatusCode;
                    if (!servidorOk)
                        PluginLogger.Erro($"Logout servidor retornou {(int)resp.StatusCode}", null);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    PluginLogger.Erro("Logout sem conexão", ex);
                }
            }

            // Local state is cleared whatever the server said, so the user is logged out locally
            // even when false is returned.
            _memoriaLicenca = null;
            // File.Delete does not throw when the file is absent; other I/O errors are only
            // logged.
            try { File.Delete(TokenPath); } catch (Exception ex) { PluginLogger.Erro("Falha ao deletar token local", ex); }
            return servidorOk;
        }

        /// <summary>Wrapper síncrono de LogoutAsync.</summary>
        public static bool Logout() =>
            Task.Run(() => LogoutAsync()).GetAwaiter().GetResult();

        /// <summary>
        /// These read the cached or stored licence without contacting the server, so they reflect
        /// the last saved check; with no licence they return null, or 0 days.
        /// </summary>
        public static string? ObterEmailLogado() => CarregarLicenca()?.Email;
        public static string? ObterPlanoAtual() => CarregarLicenca()?.PlanType;
        public static int ObterDiasRestantes() => CarregarLicenca()?.DaysLeft ?? 0;

        // ── Verificação principal ────────────────────────────────────────────
        private static async Task<AcessoResult> VerificarAcessoAsync()
        {
            // Returns the cache if set; otherwise loads and decrypts the file.
            var licenca = CarregarLicenca();

            if (licenca == null)
                return new AcessoResult { Permitido = false, Motivo = "NaoAutenticado" };

            // 1. Renovar access_token se expirado ou próximo de expirar
            if (DateTime.UtcNow >= licenca.AccessTokenExpiresAt.AddMinutes(-5))
            {
                // Refreshes once the clock is within five minutes of expiry; a token expiring at
                // 12:00 is renewed from 11:55 on.
                var renovado = await RenovarTokenAsync(licenca);
                if (renovado == RenovacaoResult.ErroAuth)
                {
                    // A rejected refresh means the session can no longer be used, so both the
                    // cached and the stored licence are discarded.
                    _memoriaLicenca = null;
                    try { File.Delete(TokenPath); } catch { }
                    return new AcessoResult { Permitido = false, Motivo = "NaoAutenticado" };
                }
                // A network failure on refresh keeps the current tokens and decides offline.
                if (renovado == RenovacaoResult.ErroRede)
                    return VerificarOffline();
                // RenovarTokenAsync saved the updated licence, which also set the cache, so this
                // returns that same updated object.
                licenca = CarregarLicenca();
            }

            try
            {
                // 2. Verificar assinatura via Edge Function (online)
                var machineId = MachineIdService.ObterMachineId();
                // Sends the stored session token and KeepLoggedIn flag, so the server checks the
                // session created at login.
                var (subResult, erroSub) = await CheckSubscriptionAsync(licenca!.AccessToken, machineId, licenca.SessionToken, licenca.KeepLoggedIn);

                // Limite de máquinas: se a máquina ativa é a atual, encerra a sessão antiga e retenta;
                // caso contrário, bloqueia informando a máquina ativa.
                if (subResult != null
                    && !subResult.HasAccess
                    && erroSub?.StartsWith(OrphanSessionPrefix) == true)
                {
                    var maquinaOrfa = erroSub[OrphanSessionPrefix.Length..];

                    // Another computer holds the session: no retry, and the user is told which
                    // machine is active.
                    if (!string.Equals(maquinaOrfa, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        return new AcessoResult { Permitido = false, Motivo = "MachineLimitReached", MaquinaAtiva = maquinaOrfa, Email = licenca.Email };

                    PluginLogger.Info("Sessão órfã detectada (verificação periódica). Encerrando e retentando...");
                    try
                    {
                        using var logoutReq = new HttpRequestMessage(HttpMethod.Post,
                            $"{SupabaseUrl}/functions/v1/logout-session");
                        logoutReq.Headers.Add("apikey", AnonKey);
                        logoutReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenca.AccessToken);
                        await Http.SendAsync(logoutReq);
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Erro("Falha ao encerrar sessão órfã (periódica)", ex);
                    }

                    // The new token is saved before the retry so the stored licence matches what
                    // the server is sent next.
                    licenca.SessionToken = Guid.NewGuid().ToString("N");
                    SalvarLicenca(licenca);
                    (subResult, erroSub) = await CheckSubscriptionAsync(licenca.AccessToken, machineId, licenca.SessionToken, licenca.KeepLoggedIn);

                    // A second machine-limit answer blocks even if it names this computer, so each
                    // check retries at most once.
                    if (subResult != null
                        && !subResult.HasAccess
                        && erroSub?.StartsWith(OrphanSessionPrefix) == true)
                    {
                        maquinaOrfa = erroSub[OrphanSessionPrefix.Length..];
                        return new AcessoResult { Permitido = false, Motivo = "MachineLimitReached", MaquinaAtiva = maquinaOrfa, Email = licenca.Email };
                    }
                }

                // A failed request, an error status or trial_machine_used all leave the decision
                // to the stored licence via VerificarOffline.
                if (subResult == null)
                    return VerificarOffline();

                // The new result holds only plan data, so tokens and identity are copied in before
                // it replaces the stored licence.
                subResult.UserId = licenca.UserId;
                subResult.Email = licenca.Email;
                subResult.AccessToken = licenca.AccessToken;
                subResult.RefreshToken = licenca.RefreshToken;
                subResult.AccessTokenExpiresAt = licenca.AccessTokenExpiresAt;
                subResult.MachineId = machineId;
                subResult.SessionToken = licenca.SessionToken;
                subResult.KeepLoggedIn = licenca.KeepLoggedIn;

                // Each successful online check restarts the 24-hour offline window and records the
                // time for the clock-rollback check.
                subResult.LastVerifiedAt = DateTime.UtcNow;
                subResult.OfflineGraceUntil = DateTime.UtcNow.AddHours(24);
                subResult.LastSeenUtc = DateTime.UtcNow;
                // Saved before access is decided, so a no-access answer is also stored, and later
                // offline checks deny with SemAssinatura.
                SalvarLicenca(subResult);

                // 3. Sem acesso pela assinatura
                if (!subResult.HasAccess)
                    return new AcessoResult { Permitido = false, Motivo = "SemAssinatura", Email = subResult.Email, PlanType = subResult.PlanType };

                return new AcessoResult
                {
                    Permitido = true,
                    Email = subResult.Email,
                    PlanType = subResult.PlanType,
                    DaysLeft = subResult.DaysLeft
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Network errors outside CheckSubscriptionAsync's own catch, such as a read
                // timeout, also fall back to offline.
                return VerificarOffline();
            }
            catch
            {
                // Any other exception, such as a missing hasAccess field, denies access.
                return new AcessoResult { Permitido = false, Motivo = "NaoAutenticado" };
            }
        }

        // ── Verificação offline ──────────────────────────────────────────────
        private static AcessoResult VerificarOffline()
        {
            // Uses only what the last online check stored; nothing here contacts the server.
            var licenca = CarregarLicenca();
            if (licenca == null)
                return new AcessoResult { Permitido = false, Motivo = "NaoAutenticado" };

            // Proteção anti manipulação de relógio local:
            // se o relógio local está voltado antes da última vez que vimos o sistema, nega acesso.
            if (licenca.LastSeenUtc > DateTime.MinValue && DateTime.UtcNow < licenca.LastSeenUtc.AddMinutes(-5))
            {
                // Denied when the clock reads more than five minutes before LastSeenUtc: with a
                // last-seen time of 14:00, 13:54 is denied and 13:56 passes. DateTime.MinValue
                // means the time was never recorded, and the check is skipped.
                return new AcessoResult
                {
                    Permitido = false,
                    Motivo = "GracePeriodExpirado",
                    Email = licenca.Email
                };
            }

            // Continua permitindo se estiver dentro do OfflineGraceUntil (24h)
            if (licenca.HasAccess && DateTime.UtcNow < licenca.OfflineGraceUntil)
            {
                // The cast truncates, so 5 h 59 min left is reported as 5.
                var horasRestantes = (int)(licenca.OfflineGraceUntil - DateTime.UtcNow).TotalHours;
                // Registra o último horário visto para a proteção contra relógio voltado.
                licenca.LastSeenUtc = DateTime.UtcNow; 
                // Each offline use raises the floor for the clock check, so setting the clock back
                // to stretch the window is caught the next time.
                SalvarLicenca(licenca);

                return new AcessoResult
                {
                    Permitido = true,
                    Email = licenca.Email,
                    PlanType = licenca.PlanType,
                    Offline = true,
                    HorasRestantesOffline = horasRestantes
                };
            }

            // Outside the window, a licence that had access reports an expired grace period; one
            // without access reports no subscription.
            return new AcessoResult
            {
                Permitido = false,
                Motivo = licenca.HasAccess ? "GracePeriodExpirado" : "SemAssinatura",
                Email = licenca.Email
            };
        }

        // ── Check subscription ───────────────────────────────────────────────
        private static async Task<(LocalLicense? Licenca, string? Erro)> CheckSubscriptionAsync(string accessToken, string machineId, string? sessionToken = null, bool keepLoggedIn = true)
        {
            // Sent along with the machine id, and the same name that callers compare against the
            // active machine's name.
            var machineName = Environment.MachineName;

            // A new nonce and Unix timestamp in seconds are generated for every request.
            var nonce = Guid.NewGuid().ToString("N");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // A null sessionToken is serialised as JSON null.
            var body = JsonSerializer.Serialize(new
            {
                machineId = machineId,
                computerName = machineName,
                sessionToken = sessionToken,
                keepLoggedIn = keepLoggedIn,
                nonce = nonce,
                timestamp = timestamp,
                pluginVersion = VersionInfo.Atual
            });

            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{SupabaseUrl}/functions/v1/check-subscription");
            req.Headers.Add("apikey", AnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            HttpResponseMessage resp;
            try
            {
                // Any send failure returns null with a short message; the exception itself is not
                // kept.
                resp = await Http.SendAsync(req);
            }
            catch
            {
                return (null, "Sem conexão.");
            }

            var json = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                var erro = ExtrairErro(json) ?? "Erro ao verificar licença.";
                return (null, erro);
            }

            // The "reason" field is checked before hasAccess, because the restriction responses
            // may lack the normal fields.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Checagem de erro específica de restrição multimáquina
            if (root.TryGetProperty("reason", out var reasonElem))
            {
                var r = reasonElem.GetString();
                // Returns null, so callers do not retry; they fall back to offline checks, or, in
                // LoginAsync, fail with this message.
                if (r == "trial_machine_used")
                    return (null, "Esta máquina já utilizou o trial com outra conta.\nAcesse portal.example/toposuite para assinar.");

                if (r == "machine_limit_reached")
                {
                    // A missing or null name becomes "desconhecido".
                    var activeMachine = root.TryGetProperty("activeMachineName", out var m) ? m.GetString() ?? "desconhecido" : "desconhecido";
                    // Passamos o nome da máquina ativa na resposta
                    return (new LocalLicense { HasAccess = false }, $"{OrphanSessionPrefix}{activeMachine}");
                }
            }

            // hasAccess is required and throws if absent; the other fields default to "", false or
            // 0.
            var licenca = new LocalLicense
            {
                HasAccess = root.GetProperty("hasAccess").GetBoolean(),
                PlanType = root.TryGetProperty("planType", out var pt) ? pt.GetString() ?? "" : "",
                IsGracePeriod = root.TryGetProperty("isGracePeriod", out var g) && g.GetBoolean(),
                DaysLeft = root.TryGetProperty("daysLeft", out var d) ? d.GetInt32() : 0
            };

            // Only string values are parsed; null or missing leaves the default, and the parsed
            // time is converted to UTC.
            if (root.TryGetProperty("accessUntil", out var au) && au.ValueKind == JsonValueKind.String)
                licenca.AccessUntil = DateTime.Parse(au.GetString()!).ToUniversalTime();

            if (root.TryGetProperty("gracePeriodUntil", out var gu) && gu.ValueKind == JsonValueKind.String)
                licenca.GracePeriodUntil = DateTime.Parse(gu.GetString()!).ToUniversalTime();

            // These statics are updated even when the response denies access.
            if (root.TryGetProperty("latestVersion", out var lv) && lv.ValueKind == JsonValueKind.String)
                UltimaVersaoDisponivel = lv.GetString();

            if (root.TryGetProperty("downloadUrl", out var durl) && durl.ValueKind == JsonValueKind.String)
                UrlDownloadUltimaVersao = durl.GetString();

            // A null or missing value keeps the previous flag; any non-null value other than true,
            // such as false, sets it to false.
            if (root.TryGetProperty("isMandatory", out var im) && im.ValueKind != JsonValueKind.Null)
                AtualizacaoObrigatoria = im.ValueKind == JsonValueKind.True;

            return (licenca, null);
        }

        // ── Renovação de token ───────────────────────────────────────────────
        private enum RenovacaoResult { Sucesso, ErroAuth, ErroRede }

        private static async Task<RenovacaoResult> RenovarTokenAsync(LocalLicense licenca)
        {
            // Exchanges the stored refresh token for a new token pair.
            var body = JsonSerializer.Serialize(new
            {
                refresh_token = licenca.RefreshToken
            });

            using var req = CriarRequest(
                HttpMethod.Post,
                $"{SupabaseUrl}/auth/v1/token?grant_type=refresh_token",
                body);

            HttpResponseMessage resp;
            try
            {
                resp = await Http.SendAsync(req);
            }
            catch
            {
                // Network failure keeps the current tokens so the caller can decide offline.
                return RenovacaoResult.ErroRede;
            }

            var json = await resp.Content.ReadAsStringAsync();

            // Every non-success status, server errors included, counts as ErroAuth, and the caller
            // then discards the licence.
            if (!resp.IsSuccessStatusCode)
                return RenovacaoResult.ErroAuth;

            // A malformed success body throws here; VerificarAcessoSync turns that into a denial.
            using var doc = JsonDocument.Parse(json);
            var newAccessToken = doc.RootElement.GetProperty("access_token").GetString() ?? "";
            var newRefreshToken = doc.RootElement.GetProperty("refresh_token").GetString() ?? "";
            var expiresIn = doc.RootElement.GetProperty("expires_in").GetInt32();

            // Both tokens are replaced; the old refresh token is not kept.
            licenca.AccessToken = newAccessToken;
            licenca.RefreshToken = newRefreshToken;
            licenca.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
            // Saves the mutated object, which also becomes the cached licence.
            SalvarLicenca(licenca);

            return RenovacaoResult.Sucesso;
        }

        // ── Armazenamento seguro ─────────────────────────────────────────────
        private static byte[] ObterHmacKey()
        {
            // The key is derived from the machine id, so a file copied to another machine fails
            // the signature check and loads as no licence.
            var machineId = MachineIdService.ObterMachineId();
            var salt = Encoding.UTF8.GetBytes("<HMAC_SALT>");
            // PBKDF2 with SHA-256 and 100,000 iterations yields a 32-byte key; it is derived again
            // on every encrypt and decrypt.
            using var pbkdf2 = new Rfc2898DeriveBytes(machineId, salt, 100_000, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(32);
        }

        private static void SalvarLicenca(LocalLicense licenca)
        {
            // The cache is set first, so a session not kept on disk still works until the process
            // ends.
            _memoriaLicenca = licenca;
            if (!licenca.KeepLoggedIn)
            {
                // Removes any earlier remembered session, so it is not loaded on the next start.
                try { if (File.Exists(TokenPath)) File.Delete(TokenPath); }
                catch (Exception ex) { PluginLogger.Erro("SalvarLicenca: falha ao deletar token", ex); }
                return;
            }

            // Creates the TopoSuite folder on first save; it does nothing if the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            var json = JsonSerializer.Serialize(licenca);
            var criptografado = Criptografar(json);
            // The whole file is overwritten on each save.
            File.WriteAllBytes(TokenPath, criptografado);
        }

        private static LocalLicense? CarregarLicenca()
        {
            // Once set, the cache wins over the file until it is cleared.
            if (_memoriaLicenca != null)
                return _memoriaLicenca;

            if (!File.Exists(TokenPath))
                return null;

            try
            {
                var bytes = File.ReadAllBytes(TokenPath);
                var json = Descriptografar(bytes);
                // A file that is too short or has a bad signature yields null here and stays on
                // disk; only exceptions below delete it.
                if (json == null)
                    return null;

                // Only a non-null result is cached.
                var lic = JsonSerializer.Deserialize<LocalLicense>(json);
                if (lic != null)
                    _memoriaLicenca = lic;
                return lic;
            }
            catch (Exception ex)
            {
                // Any failure, such as a file another Windows user cannot decrypt or JSON that
                // does not fit LocalLicense, deletes the file so the user must log in again.
                PluginLogger.Erro("CarregarLicenca: token corrompido ou formato antigo", ex);
                // Token corrompido ou formato antigo
                try { File.Delete(TokenPath); } catch (Exception ex2) { PluginLogger.Erro("CarregarLicenca: falha ao deletar token corrompido", ex2); }
                return null;
            }
        }

        private static byte[] Criptografar(string texto)
        {
            // CurrentUser scope: only the same Windows account can decrypt this.
            var dados = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(texto),
                null,
                DataProtectionScope.CurrentUser);

            // The HMAC is computed over the encrypted bytes, so tampering is detected before
            // Unprotect is called.
            using var hmac = new HMACSHA256(ObterHmacKey());
            var signature = hmac.ComputeHash(dados);

            // The layout is the 32-byte signature followed by the ciphertext; a 200-byte
            // ciphertext gives a 232-byte file.
            var result = new byte[32 + dados.Length];
            Buffer.BlockCopy(signature, 0, result, 0, 32);
            Buffer.BlockCopy(dados, 0, result, 32, dados.Length);
            return result;
        }

        private static string? Descriptografar(byte[] dados)
        {
            // At least the 32-byte signature plus one byte of ciphertext is required.
            if (dados.Length < 33)
                return null;

            var signature = dados[..32];
            var encrypted = dados[32..];

            using var hmac = new HMACSHA256(ObterHmacKey());
            var computedSignature = hmac.ComputeHash(encrypted);

            // A constant-time comparison of the stored and recomputed signatures; on mismatch the
            // file is treated as absent.
            if (!CryptographicOperations.FixedTimeEquals(signature, computedSignature))
                return null;

            // Throws when the data cannot be decrypted for this user; CarregarLicenca catches
            // that.
            var decrypted = ProtectedData.Unprotect(
                encrypted,
                null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }

        // ── Helpers HTTP ─────────────────────────────────────────────────────
        // HttpClient estático e reutilizado, com timeout de 15s.
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, sslErrors) =>
            {
                // A certificate is accepted only when the platform's validation reported no
                // errors; any error fails the request, and callers report it as no connection.
                if (sslErrors == System.Net.Security.SslPolicyErrors.None)
                    return true;
                return false;
            }
        })
        { Timeout = TimeSpan.FromSeconds(15) };

        private static HttpRequestMessage CriarRequest(HttpMethod method, string url, string? body = null)
        {
            // Adds only the apikey header; calls that need the user's bearer token build their own
            // requests instead.
            var req = new HttpRequestMessage(method, url);
            req.Headers.Add("apikey", AnonKey);
            // A null body sends no content.
            if (body != null)
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return req;
        }

        private static string? ExtrairErro(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Fields are tried in this order and the first one present wins, so
                // error_description takes precedence over message and error.
                if (doc.RootElement.TryGetProperty("error_description", out var ed))
                    return ed.GetString();
                if (doc.RootElement.TryGetProperty("message", out var msg))
                    return msg.GetString();
                if (doc.RootElement.TryGetProperty("error", out var err))
                    return err.GetString();
            }
            catch (Exception ex)
            {
                // Logs at most the first 200 characters of the body.
                PluginLogger.Erro($"ExtrairErro: JSON inválido: {json?.Substring(0, Math.Min(json.Length, 200))}", ex);
            }
            // Null lets each caller supply its own default message.
            return null;
        }
    }
}

/*
 * Signs a player in to Minecraft Java with a Microsoft account through the OAuth device-code flow,
 * then turns the result into a verified game account. Each public operation goes through RunAsync,
 * which allows one operation at a time, links cancellation and captures the current epoch. The
 * work runs as a chain: device or refresh token, then Xbox user token, then XSTS token, then
 * Minecraft token, then ownership and profile checks. Commit stores the result only if the epoch
 * has not changed, and SignOut and Dispose bump the epoch. All HTTP goes through Send, and JSON
 * fields are read by strict validators that throw AUTH_RESPONSE_INVALID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelraRix
{
    public sealed class MicrosoftLoginService : IDisposable
    {
        private const string Scope = "XboxLive.signin offline_access";
        private const string DeviceEndpoint = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
        private const string TokenEndpoint = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
        private readonly IAuthHttpTransport http;
        private readonly IAuthClock clock;
        private readonly IMicrosoftTokenStore store;
        private readonly object sync = new object();
        /// <summary>
        /// The 1 MiB JSON limit matches the body-size cap in Send, and the recursion limit bounds
        /// how deeply nested a response may be.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
        /// <summary>
        /// The linked source of the one running operation, or null when idle. RunAsync's finally
        /// clears it only while it still refers to that operation's own source.
        /// </summary>
        private CancellationTokenSource operation;
        private VerifiedMinecraftAccount current;
        private string refreshToken;
        private bool remember;
        private bool disposed;
        /// <summary>
        /// Bumped by SignOut and Dispose. Each operation captures the value when it starts, and
        /// Commit refuses to publish if it has changed. For example, a sign-in starts at 3, SignOut
        /// raises it to 4, and the later Commit throws OperationCanceledException instead of
        /// storing anything.
        /// </summary>
        private long epoch;
        /// <summary>
        /// Reset at the start of each operation and overwritten by every Send, so it describes the
        /// most recent request. RunAsync attaches it to errors, and MinecraftForbidden reads its
        /// category.
        /// </summary>
        private AuthDiagnostic lastDiagnostic;

        public string ApplicationClientId { get; private set; }
        /// <summary>
        /// A null or blank id becomes an empty string in the constructor and fails to parse, so
        /// every operation then stops at RequireConfiguration.
        /// </summary>
        public bool IsConfigured { get { Guid id; return Guid.TryParse(ApplicationClientId, out id) && id != Guid.Empty; } }
        public VerifiedMinecraftAccount CurrentAccount { get { lock (sync) return current; } }

        /// <summary>
        /// Wires in the default transport, clock and token store; launcherRoot is passed only to
        /// the token store.
        /// </summary>
        public MicrosoftLoginService(string launcherRoot, string applicationClientId)
            : this(applicationClientId, new NativeAuthHttpTransport(), new NativeAuthClock(), new DpapiMicrosoftTokenStore(launcherRoot)) { }

        public MicrosoftLoginService(string applicationClientId, IAuthHttpTransport transport, IAuthClock authClock, IMicrosoftTokenStore tokenStore)
        {
            // Trimming lets an id with stray spaces still parse in IsConfigured.
            ApplicationClientId = (applicationClientId ?? "").Trim();
            http = transport ?? throw new ArgumentNullException("transport");
            clock = authClock ?? throw new ArgumentNullException("authClock");
            store = tokenStore ?? throw new ArgumentNullException("tokenStore");
        }

        /// <summary>
        /// Runs the device-code flow. showCode must be non-null and is called once with the code to
        /// display, while status may be null. The task completes with the committed account or
        /// faults with a MicrosoftAuthException.
        /// </summary>
        public Task<VerifiedMinecraftAccount> SignInAsync(bool rememberLogin, Action<DeviceCodePrompt> showCode, CancellationToken token, Action<AuthStatus> status)
        {
            return RunAsync((t, generation) =>
            {
                RequireConfiguration();
                // Clears the in-memory session before any request, so a failed sign-in leaves no
                // one signed in. The stored token is wiped here only when not remembering;
                // otherwise it stays until Commit overwrites or clears it.
                lock (sync) { current = null; refreshToken = null; remember = false; if (!rememberLogin) store.Clear(); }
                Status(status, "microsoft", "正在请求微软官方设备授权。");
                AuthHttpResponse response = SendForm(DeviceEndpoint, new Dictionary<string, string> {
                    { "client_id", ApplicationClientId }, { "scope", Scope }
                }, t);
                RequireSuccess(response, "MICROSOFT_DEVICE_DENIED", "微软设备授权请求未获准，请检查应用注册及公共客户端配置。");
                Dictionary<string, object> data = Object(response);
                string deviceCode = Secret(data, "device_code");
                string userCode = Text(data, "user_code", 32);
                // The code lifetime must be 1 to 3600 seconds. The poll interval defaults to 5
                // when absent and must be 1 to 300 when present.
                long expiresIn = Number(data, "expires_in", 1, 3600);
                long interval = OptionalNumber(data, "interval", 5, 1, 300);
                // Everything shown to the user is checked before it is displayed. The user code
                // must be 4 to 20 uppercase letters, digits or hyphens. The link must be absolute
                // https with no user info, on one of three exact hosts. Any failure ends the flow
                // with BadResponse.
                if (!Regex.IsMatch(userCode, "\\A[A-Z0-9-]{4,20}\\z") || !Uri.TryCreate(Text(data, "verification_uri", 2048), UriKind.Absolute, out Uri verification) || verification.Scheme != "https"
                    || !string.IsNullOrEmpty(verification.UserInfo) || (verification.Host != "microsoft.com" && verification.Host != "www.microsoft.com" && verification.Host != "login.microsoftonline.com")) throw BadResponse();
                // The deadline comes from the injected clock, so tests can drive expiry without
                // real waiting.
                DateTimeOffset nominalExpiry = clock.UtcNow.AddSeconds(expiresIn);
                if (showCode == null) throw new MicrosoftAuthException("AUTH_UI_REQUIRED", "登录需要显示微软官方授权代码。");
                showCode(new DeviceCodePrompt { UserCode = userCode, VerificationUri = verification, ExpiresUtc = nominalExpiry });
                // Each pass waits one interval before polling, so the first poll comes after a
                // delay. The deadline is checked again after the wait so an expired code is never
                // polled. With expires_in 900 and interval 5 there are at most about 180 polls.
                while (clock.UtcNow < nominalExpiry)
                {
                    t.ThrowIfCancellationRequested();
                    clock.Delay(TimeSpan.FromSeconds(interval), t);
                    if (clock.UtcNow >= nominalExpiry) break;
                    AuthHttpResponse poll = SendForm(TokenEndpoint, new Dictionary<string, string> {
                        { "client_id", ApplicationClientId }, { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" }, { "device_code", deviceCode }
                    }, t);
                    Dictionary<string, object> body = Object(poll);
                    // Only HTTP 200 carries tokens; every other status is classified by its error
                    // field.
                    if (poll.StatusCode == 200)
                    {
                        MicrosoftTokens tokens = ReadMicrosoftTokens(body);
                        VerifiedMinecraftAccount profile = ExchangeMicrosoftToken(tokens.Access, t, status);
                        return Commit(profile, tokens.Refresh, rememberLogin, generation, t);
                    }
                    string error = OptionalText(body, "error", 128);
                    if (error == "authorization_pending") continue;
                    // slow_down adds 5 seconds, capped at 300, so 5 becomes 10 and then 15. Any
                    // other error, including a missing one (null), goes through OAuthFailure and
                    // ends the loop.
                    if (error == "slow_down") interval = Math.Min(300, interval + 5);
                    else throw OAuthFailure(error);
                }
                // Reached only when the loop ends because the deadline passed without a token.
                throw new MicrosoftAuthException("AUTH_CODE_EXPIRED", "微软授权代码已过期，请重新点击登录。");
            }, token);
        }

        /// <summary>
        /// Completes with null rather than an error when no refresh token is stored. Otherwise it
        /// refreshes with keep set to true, since the token came from the store, and without a UUID
        /// check.
        /// </summary>
        public Task<VerifiedMinecraftAccount> RestoreAsync(CancellationToken token, Action<AuthStatus> status)
        {
            return RunAsync((t, generation) =>
            {
                RequireConfiguration();
                string stored = store.ReadRefreshToken(ApplicationClientId);
                return string.IsNullOrEmpty(stored) ? null : Refresh(stored, true, generation, t, status);
            }, token);
        }

        /// <summary>
        /// Re-verifies the signed-in session just before launch and refreshes it if needed. It
        /// fails if the verified profile no longer has the selected UUID.
        /// </summary>
        public Task<VerifiedMinecraftAccount> GetForLaunchAsync(CancellationToken token, Action<AuthStatus> status)
        {
            return RunAsync((t, generation) =>
            {
                RequireConfiguration();
                VerifiedMinecraftAccount account; string stored; bool keep;
                lock (sync) { account = current; stored = refreshToken; keep = remember; }
                if (account == null) throw new MicrosoftAuthException("AUTH_LOGIN_REQUIRED", "请先完成微软正版登录。");
                string expectedUuid = account.Uuid;
                // Tokens within two minutes of expiry are refreshed instead of reused. For
                // example, a token that expires at 12:01:30, checked at 12:00:00, gives a cutoff
                // of 12:02:00, which is later, so it refreshes.
                if (account.ExpiresUtc <= clock.UtcNow.AddMinutes(2))
                {
                    if (string.IsNullOrEmpty(stored)) throw new MicrosoftAuthException("AUTH_SESSION_EXPIRED", "正版登录已过期，请重新授权。");
                    return Refresh(stored, keep, generation, t, status, expectedUuid);
                }
                try
                {
                    // Checks ownership and profile again with the existing Minecraft token. The
                    // out parameter replaces account with a fresh profile that keeps the same
                    // token, expiry and xuid.
                    VerifyOwnershipAndProfile(account.AccessToken, account.ExpiresUtc, account.Xuid, t, status, out account);
                    RequireSameAccount(account, expectedUuid);
                    return Commit(account, stored, keep, generation, t);
                }
                catch (MicrosoftAuthException error) when (error.Code == "AUTH_SESSION_EXPIRED" && !string.IsNullOrEmpty(stored))
                {
                    return Refresh(stored, keep, generation, t, status, expectedUuid);
                }
            }, token);
        }

        /// <summary>
        /// Trades a refresh token for new Microsoft tokens and runs the full exchange chain. A null
        /// expectedUuid, as on the restore path, skips the account-identity check.
        /// </summary>
        private VerifiedMinecraftAccount Refresh(string refresh, bool keep, long generation, CancellationToken token, Action<AuthStatus> status, string expectedUuid = null)
        {
            Status(status, "refresh", "正在重新核验已授权的微软登录。");
            AuthHttpResponse response = SendForm(TokenEndpoint, new Dictionary<string, string> {
                { "client_id", ApplicationClientId }, { "grant_type", "refresh_token" }, { "refresh_token", refresh }, { "scope", Scope }
            }, token);
            Dictionary<string, object> body = Object(response);
            if (response.StatusCode != 200) throw OAuthFailure(OptionalText(body, "error", 128));
            MicrosoftTokens tokens = ReadMicrosoftTokens(body);
            VerifiedMinecraftAccount account = ExchangeMicrosoftToken(tokens.Access, token, status);
            RequireSameAccount(account, expectedUuid);
            // Keeps the previous refresh token when the response does not include a new one.
            return Commit(account, string.IsNullOrEmpty(tokens.Refresh) ? refresh : tokens.Refresh, keep, generation, token);
        }

        private static void RequireSameAccount(VerifiedMinecraftAccount account, string expectedUuid)
        {
            // Both sides are lowercase, because VerifyOwnershipAndProfile lowercases the UUID
            // before it is stored, so the ordinal comparison is exact.
            if (!string.IsNullOrEmpty(expectedUuid) && !string.Equals(account.Uuid, expectedUuid, StringComparison.Ordinal)) throw new MicrosoftAuthException("AUTH_ACCOUNT_MISMATCH", "重新核验后的游戏账户与已选账户不一致，请退出后重新明确选择。");
        }

        /// <summary>
        /// Exchanges a Microsoft access token for a Minecraft token through Xbox user
        /// authentication and XSTS, then verifies it. Both Xbox calls send the same
        /// contract-version header.
        /// </summary>
        private VerifiedMinecraftAccount ExchangeMicrosoftToken(string microsoftAccess, CancellationToken token, Action<AuthStatus> status)
        {
            Status(status, "xbox", "正在核验 Xbox 账户。");
            Dictionary<string, string> headers = new Dictionary<string, string> { { "x-xbl-contract-version", "1" } };
            AuthHttpResponse user = SendJson("https://user.auth.xboxlive.com/user/authenticate", new {
                Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftAccess },
                RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT"
            }, headers, token);
            RequireSuccess(user, "AUTH_XBOX_UNAVAILABLE", "Xbox 账户授权未完成。请确认已建立 Xbox 账户并检查账户状态。");
            Dictionary<string, object> userData = Object(user);
            string userToken = Secret(userData, "Token");
            string userHash = Claim(userData, "uhs", true);
            Status(status, "xsts", "正在核验 Xbox 游戏授权。");
            AuthHttpResponse xsts = SendJson("https://xsts.auth.xboxlive.com/xsts/authorize", new {
                Properties = new { SandboxId = "RETAIL", UserTokens = new[] { userToken } }, RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT"
            }, headers, token);
            Dictionary<string, object> xstsData = Object(xsts);
            // XSTS failures are classified by their XErr body before the generic status check, so
            // the parsed body is needed even on failure.
            if (xsts.StatusCode != 200) throw XboxFailure(xstsData);
            string xstsToken = Secret(xstsData, "Token");
            string xstsHash = Claim(xstsData, "uhs", true);
            // The user hash must be identical in both Xbox tokens; a difference stops the chain
            // before Minecraft is contacted.
            if (!string.Equals(userHash, xstsHash, StringComparison.Ordinal)) throw new MicrosoftAuthException("AUTH_ACCOUNT_MISMATCH", "Xbox 授权账户不一致，已停止登录。");
            // xid is optional. When it is present it must be 1 to 20 digits, and when absent the
            // account gets an empty Xuid.
            string xuid = Claim(xstsData, "xid", false);
            if (!string.IsNullOrEmpty(xuid) && !Regex.IsMatch(xuid, "\\A[0-9]{1,20}\\z")) throw BadResponse();
            Status(status, "minecraft", "正在向 Minecraft 官方交换游戏令牌。");
            AuthHttpResponse mcLogin = SendJson("https://api.minecraftservices.com/authentication/login_with_xbox", new {
                identityToken = "XBL3.0 x=" + xstsHash + ";" + xstsToken
            }, null, token);
            // HTTP 403 is handled before RequireSuccess so it gets a finer classification from the
            // diagnostic.
            if (mcLogin.StatusCode == 403) throw MinecraftForbidden();
            RequireSuccess(mcLogin, "AUTH_MINECRAFT_DENIED", "Minecraft 官方授权失败，请重新登录或检查应用准入。");
            Dictionary<string, object> mcData = Object(mcLogin);
            string mcAccess = Secret(mcData, "access_token");
            // The lifetime must be 1 to 604800 seconds. The expiry is fixed from the clock at this
            // moment, before the ownership and profile calls.
            long expiresIn = Number(mcData, "expires_in", 1, 7 * 24 * 60 * 60);
            string tokenType = OptionalText(mcData, "token_type", 64);
            if (!string.IsNullOrEmpty(tokenType) && !string.Equals(tokenType, "Bearer", StringComparison.OrdinalIgnoreCase)) throw BadResponse();
            VerifiedMinecraftAccount account;
            VerifyOwnershipAndProfile(mcAccess, clock.UtcNow.AddSeconds(expiresIn), xuid, token, status, out account);
            return account;
        }

        /// <summary>
        /// Makes two GET calls with the bearer token, first for entitlements and then for the
        /// profile. A 401 from either becomes AUTH_SESSION_EXPIRED, which GetForLaunchAsync answers
        /// with a refresh.
        /// </summary>
        private void VerifyOwnershipAndProfile(string access, DateTimeOffset expiry, string xuid, CancellationToken token, Action<AuthStatus> status, out VerifiedMinecraftAccount account)
        {
            Status(status, "ownership", "正在确认 Minecraft Java 使用权。");
            Dictionary<string, string> authorization = new Dictionary<string, string> { { "Authorization", "Bearer " + access } };
            AuthHttpResponse withGameStore = Send("GET", "https://api.minecraftservices.com/entitlements/mcstore", null, null, authorization, token);
            if (withGameStore.StatusCode == 401) throw Expired();
            if (withGameStore.StatusCode == 403) throw new MicrosoftAuthException("AUTH_OWNERSHIP_FORBIDDEN", "Minecraft 使用权查询被拒绝（HTTP 403）。这不等同于未购买游戏或应用未准入，请查看诊断记录。");
            RequireSuccess(withGameStore, "AUTH_OWNERSHIP_UNAVAILABLE", "无法核验 Minecraft Java 使用权，当前不能以正版身份启动。");
            Dictionary<string, object> ownership = Object(withGameStore);
            object itemsObject;
            // items must be an array, and every element must be a JSON object or the whole
            // response is rejected. An empty array leaves found false and gives
            // AUTH_NO_JAVA_OWNERSHIP.
            if (!ownership.TryGetValue("items", out itemsObject) || !(itemsObject is object[])) throw BadResponse();
            bool found = false;
            foreach (object item in (object[])itemsObject)
            {
                var row = item as Dictionary<string, object>;
                if (row == null) throw BadResponse();
                string product = OptionalText(row, "name", 128);
                // Matching either product name is enough, and later items cannot unset found.
                if (product == "game_minecraft" || product == "product_minecraft") found = true;
            }
            if (!found) throw new MicrosoftAuthException("AUTH_NO_JAVA_OWNERSHIP", "此账户没有可核验的 Minecraft Java 使用权。购买或订阅状态需本人在官方账户中确认。");
            Status(status, "profile", "正在读取官方 Minecraft 档案。");
            AuthHttpResponse profileResponse = Send("GET", "https://api.minecraftservices.com/minecraft/profile", null, null, authorization, token);
            if (profileResponse.StatusCode == 401) throw Expired();
            if (profileResponse.StatusCode == 403) throw new MicrosoftAuthException("AUTH_PROFILE_FORBIDDEN", "Minecraft 档案查询被拒绝（HTTP 403），请查看诊断记录。");
            if (profileResponse.StatusCode == 404) throw new MicrosoftAuthException("AUTH_PROFILE_MISSING", "该账户没有可用的 Minecraft Java 档案，请先在官方完成档案创建。");
            RequireSuccess(profileResponse, "AUTH_PROFILE_UNAVAILABLE", "无法核验官方游戏档案，当前不能以正版身份启动。");
            Dictionary<string, object> profile = Object(profileResponse);
            string uuid = Text(profile, "id", 64);
            string name = Text(profile, "name", 64);
            // The UUID must be 32 hex digits and the name 3 to 16 word characters. The expiry must
            // still be in the future, so a token that lapsed during the calls is rejected.
            if (!Regex.IsMatch(uuid, "\\A[a-fA-F0-9]{32}\\z") || !Regex.IsMatch(name, "\\A[A-Za-z0-9_]{3,16}\\z") || expiry <= clock.UtcNow) throw BadResponse();
            account = new VerifiedMinecraftAccount { Name = name, Uuid = uuid.ToLowerInvariant(), AccessToken = access, ExpiresUtc = expiry, Xuid = xuid ?? "", ClientId = ApplicationClientId };
        }

        /// <summary>
        /// Publishes a result while holding the lock. Cancellation and the epoch are checked first,
        /// so a SignOut or Dispose that happens meanwhile wins. The store and the in-memory fields
        /// change together: a remembered login writes the refresh token, and a non-remembered one
        /// clears the store.
        /// </summary>
        private VerifiedMinecraftAccount Commit(VerifiedMinecraftAccount account, string refresh, bool keep, long generation, CancellationToken token)
        {
            lock (sync)
            {
                token.ThrowIfCancellationRequested();
                if (epoch != generation || disposed) throw new OperationCanceledException(token);
                if (keep) store.WriteRefreshToken(ApplicationClientId, refresh);
                else store.Clear();
                current = account; refreshToken = refresh; remember = keep;
                return account;
            }
        }

        /// <summary>
        /// token_type is required here and must be Bearer in any case. expires_in is checked for
        /// range only. The refresh token may be absent.
        /// </summary>
        private static MicrosoftTokens ReadMicrosoftTokens(Dictionary<string, object> data)
        {
            string tokenType = Text(data, "token_type", 64);
            if (!string.Equals(tokenType, "Bearer", StringComparison.OrdinalIgnoreCase)) throw BadResponse();
            Number(data, "expires_in", 1, 7 * 24 * 60 * 60);
            return new MicrosoftTokens { Access = Secret(data, "access_token"), Refresh = OptionalText(data, "refresh_token", 65536) };
        }

        /// <summary>
        /// Only the lock-guarded setup runs on the caller's thread. A disposed service or an
        /// operation already in progress throws synchronously from the public method rather than
        /// returning a faulted task.
        /// </summary>
        private Task<VerifiedMinecraftAccount> RunAsync(Func<CancellationToken, long, VerifiedMinecraftAccount> action, CancellationToken token)
        {
            CancellationTokenSource cts;
            long generation;
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException("MicrosoftLoginService");
                if (operation != null) throw new MicrosoftAuthException("AUTH_IN_PROGRESS", "已有微软登录或身份检查正在进行。");
                // Linked so that either the caller's token or a SignOut or Dispose cancels the
                // work.
                cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                operation = cts; generation = epoch; lastDiagnostic = null;
            }
            return Task.Run(() =>
            {
                // Cancellation passes through unchanged, and auth errors gain the last diagnostic.
                // Any other exception, such as a transport or parsing fault, is replaced by a
                // generic AUTH_RESPONSE_INVALID, so callers see only these two kinds.
                try { return action(cts.Token, generation); }
                catch (OperationCanceledException) { throw; }
                catch (MicrosoftAuthException error) { error.AttachDiagnostic(lastDiagnostic); throw; }
                catch (Exception)
                {
                    var safe = new MicrosoftAuthException("AUTH_RESPONSE_INVALID", "官方登录返回了无法核验的数据，已停止登录。请重试。");
                    safe.AttachDiagnostic(lastDiagnostic);
                    throw safe;
                }
                finally { lock (sync) if (ReferenceEquals(operation, cts)) operation = null; cts.Dispose(); }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Unlike Dispose, this also wipes the persisted refresh token, so a later RestoreAsync
        /// finds nothing.
        /// </summary>
        public void SignOut()
        {
            lock (sync) { epoch++; if (operation != null) operation.Cancel(); current = null; refreshToken = null; remember = false; store.Clear(); }
        }

        /// <summary>
        /// Cancels and forgets the session in memory but leaves the store alone, so a remembered
        /// login can be restored by a new instance. Repeated calls return early.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                epoch++; if (operation != null) operation.Cancel(); current = null; refreshToken = null; remember = false; disposed = true;
            }
        }

        private void RequireConfiguration()
        {
            if (!IsConfigured) throw new MicrosoftAuthException("AUTH_APP_NOT_CONFIGURED", "尚未配置项目自己的微软公共客户端应用 ID。需应用所有者注册并确认 Minecraft API 准入后才能正版登录。");
        }

        private AuthHttpResponse SendForm(string url, IDictionary<string, string> values, CancellationToken token)
        {
            // Each key and value is percent-encoded, and pairs are joined with & in dictionary
            // order.
            string body = string.Join("&", values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)).ToArray());
            return Send("POST", url, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(body), null, token);
        }

        private AuthHttpResponse SendJson(string url, object body, IDictionary<string, string> headers, CancellationToken token)
        {
            return Send("POST", url, "application/json", Encoding.UTF8.GetBytes(json.Serialize(body)), headers, token);
        }

        private AuthHttpResponse Send(string method, string url, string type, byte[] body, IDictionary<string, string> headers, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The diagnostic is recorded before the request, so a transport failure still leaves
            // the target URL attached.
            lastDiagnostic = AuthDiagnostic.ForRequest(url);
            AuthHttpResponse response = http.Send(method, new Uri(url), type, body, headers, token);
            token.ThrowIfCancellationRequested();
            lastDiagnostic = lastDiagnostic.WithResponse(response);
            // Bodies larger than 1 MiB are rejected. Status 429 and every status of 500 or above
            // are mapped here. All other statuses, including 401 and 403, are returned for the
            // caller to classify.
            if (response == null || response.Body.Length > 1048576) throw BadResponse();
            if (response.StatusCode == 429) throw new MicrosoftAuthException("AUTH_RATE_LIMITED", "官方认证请求过于频繁，请稍后重试。");
            if (response.StatusCode >= 500) throw new MicrosoftAuthException("AUTH_SERVICE_UNAVAILABLE", "官方认证服务暂不可用，请稍后重试。");
            return response;
        }

        private Dictionary<string, object> Object(AuthHttpResponse response)
        {
            try
            {
                // Strict decoding throws on invalid UTF-8. The catch below turns that, bad JSON or
                // a top-level value that is not an object into BadResponse.
                var strict = new UTF8Encoding(false, true);
                object value = json.DeserializeObject(strict.GetString(response.Body));
                var result = value as Dictionary<string, object>;
                if (result == null) throw BadResponse();
                return result;
            }
            catch (MicrosoftAuthException) { throw; }
            catch { throw BadResponse(); }
        }

        private static string Text(Dictionary<string, object> data, string key, int max)
        {
            string value = OptionalText(data, key, max);
            if (string.IsNullOrEmpty(value)) throw BadResponse();
            return value;
        }

        private static string OptionalText(Dictionary<string, object> data, string key, int max)
        {
            // A missing key or JSON null gives null. A non-string value, text longer than max, or
            // an embedded NUL is rejected.
            object value; if (!data.TryGetValue(key, out value) || value == null) return null;
            string text = value as string;
            if (text == null || text.Length > max || text.IndexOf('\0') >= 0) throw BadResponse();
            return text;
        }

        private static string Secret(Dictionary<string, object> data, string key)
        {
            // Tokens may be up to 65536 characters and must not contain CR or LF, because they are
            // placed into request headers and bodies.
            string value = Text(data, key, 65536);
            if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw BadResponse();
            return value;
        }

        private static long Number(Dictionary<string, object> data, string key, long min, long max)
        {
            object value; long result;
            // The value is turned into an invariant string and parsed with NumberStyles.None, so
            // signs, whitespace and decimal points fail. For example, 5 passes, while -5 or 5.5
            // throws, as does any result outside min to max.
            if (!data.TryGetValue(key, out value) || !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out result) || result < min || result > max) throw BadResponse();
            return result;
        }

        private static long OptionalNumber(Dictionary<string, object> data, string key, long fallback, long min, long max)
        {
            // A key that is present with a JSON null is not treated as absent. It converts to an
            // empty string, fails to parse, and throws instead of using the fallback.
            return data.ContainsKey(key) ? Number(data, key, min, max) : fallback;
        }

        /// <summary>
        /// Reads a claim from DisplayClaims.xui, which must hold exactly one object. A required
        /// claim must be 1 to 128 characters of letters, digits, underscore or hyphen. An optional
        /// claim comes back as an empty string when it is missing.
        /// </summary>
        private static string Claim(Dictionary<string, object> data, string name, bool required)
        {
            object claims; Dictionary<string, object> display = data.TryGetValue("DisplayClaims", out claims) ? claims as Dictionary<string, object> : null;
            object[] array = display != null && display.TryGetValue("xui", out claims) ? claims as object[] : null;
            var first = array != null && array.Length == 1 ? array[0] as Dictionary<string, object> : null;
            if (first == null) { if (required) throw BadResponse(); return ""; }
            string value = OptionalText(first, name, 128);
            if (required && (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{1,128}\\z"))) throw BadResponse();
            return value ?? "";
        }

        /// <summary>
        /// Only an exact 200 counts as success; other 2xx statuses are treated as failures here.
        /// </summary>
        private static void RequireSuccess(AuthHttpResponse response, string code, string message) { if (response.StatusCode != 200) throw new MicrosoftAuthException(code, message); }
        private static void Status(Action<AuthStatus> status, string phase, string message) { if (status != null) status(new AuthStatus(phase, message)); }
        /// <summary>
        /// Relies on lastDiagnostic still describing the login_with_xbox response, because it is
        /// called immediately after that Send.
        /// </summary>
        private MicrosoftAuthException MinecraftForbidden()
        {
            if (lastDiagnostic == null || lastDiagnostic.Category != "response_reports_invalid_app_registration")
                return new MicrosoftAuthException("AUTH_MINECRAFT_REQUEST_FORBIDDEN", "Minecraft 登录交换被拒绝（HTTP 403）。仅凭状态码不能确定原因，请查看诊断记录；当前未完成正版登录。");
            return new MicrosoftAuthException("AUTH_MINECRAFT_APP_REGISTRATION_REJECTED", "Minecraft 登录交换被拒绝（HTTP 403）；响应明确指出应用注册无效，请管理员核对本项目应用准入。");
        }
        private static MicrosoftAuthException BadResponse() { return new MicrosoftAuthException("AUTH_RESPONSE_INVALID", "官方认证响应无法核验，已停止登录。"); }
        private static MicrosoftAuthException Expired() { return new MicrosoftAuthException("AUTH_SESSION_EXPIRED", "正版登录令牌已过期，请重新授权。"); }
        /// <summary>
        /// A null or unknown error code falls through to the generic AUTH_MICROSOFT_DENIED.
        /// </summary>
        private static MicrosoftAuthException OAuthFailure(string code)
        {
            switch (code)
            {
                case "authorization_declined": case "access_denied": return new MicrosoftAuthException("AUTH_USER_DECLINED", "你已取消或拒绝微软授权，当前未登录。");
                case "expired_token": case "bad_verification_code": return new MicrosoftAuthException("AUTH_CODE_EXPIRED", "微软授权代码已过期或无效，请重新登录。");
                case "invalid_grant": return new MicrosoftAuthException("AUTH_SESSION_EXPIRED", "微软授权已失效，请重新登录。");
                case "unauthorized_client": case "invalid_client": return new MicrosoftAuthException("AUTH_APP_DENIED", "微软应用配置或公共客户端授权无效，请由应用所有者检查注册。");
                default: return new MicrosoftAuthException("AUTH_MICROSOFT_DENIED", "微软未完成授权，请检查账户与应用许可后重试。");
            }
        }
        /// <summary>
        /// A missing or unparsable XErr leaves the code at 0, which falls to the default
        /// AUTH_XSTS_DENIED. Recognised values map to their own codes.
        /// </summary>
        private static MicrosoftAuthException XboxFailure(Dictionary<string, object> data)
        {
            object value; long code = 0;
            if (data.TryGetValue("XErr", out value)) long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out code);
            switch (code)
            {
                case 2148916233: return new MicrosoftAuthException("AUTH_XBOX_PROFILE_MISSING", "此微软账户尚未建立 Xbox 档案，请本人先在 Xbox 官方网站完成设置。");
                case 2148916235: return new MicrosoftAuthException("AUTH_XBOX_REGION_RESTRICTED", "Xbox 服务对此账户所在地区有限制，当前不能继续。");
                case 2148916236: case 2148916237: return new MicrosoftAuthException("AUTH_XBOX_AGE_VERIFICATION", "此账户需要完成 Xbox 官方年龄核验，启动器不能代办。");
                case 2148916238: return new MicrosoftAuthException("AUTH_XBOX_FAMILY_REQUIRED", "此未成年账户需要由监护人在 Xbox 家庭中授权后才能继续。");
                default: return new MicrosoftAuthException("AUTH_XSTS_DENIED", "Xbox 游戏授权未完成，请在官方账户中检查使用限制与应用准入。");
            }
        }

        /// <summary>
        /// Pairs the access token with the refresh token, which may be null, as read by
        /// ReadMicrosoftTokens.
        /// </summary>
        private sealed class MicrosoftTokens { public string Access; public string Refresh; }
    }
}

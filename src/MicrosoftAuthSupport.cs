/*
 * The sign-in data that MicrosoftLoginService hands to the window, and the three platform pieces
 * that its two-argument constructor creates: HTTPS requests through HttpWebRequest, the real UTC
 * clock, and the refresh token protected with DPAPI for the current Windows user in the
 * launcher's data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix
{
    /// <summary>
    /// An account whose Java ownership and profile were verified.
    /// </summary>
    public sealed class VerifiedMinecraftAccount
    {
        /// <summary>
        /// The UserType getter is fixed, so every instance reports "msa" whatever its other fields
        /// hold.
        /// </summary>
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset ExpiresUtc { get; set; }
        public string Xuid { get; set; }
        public string ClientId { get; set; }
        public string UserType { get { return "msa"; } }
    }

    public sealed class AuthStatus
    {
        public string Phase { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// Phase and Message can be set only through this constructor, so a status cannot change
        /// after it is created.
        /// </summary>
        public AuthStatus(string phase, string message) { Phase = phase; Message = message; }
    }

    public sealed class DeviceCodePrompt
    {
        public string UserCode { get; set; }
        public Uri VerificationUri { get; set; }
        public DateTimeOffset ExpiresUtc { get; set; }
    }

    public sealed class AuthHttpResponse
    {
        public int StatusCode { get; set; }
        public byte[] Body { get; set; }
    }

    /// <summary>
    /// Code is one of the AUTH_* codes that AuthDiagnosticLog records; the message is shown to the
    /// player.
    /// </summary>
    public sealed class MicrosoftAuthException : Exception
    {
        public string Code { get; private set; }
        public AuthDiagnostic Diagnostic { get; private set; }
        /// <summary>
        /// Diagnostic starts out null in both constructors and is filled in later through
        /// AttachDiagnostic.
        /// </summary>
        public MicrosoftAuthException(string code, string message) : base(message) { Code = code; }
        public MicrosoftAuthException(string code, string message, Exception inner) : base(message, inner) { Code = code; }
        public void AttachDiagnostic(AuthDiagnostic diagnostic) { Diagnostic = diagnostic; }
    }

    /// <summary>
    /// Sends one HTTPS request. Every HTTP status comes back as a response; a redirect is refused
    /// rather than followed, and the body is read up to one byte past the service's 1 MiB cap.
    /// </summary>
    public sealed class NativeAuthHttpTransport : IAuthHttpTransport
    {
        /// <summary>
        /// Reading stops once the buffer holds this many bytes. A body longer than 1048576 bytes
        /// therefore comes back with exactly 1048577 bytes and can still be told apart from one
        /// that fits the cap.
        /// </summary>
        private const int MaxBody = 1048576 + 1;

        public AuthHttpResponse Send(string method, Uri uri, string contentType, byte[] body, IDictionary<string, string> headers, CancellationToken token)
        {
            // The request is refused before any network work if the address is relative, is not
            // HTTPS, or carries user info such as credentials before the host.
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
                throw new MicrosoftAuthException("AUTH_ENDPOINT_INVALID", "认证地址不是受信任的 HTTPS 地址，已停止登录。");
            token.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Accept = "application/json";
            // Both limits are in milliseconds: 30 seconds to get the response, and 30 seconds for
            // each read or write on its stream.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            if (headers != null)
                foreach (KeyValuePair<string, string> header in headers)
                {
                    try
                    {
                        // A null value or one with a carriage return or line feed is rejected. The
                        // catch below also turns any ArgumentException that the header collection
                        // raises for this name or value into AUTH_HEADER_INVALID.
                        if (header.Value == null || header.Value.IndexOf('\r') >= 0 || header.Value.IndexOf('\n') >= 0) throw new ArgumentException();
                        request.Headers[header.Key] = header.Value;
                    }
                    catch (ArgumentException) { throw new MicrosoftAuthException("AUTH_HEADER_INVALID", "认证请求头无效，已停止登录。"); }
                }
            // Cancelling the token while the request is in flight aborts it, which surfaces as a
            // WebException in the catch below.
            using (token.Register(request.Abort))
            {
                try
                {
                    if (body != null)
                    {
                        request.ContentType = contentType;
                        request.ContentLength = body.Length;
                        using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                    }
                    // A MicrosoftAuthException thrown by Read is not a WebException, so it passes
                    // through the catch unchanged.
                    using (var response = (HttpWebResponse)request.GetResponse()) return Read(response);
                }
                catch (WebException error)
                {
                    // If the WebException came from an abort caused by cancellation, the caller
                    // gets an OperationCanceledException rather than a network error.
                    token.ThrowIfCancellationRequested();
                    var response = error.Response as HttpWebResponse;
                    // With no response attached, the failure happened before any HTTP status
                    // arrived, such as a DNS, connection or timeout failure.
                    if (response == null) throw new MicrosoftAuthException("AUTH_NETWORK_UNAVAILABLE", "无法连接官方认证服务，请检查网络后重试。", error);
                    // HttpWebRequest raises 4xx and 5xx statuses as WebException with the response
                    // attached. Reading that response here is what lets every status reach the
                    // caller as a normal return value.
                    using (response) return Read(response);
                }
            }
        }

        private static AuthHttpResponse Read(HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            // Any 3xx status is rejected before the body is read, because AllowAutoRedirect is off
            // and the redirect would otherwise reach the caller as data.
            if (status >= 300 && status < 400) throw new MicrosoftAuthException("AUTH_REDIRECT_BLOCKED", "官方认证服务返回了重定向，启动器不会跟随，已停止登录。");
            var buffer = new MemoryStream();
            using (Stream input = response.GetResponseStream())
            {
                byte[] chunk = new byte[16384];
                int read;
                while (buffer.Length < MaxBody && (read = input.Read(chunk, 0, (int)Math.Min(chunk.Length, MaxBody - buffer.Length))) > 0) buffer.Write(chunk, 0, read);
            }
            return new AuthHttpResponse { StatusCode = status, Body = buffer.ToArray() };
        }
    }

    public sealed class NativeAuthClock : IAuthClock
    {
        public DateTimeOffset UtcNow { get { return DateTimeOffset.UtcNow; } }

        public void Delay(TimeSpan wait, CancellationToken token)
        {
            // The wait returns early as soon as the token is cancelled. The next line then throws;
            // if the full wait elapsed without cancellation, Delay simply returns.
            token.WaitHandle.WaitOne(wait);
            token.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Keeps one remembered refresh token in data/microsoft-session.json, encrypted with
    /// ProtectedData for the current user and bound to the application client id through the
    /// entropy. Writes go through a temp file and File.Replace, as the preference stores do.
    /// </summary>
    public sealed class DpapiMicrosoftTokenStore : IMicrosoftTokenStore
    {
        private readonly string directory, path;
        /// <summary>
        /// The JSON length limit matches the file-size check in ReadRefreshToken.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 8 };

        public DpapiMicrosoftTokenStore(string launcherRoot)
        {
            directory = Path.Combine(Path.GetFullPath(launcherRoot), "data");
            path = Path.Combine(directory, "microsoft-session.json");
        }

        public string ReadRefreshToken(string applicationClientId)
        {
            CheckPath();
            // A missing file means nothing is remembered, so the method returns null rather than
            // failing.
            if (!File.Exists(path)) return null;
            try
            {
                if (new FileInfo(path).Length > 262144) throw new InvalidDataException();
                // This decoder throws on invalid UTF-8 instead of substituting characters, so a
                // damaged file fails here rather than parsing garbage.
                var stored = json.Deserialize<StoredSession>(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)));
                if (stored == null || stored.schemaVersion != 1 || string.IsNullOrEmpty(stored.protectedToken)) throw new InvalidDataException();
                // A token remembered for another application registration is not offered.
                if (!string.Equals(stored.clientId, applicationClientId, StringComparison.Ordinal)) return null;
                // Unprotect succeeds only for the same Windows user and the same entropy, so a
                // mismatched client id or another account's file fails and is reported by the
                // catch below.
                byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(stored.protectedToken), Entropy(applicationClientId), DataProtectionScope.CurrentUser);
                return new UTF8Encoding(false, true).GetString(clear);
            }
            catch (Exception error)
            {
                // Every failure here becomes this one error, including oversize, bad JSON, wrong
                // schema, bad Base64 and decryption failure. A file for a different client id is
                // not a failure and returns null above.
                throw new MicrosoftAuthException("AUTH_REMEMBERED_SESSION_UNAVAILABLE", "本机记住的正版登录无法读取，请重新登录。", error);
            }
        }

        public void WriteRefreshToken(string applicationClientId, string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken)) throw new MicrosoftAuthException("AUTH_REFRESH_UNAVAILABLE", "微软未提供可记住的登录凭据，本次登录未完成；请取消“记住登录”后重新登录。");
            CheckPath();
            // A fresh GUID-named temp file in the same folder means CreateNew below never collides
            // with a leftover file, and the later swap stays within one directory.
            string pending = Path.Combine(directory, ".microsoft-session-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Directory.CreateDirectory(directory);
                byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropy(applicationClientId), DataProtectionScope.CurrentUser);
                byte[] payload = new UTF8Encoding(false).GetBytes(json.Serialize(new StoredSession { schemaVersion = 1, clientId = applicationClientId, protectedToken = Convert.ToBase64String(secret) }));
                // Flush(true) pushes the bytes to disk before the swap, so the target is replaced
                // only by a fully written file.
                using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(payload, 0, payload.Length); output.Flush(true); }
                // The path is checked a second time right before the swap, since time has passed
                // since the first check.
                CheckPath();
                // File.Replace needs an existing target, so the first save falls back to
                // File.Move. No backup copy is kept.
                if (File.Exists(path)) File.Replace(pending, path, null); else File.Move(pending, path);
            }
            catch (MicrosoftAuthException) { throw; }
            catch (Exception error) { throw new MicrosoftAuthException("AUTH_SECURE_STORAGE_FAILED", "无法在本机加密保存登录，请取消“记住登录”后重试。", error); }
            finally { try { if (File.Exists(pending)) File.Delete(pending); } catch { } }
        }

        public void Clear()
        {
            CheckPath();
            // A missing file is not an error, so clearing twice succeeds.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception error) { throw new MicrosoftAuthException("AUTH_SIGNOUT_STORAGE_FAILED", "未能清除本机保存的登录，请检查 data 目录权限。", error); }
        }

        private void CheckPath()
        {
            // Any exception from the reparse check, whatever its type, is reported as
            // AUTH_STORAGE_PATH_INVALID.
            try { IdentityPreferencesStore.EnsureNoReparse(path); }
            catch (Exception error) { throw new MicrosoftAuthException("AUTH_STORAGE_PATH_INVALID", "登录保存路径包含链接或无法访问，已停止操作。", error); }
        }

        /// <summary>
        /// Because the entropy includes the client id, a token protected for one client id cannot
        /// be decrypted with another's.
        /// </summary>
        private static byte[] Entropy(string applicationClientId) { return Encoding.UTF8.GetBytes("TelraRix.MicrosoftRefreshToken:" + applicationClientId); }

        /// <summary>
        /// The lower-case property names are serialized as-is, so they are the exact JSON keys in
        /// the session file.
        /// </summary>
        private sealed class StoredSession
        {
            public int schemaVersion { get; set; }
            public string clientId { get; set; }
            public string protectedToken { get; set; }
        }
    }
}

// Stand-in for the Microsoft identity platform (device code and token endpoints), Xbox Live user
// and XSTS authorization, and the Minecraft services (login with Xbox, entitlements, profile): an
// IAuthHttpTransport that MicrosoftLoginService's four-argument constructor takes, with a clock
// whose waits pass instantly. It keeps the tokens it issues and accepts only those. The user
// approves or declines a device code through Approve/Decline, and the account owns Minecraft Java
// only after the caller's own GrantJavaOwnership.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix.StandIns
{
    public sealed class MicrosoftServicesStandIn : IAuthHttpTransport
    {
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly object sync = new object();
        readonly string playerName, playerUuid, userHash = NewToken("uhs").Substring(4, 12), xuid = "2535" + new Random().Next(100000000, 999999999);
        readonly Dictionary<string, DeviceCode> deviceCodes = new Dictionary<string, DeviceCode>();
        readonly HashSet<string> microsoftAccess = new HashSet<string>(), refreshTokens = new HashSet<string>(), userTokens = new HashSet<string>(), xstsTokens = new HashSet<string>(), minecraftAccess = new HashSet<string>();
        bool ownsJava;

        public MicrosoftServicesStandIn(string playerName, string playerUuid) { this.playerName = playerName; this.playerUuid = playerUuid; }

        sealed class DeviceCode { public string UserCode; public bool Approved, Declined; public int Polls; }

        public void GrantJavaOwnership() { lock (sync) ownsJava = true; }
        public void Approve(string userCode) { lock (sync) deviceCodes.Values.Single(c => c.UserCode == userCode).Approved = true; }
        public void Decline(string userCode) { lock (sync) deviceCodes.Values.Single(c => c.UserCode == userCode).Declined = true; }

        static string NewToken(string kind) { return kind + "-" + Guid.NewGuid().ToString("N"); }

        public AuthHttpResponse Send(string method, Uri uri, string contentType, byte[] body, IDictionary<string, string> headers, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lock (sync)
            {
                string text = body == null ? "" : Encoding.UTF8.GetString(body);
                string bearer = null;
                if (headers != null && headers.TryGetValue("Authorization", out bearer)) bearer = bearer.StartsWith("Bearer ") ? bearer.Substring(7) : null;
                switch (method + " " + uri.AbsoluteUri)
                {
                    case "POST https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode": return DeviceAuthorization(Form(text));
                    case "POST https://login.microsoftonline.com/consumers/oauth2/v2.0/token": return TokenGrant(Form(text));
                    case "POST https://user.auth.xboxlive.com/user/authenticate": return XboxUser(Json(text));
                    case "POST https://xsts.auth.xboxlive.com/xsts/authorize": return Xsts(Json(text));
                    case "POST https://api.minecraftservices.com/authentication/login_with_xbox": return MinecraftLogin(Json(text));
                    case "GET https://api.minecraftservices.com/entitlements/mcstore":
                        if (!minecraftAccess.Contains(bearer ?? "")) return Reply(401, new { error = "UNAUTHORIZED" });
                        return Reply(200, new { items = ownsJava ? new object[] { new { name = "product_minecraft" }, new { name = "game_minecraft" } } : new object[0] });
                    case "GET https://api.minecraftservices.com/minecraft/profile":
                        if (!minecraftAccess.Contains(bearer ?? "")) return Reply(401, new { error = "UNAUTHORIZED" });
                        return ownsJava ? Reply(200, new { id = playerUuid, name = playerName }) : Reply(404, new { error = "NOT_FOUND" });
                    default: return Reply(404, new { error = "not_found" });
                }
            }
        }

        AuthHttpResponse DeviceAuthorization(Dictionary<string, string> form)
        {
            // Here the scope must equal this exact string, while the Microsoft identity platform
            // accepts any space-separated list of known scopes in any order.
            if (!form.ContainsKey("client_id") || form["scope"] != "XboxLive.signin offline_access") return Reply(400, new { error = "invalid_request" });
            string deviceCode = NewToken("device");
            string userCode = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            deviceCodes[deviceCode] = new DeviceCode { UserCode = userCode };
            return Reply(200, new { device_code = deviceCode, user_code = userCode, verification_uri = "https://www.microsoft.com/link", expires_in = 900, interval = 5 });
        }

        AuthHttpResponse TokenGrant(Dictionary<string, string> form)
        {
            string grant; form.TryGetValue("grant_type", out grant);
            if (grant == "urn:ietf:params:oauth:grant-type:device_code")
            {
                DeviceCode code;
                if (!deviceCodes.TryGetValue(form["device_code"], out code)) return Reply(400, new { error = "expired_token" });
                if (code.Declined) return Reply(400, new { error = "authorization_declined" });
                // The first poll comes before the user has finished on the verification page.
                if (!code.Approved || code.Polls++ == 0) return Reply(400, new { error = "authorization_pending" });
                deviceCodes.Remove(form["device_code"]);
                return IssueMicrosoftTokens();
            }
            if (grant == "refresh_token")
            {
                // A refresh token is used once; the reply carries its replacement.
                if (!refreshTokens.Remove(form["refresh_token"])) return Reply(400, new { error = "invalid_grant", error_description = "The refresh token has expired." });
                return IssueMicrosoftTokens();
            }
            return Reply(400, new { error = "unsupported_grant_type" });
        }

        AuthHttpResponse IssueMicrosoftTokens()
        {
            string access = NewToken("ms-access"), refresh = NewToken("ms-refresh");
            microsoftAccess.Add(access); refreshTokens.Add(refresh);
            return Reply(200, new { token_type = "Bearer", expires_in = 3600, access_token = access, refresh_token = refresh, scope = "XboxLive.signin offline_access" });
        }

        AuthHttpResponse XboxUser(Dictionary<string, object> request)
        {
            var properties = request["Properties"] as Dictionary<string, object>;
            string ticket = properties == null ? null : properties["RpsTicket"] as string;
            if (ticket == null || !ticket.StartsWith("d=") || !microsoftAccess.Contains(ticket.Substring(2))) return Reply(401, new { XErr = 0 });
            string user = NewToken("xbl-user"); userTokens.Add(user);
            return Reply(200, new { Token = user, DisplayClaims = new { xui = new[] { new { uhs = userHash } } } });
        }

        AuthHttpResponse Xsts(Dictionary<string, object> request)
        {
            var properties = request["Properties"] as Dictionary<string, object>;
            var users = properties == null ? null : properties["UserTokens"] as object[];
            if (users == null || users.Length != 1 || !userTokens.Contains(users[0] as string) || (string)request["RelyingParty"] != "rp://api.minecraftservices.com/") return Reply(401, new { XErr = 2148916233L });
            string xsts = NewToken("xsts"); xstsTokens.Add(xsts);
            return Reply(200, new { Token = xsts, DisplayClaims = new { xui = new[] { new { uhs = userHash, xid = xuid } } } });
        }

        AuthHttpResponse MinecraftLogin(Dictionary<string, object> request)
        {
            string identity = request["identityToken"] as string ?? "";
            string prefix = "XBL3.0 x=" + userHash + ";";
            if (!identity.StartsWith(prefix) || !xstsTokens.Contains(identity.Substring(prefix.Length))) return Reply(401, new { errorMessage = "Invalid identity token" });
            string access = NewToken("mc-access"); minecraftAccess.Add(access);
            return Reply(200, new { username = Guid.NewGuid().ToString(), access_token = access, token_type = "Bearer", expires_in = 86400 });
        }

        static Dictionary<string, string> Form(string body)
        {
            return body.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2)
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
        }

        Dictionary<string, object> Json(string body) { return json.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>(); }

        AuthHttpResponse Reply(int status, object body) { return new AuthHttpResponse { StatusCode = status, Body = Encoding.UTF8.GetBytes(json.Serialize(body)) }; }
    }

    /// <summary>
    /// UTC time that a wait moves forward at once, so a device-code poll loop runs without sleeping.
    /// </summary>
    public sealed class InstantAuthClock : IAuthClock
    {
        public DateTimeOffset UtcNow { get; private set; }
        public InstantAuthClock() { UtcNow = DateTimeOffset.UtcNow; }
        public void Delay(TimeSpan wait, CancellationToken token) { token.ThrowIfCancellationRequested(); UtcNow = UtcNow.Add(wait); }
    }
}

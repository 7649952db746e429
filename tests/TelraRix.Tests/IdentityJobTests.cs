using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TelraRix.StandIns;
using Xunit;

namespace TelraRix.Tests
{
    /// <summary>
    /// Joins the xUnit collection whose fixture supplies the UpdateServer to the constructor; tests
    /// in one collection do not run in parallel with each other.
    /// </summary>
    [Collection("update server")]
    public class IdentityJobTests
    {
        const string ClientId = "6f1b2a3c-4d5e-4f60-8a7b-9c0d1e2f3a4b", Uuid = "0f3c9a5e7d2b4c1a8e6f5d4c3b2a1908";
        readonly UpdateServer server;
        public IdentityJobTests(UpdateServer server) { this.server = server; }

        static MicrosoftLoginService Service(TestRoot root, MicrosoftServicesStandIn services)
        {
            return new MicrosoftLoginService(ClientId, services, new InstantAuthClock(), new DpapiMicrosoftTokenStore(root.Root));
        }

        /// <summary>
        /// Ownership is granted before any sign-in, so the entitlement and profile calls succeed.
        /// </summary>
        static MicrosoftServicesStandIn OwnedAccount()
        {
            var services = new MicrosoftServicesStandIn("Steve", Uuid);
            services.GrantJavaOwnership();
            return services;
        }

        /// <summary>
        /// SignInFlow's call: the prompt callback shows the code, and here the player approves it.
        /// </summary>
        static VerifiedMinecraftAccount SignIn(MicrosoftLoginService auth, MicrosoftServicesStandIn services, bool remember)
        {
            return auth.SignInAsync(remember, prompt => services.Approve(prompt.UserCode), CancellationToken.None, null).GetAwaiter().GetResult();
        }

        [Fact]
        public void SignInShowsTheCodeReturnsTheAccountAndRemembersTheRefreshTokenEncrypted()
        {
            using (var root = new TestRoot())
            {
                var services = OwnedAccount();
                DeviceCodePrompt shown = null;
                VerifiedMinecraftAccount account;
                using (var signIn = Service(root, services))
                    account = signIn.SignInAsync(true, prompt => { shown = prompt; services.Approve(prompt.UserCode); }, CancellationToken.None, null).GetAwaiter().GetResult();

                Assert.Equal("www.microsoft.com", shown.VerificationUri.Host);
                Assert.Matches("^[A-Z0-9-]{4,20}$", shown.UserCode);
                Assert.Equal("Steve", account.Name);
                Assert.Equal(Uuid, account.Uuid);
                Assert.Equal("msa", account.UserType);
                string stored = new DpapiMicrosoftTokenStore(root.Root).ReadRefreshToken(ClientId);
                Assert.StartsWith("ms-refresh-", stored);
                // The session file must not hold the refresh token as plain text.
                Assert.DoesNotContain(stored, File.ReadAllText(root.PathOf("data/microsoft-session.json")));
            }
        }

        [Fact]
        public void SignInWithoutJavaOwnershipFailsAndRecordsTheEntitlementRequest()
        {
            using (var root = new TestRoot())
            {
                var services = new MicrosoftServicesStandIn("Steve", Uuid);
                MicrosoftAuthException error;
                using (var auth = Service(root, services))
                    error = Assert.Throws<MicrosoftAuthException>(() => SignIn(auth, services, true));

                Assert.Equal("AUTH_NO_JAVA_OWNERSHIP", error.Code);
                Assert.True(AuthDiagnosticLog.TryRecord(root.Root, error));
                string[] lines = File.ReadAllLines(root.PathOf("data/logs/auth-diagnostics.jsonl"));
                var record = TestRoot.Json.DeserializeObject(lines.Single()) as System.Collections.Generic.Dictionary<string, object>;
                Assert.Equal("AUTH_NO_JAVA_OWNERSHIP", record["errorCode"]);
                Assert.Equal("minecraft_entitlement", record["stage"]);
                // The entitlement call itself returned 200 with an empty items list, so the
                // failure comes from the reply's content, not its status.
                Assert.Equal(200, record["httpStatus"]);
                // Although remember was true, nothing is stored when sign-in fails.
                Assert.Null(new DpapiMicrosoftTokenStore(root.Root).ReadRefreshToken(ClientId));
            }
        }

        [Fact]
        public void ARememberedLoginIsRestoredUntilSignOut()
        {
            using (var root = new TestRoot())
            {
                var services = OwnedAccount();
                // The first service signs in with remember set, so the next service over the same
                // root can use the stored token.
                using (var first = Service(root, services)) SignIn(first, services, true);

                using (var second = Service(root, services))
                {
                    VerifiedMinecraftAccount restored = second.RestoreAsync(CancellationToken.None, null).GetAwaiter().GetResult();
                    Assert.Equal(Uuid, restored.Uuid);
                    Assert.Same(restored, second.CurrentAccount);
                    second.SignOut();
                    Assert.Null(second.CurrentAccount);
                }
                // After SignOut a new service finds nothing to restore, so signing out also
                // cleared the stored token.
                using (var third = Service(root, services))
                    Assert.Null(third.RestoreAsync(CancellationToken.None, null).GetAwaiter().GetResult());
            }
        }

        [Fact]
        public void MicrosoftStartHandsTheVerifiedAccountToTheBundledJava()
        {
            using (var install = GameTree.Installed(server, 6, null))
            {
                var services = OwnedAccount();
                using (var auth = Service(install.Root, services))
                {
                    // Sign-in without remembering is enough for the launch, because the account
                    // stays current in this service.
                    SignIn(auth, services, false);
                    var engine = install.Engine();
                    // The callback receives the client folder and a token, asks the service for a
                    // launch-ready account, and returns the process start info that the engine
                    // starts.
                    var java = engine.LaunchJavaPrepared(CancellationToken.None, null, (client, t, current) =>
                    {
                        VerifiedMinecraftAccount account = auth.GetForLaunchAsync(t, null).GetAwaiter().GetResult();
                        var identity = new GameIdentity { IsOnline = true, Name = account.Name, Uuid = account.Uuid, AccessToken = account.AccessToken, UserType = account.UserType, Xuid = account.Xuid, ClientId = account.ClientId };
                        return GameTree.JavaPlan(engine, install.Root.Root, client, identity, t).StartInfo;
                    }, null);

                    string[] arguments = GameTree.JavawArguments(install, java);
                    Assert.Equal("Steve", arguments[Array.IndexOf(arguments, "--username") + 1]);
                    Assert.Equal(Uuid, arguments[Array.IndexOf(arguments, "--uuid") + 1]);
                    Assert.Equal("msa", arguments[Array.IndexOf(arguments, "--userType") + 1]);
                    // The launch gets the Minecraft access token (mc-access- prefix), not the
                    // Microsoft one.
                    Assert.StartsWith("mc-access-", arguments[Array.IndexOf(arguments, "--accessToken") + 1]);
                }
            }
        }

        [Fact]
        public void TheNativeTransportReturnsEveryStatusButRefusesRedirectsPlainHttpAndDeadHosts()
        {
            // A random channel keeps these served files apart from those of other tests on the
            // shared server.
            string channel = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            server.Serve(channel, "answer.json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
            var transport = new NativeAuthHttpTransport();
            Func<string, AuthHttpResponse> get = url => transport.Send("GET", new Uri(url), null, null, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", "Bearer x" } }, CancellationToken.None);
            string site = "https://127.0.0.1:" + server.Port + "/" + channel;

            AuthHttpResponse found = get(site + "/answer.json");
            Assert.Equal(200, found.StatusCode);
            Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(found.Body));
            Assert.Equal(404, get(site + "/missing.json").StatusCode);
            // Requesting the bare channel path must make the transport throw AUTH_REDIRECT_BLOCKED
            // instead of following a redirect.
            Assert.Equal("AUTH_REDIRECT_BLOCKED", Assert.Throws<MicrosoftAuthException>(() => get(site)).Code);
            // A plain http address is refused as an invalid endpoint.
            Assert.Equal("AUTH_ENDPOINT_INVALID", Assert.Throws<MicrosoftAuthException>(() => get("http://127.0.0.1:" + server.Port + "/" + channel + "/answer.json")).Code);
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding port 0 picks a free port and stopping releases it, so nothing listens there
            // when the request is sent.
            listener.Start(); int closed = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            Assert.Equal("AUTH_NETWORK_UNAVAILABLE", Assert.Throws<MicrosoftAuthException>(() => get("https://127.0.0.1:" + closed + "/")).Code);
        }

        [Fact]
        public void RememberedNicknameAndLoginModeComeBackWithTheRecentList()
        {
            using (var root = new TestRoot())
            {
                var store = new IdentityPreferencesStore(root.Root, false);
                // An empty root loads as offline mode.
                Assert.Equal("offline", store.Load().mode);
                store.Save(LaunchIdentity.Offline("Alex_2"));
                store.Save(LaunchIdentity.Offline("Steve_01"));
                // Saving Microsoft mode keeps the last nickname. The recent list keeps offline
                // nicknames newest first.
                store.Save(LaunchIdentity.Microsoft());

                IdentityPreferences saved = new IdentityPreferencesStore(root.Root, false).Load();
                Assert.Equal("microsoft", saved.mode);
                Assert.Equal("Steve_01", saved.nickname);
                Assert.Equal(new[] { "Steve_01", "Alex_2" }, saved.recentNicknames);
            }
        }

        [Fact]
        public void ChosenMemoryIsSavedAfterTheMachineCheck()
        {
            using (var root = new TestRoot())
            {
                var store = new MemoryPreferencesStore(root.Root, false);
                // With nothing saved, Load gives 10240.
                Assert.Equal(10240, store.Load());
                // Resolve keeps 4096 on the machine running the test, so the value passes the
                // machine check before it is saved.
                Assert.Equal(4096, MemoryPolicy.Resolve(4096, MemoryPolicy.GetTotalPhysicalMiB()));
                store.Save(4096);
                Assert.Equal(4096, new MemoryPreferencesStore(root.Root, false).Load());
                // Save refuses 17408 by throwing, and the value saved earlier stays.
                Assert.Throws<InvalidOperationException>(() => store.Save(17408));
                Assert.Equal(4096, store.Load());
            }
        }

        [Fact]
        public void DeviceCodeIsCopiedWhenValidAndOnlyMicrosoftPagesOpen()
        {
            string copied = null; Uri opened = null;
            // The callbacks record the copied code and the opened address instead of using the
            // clipboard or a browser.
            var actions = new DeviceAuthorizationActions(code => copied = code, uri => opened = uri);
            Assert.True(actions.TryCopy("ABCD-1234"));
            Assert.Equal("ABCD-1234", copied);
            // A lower-case code ending in a newline is refused.
            Assert.False(actions.TryCopy("abcd\n"));
            Assert.True(actions.TryOpen(new Uri("https://www.microsoft.com/link")));
            Assert.Equal("https://www.microsoft.com/link", opened.AbsoluteUri);
            // The refused addresses are plain http, a look-alike host, a non-default port, and one
            // with user info.
            foreach (string refused in new[] { "http://www.microsoft.com/link", "https://login.microsoftonline.com.example/link", "https://microsoft.com:8443/link", "https://user@microsoft.com/link" })
                Assert.False(actions.TryOpen(new Uri(refused)), refused);
            // The refused addresses never reached the open callback.
            Assert.Equal("https://www.microsoft.com/link", opened.AbsoluteUri);
        }

        [Fact]
        public void SignInEndsWithItsCodeWhenDeclinedExpiredOrAlreadyRunning()
        {
            using (var root = new TestRoot())
            {
                var services = OwnedAccount();
                using (var auth = Service(root, services))
                {
                    var declined = Assert.Throws<MicrosoftAuthException>(() => auth.SignInAsync(false, prompt => services.Decline(prompt.UserCode), CancellationToken.None, null).GetAwaiter().GetResult());
                    Assert.Equal("AUTH_USER_DECLINED", declined.Code);
                    Assert.Equal("oauth_authorization_declined", declined.Diagnostic.Category);

                    var expired = Assert.Throws<MicrosoftAuthException>(() => auth.SignInAsync(false, prompt => { }, CancellationToken.None, null).GetAwaiter().GetResult());
                    Assert.Equal("AUTH_CODE_EXPIRED", expired.Code);

                    var shown = new ManualResetEventSlim(); var release = new ManualResetEventSlim();
                    // This sign-in blocks inside its prompt callback until release is set; shown
                    // signals that the prompt was reached, so the first sign-in is still running.
                    var first = auth.SignInAsync(false, prompt => { shown.Set(); release.Wait(); services.Decline(prompt.UserCode); }, CancellationToken.None, null);
                    Assert.True(shown.Wait(10000));
                    string busy = null;
                    // The task is not awaited, so AUTH_IN_PROGRESS must be thrown by the
                    // SignInAsync call itself; a faulted task would leave busy null and fail the
                    // test.
                    try { auth.SignInAsync(false, prompt => { }, CancellationToken.None, null); } catch (MicrosoftAuthException error) { busy = error.Code; }
                    Assert.Equal("AUTH_IN_PROGRESS", busy);
                    // Releasing the first callback lets it decline, so the blocked sign-in ends as
                    // declined.
                    release.Set();
                    Assert.Equal("AUTH_USER_DECLINED", Assert.Throws<MicrosoftAuthException>(() => first.GetAwaiter().GetResult()).Code);
                }
            }
        }

        [Fact]
        public void AStaleRememberedTokenEndsAsAnExpiredSessionClassifiedAsInvalidGrant()
        {
            using (var root = new TestRoot())
            {
                new DpapiMicrosoftTokenStore(root.Root).WriteRefreshToken(ClientId, "ms-refresh-revoked");
                using (var auth = Service(root, OwnedAccount()))
                {
                    var error = Assert.Throws<MicrosoftAuthException>(() => auth.RestoreAsync(CancellationToken.None, null).GetAwaiter().GetResult());
                    Assert.Equal("AUTH_SESSION_EXPIRED", error.Code);
                    // SafeSummary joins the stage, the HTTP status and the error category with
                    // slashes.
                    Assert.Equal("microsoft_token / HTTP 400 / oauth_invalid_grant", error.Diagnostic.SafeSummary);
                }
            }
        }

        [Fact]
        public void CorruptPreferencesAreRefusedAndKeptAsideOnTheNextSave()
        {
            using (var root = new TestRoot())
            {
                // Schema version 2 with the unknown mode "pcl" and a heap of 17408, which Save
                // also refuses, make both files invalid. Load throws on each of them.
                root.Write("data/identity-preferences.json", Encoding.UTF8.GetBytes("{\"schemaVersion\":2,\"mode\":\"pcl\"}"));
                root.Write("data/runtime-preferences.json", Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"maxMemoryMiB\":17408}"));
                var identities = new IdentityPreferencesStore(root.Root, false);
                var memory = new MemoryPreferencesStore(root.Root, false);
                Assert.Throws<InvalidOperationException>(() => identities.Load());
                Assert.Throws<InvalidOperationException>(() => memory.Load());

                identities.Save(LaunchIdentity.Offline("Alex_2"));
                memory.Save(8192);

                Assert.Equal("Alex_2", identities.Load().nickname);
                Assert.Equal(8192, memory.Load());
                string data = root.PathOf("data");
                // The file kept aside holds the original bytes unchanged, under a corrupt-* name
                // next to the rewritten file.
                Assert.Equal("{\"schemaVersion\":2,\"mode\":\"pcl\"}", File.ReadAllText(Directory.GetFiles(data, "identity-preferences.corrupt-*.json").Single()));
                Assert.Equal("{\"schemaVersion\":1,\"maxMemoryMiB\":17408}", File.ReadAllText(Directory.GetFiles(data, "runtime-preferences.corrupt-*.json").Single()));
            }
        }
    }
}

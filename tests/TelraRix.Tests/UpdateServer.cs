/*
 * Runs an HTTPS update server for the tests as a python3 child process, using a self-signed
 * certificate that openssl creates in a temp folder. Certificate validation in this process
 * accepts only that certificate. Publish writes a manifest and its base64 RSA signature into a
 * channel folder under www, and Serve writes any other file there. xUnit creates one UpdateServer
 * per collection. Installation builds a launcher folder whose config names a fresh channel and the
 * public half of Key, and it can lay down a signed installed generation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace TelraRix.Tests
{
    /// <summary>
    /// Starts stubs/update-server/serve.py over HTTPS on 127.0.0.1 with a certificate made here by
    /// openssl, and trusts exactly that certificate in this process. Each test publishes under its
    /// own channel folder.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// A single 2048-bit key for the whole process. Sign uses it, and Installation writes its
        /// public XML into launcher.json, so the signatures and the verifier key match within a
        /// run.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        readonly string folder = Path.Combine(Path.GetTempPath(), "telrarix-server-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        readonly Process server;
        public readonly int Port;

        public UpdateServer()
        {
            Directory.CreateDirectory(Path.Combine(folder, "www"));
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout key.pem -out cert.pem");
            string pinned = new X509Certificate2(Path.Combine(folder, "cert.pem")).GetCertHashString();
            // Replaces the process-wide validation callback. A certificate passes only when its
            // hash equals that of the generated one, whatever chain errors are reported.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate != null && certificate.GetCertHashString() == pinned;
            string script = Path.Combine(Stubs, "update-server", "serve.py");
            // The last argument, port, is the file name the constructor then waits for in the
            // working folder.
            server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" www cert.pem key.pem port") { WorkingDirectory = folder, UseShellExecute = false });
            string portFile = Path.Combine(folder, "port");
            // Polls up to 100 times at 100 ms intervals, about 10 seconds. If the file never
            // appears, the ReadAllText below throws.
            for (int i = 0; i < 100 && !File.Exists(portFile); i++) Thread.Sleep(100);
            Port = int.Parse(File.ReadAllText(portFile));
        }

        public static string Stubs
        {
            get
            {
                // Walks up from the base directory until a folder containing stubs/update-server
                // is found, and throws once the path runs out.
                for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir.TrimEnd('/')))
                    if (Directory.Exists(Path.Combine(dir, "stubs", "update-server"))) return Path.Combine(dir, "stubs");
                throw new DirectoryNotFoundException("stubs");
            }
        }

        void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
            {
                // Drains stderr before waiting, so the child cannot block on a full pipe while
                // this process waits for it to exit.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed");
            }
        }

        public string ManifestUrl(string channelFolder) { return "https://127.0.0.1:" + Port + "/" + channelFolder + "/manifest.json"; }

        /// <summary>
        /// Signs as the launcher verifies: PKCS#1 v1.5 over SHA-256.
        /// </summary>
        public static byte[] Sign(byte[] raw) { return Key.SignData(raw, CryptoConfig.MapNameToOID("SHA256")); }

        /// <summary>
        /// Signs the manifest bytes with Key, so the Check that follows passes verification.
        /// </summary>
        public void Publish(string channelFolder, byte[] manifest) { Publish(channelFolder, manifest, Sign(manifest)); }

        public void Publish(string channelFolder, byte[] manifest, byte[] signature)
        {
            Serve(channelFolder, "manifest.json", manifest);
            // The signature is stored as base64 ASCII in manifest.json.sig, next to manifest.json.
            Serve(channelFolder, "manifest.json.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(signature)));
        }

        public void Serve(string channelFolder, string relative, byte[] content)
        {
            string path = Path.Combine(folder, "www", channelFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        public void Dispose()
        {
            // Kill and wait, ignoring failures such as a process that has already exited.
            try { server.Kill(); server.WaitForExit(5000); } catch { }
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    /// <summary>
    /// Binds the "update server" collection name to one shared UpdateServer fixture.
    /// </summary>
    [CollectionDefinition("update server")]
    public sealed class UpdateServerCollection : ICollectionFixture<UpdateServer> { }

    /// <summary>
    /// A normal-mode launcher folder pointed at the stand-in server, with a client installed as
    /// the full installer lays it down.
    /// </summary>
    public sealed class Installation : IDisposable
    {
        public readonly TestRoot Root = new TestRoot();
        public readonly UpdateServer Server;
        /// <summary>
        /// "c" plus 8 hex digits, so tests on the shared server publish to separate folders.
        /// </summary>
        public readonly string Channel = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Stays null until Install sets it.
        /// </summary>
        public string GenerationDirectory;

        public Installation(UpdateServer server, params object[] configPairs)
        {
            Server = server;
            var config = TestRoot.NativeConfig("manifestUrl", server.ManifestUrl(Channel), "publicKeyXml", UpdateServer.Key.ToXmlString(false));
            // Caller pairs override the defaults, just as in NativeConfig.
            for (int i = 0; i < configPairs.Length; i += 2) config[(string)configPairs[i]] = configPairs[i + 1];
            Root.WriteConfig(config);
        }

        /// <summary>
        /// Builds a release from path/content pairs, serves its files, and returns its manifest.
        /// </summary>
        public byte[] Release(string version, long sequence, IDictionary<string, byte[]> files)
        {
            var entries = new List<Dictionary<string, object>>();
            foreach (var file in files)
            {
                // Files are served under files/<version>/<path>, so two releases with the same
                // path do not overwrite each other.
                string url = "files/" + version + "/" + file.Key;
                Server.Serve(Channel, url, file.Value);
                entries.Add(TestRoot.Entry(file.Key, file.Value, url));
            }
            return TestRoot.Manifest(version, sequence, entries.ToArray());
        }

        /// <summary>
        /// Lays down a generation with its files, manifest, signature and ownership marker, and a
        /// state that names it as the accepted release.
        /// </summary>
        public void Install(byte[] manifest, long sequence, IDictionary<string, byte[]> files)
        {
            string id = "g-" + Guid.NewGuid().ToString("N").Substring(0, 16);
            GenerationDirectory = Root.PathOf("data/generations/" + id);
            foreach (var file in files) Root.Write("data/generations/" + id + "/" + file.Key, file.Value);
            string hash = TestRoot.Sha256(manifest);
            Root.Write("data/generations/" + id + "/.ln-manifest.json", manifest);
            Root.Write("data/generations/" + id + "/.ln-manifest.sig", UpdateServer.Sign(manifest));
            // The ownership marker ties the generation id to the SHA-256 of its manifest.
            Root.Write("data/generations/" + id + "/.ln-generation.json", Encoding.UTF8.GetBytes(TestRoot.Json.Serialize(new { schemaVersion = 1, owner = "TelraRixClientTerminal", generationId = id, manifestSha256 = hash })));
            // The state records this generation's hash and sequence as both the active release and
            // the highest release seen.
            Root.Write("data/state.json", Encoding.UTF8.GetBytes(TestRoot.Json.Serialize(new { schemaVersion = 1, channel = "stable", activeGeneration = id, activeManifestHash = hash, highSequence = sequence, highManifestHash = hash })));
        }

        /// <summary>
        /// A null manifest path makes the engine read launcher.json from Root, which points it at
        /// manifestUrl.
        /// </summary>
        public LauncherEngine Engine() { return new LauncherEngine(Root.Root, null); }

        public void Dispose() { Root.Dispose(); }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TelraRix.Tests
{
    /// <summary>
    /// The files of an installed client that NativeLaunch starts: the stand-in Java runtime, a
    /// minimal version JSON with one library, the client jar and an empty asset index.
    /// </summary>
    public static class GameTree
    {
        public const string ProfileJson = "versions/1.20.1/1.20.1.json", MainClass = "net.minecraft.client.main.Main";
        /// <summary>
        /// Resolved from the test assembly's base directory, so the stubs folder must be copied
        /// next to the built tests. Each property read loads the file afresh.
        /// </summary>
        public static readonly string StubFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
        public static byte[] Javaw { get { return File.ReadAllBytes(Path.Combine(StubFolder, "javaw.exe")); } }
        public static byte[] Marker { get { return File.ReadAllBytes(Path.Combine(StubFolder, "FixtureMarker.exe")); } }

        /// <summary>
        /// BitConverter.ToString gives upper-case byte pairs joined by dashes, so the dashes are
        /// removed and the text lower-cased to get the 40-character hex form.
        /// </summary>
        static string Sha1(byte[] bytes) { using (var sha = SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        static byte[] Text(string value) { return Encoding.UTF8.GetBytes(value); }
        /// <summary>
        /// Only the library artifact gets a path; the client artifact carries just its hash and
        /// size.
        /// </summary>
        static object Artifact(byte[] content, string path = null)
        {
            var artifact = new Dictionary<string, object> { { "sha1", Sha1(content) }, { "size", content.Length } };
            if (path != null) artifact["path"] = path;
            return artifact;
        }

        /// <summary>
        /// The managed files, which the release manifest lists (the runtime and the version JSON).
        /// </summary>
        public static Dictionary<string, byte[]> Managed()
        {
            // These bytes must stay equal to the ones All writes for the jar, the library and the
            // index. The JSON records their SHA-1 and length, so changing one side alone makes the
            // installed files disagree with the profile.
            byte[] client = Text("client jar"), library = Text("library jar"), index = Text("{\"objects\":{}}");
            // The assets id "5" names assets/indexes/5.json, and majorVersion 21 matches the
            // runtime/java21 folder. The ${...} placeholders are what the launch tests later find
            // filled after --username, --uuid, --accessToken and --userType.
            string profile = TestRoot.Json.Serialize(new Dictionary<string, object> {
                { "id", "1.20.1" }, { "type", "release" }, { "mainClass", MainClass }, { "assets", "5" },
                { "javaVersion", new { majorVersion = 21 } },
                { "downloads", new { client = Artifact(client) } },
                { "assetIndex", new Dictionary<string, object> { { "id", "5" }, { "sha1", Sha1(index) }, { "size", index.Length } } },
                { "libraries", new[] { new { name = "com.example:lib:1.0", downloads = new { artifact = Artifact(library, "com/example/lib/1.0/lib-1.0.jar") } } } },
                { "arguments", new { game = new[] { "--username", "${auth_player_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--version", "${version_name}", "--gameDir", "${game_directory}", "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}" },
                    jvm = new[] { "-Djava.library.path=${natives_directory}", "-cp", "${classpath}" } } } });
            // Apart from javaw.exe, the runtime files are short text placeholders; the release
            // file states Java 21.
            return new Dictionary<string, byte[]> {
                { TestRoot.JavaPath, Javaw },
                { "versions/1.20.1/runtime/java21/release", Text("JAVA_VERSION=\"21.0.3\"\nOS_NAME=\"Windows\"\n") },
                { "versions/1.20.1/runtime/java21/bin/server/jvm.dll", Text("jvm") },
                { "versions/1.20.1/runtime/java21/bin/jli.dll", Text("jli") },
                { "versions/1.20.1/runtime/java21/bin/java.dll", Text("java") },
                { "versions/1.20.1/runtime/java21/lib/modules", Text("modules") },
                { ProfileJson, Text(profile) } };
        }

        /// <summary>
        /// Managed files plus the unmanaged ones a client also holds.
        /// </summary>
        public static Dictionary<string, byte[]> All(Dictionary<string, byte[]> managed)
        {
            // The copy constructor gives a new map, so adding the unmanaged files leaves the
            // caller's managed dictionary unchanged.
            var all = new Dictionary<string, byte[]>(managed);
            all["versions/1.20.1/1.20.1.jar"] = Text("client jar");
            all["libraries/com/example/lib/1.0/lib-1.0.jar"] = Text("library jar");
            all["assets/indexes/5.json"] = Text("{\"objects\":{}}");
            return all;
        }

        /// <summary>
        /// The heap the window resolves before a start (ResolveLaunchMemory).
        /// </summary>
        public static int LaunchMemory(string root, bool testMode)
        {
            // Loads the saved or default heap preference and passes it through
            // MemoryPolicy.Resolve with the machine's physical memory.
            return MemoryPolicy.Resolve(new MemoryPreferencesStore(root, testMode).Load(), MemoryPolicy.GetTotalPhysicalMiB());
        }

        /// <summary>
        /// A normal-mode client with this game tree installed and its release published.
        /// </summary>
        public static Installation Installed(UpdateServer server, long sequence, Dictionary<string, byte[]> extraFiles, params object[] configPairs)
        {
            // The allowed managed roots come first and the caller's config pairs are appended
            // after them. The roots cover the runtime folder, the mods folder and the profile
            // JSON, which are the managed paths in use here.
            var install = new Installation(server, new object[] { "allowedManagedRoots", new[] { "versions/1.20.1/runtime/", "versions/1.20.1/mods/", ProfileJson } }.Concat(configPairs).ToArray());
            var managed = Managed();
            // The release lists only the managed files; the jar, library and index are installed
            // but left out of it.
            byte[] release = install.Release("r" + sequence, sequence, managed);
            var all = All(managed);
            // A null extraFiles is treated as empty; an entry with an existing path replaces that
            // file's bytes.
            foreach (var file in extraFiles ?? new Dictionary<string, byte[]>()) all[file.Key] = file.Value;
            install.Install(release, sequence, all);
            server.Publish(install.Channel, release);
            return install;
        }

        /// <summary>
        /// The window's normal-mode builder after the identity: NativeLaunch.BuildPlan with the
        /// resolved memory and the launcher's session folder.
        /// </summary>
        public static NativeLaunchPlan JavaPlan(LauncherEngine engine, string launcherRoot, string client, GameIdentity identity, CancellationToken token)
        {
            // Uses normal mode (testMode false) to match the normal-mode builder.
            var options = new NativeLaunchOptions { MaxMemoryMiB = LaunchMemory(launcherRoot, false) };
            return NativeLaunch.BuildPlan(client, engine.Config.minecraftProfile, identity, Path.Combine(launcherRoot, "data", "launch-sessions"), options, token, null);
        }

        /// <summary>
        /// The arguments the stand-in javaw.exe recorded, once it has exited.
        /// </summary>
        public static string[] JavawArguments(Installation install, Process java)
        {
            return WaitAndRead(java, Path.Combine(install.GenerationDirectory, "versions", "1.20.1", "javaw-arguments.txt")).Split('\n');
        }

        public static string WaitAndRead(Process process, string file)
        {
            // Waits at most 30 seconds, so a start that hangs fails the test instead of blocking
            // it.
            if (!process.WaitForExit(30000)) throw new InvalidOperationException("the started program did not exit");
            return File.ReadAllText(file);
        }

    }
}

/*
 * Exercises the engine's Java launch path on two kinds of launcher folders: a test-mode client
 * whose Java path holds a marker program, and a full installation built against the shared update
 * server. Each launch hands LaunchJavaPrepared a callback that builds the start plan. FixturePlan
 * writes an identity file into the client folder and returns start info for the marker, while
 * GameTree.JavaPlan builds the real Java plan. Tests then read what the started process recorded.
 * Other tests check the exceptions and messages raised when the nickname, the client version or
 * the memory setting is rejected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace TelraRix.Tests
{
    /// <summary>
    /// Joins the "update server" collection, so xUnit injects the one shared UpdateServer through
    /// the constructor and does not run these tests in parallel with the other classes that share
    /// it.
    /// </summary>
    [Collection("update server")]
    public class LaunchJobTests
    {
        readonly UpdateServer server;
        public LaunchJobTests(UpdateServer server) { this.server = server; }

        /// <summary>
        /// What the window's FixturePlan does in test mode: write launcher-identity.json and start
        /// the marker with the identity's arguments.
        /// </summary>
        static ProcessStartInfo FixturePlan(LauncherEngine engine, string client, GameIdentity identity)
        {
            // launchRelativePath uses forward slashes, so they are swapped for the platform
            // separator before combining. GetFullPath then gives an absolute path to the
            // executable inside the client folder.
            string exe = Path.GetFullPath(Path.Combine(client, engine.Config.launchRelativePath.Replace('/', Path.DirectorySeparatorChar)));
            // Written as UTF-8 without a byte order mark. The first test later looks for the
            // compact form "\"uuid\":\"<uuid>\"" in the marker's result, which is the form this
            // serializer produces.
            File.WriteAllText(Path.Combine(client, "launcher-identity.json"), TestRoot.Json.Serialize(new { mode = "offline", nickname = identity.Name, uuid = identity.Uuid, userType = identity.UserType }), new UTF8Encoding(false));
            // With UseShellExecute false, the working directory and no-window settings apply
            // directly to the started executable. The marker therefore runs in the client folder,
            // which is where the tests look for fixture-marker-result.txt.
            return new ProcessStartInfo(exe, "--username " + identity.Name + " --uuid " + identity.Uuid + " --userType " + identity.UserType) { UseShellExecute = false, WorkingDirectory = client, CreateNoWindow = true };
        }

        /// <summary>
        /// A test-mode root whose installed client holds the marker program at the Java path.
        /// </summary>
        static TestRoot TestModeClient(out string manifestPath, out string client)
        {
            var root = new TestRoot();
            byte[] marker = GameTree.Marker;
            // Turns on testOnly and pins the marker's SHA-256 under fixtureMarkerSha256, the same
            // bytes that are written at the Java path below.
            root.WriteConfig(TestRoot.NativeConfig("testOnly", true, "fixtureMarkerSha256", TestRoot.Sha256(marker)));
            // Release r3 with sequence 3 lists a single file: the marker at the Java path.
            byte[] manifest = TestRoot.Manifest("r3", 3, TestRoot.Entry(TestRoot.JavaPath, marker, "files/javaw.exe"));
            manifestPath = root.Write("source/manifest.json", manifest);
            // "g-" plus the first 16 hex digits of a new GUID, so each call gets its own
            // generation folder.
            string id = "g-" + Guid.NewGuid().ToString("N").Substring(0, 16);
            // The client folder is the directory holding .ln-manifest.json, that is
            // test-data/generations/<id>. It is handed back through the out parameter.
            client = Path.GetDirectoryName(root.Write("test-data/generations/" + id + "/.ln-manifest.json", manifest));
            root.Write("test-data/generations/" + id + "/" + TestRoot.JavaPath, marker);
            // state.json names this generation as active but, unlike Installation.Install, records
            // no manifest hash or sequence.
            root.Write("test-data/state.json", Encoding.UTF8.GetBytes(TestRoot.Json.Serialize(new { schemaVersion = 1, channel = "stable", activeGeneration = id })));
            return root;
        }

        [Fact]
        public void OfflineStartInTestModeHandsTheNicknameAndOfflineUuidToTheMarker()
        {
            string manifestPath, client;
            using (var root = TestModeClient(out manifestPath, out client))
            {
                var engine = new LauncherEngine(root.Root, manifestPath);
                // For this test-mode root, LaunchMemory called with true must resolve to 10240.
                Assert.Equal(10240, GameTree.LaunchMemory(root.Root, true));
                LaunchIdentity selected = LaunchIdentity.Offline("Steve_01");
                bool? reported = null;
                // The plan callback ignores the token and the current value and builds the marker
                // plan from the selected nickname. The last callback stores the success flag the
                // engine reports.
                Process marker = engine.LaunchJavaPrepared(CancellationToken.None, null,
                    (dir, token, current) => FixturePlan(engine, dir, GameIdentity.CreateOffline(selected.nickname)), (m, ok) => reported = ok);

                // Waits for the marker to finish and returns the text of its result file.
                string result = GameTree.WaitAndRead(marker, Path.Combine(client, "fixture-marker-result.txt"));
                // Computing the offline identity again for the same nickname gives the uuid that
                // was passed to the marker.
                string uuid = GameIdentity.CreateOffline("Steve_01").Uuid;
                Assert.True(reported);
                // The marker records each argument on its own line, so the expected block is the
                // argument list joined by newlines, including userType legacy.
                Assert.Contains("--username\nSteve_01\n--uuid\n" + uuid + "\n--userType\nlegacy\n", result);
                Assert.Contains("\"uuid\":\"" + uuid + "\"", result);
            }
        }

        [Fact]
        public void OfflineStartRunsTheBundledJavaWithTheResolvedMemory()
        {
            using (var install = GameTree.Installed(server, 4, null))
            {
                var engine = install.Engine();
                string[] classPath = null;
                // The callback copies plan.ClassPath out through the closure, so the class path
                // can be compared with the arguments of the started process.
                Process java = engine.LaunchJavaPrepared(CancellationToken.None, null, (dir, token, current) =>
                {
                    NativeLaunchPlan plan = GameTree.JavaPlan(engine, install.Root.Root, dir, GameIdentity.CreateOffline("Alex_2"), token);
                    classPath = plan.ClassPath;
                    return plan.StartInfo;
                }, null);

                // Reads the argument list of the Java process that the engine started.
                string[] arguments = GameTree.JavawArguments(install, java);
                Assert.Equal(10240, GameTree.LaunchMemory(install.Root.Root, false));
                Assert.Contains("-Xmx10240M", arguments);
                Assert.Contains(GameTree.MainClass, arguments);
                // The whole class path must appear as a single argument, joined with semicolons.
                Assert.Contains(string.Join(";", classPath), arguments);
                Assert.Contains(Path.Combine(install.GenerationDirectory, "libraries", "com", "example", "lib", "1.0", "lib-1.0.jar"), classPath);
                // The argument right after --username must be the nickname given to CreateOffline.
                Assert.Equal("Alex_2", arguments[Array.IndexOf(arguments, "--username") + 1]);
            }
        }

        [Fact]
        public void ContinueToPclWritesTheMemorySettingThenRefusesAnUnpinnedPcl()
        {
            // Supplies a zero-filled file of PclLaunchProvider.Size bytes at the PCL path, plus a
            // root PCL/Setup.ini whose content is checked afterwards.
            var pclFiles = new Dictionary<string, byte[]> { { PclLaunchProvider.RelativePath, new byte[PclLaunchProvider.Size] }, { "PCL/Setup.ini", Encoding.UTF8.GetBytes("UiCustomType:0\r\n") } };
            // The extra config pairs select the pcl login provider and pin its relative path and
            // its SHA-256.
            using (var install = GameTree.Installed(server, 5, pclFiles, "officialLoginProvider", "pcl", "pclRelativePath", PclLaunchProvider.RelativePath, "pclSha256", PclLaunchProvider.Sha256))
            {
                var engine = install.Engine();

                var error = Assert.Throws<LauncherException>(() => engine.PrepareAndLaunchPcl(CancellationToken.None, null, null, null, GameTree.LaunchMemory(install.Root.Root, false)));

                Assert.Equal("随包原版 PCL 缺失或被修改，未打开正版入口；请恢复完整配套包。", error.Message);
                // The refusal comes after the memory setting has been written. The version-level
                // Setup.ini holds exactly these two lines, while the root PCL/Setup.ini keeps its
                // original content.
                Assert.Equal("VersionRamType:1\r\nVersionRamCustom:27\r\n", File.ReadAllText(Path.Combine(install.GenerationDirectory, "versions", "1.20.1", "PCL", "Setup.ini")));
                Assert.Equal("UiCustomType:0\r\n", File.ReadAllText(Path.Combine(install.GenerationDirectory, "PCL", "Setup.ini")));
            }
        }

        [Fact]
        public void StartsAreRefusedForABadNicknameAnOutdatedClientOrTooMuchMemory()
        {
            // Both layers of nickname validation are checked: LaunchIdentity throws
            // InvalidOperationException, and GameIdentity throws NativeLaunchException.
            Assert.Throws<InvalidOperationException>(() => LaunchIdentity.Offline("no spaces"));
            Assert.Throws<NativeLaunchException>(() => GameIdentity.CreateOffline("ab"));
            var memory = Assert.Throws<InvalidOperationException>(() => MemoryPolicy.Resolve(16384, 16384));
            Assert.Equal("当前设置 16 GB 超出本机可选上限 14 GB；请在设置中调低，至少为 Windows 保留 2 GB。", memory.Message);

            string manifestPath, client;
            using (var root = TestModeClient(out manifestPath, out client))
            {
                bool built = false;
                var engine = new LauncherEngine(root.Root, manifestPath);
                // An exception from the plan builder comes back as a LauncherException whose
                // message names the inner exception type.
                var badName = Assert.Throws<LauncherException>(() => engine.LaunchJavaPrepared(CancellationToken.None, null,
                    (dir, token, current) => { built = true; return FixturePlan(engine, dir, GameIdentity.CreateOffline("x!")); }, null));
                Assert.Equal("本地 Java 启动计划构建失败（NativeLaunchException）。", badName.Message);

                // Rewrites the source manifest as r9, sequence 9, with different Java bytes, so
                // the installed client no longer matches the required release.
                File.WriteAllText(manifestPath, Encoding.UTF8.GetString(TestRoot.Manifest("r9", 9, TestRoot.Entry(TestRoot.JavaPath, Encoding.UTF8.GetBytes("newer"), "files/javaw.exe"))));
                built = false;
                bool? reported = null;
                var outdated = Assert.Throws<LauncherException>(() => engine.LaunchJavaPrepared(CancellationToken.None, null,
                    (dir, token, current) => { built = true; return null; }, (m, ok) => reported = ok));
                // The engine reports failure and throws without ever calling the plan builder, and
                // the marker never runs, so no result file exists.
                Assert.False(reported);
                Assert.False(built);
                Assert.Equal("客户端过期、未知或损坏；请先完成必需更新。", outdated.Message);
                Assert.False(File.Exists(Path.Combine(client, "fixture-marker-result.txt")));
            }
        }
    }
}

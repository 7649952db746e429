/*
 * Drives the engine's update cycle against releases served by the shared update server. Check
 * fetches and verifies the published manifest, and IsCurrent compares it with the installed
 * generation. Update applies a release, and Rollback resumes after an interrupted commit.
 * InstalledR1 prepares the usual start: r1 installed with a player save beside it, and r2
 * published. Tests then check installed contents, the ActiveVersion text, and the errors for a bad
 * signature, a cancelled download and an older sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace TelraRix.Tests
{
    [Collection("update server")]
    public class UpdateJobTests
    {
        /// <summary>
        /// The mods lie under a managed root listed in NativeConfig. UserFile lies under saves,
        /// which is not listed, and is never in a release.
        /// </summary>
        const string ModA = "versions/1.20.1/mods/a.jar", ModB = "versions/1.20.1/mods/b.jar", ModC = "versions/1.20.1/mods/c.jar", UserFile = "versions/1.20.1/saves/world.dat";
        readonly UpdateServer server;
        public UpdateJobTests(UpdateServer server) { this.server = server; }

        /// <summary>
        /// Turns alternating path and text arguments into UTF-8 bytes keyed by path.
        /// </summary>
        static Dictionary<string, byte[]> Files(params string[] pairs)
        {
            var files = new Dictionary<string, byte[]>();
            for (int i = 0; i < pairs.Length; i += 2) files[pairs[i]] = Encoding.UTF8.GetBytes(pairs[i + 1]);
            return files;
        }

        static readonly Dictionary<string, byte[]> R1 = Files(TestRoot.JavaPath, "java-1", ModA, "mod-a-1", ModB, "mod-b");
        /// <summary>
        /// Compared with R1, R2 changes Java and ModA, keeps ModB and adds ModC.
        /// </summary>
        static readonly Dictionary<string, byte[]> R2 = Files(TestRoot.JavaPath, "java-2", ModA, "mod-a-2", ModB, "mod-b", ModC, "mod-c");

        /// <summary>
        /// An installation of r1, with a player file beside the managed ones, whose server publishes r2.
        /// </summary>
        Installation InstalledR1(out byte[] r2)
        {
            var install = new Installation(server);
            byte[] r1 = install.Release("r1", 1, R1);
            install.Install(r1, 1, R1);
            // Places the player file inside the installed generation folder, alongside the managed
            // files.
            install.Root.Write("data/generations/" + Path.GetFileName(install.GenerationDirectory) + "/" + UserFile, Encoding.UTF8.GetBytes("player world"));
            // Release only serves r2's files and returns its manifest. Publish on the next line is
            // what makes r2 the channel's current manifest.
            r2 = install.Release("r2", 2, R2);
            server.Publish(install.Channel, r2);
            return install;
        }

        string Installed(Installation install, string relative) { return File.ReadAllText(Path.Combine(install.GenerationDirectory, relative)); }

        [Fact]
        public void CheckIsCurrentForTheSignedInstalledReleaseAndNotForANewerOne()
        {
            using (var install = new Installation(server))
            {
                byte[] r1 = install.Release("r1", 1, R1);
                install.Install(r1, 1, R1);
                // Publishing the manifest that is already installed makes Check return r1, which
                // IsCurrent accepts.
                server.Publish(install.Channel, r1);
                var engine = install.Engine();
                Manifest current = engine.Check(CancellationToken.None, null);
                Assert.Equal("r1", current.version);
                Assert.True(engine.IsCurrent(current, CancellationToken.None, null));

                server.Publish(install.Channel, install.Release("r2", 2, R2));
                Manifest newer = engine.Check(CancellationToken.None, null);
                Assert.Equal("r2", newer.version);
                Assert.False(engine.IsCurrent(newer, CancellationToken.None, null));
            }
        }

        [Fact]
        public void UpdateInstallsChangedAndNewFilesInPlaceAndKeepsPlayerFiles()
        {
            byte[] r2;
            using (var install = InstalledR1(out r2))
            {
                var engine = install.Engine();
                Manifest required = engine.Check(CancellationToken.None, null);
                engine.Update(required, CancellationToken.None, null);

                Assert.Equal("java-2", Installed(install, TestRoot.JavaPath));
                Assert.Equal("mod-a-2", Installed(install, ModA));
                Assert.Equal("mod-c", Installed(install, ModC));
                Assert.Equal("player world", Installed(install, UserFile));
                Assert.Equal("r2", engine.ActiveVersion);
                // After the update, a fresh Check against the still-published r2 is current.
                Manifest again = engine.Check(CancellationToken.None, null);
                Assert.True(engine.IsCurrent(again, CancellationToken.None, null));
            }
        }

        [Fact]
        public void RollbackFinishesAnUpdateInterruptedAfterItsStateCommit()
        {
            byte[] r2;
            using (var install = InstalledR1(out r2))
            {
                var engine = install.Engine();
                Manifest required = engine.Check(CancellationToken.None, null);
                // Throws at the progress report with phase transaction-checkpoint and message
                // committed, so the update fails right after its state commit.
                Action<UpdateProgress> crashAtCommit = p => { if (p.Phase == "transaction-checkpoint" && p.Message == "committed") throw new IOException("power lost"); };
                Assert.Throws<LauncherException>(() => engine.Update(required, CancellationToken.None, crashAtCommit));
                Assert.Equal("更新未完成 / 待恢复", engine.ActiveVersion);

                // Rollback runs on a new engine, as after a restart. Per the asserts that follow,
                // it completes r2 rather than returning to r1.
                install.Engine().Rollback(CancellationToken.None, null);

                var restarted = install.Engine();
                Assert.Equal("r2", restarted.ActiveVersion);
                Assert.Equal("mod-c", Installed(install, ModC));
                Assert.True(restarted.IsCurrent(restarted.Check(CancellationToken.None, null), CancellationToken.None, null));
            }
        }

        [Fact]
        public void UnverifiedOrOlderReleasesAreRefusedAndACancelledDownloadChangesNothing()
        {
            byte[] r2;
            using (var install = InstalledR1(out r2))
            {
                // Publishes r2 with a signature made over different bytes, so signature
                // verification fails.
                server.Publish(install.Channel, r2, UpdateServer.Sign(Encoding.UTF8.GetBytes("another manifest")));
                var error = Assert.Throws<LauncherException>(() => install.Engine().Check(CancellationToken.None, null));
                Assert.Equal("更新清单签名验证失败，禁止启动。", error.Message);

                server.Publish(install.Channel, r2);
                var engine = install.Engine();
                Manifest required = engine.Check(CancellationToken.None, null);
                var cancel = new CancellationTokenSource();
                // Cancels at the first download progress report. ThrowsAny also accepts subclasses
                // of OperationCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() => engine.Update(required, cancel.Token, p => { if (p.Phase == "download") cancel.Cancel(); }));
                // The cancelled update leaves every r1 file in place, adds no new file, and keeps
                // r1 active.
                Assert.Equal("java-1", Installed(install, TestRoot.JavaPath));
                Assert.Equal("mod-a-1", Installed(install, ModA));
                Assert.False(File.Exists(Path.Combine(install.GenerationDirectory, ModC)));
                Assert.Equal("r1", engine.ActiveVersion);

                // r1, with sequence 1, is published after this engine has already checked r2,
                // which has sequence 2. Check refuses it with the regression message.
                server.Publish(install.Channel, install.Release("r1", 1, R1));
                var rollback = Assert.Throws<LauncherException>(() => engine.Check(CancellationToken.None, null));
                Assert.Equal("检测到清单版本倒退，禁止启动；由管理员发布更高序号的回退包。", rollback.Message);
            }
        }
    }
}

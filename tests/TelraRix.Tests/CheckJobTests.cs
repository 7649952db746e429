/*
 * Checks that in test mode Check reads the manifest at the given path and returns its version, and
 * that IsCurrent is false when only the config and manifest exist under the root.
 */
using System.Text;
using System.Threading;
using Xunit;

namespace TelraRix.Tests
{
    public class CheckJobTests
    {
        [Fact]
        public void TestModeCheckReadsTheManifestAndAClientWithoutGenerationIsNotCurrent()
        {
            using (var root = new TestRoot())
            {
                // The config pairs switch test mode on; the marker hash is 64 hex characters, the
                // length of a SHA-256 hex digest.
                root.WriteConfig(TestRoot.NativeConfig("testOnly", true, "fixtureMarkerSha256", new string('a', 64)));
                byte[] java = Encoding.UTF8.GetBytes("java");
                string manifest = root.Write("source/manifest.json", TestRoot.Manifest("r7", 7, TestRoot.Entry(TestRoot.JavaPath, java, "files/javaw.exe")));
                var engine = new LauncherEngine(root.Root, manifest);

                Manifest checkedManifest = engine.Check(CancellationToken.None, null);

                Assert.Equal("r7", checkedManifest.version);
                Assert.False(engine.IsCurrent(checkedManifest, CancellationToken.None, null));
                Assert.Equal("未安装", engine.ActiveVersion);
            }
        }
    }
}

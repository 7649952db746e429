/*
 * Builds throwaway launcher folders under the temp directory, together with the JSON the launcher
 * reads from them. NativeConfig and Manifest produce config and manifest data, serialized through
 * one shared JavaScriptSerializer. Entry describes a single file by size, lowercase hex SHA-256
 * and URL. Write places bytes at slash-separated paths under Root and creates folders as needed.
 * Dispose removes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TelraRix.Tests
{
    /// <summary>
    /// A launcher folder made by a test: launcher.json, manifests and client files. Deleted on
    /// Dispose.
    /// </summary>
    public sealed class TestRoot : IDisposable
    {
        public const string Profile = "1.20.1";
        public const string JavaPath = "versions/1.20.1/runtime/java21/bin/javaw.exe";
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// "telrarix-" plus 12 hex digits of a GUID, fixed for the object's lifetime.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "telrarix-" + Guid.NewGuid().ToString("N").Substring(0, 12));

        public TestRoot() { Directory.CreateDirectory(Root); }

        /// <summary>
        /// Accepts forward-slash paths, for example "data/state.json", and converts them to the
        /// platform separator under Root.
        /// </summary>
        public string PathOf(string relative) { return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// The native Java settings that ValidateConfigPaths accepts; extra keys override them.
        /// </summary>
        public static Dictionary<string, object> NativeConfig(params object[] pairs)
        {
            var config = new Dictionary<string, object> {
                { "schemaVersion", 1 }, { "channel", "stable" }, { "launchMode", "nativeJava" }, { "minecraftProfile", Profile },
                { "launchRelativePath", JavaPath }, { "officialLoginProvider", "microsoft" },
                { "allowedManagedRoots", new[] { "versions/1.20.1/runtime/", "versions/1.20.1/mods/" } } };
            // Reads the arguments as alternating key and value, so later pairs replace defaults.
            // For example, NativeConfig("testOnly", true) adds testOnly and leaves the rest
            // unchanged.
            for (int i = 0; i < pairs.Length; i += 2) config[(string)pairs[i]] = pairs[i + 1];
            return config;
        }

        public void WriteConfig(Dictionary<string, object> config) { File.WriteAllText(PathOf("launcher.json"), Json.Serialize(config)); }

        /// <summary>
        /// Gives 64 lowercase hex characters with the dashes from BitConverter removed.
        /// </summary>
        public static string Sha256(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// A manifest entry for content served at url.
        /// </summary>
        public static Dictionary<string, object> Entry(string path, byte[] content, string url)
        {
            return new Dictionary<string, object> { { "path", path }, { "size", content.LongLength }, { "sha256", Sha256(content) }, { "url", url } };
        }

        public static byte[] Manifest(string version, long sequence, params Dictionary<string, object>[] files)
        {
            // publishedUtc is set one hour in the past and expiresUtc 30 days ahead, so a freshly
            // built manifest is within its validity window.
            return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> {
                { "schemaVersion", 1 }, { "version", version }, { "channel", "stable" }, { "releaseSequence", sequence },
                { "publishedUtc", DateTime.UtcNow.AddHours(-1).ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "expiresUtc", DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "announcement", "公告 " + version }, { "files", files } }));
        }

        public string Write(string relative, byte[] content)
        {
            string path = PathOf(relative);
            // Creates any missing parent folders so that deep paths such as generation files can
            // be written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Deletes recursively and swallows any failure, such as a file still held open.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }
}

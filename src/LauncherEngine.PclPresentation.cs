/*
 * Sets up the bundled launcher's presentation only when every file it would touch is missing or
 * still matches a known seed hash, and otherwise leaves all of them as they are. Seed files are
 * compared by SHA-256 against the original hash, the hash of the intended contents, and the hashes
 * of earlier contents. Each write goes through a temporary file that is checked again just before
 * it replaces the target. A stack-based walker yields client files lazily, rejecting reparse
 * points and capping the count. Plain data classes describe transaction records, and
 * PclLaunchProvider decides whether the official login uses the bundled launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        /// <summary>
        /// Every target is checked before anything is written, so a player's change to any single
        /// file keeps the whole set as it is. When the set qualifies, the background image is
        /// placed first and the main settings file is written last.
        /// </summary>
        private void ApplyPclPresentation(string directory, CancellationToken token, Action<UpdateProgress> progress)
        {
            string pclConfig = SafePath(directory, "PCL/Setup.ini");
            string instanceConfig = SafePath(directory, "versions/" + Config.minecraftProfile + "/PCL/Setup.ini");
            string versionSelector = SafePath(directory, "PCL.ini");
            string custom = SafePath(directory, "PCL/Custom.xaml");
            string logo = SafePath(directory, "PCL/Logo.png");
            string pictures = SafePath(directory, "PCL/Pictures");
            string city = SafePath(directory, "PCL/Pictures/TelraRix-city.png");
            // For a profile named abc this is "Version:abc" followed by CRLF. Its hash is one of
            // the accepted seed states below.
            string versionSelectorContents = "Version:" + Config.minecraftProfile + "\r\n";
            // The pictures folder qualifies only when it is absent or holds nothing but the
            // bundled city image. Any other file in it counts as the player's own.
            bool fresh = IsKnownPclSeed(pclConfig, OriginalPclSettingsHash, PclPresentationSettings, token, PclTextHash(LegacyPclPresentationSettings), PclTextHash(LegacyBrandedTitleSettings))
                && IsKnownPclSeed(instanceConfig, OriginalInstanceSettingsHash, PclInstanceSettings, token, PclTextHash(LegacyPclInstanceSettings))
                && IsKnownPclSeed(versionSelector, OriginalVersionSelectorHash, versionSelectorContents, token)
                && IsKnownPclSeed(custom, LegacyPclHomeHash, PclHome, token, LegacySwitchHomeHash)
                && PclAssetAvailableForSeed(logo, PclLogoHash, token) && PclAssetAvailableForSeed(city, PclCityHash, token)
                && (!Directory.Exists(pictures) || Array.TrueForAll(Directory.GetFiles(pictures), p => string.Equals(p, city, StringComparison.OrdinalIgnoreCase)));
            if (!fresh)
            {
                Report(progress, "pcl-settings-preserved", "检测到已有 PCL 设置、主页或图片，已原样保留；请在 PCL 中选择微软正版账号与配套版本。", 1, 1);
                return;
            }
            // The size and hash pin the bundled source image. A mismatch throws before any seed
            // file is written.
            CopyPclPresentationAsset(SafePath(root, "assets/city-after-dark.png"), city, 1993281L, PclCityHash, token);
            WriteKnownPclSeed(custom, LegacyPclHomeHash, PclHome, token, LegacySwitchHomeHash);
            WriteKnownPclSeed(instanceConfig, OriginalInstanceSettingsHash, PclInstanceSettings, token, PclTextHash(LegacyPclInstanceSettings));
            WriteKnownPclSeed(versionSelector, OriginalVersionSelectorHash, versionSelectorContents, token);
            WriteKnownPclSeed(pclConfig, OriginalPclSettingsHash, PclPresentationSettings, token, PclTextHash(LegacyPclPresentationSettings), PclTextHash(LegacyBrandedTitleSettings));
            Report(progress, "pcl-settings", "PCL 已应用末日背景与精简正版主页；标题使用 PCL 原标识，固定控件颜色保持不变。", 1, 1);
        }

        /// <summary>
        /// Returns true when the path is absent, or when it is a file of at most 64 KiB whose hash
        /// equals originalHash, the hash of contents, or any previousHashes entry. A larger file
        /// counts as the player's own and is never hashed. A directory at the path throws.
        /// </summary>
        private bool IsKnownPclSeed(string path, string originalHash, string contents, CancellationToken token, params string[] previousHashes)
        {
            EnsureNoReparse(path);
            if (Directory.Exists(path)) throw new LauncherException("PCL 配置路径被目录占用，未打开 PCL。");
            if (!File.Exists(path)) return true;
            if (new FileInfo(path).Length > 64L * 1024L) return false;
            string hash = HashFile(path, token);
            return hash == originalHash || hash == PclTextHash(contents) || System.Linq.Enumerable.Contains<string>(previousHashes, hash, StringComparer.Ordinal);
        }

        /// <summary>
        /// Produces a lowercase hex SHA-256 of the BOM-less UTF-8 bytes, 64 characters long. Writes
        /// use the same encoding, so a written seed hashes to PclTextHash(contents).
        /// </summary>
        private static string PclTextHash(string value)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false).GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The file is checked again just before and just after the temp write, so an edit made meanwhile
        /// stops the overwrite. A file that already holds the seed is left alone. The temp file is removed
        /// in finally on every failure path.
        /// </summary>
        private void WriteKnownPclSeed(string path, string originalHash, string contents, CancellationToken token, params string[] previousHashes)
        {
            // The file must still be in a known seed state, or the write is refused.
            if (!IsKnownPclSeed(path, originalHash, contents, token, previousHashes))
                throw new LauncherException("PCL 设置在准备期间发生变化，已停止打开；请关闭其他修改程序后重试。");
            // A file that already holds the target contents is left untouched.
            if (File.Exists(path) && HashFile(path, token) == PclTextHash(contents)) return;
            CreateSafeDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target, so the later Move or Replace stays on one
            // volume. CreateNew refuses an existing name, and the finally block removes the
            // temporary file whenever it was not moved into place.
            string pending = path + ".ln-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents);
                // WriteThrough and Flush(true) push the bytes to disk before the swap.
                using (FileStream output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaxConnectorCacheEntries, FileOptions.WriteThrough)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                token.ThrowIfCancellationRequested();
                // The second check catches a change made by another program while the temporary
                // file was being written.
                if (!IsKnownPclSeed(path, originalHash, contents, token, previousHashes)) throw new LauncherException("PCL 设置在保存前发生变化，未覆盖已有设置。");
                // Replace swaps in the new file without keeping a backup and ignores metadata
                // merge errors. Move handles the case where no file existed.
                if (File.Exists(path)) File.Replace(pending, path, null, true); else File.Move(pending, path);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        /// <summary>
        /// Returns true for a missing file, or for a file of at most 4 MiB whose hash matches. A
        /// directory returns false rather than throwing, unlike IsKnownPclSeed.
        /// </summary>
        private bool PclAssetAvailableForSeed(string path, string expectedHash, CancellationToken token)
        {
            EnsureNoReparse(path);
            if (Directory.Exists(path)) return false;
            return !File.Exists(path) || (new FileInfo(path).Length <= 4L * 1024L * 1024L && HashFile(path, token) == expectedHash);
        }

        /// <summary>
        /// The source is first verified against a manifest entry built from the given size and
        /// hash. The copy is then verified again before it is moved into place.
        /// </summary>
        private void CopyPclPresentationAsset(string source, string target, long size, string hash, CancellationToken token)
        {
            var expected = new ManifestFile { path = Path.GetFileName(source), size = size, sha256 = hash };
            if (!FileMatches(source, expected, token)) throw new LauncherException("启动器配套外观素材缺失或改变，未打开 PCL；请恢复完整启动器包。");
            if (!PclAssetAvailableForSeed(target, hash, token)) throw new LauncherException("检测到玩家自己的 PCL 图片，已停止替换。");
            // An existing target has just passed the hash check, so no copy is needed.
            if (File.Exists(target)) return;
            CreateSafeDirectory(Path.GetDirectoryName(target));
            string pending = target + ".ln-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // overwrite is false, and File.Move throws if the target appeared after the check
                // above.
                File.Copy(source, pending, false);
                if (!FileMatches(pending, expected, token)) throw new LauncherException("PCL 外观素材复制校验失败。");
                token.ThrowIfCancellationRequested(); File.Move(pending, target);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        /// <summary>
        /// Returns 1 for file names starting with ".ln-", such as the TransactionMetadata entries,
        /// and 0 otherwise. Ordering by this key puts those files last.
        /// </summary>
        private static int PendingFileOrder(string f) { if (!Path.GetFileName(f).StartsWith(".ln-", StringComparison.Ordinal)) return 0; return 1; }

        private static int PathLengthOrder(string x) { return x.Length; }

        /// <summary>
        /// All three names begin with ".ln-", so PendingFileOrder gives them 1.
        /// </summary>
        private static readonly string[] TransactionMetadata = { ".ln-manifest.json", ".ln-manifest.sig", ".ln-generation.json" };

        /// <summary>
        /// Holds only id and inheritsFrom, so any other fields of a deserialized profile are
        /// dropped.
        /// </summary>
        private sealed class ProfileIdentity
        {
            public string id { get; set; }
            public string inheritsFrom { get; set; }
        }

        /// <summary>
        /// Being an iterator, it runs no checks until the caller starts enumerating. A reparse
        /// point or the file cap can therefore throw midway, after earlier files were already
        /// yielded.
        /// </summary>
        private IEnumerable<string> EnumerateSafeFiles(string dir, CancellationToken token)
        {
            EnsureNoReparse(dir);
            var stack = new Stack<string>();
            stack.Push(dir);
            int inspected = 0;
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string current = stack.Pop();
                EnsureNoReparse(current);
                foreach (string file in Directory.GetFiles(current))
                {
                    token.ThrowIfCancellationRequested();
                    EnsureNoReparse(file);
                    // The 500,001st file throws, so at most 500,000 paths are ever yielded.
                    if (++inspected > 500000) throw new LauncherException("客户端文件数超过安全上限。");
                    yield return file;
                }
                // Subdirectories are pushed only after the current folder's files are yielded.
                // They are popped in reverse order, giving a depth-first walk.
                foreach (string child in Directory.GetDirectories(current))
                {
                    EnsureNoReparse(child);
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Records one update run by id and generation, linking it to the previous generation, with
    /// hashes of the configuration, the installation and the before and after states.
    /// </summary>
    internal sealed class UpdateTransaction
    {
        public int schemaVersion { get; set; }
        public string owner { get; set; }
        public string id { get; set; }
        public string generation { get; set; }
        public string previousGeneration { get; set; }
        public string configurationHash { get; set; }
        public string installationHash { get; set; }
        public string beforeHash { get; set; }
        public string afterHash { get; set; }
        public string beforeOwnershipHash { get; set; }
        public string beforeStateHash { get; set; }
        public TransactionOperation[] operations { get; set; }
    }

    /// <summary>
    /// Describes one change to a path, with the existence, size and hash of the file before and
    /// after.
    /// </summary>
    internal sealed class TransactionOperation
    {
        public string kind { get; set; }
        public string path { get; set; }
        public bool oldExists { get; set; }
        public long oldSize { get; set; }
        public string oldHash { get; set; }
        public bool newExists { get; set; }
        public long newSize { get; set; }
        public string newHash { get; set; }
    }

    /// <summary>
    /// Marks how far a plan, identified by planHash, has progressed: a phase name, an operation
    /// index and a piece within it.
    /// </summary>
    internal sealed class TransactionProgress
    {
        public int schemaVersion { get; set; }
        public string planHash { get; set; }
        public string phase { get; set; }
        public int index { get; set; }
        public int piece { get; set; }
    }

    public static class PclLaunchProvider
    {
        public const string RelativePath = "Plain Craft Launcher.exe";
        public const string Sha256 = "6b6e1260cb5a1d6a303855f1c60cab3d0bc1aebba7e40a964180188b271e7386";
        public const long Size = 5980160L;
        /// <summary>
        /// Returns false for "microsoft". Returns true only for "pcl" with exactly the pinned path
        /// and hash. Any other provider value, including null, throws.
        /// </summary>
        public static bool IsSelected(Config config)
        {
            if (config == null) throw new LauncherException("缺少正版启动方式配置。");
            if (config.officialLoginProvider == "microsoft") return false;
            if (config.officialLoginProvider != "pcl") throw new LauncherException("正版启动方式未知，请联系管理员。");
            if (config.pclRelativePath != RelativePath || config.pclSha256 != Sha256) throw new LauncherException("正版 PCL 入口必须是本项目已核对的随包原版文件。");
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Text;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Net.Cache;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        private void PruneConnectorBackups(string backupRoot, Action<UpdateProgress> progress)
        {
            try
            {
                EnsureNoReparse(backupRoot);
                var valid = new List<KeyValuePair<string, ConnectorCacheBackup>>();
                var names = Directory.GetDirectories(backupRoot);
                // More than 64 entries reaches the outer catch, so nothing at all is pruned on
                // this run.
                if (names.Length > 64) throw new LauncherException("Connector 缓存备份目录过多，请管理员检查。");
                foreach (var d in names)
                {
                    try
                    {
                        EnsureNoReparse(d);
                        var id = Path.GetFileName(d);
                        if (!Regex.IsMatch(id, @"\Ac-[a-f0-9]{16}\z")) throw new LauncherException("非本程序缓存备份");
                        var marker = SafePath(d, "ownership.json"); var payload = SafePath(d, "payload");
                        // The marker is read with a cap of 4 << 20 = 4,194,304 bytes.
                        var r = ReadJson<ConnectorCacheBackup>(ReadBoundedFile(marker, 4 << 20));
                        DateTimeOffset created;
                        // Every ownership field must match this program and connector. The
                        // directory may hold only the marker and the payload, so a folder with
                        // extra content counts as foreign.
                        if (r == null || r.schemaVersion != 1 || r.owner != ConnectorBackupOwner || r.backupId != id || r.profile != ConnectorProfile
                            || r.connectorSha256 != ConnectorHash || r.manifestSha256 == null || !Regex.IsMatch(r.manifestSha256, @"\A[a-f0-9]{64}\z")
                            || !DateTimeOffset.TryParse(r.createdUtc, out created) || r.files == null || r.directories == null || r.files.Length + r.directories.Length > MaxConnectorCacheEntries || !Directory.Exists(payload)
                            || Directory.GetFileSystemEntries(d).Any(p => p != marker && p != payload)) throw new LauncherException("缓存备份归属无法确认");
                        valid.Add(new KeyValuePair<string, ConnectorCacheBackup>(d, r));
                    }
                    catch { CleanupWarning(progress, "保留无法核验归属的 Connector 缓存备份。"); }
                }
                // Keeps the two newest backups by createdUtc, with ties broken by directory path
                // in descending ordinal order, and prunes the rest. Parse cannot fail here because
                // TryParse already accepted every kept value.
                foreach (var item in valid.OrderByDescending(p => DateTimeOffset.Parse(p.Value.createdUtc)).ThenByDescending(p => p.Key, StringComparer.Ordinal).Skip(2))
                {
                    try
                    {
                        var b = item.Key; var payload = SafePath(b, "payload"); var marker = SafePath(b, "ownership.json"); EnsureNoReparse(b);
                        // The backup must be a direct child of backupRoot, compared without case.
                        if (!string.Equals(Path.GetDirectoryName(b), backupRoot, StringComparison.OrdinalIgnoreCase)) throw new LauncherException("缓存备份越界");
                        var cur = SnapshotConnectorCache(payload, CancellationToken.None); var recorded = item.Value;
                        // The length test comes first, so recorded.files[i] is always in range.
                        // Any change to a name, size or hash since the backup was recorded keeps
                        // the backup.
                        if (!cur.directories.SequenceEqual(recorded.directories, StringComparer.Ordinal) || cur.files.Length != recorded.files.Length || cur.files.Where((f, i) => recorded.files[i] == null || f.path != recorded.files[i].path || f.size != recorded.files[i].size || f.sha256 != recorded.files[i].sha256).Any()) throw new LauncherException("缓存备份已被修改");
                        if (Directory.GetFileSystemEntries(b).Any(p => p != marker && p != payload)) throw new LauncherException("缓存备份含额外文件");
                        foreach (var f in cur.files)
                        {
                            var target = SafePath(payload, f.path); EnsureNoReparse(target); File.Delete(target);
                        }
                        // Longest paths go first so children are removed before parents. A
                        // non-recursive Delete throws if anything unlisted remains, and the backup
                        // is then kept.
                        foreach (var rel in cur.directories.OrderByDescending(p => p.Length))
                        {
                            var dir = SafePath(payload, rel); EnsureNoReparse(dir); Directory.Delete(dir, false);
                        }
                        // The ownership marker goes only after the payload is empty. A backup that
                        // stops part way still has its marker.
                        Directory.Delete(payload, false); EnsureNoReparse(marker); File.Delete(marker); Directory.Delete(b, false);
                    }
                    catch { CleanupWarning(progress, "保留已改变或无法安全清理的 Connector 缓存备份。"); }
                }
            }
            catch { CleanupWarning(progress, "Connector 缓存备份保留待检查；当前生成缓存已移出游戏目录。"); }
        }

        private Manifest ReadStoredManifest(string dir)
        {
            var mp = Path.Combine(dir, ".ln-manifest.json"); EnsureNoReparse(mp);
            var bytes = ReadBoundedFile(mp, MaxManifestBytes);
            var sp = Path.Combine(dir, ".ln-manifest.sig");
            // The signature is optional. A missing file yields null, and a present one is capped
            // at 8 KiB.
            var sig = File.Exists(sp) ? ReadBoundedFile(sp, 8 * 1024) : null;
            return ParseManifest(bytes, sig, false, IsPinnedBundleBytes(bytes));
        }

        private string GetBlob(Manifest m, ManifestFile f, CancellationToken token, Action<UpdateProgress> progress, long prior, long total)
        {
            if (IsBaseReference(f)) throw new LauncherException("基础包引用不能下载；请修复本机固定完整基础包：" + f.path);
            if (f.chunks == null) return GetDownloadedBlob(f, ".blob", token, progress, prior, total);
            // A rebuilt file is cached under its whole-file hash and reused only if it still
            // matches.
            var content = Path.Combine(cacheRoot, f.sha256 + ".blob"); EnsureNoReparse(content);
            if (FileMatches(content, f, token)) { Report(progress, "cache", "复用已完整校验的文件缓存 " + f.path, prior + f.size, total); return content; }
            // A fresh GUID per attempt, together with CreateNew, keeps concurrent or leftover
            // parts from sharing a temp file.
            var temp = Path.Combine(cacheRoot, f.sha256 + "." + Guid.NewGuid().ToString("N") + ".assemble.part"); EnsureNoReparse(temp);
            try
            {
                var parts = new List<string>(); long done = 0;
                for (int i = 0; i < f.chunks.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var c = f.chunks[i];
                    // Produces a label such as "a.pak（分片 2/5）" for progress and errors. Size, hash
                    // and URL come from the chunk.
                    var part = new ManifestFile { path = f.path + "（分片 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + f.chunks.Length.ToString(CultureInfo.InvariantCulture) + "）", size = c.size, sha256 = c.sha256, url = c.url };
                    parts.Add(GetDownloadedBlob(part, ".chunk", token, progress, prior + done, total)); done += c.size;
                }
                token.ThrowIfCancellationRequested();
                long assembled = 0;
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    // Each cached chunk is hashed again while it is copied, because the chunk file
                    // may have changed since it was downloaded.
                    for (int i = 0; i < f.chunks.Length; i++) { CopyVerifiedChunk(parts[i], output, f.chunks[i], token); assembled += f.chunks[i].size; Report(progress, "assemble", "重组并校验文件 " + f.path, assembled, f.size); }
                    output.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                // The joined file is checked against the whole-file size and SHA-256 as well as
                // the per-chunk checks.
                if (new FileInfo(temp).Length != f.size || HashFile(temp, token) != f.sha256) throw new LauncherException("分片重组后的完整文件 SHA-256 不匹配，未安装：" + f.path);
                // The existing file is deleted first because File.Move will not overwrite.
                EnsureNoReparse(content); if (File.Exists(content)) File.Delete(content); File.Move(temp, content);
                Report(progress, "assemble", "分片与完整文件均已通过 SHA-256 校验 " + f.path, f.size, f.size);
                return content;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// For example, a 500 MB file needs 1500 MB when chunked and 1000 MB otherwise.
        /// </summary>
        private static long DownloadDiskBudget(ManifestFile f)
        {
            // Chunk cache plus temporary rebuild plus final cached blob.
            return f.size * (f.chunks == null ? 2 : 3L);
        }

        private static void CopyVerifiedChunk(string path, Stream output, ManifestChunk chunk, CancellationToken token)
        {
            EnsureNoReparse(path);
            using (var sha = SHA256.Create()) using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                var buffer = new byte[65536]; long n = 0; int r;
                while ((r = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Written as n > size - r rather than n + r > size so the sum cannot overflow.
                    // With size 100, n 70 and r 40, 70 > 60 throws before any byte of the extra
                    // read is hashed or written.
                    if (n > chunk.size - r) throw new LauncherException("缓存分片超过清单长度，未重组安装。");
                    sha.TransformBlock(buffer, 0, r, buffer, 0); output.Write(buffer, 0, r); n += r;
                }
                token.ThrowIfCancellationRequested(); sha.TransformFinalBlock(new byte[0], 0, 0);
                // The hash is rendered as lowercase hex without dashes, so manifest hashes must
                // use that form to match.
                if (n != chunk.size || BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != chunk.sha256) throw new LauncherException("缓存分片校验失败，请重试；未切换客户端。");
            }
        }

        private string GetDownloadedBlob(ManifestFile f, string extension, CancellationToken token, Action<UpdateProgress> progress, long prior, long total)
        {
            if (IsBaseReference(f)) throw new LauncherException("基础包引用不能通过下载缓存替代；请修复配套完整基础包：" + f.path);
            var final = Path.Combine(cacheRoot, f.sha256 + extension); EnsureNoReparse(final);
            if (FileMatches(final, f, token)) { Report(progress, "cache", "复用已校验下载缓存 " + f.path, prior + f.size, total); return final; }
            var temp = Path.Combine(cacheRoot, f.sha256 + "." + Guid.NewGuid().ToString("N") + ".part");
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    if (IsTestMode)
                    {
                        // In test mode the url is used as a relative path under the test
                        // manifest's folder, so it must pass ValidateRelative.
                        var src = SafePath(Path.GetDirectoryName(testManifest), f.url);
                        using (var inp = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read)) CopyBounded(inp, output, f, token, progress, prior, total);
                    }
                    else
                    {
                        // Refuse URLs outside the fixed HTTPS origin.
                        Action tokenAbort = null;
                        var source = ProductionSource();
                        var uri = new Uri(source, f.url);
                        // An absolute f.url replaces the base in new Uri, so scheme, host and port
                        // are checked on the resolved result.
                        if (uri.Scheme != "https" || uri.Host != source.Host || uri.Port != source.Port) throw new LauncherException("更新文件不能离开已配置 HTTPS 源。");
                        var req = NewRequest(uri);
                        if (tokenAbort == null) tokenAbort = delegate() { req.Abort(); };
                        // Cancelling aborts the request. The WebException this causes is turned
                        // back into a cancellation by the catch below.
                        using (token.Register(tokenAbort))
                        using (var res = (HttpWebResponse)req.GetResponse())
                        {
                            // ContentLength is -1 when the server sends no length, and CopyBounded
                            // then enforces the size alone.
                            if (res.StatusCode != HttpStatusCode.OK || (res.ContentLength >= 0 && res.ContentLength != f.size)) throw new LauncherException("下载响应长度或状态无效：" + f.path);
                            using (var src = res.GetResponseStream()) CopyBounded(src, output, f, token, progress, prior, total);
                        }
                    }
                    output.Flush(true);
                }
                if (new FileInfo(temp).Length != f.size || HashFile(temp, token) != f.sha256) throw new LauncherException("下载文件 SHA-256 不匹配，未安装：" + f.path);
                if (File.Exists(final)) File.Delete(final);
                File.Move(temp, final);
                return final;
            }
            catch (WebException e) { token.ThrowIfCancellationRequested(); throw new LauncherException("下载失败，请检查网络并重试；未切换客户端。", e); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private void CopyBounded(Stream input, Stream output, ManifestFile f, CancellationToken token, Action<UpdateProgress> progress, long prior, long total)
        {
            var b = new byte[65536]; long n = 0; int r;
            while ((r = input.Read(b, 0, b.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                // Same overflow-safe bound as for chunks. A body longer than the manifest size
                // fails on the first read that would pass it, even when the server sent no length.
                if (n > f.size - r) throw new LauncherException("下载内容超过清单大小：" + f.path);
                output.Write(b, 0, r); n += r; Report(progress, "download", "下载 " + f.path, prior + n, total);
            }
            token.ThrowIfCancellationRequested();
            if (n != f.size) throw new LauncherException("下载不完整：" + f.path);
        }

        private byte[] FetchSmall(Uri uri, int max, CancellationToken token)
        {
            Action tokenAbort = null;
            var req = NewRequest(uri);
            // Decompression is enabled only for manifests. File downloads keep NewRequest's None,
            // so their byte counts match manifest sizes.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; // manifest only
            try
            {
                if (tokenAbort == null) tokenAbort = delegate() { req.Abort(); };
                using (token.Register(tokenAbort))
                using (var res = (HttpWebResponse)req.GetResponse())
                {
                    if (res.StatusCode != HttpStatusCode.OK || res.ContentLength > max) throw new LauncherException("更新清单响应异常或超出大小上限。");
                    using (var st = res.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        var b = new byte[16 * 1024]; int r;
                        while ((r = st.Read(b, 0, b.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            // Only this running count bounds the decompressed manifest. The
                            // ContentLength check above sees only the compressed wire length.
                            if (ms.Length > max - r) throw new LauncherException("更新清单超出大小上限。");
                            ms.Write(b, 0, r);
                        }
                        token.ThrowIfCancellationRequested(); return ms.ToArray();
                    }
                }
            }
            catch (WebException e)
            {
                token.ThrowIfCancellationRequested();
                throw new LauncherException("无法核验远端必需版本，请检查网络后重试；当前禁止启动。", e);
            }
        }

        private static HttpWebRequest NewRequest(Uri uri)
        {
            // This setting applies to the whole process. It replaces any earlier value for every
            // connection made after it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(uri);
            // With redirects off, a 3xx response returns without following it and is then rejected
            // by the status check, so a manifest or file cannot come from another host.
            req.Method = "GET"; req.AllowAutoRedirect = false; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            req.UserAgent = "TelraRix-PortableLauncher/1.0"; req.AutomaticDecompression = DecompressionMethods.None;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return req;
        }

        public static void ValidateRelative(string path)
        {
            // Paths are capped at 225 characters. Unlike the local variant, this also rejects '%'
            // and '#'.
            if (string.IsNullOrEmpty(path) || path.Length > 225 || path.StartsWith("/", StringComparison.Ordinal) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path.IndexOf('%') >= 0 || path.IndexOf('?') >= 0 || path.IndexOf('#') >= 0 || System.IO.Path.IsPathRooted(path)) throw new LauncherException("不安全的相对路径：" + path);
            foreach (var part in path.Split('/'))
            {
                // Windows strips trailing dots and spaces, so such names could alias another file.
                // Segments beginning with ".ln-" are reserved for launcher files such as
                // .ln-manifest.json.
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.StartsWith(".ln-", StringComparison.OrdinalIgnoreCase) || part.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || part.Any(c => char.IsControl(c))) throw new LauncherException("不安全的路径片段：" + path);
                // The stem is the text before the first dot, so "aux.tar.gz" and "NUL.txt" are
                // both rejected, as are superscript forms such as COM¹.
                string stem = part.Split('.')[0];
                if (Regex.IsMatch(stem, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase)) throw new LauncherException("路径包含 Windows 保留设备名：" + path);
            }
        }
        private static void ValidateLocalRelative(string path)
        {
            // Same rules as ValidateRelative, except that '%' and '#' are allowed.
            if (string.IsNullOrEmpty(path) || path.Length > 225 || path.StartsWith("/", StringComparison.Ordinal) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path.IndexOf('?') >= 0 || System.IO.Path.IsPathRooted(path)) throw new LauncherException("不安全的本地相对路径：" + path);
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.StartsWith(".ln-", StringComparison.OrdinalIgnoreCase) || part.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || part.Any(c => char.IsControl(c))) throw new LauncherException("不安全的本地路径片段：" + path);
                string stem = part.Split('.')[0];
                if (Regex.IsMatch(stem, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase)) throw new LauncherException("本地路径包含 Windows 保留设备名：" + path);
            }
        }

        /// <summary>
        /// A root ending in '/' matches as a prefix; any other root must equal the whole path. Both
        /// comparisons ignore case.
        /// </summary>
        private bool IsManaged(string p) { return (Config.allowVersionedReleaseDocuments && IsVersionedReleaseDocument(p)) || Config.allowedManagedRoots.Any(r => r.EndsWith("/", StringComparison.Ordinal) ? p.StartsWith(r, StringComparison.OrdinalIgnoreCase) : string.Equals(p, r, StringComparison.OrdinalIgnoreCase)); }
        private static bool IsVersionedReleaseDocument(string p)
        {
            return p != null && Regex.IsMatch(p, @"\A(?:历史说明/)?(?:CLIENT-RELEASE-r[0-9]+\.json|开始使用-r[0-9]+\.txt|本轮更新与启动说明-r[0-9]+\.txt)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        private bool IsStrictlyManaged(string p) { return Config.strictManagedRoots.Any(r => r.EndsWith("/", StringComparison.Ordinal) ? p.StartsWith(r, StringComparison.OrdinalIgnoreCase) : string.Equals(p, r, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Default roots always match as prefixes, whether or not they end in '/'.
        /// </summary>
        private bool IsDefaultManaged(string p) { return Config.allowedDefaultRoots.Any(r => p.StartsWith(r, StringComparison.OrdinalIgnoreCase)); }
        private bool IsProtected(string p) { return IsHardProtected(p) || Config.protectedPaths.Any(r => r.EndsWith("/", StringComparison.Ordinal) ? p.StartsWith(r, StringComparison.OrdinalIgnoreCase) : string.Equals(p, r, StringComparison.OrdinalIgnoreCase)); }
        private bool IsHardProtected(string p)
        {
            // A listed exception lifts only the password rule. Every other rule still applies.
            bool offlinePasswordAsset = Config.publicManagedExceptions.Contains(p, StringComparer.OrdinalIgnoreCase);
            foreach (var seg in p.Split('/'))
            {
                var part = seg.ToLowerInvariant();
                // Every segment is tested, so "config/saves/a.dat" is protected. token or session
                // must stand as a word between '-', '_' or '.', so "session.dat" matches and
                // "sessions" does not.
                if (part == "screenshots" || part == "saves" || part == "logs" || part == "crash-reports" || part == "backups" || part == "voxy" || part == "journeymap" || part == "xaeroworldmap" || part == "xaerominimap" || part == "replay_recordings" || part == "pcl" || part == "pcl.ini" || part == "accounts" || part == "accounts.json" || part == "launcher_accounts.json" || part == "launcher_profiles.json" || part == "usercache.json" || part == "usernamecache.json" || (!offlinePasswordAsset && part.IndexOf("password", StringComparison.Ordinal) >= 0) || part.IndexOf("credential", StringComparison.Ordinal) >= 0 || Regex.IsMatch(part, @"(^|[-_.])(token|session)([-_.]|$)") || part.EndsWith(".lock", StringComparison.Ordinal) || part.EndsWith(".log", StringComparison.Ordinal) || part.StartsWith("servers.dat", StringComparison.Ordinal) || (part.StartsWith("options", StringComparison.Ordinal) && part.EndsWith(".txt", StringComparison.Ordinal))) return true;
            }
            return false;
        }
        private static bool IsKnownPublicManagedException(string path)
        {
            return Regex.IsMatch(path, @"^versions/[A-Za-z0-9._-]+/(?:mods/AstraOfficial-Public-1\.0\.0-prod5c-password-readiness\.jar|runtime/java21/conf/management/jmxremote\.password\.template)$", RegexOptions.IgnoreCase);
        }
        private static void ValidateBundledInitialPath(string path)
        {
            ValidateRelative(path);
            bool defaults = Regex.IsMatch(path, @"^(?:versions/[A-Za-z0-9._-]+/)?(?:options[A-Za-z0-9._-]*\.txt|servers\.dat(?:_old)?|config/(?:defaultoptions|fancymenu|drippyloadingscreen)/(?:[A-Za-z0-9._-]+/)*options[A-Za-z0-9._-]*\.txt)$", RegexOptions.IgnoreCase);
            // The backreference ties the natives folder to its profile, as in
            // versions/X/X-natives/a.dll. A different profile name does not match.
            bool nativeLibrary = Regex.IsMatch(path, @"^versions/(?<profile>[A-Za-z0-9._-]+)/\k<profile>-natives/[A-Za-z0-9._-]+\.dll$", RegexOptions.IgnoreCase);
            if (!defaults && !nativeLibrary) throw new LauncherException("基础包首次额外文件只允许已审核的个人默认值和本版本生成原生库。");
        }
        // Validate a first-start seed file and return its bytes.
        private static byte[] ValidateInitialFile(InitialFile f)
        {
            if (f == null) throw new LauncherException("首次配置种子无效。");
            ValidateRelative(f.path);
            string p = f.path.ToLowerInvariant();
            if (p != "pcl.ini" && p != "pcl/setup.ini" && !Regex.IsMatch(p, @"^versions/[a-z0-9._-]+/pcl/setup\.ini$")) throw new LauncherException("首次种子只允许原 PCL 纯设置文件。");
            byte[] bytes;
            // Null content decodes as empty and is then refused by the size check.
            try { bytes = Convert.FromBase64String(f.contentBase64 ?? ""); }
            catch (Exception e) { throw new LauncherException("首次配置种子编码无效。", e); }
            if (bytes.Length == 0 || bytes.Length > 64 * 1024) throw new LauncherException("首次配置种子大小无效。");
            string text;
            // The strict decoder throws on invalid UTF-8. A leading BOM is removed before lines
            // are checked.
            try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (Exception e) { throw new LauncherException("首次配置种子不是 UTF-8 文本。", e); }
            // Only CRLF is normalized, so a lone CR stays in the line and fails the
            // control-character check.
            foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (rawLine.Length == 0) continue;
                if (rawLine.Any(c => char.IsControl(c))) throw new LauncherException("首次设置含控制字符。");
                // Each line must be one of the exact forms allowed for its own file. Any other
                // content rejects the whole seed.
                bool pclLine = p == "pcl.ini" && Regex.IsMatch(rawLine, @"^Version:[A-Za-z0-9._-]{1,100}$");
                bool setupLine = p == "pcl/setup.ini" && rawLine == "LaunchFolderSelect:$";
                bool versionLine = p.StartsWith("versions/", StringComparison.Ordinal)
                    && (rawLine == "VersionArgumentIndieV2:True" || rawLine == "VersionArgumentJavaV2:2");
                if (!pclLine && !setupLine && !versionLine) throw new LauncherException("首次种子包含未允许的认证或自定义设置。");
            }
            return bytes;
        }
        private string SafePath(string parent, string relative)
        {
            ValidateRelative(relative);
            // The trailing separator keeps a sibling such as "C:\game2" from passing the prefix
            // test for "C:\game".
            string root = System.IO.Path.GetFullPath(parent).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
            string p = System.IO.Path.GetFullPath(full);
            // Paths of 248 characters or more are refused here as well as any path that leaves the
            // root.
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase) || p.Length >= 248) throw new LauncherException("目标路径过长或离开隔离目录；请将启动器解压到较短目录，例如 D:\\LN，再重试。");
            EnsureNoReparse(p); return p;
        }
        private string SafeLocalPath(string parent, string relative)
        {
            ValidateLocalRelative(relative);
            string root = System.IO.Path.GetFullPath(parent).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
            string p = System.IO.Path.GetFullPath(full);
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase) || p.Length >= 248) throw new LauncherException("目标路径过长或离开隔离目录；请将启动器解压到较短目录，例如 D:\\LN，再重试。");
            EnsureNoReparse(p); return p;
        }

        private static void EnsureNoReparse(string path)
        {
            // Every existing ancestor up to the drive root is checked. Components that do not
            // exist yet are skipped.
            string cur = System.IO.Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(cur))
            {
                if ((System.IO.File.Exists(cur) || System.IO.Directory.Exists(cur)) && (System.IO.File.GetAttributes(cur) & System.IO.FileAttributes.ReparsePoint) != 0) throw new LauncherException("检测到重解析点/链接，拒绝跨目录读写：" + cur);
                string parent = System.IO.Path.GetDirectoryName(cur.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                // Stops when the parent no longer changes; a null parent at the root ends the loop
                // through the empty string.
                if (string.Equals(parent, cur, StringComparison.OrdinalIgnoreCase)) return;
                cur = parent ?? "";
            }
        }

        private static void CreateSafeDirectory(string path)
        {
            EnsureNoReparse(path);
            System.IO.Directory.CreateDirectory(path);
            // Checked again because the path may already have existed or been replaced before the
            // create.
            EnsureNoReparse(path);
        }

        private string Generation(string id)
        {
            // The pattern allows dots, so "g-.." passes here and is then refused by SafePath's
            // segment rules.
            if (id == null || !Regex.IsMatch(id, @"^g-[A-Za-z0-9._-]{1,160}$")) throw new LauncherException("本地客户端指针无效，请保留 data 目录并联系管理员。");
            return SafePath(generationRoot, id);
        }
    }
}

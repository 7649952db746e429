/*
 * Resolves every file the launcher touches under a known root and walks all its ancestors for
 * reparse points before use, so reads and writes stay inside the expected tree. State is parsed
 * with strict format checks and saved through a write-through temp file that is swapped in with
 * File.Replace, keeping a backup copy. Generation directories get random g- names. They are
 * deleted only after ownership, manifest authority and closed-client checks pass, and then only
 * from a listing captured before anything is removed. AcquireLease holds an exclusive lock file
 * and runs pending-transaction recovery before any work. Streaming SHA-256 helpers feed manifest
 * verification with throttled progress reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        /// <summary>
        /// Accepts a seed only if its lowercased path is one of three setup-file shapes and its
        /// content decodes from Base64 to strict UTF-8 of 1 to MaxChunksPerFile bytes. Every
        /// non-empty line must also appear on the allowlist for that path. It returns the decoded
        /// bytes, so the caller writes exactly the content that was checked.
        /// </summary>
        private static byte[] ValidateInitialFile(InitialFile f)
        {
            if (f == null) throw new LauncherException("首次配置种子无效。");
            ValidateRelative(f.path);
            // The path comparisons here and the per-line rules at 40 both use this lowercased
            // copy, so "PCL.ini" is treated as "pcl.ini".
            string p = f.path.ToLowerInvariant();
            if (p != "pcl.ini" && p != "pcl/setup.ini" &&
                !Regex.IsMatch(p, "^versions/[a-z0-9._-]+/pcl/setup\\.ini$"))
                throw new LauncherException("首次种子只允许原 PCL 纯设置文件。");
            // A null contentBase64 decodes to zero bytes and is then refused by the size check
            // below, not by the decoder.
            byte[] bytes; try { bytes = Convert.FromBase64String(f.contentBase64 ?? ""); }
            catch (Exception ex) { throw new LauncherException("首次配置种子编码无效。", ex); }
            if (bytes.Length == 0 || bytes.Length > MaxChunksPerFile) throw new LauncherException("首次配置种子大小无效。");
            // The throwing UTF8Encoding rejects invalid byte sequences instead of substituting
            // replacement characters. Stripping a leading BOM keeps it from failing the line
            // grammar.
            string text; try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (Exception ex) { throw new LauncherException("首次配置种子不是 UTF-8 文本。", ex); }
            // After CRLF is normalised, any lone CR left over is a control character and is
            // refused at 39. Blank lines, including the one after a trailing newline, are skipped
            // at 38.
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (raw.Length == 0) continue;
                if (raw.Any(c => char.IsControl(c))) throw new LauncherException("首次设置含控制字符。");
                // For example, "Version:1.20.1" passes for pcl.ini, but "Version:" fails because
                // the value needs 1 to 100 characters. The other two paths accept only the exact
                // lines listed.
                bool allowed = p == "pcl.ini" ? Regex.IsMatch(raw, "^Version:[A-Za-z0-9._-]{1,100}$") :
                    p == "pcl/setup.ini" ? raw == "LaunchFolderSelect:$" :
                    p.StartsWith("versions/", StringComparison.Ordinal) && (raw == "VersionArgumentIndieV2:True" || raw == "VersionArgumentJavaV2:2");
                if (!allowed) throw new LauncherException("首次种子包含未允许的认证或自定义设置。");
            }
            return bytes;
        }

        /// <summary>
        /// Checks the grammar with ValidateRelative, then proves the resolved path is under parent,
        /// shorter than 248 characters and free of reparse points anywhere up its ancestry.
        /// </summary>
        private string SafePath(string parent, string relative)
        {
            ValidateRelative(relative);
            // The trailing separator stops sibling prefixes from matching. With root "D:\LN\gen\",
            // "D:\LN\gen2\x" fails StartsWith, and "..\x" resolves to "D:\LN\x" and fails as well.
            string root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase) || combined.Length >= 248)
                throw new LauncherException("目标路径过长或离开隔离目录；请将启动器解压到较短目录，例如 D:\\LN，再重试。");
            EnsureNoReparse(combined);
            return combined;
        }
        /// <summary>
        /// Performs the same containment, length and reparse checks as SafePath and differs only in
        /// the grammar check, so a change to one should be mirrored in the other.
        /// </summary>
        private string SafeLocalPath(string parent, string relative)
        {
            // Player data is not part of a release manifest and may contain historical names
            // that no longer match today's strict managed-file grammar. Keep it readable.
            ValidateLocalRelative(relative);
            string root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase) || combined.Length >= 248)
                throw new LauncherException("目标路径过长或离开隔离目录；请将启动器解压到较短目录，例如 D:\\LN，再重试。");
            EnsureNoReparse(combined);
            return combined;
        }

        /// <summary>
        /// Checks the full path and then each parent up to the drive root. Components that do not
        /// exist yet are skipped, so this can guard a path before it is created.
        /// </summary>
        private static void EnsureNoReparse(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new LauncherException("检测到重解析点/链接，拒绝跨目录读写：" + current);
                // Trimming first makes "D:\a\" step to "D:\" instead of repeating "D:\a". A null
                // result ends the while loop, and the equality test stops a parent that equals its
                // child. A Unix root trims to "", which has no parent.
                string trimmed = current.TrimEnd(Path.DirectorySeparatorChar);
                string parent = trimmed.Length == 0 ? null : Path.GetDirectoryName(trimmed);
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
                current = parent;
            }
        }

        /// <summary>
        /// The check before creation avoids building through a link. The check after creation
        /// catches a link that appeared while the directories were being made, before the caller
        /// uses the path.
        /// </summary>
        private static void CreateSafeDirectory(string path)
        {
            EnsureNoReparse(path);
            Directory.CreateDirectory(path);
            EnsureNoReparse(path);
        }

        /// <summary>
        /// Accepts "g-" plus 1 to 160 characters from a limited set, which is wider than the 16-hex
        /// form that NewGenerationId produces. It throws on null, so callers cannot get a path for
        /// an unvalidated id.
        /// </summary>
        private string Generation(string id)
        {
            if (id == null || !Regex.IsMatch(id, "^g-[A-Za-z0-9._-]{1,160}$"))
                throw new LauncherException("本地客户端指针无效，请保留 data 目录并联系管理员。");
            return SafePath(generationRoot, id);
        }

        /// <summary>
        /// Each candidate is "g-" plus 16 hex characters of a GUID, the form
        /// WriteGenerationOwnership requires. Nothing is created or reserved here; the method gives
        /// up after 20 taken names.
        /// </summary>
        private string NewGenerationId()
        {
            for (int i = 0; i < 20; i++)
            {
                string id = "g-" + Guid.NewGuid().ToString("N").Substring(0, 16);
                string path = Generation(id);
                if (!File.Exists(path) && !Directory.Exists(path)) return id;
            }
            throw new LauncherException("无法分配独立客户端代目录，请稍后重试。");
        }
        /// <summary>
        /// The ".s-" prefix plus 16 hex characters is what TryPruneRetainedGenerations skips and
        /// what TryCleanupOwnedStage requires before it deletes anything.
        /// </summary>
        private string NewStagePath()
        {
            for (int i = 0; i < 20; i++)
            {
                string path = Path.Combine(generationRoot, ".s-" + Guid.NewGuid().ToString("N").Substring(0, 16));
                EnsureNoReparse(path);
                if (!File.Exists(path) && !Directory.Exists(path)) return path;
            }
            throw new LauncherException("无法分配独立更新暂存目录，请稍后重试。");
        }

        /// <summary>
        /// A missing file yields a fresh State. Any read, parse or format failure is rethrown as
        /// one error that blocks startup, so damaged state never falls back to defaults.
        /// </summary>
        private State ReadState()
        {
            if (!File.Exists(statePath)) return new State();
            try
            {
                EnsureNoReparse(statePath);
                // MaxChunksPerFile is used here as the byte limit for the state file.
                State s = ReadJson<State>(ReadBoundedFile(statePath, MaxChunksPerFile));
                if (s == null || s.schemaVersion != 1 || s.highSequence < 0 ||
                    (s.highSequence > 0 && (s.highManifestHash == null || !Regex.IsMatch(s.highManifestHash, "^[a-f0-9]{64}$"))))
                    throw new LauncherException("状态记录格式未知。");
                // The pending id and hash must be both empty or both set. For example,
                // "tx-0123456789abcdef" with an empty hash is refused.
                if (string.IsNullOrEmpty(s.pendingTransactionId) != string.IsNullOrEmpty(s.pendingTransactionHash) ||
                    (!string.IsNullOrEmpty(s.pendingTransactionId) && (!Regex.IsMatch(s.pendingTransactionId, "^tx-[a-f0-9]{16}$") || !Regex.IsMatch(s.pendingTransactionHash, "^[a-f0-9]{64}$"))) ||
                    (!string.IsNullOrEmpty(s.activeManifestHash) && !Regex.IsMatch(s.activeManifestHash, "^[a-f0-9]{64}$")))
                    throw new LauncherException("更新事务状态记录格式未知。");
                // Called only for its validation and containment check; the returned path is
                // discarded.
                if (!string.IsNullOrEmpty(s.activeGeneration)) Generation(s.activeGeneration);
                if (!string.IsNullOrEmpty(s.previousGeneration)) Generation(s.previousGeneration);
                return s;
            }
            catch (Exception ex)
            {
                throw new LauncherException("本地状态记录损坏，禁止启动；请保留 data 目录供恢复。", ex);
            }
        }

        /// <summary>
        /// Writes the new content durably to a unique temp file first, so statePath always holds
        /// either the old or the new complete JSON. CreateNew fails rather than overwriting an
        /// existing temp name.
        /// </summary>
        private void SaveState(State s)
        {
            byte[] content = Encoding.UTF8.GetBytes(json.Serialize(s));
            string temp = Path.Combine(data, ".state-" + Guid.NewGuid().ToString("N") + ".tmp");
            EnsureNoReparse(statePath);
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { output.Write(content, 0, content.Length); output.Flush(true); }
            try
            {
                if (File.Exists(statePath))
                {
                    // The backup holds the state as it was just before this save, and each save
                    // overwrites it.
                    string backup = Path.Combine(data, "state.previous.json"); EnsureNoReparse(backup);
                    // If the replace or move throws, the finally block removes the leftover temp
                    // file so partial saves do not accumulate in data.
                    File.Replace(temp, statePath, backup, true);
                }
                else File.Move(temp, statePath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// FileShare.None means a second opener gets IOException, which is reported as another operation in
        /// progress. The lease lasts until the caller disposes the returned stream. Recovery runs only
        /// while the lease is held, and the lease is released if recovery throws.
        /// </summary>
        private FileStream AcquireLease(Action<UpdateProgress> recoveryProgress = null)
        {
            string lockPath = Path.Combine(data, "operation.lock"); EnsureNoReparse(lockPath);
            FileStream lease; try { lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) { throw new LauncherException("另一项启动器操作正在进行，请稍后重试。", ex); }
            try { RecoverPendingTransactions(recoveryProgress); return lease; }
            catch { lease.Dispose(); throw; }
        }

        /// <summary>
        /// Refuses to continue while the client may be running. Outside test mode an existing named
        /// mutex counts as a running instance, and being denied access to it counts as unconfirmed.
        /// The process scan then fails if a java, javaw or launcher executable lives under dir.
        /// </summary>
        private void EnsureClientClosed(string dir)
        {
            if (!IsTestMode)
            {
                try
                {
                    // Opening the mutex succeeding is itself the signal, so the using block throws
                    // at once and releases the handle as the exception leaves.
                    using (Mutex.OpenExisting("PCL_SingletonMutex"))
                        throw new LauncherException("检测到 PCL 已运行。请关闭所有 PCL 和游戏后重试，避免唤醒旧客户端。", null, "client-pcl-running");
                }
                catch (WaitHandleCannotBeOpenedException) { /* no official client instance */ }
                catch (UnauthorizedAccessException ex) { throw new LauncherException("无法确认 PCL 是否关闭，请关闭其他 PCL 后重试。", ex); }
            }
            // An empty dir skips only the process scan; the mutex check above has already run.
            if (string.IsNullOrEmpty(dir)) return;
            // The separator suffix keeps a process under "g-aaa2" from matching dir "g-aaa".
            string prefix = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process process in Process.GetProcesses())
                using (process)
                {
                    // A process that exits or denies access to its name during enumeration is
                    // skipped.
                    string name; try { name = process.ProcessName; } catch { continue; }
                    bool isJava = name.Equals("java", StringComparison.OrdinalIgnoreCase) || name.Equals("javaw", StringComparison.OrdinalIgnoreCase);
                    bool isPcl = name.Equals("Plain Craft Launcher", StringComparison.OrdinalIgnoreCase);
                    // When IsNativeJava is false, a FixtureMarker process is matched as well. It
                    // is given a null error code, because only the launcher and Java map to named
                    // codes.
                    bool isFixtureMarker = isPcl || (!IsNativeJava && name.Equals("FixtureMarker", StringComparison.OrdinalIgnoreCase));
                    if (!isJava && !isFixtureMarker) continue;
                    try
                    {
                        // Reading MainModule can throw. An exited process
                        // (InvalidOperationException) is ignored, and any other failure refuses to
                        // proceed because closure cannot be confirmed.
                        string path = process.MainModule.FileName;
                        if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            throw new LauncherException(isPcl ? "当前客户端的 PCL 仍在运行，请先关闭 PCL 和游戏后再更新或启动。" : IsNativeJava ? "当前隔离客户端 Java 仍在运行，请先退出游戏。" : "当前隔离客户端仍在运行，请关闭游戏与 PCL 后更新/启动。",
                                null, isPcl ? "client-pcl-running" : isJava ? "client-java-running" : null);
                    }
                    catch (LauncherException) { throw; }
                    catch (InvalidOperationException) { }
                    catch (Exception ex) { throw new LauncherException(isPcl ? "无法确认相关 PCL 进程已关闭，请退出 PCL 后重试。" : IsNativeJava ? "无法确认相关 Java 进程已关闭，请退出游戏后重试。" : "无法确认相关游戏进程已关闭，请退出 PCL/Java 后重试。", ex); }
                }
        }

        /// <summary>
        /// Comparing against MaxInstallBytes - size before adding avoids long overflow. With a
        /// limit of 100, total 90 and size 20, the test 90 &gt; 80 throws instead of reaching 110.
        /// </summary>
        private long TreeSize(string dir, CancellationToken token)
        {
            long total = 0;
            foreach (string file in EnumerateSafeFiles(dir, token))
            {
                long size = new FileInfo(file).Length;
                if (total > MaxInstallBytes - size) throw new LauncherException("玩家客户端总大小超过安全上限。");
                total += size;
            }
            return total;
        }

        /// <summary>
        /// Requires the 16-hex id form, then writes the marker that HasGenerationOwnership later
        /// matches field by field. CreateNew makes an existing marker an error rather than
        /// something silently replaced, and WriteThrough with Flush(true) pushes it to disk.
        /// </summary>
        private void WriteGenerationOwnership(string directory, string id, Manifest manifest)
        {
            if (!Regex.IsMatch(id, "^g-[a-f0-9]{16}$"))
                throw new LauncherException("客户端代归属标识无效。");
            string path = Path.Combine(directory, ".ln-generation.json");
            EnsureNoReparse(path);
            var ownership = new GenerationOwnership
            {
                schemaVersion = 1,
                owner = "TelraRixClientTerminal",
                generationId = id,
                manifestSha256 = manifest.manifestSha256
            };
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(ownership));
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Takes the id from the directory's own name, so a marker copied into another generation
        /// fails the generationId comparison. A missing marker or a mismatched field returns false,
        /// while an oversized or unparsable marker throws from the readers.
        /// </summary>
        private bool HasGenerationOwnership(string directory, Manifest manifest)
        {
            string id = Path.GetFileName(Path.GetFullPath(directory));
            if (!Regex.IsMatch(id, "^g-[a-f0-9]{16}$")) return false;
            string path = Path.Combine(directory, ".ln-generation.json");
            if (!File.Exists(path)) return false;
            var ownership = ReadJson<GenerationOwnership>(ReadBoundedFile(path, MaxChunksPerFile));
            return ownership != null &&
                ownership.schemaVersion == 1 &&
                ownership.owner == "TelraRixClientTerminal" &&
                ownership.generationId == id &&
                ownership.manifestSha256 == manifest.manifestSha256;
        }

        /// <summary>
        /// Tries three routes in order: raw bytes matching the pinned bundle, then a test-mode
        /// local match against the state's high-water sequence, hash and ownership, then a
        /// signature check against the configured key. Pruning passes null and false, so only the
        /// first and last routes apply there. Without a key it throws, and the generation is kept.
        /// </summary>
        private void VerifyStoredManifestAuthority(string directory, Manifest manifest, State state, bool allowExplicitLocalCheck)
        {
            if (IsPinnedBundleBytes(manifest.RawBytes)) return;

            if (allowExplicitLocalCheck && IsTestMode && state != null &&
                state.highSequence == manifest.releaseSequence &&
                state.highManifestHash == manifest.manifestSha256 &&
                HasGenerationOwnership(directory, manifest))
                return;

            if (string.IsNullOrWhiteSpace(Config.publicKeyXml))
                throw new LauncherException("此旧代没有可验证的发布公钥或本地基础摘要，不会自动删除。");
            VerifySignature(manifest.RawBytes, manifest.Signature);
        }

        /// <summary>
        /// Runs after a commit has succeeded and never throws. Every failure becomes a logged
        /// cleanup warning, and the affected directories are left in place.
        /// </summary>
        private void TryPruneRetainedGenerations(State committed, Action<UpdateProgress> progress)
        {
            try
            {
                // Re-reading state catches any change since the commit; if the active or previous
                // pointer moved, nothing is removed.
                State current = ReadState();
                if (current.activeGeneration != committed.activeGeneration ||
                    current.previousGeneration != committed.previousGeneration)
                    throw new LauncherException("客户端状态在清理前变化，保留所有旧代。");
                EnsureNoReparse(generationRoot);
                // A failure on one candidate keeps that directory, reports a warning and moves on
                // to the next one.
                foreach (string candidate in Directory.GetDirectories(generationRoot))
                {
                    string id = Path.GetFileName(candidate);
                    if (string.Equals(id, committed.activeGeneration, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(id, committed.previousGeneration, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(id, Config.bundledGeneration, StringComparison.OrdinalIgnoreCase) ||
                        id.StartsWith(".s-", StringComparison.Ordinal)) continue;
                    try
                    {
                        ValidateRetentionTarget(candidate);
                        bool pinnedBase = string.Equals(id, Config.bundledGeneration, StringComparison.Ordinal);
                        if (!pinnedBase && !Regex.IsMatch(id, "^g-[a-f0-9]{16}$"))
                            throw new LauncherException("目录不是此终端已知的完整代，交管理员检查。");
                        // The stored manifest must be tied to this terminal by its ownership
                        // marker before its authority is checked and before anything is deleted.
                        Manifest old = ReadStoredManifest(candidate);
                        if (pinnedBase)
                        {
                            if (!IsPinnedBundleBytes(old.RawBytes))
                                throw new LauncherException("基础代清单与本地固定摘要不符。");
                        }
                        else if (!HasGenerationOwnership(candidate, old))
                        {
                            throw new LauncherException("旧代缺少或损坏归属记录，交管理员检查。");
                        }
                        VerifyStoredManifestAuthority(candidate, old, null, false);
                        // A generation is not deleted while a client process is still running from
                        // inside it.
                        EnsureClientClosed(candidate);
                        DeleteRetiredGeneration(candidate, committed);
                        Log("Removed authenticated retired generation: " + id);
                        // A throwing progress handler is only logged, so the UI cannot turn a
                        // completed removal into an error.
                        try { Report(progress, "cleanup", "已清理更早的完整代 " + id + "，保留当前、上一代与固定基础包", 1, 1); }
                        catch (Exception notifyEx) { Log("Cleanup progress callback ignored after successful commit: " + notifyEx.GetType().Name); }
                    }
                    catch (Exception ex) { CleanupWarning(progress, "保留旧目录 " + id + "：" + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                CleanupWarning(progress, "旧代清理未完成；已激活的新客户端保持成功：" + ex.Message);
            }
        }

        /// <summary>
        /// Allows only an immediate child of generationRoot. For example, "D:\LN\gen\g-1\x" has
        /// parent "D:\LN\gen\g-1" and is refused.
        /// </summary>
        private void ValidateRetentionTarget(string directory)
        {
            string full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string parent = Path.GetFullPath(generationRoot).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(full), parent, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException("旧代清理目标离开当前启动器的代目录。");
            EnsureNoReparse(full);
        }

        /// <summary>
        /// Repeats its own guards instead of relying on the caller: target shape, never the bundled
        /// base, state unchanged since commit, and target neither active nor previous.
        /// </summary>
        private void DeleteRetiredGeneration(string directory, State committed)
        {
            ValidateRetentionTarget(directory);
            string id = Path.GetFileName(directory);
            State current = ReadState();
            if (string.Equals(id, Config.bundledGeneration, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException("固定完整基础包是累计更新依赖，禁止作为旧代清理。");
            if (current.activeGeneration != committed.activeGeneration ||
                current.previousGeneration != committed.previousGeneration ||
                string.Equals(id, current.activeGeneration, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, current.previousGeneration, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException("清理目标仍被当前状态使用，保留旧代。");

            // Both listings are fully materialised before the first deletion.
            string[] files = EnumerateSafeFiles(directory, CancellationToken.None).ToArray();
            List<string> directories = new List<string>();
            // Enumerate the tree before the first mutation. Fail closed if any entry moves
            // outside the expected hierarchy rather than deleting through a swapped path.
            var pending = new Stack<string>(); pending.Push(directory);
            while (pending.Count > 0)
            {
                string folder = pending.Pop(); EnsureNoReparse(folder); directories.Add(folder);
                foreach (string child in Directory.GetDirectories(folder)) { EnsureNoReparse(child); pending.Push(child); }
            }
            ValidateRetentionTarget(directory);
            foreach (string path in files.OrderBy(p => p.Length))
            { EnsureNoReparse(path); File.Delete(path); }
            // A child path is always longer than its parent, so children are removed first.
            // Non-recursive Delete fails on a directory that is not empty, such as one holding a
            // file added after listing, and that stops the removal.
            foreach (string path in directories.OrderByDescending(p => p.Length))
            { EnsureNoReparse(path); Directory.Delete(path, false); }
        }

        /// <summary>
        /// Reports phase "cleanup-warning" with 0/0 counts, and logs only the type name of any
        /// handler exception.
        /// </summary>
        private void CleanupWarning(Action<UpdateProgress> progress, string message)
        {
            Log("Retention warning after successful activation: " + message);
            try { Report(progress, "cleanup-warning", message, 0, 0); }
            catch (Exception notifyEx) { Log("Cleanup warning callback ignored after successful commit: " + notifyEx.GetType().Name); }
        }

        /// <summary>
        /// Deletes only a direct child of generationRoot named in NewStagePath's ".s-" form. A
        /// missing stage is fine. Any failure is logged and the stage is kept, never rethrown.
        /// </summary>
        private void TryCleanupOwnedStage(string stage)
        {
            try
            {
                string full = Path.GetFullPath(stage);
                string parent = Path.GetFullPath(generationRoot).TrimEnd(Path.DirectorySeparatorChar);
                string name = Path.GetFileName(full);
                if (!string.Equals(Path.GetDirectoryName(full), parent, StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(name, "^\\.s-[a-f0-9]{16}$"))
                    throw new LauncherException("暂存清理范围无效。");
                if (!Directory.Exists(full)) return;
                EnsureNoReparse(full);
                string[] files = EnumerateSafeFiles(full, CancellationToken.None).ToArray();
                var directories = new List<string>(); var pending = new Stack<string>(); pending.Push(full);
                while (pending.Count > 0) { string d = pending.Pop(); EnsureNoReparse(d); directories.Add(d); foreach (string child in Directory.GetDirectories(d)) { EnsureNoReparse(child); pending.Push(child); } }
                foreach (string path in files) { EnsureNoReparse(path); File.Delete(path); }
                foreach (string directory in directories.OrderByDescending(p => p.Length)) { EnsureNoReparse(directory); Directory.Delete(directory, false); }
            }
            catch (Exception ex) { Log("Incomplete owned stage retained because safe cleanup could not finish: " + ex.Message); }
        }
        /// <summary>
        /// Copies every file into target, byte for byte, using the lenient SafeLocalPath names.
        /// CreateNew makes an existing target file an error. Progress is reported after every 64
        /// KiB chunk against the caller's total, for example one from TreeSize.
        /// </summary>
        private void CopyTree(string source, string target, CancellationToken token, Action<UpdateProgress> progress, long total)
        {
            long done = 0;
            foreach (string file in EnumerateSafeFiles(source, token))
            {
                string rel = Relative(source, file);
                // Only top-level names are skipped: "sub/.ln-x" does not start with ".ln-" and is
                // copied. This keeps the source generation's markers, such as .ln-manifest.json
                // and .ln-generation.json, out of the new tree.
                if (rel.StartsWith(".ln-", StringComparison.Ordinal)) continue;
                string destination = SafeLocalPath(target, rel); CreateSafeDirectory(Path.GetDirectoryName(destination));
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[64 * 1024]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); done += read;
                        Report(progress, "preserve", "复制玩家文件与上一代", done, total);
                    }
                }
            }
        }

        /// <summary>
        /// Files that are strictly managed, not protected and absent from expected are moved, never
        /// deleted. Each goes into its own fresh random directory under data/quarantine with its
        /// relative layout kept. The listing is materialised first because files are moved out
        /// during the loop.
        /// </summary>
        private void RemoveUnrecognizedManagedFiles(string dir, HashSet<string> expected, CancellationToken token)
        {
            foreach (string file in EnumerateSafeFiles(dir, token).ToArray())
            {
                string rel = Relative(dir, file);
                // Lookup uses the '/' form produced by Relative, and the case rules come from the
                // caller's HashSet comparer.
                if (IsProtected(rel) || !IsStrictlyManaged(rel) || expected.Contains(rel)) continue;
                string root = Path.Combine(data, "quarantine"); CreateSafeDirectory(root);
                string stage = null;
                for (int i = 0; i < 20; i++)
                {
                    string candidate = SafePath(root, Guid.NewGuid().ToString("N").Substring(0, 16));
                    if (!Directory.Exists(candidate) && !File.Exists(candidate)) { stage = candidate; break; }
                }
                if (stage == null) throw new LauncherException("无法分配代码隔离备份目录。");
                CreateSafeDirectory(stage); string target = SafeLocalPath(stage, rel); CreateSafeDirectory(Path.GetDirectoryName(target));
                File.Move(file, target); Log("Unlisted managed code preserved in quarantine: " + rel);
            }
        }

        /// <summary>
        /// For example, parent "D:\g\" and file "D:\g\mods\a.jar" give "mods/a.jar". The file must lie
        /// under parent for the offset to be meaningful.
        /// </summary>
        private static string Relative(string parent, string file) { return file.Substring(parent.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/'); }

        /// <summary>
        /// Strict UTF-8 decoding throws on invalid bytes, and a leading BOM is removed before
        /// parsing.
        /// </summary>
        private T ReadJson<T>(byte[] bytes) { return json.Deserialize<T>(new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF')); }

        /// <summary>
        /// Size is checked before anything is read, so an oversized file is refused without loading
        /// it into memory.
        /// </summary>
        private static byte[] ReadBoundedFile(string path, int max)
        {
            EnsureNoReparse(path);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > max) throw new LauncherException("文件缺失或超出安全大小：" + Path.GetFileName(path));
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Yields 64 lowercase hex characters without dashes, the form the state patterns require.
        /// </summary>
        private static string HashBytes(byte[] bytes) { using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashes in 64 KiB blocks and checks cancellation after each read. onBytesRead receives
        /// the running byte count for this file only.
        /// </summary>
        private static string HashFile(string path, CancellationToken token, Action<long> onBytesRead = null)
        {
            EnsureNoReparse(path);
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan)) { byte[] buffer = new byte[64 * 1024]; int read; long done = 0; while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); hash.TransformBlock(buffer, 0, read, null, 0); if (onBytesRead != null) { done += read; onBytesRead(done); } } hash.TransformFinalBlock(new byte[0], 0, 0); return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant(); }
        }
        /// <summary>
        /// Length is compared first so a size mismatch skips hashing. The hash comparison is exact,
        /// so manifest values must be lowercase hex.
        /// </summary>
        private static bool FileMatches(string path, ManifestFile expected, CancellationToken token, Action<long> onBytesRead = null) { token.ThrowIfCancellationRequested(); EnsureNoReparse(path); return File.Exists(path) && new FileInfo(path).Length == expected.size && HashFile(path, token, onBytesRead) == expected.sha256; }
        private static void Report(Action<UpdateProgress> progress, string phase, string message, long done, long total) { if (progress != null) progress(new UpdateProgress { Phase = phase, Message = message, Completed = done, Total = total }); }
        /// <summary>
        /// Appends one line per message to a UTC-dated file, with newlines flattened. Every failure
        /// is swallowed, including a missing logs directory, so logging never breaks its caller.
        /// </summary>
        private void Log(string message) { try { string path = Path.Combine(data, "logs", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"); EnsureNoReparse(path); File.AppendAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine, new UTF8Encoding(false)); } catch { } }

        /// <summary>
        /// Returns false instead of throwing when the directory is missing, the installed manifest
        /// does not match and no equivalent pinned base applies, or any file differs; it stops at
        /// the first mismatch. Path errors from SafePath still throw.
        /// </summary>
        private bool VerifyManagedRecords(string directory, Manifest manifest, CancellationToken token, Action<UpdateProgress> progress)
        {
            EnsureNoReparse(directory);
            if (!Directory.Exists(directory)) return false;
            string installed = Path.Combine(directory, ".ln-manifest.json");
            EnsureNoReparse(installed);
            if (!File.Exists(installed) || HashFile(installed, token) != manifest.manifestSha256)
                if (!IsEquivalentPinnedBase(directory, manifest, token)) return false;
            // Files of 1 MiB or more report during hashing by adding their bytes read to done.
            // Smaller files report at most every 100 ms, plus once at the end. For example, with 2
            // MiB, 10 KiB and 10 KiB files, the first streams progress, and the last reports
            // because done equals total.
            long done = 0, total = manifest.files.Sum(f => f.size);
            Report(progress, "verify", "正在校验已安装文件", 0, total);
            Stopwatch pulse = Stopwatch.StartNew();
            foreach (ManifestFile expected in manifest.files)
            {
                string label = "校验 " + expected.path;
                Action<long> onBytesRead = progress != null && expected.size >= 1048576
                    ? (bytesRead => Report(progress, "verify", label, done + bytesRead, total)) : null;
                if (!FileMatches(SafePath(directory, expected.path), expected, token, onBytesRead)) return false;
                done += expected.size;
                if (pulse.ElapsedMilliseconds >= 100 || done == total)
                {
                    Report(progress, "verify", label, done, total);
                    pulse.Restart();
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false only when the records check fails; reaching true also requires VerifyStrictRoots
        /// to return without throwing.
        /// </summary>
        private bool VerifyGenerationPure(string directory, Manifest manifest, CancellationToken token, Action<UpdateProgress> progress)
        {
            if (!VerifyManagedRecords(directory, manifest, token, progress)) return false;
            Report(progress, "inspect", "检查受管目录中的文件", 0, 0);
            VerifyStrictRoots(directory, manifest, token, true);
            return true;
        }
    }
}

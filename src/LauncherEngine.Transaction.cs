/*
 * Runs an in-place incremental update of the active client generation as a journaled transaction.
 * TransactionalUpdate checks state and the signed manifests and refuses stray files in strict
 * roots. It then plans one TransactionOperation per changed, removed, default, seeded or metadata
 * path, recording each path's old and new size and hash. Before/after copies, plan.json and
 * progress.json go into a per-transaction folder, and state is stamped with the transaction id and
 * plan hash. Each new file is staged into a numbered "new" slot. The apply pass then moves each
 * original into the matching "backup" slot and moves the staged file in, and the new manifest hash
 * is committed to state last. progress.json is rewritten before and after every step, so it always
 * records how far the current phase got.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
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
        /// Throws if any file under a configured strict root is neither listed in the manifest nor
        /// protected. Files under ConnectorCache are tolerated only when the caller permits it and
        /// every audit condition below holds.
        /// </summary>
        private void VerifyStrictRoots(string directory, Manifest manifest, CancellationToken token,
            bool permitAuditedConnectorCache)
        {
            // Case-insensitive, so a file on disk that differs from a listed path only in letter
            // case still counts as listed.
            HashSet<string> expected = new HashSet<string>(manifest.files.Select(f => f.path),
                StringComparer.OrdinalIgnoreCase);
            bool connectorAuditedMatch = false;
            string cachePath = SafePath(directory, ConnectorCache);
            if (permitAuditedConnectorCache && Directory.Exists(cachePath))
            {
                // Exact ordinal match on ConnectorJar, unlike the case-insensitive set used for
                // the stray-file check.
                ManifestFile connector = manifest.files.FirstOrDefault(f => f.path == ConnectorJar);
                // Every condition must hold. The manifest itself must list nothing under the
                // connector cache path, and the jar on disk must match the listed size and hash.
                connectorAuditedMatch = IsNativeJava && Config.minecraftProfile == ConnectorProfile &&
                    connector != null && connector.size == 5046108L && connector.sha256 == ConnectorHash &&
                    !manifest.files.Any(f => f.path.StartsWith(
                        "versions/1.20.1-Forge_47.4.10/mods/.connector/",
                        StringComparison.OrdinalIgnoreCase)) &&
                    FileMatches(SafePath(directory, ConnectorJar), connector, token, null);
                // The snapshot is taken only after the audit passes; otherwise the cache files get
                // no exemption below.
                if (connectorAuditedMatch) SnapshotConnectorCache(cachePath, token);
            }
            foreach (string configuredRoot in Config.strictManagedRoots)
            {
                // Trimming the trailing slash lets a root written as "dir/" resolve to either a
                // directory or a single file.
                string logicalRoot = configuredRoot.TrimEnd('/');
                string physicalRoot = SafePath(directory, logicalRoot);
                // A directory root has all its files checked, a file root is checked by itself,
                // and a missing root contributes nothing.
                IEnumerable<string> found = Directory.Exists(physicalRoot) ?
                    EnumerateSafeFiles(physicalRoot, token) :
                    (File.Exists(physicalRoot) ?
                        new[] { physicalRoot } : new string[0]);
                foreach (string file in found)
                {
                    token.ThrowIfCancellationRequested();
                    string logical = Relative(directory, file);
                    // Anything unlisted and unprotected fails the whole check, unless it sits
                    // under ConnectorCache + "/" and the audit matched.
                    if (expected.Contains(logical) || IsProtected(logical)) continue;
                    if (!connectorAuditedMatch ||
                        !logical.StartsWith(ConnectorCache + "/", StringComparison.OrdinalIgnoreCase))
                        throw new LauncherException("受管代码目录中存在未列入签名清单的文件，已保留原件且停止更新/启动：" + logical);
                }
            }
        }

        /// <summary>
        /// The id must be exactly "tx-" plus 16 lowercase hex characters, e.g.
        /// "tx-0123456789abcdef". Null, uppercase or any other shape is rejected before a path
        /// under the transactions folder is built.
        /// </summary>
        private string TransactionRoot(string id)
        {
            if (id == null || !System.Text.RegularExpressions.Regex.IsMatch(id, "^tx-[a-f0-9]{16}$"))
                throw new LauncherException("更新事务标识无效。");
            return SafePath(data, "transactions/" + id);
        }
        private string TransactionFile(string transaction, string leaf)
        {
            return SafePath(transaction, leaf);
        }
        /// <summary>
        /// Only "new" and "backup" slots exist, with index 0 to 500000. The index is zero-padded to
        /// six digits, so index 7 gives "new/000007.bin"; the staged file and its backup share one
        /// number.
        /// </summary>
        private string TransactionSlot(string transaction, string folder, int index)
        {
            if ((folder != "new" && folder != "backup") || index < 0 || index > 500000)
                throw new LauncherException("更新事务槽位无效。");
            return TransactionFile(transaction, folder + "/" +
                index.ToString("D6", CultureInfo.InvariantCulture) + ".bin");
        }

        /// <summary>
        /// Ordinary paths go through SafePath. Metadata paths must equal one of the
        /// TransactionMetadata names exactly, are joined directly and are checked for reparse
        /// points.
        /// </summary>
        private string OperationDestination(string directory, TransactionOperation op)
        {
            if (op.kind != "metadata") return SafePath(directory, op.path);
            if (!TransactionMetadata.Contains(op.path, StringComparer.Ordinal))
                throw new LauncherException("未知的事务元数据路径。");
            string path = Path.Combine(directory, op.path);
            EnsureNoReparse(path);
            return path;
        }

        /// <summary>
        /// CreateNew fails if the file already exists, so callers must delete stale files or use
        /// fresh names. WriteThrough plus Flush(true) push the bytes to disk before returning.
        /// </summary>
        private static void WriteDurable(string path, byte[] bytes)
        {
            EnsureNoReparse(path);
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, MaxChunksPerFile, FileOptions.WriteThrough))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Writes to progress.tmp, then swaps it over progress.json, so progress.json always holds
        /// either the previous record or the new one. piece is the chunk index inside the current
        /// operation, or -1 for none.
        /// </summary>
        private void SaveTransactionProgress(string transaction, string planHash, string phase,
            int index, int piece = -1)
        {
            string target = TransactionFile(transaction, "progress.json");
            string temp = TransactionFile(transaction, "progress.tmp");
            // A temp file left by an interrupted write must go, because WriteDurable refuses to
            // overwrite.
            if (File.Exists(temp)) File.Delete(temp);
            WriteDurable(temp, Encoding.UTF8.GetBytes(json.Serialize(new TransactionProgress
            {
                schemaVersion = 1,
                planHash = planHash,
                phase = phase,
                index = index,
                piece = piece
            })));
            // File.Replace swaps over an existing record; on the first call there is none, so a
            // plain Move is used.
            if (File.Exists(target)) File.Replace(temp, target, null);
            else File.Move(temp, target);
        }

        /// <summary>
        /// Emits a zero-length progress report named by point, marking each transaction boundary
        /// for the listener.
        /// </summary>
        private void TransactionCheckpoint(Action<UpdateProgress> progress, string point)
        {
            Report(progress, "transaction-checkpoint", point, 0, 0);
        }

        /// <summary>
        /// The marker ties the generation id to the manifest hash; it becomes the third metadata
        /// payload written during apply.
        /// </summary>
        private byte[] OwnershipBytes(string generation, Manifest manifest)
        {
            return Encoding.UTF8.GetBytes(json.Serialize(new GenerationOwnership
            {
                schemaVersion = 1,
                owner = "TelraRixClientTerminal",
                generationId = generation,
                manifestSha256 = manifest.manifestSha256
            }));
        }

        /// <summary>
        /// Hash of the serialized Config, stored in the plan as configurationHash.
        /// </summary>
        private string ConfigurationHash()
        {
            return HashBytes(Encoding.UTF8.GetBytes(json.Serialize(Config)));
        }

        /// <summary>
        /// The full root path without a trailing separator is upper-cased before hashing, so
        /// "C:\Game\" and "c:\game" produce the same hash.
        /// </summary>
        private string InstallationHash()
        {
            return HashBytes(Encoding.UTF8.GetBytes(Path.GetFullPath(root)
                .TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()));
        }

        /// <summary>
        /// next supplies the new side; null means the path is deleted, with size 0 and no hash. The
        /// old side is read from whatever is on disk now, so apply can compare against it. A
        /// directory at the destination throws.
        /// </summary>
        private TransactionOperation PlanOperation(string directory, string kind,
            string path, ManifestFile next, CancellationToken token)
        {
            TransactionOperation op = new TransactionOperation
            {
                kind = kind,
                path = path,
                newExists = next != null,
                newSize = next == null ? 0 : next.size,
                newHash = next == null ? null : next.sha256
            };
            string destination = OperationDestination(directory, op);
            if (Directory.Exists(destination))
                throw new LauncherException("更新文件与现有目录冲突，已保留原件：" + path);
            op.oldExists = File.Exists(destination);
            if (op.oldExists)
            {
                op.oldSize = new FileInfo(destination).Length;
                op.oldHash = HashFile(destination, token, null);
            }
            return op;
        }

        /// <summary>
        /// Applies the next manifest in place over the active generation and returns its root. The
        /// plan, both manifests and the prior ownership and state bytes are written durably before
        /// the state names this transaction, so an interruption at any later point can be
        /// recovered.
        /// </summary>
        private string TransactionalUpdate(Manifest supplied, CancellationToken token,
            Action<UpdateProgress> progress)
        {
            Report(progress, "inspect", "检查本地安装和更新清单", 0, 0);
            Manifest selected = RequireChecked(supplied);
            State state = ReadState();
            if (String.IsNullOrEmpty(state.activeGeneration))
                throw new LauncherException("缺少已安装客户端；请先安装完整客户端，再使用增量更新。");
            // The bundled baseline generation is never overwritten in place.
            if (state.activeGeneration == Config.bundledGeneration)
                throw new LauncherException("当前目录是只读恢复基线，不能原位覆盖。" +
                    "请使用完整安装程序修复当前客户端目录。");
            string directory = Generation(state.activeGeneration);
            EnsureClientClosed(directory);
            Manifest active = ReadStoredManifest(directory);
            // The stored manifest is re-verified before it is used as the "before" side of the
            // plan.
            VerifySignature(active.RawBytes, active.Signature);
            if (!HasGenerationOwnership(directory, active))
                throw new LauncherException("当前客户端的受管目录标记不完整，未修改文件。");
            if (active.initialExtras.Length != 0 || selected.initialExtras.Length != 0)
                throw new LauncherException("带初始附加文件的恢复基线不能直接事务更新。");
            // An empty recorded hash is accepted; a non-empty one must match the stored manifest.
            if (!String.IsNullOrEmpty(state.activeManifestHash) &&
                state.activeManifestHash != active.manifestSha256)
                throw new LauncherException("当前客户端清单与状态不一致，未修改文件。");
            // Passing true lets an audited connector cache pass the stray-file check.
            VerifyStrictRoots(directory, active, token, true);

            // ToDictionary throws if two manifest paths differ only in case, which stops the plan
            // before anything is written.
            Dictionary<string, ManifestFile> oldFiles = active.files.ToDictionary(
                f => f.path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ManifestFile> newFiles = selected.files.ToDictionary(
                f => f.path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ManifestFile> activeDefaults = selected.defaultFiles.ToDictionary(
                f => f.path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, byte[]> initialBytes = new Dictionary<string, byte[]>(
                StringComparer.OrdinalIgnoreCase);
            // Add throws on a duplicate initial-file path.
            foreach (InitialFile item in Config.initialFiles)
                initialBytes.Add(item.path, ValidateInitialFile(item));

            List<TransactionOperation> operations = new List<TransactionOperation>();
            Report(progress, "plan", "开始核对本地文件", 0, selected.files.Length);
            Stopwatch planWatch = Stopwatch.StartNew();
            int planned = 0;
            foreach (ManifestFile item in selected.files)
            {
                token.ThrowIfCancellationRequested();
                string current = SafePath(directory, item.path);
                // Matching files need no work. A mismatching file that exists but was not managed
                // before belongs to the user and is never overwritten.
                if (!FileMatches(current, item, token, null))
                {
                    if (File.Exists(current) && !oldFiles.ContainsKey(item.path))
                        throw new LauncherException("新受管文件与个人现有文件冲突，未覆盖：" + item.path);
                    operations.Add(PlanOperation(directory, "managed", item.path, item, token));
                }
                planned++;
                // Reports are throttled to at most one per 100 ms, plus one for the last item, so
                // large manifests do not flood the listener.
                if (planWatch.ElapsedMilliseconds >= 100 || planned == selected.files.Length)
                {
                    Report(progress, "plan", "核对 " + item.path, planned, selected.files.Length);
                    planWatch.Restart();
                }
            }
            Report(progress, "inspect", "整理本次需要更新的文件", 0, 0);
            // A removal is planned only for formerly managed files that are in neither the new
            // file list nor the new defaults and still exist on disk.
            foreach (ManifestFile old in active.files)
            {
                if (!newFiles.ContainsKey(old.path) && !activeDefaults.ContainsKey(old.path) &&
                    File.Exists(SafePath(directory, old.path)))
                    operations.Add(PlanOperation(directory, "remove", old.path, null, token));
            }
            // Defaults only fill gaps; an existing file at a default path, possibly edited by the
            // user, is left alone.
            foreach (ManifestFile item in selected.defaultFiles)
            {
                if (!File.Exists(SafePath(directory, item.path)))
                    operations.Add(PlanOperation(directory, "default", item.path, item, token));
            }
            // Seeds are created only where the path is neither managed nor a default and nothing
            // exists yet.
            foreach (KeyValuePair<string, byte[]> item in initialBytes)
            {
                if (!newFiles.ContainsKey(item.Key) && !activeDefaults.ContainsKey(item.Key) &&
                    !File.Exists(SafePath(directory, item.Key)))
                    operations.Add(PlanOperation(directory, "seed", item.Key, new ManifestFile
                    {
                        path = item.Key,
                        size = item.Value.Length,
                        sha256 = HashBytes(item.Value)
                    }, token));
            }
            // The update is skipped only when no file changes are planned and the manifest hash is
            // unchanged. If the hashes differ, the metadata operations below still run.
            if (operations.Count == 0 && active.manifestSha256 == selected.manifestSha256)
            {
                Report(progress, "ready", "客户端已是当前必需版本，无需下载或替换", 1, 1);
                return directory;
            }
            // metadataBytes[i] pairs with TransactionMetadata[i]: raw manifest, signature, then
            // ownership marker. These operations are appended last, after all content operations.
            byte[][] metadataBytes = new[] { selected.RawBytes, selected.Signature,
                OwnershipBytes(state.activeGeneration, selected) };
            for (int i = 0; i < TransactionMetadata.Length; i++)
                operations.Add(PlanOperation(directory, "metadata", TransactionMetadata[i],
                    new ManifestFile { size = metadataBytes[i].Length,
                        sha256 = HashBytes(metadataBytes[i]) }, token));
            // The cap is checked after the metadata operations are counted.
            if (operations.Count > MaxTransactionOperations)
                throw new LauncherException("本次变化文件数量超过事务安全上限，未修改当前客户端。");

            // Example: a 100 MB payload needs 100 MB plus MaxChunkBytes, both manifests and
            // signatures, and 32 MiB of slack. checked turns an overflow into an exception instead
            // of a wrapped value.
            long payload = operations.Where(o => o.newExists).Sum(o => o.newSize);
            long required = checked(payload + MaxChunkBytes +
                active.RawBytes.Length + active.Signature.Length +
                selected.RawBytes.Length + selected.Signature.Length + 32L * 1024L * 1024L);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(directory));
            // The MB figure rounds up: 1 byte reports 1 MB and 1048577 bytes reports 2 MB.
            if (drive.AvailableFreeSpace < required)
                throw new LauncherException("本次增量更新需要约 " +
                    ((required + 1048575L) / 1048576L).ToString(CultureInfo.InvariantCulture) +
                    " MB 临时空间；不会复制整套客户端或个人文件。");

            // The GUID "N" form is lowercase hex, so its first 16 characters always satisfy the
            // TransactionRoot pattern.
            string id = "tx-" + Guid.NewGuid().ToString("N").Substring(0, 16);
            string transaction = TransactionRoot(id);
            CreateSafeDirectory(transaction);
            CreateSafeDirectory(TransactionFile(transaction, "new"));
            CreateSafeDirectory(TransactionFile(transaction, "backup"));
            // The ownership bytes are read before any change, so their hash and copy describe the
            // untouched generation.
            byte[] oldOwnership = ReadBoundedFile(Path.Combine(directory, ".ln-generation.json"),
                MaxChunksPerFile);
            byte[] oldState = Encoding.UTF8.GetBytes(json.Serialize(state));
            UpdateTransaction record = new UpdateTransaction
            {
                schemaVersion = 1,
                owner = TransactionOwner,
                id = id,
                generation = state.activeGeneration,
                previousGeneration = state.previousGeneration,
                configurationHash = ConfigurationHash(),
                installationHash = InstallationHash(),
                beforeHash = active.manifestSha256,
                afterHash = selected.manifestSha256,
                beforeOwnershipHash = HashBytes(oldOwnership),
                beforeStateHash = HashBytes(oldState),
                operations = operations.ToArray()
            };
            // allowRollback becomes true only once state names this transaction, and committed
            // only after the state commit. The catch block chooses its cleanup from these two
            // flags.
            bool allowRollback = false;
            bool committed = false;
            try
            {
                // Before and after manifests, signatures, ownership and state are all written
                // durably before the plan that refers to them.
                WriteDurable(TransactionFile(transaction, "before.manifest"), active.RawBytes);
                WriteDurable(TransactionFile(transaction, "before.signature"), active.Signature);
                WriteDurable(TransactionFile(transaction, "before.ownership"), oldOwnership);
                WriteDurable(TransactionFile(transaction, "before.state"), oldState);
                WriteDurable(TransactionFile(transaction, "after.manifest"), selected.RawBytes);
                WriteDurable(TransactionFile(transaction, "after.signature"), selected.Signature);
                byte[] planBytes = Encoding.UTF8.GetBytes(json.Serialize(record));
                // planHash binds progress.json and state to this exact plan.
                string planHash = HashBytes(planBytes);
                // The size limit is enforced before plan.json exists, so an oversized plan leaves
                // only an unanchored folder.
                if (planBytes.Length > MaxManifestBytes)
                    throw new LauncherException("本次变化文件计划超过安全上限，未修改当前客户端。");
                WriteDurable(TransactionFile(transaction, "plan.json"), planBytes);
                SaveTransactionProgress(transaction, planHash, "staging", 0);
                ValidateTransactionPlan(transaction, record, state, active, selected);
                EnsureClientClosed(directory);
                token.ThrowIfCancellationRequested();
                // The manifest is checked again right before state is touched, since planning and
                // writing took time.
                RequireChecked(selected);
                // From this SaveState on, state points at the transaction, and failures are
                // handled through recovery rather than by deleting the folder.
                state.activeManifestHash = active.manifestSha256;
                state.pendingTransactionId = id;
                state.pendingTransactionHash = planHash;
                SaveState(state);
                allowRollback = true;
                TransactionCheckpoint(progress, "staging-start");
                long priorStaging = 0;
                Report(progress, "stage", "开始准备更新文件", priorStaging, payload);
                // Progress is saved at index before each operation and at index + 1 after it.
                // Operations with no new content, such as removals, just advance the index.
                for (int index = 0; index < record.operations.Length; index++)
                {
                    token.ThrowIfCancellationRequested();
                    TransactionOperation op = record.operations[index];
                    SaveTransactionProgress(transaction, planHash, "staging", index);
                    if (!op.newExists) { SaveTransactionProgress(transaction, planHash, "staging", index + 1); continue; }
                    TransactionCheckpoint(progress, "staging-file-start:" +
                        index.ToString(CultureInfo.InvariantCulture));
                    string stage = TransactionSlot(transaction, "new", index);
                    Report(progress, "stage", "准备 " + op.path, priorStaging, payload);
                    // Metadata comes from memory by its TransactionMetadata position and seeds
                    // from the validated initial bytes. Managed and default files are staged from
                    // their entry in the new manifest.
                    if (op.kind == "metadata")
                        WriteDurable(stage, metadataBytes[Array.IndexOf(TransactionMetadata, op.path)]);
                    else if (op.kind == "seed") WriteDurable(stage, initialBytes[op.path]);
                    else StageTransactionFile(transaction, stage, selected,
                        op.kind == "managed" ? newFiles[op.path] : activeDefaults[op.path],
                        token, progress, priorStaging, payload, planHash, index);
                    // Every staged slot is checked against the planned size and hash, whatever its
                    // source.
                    RequireOperationFile(stage, op.newSize, op.newHash);
                    // Running offset for the progress bar: operations of 10 and 30 bytes give 10,
                    // then 40, of payload.
                    priorStaging += op.newSize;
                    Report(progress, "stage", "已核验 " + op.path, priorStaging, payload);
                    SaveTransactionProgress(transaction, planHash, "staging", index + 1);
                    TransactionCheckpoint(progress, "staging-file:" +
                        index.ToString(CultureInfo.InvariantCulture));
                }
                // Phase "prepared" with index 0 marks that every operation's new content is staged
                // and verified.
                SaveTransactionProgress(transaction, planHash, "prepared", 0);
                TransactionCheckpoint(progress, "staging-ready");
                EnsureClientClosed(directory);
                token.ThrowIfCancellationRequested();
                RequireChecked(selected);
                TransactionCheckpoint(progress, "prepared");
                SaveTransactionProgress(transaction, planHash, "applying", 0);
                TransactionCheckpoint(progress, "applying");
                Report(progress, "apply", "开始安装已核验的文件", 0, record.operations.Length);
                for (int index = 0; index < record.operations.Length; index++)
                {
                    TransactionOperation op = record.operations[index];
                    token.ThrowIfCancellationRequested();
                    // The three metadata operations are last, so the first of them sits at Length
                    // - 3.
                    if (op.kind == "metadata" && index == record.operations.Length - 3)
                        TransactionCheckpoint(progress, "before-metadata");
                    SaveTransactionProgress(transaction, planHash, "applying", index);
                    TransactionCheckpoint(progress, "before-backup:" +
                        index.ToString(CultureInfo.InvariantCulture));
                    string destination = OperationDestination(directory, op);
                    string old = TransactionSlot(transaction, "backup", index);
                    string stage = TransactionSlot(transaction, "new", index);
                    EnsureClientClosed(directory);
                    // The destination is checked against the planned old state before the original
                    // is moved, so a file changed since planning stops the apply.
                    RequireOldDestination(destination, op);
                    // New paths may lie in folders that do not exist yet.
                    CreateSafeDirectory(Path.GetDirectoryName(destination));
                    // The original goes into the backup slot with the same index as its stage,
                    // keeping each operation's old and new copies paired.
                    if (op.oldExists) File.Move(destination, old);
                    TransactionCheckpoint(progress, "after-backup:" +
                        index.ToString(CultureInfo.InvariantCulture));
                    if (op.newExists)
                    {
                        // The staged file is verified once more just before it replaces the
                        // destination.
                        RequireOperationFile(stage, op.newSize, op.newHash);
                        File.Move(stage, destination);
                    }
                    TransactionCheckpoint(progress, "after-install:" +
                        index.ToString(CultureInfo.InvariantCulture));
                    if (op.kind == "metadata")
                        TransactionCheckpoint(progress, "after-metadata:" + op.path);
                    Report(progress, "apply", "已处理 " + op.path, index + 1, record.operations.Length);
                }
                // After all moves, the whole generation and its ownership marker must match the
                // new manifest. Throwing here is still inside the try, so the rollback path runs.
                if (!VerifyGenerationPure(directory, selected, token, progress) ||
                    !HasGenerationOwnership(directory, selected))
                    throw new LauncherException("增量替换后的完整性校验失败，正在恢复原文件。");
                Report(progress, "finalize", "保存版本信息并清理更新临时文件", 0, 0);
                // The signature on disk must equal the new signature bytes before state is
                // committed.
                RequireOperationFile(Path.Combine(directory, ".ln-manifest.sig"),
                    selected.Signature.Length, HashBytes(selected.Signature));
                TransactionCheckpoint(progress, "before-state-commit");
                // State is re-read and must still name this transaction and plan before the new
                // hash is written.
                state = ReadState();
                RequireTransactionState(state, record, planHash);
                state.activeManifestHash = selected.manifestSha256;
                SaveState(state);
                // Read back after saving to confirm the commit actually reached storage.
                State finalState = ReadState();
                RequireTransactionState(finalState, record, planHash);
                if (finalState.activeManifestHash != selected.manifestSha256)
                    throw new LauncherException("更新状态写入后校验失败。");
                TransactionCheckpoint(progress, "after-state-commit");
                // Phase "committed" with index equal to the operation count marks the end of the
                // apply pass.
                SaveTransactionProgress(transaction, planHash, "committed", record.operations.Length);
                committed = true;
                TransactionCheckpoint(progress, "committed");
                FinishCommittedTransaction(transaction, record, selected, planHash, progress, true);
                Report(progress, "ready", "增量更新完成；个人文件保持原位", 1, 1);
                return directory;
            }
            catch (Exception first)
            {
                // After the commit there is no rollback. The error says the transaction is
                // committed but unfinished, and keeps the first exception as inner.
                if (committed)
                    throw new LauncherException("客户端更新已提交，但事务收尾尚未完成；恢复记录已保留，请重试恢复后再启动。" +
                        first.Message, first);
                // Once anchored, recovery runs. If recovery also fails, its message is reported
                // with the first error as inner; otherwise the original exception is rethrown with
                // its stack intact.
                if (allowRollback)
                {
                    try { RecoverPendingTransactions(progress); }
                    catch (Exception second)
                    { throw new LauncherException("更新未完成，恢复记录已保留；请关闭游戏后重试恢复。" +
                        second.Message, first); }
                    throw;
                }
                // State never referenced this folder, so it is removed and the original error
                // rethrown.
                TryRemoveUnanchoredTransaction(transaction);
                throw;
            }
        }

        /// <summary>
        /// Tries sources in order: the bundled base file, a whole-file cache blob named by its
        /// hash, a direct download when there are no chunks, and finally chunk-by-chunk assembly.
        /// The stage file is always created fresh.
        /// </summary>
        private void StageTransactionFile(string transaction, string stage, Manifest manifest,
            ManifestFile file, CancellationToken token, Action<UpdateProgress> progress,
            long prior, long total, string planHash, int operationIndex)
        {
            if (IsBaseReference(file))
            {
                string baseFile = RequireBaseFile(manifest, file, token);
                using (FileStream input = new FileStream(baseFile, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (FileStream output = new FileStream(stage, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, MaxChunksPerFile, FileOptions.WriteThrough))
                { CopyBounded(input, output, file, token, progress, prior, total, "reuse", "复制随包文件 "); output.Flush(true); }
                return;
            }
            // The blob is used only if its size and hash match the manifest entry; a stale or
            // partial blob falls through.
            string blob = Path.Combine(cacheRoot, file.sha256 + ".blob");
            EnsureNoReparse(blob);
            if (FileMatches(blob, file, token, null))
            {
                using (FileStream input = new FileStream(blob, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (FileStream output = new FileStream(stage, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, MaxChunksPerFile, FileOptions.WriteThrough))
                { CopyBounded(input, output, file, token, progress, prior, total, "cache", "复用本地缓存 "); output.Flush(true); }
                return;
            }
            if (file.chunks == null)
            {
                DownloadTransactionFile(stage, file, token, progress, prior, total);
                return;
            }
            // copied is the number of bytes already written, used to offset chunk progress within
            // the overall total.
            long copied = 0;
            using (FileStream output = new FileStream(stage, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, MaxChunksPerFile, FileOptions.WriteThrough))
            {
                for (int i = 0; i < file.chunks.Length; i++)
                {
                    ManifestChunk chunk = file.chunks[i];
                    token.ThrowIfCancellationRequested();
                    // One chunk.tmp serves the whole transaction. The finally block deletes it
                    // after each chunk, so the next CreateNew download succeeds even after a
                    // failure.
                    string temp = TransactionFile(transaction, "chunk.tmp");
                    // The chunk index is saved as piece, so progress.json records the position
                    // inside a chunked file.
                    SaveTransactionProgress(transaction, planHash, "staging", operationIndex, i);
                    TransactionCheckpoint(progress, "staging-chunk:" +
                        operationIndex.ToString(CultureInfo.InvariantCulture) + ":" +
                        i.ToString(CultureInfo.InvariantCulture));
                    string cached = Path.Combine(cacheRoot, chunk.sha256 + ".chunk");
                    EnsureNoReparse(cached);
                    // Each chunk is validated as a small stand-alone entry with its own size, hash
                    // and URL.
                    ManifestFile expected = new ManifestFile { path = file.path,
                        size = chunk.size, sha256 = chunk.sha256, url = chunk.url };
                    bool cachedMatch = FileMatches(cached, expected, token, null);
                    try
                    {
                        if (!cachedMatch)
                            DownloadTransactionFile(temp, expected, token, progress, prior + copied, total);
                        // Only cache reuse gets a progress callback here; downloads report through
                        // DownloadTransactionFile.
                        CopyVerifiedChunk(cachedMatch ? cached : temp, output, chunk, token,
                            cachedMatch && progress != null ? (Action<long>)(delta => Report(progress,
                                "stage", "复用本地缓存 " + file.path,
                                prior + copied + delta, total)) : null);
                        copied += chunk.size;
                    }
                    finally { if (File.Exists(temp)) { EnsureNoReparse(temp); File.Delete(temp); } }
                }
                output.Flush(true);
            }
        }

        /// <summary>
        /// In test mode, file.url is read relative to the test manifest's folder; otherwise it is
        /// fetched from the production source. Either way the finished file must match the expected
        /// size and hash.
        /// </summary>
        private void DownloadTransactionFile(string path, ManifestFile file, CancellationToken token,
            Action<UpdateProgress> progress, long prior, long total)
        {
            EnsureNoReparse(path);
            using (FileStream output = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, MaxChunksPerFile, FileOptions.WriteThrough))
            {
                if (IsTestMode)
                {
                    using (FileStream input = new FileStream(SafePath(
                        Path.GetDirectoryName(testManifest), file.url), FileMode.Open,
                        FileAccess.Read, FileShare.Read))
                    { CopyBounded(input, output, file, token, progress, prior, total, "download", "下载 "); }
                }
                else
                {
                    Uri source = ProductionSource();
                    Uri req = new Uri(source, file.url);
                    // The resolved URL must be https with the source's host and port. A relative
                    // url stays on the source, while an absolute url to any other host is
                    // rejected.
                    if (req.Scheme != "https" || req.Host != source.Host || req.Port != source.Port)
                        throw new LauncherException("下载文件不能离开既有 HTTPS 源。");
                    HttpWebRequest request = NewRequest(req);
                    // Cancelling the token aborts the request, interrupting a blocked response or
                    // read. The WebException that the abort raises is reported as the cancellation.
                    try
                    {
                        using (token.Register(request.Abort))
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // Status must be 200. Content-Length is compared only when the server
                            // sends it; -1 means unknown, and the final hash check still applies.
                            if (response.StatusCode != HttpStatusCode.OK ||
                                (response.ContentLength >= 0 && response.ContentLength != file.size))
                                throw new LauncherException("增量下载响应长度或状态无效。");
                            using (Stream stream = response.GetResponseStream())
                            { CopyBounded(stream, output, file, token, progress, prior, total, "download", "下载 "); }
                        }
                    }
                    catch (WebException) when (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }
                }
                output.Flush(true);
            }
            RequireOperationFile(path, file.size, file.sha256);
        }

        /// <summary>
        /// Builds a bare entry with only size and hash; this check cannot be cancelled.
        /// </summary>
        private static bool OperationFileMatches(string path, long size, string hash)
        {
            return FileMatches(path, new ManifestFile { size = size, sha256 = hash },
                CancellationToken.None, null);
        }
        /// <summary>
        /// The error names only the file, never its full path.
        /// </summary>
        private static void RequireOperationFile(string path, long size, string hash)
        {
            if (!OperationFileMatches(path, size, hash))
                throw new LauncherException("事务文件缺失或摘要不匹配，停止以保护原文件：" +
                    Path.GetFileName(path));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        /// <summary>
        /// Applies the next manifest in place over the active generation and returns its root. The
        /// plan, both manifests and the prior ownership and state bytes are written durably before
        /// the state names this transaction, so an interruption at any later point can be
        /// recovered.
        /// </summary>
        private string TransactionalUpdate(Manifest supplied, System.Threading.CancellationToken token, Action<UpdateProgress> progress)
        {
            Manifest next = RequireChecked(supplied);
            State state = ReadState();
            if (String.IsNullOrEmpty(state.activeGeneration)) throw new LauncherException("缺少已安装客户端；请先安装完整客户端，再使用增量更新。");
            if (state.activeGeneration == Config.bundledGeneration) throw new LauncherException("当前目录是只读恢复基线，不能原位覆盖。请使用完整安装程序修复当前客户端目录。");
            string root = Generation(state.activeGeneration);
            EnsureClientClosed(root);
            Manifest current = ReadStoredManifest(root); VerifySignature(current.RawBytes, current.Signature);
            if (!HasGenerationOwnership(root, current)) throw new LauncherException("当前客户端的受管目录标记不完整，未修改文件。");
            if (current.initialExtras.Length != 0 || next.initialExtras.Length != 0) throw new LauncherException("带初始附加文件的恢复基线不能直接事务更新。");
            if (!String.IsNullOrEmpty(state.activeManifestHash) && state.activeManifestHash != current.manifestSha256) throw new LauncherException("当前客户端清单与状态不一致，未修改文件。");
            VerifyStrictRoots(root, current, token, true);
            // Keys ignore case, and ToDictionary throws on a duplicate path, so two entries
            // differing only in case stop the update.
            Dictionary<string, ManifestFile> oldFiles = current.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ManifestFile> newFiles = next.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ManifestFile> defaults = next.defaultFiles.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, byte[]> seed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (InitialFile f in Config.initialFiles) seed.Add(f.path, ValidateInitialFile(f));
            List<TransactionOperation> operations = new List<TransactionOperation>();
            foreach (ManifestFile f in next.files)
            {
                token.ThrowIfCancellationRequested();
                string destination = SafePath(root, f.path);
                if (FileMatches(destination, f, token)) continue;
                // A file on disk that the old manifest did not own is treated as personal and is
                // never overwritten.
                if (File.Exists(destination) && !oldFiles.ContainsKey(f.path)) throw new LauncherException("新受管文件与个人现有文件冲突，未覆盖：" + f.path);
                operations.Add(PlanOperation(root, "managed", f.path, f, token));
            }
            foreach (ManifestFile f in current.files)
            {
                // Removal applies only to files dropped from both the managed and default lists
                // that still exist.
                if (!newFiles.ContainsKey(f.path) && !defaults.ContainsKey(f.path) && File.Exists(SafePath(root, f.path))) operations.Add(PlanOperation(root, "remove", f.path, null, token));
            }
            foreach (ManifestFile f in next.defaultFiles)
            {
                // Default files are created only when absent, so an existing copy is left as it
                // is.
                if (!File.Exists(SafePath(root, f.path))) operations.Add(PlanOperation(root, "default", f.path, f, token));
            }
            foreach (KeyValuePair<string, byte[]> pair in seed)
            {
                if (!newFiles.ContainsKey(pair.Key) && !defaults.ContainsKey(pair.Key) && !File.Exists(SafePath(root, pair.Key)))
                    operations.Add(PlanOperation(root, "seed", pair.Key, new ManifestFile { path = pair.Key, size = pair.Value.Length, sha256 = HashBytes(pair.Value) }, token));
            }
            // Returning early needs both no file changes and an unchanged manifest hash. Otherwise
            // the metadata operations below still rewrite the manifest.
            if (operations.Count == 0 && current.manifestSha256 == next.manifestSha256)
            {
                Report(progress, "ready", "客户端已是当前必需版本，无需下载或替换", 1, 1);
                return root;
            }
            // Entry m must match TransactionMetadata[m], because staging finds the bytes with
            // Array.IndexOf on that array. These three operations go last, so metadata changes
            // only after all content is swapped.
            byte[][] nextMetadata = { next.RawBytes, next.Signature, OwnershipBytes(state.activeGeneration, next) };
            for (int m = 0; m < TransactionMetadata.Length; m++)
                operations.Add(PlanOperation(root, "metadata", TransactionMetadata[m], new ManifestFile { size = nextMetadata[m].Length, sha256 = HashBytes(nextMetadata[m]) }, token));
            if (operations.Count > MaxTransactionOperations) throw new LauncherException("本次变化文件数量超过事务安全上限，未修改当前客户端。");
            long transactionWritableBytes = operations.Where(o => o.newExists).Sum(o => o.newSize);
            long transactionExtraBytes = current.RawBytes.Length + current.Signature.Length + next.RawBytes.Length + next.Signature.Length + 32 * 1024 * 1024;
            // Space needed is every staged new byte, plus one chunk, plus both manifests and
            // signatures, plus a 32 MiB margin. checked turns an overflowing sum into an exception
            // rather than a small wrong value.
            long requiredFree = checked(transactionWritableBytes + MaxChunkBytes + transactionExtraBytes);
            DriveInfo destinationDrive = new DriveInfo(Path.GetPathRoot(root));
            if (destinationDrive.AvailableFreeSpace < requiredFree)
                throw new LauncherException("本次增量更新需要约 " + (((requiredFree + 1048575L) / 1048576L).ToString(CultureInfo.InvariantCulture)) + " MB 临时空间；不会复制整套客户端或个人文件。");
            string transactionId = "tx-" + Guid.NewGuid().ToString("N").Substring(0, 16);
            string transaction = TransactionRoot(transactionId); CreateSafeDirectory(transaction); CreateSafeDirectory(TransactionFile(transaction, "new")); CreateSafeDirectory(TransactionFile(transaction, "backup"));
            byte[] beforeOwnership = ReadBoundedFile(Path.Combine(root, ".ln-generation.json"), MaxChunksPerFile), beforeState = Encoding.UTF8.GetBytes(json.Serialize(state));
            UpdateTransaction plan = new UpdateTransaction { schemaVersion = 1, owner = TransactionOwner, id = transactionId, generation = state.activeGeneration, previousGeneration = state.previousGeneration, configurationHash = ConfigurationHash(), installationHash = InstallationHash(), beforeHash = current.manifestSha256, afterHash = next.manifestSha256, beforeOwnershipHash = HashBytes(beforeOwnership), beforeStateHash = HashBytes(beforeState), operations = operations.ToArray() };
            bool postCommitTerminal = false;
            bool mutationMayStart = false;
            try
            {
                WriteDurable(TransactionFile(transaction, "before.manifest"), current.RawBytes); WriteDurable(TransactionFile(transaction, "before.signature"), current.Signature); WriteDurable(TransactionFile(transaction, "before.ownership"), beforeOwnership); WriteDurable(TransactionFile(transaction, "before.state"), beforeState);
                WriteDurable(TransactionFile(transaction, "after.manifest"), next.RawBytes); WriteDurable(TransactionFile(transaction, "after.signature"), next.Signature);
                // The plan hash is stored with each progress record and in the state, so recovery
                // can reject a plan that does not match.
                byte[] planBytes = Encoding.UTF8.GetBytes(json.Serialize(plan)); string planHash = HashBytes(planBytes); if (planBytes.Length > MaxManifestBytes) throw new LauncherException("本次变化文件计划超过安全上限，未修改当前客户端。"); WriteDurable(TransactionFile(transaction, "plan.json"), planBytes); SaveTransactionProgress(transaction, planHash, "staging", 0, -1);
                ValidateTransactionPlan(transaction, plan, state, current, next); EnsureClientClosed(root); token.ThrowIfCancellationRequested(); RequireChecked(next);
                // From here the saved state points at the pending transaction. mutationMayStart is
                // set only after SaveState, so a failure before it just deletes the transaction
                // directory, and a failure after it runs recovery.
                state.activeManifestHash = current.manifestSha256;
                state.pendingTransactionId = transactionId;
                state.pendingTransactionHash = planHash;
                SaveState(state);
                mutationMayStart = true;
                TransactionCheckpoint(progress, "staging-start");
                long priorBytes = 0;
                for (int i = 0; i < plan.operations.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    TransactionOperation op = plan.operations[i];
                    // Progress is saved before and after each operation. Operations with no new
                    // content only advance the index.
                    SaveTransactionProgress(transaction, planHash, "staging", i, -1);
                    if (!op.newExists) { SaveTransactionProgress(transaction, planHash, "staging", i + 1, -1); continue; }
                    TransactionCheckpoint(progress, "staging-file-start:" + i.ToString(CultureInfo.InvariantCulture));
                    string stage = TransactionSlot(transaction, "new", i);
                    if (op.kind == "metadata") WriteDurable(stage, nextMetadata[Array.IndexOf(TransactionMetadata, op.path)]);
                    else if (op.kind == "seed") WriteDurable(stage, seed[op.path]);
                    else StageTransactionFile(transaction, stage, next, op.kind == "managed" ? newFiles[op.path] : defaults[op.path], token, progress, priorBytes, transactionWritableBytes, planHash, i);
                    // Every staged file is re-verified, whatever its source.
                    RequireOperationFile(stage, op.newSize, op.newHash); priorBytes += op.newSize;
                    SaveTransactionProgress(transaction, planHash, "staging", i + 1, -1);
                    TransactionCheckpoint(progress, "staging-file:" + i.ToString(CultureInfo.InvariantCulture));
                }
                SaveTransactionProgress(transaction, planHash, "prepared", 0, -1);
                TransactionCheckpoint(progress, "staging-ready");
                // Staging can take long, so the client and the manifest are checked again before
                // the first move.
                EnsureClientClosed(root);
                token.ThrowIfCancellationRequested(); RequireChecked(next);
                TransactionCheckpoint(progress, "prepared");
                SaveTransactionProgress(transaction, planHash, "applying", 0, -1);
                TransactionCheckpoint(progress, "applying");
                for (int i = 0; i < plan.operations.Length; i++)
                {
                    TransactionOperation op = plan.operations[i];
                    token.ThrowIfCancellationRequested();
                    // The metadata operations are the final three, so this fires once, before the
                    // first of them.
                    if (op.kind == "metadata" && i == plan.operations.Length - 3) TransactionCheckpoint(progress, "before-metadata");
                    SaveTransactionProgress(transaction, planHash, "applying", i, -1);
                    TransactionCheckpoint(progress, "before-backup:" + i.ToString(CultureInfo.InvariantCulture));
                    string destination = OperationDestination(root, op), backup = TransactionSlot(transaction, "backup", i), replacement = TransactionSlot(transaction, "new", i);
                    // Checked for every operation: the client must still be closed and the
                    // destination must still hold exactly the planned old content.
                    EnsureClientClosed(root);
                    RequireOldDestination(destination, op);
                    CreateSafeDirectory(Path.GetDirectoryName(destination));
                    // The old file is moved into backup slot i before the staged file is moved in.
                    // File.Move fails if its destination exists, so this order is required. When
                    // oldExists is false, RequireOldDestination has already proved the path is
                    // empty.
                    if (op.oldExists) File.Move(destination, backup);
                    TransactionCheckpoint(progress, "after-backup:" + i.ToString(CultureInfo.InvariantCulture));
                    if (op.newExists) { RequireOperationFile(replacement, op.newSize, op.newHash); File.Move(replacement, destination); }
                    TransactionCheckpoint(progress, "after-install:" + i.ToString(CultureInfo.InvariantCulture));
                    if (op.kind == "metadata") TransactionCheckpoint(progress, "after-metadata:" + op.path);
                }
                // Full verification happens before the state records the new manifest, so a
                // mismatch still rolls back.
                if (!VerifyGenerationPure(root, next, token, progress) || !HasGenerationOwnership(root, next)) throw new LauncherException("增量替换后的完整性校验失败，正在恢复原文件。");
                RequireOperationFile(Path.Combine(root, ".ln-manifest.sig"), next.Signature.Length, HashBytes(next.Signature));
                TransactionCheckpoint(progress, "before-state-commit");
                // The state is re-read from disk, not taken from memory, and must still name this
                // transaction.
                state = ReadState();
                RequireTransactionState(state, plan, planHash);
                state.activeManifestHash = next.manifestSha256;
                SaveState(state);
                // Read back after saving to confirm the commit actually reached storage.
                State finalState = ReadState();
                RequireTransactionState(finalState, plan, planHash);
                if (finalState.activeManifestHash != next.manifestSha256) throw new LauncherException("更新状态写入后校验失败。");
                TransactionCheckpoint(progress, "after-state-commit");
                SaveTransactionProgress(transaction, planHash, "committed", plan.operations.Length, -1);
                postCommitTerminal = true;
                TransactionCheckpoint(progress, "committed");
                FinishCommittedTransaction(transaction, plan, next, planHash, progress, true);
                Report(progress, "ready", "增量更新完成；个人文件保持原位", 1, 1);
                return root;
            }
            catch (Exception failure)
            {
                // After commit, nothing is rolled back and the recovery record is kept for
                // completion.
                if (postCommitTerminal) throw new LauncherException("客户端更新已提交，但事务收尾尚未完成；恢复记录已保留，请重试恢复后再启动。" + failure.Message, failure);
                if (mutationMayStart)
                {
                    // If recovery also fails, the original failure stays as the inner exception.
                    try { RecoverPendingTransactions(progress); }
                    catch (Exception recovery) { throw new LauncherException("更新未完成，恢复记录已保留；请关闭游戏后重试恢复。" + recovery.Message, failure); }
                }
                else TryRemoveUnanchoredTransaction(transaction);
                // Plain rethrow keeps the original stack.
                throw;
            }
        }
        /// <summary>
        /// Sources are tried in order: base file, whole cached blob by hash, single download, then
        /// chunks. CreateNew makes a leftover stage file an error rather than something to
        /// overwrite.
        /// </summary>
        private void StageTransactionFile(string transaction, string stage, Manifest manifest, ManifestFile file, System.Threading.CancellationToken token, Action<UpdateProgress> progress, long prior, long total, string planHash, int operationIndex)
        {
            if (IsBaseReference(file))
            {
                string source = RequireBaseFile(manifest, file, token);
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                { CopyBounded(input, output, file, token, progress, prior, total); output.Flush(true); }
                return;
            }
            string cached = Path.Combine(cacheRoot, file.sha256 + ".blob"); EnsureNoReparse(cached);
            if (FileMatches(cached, file, token))
            {
                using (FileStream input = new FileStream(cached, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                { CopyBounded(input, output, file, token, progress, prior, total); output.Flush(true); }
                return;
            }
            if (file.chunks == null) { DownloadTransactionFile(stage, file, token, progress, prior, total); return; }
            long offset = 0;
            using (FileStream output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                for (int chunkIndex = 0; chunkIndex < file.chunks.Length; chunkIndex++)
                {
                    ManifestChunk chunk = file.chunks[chunkIndex];
                    token.ThrowIfCancellationRequested();
                    // One temp path is reused for every chunk. The finally clause deletes it so
                    // the next chunk's CreateNew succeeds.
                    string temp = TransactionFile(transaction, "chunk.tmp");
                    SaveTransactionProgress(transaction, planHash, "staging", operationIndex, chunkIndex);
                    TransactionCheckpoint(progress, "staging-chunk:" + operationIndex.ToString(CultureInfo.InvariantCulture) + ":" + chunkIndex.ToString(CultureInfo.InvariantCulture));
                    string cachedChunk = Path.Combine(cacheRoot, chunk.sha256 + ".chunk"); EnsureNoReparse(cachedChunk);
                    ManifestFile chunkFile = new ManifestFile { path = file.path, size = chunk.size, sha256 = chunk.sha256, url = chunk.url };
                    bool cachedMatches = FileMatches(cachedChunk, chunkFile, token);
                    try
                    {
                        if (!cachedMatches) DownloadTransactionFile(temp, chunkFile, token, progress, prior + offset, total);
                        CopyVerifiedChunk(cachedMatches ? cachedChunk : temp, output, chunk, token);
                        // offset advances only after a chunk has been verified and appended, so
                        // progress for the next download starts at the right byte.
                        offset += chunk.size;
                    }
                    finally { if (File.Exists(temp)) { EnsureNoReparse(temp); File.Delete(temp); } }
                }
                output.Flush(true);
            }
        }
        private void DownloadTransactionFile(string path, ManifestFile file, System.Threading.CancellationToken token, Action<UpdateProgress> progress, long prior, long total)
        {
            EnsureNoReparse(path);
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                if (IsTestMode)
                {
                    using (FileStream input = new FileStream(SafePath(Path.GetDirectoryName(testManifest), file.url), FileMode.Open, FileAccess.Read, FileShare.Read))
                        CopyBounded(input, output, file, token, progress, prior, total);
                }
                else
                {
                    Uri source = ProductionSource(), destination = new Uri(source, file.url);
                    // A relative url resolves against the source, and the result must stay on
                    // HTTPS with the same host and port.
                    if (destination.Scheme != "https" || destination.Host != source.Host || destination.Port != source.Port) throw new LauncherException("下载文件不能离开既有 HTTPS 源。");
                    HttpWebRequest request = NewRequest(destination);
                    // Cancellation aborts the request. Disposing the registration detaches it once
                    // the response is done.
                    using (token.Register(request.Abort))
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // ContentLength of -1 means the length is unknown and is allowed; the size
                        // and hash check after the copy still applies.
                        if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != file.size)) throw new LauncherException("增量下载响应长度或状态无效。");
                        using (Stream input = response.GetResponseStream()) CopyBounded(input, output, file, token, progress, prior, total);
                    }
                }
                output.Flush(true);
            }
            RequireOperationFile(path, file.size, file.sha256);
        }
        /// <summary>
        /// Only size and hash are compared, and the check cannot be cancelled.
        /// </summary>
        private static bool OperationFileMatches(string path, long size, string hash)
        {
            return FileMatches(path, new ManifestFile { size = size, sha256 = hash }, System.Threading.CancellationToken.None);
        }
        private static void RequireOperationFile(string path, long size, string hash)
        {
            if (!OperationFileMatches(path, size, hash)) throw new LauncherException("事务文件缺失或摘要不匹配，停止以保护原文件：" + Path.GetFileName(path));
        }
        private static void RequireOldDestination(string path, TransactionOperation op)
        {
            EnsureNoReparse(path);
            if (op.oldExists)
            {
                RequireOperationFile(path, op.oldSize, op.oldHash);
                return;
            }
            // Any existing file or directory at a planned creation path stops the update.
            if (File.Exists(path) || Directory.Exists(path)) throw new LauncherException("更新准备后目标出现新内容，未覆盖：" + op.path);
        }
        private void RequireTransactionState(State state, UpdateTransaction plan, string planHash)
        {
            // The state may hold either the before hash or the after hash, because this check runs
            // both before and after the commit.
            if (state.activeGeneration != plan.generation ||
                state.previousGeneration != plan.previousGeneration ||
                state.pendingTransactionId != plan.id ||
                state.pendingTransactionHash != planHash ||
                (state.activeManifestHash != plan.beforeHash && state.activeManifestHash != plan.afterHash))
                throw new LauncherException("更新事务与当前客户端状态不一致，未修改文件。");
        }
        private Manifest ReadTransactionManifest(string transaction, string name)
        {
            byte[] data = ReadBoundedFile(TransactionFile(transaction, name + ".manifest"), MaxManifestBytes);
            byte[] signature = ReadBoundedFile(TransactionFile(transaction, name + ".signature"), 8192);
            // Saved manifests are signature-checked again when read back, never trusted from the
            // transaction directory alone.
            VerifySignature(data, signature);
            return ParseManifest(data, signature, false, false);
        }
    }
}

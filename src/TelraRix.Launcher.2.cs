using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SysIO = System.IO;
using System.Web.Script.Serialization;
using System.Windows.Media.Effects;
using System.Xml;

namespace TelraRix {
    public sealed partial class LauncherEngine {
        private void ValidateTransactionPlan(string transaction, UpdateTransaction plan, State state, Manifest before, Manifest after) {
            // Release sequence may not go backwards. after must be at least before and at most
            // highSequence. With highSequence 7, an after of 7 must carry the stored manifest
            // hash, and 8 is rejected. Fewer than three operations cannot hold the trailing
            // metadata.
            if (plan == null || plan.schemaVersion != 1 || plan.owner != TransactionOwner ||
                TransactionRoot(plan.id) != transaction || plan.generation != state.activeGeneration ||
                plan.generation == Config.bundledGeneration ||
                !Regex.IsMatch(plan.generation ?? "", @"^g-[a-f0-9]{16}$") ||
                plan.previousGeneration != state.previousGeneration ||
                plan.configurationHash != ConfigurationHash() ||
                plan.installationHash != InstallationHash() ||
                plan.beforeHash != before.manifestSha256 ||
                plan.afterHash != after.manifestSha256 ||
                before.initialExtras.Length != 0 || after.initialExtras.Length != 0 ||
                after.releaseSequence > state.highSequence ||
                (after.releaseSequence == state.highSequence && after.manifestSha256 != state.highManifestHash) ||
                after.releaseSequence < before.releaseSequence ||
                plan.operations == null || plan.operations.Length < 3 ||
                plan.operations.Length > MaxTransactionOperations) throw new LauncherException("更新事务的签名、策略或安装身份校验失败。");
            byte[] beforeOwnershipBytes = ReadBoundedFile(TransactionFile(transaction, "before.ownership"), MaxChunksPerFile),
                   beforeStateBytes = ReadBoundedFile(TransactionFile(transaction, "before.state"), MaxChunksPerFile);
            // These two evidence files are bound to the plan by hash before they are parsed.
            if (HashBytes(beforeOwnershipBytes) != plan.beforeOwnershipHash ||
                HashBytes(beforeStateBytes) != plan.beforeStateHash) throw new LauncherException("事务原始状态证据被改变。");
            GenerationOwnership ownership = ReadJson<GenerationOwnership>(beforeOwnershipBytes);
            State beforeState = ReadJson<State>(beforeStateBytes);
            // The captured state must itself have had no pending transaction. Its highSequence may
            // not exceed the current one.
            if (ownership == null || ownership.schemaVersion != 1 || ownership.owner != "TelraRixClientTerminal" ||
                ownership.generationId != plan.generation || ownership.manifestSha256 != before.manifestSha256 ||
                beforeState == null || beforeState.schemaVersion != 1 || beforeState.activeGeneration != plan.generation ||
                beforeState.previousGeneration != plan.previousGeneration || beforeState.channel != Config.channel ||
                !string.IsNullOrEmpty(beforeState.pendingTransactionId) || !string.IsNullOrEmpty(beforeState.pendingTransactionHash) ||
                beforeState.highSequence > state.highSequence ||
                (!string.IsNullOrEmpty(beforeState.activeManifestHash) && beforeState.activeManifestHash != before.manifestSha256))
                throw new LauncherException("事务原始所有权或状态无效。");
            var beforeMap = before.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            var afterMap = after.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            var defaultMap = after.defaultFiles.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            var initialMap = new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
            // Add throws on duplicate initial file paths, compared case-insensitively.
            foreach (InitialFile s in Config.initialFiles) initialMap.Add(s.path, ValidateInitialFile(s));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < plan.operations.Length; i++) {
                var op = plan.operations[i];
                // Paths are de-duplicated case-insensitively. An absent side must have size 0 and
                // a null hash.
                if (op == null || !seen.Add(op.path ?? "") || op.oldSize < 0 || op.oldSize > MaxFileBytes || op.newSize < 0 || op.newSize > MaxFileBytes ||
                    (op.oldExists ? !Regex.IsMatch(op.oldHash ?? "", "^[a-f0-9]{64}$") : (op.oldSize != 0 || op.oldHash != null)) ||
                    (op.newExists ? !Regex.IsMatch(op.newHash ?? "", "^[a-f0-9]{64}$") : (op.newSize != 0 || op.newHash != null)))
                    throw new LauncherException("事务文件记录重复或无效。");
                ManifestFile expected = null;
                if (op.kind == "metadata") {
                    // The last three operations must be metadata, in a fixed order. With 10
                    // operations, indices 7, 8 and 9 give metadataIndex 0, 1 and 2: the manifest
                    // bytes, the signature and the ownership record. Anything outside 0..2 is
                    // rejected.
                    int metadataIndex = i - (plan.operations.Length - 3);
                    if (metadataIndex < 0 || metadataIndex > 2 ||
                        op.path != TransactionMetadata[metadataIndex] || !op.oldExists || !op.newExists)
                        throw new LauncherException("事务元数据顺序无效。");
                    byte[] oldBytes = metadataIndex == 2 ? beforeOwnershipBytes : (metadataIndex == 1 ? before.Signature : before.RawBytes);
                    byte[] newBytes = metadataIndex == 2 ? OwnershipBytes(plan.generation, after) : (metadataIndex == 1 ? after.Signature : after.RawBytes);
                    if (op.oldSize != oldBytes.Length || op.oldHash != HashBytes(oldBytes) || op.newSize != newBytes.Length || op.newHash != HashBytes(newBytes))
                        throw new LauncherException("事务元数据与签名证据不一致。");
                    continue;
                }
                ValidateRelative(op.path);
                // Non-metadata operations may not sit in the last three slots. Only seed
                // operations may target protected personal paths.
                if (i >= plan.operations.Length - 3 || (op.kind != "seed" && IsProtected(op.path)))
                    throw new LauncherException("事务尝试修改受保护个人文件。");
                if (op.kind == "managed") {
                    if (!afterMap.TryGetValue(op.path, out expected) || !op.newExists ||
                        (op.oldExists && !beforeMap.ContainsKey(op.path))) throw new LauncherException("受管文件替换未获前后签名授权。");
                } else if (op.kind == "remove") {
                    // Only a path managed before, and neither managed after nor a default, may be
                    // removed.
                    if (!beforeMap.ContainsKey(op.path) || afterMap.ContainsKey(op.path) || defaultMap.ContainsKey(op.path) || !op.oldExists || op.newExists)
                        throw new LauncherException("受管文件移除未获签名授权。");
                } else if (op.kind == "default") {
                    // Default files are only created, never written over an existing file.
                    if (!defaultMap.TryGetValue(op.path, out expected) || op.oldExists || !op.newExists) throw new LauncherException("默认配置事务不能覆盖已有文件。");
                } else if (op.kind == "seed") {
                    byte[] seed;
                    // Seeds come only from configured initial files that are neither managed nor
                    // defaults, and they only create files.
                    if (!initialMap.TryGetValue(op.path, out seed) || afterMap.ContainsKey(op.path) || defaultMap.ContainsKey(op.path) ||
                        op.oldExists || !op.newExists) throw new LauncherException("初始配置事务范围无效。");
                    expected = new ManifestFile { size = seed.Length, sha256 = HashBytes(seed) };
                } else throw new LauncherException("未知更新事务操作。");
                if (expected != null && (op.newSize != expected.size || op.newHash != expected.sha256))
                    throw new LauncherException("事务内容与已批准文件摘要不一致。");
            }
            // A path may not also be a directory prefix of another planned path. For example, "a"
            // and "a/b" together would need "a" to be both a file and a directory. Metadata paths
            // and a null path (counted as "") take part in this check too.
            foreach (string p in seen) {
                int slash = p.IndexOf('/'); while (slash >= 0) {
                    if (seen.Contains(p.Substring(0, slash))) throw new LauncherException("事务存在文件/目录前缀冲突。");
                    slash = p.IndexOf('/', slash + 1); }
            }
        }
        private void RecoverPendingTransactions(Action<UpdateProgress> progress) {
            State state = ReadState();
            if (string.IsNullOrEmpty(state.pendingTransactionId)) return;
            string transaction = TransactionRoot(state.pendingTransactionId), active = Generation(state.activeGeneration);
            EnsureClientClosed(active); byte[] planBytes = ReadBoundedFile(TransactionFile(transaction, "plan.json"), MaxManifestBytes);
            // The plan's hash is stored in state. If it differs, startup stops instead of acting
            // on a changed plan.
            if (HashBytes(planBytes) != state.pendingTransactionHash)
                throw new LauncherException("中断更新的事务记录已改变，启动被阻止以保护个人文件。");
            UpdateTransaction plan = ReadJson<UpdateTransaction>(planBytes); Manifest before = ReadTransactionManifest(transaction, "before"), after = ReadTransactionManifest(transaction, "after");
            ValidateTransactionPlan(transaction, plan, state, before, after); RequireTransactionState(state, plan, state.pendingTransactionHash);
            TransactionProgress journal = ReadJson<TransactionProgress>(ReadBoundedFile(TransactionFile(transaction, "progress.json"), MaxChunksPerFile));
            // index may equal operations.Length, meaning every operation was reached.
            if (journal == null || journal.schemaVersion != 1 || journal.planHash != state.pendingTransactionHash ||
                (journal.phase != "staging" && journal.phase != "prepared" && journal.phase != "applying" &&
                 journal.phase != "recovering" && journal.phase != "committed") ||
                journal.index < 0 || journal.index > plan.operations.Length) throw new LauncherException("中断更新的进度记录无效，未覆盖文件。");
            TransactionCheckpoint(progress, "recovery-start");
            if (journal.phase == "staging") {
                RecoverStagingTransaction(transaction, plan, before, after, journal, progress);
                return;
            }
            // A committed transaction is completed forward and never rolled back.
            if (journal.phase == "committed") { FinishCommittedTransaction(transaction, plan, after, state.pendingTransactionHash, progress, false); return; }
            // The phase is marked before any file is touched. On a later run, every phase except
            // staging and committed is rolled back again, and the steps below can be repeated.
            SaveTransactionProgress(transaction, state.pendingTransactionHash, "recovering", journal.index, -1);
            // Operations are undone in reverse order, last applied first.
            for (int i = plan.operations.Length - 1; i >= 0; i--) { EnsureClientClosed(active);
                TransactionCheckpoint(progress, "recovery-before:" + i.ToString(CultureInfo.InvariantCulture));
                RestoreTransactionOperation(active, transaction, plan.operations[i], i); TransactionCheckpoint(progress, "recovery-after:" + i.ToString(CultureInfo.InvariantCulture)); }
            // After rollback, the manifest and signature in the active folder must match the
            // before copies byte-for-byte in size and hash.
            RequireOperationFile(Path.Combine(active, ".ln-manifest.json"), before.RawBytes.Length, before.manifestSha256);
            RequireOperationFile(Path.Combine(active, ".ln-manifest.sig"), before.Signature.Length, HashBytes(before.Signature));
            if (!HasGenerationOwnership(active, before)) throw new LauncherException("恢复后客户端所有权校验失败。");
            TransactionCheckpoint(progress, "recovery-restored");
            // With committed=false, payload cleanup throws on any remaining backup. State is
            // therefore cleared only after every backup was moved back.
            CleanupTransactionPayload(transaction, plan, false); state = ReadState(); RequireTransactionState(state, plan, journal.planHash); state.activeManifestHash = before.manifestSha256;
            state.pendingTransactionId = null; state.pendingTransactionHash = null; SaveState(state);
            TransactionCheckpoint(progress, "recovery-cleared"); TryCleanupFinishedTransaction(transaction, plan, false, progress);
            Report(progress, "recovery", "已恢复中断更新前的受管文件；个人文件未移动", 1, 1);
        }
        private void RecoverStagingTransaction(string transaction, UpdateTransaction plan, Manifest before, Manifest after, TransactionProgress journal, Action<UpdateProgress> progress) {
            string active = Generation(plan.generation);
            // During staging no destination has been modified, so each one must still hold its old
            // content.
            for (int i = 0; i < plan.operations.Length; i++) RequireOldDestination(OperationDestination(active, plan.operations[i]), plan.operations[i]);
            var allowed = new HashSet<string>(new[] { "before.manifest", "before.signature", "before.ownership", "before.state", "after.manifest", "after.signature", "plan.json", "progress.json", "progress.tmp", "chunk.tmp" }, StringComparer.Ordinal);
            EnsureNoReparse(transaction);
            // Only the listed names may exist. Anything unknown aborts without deleting.
            foreach (string file in Directory.GetFiles(transaction)) { EnsureNoReparse(file); if (!allowed.Contains(Path.GetFileName(file))) throw new LauncherException("下载暂存目录出现未知文件，保留当前事务且禁止再次下载。"); }
            foreach (string child in Directory.GetDirectories(transaction)) { EnsureNoReparse(child); string name = Path.GetFileName(child); if (name != "new" && name != "backup") throw new LauncherException("下载暂存目录出现未知子目录，未清理。"); }
            string newDir = TransactionFile(transaction, "new"), backup = TransactionFile(transaction, "backup");
            EnsureNoReparse(newDir); EnsureNoReparse(backup);
            // Backups only appear once applying starts. During staging the backup folder must be
            // empty, and new must hold files only.
            if (!Directory.Exists(newDir) || !Directory.Exists(backup) || Directory.GetFileSystemEntries(backup).Length != 0 || Directory.GetDirectories(newDir).Length != 0)
                throw new LauncherException("下载阶段出现非预期备份或目录，未修改当前客户端。");
            var slots = new Dictionary<string,int>(StringComparer.Ordinal);
            // Only operations that create content get a slot. Add throws if two operations map to
            // the same slot name.
            for (int i = 0; i < plan.operations.Length; i++) if (plan.operations[i].newExists) slots.Add(Path.GetFileName(TransactionSlot(transaction, "new", i)), i);
            var cleanup = new List<string>();
            foreach (string slot in Directory.GetFiles(newDir)) {
                // Slots past journal.index were never started. Slots before it must be complete
                // and match their hash. The slot at journal.index may be partial but no larger
                // than newSize.
                EnsureNoReparse(slot); int index; if (!slots.TryGetValue(Path.GetFileName(slot), out index) || index > journal.index) throw new LauncherException("下载暂存槽未登记，保留证据且停止恢复。");
                TransactionOperation op = plan.operations[index];
                if (index < journal.index) RequireOperationFile(slot, op.newSize, op.newHash);
                else if (new FileInfo(slot).Length > op.newSize) throw new LauncherException("进行中的暂存文件超过签名大小上限，未清理。");
                cleanup.Add(slot);
            }
            string chunk = TransactionFile(transaction, "chunk.tmp");
            // chunk.tmp belongs to the operation in progress. journal.piece selects which of its
            // chunks it is.
            if (File.Exists(chunk)) { EnsureNoReparse(chunk); if (journal.index >= plan.operations.Length || journal.piece < 0) throw new LauncherException("下载临时分片没有对应进行中记录。");
                TransactionOperation op = plan.operations[journal.index];
                // Only managed and default operations have chunk lists. A chunk for a seed or
                // remove operation finds no entry and is rejected.
                ManifestFile expected = op.kind == "managed" ? after.files.FirstOrDefault(f => f.path == op.path) : op.kind == "default" ? after.defaultFiles.FirstOrDefault(f => f.path == op.path) : null;
                if (expected == null || expected.chunks == null || journal.piece >= expected.chunks.Length || new FileInfo(chunk).Length > expected.chunks[journal.piece].size) throw new LauncherException("临时分片超出已登记的签名范围，未清理。"); cleanup.Add(chunk); }
            string saveTmp = TransactionFile(transaction, "progress.tmp");
            // A progress.tmp larger than 65536 bytes blocks recovery instead of being deleted.
            if (File.Exists(saveTmp) && new FileInfo(saveTmp).Length > 65536) throw new LauncherException("进度临时记录大小异常，未清理。");
            TransactionCheckpoint(progress, "staging-recovery-start");
            // Every check above runs before the first delete, so a failed check leaves the staging
            // data untouched.
            for (int i = 0; i < cleanup.Count; i++) { EnsureNoReparse(cleanup[i]); File.Delete(cleanup[i]); TransactionCheckpoint(progress, "staging-recovery-after:" + i.ToString(CultureInfo.InvariantCulture)); }
            // State is re-read and re-checked after the deletions. The active manifest hash goes
            // back to the before manifest.
            State state = ReadState(); RequireTransactionState(state, plan, journal.planHash); state.activeManifestHash = before.manifestSha256;
            state.pendingTransactionId = null; state.pendingTransactionHash = null; SaveState(state);
            TransactionCheckpoint(progress, "staging-recovery-cleared"); TryCleanupFinishedTransaction(transaction, plan, false, progress);
            Report(progress, "recovery", "已清理本次中断下载的临时文件；当前客户端及个人文件保持原样，可重新下载差异", 1, 1);
        }
        /// <summary>
        /// Each branch can run again after an interruption and reach the same end state. A backup
        /// is moved back into place. Otherwise the original must already be in place, or a file
        /// this transaction created is removed.
        /// </summary>
        private void RestoreTransactionOperation(string active, string transaction, TransactionOperation op, int index) {
            string destination = OperationDestination(active, op), newSlot = TransactionSlot(transaction, "new", index), oldSlot = TransactionSlot(transaction, "backup", index);
            EnsureNoReparse(destination); EnsureNoReparse(newSlot); EnsureNoReparse(oldSlot);
            if (Directory.Exists(destination) || Directory.Exists(newSlot) || Directory.Exists(oldSlot)) throw new LauncherException("恢复路径出现目录冲突，未删除内容。");
            bool destinationExists = File.Exists(destination), newExists = File.Exists(newSlot), headExists = File.Exists(oldSlot);
            if (newExists) { if (!op.newExists) throw new LauncherException("删除事务出现未知暂存文件。"); RequireOperationFile(newSlot, op.newSize, op.newHash); }
            if (headExists) {
                if (!op.oldExists) throw new LauncherException("新增文件事务出现未知备份。"); RequireOperationFile(oldSlot, op.oldSize, op.oldHash);
                if (destinationExists) {
                    // A destination next to a backup is only expected after the staged copy was
                    // moved in. Any other combination keeps every file.
                    if (!op.newExists || newExists) throw new LauncherException("恢复目标与备份状态冲突，已保留全部内容。");
                    RequireOperationFile(destination, op.newSize, op.newHash); File.Delete(destination);
                }
                CreateSafeDirectory(Path.GetDirectoryName(destination)); File.Move(oldSlot, destination); return;
            }
            if (op.oldExists) { if (!destinationExists) throw new LauncherException("事务原文件及备份均缺失，停止恢复。"); RequireOperationFile(destination, op.oldSize, op.oldHash); return; }
            // A file absent before the transaction is deleted only if it matches the planned new
            // content and the staged copy is gone, meaning it was moved in by this transaction.
            if (destinationExists) { if (!op.newExists || newExists) throw new LauncherException("恢复时发现非事务新增文件，未删除。"); RequireOperationFile(destination, op.newSize, op.newHash); File.Delete(destination); }
        }
        private void FinishCommittedTransaction(string transaction, UpdateTransaction plan, Manifest after, string planHash, Action<UpdateProgress> progress, bool justVerified = false) {
            State state = ReadState(); RequireTransactionState(state, plan, planHash); string active = Generation(plan.generation);
            // justVerified skips only the full content scan. The manifest hash and ownership are
            // always checked.
            if (state.activeManifestHash != after.manifestSha256 ||
                (!justVerified && !VerifyGenerationPure(active, after, CancellationToken.None, null)) || !HasGenerationOwnership(active, after))
                throw new LauncherException("已提交事务的新版本校验失败，保留恢复记录并阻止启动。");
            RequireOperationFile(Path.Combine(active, ".ln-manifest.sig"), after.Signature.Length, HashBytes(after.Signature));
            // Every operation's outcome must be in place: created or replaced files match, and
            // removed paths stay absent.
            foreach (TransactionOperation op in plan.operations) {
                string destination = OperationDestination(active, op);
                if (op.newExists) RequireOperationFile(destination, op.newSize, op.newHash);
                else if (File.Exists(destination) || Directory.Exists(destination)) throw new LauncherException("已提交事务的删除目标再次出现，保留记录待检查。");
            }
            // The pending fields are cleared only after payload cleanup succeeds, and after state
            // is re-read and re-checked.
            TransactionCheckpoint(progress, "cleanup"); CleanupTransactionPayload(transaction, plan, true); state = ReadState(); RequireTransactionState(state, plan, planHash);
            state.pendingTransactionId = null; state.pendingTransactionHash = null; SaveState(state); TryCleanupFinishedTransaction(transaction, plan, true, progress);
        }
        private void CleanupTransactionPayload(string transaction, UpdateTransaction plan, bool committed) {
            for (int i = 0; i < plan.operations.Length; i++) {
                var op = plan.operations[i]; string staging = TransactionSlot(transaction, "new", i), head = TransactionSlot(transaction, "backup", i);
                EnsureNoReparse(staging); EnsureNoReparse(head);
                if (File.Exists(staging)) { if (!op.newExists) throw new LauncherException("清理遇到未知暂存文件。"); RequireOperationFile(staging, op.newSize, op.newHash); File.Delete(staging); }
                // Before commit, a backup is the only copy of the original file, so it is deleted
                // only after a commit.
                if (File.Exists(head)) { if (!committed || !op.oldExists) throw new LauncherException("清理遇到尚未恢复的备份，保留原件。"); RequireOperationFile(head, op.oldSize, op.oldHash); File.Delete(head); }
            }
        }
        /// <summary>
        /// This runs after state was already cleared, so failures only produce a warning.
        /// Directory.Delete with false fails on a non-empty folder, so unexpected leftovers keep
        /// the directory.
        /// </summary>
        private void TryCleanupFinishedTransaction(string transaction, UpdateTransaction plan, bool committed, Action<UpdateProgress> progress) {
            try { CleanupTransactionPayload(transaction, plan, committed); string[] meta = {"before.manifest", "before.signature", "before.ownership", "before.state", "after.manifest", "after.signature", "plan.json", "progress.json", "progress.tmp"};
                foreach (string name in meta) { string file = TransactionFile(transaction, name); if (File.Exists(file)) File.Delete(file); }
                foreach (string name in new[] { "new", "backup" }) { string dir = TransactionFile(transaction, name); EnsureNoReparse(dir); if (Directory.Exists(dir)) Directory.Delete(dir, false); }
                EnsureNoReparse(transaction); Directory.Delete(transaction, false);
            } catch (Exception ex) { CleanupWarning(progress, "更新事务已结束，少量临时证据保留：" + ex.Message); }
        }
        /// <summary>
        /// This acts only on a directory whose name maps back to the same transaction root and that
        /// is not the pending transaction.
        /// </summary>
        private void TryRemoveUnanchoredTransaction(string transaction) {
            try { if (TransactionRoot(Path.GetFileName(transaction)) != transaction) return; State state = ReadState();
                if (state.pendingTransactionId == Path.GetFileName(transaction)) return;
                string[] files = EnumerateSafeFiles(transaction, CancellationToken.None).ToArray();
                var directories = new List<string>(); var pending = new Stack<string>(); pending.Push(transaction);
                while (pending.Count > 0) { string dir = pending.Pop(); EnsureNoReparse(dir); directories.Add(dir); foreach (string child in Directory.GetDirectories(dir)) pending.Push(child); }
                foreach (string file in files) { EnsureNoReparse(file); File.Delete(file); }
                // Longer paths are deleted first, so children go before their parents. A
                // non-recursive delete fails on anything not enumerated above.
                foreach (string dir in directories.OrderByDescending(d => d.Length)) Directory.Delete(dir, false);
            } catch (Exception ex) { Log("Unanchored transaction retained: " + ex.Message); }
        }

        public Process LaunchPcl(Manifest supplied, CancellationToken token, Action<UpdateProgress> progress, Action<string, CancellationToken> beforeLaunch) {
            if (installOnly || IsTestMode) throw new LauncherException("隔离验证不运行真实 PCL，也不发起正版登录。");
            return LaunchPclOperation(token, progress, beforeLaunch, null, false, 0);
        }
        public Process PrepareAndLaunchPcl(CancellationToken token, Action<UpdateProgress> progress, Action<string, CancellationToken> beforeLaunch, Action<Manifest, bool> checkedCallback) {
            return PrepareAndLaunchPcl(token, progress, beforeLaunch, checkedCallback, 0);
        }

        public Process PrepareAndLaunchPcl(CancellationToken token, Action<UpdateProgress> progress, Action<string, CancellationToken> beforeLaunch, Action<Manifest, bool> checkedCallback, int maxMemoryMiB) {
            return LaunchPclOperation(token, progress, beforeLaunch, checkedCallback, true, maxMemoryMiB);
        }

        private Process LaunchPclOperation(CancellationToken token, Action<UpdateProgress> progress, Action<string, CancellationToken> beforeLaunch, Action<Manifest, bool> checkedCallback, bool updateIfRequired, int maxMemoryMiB) {
            if (!IsNativeJava || !PclLaunchProvider.IsSelected(Config)) throw new LauncherException("此配置未选择 PCL 正版启动。");
            if (installOnly) throw new LauncherException("隔离验证不运行真实 PCL，也不发起正版登录。");
            int selectedMemoryMiB = MemoryPolicy.Resolve(maxMemoryMiB, MemoryPolicy.GetTotalPhysicalMiB());
            // The lease is held across the whole check, update and launch sequence.
            using (AcquireLease(null)) {
                token.ThrowIfCancellationRequested(); State beforeState = ReadState(); EnsureClientClosed(string.IsNullOrEmpty(beforeState.activeGeneration) ? null : Generation(beforeState.activeGeneration));
                InitializeBundledForOperation(token, progress);
                Manifest suppliedText = CheckInternal(token, progress); State verifyState = ReadState(); string active = string.IsNullOrEmpty(verifyState.activeGeneration) ? null : Generation(verifyState.activeGeneration);
                // A bound current version skips the full generation scan.
                bool currentVersion = CurrentVersionBound(suppliedText, verifyState, token), verifiedActive = active != null && (currentVersion || VerifyGeneration(active, suppliedText, token, progress));
                if (verifiedActive && !currentVersion) RememberVerifiedGeneration(active, suppliedText, verifyState);
                if (checkedCallback != null) checkedCallback(suppliedText, verifiedActive);
                Manifest minimum = suppliedText;
                token.ThrowIfCancellationRequested();
                if (!currentVersion) minimum = RequireChecked(suppliedText);
                // Only the PrepareAndLaunchPcl path updates. LaunchPcl throws on an out-of-date
                // client instead.
                if (!verifiedActive) { if (!updateIfRequired) throw new LauncherException("客户端过期、未知或损坏；必须先更新成功并校验通过。"); active = UpdateInternal(minimum, token, progress); }
                token.ThrowIfCancellationRequested();
                // Test mode still runs the update above but never starts the process.
                if (IsTestMode) throw new LauncherException("隔离验证不运行真实 PCL，也不发起正版登录。");
                if (!verifiedActive) { ResetKnownConnectorCache(active, minimum, token, progress); VerifyStrictRoots(active, minimum, token, false); }
                // The checked manifest is required again after each step that can write into the
                // client folder.
                if (!currentVersion) RequireChecked(minimum);
                EnsureClientClosed(active);
                string entry = SafePath(active, "Plain Craft Launcher.exe");
                // This size check is only a quick early check. The full hash check runs just
                // before start, after the presentation and memory settings writes.
                if (!EntryPresent(entry, 5980160))
                    throw new LauncherException("随包 PCL 入口缺失或大小不符。");
                if (!File.Exists(SafePath(active, "versions/" + Config.minecraftProfile + "/" + Config.minecraftProfile + ".json")))
                    throw new LauncherException("配套 Minecraft 版本文件缺失，未打开 PCL。");
                token.ThrowIfCancellationRequested();
                if (beforeLaunch != null) beforeLaunch(active, token);
                ApplyPclPresentation(active, token, progress);
                PclMemorySettings.Apply(active, Config.minecraftProfile, selectedMemoryMiB, token);
                token.ThrowIfCancellationRequested();
                if (currentVersion) { CurrentVersionBound(suppliedText, ReadState(), token); VerifySelectedProfile(active, token); } else RequireChecked(minimum);
                // The client must be closed again right before start.
                EnsureClientClosed(active);
                VerifyPclEntry(entry, token);
                ProcessStartInfo psi = new ProcessStartInfo(entry, "") { UseShellExecute = false, WorkingDirectory = active, CreateNoWindow = false };
                Process process;
                // Only the exception type name goes into the message.
                try { process = Process.Start(psi); } catch (Exception ex) { throw new LauncherException("随包 PCL 未能打开（" + ex.GetType().Name + "），请检查完整解压与系统权限。"); }
                if (process == null) throw new LauncherException("随包 PCL 未能打开。");
                Log("Verified original bundled PCL GUI opened. No account data was read or passed; Minecraft login/start remains in PCL.");
                Report(progress, "pcl-opened", "已打开 PCL；请在其中选择微软正版账号并开始游戏。", 1, 1);
                return process;
            }
        }
        private void VerifyPclEntry(string entry, CancellationToken token) {
            ManifestFile runtime = new ManifestFile { path = "Plain Craft Launcher.exe", size = 5980160, sha256 = "6b6e1260cb5a1d6a303855f1c60cab3d0bc1aebba7e40a964180188b271e7386" };
            if (!FileMatches(entry, runtime, token)) throw new LauncherException("随包原版 PCL 缺失或被修改，未打开正版入口；请恢复完整配套包。");
        }
    }
}

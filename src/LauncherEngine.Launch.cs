/*
 * Decides whether the installed client generation matches a checked release manifest, restores
 * files from the pinned bundled base package, and starts a verified client or Java process. Each
 * public entry point takes a lease through AcquireLease before reading State, so state reads,
 * verification and process start all happen under one lease. RequireChecked re-parses the manifest
 * from its raw bytes and checks its signature, and the manifest must still match the highSequence
 * and highManifestHash stored in State. A generation counts as current either through the cheap
 * version binding (CurrentVersionBound) or through a full per-file pass (VerifyGeneration), and a
 * passing full check is recorded with RememberVerifiedGeneration. Before a launch, the generated
 * connector cache may be moved into a backup under the data directory.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        /// <summary>
        /// Loads the bundled base manifest only when its raw bytes match the pinned digest. It
        /// rejects a manifest that itself depends on another base, through a non-empty
        /// baseManifestSha256 or any base-reference entry, so the base chain is at most one level
        /// deep. Every failure, including the LauncherExceptions thrown inside the try, is
        /// rewrapped into one message that asks the user to repair the bundled package instead of
        /// downloading.
        /// </summary>
        private Manifest ReadPinnedBaseManifest()
        {
            try
            {
                if (!HasBundledClient) throw new LauncherException("未配置完整基础包。");
                string p = Path.Combine(Generation(Config.bundledGeneration), ".ln-manifest.json");
                EnsureNoReparse(p);
                byte[] b = ReadBoundedFile(p, MaxManifestBytes);
                // The digest is checked on the raw bytes before any JSON parsing, so any byte
                // difference is refused before its content is looked at.
                if (!IsPinnedBundleBytes(b)) throw new LauncherException("完整基础清单的固定摘要不符。");
                Manifest m = ReadJson<Manifest>(b);
                if (m == null || !string.IsNullOrEmpty(m.baseManifestSha256) ||
                    (m.files ?? new ManifestFile[0]).Concat(m.defaultFiles ?? new ManifestFile[0]).Concat(m.initialExtras ?? new ManifestFile[0]).Any(IsBaseReference))
                    throw new LauncherException("完整基础清单不能再次依赖其他基础包。");
                // The final parse passes a null signature and true as the last flag.
                // RequireChecked passes that flag only for the pinned bundle in installOnly mode.
                return ParseManifest(b, null, false, true);
            }
            catch (Exception ex) { throw new LauncherException("固定完整基础包清单缺失、损坏或不受支持；请保留玩家文件并修复配套完整基础包，不会自动下载整套客户端。", ex); }
        }
        /// <summary>
        /// Each base-reference target must name, through basePath, an entry in basis with the same
        /// size and sha256. For example, a target with basePath "a.jar" and size 10 passes only if
        /// basis holds "a.jar" with size 10 and an identical digest. ToDictionary throws on a
        /// repeated path in basis, so duplicates fail here instead of one being picked.
        /// </summary>
        private static void ValidateBaseReferences(IEnumerable<ManifestFile> targets, IEnumerable<ManifestFile> basis)
        {
            var map = basis.ToDictionary(f => f.path, StringComparer.Ordinal);
            foreach (var f in targets.Where(IsBaseReference))
            {
                ManifestFile b;
                if (!map.TryGetValue(f.basePath, out b) || b.size != f.size || b.sha256 != f.sha256)
                    throw new LauncherException("基础引用不属于固定清单的同类文件，或大小/摘要不符：" + f.path);
            }
        }
        /// <summary>
        /// Returns the path inside the bundled generation that backs a base reference. It first
        /// requires that the manifest was built on exactly the configured bundled manifest digest,
        /// and that the bundled file's size and hash match the record. Cancellation passes through
        /// unchanged, and every other failure becomes one message naming the basePath.
        /// </summary>
        private string RequireBaseFile(Manifest manifest, ManifestFile file, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsBaseReference(file) || !HasBundledClient || manifest.baseManifestSha256 != Config.bundledManifestSha256)
                throw new LauncherException("基础引用缺少本机固定完整基础包授权。");
            try
            {
                string source = SafePath(Generation(Config.bundledGeneration), file.basePath);
                if (!FileMatches(source, file, token))
                    throw new LauncherException("基础文件大小或摘要不符。");
                return source;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            { throw new LauncherException("所需完整基础包文件缺失或损坏，请修复配套完整基础包后重试；不会尝试全量下载：" + file.basePath, ex); }
        }
        /// <summary>
        /// Copies a base file over target and re-checks the copy, so a bad copy throws before the
        /// new version is activated.
        /// </summary>
        private void CopyBaseFile(Manifest manifest, ManifestFile file, string target, CancellationToken token)
        {
            string source = RequireBaseFile(manifest, file, token);
            // Free space on the drive that holds data must cover the file plus one MaxChunkBytes
            // of margin. For example, a 100-byte file needs 100 + MaxChunkBytes bytes free.
            if (new DriveInfo(Path.GetPathRoot(data)).AvailableFreeSpace < file.size + MaxChunkBytes)
                throw new LauncherException("从完整基础包恢复文件需要更多磁盘空间；当前客户端保持不变。");
            token.ThrowIfCancellationRequested();
            CreateSafeDirectory(Path.GetDirectoryName(target));
            EnsureNoReparse(target);
            // Overwriting is allowed because the target is hashed again right after the copy.
            File.Copy(source, target, true);
            if (!FileMatches(target, file, token)) throw new LauncherException("从完整基础包复制后的文件校验失败，未激活新版本：" + file.path);
        }
        /// <summary>
        /// Returns true at once when the version binding holds. Otherwise it re-checks the manifest
        /// and runs a pure verification of the active generation, remembering the generation when
        /// it passes. It returns false when there is no active generation. RequireChecked sits
        /// outside the try, so a superseded manifest still throws, while other verification errors
        /// are logged and become false.
        /// </summary>
        public bool IsCurrent(Manifest m, CancellationToken token, Action<UpdateProgress> progress)
        {
            using (AcquireLease(progress))
            {
                State s = ReadState();
                if (CurrentVersionBound(m, s, token)) return true;
                m = RequireChecked(m);
                if (string.IsNullOrEmpty(s.activeGeneration)) return false;
                string current = Generation(s.activeGeneration);
                try { bool ok = VerifyGenerationPure(current, m, token, progress); if (ok) RememberVerifiedGeneration(current, m, s); return ok; }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Log("Local verification denied: " + ex.Message); return false; }
            }
        }
        /// <summary>
        /// Test mode and installOnly fall back to IsCurrent. Otherwise, when the binding already
        /// holds, this goes further than IsCurrent: it resets the connector cache, checks strict
        /// roots and hashes every managed mod. The first mismatch clears the manifest binding so
        /// that self-repair is offered.
        /// </summary>
        public bool VerifyInteractiveCheck(Manifest m, CancellationToken token, Action<UpdateProgress> progress)
        {
            if (IsTestMode || installOnly) return IsCurrent(m, token, progress);
            using (AcquireLease(progress))
            {
                State s = ReadState();
                // Without a binding, this branch behaves exactly like IsCurrent.
                if (!CurrentVersionBound(m, s, token))
                {
                    m = RequireChecked(m);
                    if (string.IsNullOrEmpty(s.activeGeneration)) return false;
                    string generation = Generation(s.activeGeneration);
                    try { bool ok = VerifyGenerationPure(generation, m, token, progress); if (ok) RememberVerifiedGeneration(generation, m, s); return ok; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Log("Local verification denied: " + ex.Message); return false; }
                }
                string dir = Generation(s.activeGeneration);
                EnsureClientClosed(dir);
                ResetKnownConnectorCache(dir, m, token, progress);
                VerifyStrictRoots(dir, m, token, false);
                string modsPrefix = "versions/" + Config.minecraftProfile + "/mods/";
                // Mods are selected by a case-insensitive prefix on "versions/<profile>/mods/",
                // and null entries are skipped.
                var mods = (m.files ?? new ManifestFile[0]).Where(f => f != null && f.path.StartsWith(modsPrefix, StringComparison.OrdinalIgnoreCase)).ToArray();
                // bytes is the total size of the selected mods and sets the progress range; seen
                // grows by each file's size after that file passes.
                long seen = 0, bytes = mods.Sum(f => f.size);
                var clock = Stopwatch.StartNew();
                Report(progress, "verify", "正在校验客户端模组完整性", 0, bytes);
                foreach (var f in mods)
                {
                    token.ThrowIfCancellationRequested();
                    if (!FileMatches(SafePath(dir, f.path), f, token))
                    {
                        // Caller invoked the self-repair action: unlock only
                        // after proving the complete, current installation needs
                        // an update rather than merely after losing a cheap hint.
                        Log("Interactive mod check detected mismatch, unlocking self-repair: " + f.path);
                        InvalidateActiveManifestBinding();
                        return false;
                    }
                    seen += f.size;
                    // Progress is throttled to once per 100 ms, but the last file is always
                    // reported because seen then equals bytes. For example, with mods totalling
                    // 300 bytes, the final report is 300 of 300.
                    if (clock.ElapsedMilliseconds >= 100 || seen == bytes) { Report(progress, "verify", "校验 " + f.path, seen, bytes); clock.Restart(); }
                }
                return true;
            }
        }
        /// <summary>
        /// Drops the current check selection and clears activeManifestHash in State. State is
        /// written only when there was a hash to clear, so repeated calls do not rewrite it.
        /// </summary>
        private void InvalidateActiveManifestBinding()
        {
            ClearCheckSelection();
            State s = ReadState();
            if (!string.IsNullOrEmpty(s.activeManifestHash)) { s.activeManifestHash = null; SaveState(s); }
        }
        /// <summary>
        /// On the bound-version launch path, checks strict roots and then only the presence and
        /// size of managed mods, with no hashing. A missing or resized mod clears the binding and
        /// throws a message that asks the user to check and update.
        /// </summary>
        private void VerifyFastModsAndStrictRoots(string directory, Manifest manifest, CancellationToken token)
        {
            VerifyStrictRoots(directory, manifest, token, false);
            string modsPrefix = "versions/" + Config.minecraftProfile + "/mods/";
            foreach (var file in manifest.files ?? new ManifestFile[0])
            {
                if (file == null || !file.path.StartsWith(modsPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                token.ThrowIfCancellationRequested();
                // EntryPresent compares only existence and length, so a file with the same size
                // but changed content passes here.
                if (!EntryPresent(SafePath(directory, file.path), file.size))
                {
                    InvalidateActiveManifestBinding();
                    throw new LauncherException("检测到受管模组缺失或大小异常（" + file.path + "），已自动进入修复状态；请点击「检查更新」后「立即更新」补齐文件。");
                }
            }
        }
        /// <summary>
        /// Re-parses the manifest from its own raw bytes instead of relying on the supplied
        /// object's parsed fields, and verifies the signature outside test mode. The sequence and
        /// hash must equal the highest ones recorded in State. A null manifest, missing raw bytes,
        /// or a release that has since been superseded all throw and ask for a new check.
        /// </summary>
        private Manifest RequireChecked(Manifest supplied)
        {
            if (supplied == null || supplied.RawBytes == null) throw new LauncherException("必须先核验当前发布清单。");
            // The last flag is true only in installOnly mode and only for bytes that match the
            // pinned bundle.
            var m = ParseManifest(supplied.RawBytes, supplied.Signature, true, installOnly && IsPinnedBundleBytes(supplied.RawBytes));
            if (!IsTestMode) VerifySignature(m.RawBytes, m.Signature);
            var s = ReadState();
            if (s.highSequence != m.releaseSequence || s.highManifestHash != m.manifestSha256)
                throw new LauncherException("清单已变化，请重新检查更新。");
            return m;
        }
        /// <summary>
        /// Re-runs the release check under the lease and proceeds only when the caller's manifest
        /// has the same hash as the fresh one. This way a release published between the user's
        /// check and the click is never installed without being shown first.
        /// </summary>
        public void Update(Manifest supplied, CancellationToken token, Action<UpdateProgress> progress)
        {
            using (AcquireLease(progress))
            {
                Manifest m = CheckInternal(token, progress);
                if (supplied == null || supplied.manifestSha256 != m.manifestSha256)
                    throw new LauncherException("发布版本刚刚变化，请重新检查后更新。");
                UpdateInternal(m, token, progress);
            }
        }
        /// <summary>
        /// Refuses to overwrite a selected preinstalled signed release whose hash equals the fresh
        /// manifest; any other release goes to TransactionalUpdate.
        /// </summary>
        private string UpdateInternal(Manifest fresh, CancellationToken token, Action<UpdateProgress> progress)
        {
            if (IsUsingPreinstalledRelease && fresh.manifestSha256 == preinstalledSelectionHash)
                throw new LauncherException("当前采用已签名随包 " + fresh.version + "，旧更新源不能覆盖或在线修复此版本；请联系管理员提供当前版本的修复资源。");
            return TransactionalUpdate(fresh, token, progress);
        }
        /// <summary>
        /// Same as the full overload, with no beforeStart hook.
        /// </summary>
        public Process Launch(Manifest supplied, CancellationToken token, Action<UpdateProgress> progress) { return Launch(supplied, token, progress, null); }
        /// <summary>
        /// Starts the configured entry with empty arguments and no shell, and only after the active
        /// generation is either bound to the current version or fully verified. beforeStart runs
        /// between two checks that the client is closed. The entry file is verified again after
        /// beforeStart, so a change made during preparation blocks the start.
        /// </summary>
        public Process Launch(Manifest supplied, CancellationToken token, Action<UpdateProgress> progress, Action<string, CancellationToken> beforeStart)
        {
            // Native Java configurations must go through LaunchJavaPrepared, and installOnly never
            // starts anything.
            if (IsNativeJava) throw new LauncherException("独立 Java 模式必须提供完整的本地启动计划，禁止使用兼容入口或空参数启动。");
            if (installOnly) throw new LauncherException("本地整包验收模式只允许安装和校验，禁止启动任何游戏或组件。");
            using (AcquireLease(progress))
            {
                var m = CheckInternal(token, progress);
                var s = ReadState();
                if (string.IsNullOrEmpty(s.activeGeneration)) throw new LauncherException("尚未安装完整客户端，请先更新。");
                string dir = Generation(s.activeGeneration);
                bool currentVersion = CurrentVersionBound(m, s, token);
                if (!currentVersion)
                {
                    if (!VerifyGeneration(dir, m, token, progress)) throw new LauncherException("客户端过期、未知或损坏；必须先更新成功并校验通过。");
                    RememberVerifiedGeneration(dir, m, s);
                }
                EnsureClientClosed(dir);
                string entry = SafePath(dir, Config.launchRelativePath);
                // In test mode, the only entry allowed to run is one named FixtureMarker.exe whose
                // hash equals the configured marker digest.
                if (IsTestMode && Path.GetFileName(entry) != "FixtureMarker.exe")
                    throw new LauncherException("隔离测试禁止启动游戏。");
                if (IsTestMode)
                {
                    // Fixture marker runs are intentionally verified before spawn;
                    // this keeps the external-process path visible end-to-end.
                    if (string.IsNullOrEmpty(Config.fixtureMarkerSha256) || HashFile(entry, token) != Config.fixtureMarkerSha256)
                        throw new LauncherException("测试启动标记与本地固定摘要不一致，禁止运行。");
                }
                // An empty launchWorkingDirectory means the generation directory itself.
                string working = string.IsNullOrEmpty(Config.launchWorkingDirectory) ? dir : SafePath(dir, Config.launchWorkingDirectory);
                if (!Directory.Exists(working)) throw new LauncherException("启动工作目录不存在。");
                token.ThrowIfCancellationRequested();
                if (beforeStart != null) beforeStart(dir, token);
                token.ThrowIfCancellationRequested();
                EnsureClientClosed(dir);
                // First throws if the manifest lists no file at launchRelativePath; the path
                // comparison is case-insensitive.
                ManifestFile launchEntry = m.files.First(f => string.Equals(f.path, Config.launchRelativePath, StringComparison.OrdinalIgnoreCase));
                // With a version binding, the entry is checked against versionOnlyEntry; without
                // one, it is checked against its own manifest record.
                if (!FileMatches(entry, currentVersion ? versionOnlyEntry : launchEntry, token))
                    throw new LauncherException("启动准备期间入口文件发生改变，禁止运行。");
                ProcessStartInfo info = new ProcessStartInfo(entry) { WorkingDirectory = working, Arguments = "", UseShellExecute = false };
                Process process = Process.Start(info);
                if (process == null) throw new LauncherException("原启动组件未能运行。");
                Log(IsTestMode ? "Isolated fixture launched." : "Verified original launcher opened; authentication remains in PCL.");
                Report(progress, "launched", IsTestMode ? "隔离启动标记程序已运行" : "PCL 已打开，请继续原账户登录与游戏启动", 1, 1);
                return process;
            }
        }
        /// <summary>
        /// supplied is not used here; the manifest comes from the check performed inside
        /// LaunchJavaPrepared.
        /// </summary>
        public Process LaunchJava(Manifest supplied, CancellationToken token, Action<UpdateProgress> progress, Func<string, CancellationToken, ProcessStartInfo> buildStartInfo)
        { return LaunchJavaPrepared(token, progress, buildStartInfo, (Action<Manifest, bool>)null); }
        /// <summary>
        /// Wraps a two-argument builder in the three-argument form by dropping the versionCurrent
        /// flag.
        /// </summary>
        public Process LaunchJavaPrepared(CancellationToken token, Action<UpdateProgress> progress, Func<string, CancellationToken, ProcessStartInfo> buildStartInfo, Action<Manifest, bool> checkedCallback)
        {
            if (buildStartInfo == null)
                throw new LauncherException("缺少完整的本地 Java 启动计划构建器。");
            return LaunchJavaPrepared(token, progress, delegate(string dir, CancellationToken cancel, bool versionCurrent)
            {
                return buildStartInfo(dir, cancel);
            }, checkedCallback);
        }
        /// <summary>
        /// The steps run in order: bundled setup, release check, the current/not-current decision,
        /// the callback, then, on the bound path only, the connector cache reset and size-only mod
        /// checks. After that the caller's start plan is built and validated, the manifest or
        /// binding is checked again, and the entry and fixture are verified once more just before
        /// Process.Start. checkedCallback receives the decision before the not-current exception is
        /// thrown, so callers learn the outcome even when the launch is refused.
        /// </summary>
        public Process LaunchJavaPrepared(CancellationToken token, Action<UpdateProgress> progress, Func<string, CancellationToken, bool, ProcessStartInfo> buildStartInfo, Action<Manifest, bool> checkedCallback)
        {
            if (!IsNativeJava) throw new LauncherException("此配置不是独立 Java 启动模式。");
            if (installOnly) throw new LauncherException("本地整包验收模式只允许安装和校验，禁止启动 Java 或任何组件。");
            if (buildStartInfo == null) throw new LauncherException("缺少完整的本地 Java 启动计划构建器。");
            using (AcquireLease(progress))
            {
                InitializeBundledForOperation(token, progress);
                Manifest m = CheckInternal(token, progress);
                State s = ReadState();
                string dir = string.IsNullOrEmpty(s.activeGeneration) ? null : Generation(s.activeGeneration);
                bool currentVersion = CurrentVersionBound(m, s, token);
                // current is false when there is no active generation. A full VerifyGeneration
                // runs only when the binding is missing.
                bool current = dir != null && (currentVersion || VerifyGeneration(dir, m, token, progress));
                if (current && !currentVersion) RememberVerifiedGeneration(dir, m, s);
                if (checkedCallback != null) checkedCallback(m, current);
                if (!current) throw new LauncherException("客户端过期、未知或损坏；请先完成必需更新。");
                EnsureClientClosed(dir);
                string entry = SafePath(dir, Config.launchRelativePath);
                VerifyNativeFixture(entry, token);
                // A full VerifyGeneration already resets the cache and checks roots, so only the
                // bound path needs those steps here.
                if (currentVersion)
                {
                    VerifySelectedProfile(dir, token);
                    ResetKnownConnectorCache(dir, m, token, progress);
                    VerifyFastModsAndStrictRoots(dir, m, token);
                }
                token.ThrowIfCancellationRequested();
                ProcessStartInfo info;
                // When the builder fails, only the exception type name is kept and its message is
                // dropped.
                try { info = buildStartInfo(dir, token, currentVersion); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { throw new LauncherException("本地 Java 启动计划构建失败（" + ex.GetType().Name + "）。"); }
                token.ThrowIfCancellationRequested();
                ValidateNativeStartInfo(info, dir, entry);
                // Repeated after the builder has run, so on the unbound path a release that moved
                // on during plan building makes RequireChecked throw.
                if (!currentVersion)
                    RequireChecked(m);
                else if (!CurrentVersionBound(m, ReadState(), token))
                    throw new LauncherException("已安装版本状态刚刚改变或签名已过期，请重新检查更新。");
                EnsureClientClosed(dir);
                token.ThrowIfCancellationRequested();
                ManifestFile launchEntry = m.files.First(f => string.Equals(f.path, Config.launchRelativePath, StringComparison.OrdinalIgnoreCase));
                if (!FileMatches(entry, currentVersion ? versionOnlyEntry : launchEntry, token))
                    throw new LauncherException("启动准备期间内置 Java 入口发生改变，禁止运行。");
                // The fixture check is repeated directly before spawning the process.
                VerifyNativeFixture(entry, token);
                Process process;
                // Start failures report only the exception type name.
                try { process = Process.Start(info); }
                catch (Exception ex) { throw new LauncherException("内置 Java 进程未能启动（" + ex.GetType().Name + "），请检查安装与系统权限。"); }
                if (process == null) throw new LauncherException("内置 Java 进程未能运行。");
                Log(IsTestMode ? "Native launch path exercised using isolated pinned CLR marker only." : "Verified bundled Java process started; launch arguments and account tokens are not logged.");
                Report(progress, "launched", IsTestMode ? "隔离原生启动标记已运行，未执行 Java 或游戏" : "已启动内置 Java 游戏进程", 1, 1);
                return process;
            }
        }
        /// <summary>
        /// True only when path exists as a file of exactly size bytes; the content is never read.
        /// </summary>
        private static bool EntryPresent(string path, long size) { EnsureNoReparse(path); FileInfo f = new FileInfo(path); return f.Exists && f.Length == size; }
        /// <summary>
        /// Does nothing outside test mode. In test mode, the entry must hash to the configured
        /// marker digest and be a managed assembly named FixtureMarker. GetAssemblyName throws for
        /// a native executable, and that error becomes a refusal.
        /// </summary>
        private void VerifyNativeFixture(string entry, CancellationToken token)
        {
            if (!IsTestMode) return;
            if (string.IsNullOrEmpty(Config.fixtureMarkerSha256) || HashFile(entry, token) != Config.fixtureMarkerSha256)
                throw new LauncherException("隔离原生启动标记与固定摘要不一致，禁止运行。");
            try { if (AssemblyName.GetAssemblyName(entry).Name != "FixtureMarker") throw new LauncherException("隔离原生测试只允许运行自制标记，不能执行真实 Java。"); }
            catch (LauncherException) { throw; }
            catch { throw new LauncherException("隔离原生测试拒绝真实 Java 或未知可执行文件。"); }
        }
        /// <summary>
        /// Rejects a caller-built plan that uses the shell, a verb, another account or credentials,
        /// profile loading or an error dialog. The file name must then equal the verified entry,
        /// and the working directory must be the generation directory or lie below it and exist.
        /// </summary>
        private void ValidateNativeStartInfo(ProcessStartInfo plan, string directory, string entry)
        {
            if (plan == null) throw new LauncherException("本地 Java 启动计划为空。");
            if (plan.UseShellExecute || !string.IsNullOrEmpty(plan.Verb) || !string.IsNullOrEmpty(plan.UserName) ||
                !string.IsNullOrEmpty(plan.Domain) || (plan.Password != null && plan.Password.Length > 0) ||
                !string.IsNullOrEmpty(plan.PasswordInClearText) || plan.LoadUserProfile || plan.ErrorDialog)
                throw new LauncherException("Java 启动计划不能使用 Shell、提权或其他系统账号。");
            string fileName = ValidateAbsoluteNativePlanPath(plan.FileName);
            string working = ValidateAbsoluteNativePlanPath(plan.WorkingDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string expectedDir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(fileName, Path.GetFullPath(entry), StringComparison.OrdinalIgnoreCase))
                throw new LauncherException("Java 启动计划不能更换已校验的内置入口。");
            // A separator is appended before the prefix test, so a sibling folder such as
            // "gen1-old" does not count as inside "gen1".
            if (!string.Equals(working, expectedDir, StringComparison.OrdinalIgnoreCase) &&
                !working.StartsWith(expectedDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException("Java 工作目录不能离开当前隔离客户端。");
            if (!Directory.Exists(working)) throw new LauncherException("Java 工作目录不存在。");
            EnsureNoReparse(fileName); EnsureNoReparse(working);
        }
        /// <summary>
        /// Accepts only a drive-rooted path (for example "C:\" or "C:/") or a path starting with
        /// two backslashes (or, where the separator is '/', a path rooted at "/"), shorter than 248
        /// characters. The path may contain no quotes, no control
        /// characters, and no "." or ".." segments, and the full form is returned. Any other
        /// parsing error becomes a single format message.
        /// </summary>
        private static string ValidateAbsoluteNativePlanPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || path.Length >= 248 || path.IndexOf('"') >= 0 || path.Any(c => char.IsControl(c)) ||
                    (!Regex.IsMatch(path, @"^[A-Za-z]:[\\/]") && !path.StartsWith(@"\\", StringComparison.Ordinal) && !(Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal))))
                    throw new LauncherException("Java 启动计划必须使用明确的绝对路径。");
                foreach (string segment in path.Split(new[] { '\\', '/' })) if (segment == "." || segment == "..") throw new LauncherException("Java 启动计划不接受路径跳转片段。");
                return Path.GetFullPath(path);
            }
            catch (LauncherException) { throw; }
            catch { throw new LauncherException("Java 启动计划路径格式无效。"); }
        }
        /// <summary>
        /// pendingTransactionId is read before the lease is taken, and the report chooses its
        /// message from that earlier reading. The body itself changes no files.
        /// </summary>
        public void Rollback(CancellationToken token, Action<UpdateProgress> progress)
        {
            bool resumed = !string.IsNullOrEmpty(ReadState().pendingTransactionId);
            using (AcquireLease(progress)) { token.ThrowIfCancellationRequested(); Report(progress, "ready", resumed ? "未完成更新已安全恢复或完成；个人文件保持原位" : "没有需要恢复的未完成更新；已有历史目录保持原样", 1, 1); }
        }
        /// <summary>
        /// The connector cache reset and strict root check run only after all managed records
        /// match, so a mismatching generation keeps its cache in place.
        /// </summary>
        private bool VerifyGeneration(string dir, Manifest m, CancellationToken token, Action<UpdateProgress> progress)
        {
            if (!VerifyManagedRecords(dir, m, token, progress)) return false;
            ResetKnownConnectorCache(dir, m, token, progress);
            VerifyStrictRoots(dir, m, token, false);
            return true;
        }
        /// <summary>
        /// True only when directory is the bundled generation itself and the required manifest is
        /// based on the configured bundle. The manifest must also pass RequireChecked, have no
        /// initial extras, and list the same files and default files as the bundled manifest.
        /// </summary>
        private bool IsEquivalentPinnedBase(string directory, Manifest required, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!HasBundledClient || !string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), Generation(Config.bundledGeneration), StringComparison.OrdinalIgnoreCase)) return false;
            if (required == null || !string.Equals(required.baseManifestSha256, Config.bundledManifestSha256, StringComparison.Ordinal)) return false;
            Manifest checkedRequired = RequireChecked(required);
            if (checkedRequired.initialExtras.Length != 0) return false;
            Manifest bundled = ReadPinnedBundledManifest();
            return EquivalentBaseRecords(bundled.files, checkedRequired.files) && EquivalentBaseRecords(bundled.defaultFiles, checkedRequired.defaultFiles);
        }
        /// <summary>
        /// Equal counts, plus every required path being found in bundled with matching size and
        /// hash, mean the two sets are identical, because ToDictionary already rejects duplicate
        /// bundled paths. Each required entry must also be a plain self-reference: basePath equal
        /// to path, no url and no chunks. For example, {a, b} against {a, c} fails because c is not
        /// in the map.
        /// </summary>
        private static bool EquivalentBaseRecords(ManifestFile[] bundled, ManifestFile[] required)
        {
            if (bundled.Length != required.Length) return false;
            var map = bundled.ToDictionary(f => f.path, StringComparer.Ordinal);
            ManifestFile other;
            foreach (var f in required)
            {
                if (!map.TryGetValue(f.path, out other) || f.size != other.size || f.sha256 != other.sha256 ||
                    f.basePath != f.path || !string.IsNullOrEmpty(f.url) || (f.chunks != null && f.chunks.Length != 0)) return false;
            }
            return true;
        }
        private void ResetKnownConnectorCache(string dir, Manifest manifest, CancellationToken token, Action<UpdateProgress> progress)
        {
            // Only the known, exact Connector jar can authorize moving its
            // generated cache out of the client.
            if (!IsNativeJava || Config.minecraftProfile != ConnectorProfile) return;
            // Nothing happens unless the cache directory exists and the manifest's ConnectorJar
            // record has exactly the expected size and ConnectorHash.
            string cache = SafePath(dir, ConnectorCache);
            if (!Directory.Exists(cache)) return;
            ManifestFile jar = (manifest.files ?? new ManifestFile[0]).FirstOrDefault(f => f != null && string.Equals(f.path, ConnectorJar, StringComparison.Ordinal));
            if (jar == null || jar.size != 5046108 || jar.sha256 != ConnectorHash) return;
            // If the manifest lists anything at or below ConnectorCache, the reset would move
            // versioned files, so that case throws instead of being skipped.
            if ((manifest.files ?? new ManifestFile[0]).Concat(manifest.defaultFiles ?? new ManifestFile[0]).Concat(manifest.initialExtras ?? new ManifestFile[0]).Any(f => f != null && (
                string.Equals(f.path, ConnectorCache, StringComparison.OrdinalIgnoreCase) || f.path.StartsWith(ConnectorCache + "/", StringComparison.OrdinalIgnoreCase)))) throw new LauncherException("发布清单将 Connector 生成缓存列为版本文件，不能自动重置。");
            EnsureClientClosed(dir);
            // The jar on disk must match its record before the cache is touched.
            if (!FileMatches(SafePath(dir, ConnectorJar), jar, token)) throw new LauncherException("Connector 模组校验失败，未处理缓存或启动游戏。");
            ConnectorCacheBackup backup = SnapshotConnectorCache(cache, token);
            string owner = SafePath(data, "cache/connector-generated");
            CreateSafeDirectory(owner);
            // The id is "c-" followed by the first 16 hex digits of a new GUID, which gives an
            // 18-character folder name.
            string id = "c-" + Guid.NewGuid().ToString("N").Substring(0, 16);
            string destinationOwner = SafePath(owner, id);
            // An existing file or folder with that name stops the reset before anything is
            // written.
            if (Directory.Exists(destinationOwner) || File.Exists(destinationOwner)) throw new LauncherException("Connector 缓存备份目录冲突，原缓存保持不变。");
            backup.schemaVersion = 1; backup.owner = ConnectorBackupOwner; backup.backupId = id;
            backup.profile = ConnectorProfile; backup.connectorSha256 = ConnectorHash;
            backup.manifestSha256 = manifest.manifestSha256; backup.createdUtc = DateTime.UtcNow.ToString("o");
            // The ownership marker is written before the move, so every backup folder carries its
            // owner record.
            CreateSafeDirectory(destinationOwner); string marker = SafePath(destinationOwner, "ownership.json"); string destination = SafePath(destinationOwner, "payload");
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(json.Serialize(backup));
                // CreateNew fails if the marker already exists, and Flush(true) forces the marker
                // to disk before the cache moves.
                using (FileStream o = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { o.Write(bytes, 0, bytes.Length); o.Flush(true); }
                // The client-closed check and cancellation are tested once more right before the
                // move, because snapshotting and writing the marker take time.
                EnsureClientClosed(dir); token.ThrowIfCancellationRequested(); EnsureNoReparse(cache); EnsureNoReparse(destination);
                // Directory.Move cannot cross volumes, so this succeeds only when the client and
                // the data directory share a volume.
                Directory.Move(cache, destination);
            }
            catch
            {
                // The backup folder is removed only if the payload never arrived and the marker is
                // its sole entry, so a partly moved cache is kept. Errors in this cleanup are
                // ignored and the original exception is rethrown.
                try { EnsureNoReparse(destinationOwner); if (!Directory.Exists(destination) && Directory.GetFileSystemEntries(destinationOwner).All(p => p == marker)) { if (File.Exists(marker)) File.Delete(marker); Directory.Delete(destinationOwner, false); } } catch { }
                throw;
            }
            Log("Generated Connector cache moved outside client: " + id + "; files=" + backup.files.Length);
            Report(progress, "connector-cache", "已备份并重置 Connector 生成缓存，游戏会安全重新生成", 1, 1);
            // Older backups are pruned only after this backup is complete.
            PruneConnectorBackups(owner, progress);
        }
    }
}

/*
 * Checks for a required client release and checks the bundled base client that ships with the
 * launcher. CheckInternal fetches the detached signature first and tries TryCurrentSignedVersion,
 * which reuses the active installed generation when its stored signature and manifest still match.
 * Otherwise it downloads the manifest and hands it to AcceptFetchedManifest: verify the signature,
 * parse with ParseManifest, possibly admit a fixed preinstalled release, then enforce the
 * release-sequence high-water mark held in State. The versionOnly* fields and
 * preinstalledSelectionHash carry the current check's selection. ClearCheckSelection resets them
 * at the start of every check, and CurrentVersionBound and VerifySelectedProfile later re-validate
 * them against disk and state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        /// <summary>
        /// Holds the lease for the whole verification. The first-use preference files are only
        /// compared when no state file exists yet, that is, before the launcher has ever recorded
        /// state.
        /// </summary>
        public Manifest VerifyBundledClient(CancellationToken token, Action<UpdateProgress> progress)
        {
            using (var lease = AcquireLease(progress))
            {
                if (!HasBundledClient) throw new LauncherException("尚未配置随附基础客户端。");
                return VerifyBundledInternal(token, progress, !File.Exists(statePath));
            }
        }

        /// <summary>
        /// Trust in the bundled manifest comes from its pinned digest rather than a signature, so
        /// the byte hash is checked before the bytes reach the parser. ParseManifest runs with no
        /// signature and no time check, so an expired bundled manifest is still accepted, and with
        /// initial extras allowed because the bytes are pinned.
        /// </summary>
        private Manifest VerifyBundledInternal(CancellationToken token, Action<UpdateProgress> progress, bool verifyInitialPreferences)
        {
            token.ThrowIfCancellationRequested();
            string dir = Generation(Config.bundledGeneration);
            string rawPath = Path.Combine(dir, ".ln-manifest.json");
            var raw = ReadBoundedFile(rawPath, MaxManifestBytes);
            if (!IsPinnedBundleBytes(raw)) throw new LauncherException("随包基础清单摘要不匹配；不能把未知安装视作已更新。");
            var bundled = ParseManifest(raw, null, false, true);
            // The whole generation must match the bundled manifest before its optional first-use
            // files are checked.
            if (!VerifyGenerationPure(dir, bundled, token, progress)) throw new LauncherException("随包基础客户端缺失或损坏，请保留个人文件并重新获取完整包。");
            if (verifyInitialPreferences) VerifyBundledInitialFiles(dir, bundled, token, progress);
            return bundled;
        }

        /// <summary>
        /// Two passes. The first hashes every default and initial-extra entry against the bundled
        /// manifest. The second requires each configured initial file to be byte-identical to what
        /// ValidateInitialFile returns for its entry.
        /// </summary>
        private void VerifyBundledInitialFiles(string dir, Manifest bundled, CancellationToken token, Action<UpdateProgress> progress)
        {
            // Progress is counted in bytes across both lists. For example, entries of 100 and 300
            // bytes give a total of 400, reported as 100/400 and then 400/400.
            long total = bundled.defaultFiles.Concat(bundled.initialExtras).Sum(f => f.size), done = 0;
            foreach (ManifestFile e in bundled.defaultFiles.Concat(bundled.initialExtras))
            {
                token.ThrowIfCancellationRequested();
                if (!FileMatches(SafePath(dir, e.path), e, token, null)) throw new LauncherException("随包首次默认文件缺失或摘要错误：" + e.path);
                done += e.size; Report(progress, "bundle", "校验首次基础文件 " + e.path, done, total);
            }
            // A missing configured initial file fails just like one with different content.
            foreach (InitialFile entry in Config.initialFiles)
            {
                string p = SafePath(dir, entry.path);
                if (!File.Exists(p) || !ReadBoundedFile(p, MaxChunksPerFile).SequenceEqual(ValidateInitialFile(entry))) throw new LauncherException("随包 PCL 首次纯设置与已审核种子不一致。");
            }
        }
        /// <summary>
        /// Ordinal comparison of the hash text. This is false whenever no bundled client is
        /// configured or the bytes are null, so callers can use it as the single gate for
        /// pinned-only features.
        /// </summary>
        private bool IsPinnedBundleBytes(byte[] raw)
        {
            return HasBundledClient && raw != null && string.Equals(HashBytes(raw), Config.bundledManifestSha256, StringComparison.Ordinal);
        }

        /// <summary>
        /// The selection is cleared first so that a check which throws leaves no earlier selection
        /// behind. Test mode reads a local manifest with no signature, and AcceptFetchedManifest
        /// skips signature verification in that mode.
        /// </summary>
        private Manifest CheckInternal(CancellationToken token, Action<UpdateProgress> progress)
        {
            ClearCheckSelection();
            token.ThrowIfCancellationRequested();
            Report(progress, "check", IsTestMode ? "读取隔离测试清单" : "检查必需版本与签名", 0, 1);
            byte[] raw; byte[] sig = null;
            if (IsTestMode) raw = ReadBoundedFile(testManifest, MaxManifestBytes);
            else
            {
                Uri source = ProductionSource();
                // The signature is fetched before the manifest body and limited to 16 KiB. Its URL
                // is the manifest URL with ".sig" appended.
                byte[] sb = FetchSmall(new Uri(source.AbsoluteUri + ".sig"), 16 * 1024, token);
                // The strict UTF-8 decoder throws on invalid bytes. Any decode or base64 failure
                // becomes a LauncherException, so a malformed signature stops the check before
                // anything else is read.
                try { sig = Convert.FromBase64String(new UTF8Encoding(false, true).GetString(sb).Trim()); }
                catch (Exception e) { throw new LauncherException("更新清单签名格式无效，禁止启动。", e); }
                // When the installed generation already holds exactly this signature, the local
                // manifest is returned and the manifest body is never downloaded.
                Manifest current = TryCurrentSignedVersion(sig, token, progress);
                if (current != null) return current;
                raw = FetchSmall(source, MaxManifestBytes, token);
            }
            return AcceptFetchedManifest(raw, sig, token, progress);
        }

        /// <summary>
        /// Returns null whenever the fast path does not apply, and the caller then does a full
        /// fetch. The state must show an active generation that is also the newest accepted release
        /// on the configured channel, with no transaction pending.
        /// </summary>
        private Manifest TryCurrentSignedVersion(byte[] signature, CancellationToken token, Action<UpdateProgress> progress)
        {
            token.ThrowIfCancellationRequested();
            if (IsTestMode || installOnly || signature == null || signature.Length == 0) return null;
            State state = ReadState();
            if (string.IsNullOrEmpty(state.activeGeneration) || state.highSequence <= 0
                || state.activeManifestHash != state.highManifestHash || state.channel != Config.channel
                || !string.IsNullOrEmpty(state.pendingTransactionId)) return null;
            string directory = Generation(state.activeGeneration);
            try
            {
                // Comparing raw signature bytes comes first because it is cheap. The manifest hash
                // and the real RSA check follow, so the remote signature has to verify over the
                // local bytes.
                byte[] sig = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.sig"), 8 * 1024);
                if (!sig.SequenceEqual(signature)) return null;
                byte[] raw = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.json"), MaxManifestBytes);
                if (HashBytes(raw) != state.activeManifestHash) return null;
                VerifySignature(raw, signature);
                // Read with ReadJson rather than ParseManifest, so only the fields tested below
                // are checked here. A base digest, when present, must equal the pinned bundled
                // digest.
                Manifest local = ReadJson<Manifest>(raw);
                if (local == null || local.schemaVersion != 1
                    || local.releaseSequence != state.highSequence
                    || local.channel != state.channel
                    || string.IsNullOrEmpty(local.version)
                    || (!string.IsNullOrEmpty(local.baseManifestSha256)
                        && local.baseManifestSha256 != Config.bundledManifestSha256))
                    return null;
                DateTimeOffset published, expires;
                // With the time check on, an expired local manifest throws a LauncherException.
                // The catch below turns that into null, which forces a full fetch.
                ManifestTimeWindow(local, true, out published, out expires);
                // Missing lists are normalised to empty arrays, as ParseManifest does.
                if (local.defaultFiles == null) local.defaultFiles = new ManifestFile[0];
                if (local.initialExtras == null) local.initialExtras = new ManifestFile[0];
                local.RawBytes = raw; local.Signature = signature; local.manifestSha256 = state.activeManifestHash;
                if (!HasGenerationOwnership(directory, local)) return null;
                // The launch component is matched case-insensitively. When it is missing or has
                // size zero, the fast path is refused.
                ManifestFile launchEntry = local.files == null ? null
                    : local.files.FirstOrDefault(f => f != null && string.Equals(f.path, Config.launchRelativePath, StringComparison.OrdinalIgnoreCase));
                if (launchEntry == null || launchEntry.size <= 0) return null;
                token.ThrowIfCancellationRequested();
                // Only the size and hash of the launch file are kept for later comparison.
                versionOnlyEntry = new ManifestFile { size = launchEntry.size, sha256 = launchEntry.sha256 };
                // Keeps only paths exactly two slashes deep that end in .json, such as
                // versions/X/X.json, mapped to their hashes. VerifySelectedProfile looks profiles
                // up here. Two paths differing only in case make ToDictionary throw
                // ArgumentException, which is caught below and yields null.
                versionOnlyProfiles = local.files
                    .Where(f => f.path.StartsWith("versions/", StringComparison.OrdinalIgnoreCase)
                        && f.path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        && f.path.Count(c => c == '/') == 2)
                    .ToDictionary(f => f.path, f => f.sha256, StringComparer.OrdinalIgnoreCase);
                // These cached values are what CurrentVersionBound compares later. The signature
                // is cloned so that later changes to the caller's array cannot alter the cached
                // copy.
                versionOnlyManifest = local; versionOnlySequence = local.releaseSequence;
                versionOnlyHash = local.manifestSha256; versionOnlyGeneration = state.activeGeneration;
                versionOnlyChannel = local.channel;
                versionOnlySignature = (byte[])signature.Clone(); versionOnlyExpires = expires;
                versionOnlyPublished = published;
                LastCheckedRemoteVersion = local.version;
                Report(progress, "version-current", "当前已安装版本 " + local.version,
                    1, 1);
                return local;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // Expected failures (missing or locked files, failed validation, parse or key
                // errors) fall back to a full fetch. Any other exception type still propagates.
                if (e is IOException || e is UnauthorizedAccessException || e is LauncherException
                    || e is InvalidOperationException || e is ArgumentException) return null;
                throw;
            }
        }

        /// <summary>
        /// Returns false when m is not the very object cached by TryCurrentSignedVersion, so a
        /// manifest obtained any other way is never treated as bound. When it is that object, every
        /// cached value must still agree with the current state and clock. A mismatch throws rather
        /// than returning false, because it means something changed after the check. Publication
        /// keeps the 5-minute future tolerance and expiry is re-tested against the current time.
        /// </summary>
        private bool CurrentVersionBound(Manifest m, State state, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (versionOnlyManifest == null || !ReferenceEquals(m, versionOnlyManifest)) return false;
            if (m.releaseSequence != versionOnlySequence || m.manifestSha256 != versionOnlyHash
                || m.channel != versionOnlyChannel || state.activeGeneration != versionOnlyGeneration
                || state.activeManifestHash != versionOnlyHash || state.highManifestHash != versionOnlyHash
                || state.highSequence != versionOnlySequence || state.channel != versionOnlyChannel
                || !string.IsNullOrEmpty(state.pendingTransactionId)
                || versionOnlyPublished > DateTimeOffset.UtcNow.AddMinutes(5)
                || versionOnlyExpires <= DateTimeOffset.UtcNow)
                throw new LauncherException("已安装版本状态刚刚改变或签名已过期，请重新检查更新。");
            // Repeats the disk checks: generation ownership, the stored signature bytes and a
            // fresh hash of the stored manifest file.
            string directory = Generation(state.activeGeneration);
            if (!HasGenerationOwnership(directory, m)
                || !versionOnlySignature.SequenceEqual(ReadBoundedFile(Path.Combine(directory, ".ln-manifest.sig"), 8 * 1024))
                || HashFile(Path.Combine(directory, ".ln-manifest.json"), token, null) != versionOnlyHash)
                throw new LauncherException("本地发布清单或活动代归属刚刚改变，请重新检查更新。");
            return true;
        }

        /// <summary>
        /// Walks the inheritsFrom chain starting at the configured profile. Each profile must be
        /// listed in the signed release, unchanged on disk and self-identified with the same id. It
        /// needs versionOnlyProfiles from TryCurrentSignedVersion. Example: A inherits B and B has
        /// no parent, so versions/A/A.json and then versions/B/B.json are checked and the loop
        /// stops.
        /// </summary>
        private void VerifySelectedProfile(string directory, CancellationToken token)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string id = Config.minecraftProfile;
            while (!string.IsNullOrEmpty(id))
            {
                token.ThrowIfCancellationRequested();
                // A repeated id means a cycle. The count test fails once a 17th id is added, so
                // chains hold at most 16 profiles. The pattern allows no slash and no leading dot,
                // which keeps the path two slashes deep like the dictionary keys.
                if (!seen.Add(id) || seen.Count > 16 || !Regex.IsMatch(id, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z"))
                    throw new LauncherException("选中版本的启动配置继承无效。");
                string relative = "versions/" + id + "/" + id + ".json";
                string expected;
                if (!versionOnlyProfiles.TryGetValue(relative, out expected))
                    throw new LauncherException("选中的启动配置不属于当前已签版本。");
                byte[] profileRaw = ReadBoundedFile(SafePath(directory, relative), MaxManifestBytes);
                if (HashBytes(profileRaw) != expected)
                    throw new LauncherException("选中的启动配置已改变，请恢复对应的版本文件。");
                var profile = ReadJson<ProfileIdentity>(profileRaw);
                if (profile == null || profile.id != id)
                    throw new LauncherException("选中版本的启动配置标识不符。");
                // An empty or missing inheritsFrom ends the walk.
                id = profile.inheritsFrom;
            }
        }

        /// <summary>
        /// Fills in activeManifestHash only when it is still empty and the high-water record
        /// already names this exact manifest, signature and generation. Otherwise it writes
        /// nothing. Setting it makes active and high hashes equal, which TryCurrentSignedVersion
        /// requires.
        /// </summary>
        private void RememberVerifiedGeneration(string dir, Manifest m, State state)
        {
            if (IsTestMode || installOnly || !string.IsNullOrEmpty(state.activeManifestHash)
                || state.highSequence != m.releaseSequence || state.highManifestHash != m.manifestSha256
                || state.channel != m.channel || !HasGenerationOwnership(dir, m))
                return;
            // Both the stored signature and a fresh hash of the stored manifest must match the
            // in-memory manifest before state is written.
            if (m.Signature == null || !File.Exists(Path.Combine(dir, ".ln-manifest.sig"))
                || !m.Signature.SequenceEqual(ReadBoundedFile(Path.Combine(dir, ".ln-manifest.sig"), 8 * 1024))
                || HashBytes(ReadBoundedFile(Path.Combine(dir, ".ln-manifest.json"), MaxManifestBytes)) != m.manifestSha256)
                return;
            state.activeManifestHash = m.manifestSha256; SaveState(state);
        }

        /// <summary>
        /// In production the signature is verified before parsing, so unsigned bytes never reach
        /// the JSON reader. In install-only mode, initial extras are allowed only for the pinned
        /// bundle bytes.
        /// </summary>
        private Manifest AcceptFetchedManifest(byte[] raw, byte[] sig, CancellationToken token, Action<UpdateProgress> progress)
        {
            ClearCheckSelection();
            token.ThrowIfCancellationRequested();
            if (!IsTestMode) VerifySignature(raw, sig);
            Manifest m = ParseManifest(raw, sig, true, installOnly && IsPinnedBundleBytes(raw));
            State state = ReadState();
            // Enforced only once a high-water record exists. ParseManifest already ties the
            // manifest to the configured channel, so this catches a configured channel that
            // differs from the recorded one.
            if (state.highSequence > 0 && !string.Equals(state.channel, m.channel, StringComparison.Ordinal))
                throw new LauncherException("通道与本地已核验记录不一致。");
            // The preinstalled case is tested before the rollback check because its remote
            // sequence is lower than the recorded one. The high-water state is left unchanged.
            Manifest preinstalled = TrySelectPinnedPreinstalledRelease(m, state, token);
            if (preinstalled != null)
            {
                token.ThrowIfCancellationRequested();
                preinstalledSelectionHash = preinstalled.manifestSha256; LastCheckedRemoteVersion = m.version;
                Report(progress, "check", "线上 " + m.version + " 签名已核验；采用已签名随包 " + preinstalled.version + "，未降级客户端", 1, 1);
                Log("Authenticated public " + m.version + "; admitted exact signed preinstalled " + preinstalled.version + " without changing the high-water state.");
                return preinstalled;
            }
            // Example: with recorded sequence 12, remote 11 throws; remote 12 with a different
            // hash throws; remote 12 with the same hash, or 13, is accepted and saved below.
            if (m.releaseSequence < state.highSequence) throw new LauncherException("检测到清单版本倒退，禁止启动；由管理员发布更高序号的回退包。");
            if (m.releaseSequence == state.highSequence && !string.Equals(m.manifestSha256, state.highManifestHash, StringComparison.Ordinal))
                throw new LauncherException("相同发布序号的清单内容发生改变，禁止启动。");
            token.ThrowIfCancellationRequested();
            // Only the high-water fields and the channel are written. activeManifestHash is not
            // touched here.
            state.highSequence = m.releaseSequence; state.highManifestHash = m.manifestSha256; state.channel = m.channel; SaveState(state);
            LastCheckedRemoteVersion = m.version;
            Report(progress, "check", "必需版本 " + m.version + " 已核验", 1, 1); Log("Manifest verified: " + m.version + " sequence=" + m.releaseSequence.ToString(CultureInfo.InvariantCulture));
            return m;
        }

        /// <summary>
        /// The sequence, hash, generation and time fields are not reset, but CurrentVersionBound
        /// returns false before reading them once versionOnlyManifest is null.
        /// </summary>
        private void ClearCheckSelection()
        {
            preinstalledSelectionHash = null;
            LastCheckedRemoteVersion = null;
            versionOnlyManifest = null; versionOnlySignature = null; versionOnlyEntry = null;
            versionOnlyProfiles = null;
        }

        /// <summary>
        /// Four fixed cases, each requiring production mode, the packaged source, channel and base
        /// digest, a specific remote manifest identity, and a specific recorded high-water state
        /// and active generation. When one matches, the local generation is re-verified and
        /// returned. A failure then throws instead of falling back, and no match returns null.
        /// </summary>
        private Manifest TrySelectPinnedPreinstalledRelease(Manifest remote, State state, CancellationToken token)
        {
            if (!IsTestMode && !installOnly && Config.manifestUrl == PackagedSource && Config.channel == "stable"
                && Config.bundledManifestSha256 == PackagedBaseHash
                && remote.channel == "stable" && remote.version == "r21" && remote.releaseSequence == 1706L
                && remote.manifestSha256 == "b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"
                && remote.baseManifestSha256 == PackagedBaseHash && state.channel == "stable"
                && state.highSequence == 1709L && state.highManifestHash == PackagedR24Hash
                && state.activeGeneration == PackagedR24Generation)
            {
                token.ThrowIfCancellationRequested();
                string directory = Generation(PackagedR24Generation);
                // Order within each branch: digest of the local bytes, then the RSA signature,
                // then a parse with the time check, then identity fields and generation ownership.
                byte[] raw = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.json"), MaxManifestBytes);
                if (HashBytes(raw) != PackagedR24Hash) throw new LauncherException("随包 r24 清单与固定发布摘要不一致，请修复完整客户端。");
                byte[] sig = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.sig"), 8 * 1024);
                VerifySignature(raw, sig);
                // The time check is on, so an expired local manifest throws here.
                Manifest local = ParseManifest(raw, sig, true);
                if (local.version != "r24" || local.channel != "stable" || local.releaseSequence != 1709L
                    || local.manifestSha256 != PackagedR24Hash || local.baseManifestSha256 != PackagedBaseHash
                    || !HasGenerationOwnership(directory, local))
                    throw new LauncherException("随包 r24 发布归属无法确认，请修复完整客户端。");
                return local;
            }
            // Same shape as the branch above, with the r22 constants and a recorded sequence of
            // 1707.
            if (!IsTestMode && !installOnly && Config.manifestUrl == PackagedSource && Config.channel == "stable"
                && Config.bundledManifestSha256 == PackagedBaseHash
                && remote.channel == "stable" && remote.version == "r21" && remote.releaseSequence == 1706L
                && remote.manifestSha256 == "b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"
                && remote.baseManifestSha256 == PackagedBaseHash && state.channel == "stable"
                && state.highSequence == 1707L && state.highManifestHash == PackagedR22Hash
                && state.activeGeneration == PackagedR22Generation)
            {
                token.ThrowIfCancellationRequested();
                string directory = Generation(PackagedR22Generation);
                byte[] raw = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.json"), MaxManifestBytes);
                if (HashBytes(raw) != PackagedR22Hash) throw new LauncherException("随包 r22 清单与固定发布摘要不一致，请修复完整客户端。");
                byte[] sig = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.sig"), 8 * 1024);
                VerifySignature(raw, sig);
                Manifest local = ParseManifest(raw, sig, true);
                if (local.version != "r22" || local.channel != "stable" || local.releaseSequence != 1707L
                    || local.manifestSha256 != PackagedR22Hash || local.baseManifestSha256 != PackagedBaseHash
                    || !HasGenerationOwnership(directory, local))
                    throw new LauncherException("随包 r22 发布归属无法确认，请修复完整客户端。");
                return local;
            }
            // The recorded high hash here is the same fixed digest that the first two branches
            // expect of the remote manifest.
            if (!IsTestMode && !installOnly && Config.manifestUrl == PackagedSource && Config.channel == "stable"
                && Config.bundledManifestSha256 == PackagedBaseHash
                && remote.channel == "stable" && remote.releaseSequence == 1705L
                && remote.manifestSha256 == PackagedR21RemoteHash && remote.baseManifestSha256 == PackagedBaseHash
                && state.channel == "stable" && state.highSequence == 1706L
                && state.highManifestHash == "b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"
                && state.activeGeneration == PackagedR21Generation)
            {
                token.ThrowIfCancellationRequested();
                string directory = Generation(PackagedR21Generation);
                byte[] raw = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.json"), MaxManifestBytes);
                if (HashBytes(raw) != "b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979")
                    throw new LauncherException("随包 r21 清单与固定发布摘要不一致，请修复完整客户端。");
                byte[] sig = ReadBoundedFile(Path.Combine(directory, ".ln-manifest.sig"), 8 * 1024);
                VerifySignature(raw, sig);
                Manifest local = ParseManifest(raw, sig, true);
                if (local.version != "r21" || local.channel != "stable" || local.releaseSequence != 1706L
                    || local.manifestSha256 != "b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"
                    || local.baseManifestSha256 != PackagedBaseHash || !HasGenerationOwnership(directory, local))
                    throw new LauncherException("随包 r21 发布归属无法确认，请修复完整客户端。");
                return local;
            }
            // The last case is written as a negated guard. Any differing condition returns null,
            // the normal path.
            if (IsTestMode || installOnly || Config.manifestUrl != PackagedSource || Config.channel != "stable"
                || Config.bundledManifestSha256 != PackagedBaseHash || remote.channel != "stable" || remote.releaseSequence != 1703L
                || remote.manifestSha256 != PackagedRemoteHash || remote.baseManifestSha256 != PackagedBaseHash
                || state.channel != "stable" || state.highSequence != 1704L
                || state.highManifestHash != PackagedManifestHash || state.activeGeneration != PackagedGeneration)
                return null;
            token.ThrowIfCancellationRequested();
            string dir = Generation(PackagedGeneration);
            byte[] packagedRaw = ReadBoundedFile(Path.Combine(dir, ".ln-manifest.json"), MaxManifestBytes);
            if (HashBytes(packagedRaw) != PackagedManifestHash) throw new LauncherException("随包 r19 清单与固定发布摘要不一致，请重新安装完整包。");
            byte[] packagedSig = ReadBoundedFile(Path.Combine(dir, ".ln-manifest.sig"), 8 * 1024);
            VerifySignature(packagedRaw, packagedSig);
            Manifest packaged = ParseManifest(packagedRaw, packagedSig, true);
            if (packaged.version != "r19" || packaged.channel != "stable" || packaged.releaseSequence != 1704L
                || packaged.manifestSha256 != PackagedManifestHash || packaged.baseManifestSha256 != PackagedBaseHash
                || !HasGenerationOwnership(dir, packaged))
                throw new LauncherException("随包 r19 发布归属无法确认，请重新安装完整包。");
            return packaged;
        }

        /// <summary>
        /// Query and fragment are refused because the signature URL is built by appending ".sig" to
        /// the absolute URI, which would otherwise land inside them. The public key must be
        /// configured before any network fetch happens.
        /// </summary>
        private Uri ProductionSource()
        {
            if (string.IsNullOrWhiteSpace(Config.manifestUrl)) throw new LauncherException("更新服务尚未配置 HTTPS 发布地址，暂时无法检查更新或启动。");
            Uri source;
            if (!Uri.TryCreate(Config.manifestUrl, UriKind.Absolute, out source) || source.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(source.UserInfo) || !string.IsNullOrEmpty(source.Fragment) || !string.IsNullOrEmpty(source.Query)) throw new LauncherException("正式更新源必须是无账号、无参数的 HTTPS 清单地址。");
            if (string.IsNullOrWhiteSpace(Config.publicKeyXml)) throw new LauncherException("尚未配置获授权的发布签名公钥，禁止更新与启动。");
            return source;
        }

        /// <summary>
        /// RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 SHA-256 signature. Keys shorter
        /// than 2048 bits are rejected even when the signature verifies.
        /// </summary>
        private void VerifySignature(byte[] raw, byte[] sig)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // PersistKeyInCsp is cleared so the imported public key is not kept in a key
                    // container.
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(Config.publicKeyXml);
                    if (rsa.KeySize < 2048 || !rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), sig))
                        throw new LauncherException("更新清单签名验证失败，禁止启动。");
                }
            }
            catch (LauncherException) { throw; }
            catch (Exception e) { throw new LauncherException("无法验证更新清单签名，禁止启动。", e); }
        }

        /// <summary>
        /// Runs in order: parse, identity, time window, list normalisation, counts and limits,
        /// per-entry checks, protection lists, file/directory conflicts, the launch entry and base
        /// references. The raw bytes, signature and hash are attached only after all of these pass.
        /// </summary>
        private Manifest ParseManifest(byte[] raw, byte[] sig, bool checkTime,
            bool allowPinnedBundleExtras = false)
        {
            Manifest m;
            try { m = ReadJson<Manifest>(raw); } catch (Exception e) { throw new LauncherException("更新清单无法解析，禁止启动。", e); }
            if (m == null || m.schemaVersion != 1 || m.releaseSequence <= 0 || !string.Equals(m.channel, Config.channel, StringComparison.Ordinal)) throw new LauncherException("更新清单格式、通道或发布序号未知。");
            if (m.version == null || !Regex.IsMatch(m.version, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")) throw new LauncherException("版本标识无效。");
            DateTimeOffset published, expires; ManifestTimeWindow(m, checkTime, out published, out expires);
            if (m.defaultFiles == null) m.defaultFiles = new ManifestFile[0];
            if (m.initialExtras == null) m.initialExtras = new ManifestFile[0];
            // Initial extras need both the caller's permission and pinned bundle bytes. A signed
            // remote manifest alone cannot carry them.
            if (m.initialExtras.Length > 0 && (!allowPinnedBundleExtras || !IsPinnedBundleBytes(raw)))
                throw new LauncherException("远端清单不能包含基础包专用的首次个人文件。");
            // The 150000 limit counts all three lists together.
            if (m.files == null || m.files.Length == 0 || m.files.Length + m.defaultFiles.Length + m.initialExtras.Length > 150000)
                throw new LauncherException("更新清单文件数量无效。");
            if (m.announcement != null && m.announcement.Length > MaxTransactionOperations)
                throw new LauncherException("公告内容过长。");
            bool usesBase = !string.IsNullOrEmpty(m.baseManifestSha256);
            if (usesBase && (!HasBundledClient || !string.Equals(
                    m.baseManifestSha256, Config.bundledManifestSha256, StringComparison.Ordinal)))
                throw new LauncherException("更新依赖的完整基础包与本机固定版本不一致；请获取本启动器配套的完整基础包，不能替换基础信任摘要。");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            int chunkCount = 0;
            // All three lists go through one loop with one set, so a path repeated across lists is
            // caught as a duplicate.
            foreach (ManifestFile f in m.files.Concat(m.defaultFiles).Concat(m.initialExtras))
            {
                if (f == null) throw new LauncherException("清单存在空文件记录。");
                ValidateRelative(f.path);
                // A base reference must not carry a download URL or chunks. Every other entry
                // needs a valid relative URL.
                if (IsBaseReference(f)) {
                    ValidateRelative(f.basePath);
                    if (!usesBase || !string.IsNullOrEmpty(f.url) || f.chunks != null)
                        throw new LauncherException("基础包引用必须绑定固定基础摘要，且不能同时提供下载地址或分片：" + f.path);
                } else ValidateRelative(f.url);
                if (!seen.Add(f.path)) throw new LauncherException("清单存在重复文件（含大小写冲突）：" + f.path);
                if (f.size < 0 || f.size > MaxFileBytes || f.sha256 == null || !Regex.IsMatch(f.sha256, "^[a-f0-9]{64}$"))
                    throw new LauncherException("文件大小或 SHA-256 格式无效：" + f.path);
                // Written as a subtraction so the sum cannot overflow. Example with a limit of
                // 100: a total of 70 and a size of 40 gives 70 > 60, which throws.
                if (total > MaxInstallBytes - f.size) throw new LauncherException("更新总大小超过安全上限。");
                total += f.size;
                if (f.chunks != null)
                {
                    // Uses the same subtraction pattern for the running chunk count.
                    if (f.chunks.Length == 0 || f.chunks.Length > MaxChunksPerFile || chunkCount > MaxManifestChunks - f.chunks.Length)
                        throw new LauncherException("分片数量无效或超过安全上限：" + f.path);
                    chunkCount += f.chunks.Length;
                    long chunkTotal = 0;
                    foreach (ManifestChunk c in f.chunks)
                    {
                        if (c == null || c.size <= 0 || c.size > MaxChunkBytes ||
                            c.sha256 == null || !Regex.IsMatch(c.sha256, "^[a-f0-9]{64}$"))
                            throw new LauncherException("分片大小或 SHA-256 格式无效：" + f.path);
                        ValidateRelative(c.url);
                        // Example for a 10-byte file: chunks 4, 4, 2 sum to exactly 10. Chunks 4,
                        // 4, 4 throw at the third chunk because 8 > 6.
                        if (chunkTotal > f.size - c.size) throw new LauncherException("分片总长超过完整文件大小：" + f.path);
                        chunkTotal += c.size;
                    }
                    if (chunkTotal != f.size) throw new LauncherException("分片总长与完整文件大小不一致：" + f.path);
                }
            }
            // Managed files pass the stricter protection test. Defaults are only barred from
            // hard-protected paths. Initial extras must be on the configured exact list.
            foreach (ManifestFile f in m.files) if (IsProtected(f.path) || !IsManaged(f.path)) throw new LauncherException("清单试图覆盖白名单以外或玩家保留文件：" + f.path);
            foreach (ManifestFile f in m.defaultFiles) if (IsHardProtected(f.path) || !IsDefaultManaged(f.path)) throw new LauncherException("默认设置超出白名单或包含硬保护玩家数据：" + f.path);
            foreach (ManifestFile f in m.initialExtras) {
                if (IsBaseReference(f)) throw new LauncherException("基础包首次个人文件不能使用基础引用。");
                ValidateBundledInitialPath(f.path);
                if (!Config.bundledInitialPaths.Contains(f.path, StringComparer.OrdinalIgnoreCase))
                    throw new LauncherException("基础包首次个人文件不在本地精确名单：" + f.path);
            }
            // For each path, every parent prefix is looked up in the same case-insensitive set.
            // For "a/b/c", both "a/b" and "a" must not be file entries.
            foreach (string p in seen) { int slash = p.LastIndexOf('/'); while (slash >= 0) { if (seen.Contains(p.Substring(0, slash))) throw new LauncherException("清单存在文件与目录路径冲突。"); slash = p.LastIndexOf('/', slash - 1); } }
            // The launch component must be among the regular files, not only the defaults.
            if (string.IsNullOrEmpty(Config.launchRelativePath) || !m.files.Any(f => string.Equals(f.path, Config.launchRelativePath, StringComparison.OrdinalIgnoreCase))) throw new LauncherException("清单未将合法启动组件列入不可变受管文件。");
            if (usesBase) {
                // Base references are checked against the pinned base manifest, with files and
                // defaults compared separately.
                Manifest trusted = ReadPinnedBaseManifest();
                ValidateBaseReferences(m.files, trusted.files);
                ValidateBaseReferences(m.defaultFiles, trusted.defaultFiles);
            }
            // manifestSha256 is computed over the exact raw bytes, and that is the value stored in
            // and compared with State.
            m.RawBytes = raw; m.Signature = sig; m.manifestSha256 = HashBytes(raw); return m;
        }

        /// <summary>
        /// Both timestamps are parsed with the invariant culture and treated as UTC when they carry
        /// no offset. An explicit non-zero offset is rejected, and expiry must be after
        /// publication. With the time check on, publication may be up to 5 minutes ahead of the
        /// current time: 3 minutes ahead passes, 6 fails.
        /// </summary>
        private static void ManifestTimeWindow(Manifest m, bool checkTime,
            out DateTimeOffset published, out DateTimeOffset expires)
        {
            if (!DateTimeOffset.TryParse(m.publishedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out published) || !DateTimeOffset.TryParse(m.expiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expires) || published.Offset != TimeSpan.Zero || expires.Offset != TimeSpan.Zero || expires <= published)
                throw new LauncherException("更新清单有效期无效。");
            if (checkTime && (published > DateTimeOffset.UtcNow.AddMinutes(5) || expires <= DateTimeOffset.UtcNow))
                throw new LauncherException("更新清单尚未生效或已过期，禁止启动；请联系管理员续发。");
        }
        /// <summary>
        /// A non-empty basePath alone marks an entry as a base reference.
        /// </summary>
        private static bool IsBaseReference(ManifestFile file) { return file != null && !string.IsNullOrEmpty(file.basePath); }
    }
}

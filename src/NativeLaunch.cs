/*
 * Turns a game client's version JSON files under one root folder into a ready-to-run javaw.exe
 * process, checking each input on the way. It validates the player identity and the bundled Java
 * runtime, then follows the inheritsFrom chain to merge the profile. Libraries are chosen by OS,
 * architecture and feature rules and checked by size and SHA-1. Native archives are unpacked into
 * a fresh launch-<hex> session folder, and ${name} placeholders in the JVM and game arguments are
 * filled in. The result is quoted into one Windows command line. SafePath, RelativePath and
 * NoReparse guard every path, and any failure after the session folder exists deletes it through
 * TryCleanupSession.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix
{
    // Native Java 21 launch builder. It turns a verified third-party client
    // generation into an explicit argument list and never relies on a hand-written JAVA.exe command.
    public static class NativeLaunch
    {
        /// <summary>
        /// Caps both the byte length ReadText accepts for a JSON file and the serializer's
        /// MaxJsonLength, at 32 MiB.
        /// </summary>
        private const int MaxJsonBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Largest declared uncompressed size allowed for a single native archive entry: 128 MiB.
        /// </summary>
        private const long MaxNativeEntry = 128L * 1024 * 1024;
        /// <summary>
        /// Limit on the running total across every archive in one ExtractNatives call, not per
        /// archive: 1 GiB.
        /// </summary>
        private const long MaxNativeTotal = 1024L * 1024 * 1024;

        /// <summary>
        /// Returns only the StartInfo and drops the other plan fields, such as the session and
        /// natives directories.
        /// </summary>
        public static ProcessStartInfo Build(string generationRoot, string profileId,
            GameIdentity identity, string sessionRoot, int maxMemoryMiB,
            CancellationToken token, Action<UpdateProgress> progress)
        {
            return BuildPlan(generationRoot, profileId, identity, sessionRoot, maxMemoryMiB, token, progress).StartInfo;
        }
        /// <summary>
        /// Every option other than the memory size keeps its NativeLaunchOptions default, and those
        /// defaults must still pass the window size check in the full overload.
        /// </summary>
        public static NativeLaunchPlan BuildPlan(string generationRoot, string profileId,
            GameIdentity identity, string sessionRoot, int maxMemoryMiB,
            CancellationToken token, Action<UpdateProgress> progress)
        {
            return BuildPlan(generationRoot, profileId, identity, sessionRoot,
                new NativeLaunchOptions { MaxMemoryMiB = maxMemoryMiB }, token, progress);
        }
        /// <summary>
        /// Public callers always get full verification, because the flag passed on is false.
        /// </summary>
        public static NativeLaunchPlan BuildPlan(string generationRoot, string profileId,
            GameIdentity identity, string sessionRoot, NativeLaunchOptions options,
            CancellationToken token, Action<UpdateProgress> progress)
        {
            return BuildPlan(generationRoot, profileId, identity, sessionRoot, options, token, progress, false);
        }
        /// <summary>
        /// When currentSignedVersion is true, several checks are skipped: size and SHA-1 checks of
        /// libraries, the client JAR, the asset index and the logging config, plus the
        /// asset-object, mapped-resource and Forge artifact scans and the per-library progress
        /// reports. Path containment, reparse checks and the classpath existence check in
        /// ValidateJvmPaths still run.
        /// </summary>
        internal static NativeLaunchPlan BuildPlan(string generationRoot, string profileId,
            GameIdentity identity, string sessionRoot, NativeLaunchOptions options,
            CancellationToken token, Action<UpdateProgress> progress, bool currentSignedVersion)
        {
            // Checked before any disk access, so a cancelled token never creates a session folder.
            token.ThrowIfCancellationRequested();
            ValidateIdentity(identity);
            // The profile id becomes a path segment in versions/<id>, so it must pass the
            // identifier and relative-path rules first.
            Identifier(profileId);
            if (options == null) options = new NativeLaunchOptions();
            // Checked even when UseCustomResolution is false, because width and height are always
            // put into the replacements. For example, 1920x1080 passes, and a width of 600 or a
            // height of 5000 throws.
            if (options.Width < 640 || options.Width > 7680 || options.Height < 360 || options.Height > 4320)
                throw new NativeLaunchException("启动窗口尺寸超出允许范围。");
            // The trailing backslash is removed so the later child-path checks and TrimEnd
            // comparisons see one form of the root.
            string root = Path.GetFullPath(generationRoot).TrimEnd('\\');
            // Rejects the root if it, or any existing ancestor, is a reparse point, before
            // anything beneath it is trusted.
            NoReparse(root);
            if (!Directory.Exists(root)) throw new NativeLaunchException("隔离客户端目录不存在。");
            // versions/<profileId> is the game directory, the process working directory and the
            // home of the bundled Java runtime.
            string profile = SafePath(root, "versions/" + profileId);
            string javaRoot = SafePath(profile, "runtime/java21");
            string java = SafePath(javaRoot, "bin/javaw.exe");
            RequireFile(java, "内置 Java 启动程序");
            // The Platform returned here, taken from the executable's PE machine field, decides
            // library rules, native classifiers and ${arch}.
            Platform platform = ValidateJava(javaRoot, java);
            Profile resolved = ResolveProfile(root, profileId, token);
            // The profile's JavaMajor is the largest javaVersion.majorVersion found across the
            // inheritance chain, or 8 if none is given.
            int javaMajor = ReadJavaMajor(javaRoot);
            if (javaMajor < resolved.JavaMajor)
                throw new NativeLaunchException("内置 Java 版本低于该客户端要求，必须更新完整客户端。");
            // Throws for an x86 runtime. Otherwise the heap size comes from MemoryPolicy, given
            // the requested value and the physical memory.
            int heap = Memory(options.MaxMemoryMiB, platform);
            string libRoot = SafePath(root, "libraries");
            string assets = SafePath(root, "assets");
            if (!Directory.Exists(libRoot)) throw new NativeLaunchException("客户端 libraries 目录缺失。");
            if (!Directory.Exists(assets)) throw new NativeLaunchException("客户端 assets 目录缺失。");
            // Only has_custom_resolution can be true. Any rule that names a feature missing from
            // this map never matches, as Rules treats an unknown key as a mismatch.
            Dictionary<string, bool> features = new Dictionary<string, bool>(StringComparer.Ordinal) {
                { "has_custom_resolution", options.UseCustomResolution }, { "is_demo_user", false },
                { "has_quick_plays_support", false }, { "is_quick_play_singleplayer", false },
                { "is_quick_play_multiplayer", false }, { "is_quick_play_realms", false }
            };
            // classPath keeps the order libraries were resolved in, and classKeys drops repeats,
            // ignoring case.
            List<string> classPath = new List<string>();
            HashSet<string> classKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // natives collects the archives to unpack later. nativeArchiveKeys keeps an archive
            // from being listed twice when it arrives through both the classifier and the legacy
            // natives map.
            List<NativeArchive> natives = new List<NativeArchive>();
            HashSet<string> nativeArchiveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long libraryCount = 0;
            foreach (Dictionary<string, object> library in resolved.Libraries)
            {
                token.ThrowIfCancellationRequested();
                // A library whose rules evaluate to disallow is skipped entirely and does not
                // advance the progress count.
                if (!Rules(Get(library, "rules"), platform, features)) continue;
                string name = Text(library, "name");
                string[] coordinates = MavenParts(name);
                // With name "org.lwjgl:lwjgl:3.3.1:natives-windows", coordinates[3] is
                // "natives-windows". A three-part name gives an empty classifier.
                string classifier = coordinates.Length > 3 ? coordinates[3].Split('@')[0] : "";
                // A natives-* classifier for another OS or architecture is skipped. An unknown
                // natives-windows-* suffix throws inside NativeClassifierMatches.
                if (classifier.StartsWith("natives-", StringComparison.Ordinal) && !NativeClassifierMatches(classifier, platform)) continue;
                Dictionary<string, object> downloads = Dict(Get(library, "downloads"), false);
                Dictionary<string, object> artifact = downloads == null ? null : Dict(Get(downloads, "artifact"), false);
                // The main artifact is used when download metadata exists, or when there is no
                // legacy natives map. A library with neither still goes on the classpath at its
                // Maven-derived path, while a natives-only library adds no main JAR.
                if (artifact != null || Get(library, "natives") == null)
                {
                    string path = ArtifactPath(libRoot, artifact, name, null);
                    // With null metadata, VerifyArtifact only requires that the file exists and is
                    // not empty.
                    if (!currentSignedVersion) VerifyArtifact(path, artifact, "库 " + name, token);
                    // A natives-* classifier JAR is both put on the classpath and queued for
                    // extraction, with META-INF/ and its own excludes skipped.
                    if (classKeys.Add(path)) classPath.Add(path);
                    if (classifier.StartsWith("natives-", StringComparison.Ordinal) && nativeArchiveKeys.Add(path))
                        natives.Add(new NativeArchive { Path = path, Excludes = Excludes(library) });
                }
                // Legacy style: the natives map names the classifier per OS, and only the windows
                // key is read.
                Dictionary<string, object> nativeSelectors = Dict(Get(library, "natives"), false);
                if (nativeSelectors != null && Get(nativeSelectors, "windows") != null)
                {
                    // For example, "natives-windows-${arch}" becomes "natives-windows-64" on x64
                    // or arm64, and "natives-windows-32" on x86.
                    string nativeName = Convert.ToString(Get(nativeSelectors, "windows"), CultureInfo.InvariantCulture)
                        .Replace("${arch}", platform.Bits);
                    Dictionary<string, object> classifiers = downloads == null ? null : Dict(Get(downloads, "classifiers"), false);
                    Dictionary<string, object> nativeMeta = classifiers == null ? null : Dict(Get(classifiers, nativeName), false);
                    // Throws instead of guessing a file name when the classifier has no download
                    // entry.
                    if (nativeMeta == null) throw new NativeLaunchException("缺少本平台 native 分类信息：" + name);
                    string nativePath = ArtifactPath(libRoot, nativeMeta, name, nativeName);
                    if (!currentSignedVersion) VerifyArtifact(nativePath, nativeMeta, "native 库 " + name, token);
                    // Archives from the legacy natives map are only extracted and never added to
                    // the classpath.
                    if (nativeArchiveKeys.Add(nativePath)) natives.Add(new NativeArchive { Path = nativePath, Excludes = Excludes(library) });
                }
                // Total counts every library, including skipped ones, so Completed can end below
                // Total.
                if (!currentSignedVersion) Report(progress, "native-libraries", "核对 Java/Forge 库", ++libraryCount, resolved.Libraries.Count);
            }
            // ClientOwner is the version id whose JSON carried downloads.client, a later jar
            // field, or the selected id as a fallback.
            string clientLib = SafePath(root, "versions/" + resolved.ClientOwner + "/" + resolved.ClientOwner + ".jar");
            // resolved.Client is null when no node had downloads.client, and then only presence is
            // checked.
            if (!currentSignedVersion) VerifyArtifact(clientLib, resolved.Client, "Minecraft 客户端 JAR", token);
            // The client JAR is always last on the classpath, unless the same path already came in
            // as a library.
            if (classKeys.Add(clientLib)) classPath.Add(clientLib);
            // Requires dot-separated Java identifier characters and no whitespace, so the main
            // class stays a single plain token.
            if (string.IsNullOrEmpty(resolved.MainClass) || !Regex.IsMatch(
                resolved.MainClass, @"\A[A-Za-z_$][A-Za-z0-9_$.]*\z"))
                throw new NativeLaunchException("客户端 mainClass 未知或无效。");
            // The assetIndex.id value is preferred over the plain assets string. If both are
            // missing, the null fails in Identifier.
            string assetIndexName = resolved.AssetIndex != null ? Text(resolved.AssetIndex, "id") : resolved.Assets;
            Identifier(assetIndexName);
            string indexPath = SafePath(assets, "indexes/" + assetIndexName + ".json");
            if (!currentSignedVersion) VerifyArtifact(indexPath, resolved.AssetIndex, "资源索引", token);
            // The index is read even when verification is skipped, because its virtual,
            // map_to_resources and objects entries drive the steps below.
            Dictionary<string, object> assetIndex = ReadObject(indexPath);
            if (!currentSignedVersion) ValidateAssetObjects(assets, assetIndex, token, progress);
            // The session root gets the same reparse check as the client root before anything is
            // created in it.
            string baseSessions = Path.GetFullPath(sessionRoot).TrimEnd('\\');
            NoReparse(baseSessions);
            Directory.CreateDirectory(baseSessions);
            // From here on, every failure lands in the catch below, which deletes this folder.
            string sessionDir = NewSession(baseSessions);
            string nativesDir = SafePath(sessionDir, "natives");
            try
            {
            Directory.CreateDirectory(nativesDir);
            // Natives must be on disk before the arguments are built, since every native work path
            // is pinned to nativesDir.
            ExtractNatives(natives, nativesDir, token, progress);
            string gameAssets = assets;
            // For a virtual index, game_assets points at a per-session copy laid out by logical
            // name instead of the shared objects store.
            if (Boolean(assetIndex, "virtual")) gameAssets = PrepareVirtualAssets(assets, assetIndex, sessionDir, token);
            if (!currentSignedVersion && Boolean(assetIndex, "map_to_resources")) ValidateMappedResources(assets, assetIndex, profile, token);

            // Keys match placeholder names exactly, case included, and Replace throws on any
            // placeholder not listed here.
            Dictionary<string, string> replacements = new Dictionary<string, string>(StringComparer.Ordinal);
            replacements.Add("auth_player_name", identity.Name);
            replacements.Add("auth_uuid", identity.Uuid);
            replacements.Add("auth_access_token", identity.AccessToken);
            replacements.Add("user_type", identity.UserType);
            // User properties are always an empty JSON object.
            replacements.Add("user_properties", "{}");
            // For an offline identity this gives "token:0:<uuid>", because ValidateIdentity forces
            // the offline token to be "0".
            replacements.Add("auth_session", "token:" + identity.AccessToken + ":" + identity.Uuid);
            replacements.Add("auth_xuid", identity.Xuid ?? "");
            replacements.Add("clientid", identity.ClientId ?? "");
            replacements.Add("client_id", identity.ClientId ?? "");
            replacements.Add("version_name", profileId);
            replacements.Add("profile_name", profileId);
            replacements.Add("version_type", resolved.Type ?? "release");
            replacements.Add("game_directory", profile);
            replacements.Add("assets_root", assets);
            replacements.Add("assets_index_name", assetIndexName);
            replacements.Add("game_assets", gameAssets);
            replacements.Add("natives_directory", nativesDir);
            replacements.Add("library_directory", libRoot);
            // Entries are joined with ';', the Windows path-list separator, which ValidateJvmPaths
            // splits on again later.
            replacements.Add("classpath", string.Join(";", classPath));
            replacements.Add("classpath_separator", ";");
            replacements.Add("launcher_name", "TelraRix");
            replacements.Add("launcher_version", "3.0.0-candidate");
            replacements.Add("resolution_width", options.Width.ToString(CultureInfo.InvariantCulture));
            replacements.Add("resolution_height", options.Height.ToString(CultureInfo.InvariantCulture));

            List<string> jvm = ExpandArguments(resolved.Jvm, platform, features, replacements);
            // The modern arguments.game list wins. minecraftArguments is used only when no node in
            // the chain supplied game arguments.
            List<string> game = resolved.Game.Count > 0 ? ExpandArguments(resolved.Game, platform, features, replacements)
                : ExpandLegacy(resolved.LegacyArguments, replacements);
            if (game.Count == 0) throw new NativeLaunchException("缺少客户端游戏参数。");
            // An empty JVM list, as with legacy profiles, gets a minimal library path and
            // classpath.
            if (jvm.Count == 0)
            {
                jvm.Add("-Djava.library.path=" + nativesDir);
                jvm.Add("-cp");
                jvm.Add(string.Join(";", classPath));
            }
            // Profiles that give JVM arguments but no classpath flag still get the computed
            // classpath appended.
            if (!jvm.Contains("-cp") && !jvm.Contains("-classpath") && !jvm.Contains("--class-path"))
            {
                jvm.Add("-cp"); jvm.Add(string.Join(";", classPath));
            }
            // Each of these four system properties is added if missing. If present, it must
            // resolve to nativesDir, ignoring case and a trailing backslash, or the launch is
            // refused. Native libraries and their temporary copies therefore stay in this
            // session's folder.
            foreach (string name in new[] { "java.library.path", "jna.tmpdir", "org.lwjgl.system.SharedLibraryExtractPath", "io.netty.native.workdir" })
            {
                string prefix = "-D" + name + "=";
                string[] values = jvm.Where(a => a.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
                if (values.Length == 0) jvm.Add(prefix + nativesDir);
                else foreach (string value in values)
                {
                    string path = Path.GetFullPath(value.Substring(prefix.Length));
                    if (!string.Equals(path.TrimEnd('\\'), nativesDir, StringComparison.OrdinalIgnoreCase))
                        throw new NativeLaunchException("native/JNA 工作路径必须指向本次独立启动目录。");
                }
            }
            // Only for the Forge bootstrap launcher with --launchTarget forgeclient: makes sure
            // the client JAR's file name is in -DignoreList. It is appended to an existing list if
            // absent, or a default list is added.
            if (resolved.MainClass == "cpw.mods.bootstraplauncher.BootstrapLauncher" && ArgumentValue(game, "--launchTarget") == "forgeclient")
            {
                int ignoreListIndex = jvm.FindIndex(a => a.StartsWith("-DignoreList=", StringComparison.Ordinal));
                string clientJarName = Path.GetFileName(clientLib);
                if (ignoreListIndex >= 0)
                {
                    string ignores = jvm[ignoreListIndex].Substring("-DignoreList=".Length);
                    if (!ignores.Split(',').Contains(clientJarName, StringComparer.Ordinal))
                        jvm[ignoreListIndex] = jvm[ignoreListIndex] + "," + clientJarName;
                }
                else jvm.Add("-DignoreList=bootstraplauncher,securejarhandler,asm,JarJarFileSystems," + clientJarName);
            }
            // Runs after the fallback classpath is added, so every -cp or module-path entry is
            // checked: it must be rooted, lie under the client root, have no reparse points, and
            // exist with nonzero length.
            ValidateJvmPaths(jvm, root);
            if (!currentSignedVersion) ValidateForgeInputs(resolved.MainClass, game, libRoot);
            // Preserve every driver-authored argument exactly; only strip ordinary
            // client memory options, because this builder owns a regulated heap.
            jvm = jvm.Where(a => !Regex.IsMatch(a, @"\A-Xm[sx]", RegexOptions.IgnoreCase)).ToList();
            // The three Insert(0) calls run in reverse, so the final order is -Dfile.encoding,
            // -Xms1024M, then -Xmx<heap>M, ahead of all profile arguments.
            jvm.Insert(0, "-Xmx" + heap.ToString(CultureInfo.InvariantCulture) + "M");
            jvm.Insert(0, "-Xms1024M");
            jvm.Insert(0, "-Dfile.encoding=UTF-8");
            // The logging argument is appended after the memory options, still before the main
            // class.
            AddLogging(resolved.Logging, assets, replacements, jvm, token, currentSignedVersion);

            // Final order: JVM options, main class, game arguments. Each element is quoted
            // separately by QuoteArgument.
            List<string> allArguments = new List<string>(jvm);
            allArguments.Add(resolved.MainClass);
            allArguments.AddRange(game);
            string arguments = string.Join(" ", allArguments.Select(QuoteArgument));
            // Windows caps a process command line at 32767 characters, and this limit leaves room
            // for the executable path.
            if (arguments.Length >= 32000) throw new NativeLaunchException("Java 参数路径过长，请将启动器解压到较短目录，例如 D:\\LN。");
            token.ThrowIfCancellationRequested();
            ProcessStartInfo startInfo = new ProcessStartInfo(java, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = profile;
            // The JVM reads these variables to add options or a classpath on its own, so they are
            // removed from the inherited environment and only the built list applies.
            foreach (string envName in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS", "CLASSPATH" })
                startInfo.EnvironmentVariables.Remove(envName);

            // The summary leaves out the access token, the UUID and the player name, so it can be
            // logged.
            string summary = "Direct Java launch prepared: profile=" + profileId + "; mainClass=" + resolved.MainClass + "; classpath="
                + classPath.Count.ToString(CultureInfo.InvariantCulture) + "; nativeArchives=" + natives.Count.ToString(CultureInfo.InvariantCulture)
                + "; heapMiB=" + heap.ToString(CultureInfo.InvariantCulture) + "; mode=" + (identity.IsOnline ? "verified-msa" : "offline")
                + "; tokens=redacted";
            Report(progress, "native-ready", "独立 Java/Forge 启动参数已准备，身份信息已脱敏", 1, 1);
            return new NativeLaunchPlan {
                StartInfo = startInfo, MainClass = resolved.MainClass, ClassPath = classPath.ToArray(),
                NativeArchiveCount = natives.Count, NativesDirectory = nativesDir, SessionDirectory = sessionDir,
                RedactedSummary = summary, HeapMiB = heap };
            }
            catch { TryCleanupSession(baseSessions, sessionDir); throw; }
        }

        /// <summary>
        /// Names must be 3 to 16 letters, digits or underscores, and the UUID must be 32 hex digits
        /// without dashes. An offline identity must match GameIdentity.CreateOffline for that name,
        /// with token "0" and type legacy. An online identity needs a non-empty token other than
        /// "0", at most 16384 characters, and type msa.
        /// </summary>
        private static void ValidateIdentity(GameIdentity identity)
        {
            if (identity == null || identity.Name == null || !Regex.IsMatch(identity.Name, @"\A[A-Za-z0-9_]{3,16}\z")
                || identity.Uuid == null || !Regex.IsMatch(identity.Uuid, @"\A[a-fA-F0-9]{32}\z"))
                throw new NativeLaunchException("游戏身份信息不完整或无效。");
            if (!identity.IsOnline)
            {
                GameIdentity expected = GameIdentity.CreateOffline(identity.Name);
                if (identity.Uuid != expected.Uuid || identity.AccessToken != "0" || identity.UserType != "legacy")
                    throw new NativeLaunchException("离线身份必须使用标准离线 UUID 与离线令牌，不能冒充正版身份。");
            }
            else if (string.IsNullOrEmpty(identity.AccessToken) || identity.AccessToken == "0"
                || identity.AccessToken.Length > 16384 || identity.UserType != "msa")
                throw new NativeLaunchException("缺少已验证的微软 Minecraft 登录票据。");
        }

        private static Profile ResolveProfile(string root, string selected, CancellationToken token)
        {
            List<Dictionary<string, object>> chain = new List<Dictionary<string, object>>();
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LoadChain(root, selected, chain, visited, token);
            Profile profile = new Profile();
            List<string> order = new List<string>();
            Dictionary<string, Dictionary<string, object>> byKey = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> node in chain)
            {
                string id = Text(node, "id"); Identifier(id);
                if (Get(node, "mainClass") != null) profile.MainClass = Text(node, "mainClass");
                if (Get(node, "type") != null) profile.Type = Text(node, "type");
                if (Get(node, "assets") != null) profile.Assets = Text(node, "assets");
                if (Get(node, "assetIndex") != null) profile.AssetIndex = Dict(Get(node, "assetIndex"), true);
                if (Get(node, "logging") != null) profile.Logging = Dict(Get(node, "logging"), true);
                Dictionary<string, object> java = Dict(Get(node, "javaVersion"), false);
                // Takes the maximum over the chain, so a child cannot lower the Java version its
                // parent requires.
                if (java != null) profile.JavaMajor = Math.Max(profile.JavaMajor, Int(java, "majorVersion", 8));
                Dictionary<string, object> downloads = Dict(Get(node, "downloads"), false);
                // Inside one node, a jar field is read after downloads.client and so overrides
                // ClientOwner. A later child node overrides both.
                if (downloads != null && Get(downloads, "client") != null) { profile.Client = Dict(Get(downloads, "client"), true); profile.ClientOwner = id; }
                if (Get(node, "jar") != null) { profile.ClientOwner = Text(node, "jar"); Identifier(profile.ClientOwner); }
                if (Get(node, "minecraftArguments") != null) profile.LegacyArguments = Text(node, "minecraftArguments");
                Dictionary<string, object> arguments = Dict(Get(node, "arguments"), false);
                if (arguments != null) { profile.Game.AddRange(Array(Get(arguments, "game"))); profile.Jvm.AddRange(Array(Get(arguments, "jvm"))); }
                foreach (object item in Array(Get(node, "libraries")))
                {
                    Dictionary<string, object> library = Dict(item, true);
                    string name = Text(library, "name");
                    string[] parts = MavenParts(name);
                    string key = parts[0] + ":" + parts[1] + ":" + (parts.Length > 3 ? parts[3] : "") + "@" + (name.IndexOf('@') >= 0 ? name.Substring(name.IndexOf('@') + 1) : "jar");
                    if (!byKey.ContainsKey(key)) order.Add(key);
                    byKey[key] = library;
                }
            }
            // Libraries come out in first-seen key order, each holding the last definition seen
            // for that key.
            foreach (string key in order) profile.Libraries.Add(byKey[key]);
            if (profile.ClientOwner == null) profile.ClientOwner = selected;
            return profile;
        }

        /// <summary>
        /// Recurses into the parent before adding the current node, so chain[0] is always the top
        /// ancestor. visited ignores case, so ids that differ only in case count as a cycle. Adding
        /// a 17th distinct id throws.
        /// </summary>
        private static void LoadChain(string root, string id, List<Dictionary<string, object>> chain,
            HashSet<string> visited, CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); Identifier(id);
            if (!visited.Add(id) || visited.Count > 16)
                throw new NativeLaunchException("客户端版本继承存在循环或层数过多。");
            string path = SafePath(root, "versions/" + id + "/" + id + ".json");
            Dictionary<string, object> node = ReadObject(path);
            // The id inside the JSON must equal the folder and file name exactly, case included.
            if (Text(node, "id") != id) throw new NativeLaunchException("版本 JSON 标识与文件路径不一致。");
            string parent = Text(node, "inheritsFrom");
            if (!string.IsNullOrEmpty(parent)) LoadChain(root, parent, chain, visited, token);
            chain.Add(node);
        }

        /// <summary>
        /// The listed runtime files must exist and not be empty. The PE check reads the "MZ" DOS
        /// signature (0x5A4D), the header offset at 0x3C and the "PE\0\0" signature (0x4550), then
        /// the machine field: 0x8664 is x64, 0xAA64 is arm64 and 0x14C is x86.
        /// </summary>
        private static Platform ValidateJava(string javaRoot, string java)
        {
            foreach (string required in new[] { "release", "bin/server/jvm.dll", "bin/jli.dll", "bin/java.dll", "lib/modules" })
                RequireFile(SafePath(javaRoot, required), "内置 Java 运行时文件");
            string arch;
            using (FileStream stream = new FileStream(java, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (stream.Length < 128 || reader.ReadUInt16() != 0x5A4D) throw new NativeLaunchException("内置 Java 程序不是 Windows PE 文件。");
                stream.Position = 0x3C;
                int peOffset = reader.ReadInt32();
                // The offset must leave 6 bytes for the 4-byte signature and the 2-byte machine
                // field.
                if (peOffset < 64 || peOffset > stream.Length - 6) throw new NativeLaunchException("Java PE 头无效。");
                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x4550) throw new NativeLaunchException("Java PE 标识无效。");
                ushort machine = reader.ReadUInt16();
                if (machine == 0x8664) arch = "x64";
                else if (machine == 0xAA64) arch = "arm64";
                else if (machine == 0x14C) arch = "x86";
                else throw new NativeLaunchException("内置 Java 的 Windows 架构不受支持。");
            }
            string release = ReadText(SafePath(javaRoot, "release"), 65536);
            Match osName = Regex.Match(release, "(?m)^OS_NAME=\"([^\"]+)\"");
            // A release file without OS_NAME is accepted. Only a value other than Windows is
            // rejected.
            if (osName.Success && osName.Groups[1].Value != "Windows")
                throw new NativeLaunchException("内置 Java 不是 Windows 运行时。");
            // Bits fills ${arch}, and RuleArch is the name the rule regex fallback matches
            // against. The OS version comes from the host, not from the Java runtime.
            return new Platform {
                Arch = arch, Bits = arch == "x86" ? "32" : "64",
                RuleArch = arch == "x64" ? "amd64" : arch == "arm64" ? "aarch64" : "x86",
                Version = Environment.OSVersion.Version.ToString() };
        }

        /// <summary>
        /// The regex takes "1.8.0_392" to 8 and "21.0.2" to 21. It needs a dot, quote, plus,
        /// underscore or dash after the digits, and the result must fall in 8..99.
        /// </summary>
        private static int ReadJavaMajor(string javaRoot)
        {
            string release = ReadText(SafePath(javaRoot, "release"), 65536);
            Match match = Regex.Match(release, "(?m)^JAVA_VERSION=\"(?:1\\.)?([0-9]+)(?:[.\"+_-])");
            int major;
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out major) || major < 8 || major > 99)
                throw new NativeLaunchException("无法确认内置 Java 版本。");
            return major;
        }

        private static int Memory(int requested, Platform platform)
        {
            if (platform.Arch == "x86") throw new NativeLaunchException("此整合包需要 64 位 Java，不能使用 32 位运行时。");
            try { return MemoryPolicy.Resolve(requested, MemoryPolicy.GetTotalPhysicalMiB()); }
            catch (InvalidOperationException exception) { throw new NativeLaunchException(exception.Message); }
        }

        /// <summary>
        /// A missing rules value allows the entry. Otherwise the default is disallow, and every
        /// matching rule sets the outcome to its own action, so the last match wins. For example,
        /// on Windows [allow, disallow os=osx] ends allowed, while [allow os=linux] or an empty
        /// array ends disallowed.
        /// </summary>
        private static bool Rules(object value, Platform platform, Dictionary<string, bool> features)
        {
            if (value == null) return true;
            bool allowed = false;
            foreach (object item in Array(value))
            {
                Dictionary<string, object> rule = Dict(item, true);
                string action = Text(rule, "action");
                if (action != "allow" && action != "disallow") throw new NativeLaunchException("版本规则包含未知 action。");
                bool matched = true;
                Dictionary<string, object> os = Dict(Get(rule, "os"), false);
                if (os != null)
                {
                    // The name must be exactly "windows". A non-string name, arch or version
                    // throws in Text.
                    string name = Text(os, "name"), arch = Text(os, "arch"), version = Text(os, "version");
                    if (name != null && name != "windows") matched = false;
                    if (arch != null && !ArchitectureMatches(platform, arch)) matched = false;
                    if (version != null && !Pattern(platform.Version, version)) matched = false;
                }
                Dictionary<string, object> expected = Dict(Get(rule, "features"), false);
                if (expected != null) foreach (KeyValuePair<string, object> feature in expected)
                {
                    bool current;
                    // A feature only matches when its JSON value is a bool and the same key exists
                    // in the features map with that value.
                    if (!(feature.Value is bool) || !features.TryGetValue(feature.Key, out current) || current != (bool)feature.Value) matched = false;
                }
                if (matched) allowed = action == "allow";
            }
            return allowed;
        }

        /// <summary>
        /// Patterns are unanchored, so "^10\\." matches an OS version of 10.0.19045.0. Patterns
        /// over 256 characters, bad syntax and the one-second match timeout all become a
        /// NativeLaunchException.
        /// </summary>
        private static bool Pattern(string actual, string expression)
        {
            if (expression.Length > 256) throw new NativeLaunchException("平台规则过长。");
            try { return Regex.IsMatch(actual, expression, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); }
            catch (Exception exception) { throw new NativeLaunchException("平台规则表达式无效。", exception); }
        }

        /// <summary>
        /// Known aliases are compared directly, so an expression of "x86" gives false on an x64
        /// platform.
        /// </summary>
        private static bool ArchitectureMatches(Platform platform, string expression)
        {
            if (expression == "x86" || expression == "i386" || expression == "i686") return platform.Arch == "x86";
            if (expression == "x86_64" || expression == "amd64" || expression == "x64") return platform.Arch == "x64";
            if (expression == "arm64" || expression == "aarch64") return platform.Arch == "arm64";
            // Let the regular expression handle other platform names without treating x64 as x86.
            return Pattern(platform.RuleArch, expression);
        }

        /// <summary>
        /// A plain natives-windows classifier counts only for x64. The others are told apart by
        /// their suffix, and an unknown suffix throws instead of being skipped.
        /// </summary>
        private static bool NativeClassifierMatches(string classifier, Platform p)
        {
            if (classifier == "natives-windows") return p.Arch == "x64";
            if (!classifier.StartsWith("natives-windows-", StringComparison.Ordinal)) return false;
            string suffix = classifier.Substring("natives-windows-".Length);
            if (suffix == "x86" || suffix == "32") return p.Arch == "x86";
            if (suffix == "arm64" || suffix == "aarch64") return p.Arch == "arm64";
            if (suffix == "64" || suffix == "x86_64" || suffix == "amd64") return p.Arch == "x64";
            throw new NativeLaunchException("无法确认 native 分类的处理器架构。");
        }

        private static string[] MavenParts(string name)
        {
            if (name == null) throw new NativeLaunchException("库缺少 Maven 坐标。");
            string coordinate = name.Split('@')[0]; string[] parts = coordinate.Split(':');
            if (parts.Length < 3 || parts.Length > 4 || parts.Any(p => p.Length == 0 || !Regex.IsMatch(p, @"\A[A-Za-z0-9_.+\-]+\z")))
                throw new NativeLaunchException("Maven 库坐标无效。");
            if (name.Contains("@") && !Regex.IsMatch(name.Substring(name.IndexOf('@') + 1), @"\A[A-Za-z0-9]+\z"))
                throw new NativeLaunchException("Maven 库扩展名无效。");
            return parts;
        }

        /// <summary>
        /// An explicit path in the download metadata wins. Otherwise the standard Maven layout is
        /// built: "org.ow2.asm:asm:9.5" becomes org/ow2/asm/asm/9.5/asm-9.5.jar, and with the
        /// classifier natives-windows it becomes asm-9.5-natives-windows.jar. Either way the path
        /// passes through SafePath under libRoot.
        /// </summary>
        private static string ArtifactPath(string libRoot, Dictionary<string, object> metadata, string name, string forcedClassifier)
        {
            string path = metadata == null ? null : Text(metadata, "path");
            if (string.IsNullOrEmpty(path))
            {
                string[] parts = MavenParts(name);
                string classifier = forcedClassifier ?? (parts.Length > 3 ? parts[3] : null);
                string extension = name.Contains("@") ? name.Substring(name.IndexOf('@') + 1) : "jar";
                path = parts[0].Replace('.', '/') + "/" + parts[1] + "/" + parts[2] + "/"
                    + parts[1] + "-" + parts[2] + (string.IsNullOrEmpty(classifier) ? "" : "-" + classifier) + "." + extension;
            }
            return SafePath(libRoot, path);
        }

        /// <summary>
        /// Presence and a nonzero length are always required. The size and SHA-1 checks run only
        /// for fields the metadata provides. The expected SHA-1 must be 40 hex digits and is
        /// compared after lowercasing, since Hash returns lowercase.
        /// </summary>
        private static void VerifyArtifact(string path, Dictionary<string, object> metadata, string label, CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); RequireFile(path, label);
            if (metadata == null) return;
            object size = Get(metadata, "size");
            if (size != null && Convert.ToInt64(size, CultureInfo.InvariantCulture) != new FileInfo(path).Length)
                throw new NativeLaunchException(label + " 长度与版本清单不符。");
            string sha1 = Text(metadata, "sha1");
            if (sha1 != null && (!Regex.IsMatch(sha1, @"\A[a-fA-F0-9]{40}\z") || Hash(path, true, token) != sha1.ToLowerInvariant()))
                throw new NativeLaunchException(label + " SHA-1 校验失败。");
        }

        /// <summary>
        /// META-INF/ is always excluded. Listed excludes must be strings that pass RelativePath
        /// once a trailing slash is removed, and ExtractNatives compares them as prefixes, ignoring
        /// case.
        /// </summary>
        private static string[] Excludes(Dictionary<string, object> library)
        {
            Dictionary<string, object> extract = Dict(Get(library, "extract"), false);
            List<string> values = new List<string> { "META-INF/" };
            if (extract != null) foreach (object item in Array(Get(extract, "exclude")))
            {
                string value = item as string; if (value == null) throw new NativeLaunchException("native exclude 格式无效。");
                RelativePath(value.TrimEnd('/')); values.Add(value);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Each entry is first copied to a .part-&lt;16 hex&gt; file, checked for its declared
        /// length, then hashed with SHA-256. installed maps relative names to hashes across all
        /// archives: a repeated name with the same hash is discarded, and a different hash throws
        /// instead of overwriting.
        /// </summary>
        private static void ExtractNatives(List<NativeArchive> archives, string target, CancellationToken token, Action<UpdateProgress> progress)
        {
            Dictionary<string, string> installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            long total = 0; int completedArchives = 0;
            foreach (NativeArchive archive in archives)
            {
                token.ThrowIfCancellationRequested();
                HashSet<string> entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (FileStream stream = new FileStream(archive.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // The entry count check comes before any entry is read.
                    if (zip.Entries.Count > 20000) throw new NativeLaunchException("native 归档条目数超过安全上限。");
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        // Directory entries end with '/'. They are still path-checked and tracked
                        // for duplicates before being skipped.
                        string name = entry.FullName, relative = name.TrimEnd('/');
                        RelativePath(relative);
                        // The high 16 bits hold the Unix file mode, where 0xA000 marks a symbolic
                        // link. Bit 0x400 in the low bits is the Windows reparse-point attribute.
                        int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                        if (mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new NativeLaunchException("native 归档包含链接/重解析点。");
                        // Duplicate names within one archive are refused, ignoring case.
                        if (!entries.Add(name)) throw new NativeLaunchException("native 归档存在重复条目。");
                        if (archive.Excludes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) || name.EndsWith("/", StringComparison.Ordinal)) continue;
                        // The check is written as total > Max - Length so the sum can never
                        // overflow.
                        if (entry.Length < 0 || entry.Length > MaxNativeEntry || total > MaxNativeTotal - entry.Length)
                            throw new NativeLaunchException("native 归档解压大小超过安全上限。");
                        total += entry.Length;
                        string destination = SafePath(target, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // The temporary file sits in the target root with a random name, so it
                        // cannot clash with a real entry name.
                        string part = SafePath(target, ".part-" + Guid.NewGuid().ToString("N").Substring(0, 16));
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536]; long copied = 0; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                // Stops as soon as the stream yields more bytes than the entry
                                // declared, rather than after writing them.
                                if (copied > entry.Length - read) throw new NativeLaunchException("native 解压长度异常。");
                                output.Write(buffer, 0, read); copied += read;
                            }
                            if (copied != entry.Length) throw new NativeLaunchException("native 解压不完整。");
                        }
                        string hash = Hash(part, false, token);
                        string existing;
                        if (installed.TryGetValue(relative, out existing))
                        {
                            if (existing != hash) throw new NativeLaunchException("native 文件名冲突，拒绝覆盖。");
                            File.Delete(part);
                        }
                        else { File.Move(part, destination); installed.Add(relative, hash); }
                        // A DLL stored in a subfolder, for example windows/x64/lwjgl.dll, is also
                        // copied to the target root as lwjgl.dll. java.library.path names that
                        // root folder. The same hash rule guards the flat name.
                        if (relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && relative.IndexOf('/') >= 0)
                        {
                            string flatName = Path.GetFileName(relative);
                            string flatDestination = SafePath(target, flatName);
                            if (installed.TryGetValue(flatName, out existing))
                            { if (existing != hash) throw new NativeLaunchException("native DLL 名称冲突。"); }
                            else { File.Copy(destination, flatDestination, false); installed.Add(flatName, hash); }
                        }
                    }
                }
                Report(progress, "native-extract", "准备平台 native 库", ++completedArchives, archives.Count);
            }
        }

        /// <summary>
        /// Plain strings are always kept. An object entry is kept only if its rules allow it, and
        /// its value may be one string or an array of strings.
        /// </summary>
        private static List<string> ExpandArguments(List<object> values, Platform platform, Dictionary<string, bool> features, Dictionary<string, string> replacements)
        {
            List<string> result = new List<string>();
            foreach (object item in values)
            {
                if (item is string) { result.Add(Replace((string)item, replacements)); continue; }
                Dictionary<string, object> value = Dict(item, true);
                if (!Rules(Get(value, "rules"), platform, features)) continue;
                object raw = Get(value, "value");
                if (raw is string) result.Add(Replace((string)raw, replacements));
                else foreach (object part in Array(raw))
                {
                    if (!(part is string)) throw new NativeLaunchException("条件参数不是文本。");
                    result.Add(Replace((string)part, replacements));
                }
            }
            return result;
        }

        /// <summary>
        /// Splits on whitespace outside double quotes and drops the quotes: `--title "A B"` gives
        /// "--title" and "A B". Placeholders are replaced after splitting, so a value containing
        /// spaces stays one argument. An unbalanced quote throws.
        /// </summary>
        private static List<string> ExpandLegacy(string legacy, Dictionary<string, string> replacements)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(legacy)) return result;
            bool quoted = false; StringBuilder builder = new StringBuilder();
            foreach (char c in legacy)
            {
                if (c == '"') quoted = !quoted;
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (builder.Length > 0) { result.Add(Replace(builder.ToString(), replacements)); builder.Clear(); }
                }
                else builder.Append(c);
            }
            if (quoted) throw new NativeLaunchException("旧版本参数引号不完整。");
            if (builder.Length > 0) result.Add(Replace(builder.ToString(), replacements));
            return result;
        }

        /// <summary>
        /// Rejects NUL, CR and LF and text over 128000 characters, and every ${name} must be in the
        /// map. Regex.Replace does not rescan inserted text, so a replacement value that contains
        /// "${", or an unterminated "${abc", is left behind and trips the final check.
        /// </summary>
        private static string Replace(string value, Dictionary<string, string> replacements)
        {
            if (value == null || value.Length > 128000 || value.Any(c => c == '\0' || c == '\r' || c == '\n'))
                throw new NativeLaunchException("启动参数文本无效。");
            string result = Regex.Replace(value, @"\$\{([^}]+)\}", m =>
            {
                string replacement;
                if (!replacements.TryGetValue(m.Groups[1].Value, out replacement))
                    throw new NativeLaunchException("启动参数包含未支持的占位符，不能猜测或忽略。");
                return replacement;
            });
            if (result.Contains("${") || result.IndexOf('\0') >= 0) throw new NativeLaunchException("启动参数占位符未完整解析。");
            return result;
        }

        /// <summary>
        /// Follows the Windows command-line parsing rules: every argument is wrapped in quotes,
        /// backslashes before a quote are doubled plus one, and trailing backslashes are doubled
        /// before the closing quote. For example, C:\dir\ becomes "C:\dir\\", a"b becomes "a\"b",
        /// and an empty string becomes "".
        /// </summary>
        public static string QuoteArgument(string value)
        {
            if (value == null || value.IndexOf('\0') >= 0) throw new NativeLaunchException("Java 参数无效。");
            StringBuilder builder = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '\"') { builder.Append('\\', slashes * 2 + 1); builder.Append('\"'); }
                else { builder.Append('\\', slashes); builder.Append(c); }
                slashes = 0;
            }
            builder.Append('\\', slashes * 2);
            return builder.Append('\"').ToString();
        }

        /// <summary>
        /// Handles both the separate-value form (-cp X, -p X) and the --module-path= and
        /// --class-path= forms. Each ';' entry must be an absolute path inside the client root,
        /// free of reparse points, and an existing non-empty file. A flag in last position with no
        /// value throws.
        /// </summary>
        private static void ValidateJvmPaths(List<string> arguments, string root)
        {
            for (int i = 0; i < arguments.Count; i++)
            {
                string path = null;
                if (arguments[i] == "-p" || arguments[i] == "--module-path" || arguments[i] == "-cp" || arguments[i] == "-classpath" || arguments[i] == "--class-path")
                {
                    if (++i >= arguments.Count) throw new NativeLaunchException("Java classpath/module-path 缺少值。");
                    path = arguments[i];
                }
                else if (arguments[i].StartsWith("--module-path=", StringComparison.Ordinal)) path = arguments[i].Substring("--module-path=".Length);
                else if (arguments[i].StartsWith("--class-path=", StringComparison.Ordinal)) path = arguments[i].Substring("--class-path=".Length);
                if (path == null) continue;
                foreach (string entry in path.Split(';'))
                {
                    string full = Path.GetFullPath(entry);
                    NoReparse(full);
                    if (!Path.IsPathRooted(entry) || !full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new NativeLaunchException("Java classpath/module-path 离开受管客户端。");
                    RequireFile(full, "Java classpath/module-path 库");
                }
            }
        }

        /// <summary>
        /// Runs only for the Forge bootstrap client launch. The four --fml values must all be
        /// present and make up eight Maven coordinates. For example, group net.minecraftforge with
        /// 1.20.1 and forge 47.2.0 requires
        /// libraries/net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-client.jar. Values
        /// outside MavenParts' character set throw.
        /// </summary>
        private static void ValidateForgeInputs(string mainClass, List<string> game, string libRoot)
        {
            if (mainClass != "cpw.mods.bootstraplauncher.BootstrapLauncher" || ArgumentValue(game, "--launchTarget") != "forgeclient") return;
            string version = ArgumentValue(game, "--fml.mcVersion");
            string forgeVersion = ArgumentValue(game, "--fml.forgeVersion");
            string mcpVersion = ArgumentValue(game, "--fml.mcpVersion");
            string forgeGroup = ArgumentValue(game, "--fml.forgeGroup");
            if (version == null || forgeVersion == null || mcpVersion == null || forgeGroup == null)
                throw new NativeLaunchException("Forge 客户端启动版本参数不完整。");
            string fullVersion = version + "-" + forgeVersion;
            foreach (string coordinate in new[] {
                "net.minecraft:client:" + version + "-" + mcpVersion + ":srg",
                "net.minecraft:client:" + version + "-" + mcpVersion + ":extra",
                forgeGroup + ":forge:" + fullVersion + ":client",
                forgeGroup + ":forge:" + fullVersion + ":universal",
                forgeGroup + ":fmlcore:" + fullVersion,
                forgeGroup + ":javafmllanguage:" + fullVersion,
                forgeGroup + ":lowcodelanguage:" + fullVersion,
                forgeGroup + ":mclanguage:" + fullVersion })
                RequireFile(ArtifactPath(libRoot, null, coordinate, null), "Forge 已安装运行产物");
        }

        /// <summary>
        /// Uses the first occurrence of the key. Returns null when the key is missing or is the
        /// last element.
        /// </summary>
        private static string ArgumentValue(List<string> args, string key)
        {
            int i = args.IndexOf(key);
            return i >= 0 && i + 1 < args.Count ? args[i + 1] : null;
        }

        /// <summary>
        /// Nothing happens unless logging.client exists, and then client.file is required. The
        /// config must sit under assets/log_configs/&lt;id&gt;, and only its ${path} placeholder
        /// resolves to that file. The map is copied so that path does not leak into the shared
        /// replacements.
        /// </summary>
        private static void AddLogging(Dictionary<string, object> logging, string assetsRoot, Dictionary<string, string> replacements, List<string> jvm, CancellationToken token, bool currentSignedVersion)
        {
            if (logging == null) return;
            Dictionary<string, object> client = Dict(Get(logging, "client"), false);
            if (client == null) return;
            Dictionary<string, object> file = Dict(Get(client, "file"), true);
            string id = Text(file, "id"); RelativePath(id);
            string path = SafePath(assetsRoot, "log_configs/" + id);
            if (!currentSignedVersion) VerifyArtifact(path, file, "日志配置", token);
            Dictionary<string, string> logReplacements = new Dictionary<string, string>(replacements, StringComparer.Ordinal);
            logReplacements["path"] = path;
            jvm.Add(Replace(Text(client, "argument"), logReplacements));
        }

        /// <summary>
        /// Each object must live at objects/&lt;first two hex digits&gt;/&lt;hash&gt; with a
        /// lowercase 40-digit hash. Only presence and the declared size are checked, not the file
        /// contents. Keys must be valid relative paths, since PrepareVirtualAssets uses them as
        /// file names.
        /// </summary>
        private static void ValidateAssetObjects(string assets, Dictionary<string, object> index, CancellationToken token, Action<UpdateProgress> progress)
        {
            Dictionary<string, object> objects = Dict(Get(index, "objects"), true);
            if (objects.Count > 500000) throw new NativeLaunchException("资源索引条目数超过安全上限。");
            long count = 0;
            foreach (KeyValuePair<string, object> pair in objects)
            {
                token.ThrowIfCancellationRequested(); RelativePath(pair.Key);
                Dictionary<string, object> meta = Dict(pair.Value, true);
                string hash = Text(meta, "hash");
                if (hash == null || !Regex.IsMatch(hash, @"\A[a-f0-9]{40}\z")) throw new NativeLaunchException("资源对象 hash 无效。");
                string path = SafePath(assets, "objects/" + hash.Substring(0, 2) + "/" + hash);
                RequireFile(path, "资源对象");
                if (Get(meta, "size") != null && Convert.ToInt64(Get(meta, "size"), CultureInfo.InvariantCulture) != new FileInfo(path).Length)
                    throw new NativeLaunchException("资源对象长度不符，客户端需要修复。");
                count++;
                // Reports every 100 objects and once more at the end, so large indexes do not
                // flood the callback.
                if (count % 100 == 0 || count == objects.Count) Report(progress, "native-assets", "核对资源对象", count, objects.Count);
            }
        }

        /// <summary>
        /// Copies each object from the hash store to virtual-assets/&lt;logical name&gt; inside the
        /// session, so the copies are deleted along with the session. Copy is called with overwrite
        /// off, so an existing target throws.
        /// </summary>
        private static string PrepareVirtualAssets(string assets, Dictionary<string, object> index, string session, CancellationToken token)
        {
            string virtualRoot = SafePath(session, "virtual-assets"); Directory.CreateDirectory(virtualRoot);
            foreach (KeyValuePair<string, object> pair in Dict(Get(index, "objects"), true))
            {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> meta = Dict(pair.Value, true);
                string hash = Text(meta, "hash");
                string source = SafePath(assets, "objects/" + hash.Substring(0, 2) + "/" + hash);
                string destination = SafePath(virtualRoot, pair.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(source, destination, false);
            }
            return virtualRoot;
        }

        /// <summary>
        /// For map_to_resources indexes, each logical name must already exist under the profile's
        /// resources folder with the declared size. Nothing is copied here.
        /// </summary>
        private static void ValidateMappedResources(string assets, Dictionary<string, object> index, string profile, CancellationToken token)
        {
            foreach (KeyValuePair<string, object> pair in Dict(Get(index, "objects"), true))
            {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> meta = Dict(pair.Value, true);
                string resource = SafePath(profile, "resources/" + pair.Key);
                RequireFile(resource, "旧版预映射资源");
                if (Get(meta, "size") != null && Convert.ToInt64(Get(meta, "size"), CultureInfo.InvariantCulture) != new FileInfo(resource).Length)
                    throw new NativeLaunchException("旧版资源映射不完整，请管理员重新冻结完整包。");
            }
        }

        /// <summary>
        /// Names have the form launch-&lt;16 lowercase hex&gt;, the exact pattern TryCleanupSession
        /// requires. It gives up after 20 names that are already taken.
        /// </summary>
        private static string NewSession(string root)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                string value = SafePath(root, "launch-" + Guid.NewGuid().ToString("N").Substring(0, 16));
                if (!File.Exists(value) && !Directory.Exists(value))
                { Directory.CreateDirectory(value); return value; }
            }
            throw new NativeLaunchException("无法分配本次独立启动目录。");
        }

        /// <summary>
        /// Deletes only a folder named launch-&lt;16 hex&gt; that sits directly in sessionRoot. The
        /// whole tree is scanned first, and the method returns false before deleting anything if a
        /// reparse point appears or the tree exceeds 100000 entries. Files are then deleted,
        /// followed by folders longest path first, so children go before parents. Any exception
        /// returns false, possibly after a partial delete.
        /// </summary>
        public static bool TryCleanupSession(string sessionRoot, string sessionDirectory)
        {
            try
            {
                string root = Path.GetFullPath(sessionRoot).TrimEnd('\\');
                string full = Path.GetFullPath(sessionDirectory).TrimEnd('\\');
                if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(Path.GetFileName(full), @"\Alaunch-[a-f0-9]{16}\z"))
                    return false;
                NoReparse(full);
                if (!Directory.Exists(full)) return true;
                List<string> directories = new List<string>();
                List<string> files = new List<string>();
                Stack<string> pending = new Stack<string>();
                pending.Push(full);
                while (pending.Count > 0)
                {
                    string current = pending.Pop();
                    NoReparse(current);
                    directories.Add(current);
                    foreach (string file in Directory.GetFiles(current))
                    {
                        NoReparse(file);
                        files.Add(file);
                    }
                    foreach (string child in Directory.GetDirectories(current))
                    {
                        NoReparse(child);
                        pending.Push(child);
                    }
                    if (directories.Count + files.Count > 100000)
                        return false;
                }
                foreach (string file in files) File.Delete(file);
                foreach (string directory in directories.OrderByDescending(p => p.Length))
                    Directory.Delete(directory, false);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The relative part uses '/' separators. The combined full path must stay under the
        /// parent, compared ignoring case, and be shorter than 248 characters, the classic Windows
        /// directory length limit. The result and its existing ancestors must not be reparse
        /// points.
        /// </summary>
        private static string SafePath(string parent, string relative)
        {
            RelativePath(relative);
            string parentFull = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(parentFull, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(parentFull, StringComparison.OrdinalIgnoreCase) || full.Length >= 248)
                throw new NativeLaunchException("客户端路径过长或越界，请使用短目录例如 D:\\LN。");
            NoReparse(full);
            return full;
        }

        /// <summary>
        /// Allows at most 225 characters, no rooted paths, and no backslash, colon, %, ?, # or NUL.
        /// Each '/' segment must not be empty, "." or "..", must not end in a dot or space, and
        /// must not be a device name before its first dot, so "con.txt" and "COM1" are refused.
        /// </summary>
        private static void RelativePath(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 225 || Path.IsPathRooted(value) ||
                value.IndexOfAny(new[] { '\\', ':', '%', '?', '#', '\0' }) >= 0)
                throw new NativeLaunchException("客户端或 native 归档包含不安全路径。");
            foreach (string part in value.Split('/'))
            {
                if (part == "" || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) || part.Any(char.IsControl) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    Regex.IsMatch(part.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])\z", RegexOptions.IgnoreCase))
                    throw new NativeLaunchException("客户端或 native 归档路径片段无效。");
            }
        }

        /// <summary>
        /// Ids start with a letter or digit, allow up to 127 more letters, digits, dots,
        /// underscores or hyphens, and must also pass RelativePath. So "1.20.1" passes while
        /// "1.20." and "a/b" fail.
        /// </summary>
        private static void Identifier(string value)
        {
            if (value == null || !Regex.IsMatch(value, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z"))
                throw new NativeLaunchException("客户端/资源版本标识无效。");
            RelativePath(value);
        }

        /// <summary>
        /// Walks from the full path up to the drive root, checking only the parts that already
        /// exist. The loop ends when GetDirectoryName returns null or the same path.
        /// </summary>
        private static void NoReparse(string value)
        {
            string full = Path.GetFullPath(value);
            while (!string.IsNullOrEmpty(full))
            {
                if ((File.Exists(full) || Directory.Exists(full)) &&
                    (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new NativeLaunchException("客户端路径包含链接/重解析点。");
                string parent = Path.GetDirectoryName(full.TrimEnd('\\'));
                if (full == parent) break;
                full = parent;
            }
        }

        /// <summary>
        /// An empty file counts as missing, just like an absent one.
        /// </summary>
        private static void RequireFile(string path, string label)
        {
            NoReparse(path);
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new NativeLaunchException(label + " 缺失；禁止猜测下载或启动损坏安装。");
        }

        /// <summary>
        /// Returns lowercase hex without separators: SHA-1 for manifest checks, SHA-256 for
        /// comparing extracted natives. The token is checked after each 64 KiB block.
        /// </summary>
        private static string Hash(string path, bool sha1, CancellationToken token)
        {
            using (HashAlgorithm algorithm = sha1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[65536]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested(); algorithm.TransformBlock(buffer, 0, count, null, 0);
                }
                algorithm.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(algorithm.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// The file size is checked before parsing, nesting is limited to 64 levels, and the top
        /// level must be a JSON object. Other parse errors are wrapped in NativeLaunchException.
        /// </summary>
        private static Dictionary<string, object> ReadObject(string path)
        {
            string text = ReadText(path, MaxJsonBytes);
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = MaxJsonBytes; serializer.RecursionLimit = 64;
                return Dict(serializer.DeserializeObject(text), true);
            }
            catch (NativeLaunchException) { throw; }
            catch (Exception exception) { throw new NativeLaunchException("客户端 JSON 无法解析。", exception); }
        }

        /// <summary>
        /// UTF-8 without a BOM on output, and invalid byte sequences throw rather than being
        /// replaced. ReadText also strips a leading BOM character.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static string ReadText(string path, int max)
        {
            NoReparse(path);
            if (!File.Exists(path) || new FileInfo(path).Length > max) throw new NativeLaunchException("客户端元数据缺失或超过安全大小。");
            return File.ReadAllText(path, Utf8).TrimStart('\uFEFF');
        }
        /// <summary>
        /// A missing value returns null only when required is false. A value of the wrong type
        /// always throws.
        /// </summary>
        private static Dictionary<string, object> Dict(object value, bool required)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null && (required || value != null)) throw new NativeLaunchException("客户端 JSON 对象结构无效。");
            return result;
        }
        /// <summary>
        /// JavaScriptSerializer gives JSON arrays as object[]. A missing value acts as an empty
        /// array, and any other type throws.
        /// </summary>
        private static IEnumerable<object> Array(object value)
        {
            if (value == null) return new object[0];
            object[] result = value as object[];
            if (result == null) throw new NativeLaunchException("客户端 JSON 数组结构无效。");
            return result;
        }
        private static object Get(Dictionary<string, object> value, string key)
        {
            object result;
            return value != null && value.TryGetValue(key, out result) ? result : null;
        }
        /// <summary>
        /// Returns null for a missing key and throws for a present value that is not a string.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string key)
        {
            object raw = Get(value, key);
            if (raw == null) return null;
            if (!(raw is string)) throw new NativeLaunchException("客户端 JSON 文本字段无效。");
            return (string)raw;
        }
        private static int Int(Dictionary<string, object> value, string key, int fallback)
        {
            object raw = Get(value, key);
            return raw == null ? fallback : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Only a real JSON true counts. Strings or numbers read as false.
        /// </summary>
        private static bool Boolean(Dictionary<string, object> value, string key)
        { object raw = Get(value, key); return raw is bool && (bool)raw; }
        /// <summary>
        /// A null callback is allowed and skips reporting.
        /// </summary>
        private static void Report(Action<UpdateProgress> progress, string phase, string message, long completed, long total)
        {
            if (progress != null) progress(new UpdateProgress { Phase = phase, Message = message, Completed = completed, Total = total });
        }
        /// <summary>
        /// Holds the merged view of the inheritance chain that ResolveProfile builds.
        /// </summary>
        private sealed class Profile
        {
            public string MainClass, Type, Assets, ClientOwner, LegacyArguments;
            public Dictionary<string, object> AssetIndex, Logging, Client;
            /// <summary>
            /// Starts at 8 so a chain without javaVersion still sets a minimum Java version.
            /// </summary>
            public int JavaMajor = 8;
            /// <summary>
            /// Raw argument entries, either strings or rule objects, joined parent first and
            /// expanded later by ExpandArguments.
            /// </summary>
            public readonly List<object> Game = new List<object>(), Jvm = new List<object>();
            public readonly List<Dictionary<string, object>> Libraries = new List<Dictionary<string, object>>();
        }
        private sealed class NativeArchive { public string Path; public string[] Excludes; }
        /// <summary>
        /// Arch is x86, x64 or arm64. RuleArch is its rule-name form, and Bits is 32 or 64.
        /// </summary>
        private sealed class Platform { public string Arch, RuleArch, Version, Bits; }
        /// <summary>
        /// Field order and sizes match the Win32 MEMORYSTATUSEX structure. The Length field must
        /// hold the structure size before GlobalMemoryStatusEx is called.
        /// </summary>
        private struct MemoryStatus
        {
            public uint Length;
            public uint Load;
            public ulong TotalPhysical;
            public ulong AvailablePhysical;
            public ulong TotalPageFile;
            public ulong AvailablePageFile;
            public ulong TotalVirtual;
            public ulong AvailableVirtual;
            public ulong AvailableExtended;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);
    }
}

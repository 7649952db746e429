/*
 * Validates launcher.json once, at construction, then derives the data, generations, downloads and
 * state paths that the other members share. Check, InspectBundledClient and
 * InitializeBundledClient all take a lease first. When a bundled client is configured and
 * state.json does not exist yet, they refuse to continue if state.previous.json is present, and
 * they accept the bundled manifest only if its bytes match a pinned set. Registering that bundle
 * means saving a fresh State whose active generation is the bundled one. Once state exists, they
 * read the active generation's stored manifest and verify its authority instead. The readable
 * properties report install status, and ActiveVersion never throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Media.Animation;
using System.Xml;
namespace TelraRix
{
public sealed partial class LauncherEngine {
    /// <summary>
    /// Size and count ceilings. MaxManifestBytes (32 × 1024 × 1024 = 33,554,432 bytes) also caps
    /// the JSON serializer, the pinned bundle read and the stored manifest that ActiveVersion
    /// opens.
    /// </summary>
    const int MaxManifestBytes = 32 * 1024 * 1024;
    /// <summary>
    /// The limits nest: 65536 chunks of at most 16 MiB would allow 1 TiB, so the 16 GiB
    /// per-file cap is reached first, and 128 GiB bounds the whole install.
    /// </summary>
    const long MaxFileBytes = 16L * 1024 * 1024 * 1024;
    const long MaxInstallBytes = 128L * 1024 * 1024 * 1024;
    const long MaxChunkBytes = 16L * 1024 * 1024;
    const int MaxChunksPerFile = 65536;
    const int MaxManifestChunks = 200000;
    const string PackagedSource = "https://updates.example/launcher/stable/manifest.json";
    /// <summary>
    /// Pinned digests and generation identifiers for packaged releases. R22 and R24 reuse
    /// PackagedR21Hash as their remote hash, and IsUsingPreinstalledRelease matches against the
    /// four manifest-side hashes.
    /// </summary>
    const string PackagedRemoteHash = "d8423a076d842a902d70eead6113bc83bbfd4662f2e77695fe62a202607c4302";
    const string PackagedManifestHash = "3b546c3efe9b36da1f0cd126970a1377b510d0426b8b65ffd3e97e3835a7a1bc";
    const string PackagedBaseHash = "487e514548965f0c28460ae3f5f102f2e1b818c324ee6b6b2fad026964416a13";
    const string PackagedGeneration = "g-34319a0000001704";
    const string PackagedR21RemoteHash = "0fca0aa99453dd53ce9aa32911f29c26ab5db6fb8b8a6189e09522a14f7674be";
    const string PackagedR21Hash = "b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979";
    const string PackagedR21Generation = "g-34721a0000001706";
    /// <summary>
    /// R22 and R24 take the R21 manifest digest as their remote digest instead of one of their
    /// own, so changing PackagedR21Hash changes all three.
    /// </summary>
    const string PackagedR22RemoteHash = PackagedR21Hash;
    const string PackagedR22Hash = "c052c3d4c5be81ee6da1f50db835bc0acecf685b17ac96fb990eef6d09b0babc";
    const string PackagedR22Generation = "g-34822a0000001707";
    const string PackagedR24RemoteHash = PackagedR21Hash;
    const string PackagedR24Hash = "30b1b41a7759c2ff44c2fa9cdbbf58512dd73364aab599de6647d62b3632ace2";
    const string PackagedR24Generation = "g-341024a000001709";
    const string ConnectorProfile = "1.20.1-Forge_47.4.10";
    /// <summary>
    /// The jar and cache paths repeat the profile text literally instead of being built from
    /// ConnectorProfile, so a profile change must edit all three constants.
    /// </summary>
    const string ConnectorJar = "versions/1.20.1-Forge_47.4.10/mods/Connector-1.0.0-beta.49+1.20.1.jar";
    const string ConnectorCache = "versions/1.20.1-Forge_47.4.10/mods/.connector";
    const string ConnectorHash = "caf19c97c0fce9158e03e354d4ebf556e8f1745c868da5dc4f6b7498727ab29f";
    const string ConnectorBackupOwner = "TelraRix.GeneratedConnectorCache.v1";
    const long MaxConnectorCacheBytes = 512L * 1024 * 1024;
    const int MaxConnectorCacheEntries = 4096;
    const string TransactionOwner = "TelraRixClientIncrementalTransaction";
    const int MaxTransactionOperations = 20000;
    const string OriginalPclSettingsHash = "c3e9043d0aee306494503a84151241a2490d8744fa89c4bc7ad6bcab597a0f60";
    const string OriginalInstanceSettingsHash = "f2af56de00d8f2d846b13e85f5eee9ca81f18ed6523a8af799c4819d0c49c110";
    const string OriginalVersionSelectorHash = "485710591beb0bf6eba0ecb0b3c900ee52a274e407ac10750b9e1766df5baf6b";
    /// <summary>
    /// Settings texts are key:value lines, each ending in CRLF. This legacy presentation block is
    /// exactly the first ten lines of both branded blocks below.
    /// </summary>
    const string LegacyPclPresentationSettings = "LaunchFolderSelect:$\r\nLoginPageType:1\r\nUiHiddenPageDownload:True\r\nUiHiddenPageLink:True\r\nUiHiddenPageSetup:True\r\nUiHiddenPageOther:True\r\nUiHiddenFunctionSelect:True\r\nUiHiddenFunctionModUpdate:True\r\nUiHiddenFunctionInstanceModify:True\r\nUiCustomType:1\r\n";
    const string LegacyPclInstanceSettings = "VersionArgumentIndieV2:True\r\nVersionArgumentJavaV2:2\r\nVersionServerLogin:1\r\n";
    /// <summary>
    /// Identical to LegacyPclInstanceSettings except for the added VersionAdvanceJvm line that
    /// passes -Dfile.encoding=UTF-8.
    /// </summary>
    const string PclInstanceSettings = "VersionArgumentIndieV2:True\r\nVersionArgumentJavaV2:2\r\nVersionServerLogin:1\r\nVersionAdvanceJvm:-Dfile.encoding=UTF-8\r\n";
    const string LegacyPclHomeHash = "a56a8bbfc7580861e9b5d251cc7c07183e8c8a4ed49ac94017fb690784fdc68f";
    const string LegacySwitchHomeHash = "f063309d85e6747768d4d13d28e00527d2efcacb0ff4a9bc7aef68ecad710044";
    const string LegacyBrandedTitleSettings =
        "LaunchFolderSelect:$\r\n" +
        "LoginPageType:1\r\n" +
        "UiHiddenPageDownload:True\r\n" +
        "UiHiddenPageLink:True\r\n" +
        "UiHiddenPageSetup:True\r\n" +
        "UiHiddenPageOther:True\r\n" +
        "UiHiddenFunctionSelect:True\r\n" +
        "UiHiddenFunctionModUpdate:True\r\n" +
        "UiHiddenFunctionInstanceModify:True\r\n" +
        "UiCustomType:1\r\n" +
        "UiLogoType:3\r\n" +
        "UiLauncherLogo:False\r\n" +
        "UiBackgroundColorful:False\r\n" +
        "UiBackgroundOpacity:1000\r\n" +
        "UiBackgroundBlur:0\r\n" +
        "UiBackgroundSuit:2\r\n";
    /// <summary>
    /// Differs from LegacyBrandedTitleSettings only in UiLogoType, which is 1 here and 3 there.
    /// </summary>
    const string PclPresentationSettings =
        "LaunchFolderSelect:$\r\n" +
        "LoginPageType:1\r\n" +
        "UiHiddenPageDownload:True\r\n" +
        "UiHiddenPageLink:True\r\n" +
        "UiHiddenPageSetup:True\r\n" +
        "UiHiddenPageOther:True\r\n" +
        "UiHiddenFunctionSelect:True\r\n" +
        "UiHiddenFunctionModUpdate:True\r\n" +
        "UiHiddenFunctionInstanceModify:True\r\n" +
        "UiCustomType:1\r\n" +
        "UiLogoType:1\r\n" +
        "UiLauncherLogo:False\r\n" +
        "UiBackgroundColorful:False\r\n" +
        "UiBackgroundOpacity:1000\r\n" +
        "UiBackgroundBlur:0\r\n" +
        "UiBackgroundSuit:2\r\n";
    const string PclLogoHash = "268685d3e4101f25505d9654b29aca48420816a2ba98e24d9aba47fac06c6fd0";
    const string PclCityHash = "62aebd6c08d028f1b10fe9eb8ec372256bf7d5d1cfd0dd1ee7c1c5a3172f040d";
    /// <summary>
    /// WPF XAML in the presentation namespace: a rounded panel holding a badge, a title, a
    /// subtitle, a divider, two numbered step rows, a note box and a footer line.
    /// </summary>
    const string PclHome =
        "<Border xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Background=\"#E30B151F\" CornerRadius=\"14\" BorderBrush=\"#70634D34\" BorderThickness=\"1\" Padding=\"28\" Margin=\"0,0,0,14\"><StackPanel>\r\n" +
        "<Border Background=\"#332D2518\" BorderBrush=\"#786A5130\" BorderThickness=\"1\" CornerRadius=\"12\" Padding=\"12,5\" HorizontalAlignment=\"Left\"><TextBlock Text=\"PCL · 微软正版登录\" Foreground=\"#E7C68C\" FontSize=\"12\"/></Border>\r\n" +
        "<TextBlock Text=\"长夜之后\" Foreground=\"#F3EBDD\" FontSize=\"38\" FontWeight=\"Bold\" Margin=\"0,22,0,7\"/>\r\n" +
        "<TextBlock Text=\"守微光，继续前行。\" Foreground=\"#B3C0C7\" FontSize=\"15\" Margin=\"0,0,0,26\"/>\r\n" +
        "<Border Height=\"1\" Background=\"#4C6B5A40\" Margin=\"0,0,0,22\"/>\r\n" +
        "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"30\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><TextBlock Text=\"01\" Foreground=\"#CDAE78\" FontSize=\"13\"/><StackPanel Grid.Column=\"1\"><TextBlock Text=\"选择微软正版账号\" Foreground=\"#E4E9EA\" FontSize=\"14\"/><TextBlock Text=\"在左侧完成登录，使用账号对应的游戏昵称。\" Foreground=\"#8FA4AF\" TextWrapping=\"Wrap\" FontSize=\"12\" Margin=\"0,6,0,0\"/></StackPanel></Grid>\r\n" +
        "<Grid Margin=\"0,20,0,24\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"30\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><TextBlock Text=\"02\" Foreground=\"#CDAE78\" FontSize=\"13\"/><StackPanel Grid.Column=\"1\"><TextBlock Text=\"启动长夜之后\" Foreground=\"#E4E9EA\" FontSize=\"14\"/><TextBlock Text=\"点击左下方「启动游戏」，进入配套客户端。\" Foreground=\"#8FA4AF\" TextWrapping=\"Wrap\" FontSize=\"12\" Margin=\"0,6,0,0\"/></StackPanel></Grid>\r\n" +
        "<Border Background=\"#7017212A\" CornerRadius=\"8\" Padding=\"13,11\"><TextBlock Text=\"更新与离线昵称，在长夜之后启动器中设置。\" Foreground=\"#9BACB5\" TextWrapping=\"Wrap\" FontSize=\"11\"/></Border>\r\n" +
        "<TextBlock Text=\"账号验证与游戏启动由原版 Plain Craft Launcher 提供。\" Foreground=\"#788F9E\" TextWrapping=\"Wrap\" FontSize=\"10\" Margin=\"0,15,0,0\"/>\r\n" +
        "</StackPanel></Border>";
    /// <summary>
    /// Set once in the constructor. root is the full path with its trailing separator trimmed, and
    /// data sits beneath it.
    /// </summary>
    readonly string root, data;
    readonly string generationRoot, cacheRoot, statePath, testManifest;
    readonly bool installOnly;
    readonly JavaScriptSerializer json;
    string preinstalledSelectionHash;
    Manifest versionOnlyManifest;
    string versionOnlyGeneration, versionOnlyHash, versionOnlyChannel;
    long versionOnlySequence;
    ManifestFile versionOnlyEntry;
    Dictionary<string, string> versionOnlyProfiles;
    DateTimeOffset versionOnlyPublished, versionOnlyExpires;
    byte[] versionOnlySignature;
    /// <summary>
    /// True only when the selection hash equals one of the four packaged manifest hashes, so a null
    /// or empty hash gives false.
    /// </summary>
    public bool IsUsingPreinstalledRelease {
        get { return preinstalledSelectionHash == PackagedManifestHash || preinstalledSelectionHash == PackagedR21Hash || preinstalledSelectionHash == PackagedR22Hash || preinstalledSelectionHash == PackagedR24Hash; }
    }
    public string LastCheckedRemoteVersion { get; private set; }
    public Config Config { get; private set; }
    /// <summary>
    /// testManifest is assigned only when the constructor receives a non-empty test path, so this
    /// flag also picks the test-data folder.
    /// </summary>
    public bool IsTestMode { get { return testManifest != null; } }
    public bool IsInstallOnly { get { return installOnly; } }
    public bool IsNativeJava { get { return Config.launchMode == "nativeJava"; } }
    public bool HasBundledClient { get { return !string.IsNullOrEmpty(Config.bundledGeneration); } }
    /// <summary>
    /// Reads state on every access and returns null when no generation is active.
    /// </summary>
    public string ActiveDirectory { get { State s = ReadState(); return string.IsNullOrEmpty(s.activeGeneration) ? null : Generation(s.activeGeneration); } }
    /// <summary>
    /// Reports the installed version for display. Any failure, including an oversize file, a
    /// missing or empty version, or a version over 128 characters, falls to the catch and returns
    /// the damaged-state text instead of throwing.
    /// </summary>
    public string ActiveVersion {
        get {
            try {
                State s = ReadState();
                // A pending transaction outranks the active generation, so a half-applied update
                // is never reported as a version.
                if (!string.IsNullOrEmpty(s.pendingTransactionId)) return "更新未完成 / 待恢复";
                if (string.IsNullOrEmpty(s.activeGeneration)) return "未安装";
                string p = Path.Combine(Generation(s.activeGeneration), ".ln-manifest.json");
                EnsureNoReparse(p);
                using (FileStream fs = File.OpenRead(p)) {
                    if (fs.Length > MaxManifestBytes) throw new IOException();
                    // Streams the manifest as JSON-mapped XML rather than deserializing it whole,
                    // so only the top-level "version" member is ever read.
                    using (XmlDictionaryReader r = JsonReaderWriterFactory.CreateJsonReader(fs, XmlDictionaryReaderQuotas.Max)) {
                        r.MoveToContent(); r.ReadStartElement(); // root object
                        // Walks the top-level members and skips each non-version subtree. If the
                        // object ends without a version, control reaches the throw below.
                        while (r.MoveToContent() == XmlNodeType.Element) {
                            if (r.LocalName == "version") {
                                string v = r.ReadElementContentAsString();
                                if (!string.IsNullOrEmpty(v) && v.Length <= 128) return v;
                                break;
                            }
                            r.Skip();
                        }
                    }
                }
                throw new IOException();
            } catch { return "状态损坏 / 待修复"; }
        }
    }
    /// <summary>
    /// The public path never sets install-only. Only CreateLocalInstallVerifier passes true.
    /// </summary>
    public LauncherEngine(string launcherRoot, string testManifestPath)
        : this(launcherRoot, testManifestPath, false) { }
    /// <summary>
    /// Demands an explicit manifest path. The constructor still rejects it unless launcher.json
    /// sets testOnly.
    /// </summary>
    public static LauncherEngine CreateLocalInstallVerifier(string launcherRoot, string localManifestPath) {
        if (string.IsNullOrEmpty(localManifestPath)) throw new LauncherException("本地整包验收必须明确提供隔离清单。");
        return new LauncherEngine(launcherRoot, localManifestPath, true);
    }
    LauncherEngine(string launcherRoot, string testManifestPath, bool localInstallOnly) {
        // For example, "C:\\Game\\" becomes "C:\\Game", so the paths combined later hold no
        // doubled separator.
        root = Path.GetFullPath(launcherRoot).TrimEnd(Path.DirectorySeparatorChar);
        EnsureNoReparse(root);
        json = new JavaScriptSerializer { MaxJsonLength = MaxManifestBytes, RecursionLimit = 32 };
        string cfg = Path.Combine(root, "launcher.json");
        // launcher.json is read with a 1 MiB cap. When the file is absent, new Config() must still
        // pass the schema and channel checks that follow.
        Config = File.Exists(cfg) ? ReadJson<Config>(ReadBoundedFile(cfg, 1048576)) : new Config();
        if (Config == null || Config.schemaVersion != 1) throw new LauncherException("启动器配置格式未知，请联系管理员。");
        // The channel must be 1–40 characters from letters, digits, dot, underscore and hyphen:
        // "stable" passes, while "" or "a/b" throws.
        if (string.IsNullOrEmpty(Config.channel) || !Regex.IsMatch(Config.channel, "^[A-Za-z0-9._-]{1,40}$")) throw new LauncherException("更新通道无效。");
        // A test path and Config.testOnly must agree both ways. A release config refuses a test
        // source, and a test config refuses to run without one.
        if (!string.IsNullOrEmpty(testManifestPath)) {
            if (!Config.testOnly) throw new LauncherException("此正式配置禁止未签名本地测试源。");
            installOnly = localInstallOnly;
            testManifest = Path.GetFullPath(testManifestPath); EnsureNoReparse(testManifest);
            // Test runs that neither only install nor use native Java may launch only the exact
            // FixtureMarker.exe, matched case-sensitively.
            if (!installOnly && !IsNativeJava && !string.Equals(Config.launchRelativePath, "FixtureMarker.exe", StringComparison.Ordinal))
                throw new LauncherException("测试模式只允许 FixtureMarker.exe，不允许启动客户端。");
        }
        else if (Config.testOnly) throw new LauncherException("本地测试包必须通过 --test-source 指定隔离测试源。");
        // Runs after testManifest and installOnly are set, because the checks read IsTestMode and
        // installOnly.
        ValidateConfigPaths();
        // Test mode gets its own test-data tree, so test state never touches real installs.
        data = Path.Combine(root, IsTestMode ? "test-data" : "data");
        generationRoot = Path.Combine(data, "generations");
        cacheRoot = Path.Combine(data, "downloads");
        statePath = Path.Combine(data, "state.json");
        // data is created before the folders inside it.
        CreateSafeDirectory(data); CreateSafeDirectory(generationRoot); CreateSafeDirectory(cacheRoot); CreateSafeDirectory(Path.Combine(data, "logs"));
    }
    void ValidateConfigPaths() {
        // An empty launchMode is accepted. Otherwise only "pcl" or "nativeJava" is allowed.
        if (!string.IsNullOrEmpty(Config.launchMode) && Config.launchMode != "pcl" && Config.launchMode != "nativeJava")
            throw new LauncherException("启动模式未知；仅支持明确的独立 Java 模式或历史兼容模式。");
        if (IsNativeJava) {
            // The profile starts with a letter or digit and has at most 100 characters in total.
            if (string.IsNullOrEmpty(Config.minecraftProfile) || !Regex.IsMatch(Config.minecraftProfile, "^[A-Za-z0-9][A-Za-z0-9._-]{0,99}$"))
                throw new LauncherException("独立启动的 Minecraft 版本标识无效。");
            // For profile "1.20.1", the only accepted launch paths are
            // "versions/1.20.1/runtime/java21/bin/javaw.exe" and the matching java.exe.
            string runtimeRoot = "versions/" + Config.minecraftProfile + "/runtime/java21/bin/";
            if (Config.launchRelativePath != runtimeRoot + "javaw.exe" && Config.launchRelativePath != runtimeRoot + "java.exe")
                throw new LauncherException("独立启动必须使用此版本已受管的内置 Java 21。");
            // Isolated native tests that are not install-only need a 64-character lowercase hex
            // marker digest.
            if (IsTestMode && !installOnly && (string.IsNullOrEmpty(Config.fixtureMarkerSha256) || !Regex.IsMatch(Config.fixtureMarkerSha256, "^[a-f0-9]{64}$")))
                throw new LauncherException("隔离原生测试必须固定自制标记程序摘要，不能运行真实 Java。");
        }
        // Null lists become empty arrays, so the loops below and later callers can enumerate them
        // without null checks.
        if (Config.allowedManagedRoots == null) Config.allowedManagedRoots = new string[0];
        if (Config.allowedDefaultRoots == null) Config.allowedDefaultRoots = new string[0];
        if (Config.protectedPaths == null) Config.protectedPaths = new string[0];
        // By default the strict roots are the managed roots ending in mods/, libraries/ or
        // runtime/, ignoring case. For example, "versions/x/mods/" is kept and "config/" is not.
        if (Config.strictManagedRoots == null) Config.strictManagedRoots = Config.allowedManagedRoots.Where(r => r.EndsWith("mods/", StringComparison.OrdinalIgnoreCase) || r.EndsWith("libraries/", StringComparison.OrdinalIgnoreCase) || r.EndsWith("runtime/", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (Config.initialFiles == null) Config.initialFiles = new InitialFile[0];
        if (Config.bundledInitialPaths == null) Config.bundledInitialPaths = new string[0];
        if (Config.publicManagedExceptions == null) Config.publicManagedExceptions = new string[0];
        bool bundled = !string.IsNullOrEmpty(Config.bundledGeneration);
        bool bundledHash = !string.IsNullOrEmpty(Config.bundledManifestSha256);
        // Generation and digest must be both set or both empty, and the digest must be 64
        // lowercase hex characters.
        if (bundled != bundledHash || (bundledHash && !Regex.IsMatch(Config.bundledManifestSha256, "^[a-f0-9]{64}$")))
            throw new LauncherException("随包基础客户端的标识或摘要配置无效。");
        if (bundled && !Regex.IsMatch(Config.bundledGeneration, "^g-[A-Za-z0-9._-]{1,160}$"))
            throw new LauncherException("基础客户端代目录标识无效。");
        // Duplicates are compared ignoring case, so "Options.txt" and "options.txt" collide.
        var bundledInitialSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Config.bundledInitialPaths) {
            ValidateBundledInitialPath(path);
            if (!bundledInitialSeen.Add(path)) throw new LauncherException("基础客户端首次个人设置存在重名。");
        }
        // First-use personal files are allowed only together with a pinned bundled client.
        if (!bundled && Config.bundledInitialPaths.Length > 0)
            throw new LauncherException("首次个人设置只能属于固定摘要的随包客户端。");
        var publicExceptionSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string p in Config.publicManagedExceptions) {
            ValidateRelative(p);
            // Each exception must be a known exact path and may appear only once.
            if (!IsKnownPublicManagedException(p) || !publicExceptionSeen.Add(p))
                throw new LauncherException("公开组件保护例外不是已审核的精确路径。");
        }
        // A trailing slash is stripped before validation, so "mods/" is checked as "mods".
        foreach (string p in Config.allowedManagedRoots) ValidateRelative(p != null && p.EndsWith("/", StringComparison.Ordinal) ? p.Substring(0, p.Length - 1) : p);
        foreach (string p in Config.allowedDefaultRoots) {
            // Accepts "config/", "shaderpacks/", or either of them under a single
            // "versions/<name>/" segment. "versions/a/b/config/" is rejected.
            if (p == null || !Regex.IsMatch(p, "^(?:versions/[A-Za-z0-9._-]+/)?(?:config|shaderpacks)/$"))
                throw new LauncherException("默认设置范围只允许精确版本的 config/、shaderpacks/ 目录。");
            ValidateRelative(p.Substring(0, p.Length - 1));
        }
        foreach (string p in Config.protectedPaths) ValidateRelative(p != null && p.EndsWith("/", StringComparison.Ordinal) ? p.Substring(0, p.Length - 1) : p);
        // Each strict root must equal, or start with, some allowed managed root.
        foreach (string p in Config.strictManagedRoots) { string c = p != null && p.EndsWith("/", StringComparison.Ordinal) ? p.Substring(0, p.Length - 1) : p; ValidateRelative(c); if (!Config.allowedManagedRoots.Any(r => p.StartsWith(r, StringComparison.OrdinalIgnoreCase) || string.Equals(p, r, StringComparison.OrdinalIgnoreCase))) throw new LauncherException("严格管理范围必须包含在本地管理白名单内。"); }
        if (IsNativeJava) {
            string profileRoot = "versions/" + Config.minecraftProfile + "/", runtimeRoot = profileRoot + "runtime/";
            // Native Java must not manage whole version or player-data trees, only narrower
            // folders inside them.
            if (Config.allowedManagedRoots.Any(r => r.Equals("versions/", StringComparison.OrdinalIgnoreCase) || r.Equals(profileRoot, StringComparison.OrdinalIgnoreCase) || r.Equals(".minecraft/", StringComparison.OrdinalIgnoreCase) || r.Equals("data/", StringComparison.OrdinalIgnoreCase)))
                throw new LauncherException("独立启动不能把整个版本或玩家数据目录设为管理范围。");
            // A managed root under the profile's runtime/ must cover the launch path: a root
            // ending in "/" covers it by prefix, and any other root must match it exactly.
            if (!Config.allowedManagedRoots.Any(r => r.StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase) && (r.EndsWith("/", StringComparison.Ordinal) ? Config.launchRelativePath.StartsWith(r, StringComparison.OrdinalIgnoreCase) : r.Equals(Config.launchRelativePath, StringComparison.OrdinalIgnoreCase))))
                throw new LauncherException("内置 Java 必须由精确版本的 runtime 管理范围覆盖。");
        }
        foreach (InitialFile file in Config.initialFiles) ValidateInitialFile(file);
        if (!string.IsNullOrEmpty(Config.launchRelativePath)) {
            ValidateRelative(Config.launchRelativePath);
            // The entry point must be an .exe, whatever launchMode is.
            if (!Config.launchRelativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new LauncherException("启动入口必须是已校验的原生 EXE。");
        }
        // Any configured launch arguments are rejected outright.
        if (!string.IsNullOrEmpty(Config.launchArguments)) throw new LauncherException("启动参数只能由本地已审核构建器生成，配置与清单不能提供外部命令。");
        if (!string.IsNullOrEmpty(Config.launchWorkingDirectory)) ValidateRelative(Config.launchWorkingDirectory);
    }
    /// <summary>
    /// One lease covers both first-use registration and the check, so another operation cannot
    /// change state between them.
    /// </summary>
    public Manifest Check(CancellationToken token, Action<UpdateProgress> progress) {
        // The lease is disposed even on exceptions, and it covers both first registration and the
        // check.
        using (AcquireLease(progress)) {
            InitializeBundledForOperation(token, progress);
            return CheckInternal(token, progress);
        }
    }
    /// <summary>
    /// Read-only: it never saves state. It returns the active generation's verified manifest, null
    /// when nothing is active, or the pinned bundle before first registration.
    /// </summary>
    public Manifest InspectBundledClient(CancellationToken token) {
        using (AcquireLease(null)) {
            token.ThrowIfCancellationRequested();
            if (!HasBundledClient) return null;
            if (File.Exists(statePath)) {
                State state = ReadState();
                if (string.IsNullOrEmpty(state.activeGeneration)) return null;
                string dir = Generation(state.activeGeneration);
                Manifest active = ReadStoredManifest(dir);
                VerifyStoredManifestAuthority(dir, active, state, true);
                return active;
            }
            AssertFirstBundledRegistration();
            return ReadPinnedBundledManifest();
        }
    }
    /// <summary>
    /// A backup without a current state means the state was lost. Treating that as a first install
    /// would re-register the bundle over existing data.
    /// </summary>
    void AssertFirstBundledRegistration() {
        string previous = Path.Combine(data, "state.previous.json");
        EnsureNoReparse(previous);
        if (File.Exists(previous))
            throw new LauncherException("发现已有状态备份但当前状态缺失，不能当作首次安装；请保留 data 目录恢复状态。");
    }
    Manifest ReadPinnedBundledManifest() {
        // The bytes are matched against the pinned set before parsing, so unpinned content is
        // never parsed as a manifest.
        byte[] manifestBytes = ReadBoundedFile(Path.Combine(Generation(Config.bundledGeneration), ".ln-manifest.json"), MaxManifestBytes);
        if (!IsPinnedBundleBytes(manifestBytes)) throw new LauncherException("随包基础清单摘要不匹配；不能把未知安装视作已更新。");
        return ParseManifest(manifestBytes, null, false, true);
    }
    void InitializeBundledForOperation(CancellationToken token, Action<UpdateProgress> progress) {
        token.ThrowIfCancellationRequested();
        // A no-op when no bundle is configured or state already exists, so it registers at most
        // once.
        if (!HasBundledClient || File.Exists(statePath)) return;
        AssertFirstBundledRegistration();
        Manifest bundled = ReadPinnedBundledManifest();
        VerifyBundledInitialFiles(Generation(Config.bundledGeneration), bundled, token, progress);
        // Checked before SaveState, so a cancelled run leaves no state and the next operation
        // retries first registration from scratch.
        token.ThrowIfCancellationRequested();
        SaveState(new State { activeGeneration = Config.bundledGeneration, channel = Config.channel });
        Log("Registered pinned bundled candidate after first-use defaults; managed files still require the current-release gate.");
    }
    public Manifest InitializeBundledClient(CancellationToken token, Action<UpdateProgress> progress) {
        using (AcquireLease(progress)) {
        if (!HasBundledClient) return null;
        // With existing state, the active generation must pass full verification. A failure throws
        // instead of falling back to the bundled generation.
        if (File.Exists(statePath)) {
            State state = ReadState();
            // State exists but nothing is active. It is kept as is and not rebuilt.
            if (string.IsNullOrEmpty(state.activeGeneration)) {
                Report(progress, "bundle", "保留已有客户端状态；未自动重建活动代", 0, 0);
                return null;
            }
            string activeDirectory = Generation(state.activeGeneration);
            Manifest active = ReadStoredManifest(activeDirectory);
            VerifyStoredManifestAuthority(activeDirectory, active, state, true);
            if (!VerifyGenerationPure(activeDirectory, active, token, progress))
                throw new LauncherException("当前已安装客户端缺失或损坏；未退回旧基础代。");
            Report(progress, "bundle", "本地客户端已校验；开始游戏仍须核验线上必需版本", 1, 1);
            return active;
        }
        // The same backup guard as AssertFirstBundledRegistration, applied before the bundle is
        // verified.
        string previous = Path.Combine(data, "state.previous.json");
        EnsureNoReparse(previous);
        if (File.Exists(previous))
            throw new LauncherException("发现已有状态备份但当前状态缺失，不能当作首次安装；请保留 data 目录恢复状态。");
        Manifest bundled = VerifyBundledInternal(token, progress, true);
        token.ThrowIfCancellationRequested();
        // The fresh state records only the bundled generation and the channel.
        State fresh = new State { activeGeneration = Config.bundledGeneration, channel = Config.channel };
        SaveState(fresh);
        Report(progress, "bundle", "随包基础客户端已校验；开始游戏仍须核验线上必需版本", 1, 1);
        Log("Registered pinned bundled client without granting a remote launch check.");
        return bundled;
        }
    }
}
}

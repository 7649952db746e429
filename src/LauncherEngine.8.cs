using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Windows;

namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        private const int MaxManifestBytes = 32 * 1024 * 1024;
        /// <summary>
        /// The limits nest: 65536 chunks of at most 16 MiB would allow 1 TiB, so the 16 GiB
        /// per-file cap is reached first, and 128 GiB bounds the whole install.
        /// </summary>
        private const long MaxFileBytes = 16L * 1024 * 1024 * 1024;
        private const long MaxInstallBytes = 128L * 1024 * 1024 * 1024;
        private const long MaxChunkBytes = 16L * 1024 * 1024;
        private const int MaxChunksPerFile = 65536;
        private const int MaxManifestChunks = 200000;
        private const string PackagedSource = "https://updates.example/launcher/stable/manifest.json";
        private const string PackagedRemoteHash = "d8423a076d842a902d70eead6113bc83bbfd4662f2e77695fe62a202607c4302";
        private const string PackagedManifestHash = "3b546c3efe9b36da1f0cd126970a1377b510d0426b8b65ffd3e97e3835a7a1bc";
        private const string PackagedBaseHash = "487e514548965f0c28460ae3f5f102f2e1b818c324ee6b6b2fad026964416a13";
        private const string PackagedGeneration = "g-34319a0000001704";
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
        private const string ConnectorProfile = "1.20.1-Forge_47.4.10";
        private const string ConnectorJar = "versions/1.20.1-Forge_47.4.10/mods/Connector-1.0.0-beta.49+1.20.1.jar";
        private const string ConnectorCache = "versions/1.20.1-Forge_47.4.10/mods/.connector";
        private const string ConnectorHash = "caf19c97c0fce9158e03e354d4ebf556e8f1745c868da5dc4f6b7498727ab29f";
        private const string ConnectorBackupOwner = "TelraRix.GeneratedConnectorCache.v1";
        private const long MaxConnectorCacheBytes = 512L * 1024 * 1024;
        private const int MaxConnectorCacheEntries = 4096;
        private const string TransactionOwner = "TelraRixClientIncrementalTransaction";
        private const int MaxTransactionOperations = 20000;
        private const string OriginalPclSettingsHash = "c3e9043d0aee306494503a84151241a2490d8744fa89c4bc7ad6bcab597a0f60";
        private const string OriginalInstanceSettingsHash = "f2af56de00d8f2d846b13e85f5eee9ca81f18ed6523a8af799c4819d0c49c110";
        private const string OriginalVersionSelectorHash = "485710591beb0bf6eba0ecb0b3c900ee52a274e407ac10750b9e1766df5baf6b";
        private const string LegacyPclPresentationSettings = "LaunchFolderSelect:$\r\nLoginPageType:1\r\nUiHiddenPageDownload:True\r\nUiHiddenPageLink:True\r\nUiHiddenPageSetup:True\r\nUiHiddenPageOther:True\r\nUiHiddenFunctionSelect:True\r\nUiHiddenFunctionModUpdate:True\r\nUiHiddenFunctionInstanceModify:True\r\nUiCustomType:1\r\n";
        private const string LegacyPclInstanceSettings = "VersionArgumentIndieV2:True\r\nVersionArgumentJavaV2:2\r\nVersionServerLogin:1\r\n";
        private const string PclInstanceSettings = "VersionArgumentIndieV2:True\r\nVersionArgumentJavaV2:2\r\nVersionServerLogin:1\r\nVersionAdvanceJvm:-Dfile.encoding=UTF-8\r\n";
        private const string LegacyPclHomeHash = "a56a8bbfc7580861e9b5d251cc7c07183e8c8a4ed49ac94017fb690784fdc68f";
        private const string LegacySwitchHomeHash = "f063309d85e6747768d4d13d28e00527d2efcacb0ff4a9bc7aef68ecad710044";
        private const string LegacyBrandedTitleSettings = "LaunchFolderSelect:$\r\nLoginPageType:1\r\nUiHiddenPageDownload:True\r\nUiHiddenPageLink:True\r\nUiHiddenPageSetup:True\r\nUiHiddenPageOther:True\r\nUiHiddenFunctionSelect:True\r\nUiHiddenFunctionModUpdate:True\r\nUiHiddenFunctionInstanceModify:True\r\nUiCustomType:1\r\nUiLogoType:3\r\nUiLauncherLogo:False\r\nUiBackgroundColorful:False\r\nUiBackgroundOpacity:1000\r\nUiBackgroundBlur:0\r\nUiBackgroundSuit:2\r\n";
        private const string PclPresentationSettings = "LaunchFolderSelect:$\r\nLoginPageType:1\r\nUiHiddenPageDownload:True\r\nUiHiddenPageLink:True\r\nUiHiddenPageSetup:True\r\nUiHiddenPageOther:True\r\nUiHiddenFunctionSelect:True\r\nUiHiddenFunctionModUpdate:True\r\nUiHiddenFunctionInstanceModify:True\r\nUiCustomType:1\r\nUiLogoType:1\r\nUiLauncherLogo:False\r\nUiBackgroundColorful:False\r\nUiBackgroundOpacity:1000\r\nUiBackgroundBlur:0\r\nUiBackgroundSuit:2\r\n";
        private const string PclLogoHash = "268685d3e4101f25505d9654b29aca48420816a2ba98e24d9aba47fac06c6fd0";
        private const string PclCityHash = "62aebd6c08d028f1b10fe9eb8ec372256bf7d5d1cfd0dd1ee7c1c5a3172f040d";
        private const string PclHome = "<Border xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Background=\"#E30B151F\" CornerRadius=\"14\" BorderBrush=\"#70634D34\" BorderThickness=\"1\" Padding=\"28\" Margin=\"0,0,0,14\"><StackPanel>\r\n<Border Background=\"#332D2518\" BorderBrush=\"#786A5130\" BorderThickness=\"1\" CornerRadius=\"12\" Padding=\"12,5\" HorizontalAlignment=\"Left\"><TextBlock Text=\"PCL · 微软正版登录\" Foreground=\"#E7C68C\" FontSize=\"12\"/></Border>\r\n<TextBlock Text=\"长夜之后\" Foreground=\"#F3EBDD\" FontSize=\"38\" FontWeight=\"Bold\" Margin=\"0,22,0,7\"/>\r\n<TextBlock Text=\"守微光，继续前行。\" Foreground=\"#B3C0C7\" FontSize=\"15\" Margin=\"0,0,0,26\"/>\r\n<Border Height=\"1\" Background=\"#4C6B5A40\" Margin=\"0,0,0,22\"/>\r\n<Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"30\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><TextBlock Text=\"01\" Foreground=\"#CDAE78\" FontSize=\"13\"/><StackPanel Grid.Column=\"1\"><TextBlock Text=\"选择微软正版账号\" Foreground=\"#E4E9EA\" FontSize=\"14\"/><TextBlock Text=\"在左侧完成登录，使用账号对应的游戏昵称。\" Foreground=\"#8FA4AF\" TextWrapping=\"Wrap\" FontSize=\"12\" Margin=\"0,6,0,0\"/></StackPanel></Grid>\r\n<Grid Margin=\"0,20,0,24\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"30\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><TextBlock Text=\"02\" Foreground=\"#CDAE78\" FontSize=\"13\"/><StackPanel Grid.Column=\"1\"><TextBlock Text=\"启动长夜之后\" Foreground=\"#E4E9EA\" FontSize=\"14\"/><TextBlock Text=\"点击左下方「启动游戏」，进入配套客户端。\" Foreground=\"#8FA4AF\" TextWrapping=\"Wrap\" FontSize=\"12\" Margin=\"0,6,0,0\"/></StackPanel></Grid>\r\n<Border Background=\"#7017212A\" CornerRadius=\"8\" Padding=\"13,11\"><TextBlock Text=\"更新与离线昵称，在长夜之后启动器中设置。\" Foreground=\"#9BACB5\" TextWrapping=\"Wrap\" FontSize=\"11\"/></Border>\r\n<TextBlock Text=\"账号验证与游戏启动由原版 Plain Craft Launcher 提供。\" Foreground=\"#788F9E\" TextWrapping=\"Wrap\" FontSize=\"10\" Margin=\"0,15,0,0\"/>\r\n</StackPanel></Border>";
        private readonly string root, data, generationRoot, cacheRoot, statePath, testManifest;
        private readonly bool installOnly;
        private readonly JavaScriptSerializer json;
        private string preinstalledSelectionHash;
        /// <summary>
        /// Any of the four pinned manifest digests counts as the preinstalled release, so a newly
        /// pinned release digest has to be added here too.
        /// </summary>
        public bool IsUsingPreinstalledRelease { get { return preinstalledSelectionHash == PackagedManifestHash || preinstalledSelectionHash == PackagedR21Hash || preinstalledSelectionHash == PackagedR22Hash || preinstalledSelectionHash == PackagedR24Hash; } }
        public string LastCheckedRemoteVersion { get; private set; }
        private Manifest versionOnlyManifest;
        private string versionOnlyGeneration, versionOnlyHash, versionOnlyChannel;
        private long versionOnlySequence;
        private ManifestFile versionOnlyEntry;
        private Dictionary<string, string> versionOnlyProfiles;
        private DateTimeOffset versionOnlyPublished, versionOnlyExpires;
        private byte[] versionOnlySignature;
        public Config Config { get; private set; }
        public bool IsTestMode { get { return testManifest != null; } }
        public bool IsInstallOnly { get { return installOnly; } }
        public bool IsNativeJava { get { return this.Config.launchMode == "nativeJava"; } }
        public bool HasBundledClient { get { return !string.IsNullOrEmpty(this.Config.bundledGeneration); } }
        public string ActiveDirectory
        {
            get
            {
                // State is read from disk on each access and nothing is cached; the result is null
                // when no generation is active.
                var state = ReadState();
                return string.IsNullOrEmpty(state.activeGeneration) ? null : Generation(state.activeGeneration);
            }
        }
        public string ActiveVersion
        {
            get
            {
                try
                {
                    var state = ReadState();
                    // A pending transaction outranks the active generation, so a half-applied
                    // update never reports the old generation's version as current.
                    if (!string.IsNullOrEmpty(state.pendingTransactionId)) return "更新未完成 / 待恢复";
                    if (string.IsNullOrEmpty(state.activeGeneration)) return "未安装";
                    // Only the top-level "version" member is read; every other member is skipped
                    // without parsing it into objects.
                    var path = Path.Combine(Generation(state.activeGeneration), ".ln-manifest.json");
                    EnsureNoReparse(path);
                    using (var fs = File.OpenRead(path))
                    {
                        // The size is checked before the reader is created, so an oversized
                        // manifest is refused without reading its content.
                        if (fs.Length > MaxManifestBytes) throw new IOException();
                        using (var reader = JsonReaderWriterFactory.CreateJsonReader(fs, XmlDictionaryReaderQuotas.Max))
                        {
                            // The JSON reader exposes the root object as an element and each
                            // member as a child element; ReadStartElement enters the root so the
                            // loop sees the members.
                            reader.MoveToContent(); reader.ReadStartElement();
                            while (reader.MoveToContent() == XmlNodeType.Element)
                            {
                                if (reader.LocalName == "version")
                                {
                                    var value = reader.ReadElementContentAsString();
                                    // An empty version or one longer than 128 characters leaves
                                    // the loop and reaches the throw below, so it is reported like
                                    // a corrupt file.
                                    if (string.IsNullOrEmpty(value) || value.Length > 128) break;
                                    return value;
                                }
                                reader.Skip();
                            }
                        }
                    }
                    throw new IOException();
                }
                catch { return "状态损坏 / 待修复"; }
            }
        }
        public LauncherEngine(string launcherRoot, string testManifestPath) : this(launcherRoot, testManifestPath, false) { }
        public static LauncherEngine CreateLocalInstallVerifier(string launcherRoot, string localManifestPath)
        {
            if (string.IsNullOrEmpty(localManifestPath))
                throw new LauncherException("本地整包验收必须明确提供隔离清单。");
            return new LauncherEngine(launcherRoot, localManifestPath, true);
        }
        private LauncherEngine(string launcherRoot, string testManifestPath, bool localInstallOnly)
        {
            root = Path.GetFullPath(launcherRoot).TrimEnd(Path.DirectorySeparatorChar);
            EnsureNoReparse(root);
            json = new JavaScriptSerializer { MaxJsonLength = MaxManifestBytes, RecursionLimit = 32 };
            var configPath = Path.Combine(root, "launcher.json");
            // A missing launcher.json falls back to a new Config, which must still pass the
            // schemaVersion == 1 check below.
            this.Config = File.Exists(configPath) ? ReadJson<Config>(ReadBoundedFile(configPath, 1 << 20)) : new Config();
            if (this.Config == null || this.Config.schemaVersion != 1) throw new LauncherException("启动器配置格式未知，请联系管理员。");
            if (string.IsNullOrEmpty(this.Config.channel) || !Regex.IsMatch(this.Config.channel, "^[A-Za-z0-9._-]{1,40}$")) throw new LauncherException("更新通道无效。");
            // The test flag in the config and a test source on the command line must come
            // together; either one alone is refused.
            if (!string.IsNullOrEmpty(testManifestPath))
            {
                if (!this.Config.testOnly) throw new LauncherException("此正式配置禁止未签名本地测试源。");
                installOnly = localInstallOnly;
                testManifest = Path.GetFullPath(testManifestPath); EnsureNoReparse(testManifest);
                // Outside install-only verification, non-native test mode may launch only the
                // fixture marker and never a real client.
                if (!installOnly && !IsNativeJava && !string.Equals(this.Config.launchRelativePath, "FixtureMarker.exe", StringComparison.Ordinal))
                    throw new LauncherException("测试模式只允许 FixtureMarker.exe，不允许启动客户端。");
            }
            else if (this.Config.testOnly) throw new LauncherException("本地测试包必须通过 --test-source 指定隔离测试源。");
            // Paths are validated before any data directory is created, so a bad config leaves
            // nothing on disk.
            ValidateConfigPaths();
            // Test mode keeps its state and downloads under test-data, so a test run never touches
            // the real data directory.
            data = Path.Combine(root, IsTestMode ? "test-data" : "data");
            generationRoot = Path.Combine(data, "generations"); cacheRoot = Path.Combine(data, "downloads"); statePath = Path.Combine(data, "state.json");
            CreateSafeDirectory(data); CreateSafeDirectory(generationRoot); CreateSafeDirectory(cacheRoot); CreateSafeDirectory(Path.Combine(data, "logs"));
        }
        private void ValidateConfigPaths()
        {
            // An empty launch mode is accepted and behaves as non-native, because IsNativeJava
            // only matches "nativeJava".
            if (!string.IsNullOrEmpty(this.Config.launchMode) && this.Config.launchMode != "pcl" && this.Config.launchMode != "nativeJava")
                throw new LauncherException("启动模式未知；仅支持明确的独立 Java 模式或历史兼容模式。");
            if (IsNativeJava)
            {
                if (string.IsNullOrEmpty(this.Config.minecraftProfile) || !Regex.IsMatch(this.Config.minecraftProfile, "^[A-Za-z0-9][A-Za-z0-9._-]{0,99}$"))
                    throw new LauncherException("独立启动的 Minecraft 版本标识无效。");
                // For the profile "P" the launch path must be exactly
                // "versions/P/runtime/java21/bin/javaw.exe" or the same path ending in java.exe.
                var profilePath = "versions/" + this.Config.minecraftProfile + "/runtime/java21/bin/";
                if (this.Config.launchRelativePath != profilePath + "javaw.exe" && this.Config.launchRelativePath != profilePath + "java.exe")
                    throw new LauncherException("独立启动必须使用此版本已受管的内置 Java 21。");
                if (IsTestMode && !installOnly && (string.IsNullOrEmpty(this.Config.fixtureMarkerSha256) || !Regex.IsMatch(this.Config.fixtureMarkerSha256, "^[a-f0-9]{64}$")))
                    throw new LauncherException("隔离原生测试必须固定自制标记程序摘要，不能运行真实 Java。");
            }
            if (this.Config.allowedManagedRoots == null) this.Config.allowedManagedRoots = new string[0];
            if (this.Config.allowedDefaultRoots == null) this.Config.allowedDefaultRoots = new string[0];
            if (this.Config.protectedPaths == null) this.Config.protectedPaths = new string[0];
            // Strict roots are derived only after the null arrays above are replaced. When none
            // are configured, they default to the allowed roots ending in mods/, libraries/ or
            // runtime/.
            if (this.Config.strictManagedRoots == null) this.Config.strictManagedRoots = this.Config.allowedManagedRoots.Where(r => r.EndsWith("mods/", StringComparison.OrdinalIgnoreCase) || r.EndsWith("libraries/", StringComparison.OrdinalIgnoreCase) || r.EndsWith("runtime/", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (this.Config.initialFiles == null) this.Config.initialFiles = new InitialFile[0];
            if (this.Config.bundledInitialPaths == null) this.Config.bundledInitialPaths = new string[0];
            if (this.Config.publicManagedExceptions == null) this.Config.publicManagedExceptions = new string[0];
            var bundledGeneration = !string.IsNullOrEmpty(this.Config.bundledGeneration);
            var bundledDigest = !string.IsNullOrEmpty(this.Config.bundledManifestSha256);
            // The bundled generation and its manifest digest must both be set or both be empty;
            // the digest must be 64 lowercase hex characters.
            if (bundledGeneration != bundledDigest || (bundledDigest && !Regex.IsMatch(this.Config.bundledManifestSha256, "^[a-f0-9]{64}$")))
                throw new LauncherException("随包基础客户端的标识或摘要配置无效。");
            if (bundledGeneration && !Regex.IsMatch(this.Config.bundledGeneration, "^g-[A-Za-z0-9._-]{1,160}$"))
                throw new LauncherException("基础客户端代目录标识无效。");
            // Duplicate paths are detected case-insensitively, matching how the file system
            // compares names.
            HashSet<string> bundledInitial = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in this.Config.bundledInitialPaths)
            {
                ValidateBundledInitialPath(value);
                if (!bundledInitial.Add(value)) throw new LauncherException("基础客户端首次个人设置存在重名。");
            }
            // This check runs after the loop, so an invalid or duplicate path is reported before a
            // missing bundled generation.
            if (!bundledGeneration && this.Config.bundledInitialPaths.Length > 0)
                throw new LauncherException("首次个人设置只能属于固定摘要的随包客户端。");
            HashSet<string> publicExceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in this.Config.publicManagedExceptions)
            {
                ValidateRelative(value);
                if (!IsKnownPublicManagedException(value) || !publicExceptions.Add(value))
                    throw new LauncherException("公开组件保护例外不是已审核的精确路径。");
            }
            foreach (var entry in this.Config.allowedManagedRoots)
                ValidateRelative(entry != null && entry.EndsWith("/", StringComparison.Ordinal) ? entry.Substring(0, entry.Length - 1) : entry);
            foreach (var entry in this.Config.allowedDefaultRoots)
            {
                // Only exact config/ or shaderpacks/ directories are accepted, either at the top
                // level or under one named version, for example "versions/abc/config/".
                if (entry == null || !Regex.IsMatch(entry, "^(?:versions/[A-Za-z0-9._-]+/)?(?:config|shaderpacks)/$"))
                    throw new LauncherException("默认设置范围只允许精确版本的 config/、shaderpacks/ 目录。");
                ValidateRelative(entry.Substring(0, entry.Length - 1));
            }
            foreach (var entry in this.Config.protectedPaths)
                ValidateRelative(entry != null && entry.EndsWith("/", StringComparison.Ordinal) ? entry.Substring(0, entry.Length - 1) : entry);
            foreach (var strict in this.Config.strictManagedRoots)
            { ValidateRelative(strict != null && strict.EndsWith("/", StringComparison.Ordinal) ? strict.Substring(0, strict.Length - 1) : strict); if (!this.Config.allowedManagedRoots.Any(r => strict.StartsWith(r, StringComparison.OrdinalIgnoreCase) || string.Equals(strict, r, StringComparison.OrdinalIgnoreCase))) throw new LauncherException("严格管理范围必须包含在本地管理白名单内。"); }
            if (IsNativeJava)
            {
                var profileRoot = "versions/" + this.Config.minecraftProfile + "/";
                var runtimeRoot = profileRoot + "runtime/";
                // Managing a whole versions tree, the profile root, .minecraft/ or data/ would put
                // player data under managed deletion, so these are refused.
                if (this.Config.allowedManagedRoots.Any(r => r.Equals("versions/", StringComparison.OrdinalIgnoreCase) || r.Equals(profileRoot, StringComparison.OrdinalIgnoreCase) || r.Equals(".minecraft/", StringComparison.OrdinalIgnoreCase) || r.Equals("data/", StringComparison.OrdinalIgnoreCase)))
                    throw new LauncherException("独立启动不能把整个版本或玩家数据目录设为管理范围。");
                // A directory root such as "versions/P/runtime/" covers the launch path by prefix,
                // while a root without a trailing slash must equal the launch path exactly.
                if (!this.Config.allowedManagedRoots.Any(r => r.StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase) && (r.EndsWith("/", StringComparison.Ordinal) ? this.Config.launchRelativePath.StartsWith(r, StringComparison.OrdinalIgnoreCase) : r.Equals(this.Config.launchRelativePath, StringComparison.OrdinalIgnoreCase))))
                    throw new LauncherException("内置 Java 必须由精确版本的 runtime 管理范围覆盖。");
            }
            foreach (var file in this.Config.initialFiles) ValidateInitialFile(file);
            if (!string.IsNullOrEmpty(this.Config.launchRelativePath)) { ValidateRelative(this.Config.launchRelativePath); if (!this.Config.launchRelativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new LauncherException("启动入口必须是已校验的原生 EXE。"); }
            // Any configured launch arguments are refused outright; they come only from the local
            // builder.
            if (!string.IsNullOrEmpty(this.Config.launchArguments)) throw new LauncherException("启动参数只能由本地已审核构建器生成，配置与清单不能提供外部命令。");
            if (!string.IsNullOrEmpty(this.Config.launchWorkingDirectory)) ValidateRelative(this.Config.launchWorkingDirectory);
        }
        /// <summary>
        /// One lease covers both first-use registration and the check, so another operation cannot
        /// change state between them.
        /// </summary>
        public Manifest Check(CancellationToken token, Action<UpdateProgress> progress) { using (AcquireLease(progress)) { InitializeBundledForOperation(token, progress); return CheckInternal(token, progress); } }
        /// <summary>
        /// This method only reads. It never writes state, even when the bundled client has not been
        /// registered yet.
        /// </summary>
        public Manifest InspectBundledClient(CancellationToken token)
        {
            using (AcquireLease(null))
            {
                token.ThrowIfCancellationRequested();
                if (!HasBundledClient) return null;
                if (File.Exists(statePath))
                {
                    State state = ReadState();
                    if (string.IsNullOrEmpty(state.activeGeneration)) return null;
                    string active = Generation(state.activeGeneration);
                    Manifest prior = ReadStoredManifest(active);
                    VerifyStoredManifestAuthority(active, prior, state, true);
                    return prior;
                }
                AssertFirstBundledRegistration();
                return ReadPinnedBundledManifest();
            }
        }
        private void AssertFirstBundledRegistration()
        {
            // A state backup without a current state means state was lost, not that this is a
            // first run. Registering the bundle here would overwrite the real history.
            string previousState = Path.Combine(data, "state.previous.json");
            EnsureNoReparse(previousState);
            if (File.Exists(previousState)) throw new LauncherException("发现已有状态备份但当前状态缺失，不能当作首次安装；请保留 data 目录恢复状态。");
        }
        private Manifest ReadPinnedBundledManifest()
        {
            byte[] parent = ReadBoundedFile(Path.Combine(Generation(this.Config.bundledGeneration), ".ln-manifest.json"), MaxManifestBytes);
            // The raw bytes are compared with the pinned digest before parsing, so an unknown
            // manifest is never parsed as the bundled one.
            if (!IsPinnedBundleBytes(parent)) throw new LauncherException("随包基础清单摘要不匹配；不能把未知安装视作已更新。");
            return ParseManifest(parent, null, false, true);
        }
        private void InitializeBundledForOperation(CancellationToken token, Action<UpdateProgress> progress)
        {
            token.ThrowIfCancellationRequested();
            // Once a state file exists, first-use registration never runs again, even if that
            // state has no active generation.
            if (!HasBundledClient || File.Exists(statePath)) return;
            AssertFirstBundledRegistration();
            Manifest expected = ReadPinnedBundledManifest();
            string generation = Generation(this.Config.bundledGeneration);
            VerifyBundledInitialFiles(generation, expected, token, progress);
            // Cancellation is checked once more after verification so that a cancelled run never
            // records the bundle as active.
            token.ThrowIfCancellationRequested();
            SaveState(new State { activeGeneration = this.Config.bundledGeneration, channel = this.Config.channel });
            // Registration makes the bundle the active generation only; managed files still have
            // to pass the current-release check before launch.
            Log("Registered pinned bundled candidate after first-use defaults; managed files still require the current-release gate.");
        }
        public Manifest InitializeBundledClient(CancellationToken token, Action<UpdateProgress> progress)
        {
            using (AcquireLease(progress))
            {
                if (!HasBundledClient) return null;
                if (File.Exists(statePath))
                {
                    State state = ReadState();
                    // An existing state with no active generation is kept as it is; the bundled
                    // generation is not reinstated over it.
                    if (string.IsNullOrEmpty(state.activeGeneration)) { Report(progress, "bundle", "保留已有客户端状态；未自动重建活动代", 0, 0); return null; }
                    string activePath = Generation(state.activeGeneration);
                    Manifest active = ReadStoredManifest(activePath);
                    VerifyStoredManifestAuthority(activePath, active, state, true);
                    // A damaged active generation is an error rather than a reason to fall back to
                    // the older bundled generation.
                    if (!VerifyGenerationPure(activePath, active, token, progress)) throw new LauncherException("当前已安装客户端缺失或损坏；未退回旧基础代。");
                    Report(progress, "bundle", "本地客户端已校验；开始游戏仍须核验线上必需版本", 1, 1);
                    return active;
                }
                // This is the same first-install guard as AssertFirstBundledRegistration, and the
                // two must stay in step.
                string previousState = Path.Combine(data, "state.previous.json");
                EnsureNoReparse(previousState);
                if (File.Exists(previousState)) throw new LauncherException("发现已有状态备份但当前状态缺失，不能当作首次安装；请保留 data 目录恢复状态。");
                Manifest verified = VerifyBundledInternal(token, progress, true);
                token.ThrowIfCancellationRequested();
                State registered = new State { activeGeneration = this.Config.bundledGeneration, channel = this.Config.channel };
                SaveState(registered);
                Report(progress, "bundle", "随包基础客户端已校验；开始游戏仍须核验线上必需版本", 1, 1);
                Log("Registered pinned bundled client without granting a remote launch check.");
                return verified;
            }
        }
    }
}

/*
 * Describes the player's launch identity, either an offline nickname or the "microsoft" mode, and
 * saves it together with the chosen memory size. Each store keeps a small JSON file under data or
 * test-data, rejecting reparse points anywhere on its path and capping the file at 16 KiB. A save
 * holds an exclusive lock file, reads the current record, writes a temporary file, and swaps it in
 * with File.Replace. The old copy goes to a fixed previous backup, or to a uniquely named corrupt
 * backup when the old record could not be read. MemoryPolicy turns physical RAM into the allowed
 * and recommended heap sizes in MiB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelraRix
{
    /// <summary>
    /// mode is "offline" or "microsoft". nickname stays empty for "microsoft".
    /// </summary>
    public sealed class LaunchIdentity
    {
        public string mode { get; set; }
        public string nickname { get; set; }
        /// <summary>
        /// The default constructor does not validate, and its empty nickname would fail
        /// ValidateNickname, so Save refuses such an instance. Offline(name) validates first.
        /// </summary>
        public LaunchIdentity() { mode = "offline"; nickname = ""; }
        public static LaunchIdentity Microsoft() { return new LaunchIdentity { mode = "microsoft", nickname = "" }; }
        public static LaunchIdentity Offline(string name) { IdentityPreferencesStore.ValidateNickname(name); return new LaunchIdentity { mode = "offline", nickname = name }; }
    }

    /// <summary>
    /// The constructor's defaults are what Load returns when no file exists.
    /// </summary>
    public sealed class IdentityPreferences
    {
        public int schemaVersion { get; set; }
        public string mode { get; set; }
        public string nickname { get; set; }
        public string[] recentNicknames { get; set; }
        public IdentityPreferences()
        {
            schemaVersion = 2;
            mode = "offline";
            nickname = "";
            recentNicknames = new string[0];
        }
    }

    public sealed class IdentityPreferencesStore
    {
        private readonly string directory;
        private readonly string path;
        /// <summary>
        /// Caps the JSON text at 16*1024 characters and the nesting at 8 levels, in line with the
        /// file-size cap in Load.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };

        /// <summary>
        /// Checks the root and the data folder for reparse points before creating the folder. The
        /// preferences file itself is first touched by Load or Save.
        /// </summary>
        public IdentityPreferencesStore(string launcherRoot, bool testMode)
        {
            string root = Path.GetFullPath(launcherRoot);
            EnsureNoReparse(root);
            directory = Path.Combine(root, testMode ? "test-data" : "data");
            EnsureNoReparse(directory);
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "identity-preferences.json");
        }

        /// <summary>
        /// \A and \z reject a trailing newline, which $ would accept.
        /// </summary>
        public static void ValidateNickname(string name)
        {
            // Whitespace is tested first so it gets its own message. \A and \z anchor the whole
            // string, whereas $ would also match before a trailing newline. For example, "ab" is
            // too short, "Steve_01" passes, and "a b c" fails.
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("请输入离线游戏昵称，不能留空。");
            if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_]{3,16}\z")) throw new InvalidOperationException("昵称须为 3–16 位英文字母、数字或下划线，不能含空格或中文。");
        }

        /// <summary>
        /// The strict UTF-8 decoder throws on invalid bytes. The version is read from the raw dictionary
        /// before typed deserialization. Version 1's "pcl" mode maps to "microsoft". An empty nickname is
        /// allowed, and recents must be at most 8 distinct names. Every failure becomes the same message,
        /// and a loaded record always reports schemaVersion 2.
        /// </summary>
        public IdentityPreferences Load()
        {
            EnsureNoReparse(path);
            if (!File.Exists(path)) return new IdentityPreferences();
            try
            {
                // An oversized file is rejected before it is read. The strict decoder throws on
                // invalid UTF-8.
                if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException();
                string text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
                var raw = json.DeserializeObject(text) as Dictionary<string, object>;
                object version;
                // The untyped parse comes first because typed Deserialize would keep the
                // constructor's 2 when the key is missing. Only the raw dictionary shows whether
                // schemaVersion is present and is the integer 1 or 2.
                if (raw == null || !raw.TryGetValue("schemaVersion", out version) || !(version is int) || ((int)version != 1 && (int)version != 2)) throw new InvalidDataException();
                var stored = json.Deserialize<IdentityPreferences>(text);
                if (stored == null || stored.recentNicknames == null || stored.recentNicknames.Length > 8) throw new InvalidDataException();
                // Only version 1 maps "pcl" to "microsoft". Under version 2, "pcl" is rejected by
                // the next line.
                if (stored.schemaVersion == 1 && stored.mode == "pcl") stored.mode = "microsoft";
                if (stored.mode != "offline" && stored.mode != "microsoft") throw new InvalidDataException();
                if (!string.IsNullOrEmpty(stored.nickname)) ValidateNickname(stored.nickname);
                foreach (string recent in stored.recentNicknames) ValidateNickname(recent);
                // Duplicates are compared ordinally, so "Alex" and "alex" may both appear.
                if (stored.recentNicknames.Distinct(StringComparer.Ordinal).Count() != stored.recentNicknames.Length) throw new InvalidDataException();
                // The upgrade to version 2 happens only in memory. The file keeps its old form
                // until the next Save.
                stored.schemaVersion = 2;
                return stored;
            }
            catch (Exception)
            {
                // Every failure, including a rejected nickname, collapses into one message. Save
                // relies on this and treats any throw as an unreadable record.
                throw new InvalidOperationException("本地昵称记录无法读取。请重新选择昵称或微软正版；恢复时原记录会单独保留备份。");
            }
        }

        /// <summary>
        /// The lock file is held with FileShare.None for the whole read-modify-write. An unreadable
        /// existing file goes to a unique corrupt backup, so it never replaces previous.json. Recents start
        /// with the new offline name, then older names in order, without duplicates and capped at 8. For
        /// example, [abc, bob, cat] becomes [bob, abc, cat] when bob is chosen. Microsoft mode keeps the
        /// last nickname.
        /// </summary>
        public IdentityPreferences Save(LaunchIdentity identity)
        {
            if (identity == null || (identity.mode != "offline" && identity.mode != "microsoft")) throw new InvalidOperationException("请选择离线昵称或微软正版。");
            if (identity.mode == "offline") ValidateNickname(identity.nickname);
            string lockPath = Path.Combine(directory, "identity-preferences.lock");
            EnsureNoReparse(lockPath);
            // The exclusive share covers the whole read-modify-write. A second opener gets a
            // sharing-violation IOException instead of waiting. The lock file is never deleted.
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                bool recoverRejectedDocument = false;
                IdentityPreferences existing;
                try { existing = Load(); }
                catch { existing = new IdentityPreferences(); recoverRejectedDocument = File.Exists(path); }

                var recent = new List<string>();
                // Choosing "microsoft" keeps the previous nickname as it was.
                string selectedNickname = existing.nickname ?? "";
                if (identity.mode == "offline") { selectedNickname = identity.nickname; recent.Add(identity.nickname); }
                // The new nickname goes first, then older ones without duplicates, up to 8. For
                // example, recent [Alex, Steve] saved with offline Steve becomes [Steve, Alex],
                // while "microsoft" keeps [Alex, Steve].
                foreach (string oldName in existing.recentNicknames)
                    if (!recent.Contains(oldName, StringComparer.Ordinal) && recent.Count < 8) recent.Add(oldName);

                var updated = new IdentityPreferences
                {
                    mode = identity.mode,
                    nickname = selectedNickname,
                    recentNicknames = recent.ToArray()
                };
                string pending = Path.Combine(directory, ".identity-" + Guid.NewGuid().ToString("N") + ".tmp");
                string backup = recoverRejectedDocument ? NewCorruptBackupPath() : Path.Combine(directory, "identity-preferences.previous.json");
                EnsureNoReparse(path);
                EnsureNoReparse(backup);
                try
                {
                    byte[] data = new UTF8Encoding(false).GetBytes(json.Serialize(updated));
                    using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                    // Replace moves the current file to the backup name, overwriting any earlier
                    // previous.json.
                    if (File.Exists(path)) File.Replace(pending, path, backup);
                    else File.Move(pending, path);
                }
                finally { if (File.Exists(pending)) File.Delete(pending); }
                return updated;
            }
        }

        /// <summary>
        /// Tries up to 20 fresh GUID names. It throws an IOException before anything is written if
        /// all of them are taken.
        /// </summary>
        private string NewCorruptBackupPath()
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                string candidate = Path.Combine(directory, "identity-preferences.corrupt-" + Guid.NewGuid().ToString("N") + ".json");
                EnsureNoReparse(candidate);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
            throw new IOException("无法分配独立的昵称记录恢复备份，原记录保持不变。");
        }

        /// <summary>
        /// Walks from the full path up to the volume root and throws if any existing component
        /// carries the ReparsePoint attribute. Components that do not exist yet are skipped, so it
        /// can run before a file is created.
        /// </summary>
        public static void EnsureNoReparse(string path)
        {
            string full = Path.GetFullPath(path);
            for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("昵称偏好路径包含链接，已停止操作。");
                string parent = Path.GetDirectoryName(current);
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) return;
            }
        }
    }

    /// <summary>
    /// The struct must match the native layout, and Length must be set before the call.
    /// </summary>
    public static class MemoryPolicy
    {
        /// <summary>
        /// Mirrors the Windows MEMORYSTATUSEX layout, so the field order and types must stay as
        /// they are.
        /// </summary>
        private struct Status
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
        private static extern bool GlobalMemoryStatusEx(ref Status status);

        public const int Minimum = 2048;
        public const int Maximum = 32768;
        public const int Default = 10240;
        public const int SystemReserve = 2048;

        /// <summary>
        /// Returns 0 when the query fails; callers treat values of 0 or less as unknown.
        /// </summary>
        public static int GetTotalPhysicalMiB()
        {
            try
            {
                // GlobalMemoryStatusEx requires Length to hold the structure size before the call.
                var status = new Status { Length = (uint)Marshal.SizeOf(typeof(Status)) };
                if (GlobalMemoryStatusEx(ref status))
                    return (int)Math.Min(int.MaxValue, status.TotalPhysical / 1024UL / 1024UL);
            }
            catch { }
            // 0 means unknown. RecommendedMiB and Resolve treat any value of 0 or less as an
            // error.
            return 0;
        }

        /// <summary>
        /// Steps are 1 GiB from 2 to 16 GiB, then 2 GiB up to 32 GiB. So 17,408 is rejected and 18,432 is
        /// accepted.
        /// </summary>
        public static bool IsSelectable(int requestedMiB)
        {
            // For example, 9216 is allowed, 17408 is rejected because steps above 16 GiB are 2
            // GiB, 18432 is allowed, and 0 is rejected here.
            return requestedMiB >= Minimum && requestedMiB <= Maximum && requestedMiB % 1024 == 0 && (requestedMiB <= 16 * 1024 || requestedMiB % 2048 == 0);
        }

        /// <summary>
        /// Total minus the 2 GiB reserve, floored to whole GiB, capped at 32 GiB, and floored to an even
        /// GiB above 16. For example, 20,000 gives 17,952, then 17,408, then 16,384. A total of 16,300
        /// gives 13,312.
        /// </summary>
        public static int MaximumMiB(int totalMiB)
        {
            if (totalMiB <= 0) return 0;
            // Reserves 2 GiB, rounds down to whole GiB and caps at 32 GiB, then rounds to 2 GiB
            // steps above 16 GiB. For example, 20000 gives 17408, which becomes 16384.
            int raw = Math.Max(0, Math.Min(Maximum, ((totalMiB - SystemReserve) / 1024) * 1024));
            return raw <= 16 * 1024 ? raw : (raw / 2048) * 2048;
        }

        /// <summary>
        /// Half the total, floored to whole GiB, capped at 6 GiB and at the machine maximum. For example,
        /// 16,300 gives 7,168, then 6,144, while 8,192 gives 4,096. A total of 4,096 yields exactly 2,048,
        /// and anything lower throws.
        /// </summary>
        public static int RecommendedMiB(int totalMiB)
        {
            if (totalMiB <= 0) throw new InvalidOperationException("无法读取本机物理内存，暂不能确认安全上限；请重新打开启动器后再试。");
            if (MaximumMiB(totalMiB) < Minimum) throw new InvalidOperationException("本机物理内存不足：至少需要 4 GB，才能为游戏和 Windows 各保留 2 GB。");
            // Takes half the RAM in whole GiB, limited by the maximum and by 6 GiB. For example,
            // 8192 gives max 6144 and half 4096, so 4096; 16384 gives 6144.
            return Math.Max(Minimum, Math.Min(6144, Math.Min(MaximumMiB(totalMiB), (totalMiB / Minimum) * 1024)));
        }

        public static void ValidateSelection(int requestedMiB)
        {
            // 0 means automatic and is always accepted here.
            if (requestedMiB != 0 && !IsSelectable(requestedMiB)) throw new InvalidOperationException("请选择 2–16 GB（每 1 GB）或 18–32 GB（每 2 GB），也可选择自动推荐。");
        }

        /// <summary>
        /// An explicit choice above the machine maximum throws instead of being lowered. Zero resolves to
        /// the recommendation.
        /// </summary>
        public static int Resolve(int requestedMiB, int totalMiB)
        {
            ValidateSelection(requestedMiB);
            if (totalMiB <= 0) throw new InvalidOperationException("无法读取本机物理内存，暂不能确认安全上限；请重新打开启动器后再试。");
            int maximum = MaximumMiB(totalMiB);
            if (maximum < Minimum) throw new InvalidOperationException("本机物理内存不足：至少需要 4 GB，才能为游戏和 Windows 各保留 2 GB。");
            // Both a requested size and the recommended one must fit under the machine's maximum.
            int resolved = requestedMiB == 0 ? RecommendedMiB(totalMiB) : requestedMiB;
            if (resolved > maximum) throw new InvalidOperationException("当前设置 " + (resolved / 1024) + " GB 超出本机可选上限 " + (maximum / 1024) + " GB；请在设置中调低，至少为 Windows 保留 2 GB。");
            return resolved;
        }
    }

    public sealed class MemoryPreferencesStore
    {
        private readonly string directory;
        private readonly string path;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };

        public MemoryPreferencesStore(string launcherRoot, bool testMode)
        {
            string root = Path.GetFullPath(launcherRoot);
            IdentityPreferencesStore.EnsureNoReparse(root);
            directory = Path.Combine(root, testMode ? "test-data" : "data");
            IdentityPreferencesStore.EnsureNoReparse(directory);
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "runtime-preferences.json");
        }

        /// <summary>
        /// A missing file and a missing key both yield 10 GiB unvalidated against installed memory, which
        /// Resolve checks later. A stored 0 means automatic.
        /// </summary>
        private Dictionary<string, object> Read()
        {
            IdentityPreferencesStore.EnsureNoReparse(path);
            // A missing file yields the defaults, including MemoryPolicy.Default.
            if (!File.Exists(path)) return new Dictionary<string, object> { { "schemaVersion", 1 }, { "maxMemoryMiB", MemoryPolicy.Default } };
            if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException();
            var row = json.DeserializeObject(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path))) as Dictionary<string, object>;
            object version;
            if (row == null || !row.TryGetValue("schemaVersion", out version) || !(version is int) || (int)version != 1) throw new InvalidDataException();
            object raw;
            // A missing key also falls back to the default. A non-integer value is rejected.
            if (!row.TryGetValue("maxMemoryMiB", out raw)) { row["maxMemoryMiB"] = MemoryPolicy.Default; return row; }
            if (!(raw is int)) throw new InvalidDataException();
            MemoryPolicy.ValidateSelection((int)raw);
            return row;
        }

        public int Load()
        {
            // Any read failure, including a rejected value, becomes one message.
            try { return (int)Read()["maxMemoryMiB"]; }
            catch { throw new InvalidOperationException("运行内存偏好无法读取。请重新选择；保存时会保留原记录备份。"); }
        }

        /// <summary>
        /// The payload is capped at the same 16,384 bytes that Read accepts. Unknown keys in a readable
        /// document are kept. The reparse check is repeated just before the replace.
        /// </summary>
        public void Save(int requestedMiB)
        {
            MemoryPolicy.ValidateSelection(requestedMiB);
            string lockPath = Path.Combine(directory, "runtime-preferences.lock");
            IdentityPreferencesStore.EnsureNoReparse(lockPath);
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                bool recoverRejectedDocument = false;
                Dictionary<string, object> values;
                // Other keys from a readable file are kept. Only maxMemoryMiB changes.
                try { values = Read(); } catch { values = new Dictionary<string, object> { { "schemaVersion", 1 } }; recoverRejectedDocument = File.Exists(path); }
                values["maxMemoryMiB"] = requestedMiB;
                string pending = Path.Combine(directory, ".runtime-" + Guid.NewGuid().ToString("N") + ".tmp");
                // An unreadable file gets a unique corrupt backup name, so previous.json is not
                // overwritten with it.
                string backup = Path.Combine(directory, recoverRejectedDocument ? "runtime-preferences.corrupt-" + Guid.NewGuid().ToString("N") + ".json" : "runtime-preferences.previous.json");
                IdentityPreferencesStore.EnsureNoReparse(path); IdentityPreferencesStore.EnsureNoReparse(backup);
                try
                {
                    byte[] data = new UTF8Encoding(false).GetBytes(json.Serialize(values));
                    // The serialized form must fit the same 16 KiB cap that Read enforces.
                    if (data.Length > 16 * 1024) throw new IOException("运行内存偏好过大，未保存。");
                    using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                    // The path is checked again right before the swap.
                    IdentityPreferencesStore.EnsureNoReparse(path);
                    if (File.Exists(path)) File.Replace(pending, path, backup); else File.Move(pending, path);
                }
                finally { if (File.Exists(pending)) File.Delete(pending); }
            }
        }
    }
}

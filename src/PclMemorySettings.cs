/*
 * Stores a per-version memory size in PCL's Setup.ini as the slider position PCL keeps there.
 * Apply validates the size and profile name, reads the current file through ReadBounded, has
 * Rewrite produce the new bytes, and swaps in a temporary copy only when the content differs.
 * Rewrite touches only the VersionRamType and VersionRamCustom lines, keeping the encoding,
 * byte-order mark, other lines and line endings. Failures before the final swap leave the original
 * file in place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TelraRix;

namespace TelraRix
{
    public static class PclMemorySettings
    {
        public static int SliderIndex(int memoryMiB)
        {
            if (!MemoryPolicy.IsSelectable(memoryMiB))
            {
                throw new LauncherException("PCL 游戏内存支持 2–16 GB（每 1 GB）与 18–32 GB（每 2 GB）。");
            }
            // Integer division truncates to whole gigabytes. For example, 2048 MiB gives 13, 8192
            // gives 25, 9216 gives 26, 16384 gives 33, 18432 gives 34 and 32768 gives 41, so the
            // three ranges join without gaps.
            int gb = memoryMiB / 1024;
            if (gb <= 8)
            {
                return gb * 2 + 9;
            }
            if (gb <= 16)
            {
                return gb + 17;
            }
            return 33 + (gb - 16) / 2;
        }

        public static void Apply(string generationRoot, string profile, int memoryMiB, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The slider is computed first, so an invalid size fails before the profile or the
            // disk is examined.
            int slider = SliderIndex(memoryMiB);
            // The profile becomes a path segment, so only a plain token is allowed, and "." or
            // ".." are refused to keep the target under versions.
            if (string.IsNullOrEmpty(profile) || !Regex.IsMatch(profile, @"\A[A-Za-z0-9._-]+\z") || profile == "." || profile == "..")
            {
                throw new LauncherException("配套版本名称无效，未保存 PCL 内存设置。");
            }
            string generation = Path.GetFullPath(generationRoot);
            IdentityPreferencesStore.EnsureNoReparse(generation);
            if (!Directory.Exists(generation))
            {
                throw new LauncherException("配套客户端目录不存在。");
            }
            string pcl = Path.Combine(generation, "versions", profile, "PCL");
            string setup = Path.Combine(pcl, "Setup.ini");
            IdentityPreferencesStore.EnsureNoReparse(setup);
            if (Directory.Exists(setup))
            {
                throw new LauncherException("PCL 内存配置路径被目录占用。");
            }
            // Null here means Setup.ini does not exist yet; Rewrite then builds a fresh file.
            byte[] original = ReadBounded(setup);
            byte[] replacement = Rewrite(original, slider);
            token.ThrowIfCancellationRequested();
            // Nothing is written when the rewrite reproduces the file byte for byte, for example
            // when the same slider is already stored.
            if (original != null && original.SequenceEqual(replacement))
            {
                return;
            }
            Directory.CreateDirectory(pcl);
            IdentityPreferencesStore.EnsureNoReparse(pcl);
            // The unique temporary name beside the target keeps the later move on the same
            // directory, and CreateNew refuses any existing file.
            string temporary = setup + ".ln-memory-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(replacement, 0, replacement.Length);
                    stream.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                IdentityPreferencesStore.EnsureNoReparse(setup);
                // Re-reading catches edits made since the first read; the save aborts rather than
                // overwrite them.
                byte[] current = ReadBounded(setup);
                if ((original == null) != (current == null) || original != null && !original.SequenceEqual(current))
                {
                    throw new LauncherException("PCL 设置在保存期间发生变化，已保留原设置；请关闭 PCL 后重试。");
                }
                token.ThrowIfCancellationRequested();
                // File.Replace requires an existing destination, so a first-time save moves the
                // temporary file instead.
                if (original == null)
                {
                    File.Move(temporary, setup);
                }
                else
                {
                    File.Replace(temporary, setup, null, true);
                }
            }
            finally
            {
                // After a successful move or replace the temporary file is gone, so this only
                // cleans up after an exception or cancellation.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        private static byte[] ReadBounded(string path)
        {
            IdentityPreferencesStore.EnsureNoReparse(path);
            if (!File.Exists(path))
            {
                return null;
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files over 1 MiB are refused, which bounds memory use and the int cast below.
                if (stream.Length > 1048576)
                {
                    throw new LauncherException("PCL 版本设置过大，已保留原文件，未更改内存。");
                }
                byte[] data = new byte[(int)stream.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so it loops; a zero read before the
                // expected length means the file shrank.
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    offset += read;
                }
                return data;
            }
        }

        private static byte[] Rewrite(byte[] original, int slider)
        {
            byte[] old = original ?? new byte[0];
            int prefix = 0;
            // Strict UTF-8 without BOM is the default, and it throws on invalid bytes instead of
            // substituting them.
            Encoding encoding = new UTF8Encoding(false, true);
            // UTF-32 BOMs are checked first because the little-endian one begins with FF FE and
            // would otherwise pass as UTF-16.
            if (old.Length >= 4
                && ((old[0] == 0xFF && old[1] == 0xFE && old[2] == 0x00 && old[3] == 0x00)
                    || (old[0] == 0x00 && old[1] == 0x00 && old[2] == 0xFE && old[3] == 0xFF)))
            {
                throw new LauncherException("PCL 版本设置编码不受支持，已保留原文件。");
            }
            // A recognised BOM is skipped for decoding, and its length is kept in prefix so the
            // bytes are copied back unchanged.
            if (old.Length >= 3 && old[0] == 0xEF && old[1] == 0xBB && old[2] == 0xBF)
            {
                prefix = 3;
            }
            else if (old.Length >= 2 && old[0] == 0xFF && old[1] == 0xFE)
            {
                prefix = 2;
                encoding = new UnicodeEncoding(false, false, true);
            }
            else if (old.Length >= 2 && old[0] == 0xFE && old[1] == 0xFF)
            {
                prefix = 2;
                encoding = new UnicodeEncoding(true, false, true);
            }
            string text;
            try
            {
                text = encoding.GetString(old, prefix, old.Length - prefix);
            }
            catch (DecoderFallbackException)
            {
                throw new LauncherException("PCL 版本设置编码损坏，已保留原文件。");
            }
            // A NUL usually means a wrong encoding, such as BOM-less UTF-16 text decoded as UTF-8.
            if (text.IndexOf('\0') >= 0)
            {
                throw new LauncherException("PCL 版本设置包含无效内容，已保留原文件。");
            }
            StringBuilder rewritten = new StringBuilder(text.Length + 64);
            bool setType = false;
            bool setSlider = false;
            string suffix = null;
            int position = 0;
            // Lines split on \r\n, a lone \r or a lone \n, and each line's own terminator is kept
            // so untouched lines are reproduced exactly.
            while (position < text.Length)
            {
                int lineEnd = position;
                while (lineEnd < text.Length && text[lineEnd] != '\r' && text[lineEnd] != '\n')
                {
                    lineEnd++;
                }
                int nextLine = lineEnd;
                if (nextLine < text.Length && text[nextLine] == '\r')
                {
                    nextLine++;
                }
                if (nextLine < text.Length && text[nextLine] == '\n')
                {
                    nextLine++;
                }
                string line = text.Substring(position, lineEnd - position);
                string lineSuffix = text.Substring(lineEnd, nextLine - lineEnd);
                if (suffix == null && lineSuffix.Length > 0)
                {
                    suffix = lineSuffix;
                }
                if (line.StartsWith("VersionRamType:", StringComparison.Ordinal))
                {
                    // Only the first matching line is replaced, and later duplicates are dropped;
                    // the match is ordinal and must start the line.
                    if (!setType)
                    {
                        rewritten.Append("VersionRamType:1").Append(lineSuffix);
                        setType = true;
                    }
                }
                else if (line.StartsWith("VersionRamCustom:", StringComparison.Ordinal))
                {
                    if (!setSlider)
                    {
                        rewritten.Append("VersionRamCustom:").Append(slider.ToString(CultureInfo.InvariantCulture)).Append(lineSuffix);
                        setSlider = true;
                    }
                }
                else
                {
                    rewritten.Append(line).Append(lineSuffix);
                }
                position = nextLine;
            }
            // A file with no line breaks, including a new one, falls back to \r\n.
            string newline = suffix ?? "\r\n";
            if (!setType || !setSlider)
            {
                // For example, "A:1\nVersionRamCustom:5" with slider 25 becomes
                // "A:1\nVersionRamCustom:25", gets "\n" here, and then "VersionRamType:1\n" is
                // appended.
                if (rewritten.Length > 0 && rewritten[rewritten.Length - 1] != '\n' && rewritten[rewritten.Length - 1] != '\r')
                {
                    rewritten.Append(newline);
                }
                if (!setType)
                {
                    rewritten.Append("VersionRamType:1").Append(newline);
                }
                if (!setSlider)
                {
                    rewritten.Append("VersionRamCustom:").Append(slider.ToString(CultureInfo.InvariantCulture)).Append(newline);
                }
            }
            byte[] body = encoding.GetBytes(rewritten.ToString());
            byte[] result = new byte[prefix + body.Length];
            if (prefix > 0)
            {
                Buffer.BlockCopy(old, 0, result, 0, prefix);
            }
            Buffer.BlockCopy(body, 0, result, prefix, body.Length);
            return result;
        }
    }
}

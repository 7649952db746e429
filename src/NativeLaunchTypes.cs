/*
 * Defines the data a game launch passes around: a player identity, user launch options, the
 * resulting launch plan and a dedicated exception type. CreateOffline builds offline identities
 * locally, deriving a stable UUID from the name, while online fields are only settable properties
 * here. GameIdentity and NativeLaunchPlan override ToString, so logging them prints a fixed text
 * or the pre-redacted summary rather than tokens or start info.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelraRix
{
    public sealed class GameIdentity
    {
        public bool IsOnline { get; set; }
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string AccessToken { get; set; }
        public string UserType { get; set; }
        public string Xuid { get; set; }
        public string ClientId { get; set; }

        public static GameIdentity CreateOffline(string name)
        {
            // Null, or anything other than 3–16 ASCII letters, digits and underscores, is
            // rejected; \A and \z anchor the whole string so a trailing newline cannot slip past.
            if (name == null || !Regex.IsMatch(name, @"\A[A-Za-z0-9_]{3,16}\z"))
            {
                throw new NativeLaunchException("离线昵称须为 3–16 位英文字母、数字或下划线。");
            }
            byte[] digest;
            using (MD5 md5 = MD5.Create())
            {
                digest = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
            }
            // Forcing the version nibble to 3 and the RFC 4122 variant bits to 10 turns the MD5
            // digest into a name-based UUID, so the same name always yields the same UUID.
            digest[6] = (byte)((digest[6] & 0x0F) | 0x30);
            digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
            return new GameIdentity
            {
                IsOnline = false,
                Name = name,
                Uuid = Hex(digest),
                AccessToken = "0",
                UserType = "legacy",
                Xuid = "",
                ClientId = "",
            };
        }

        private static string Hex(byte[] bytes)
        {
            // Produces 32 lowercase hex digits with no dashes; for example, bytes 0A 1B become
            // "0a1b".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        public override string ToString()
        {
            return IsOnline ? "Verified Microsoft Minecraft identity (token redacted)" : "Offline identity";
        }
    }

    public sealed class NativeLaunchOptions
    {
        public int MaxMemoryMiB { get; set; }
        public bool UseCustomResolution { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public NativeLaunchOptions()
        {
            Width = 1280;
            Height = 720;
        }
    }

    public sealed class NativeLaunchPlan
    {
        public ProcessStartInfo StartInfo { get; internal set; }
        public string MainClass { get; internal set; }
        public string[] ClassPath { get; internal set; }
        public int NativeArchiveCount { get; internal set; }
        public string NativesDirectory { get; internal set; }
        public string SessionDirectory { get; internal set; }
        public string RedactedSummary { get; internal set; }
        public int HeapMiB { get; internal set; }

        public override string ToString()
        {
            return RedactedSummary;
        }
    }

    public sealed class NativeLaunchException : Exception
    {
        public NativeLaunchException(string message) : base(message) { }
        public NativeLaunchException(string message, Exception inner) : base(message, inner) { }
    }
}

/*
 * The engine's data: launcher.json (Config), the signed release manifest and its entries, the
 * persisted client state, the generation and Connector cache ownership markers, and the progress
 * reports and errors that the window shows. The lowercase members are the JSON names that
 * JavaScriptSerializer reads and writes.
 */
using System;

namespace TelraRix
{
    /// <summary>
    /// A missing launcher.json yields these defaults, which pass the schema and channel checks.
    /// </summary>
    public sealed class Config
    {
        public int schemaVersion { get; set; }
        public string channel { get; set; }
        public bool testOnly { get; set; }
        public string manifestUrl { get; set; }
        public string publicKeyXml { get; set; }
        public string launchMode { get; set; }
        public string minecraftProfile { get; set; }
        public string launchRelativePath { get; set; }
        public string launchArguments { get; set; }
        public string launchWorkingDirectory { get; set; }
        public string fixtureMarkerSha256 { get; set; }
        public string officialLoginProvider { get; set; }
        public string pclRelativePath { get; set; }
        public string pclSha256 { get; set; }
        public string bundledGeneration { get; set; }
        public string bundledManifestSha256 { get; set; }
        public bool allowVersionedReleaseDocuments { get; set; }
        public string[] allowedManagedRoots { get; set; }
        public string[] strictManagedRoots { get; set; }
        public string[] allowedDefaultRoots { get; set; }
        public string[] protectedPaths { get; set; }
        public string[] bundledInitialPaths { get; set; }
        public string[] publicManagedExceptions { get; set; }
        public InitialFile[] initialFiles { get; set; }
        public Config()
        {
            schemaVersion = 1;
            channel = "stable";
        }
    }

    /// <summary>
    /// A first-use settings seed whose content is Base64 text.
    /// </summary>
    public sealed class InitialFile
    {
        public string path { get; set; }
        public string contentBase64 { get; set; }
    }

    /// <summary>
    /// RawBytes, Signature and manifestSha256 are attached after parsing; they are not read from
    /// the manifest itself.
    /// </summary>
    public sealed class Manifest
    {
        public int schemaVersion { get; set; }
        public string version { get; set; }
        public string channel { get; set; }
        public long releaseSequence { get; set; }
        public string publishedUtc { get; set; }
        public string expiresUtc { get; set; }
        public string baseManifestSha256 { get; set; }
        public string announcement { get; set; }
        public ManifestFile[] files { get; set; }
        public ManifestFile[] defaultFiles { get; set; }
        public ManifestFile[] initialExtras { get; set; }
        public string manifestSha256 { get; set; }
        public byte[] RawBytes { get; set; }
        public byte[] Signature { get; set; }
    }

    /// <summary>
    /// Either a download (url, optionally split into chunks) or a reference into the bundled base
    /// generation (basePath).
    /// </summary>
    public sealed class ManifestFile
    {
        public string path { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string url { get; set; }
        public string basePath { get; set; }
        public ManifestChunk[] chunks { get; set; }
    }

    public sealed class ManifestChunk
    {
        public long size { get; set; }
        public string sha256 { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// data/state.json. highSequence and highManifestHash hold the newest release accepted on the
    /// channel; a pending transaction id and hash name an update that must be recovered.
    /// </summary>
    public sealed class State
    {
        public int schemaVersion { get; set; }
        public string channel { get; set; }
        public string activeGeneration { get; set; }
        public string activeManifestHash { get; set; }
        public string previousGeneration { get; set; }
        public long highSequence { get; set; }
        public string highManifestHash { get; set; }
        public string pendingTransactionId { get; set; }
        public string pendingTransactionHash { get; set; }
        public State() { schemaVersion = 1; }
    }

    /// <summary>
    /// The .ln-generation.json marker that ties a generation directory to its manifest.
    /// </summary>
    public sealed class GenerationOwnership
    {
        public int schemaVersion { get; set; }
        public string owner { get; set; }
        public string generationId { get; set; }
        public string manifestSha256 { get; set; }
    }

    /// <summary>
    /// The ownership.json of a moved Connector cache, with the snapshot of its payload.
    /// </summary>
    public sealed class ConnectorCacheBackup
    {
        public int schemaVersion { get; set; }
        public string owner { get; set; }
        public string backupId { get; set; }
        public string profile { get; set; }
        public string connectorSha256 { get; set; }
        public string manifestSha256 { get; set; }
        public string createdUtc { get; set; }
        public ManifestFile[] files { get; set; }
        public string[] directories { get; set; }
    }

    public sealed class UpdateProgress
    {
        public string Phase { get; set; }
        public string Message { get; set; }
        public long Completed { get; set; }
        public long Total { get; set; }
    }

    /// <summary>
    /// Reason names a condition the window handles on its own, such as "client-java-running".
    /// </summary>
    public sealed class LauncherException : Exception
    {
        public string Reason { get; private set; }
        public LauncherException(string message) : base(message) { }
        public LauncherException(string message, Exception inner) : base(message, inner) { }
        public LauncherException(string message, Exception inner, string reason) : base(message, inner) { Reason = reason; }
    }
}

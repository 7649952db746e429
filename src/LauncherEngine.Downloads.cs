/*
 * Downloads, verifies and caches update files, checks relative paths and classifies them as
 * managed or protected, and prunes old Connector cache backups. A file without chunks is streamed
 * into a uniquely named part file. Its length and SHA-256 are checked before it is moved to a blob
 * named by its hash. A chunked file has each chunk fetched that way, then is rebuilt from
 * re-verified chunks and hashed again as a whole. Pruning keeps the two newest owned backups. It
 * deletes an older one only if its marker and a fresh snapshot of its payload still match exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace TelraRix {
 public sealed partial class LauncherEngine {
  ConnectorCacheBackup SnapshotConnectorCache(string directory,CancellationToken token){
   // Walks the tree with an explicit stack and rejects reparse points at every level. Files and
   // directories share one entry count. The byte check `bytes>Max-size` avoids overflow: with a
   // cap of 100, bytes 90 and size 20 give 90>80, which throws before the add. Every file is
   // hashed, so a snapshot costs a full read of the tree.
   EnsureNoReparse(directory);var files=new List<ManifestFile>();var directories=new List<string>();var pending=new Stack<string>();pending.Push(directory);long bytes=0;int entries=0;
   while(pending.Count>0){token.ThrowIfCancellationRequested();var current=pending.Pop();EnsureNoReparse(current);
    foreach(var child in Directory.GetDirectories(current)){EnsureNoReparse(child);var relative=Relative(directory,child);ValidateRelative(relative);if(++entries>MaxConnectorCacheEntries)throw new LauncherException("Connector 缓存条目过多，未自动移动。");directories.Add(relative);pending.Push(child);}
    foreach(var file in Directory.GetFiles(current)){token.ThrowIfCancellationRequested();EnsureNoReparse(file);var relative=Relative(directory,file);ValidateRelative(relative);var size=new FileInfo(file).Length;if(++entries>MaxConnectorCacheEntries||bytes>MaxConnectorCacheBytes-size)throw new LauncherException("Connector 缓存超过自动备份上限，未启动游戏。");bytes+=size;files.Add(new ManifestFile{path=relative,size=size,sha256=HashFile(file,token,null)});}
   }
   // Ordinal sorting makes two snapshots of the same tree identical element by element, which the
   // index-wise comparison in PruneConnectorBackups depends on.
   return new ConnectorCacheBackup{files=files.OrderBy(f=>f.path,StringComparer.Ordinal).ToArray(),directories=directories.OrderBy(p=>p,StringComparer.Ordinal).ToArray()};
  }
  /// <summary>
  /// Never throws. Every failure, per backup or overall, becomes a cleanup warning, and the
  /// affected backups stay on disk.
  /// </summary>
  void PruneConnectorBackups(string backupRoot,Action<UpdateProgress> progress){
   try{EnsureNoReparse(backupRoot);var owned=new List<KeyValuePair<string,ConnectorCacheBackup>>();var roots=Directory.GetDirectories(backupRoot);if(roots.Length>64)throw new LauncherException("Connector 缓存备份目录过多，请管理员检查。");
    // A directory counts as owned only if its name is "c-" plus 16 lowercase hex digits and its
    // marker (read with a 4 MiB cap) matches this profile, owner and connector hash. The root must
    // also hold nothing but the marker and payload. Anything else is kept with a warning rather
    // than deleted.
    foreach(var root in roots){try{EnsureNoReparse(root);var id=Path.GetFileName(root);if(!Regex.IsMatch(id,"\\Ac-[a-f0-9]{16}\\z"))throw new LauncherException("非本程序缓存备份");var marker=SafePath(root,"ownership.json");var payload=SafePath(root,"payload");var recorded=ReadJson<ConnectorCacheBackup>(ReadBoundedFile(marker,4*1024*1024));DateTimeOffset created;if(recorded==null||recorded.schemaVersion!=1||recorded.owner!=ConnectorBackupOwner||recorded.backupId!=id||recorded.profile!=ConnectorProfile||recorded.connectorSha256!=ConnectorHash||recorded.manifestSha256==null||!Regex.IsMatch(recorded.manifestSha256,"\\A[a-f0-9]{64}\\z")||!DateTimeOffset.TryParse(recorded.createdUtc,out created)||recorded.files==null||recorded.directories==null||recorded.files.Length+recorded.directories.Length>MaxConnectorCacheEntries||!Directory.Exists(payload)||Directory.GetFileSystemEntries(root).Any(p=>p!=marker&&p!=payload))throw new LauncherException("缓存备份归属无法确认");owned.Add(new KeyValuePair<string,ConnectorCacheBackup>(root,recorded));}catch{CleanupWarning(progress,"保留无法核验归属的 Connector 缓存备份。");}}
    // Newest createdUtc first, with ties broken by path descending. Skip(2) keeps the two newest,
    // so with four owned backups only the two oldest are pruned.
    foreach(var old in owned.OrderByDescending(p=>DateTimeOffset.Parse(p.Value.createdUtc)).ThenByDescending(p=>p.Key,StringComparer.Ordinal).Skip(2)){
     // Re-checks that the backup sits directly under backupRoot before anything is deleted.
     try{var root=old.Key;var payload=SafePath(root,"payload");var marker=SafePath(root,"ownership.json");EnsureNoReparse(root);if(!string.Equals(Path.GetDirectoryName(root),backupRoot,StringComparison.OrdinalIgnoreCase))throw new LauncherException("缓存备份越界");
      var current=SnapshotConnectorCache(payload,CancellationToken.None);var recorded=old.Value;
      // The comparison is by position, so the recorded lists must be in the same ordinal order the
      // snapshot produces. Any difference in order, size, hash or count marks the backup as
      // modified, and it is kept.
      if(!current.directories.SequenceEqual(recorded.directories,StringComparer.Ordinal)||current.files.Length!=recorded.files.Length||current.files.Where((f,i)=>recorded.files[i]==null||f.path!=recorded.files[i].path||f.size!=recorded.files[i].size||f.sha256!=recorded.files[i].sha256).Any())throw new LauncherException("缓存备份已被修改");
      if(Directory.GetFileSystemEntries(root).Any(p=>p!=marker&&p!=payload))throw new LauncherException("缓存备份含额外文件");
      // Only files listed in the fresh snapshot are deleted. A file added after the snapshot makes
      // a later non-recursive directory delete fail, and the backup is kept.
      foreach(var file in current.files){var target=SafePath(payload,file.path);EnsureNoReparse(target);File.Delete(target);}
      // A child path is always longer than its parent, so longest-first removes children before
      // parents, which the non-recursive Directory.Delete needs.
      foreach(var dir in current.directories.OrderByDescending(p=>p.Length)){var target=SafePath(payload,dir);EnsureNoReparse(target);Directory.Delete(target,false);}
      Directory.Delete(payload,false);EnsureNoReparse(marker);File.Delete(marker);Directory.Delete(root,false);
     }catch{CleanupWarning(progress,"保留已改变或无法安全清理的 Connector 缓存备份。");}
    }
   }catch{CleanupWarning(progress,"Connector 缓存备份保留待检查；当前生成缓存已移出游戏目录。");}
  }
  Manifest ReadStoredManifest(string dir) {
   // The manifest is read under MaxManifestBytes and the optional signature under 8192 bytes. A
   // missing signature file is passed on as null.
   var manifestPath=Path.Combine(dir,".ln-manifest.json");EnsureNoReparse(manifestPath);var bytes=ReadBoundedFile(manifestPath,MaxManifestBytes);var signaturePath=Path.Combine(dir,".ln-manifest.sig");var signature=File.Exists(signaturePath)?ReadBoundedFile(signaturePath,8192):null;return ParseManifest(bytes,signature,false,IsPinnedBundleBytes(bytes));
 }

  /// <summary>
  /// Returns the path of a cached file whose size and SHA-256 match the manifest entry. Base
  /// references are refused because they cannot be downloaded.
  /// </summary>
  string GetBlob(Manifest m,ManifestFile f,CancellationToken token,Action<UpdateProgress> progress,long prior,long total){
   if(IsBaseReference(f))throw new LauncherException("基础包引用不能下载；请修复本机固定完整基础包："+f.path);
   if(f.chunks==null)return GetDownloadedBlob(f,".blob",token,progress,prior,total);
   // The assembled result is cached by its full-file hash, so a later call with the same entry
   // skips both downloading and rebuilding.
   var assembled=Path.Combine(cacheRoot,f.sha256+".blob");EnsureNoReparse(assembled);
   if(FileMatches(assembled,f,token,null)){Report(progress,"cache","复用已完整校验的文件缓存 "+f.path,prior+f.size,total);return assembled;}
   // A GUID in the temporary name, together with FileMode.CreateNew, keeps concurrent or leftover
   // attempts from sharing a file. The finally block removes it on any failure.
   var temporary=Path.Combine(cacheRoot,f.sha256+"."+Guid.NewGuid().ToString("N")+".assemble.part");EnsureNoReparse(temporary);
   // Passing prior plus bytes already fetched keeps overall progress rising across chunks. A chunk
   // that is already cached still advances it by its full size.
   try{var chunkFiles=new List<string>();long assembledBytes=0;for(int i=0;i<f.chunks.Length;i++){token.ThrowIfCancellationRequested();var c=f.chunks[i];
      // The one-based "(分片 i/n)" label is only used in messages. Verification uses the chunk's own
      // size and hash.
      var chunk=new ManifestFile{path=f.path+"（分片 "+(i+1).ToString(CultureInfo.InvariantCulture)+"/"+f.chunks.Length.ToString(CultureInfo.InvariantCulture)+"）",size=c.size,sha256=c.sha256,url=c.url};
      chunkFiles.Add(GetDownloadedBlob(chunk,".chunk",token,progress,prior+assembledBytes,total));assembledBytes+=c.size;
     }
     token.ThrowIfCancellationRequested();long copied=0;
     // Each chunk is hashed again while being copied, so a cache file changed after download fails
     // here. Assembly progress is measured against the file size, not the overall total.
     using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,MaxChunksPerFile,FileOptions.WriteThrough)){for(int i=0;i<f.chunks.Length;i++){CopyVerifiedChunk(chunkFiles[i],output,f.chunks[i],token);copied+=f.chunks[i].size;Report(progress,"assemble","重组并校验文件 "+f.path,copied,f.size);}output.Flush(true);}
     token.ThrowIfCancellationRequested();
     // Checking the whole file catches a manifest whose chunks verify one by one but do not add up
     // to the declared file.
     if(new FileInfo(temporary).Length!=f.size||HashFile(temporary,token,null)!=f.sha256)throw new LauncherException("分片重组后的完整文件 SHA-256 不匹配，未安装："+f.path);
     EnsureNoReparse(assembled);
     // The existing blob is deleted first because File.Move fails when the destination exists.
     if(File.Exists(assembled))File.Delete(assembled);File.Move(temporary,assembled);Report(progress,"assemble","分片与完整文件均已通过 SHA-256 校验 "+f.path,f.size,f.size);return assembled;
   }finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// Budgets twice the file size for a whole download and three times for a chunked one. For
  /// example, 100 bytes budgets 200 whole or 300 chunked.
  /// </summary>
  static long DownloadDiskBudget(ManifestFile f){return f.size*(f.chunks==null?2L:3L);}
  static void CopyVerifiedChunk(string path,Stream output,ManifestChunk chunk,CancellationToken token,Action<long> onBytesCopied=null){
   // The buffer is MaxChunksPerFile bytes, the same size used for the FileStream buffer.
   EnsureNoReparse(path);using(var sha=SHA256.Create()){using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,MaxChunksPerFile,FileOptions.SequentialScan)){
    var buffer=new byte[MaxChunksPerFile];long copied=0;int read;var copyClock=Stopwatch.StartNew();
    while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();if(copied>chunk.size-read)throw new LauncherException("缓存分片超过清单长度，未重组安装。");sha.TransformBlock(buffer,0,read,buffer,0);output.Write(buffer,0,read);copied+=read;
     // The callback is throttled to at most once per 100 ms, plus a final call when the chunk
     // completes.
     if(onBytesCopied!=null&&(copyClock.ElapsedMilliseconds>=100||copied==chunk.size)){onBytesCopied(copied);copyClock.Restart();}}
    token.ThrowIfCancellationRequested();
    // Bytes are already written to output before a mismatch is detected. The caller must discard
    // the output when this throws, as GetBlob's finally block does.
    sha.TransformFinalBlock(new byte[0],0,0);if(copied!=chunk.size||BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()!=chunk.sha256)throw new LauncherException("缓存分片校验失败，请重试；未切换客户端。");
   }}
  }
  /// <summary>
  /// Cache hits are looked up by hash plus extension, so ".blob" and ".chunk" entries with the same
  /// hash stay separate.
  /// </summary>
  string GetDownloadedBlob(ManifestFile f,string extension,CancellationToken token,Action<UpdateProgress> progress,long prior,long total){
   if(IsBaseReference(f))throw new LauncherException("基础包引用不能通过下载缓存替代；请修复配套完整基础包："+f.path);
   string blob=Path.Combine(cacheRoot,f.sha256+extension);EnsureNoReparse(blob);if(FileMatches(blob,f,token,null)){Report(progress,"cache","复用已校验下载缓存 "+f.path,prior+f.size,total);return blob;}
   string part=Path.Combine(cacheRoot,f.sha256+"."+Guid.NewGuid().ToString("N")+".part");
   try{using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,MaxChunksPerFile,FileOptions.WriteThrough)){
    // In test mode the entry's url is resolved with SafePath against the test manifest's directory
    // instead of the network.
    if(IsTestMode){var path=SafePath(Path.GetDirectoryName(testManifest),f.url);using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))CopyBounded(input,output,f,token,progress,prior,total);}
    else{var source=ProductionSource();var uri=new Uri(source,f.url);if(uri.Scheme!=Uri.UriSchemeHttps||uri.Host!=source.Host||uri.Port!=source.Port)throw new LauncherException("更新文件不能离开已配置 HTTPS 源。");var request=NewRequest(uri);using(token.Register(request.Abort))using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=f.size))throw new LauncherException("下载响应长度或状态无效："+f.path);using(var input=response.GetResponseStream())CopyBounded(input,output,f,token,progress,prior,total);}}
    output.Flush(true);}
    // The length and hash are checked only after Flush(true), so what is verified is the data on
    // disk.
    if(new FileInfo(part).Length!=f.size||HashFile(part,token,null)!=f.sha256)throw new LauncherException("下载文件 SHA-256 不匹配，未安装："+f.path);
    if(File.Exists(blob))File.Delete(blob);File.Move(part,blob);return blob;
   }catch(WebException ex){token.ThrowIfCancellationRequested();throw new LauncherException("下载失败，请检查网络并重试；未切换客户端。",ex);}finally{if(File.Exists(part))File.Delete(part);}
  }
  void CopyBounded(Stream input,Stream output,ManifestFile f,CancellationToken token,Action<UpdateProgress> progress,long prior,long total,string phase="download",string label="下载 "){
   var buffer=new byte[MaxChunksPerFile];long copied=0;int read;var clock=Stopwatch.StartNew();
   var labelText=label+f.path;
   // A block that would exceed the manifest size is rejected before it is written: with size 10,
   // copied 8 and read 4, 8>6 throws. Progress is reported on the first block, on completion and
   // otherwise at most every 100 ms.
   while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();if(copied>f.size-read)throw new LauncherException("下载内容超过清单大小："+f.path);output.Write(buffer,0,read);copied+=read;if(copied==read||copied==f.size||clock.ElapsedMilliseconds>=100){Report(progress,phase,labelText,prior+copied,total);clock.Restart();}}
   token.ThrowIfCancellationRequested();if(copied!=f.size)throw new LauncherException("下载不完整："+f.path);
  }
  byte[] FetchSmall(Uri uri,int max,CancellationToken token){
   // Unlike downloads, small fetches accept gzip or deflate. The size limit below is applied to
   // the decompressed bytes actually read, not just to the header.
   var request=NewRequest(uri);request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
   // A missing ContentLength (-1) passes the header check, so the streaming check is the real
   // bound.
   try{using(token.Register(request.Abort))using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>max)throw new LauncherException("更新清单响应异常或超出大小上限。");using(var input=response.GetResponseStream())using(var memory=new MemoryStream()){var buffer=new byte[16384];int read;while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();if(memory.Length>max-read)throw new LauncherException("更新清单超出大小上限。");memory.Write(buffer,0,read);}token.ThrowIfCancellationRequested();return memory.ToArray();}}}
   catch(WebException ex){token.ThrowIfCancellationRequested();throw new LauncherException("无法核验远端必需版本，请检查网络后重试；当前禁止启动。",ex);}
  }
  /// <summary>
  /// Setting ServicePointManager.SecurityProtocol affects the whole process. Disabling redirects
  /// keeps a response from moving the request to another host. NoCacheNoStore forces every fetch to
  /// reach the server.
  /// </summary>
  static HttpWebRequest NewRequest(Uri uri){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var r=(HttpWebRequest)WebRequest.Create(uri);r.Method="GET";r.AllowAutoRedirect=false;r.Timeout=30000;r.ReadWriteTimeout=30000;r.UserAgent="TelraRix-PortableLauncher/1.0";r.AutomaticDecompression=DecompressionMethods.None;r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);return r;}
  public static void ValidateRelative(string path){
   // Paths must use forward slashes, be at most 225 characters, and contain no drive or stream
   // colon, percent, query or fragment character.
   if(string.IsNullOrEmpty(path)||path.Length>225||path.StartsWith("/",StringComparison.Ordinal)||path.IndexOf('\\')>=0||path.IndexOf(':')>=0||path.IndexOf('%')>=0||path.IndexOf('?')>=0||path.IndexOf('#')>=0||Path.IsPathRooted(path))throw new LauncherException("不安全的相对路径："+path);
   // Trailing dots and spaces are refused because Windows strips them from names. The ".ln-"
   // prefix is kept for the launcher's own files. Device names are checked on the part before the
   // first dot, so "nul.txt" is rejected.
   foreach(var part in path.Split('/')){if(part.Length==0||part=="."||part==".."||part.EndsWith(".",StringComparison.Ordinal)||part.EndsWith(" ",StringComparison.Ordinal)||part.StartsWith(".ln-",StringComparison.OrdinalIgnoreCase)||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||part.Any(char.IsControl))throw new LauncherException("不安全的路径片段："+path);var root=part.Split('.')[0];if(Regex.IsMatch(root,"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$",RegexOptions.IgnoreCase))throw new LauncherException("路径包含 Windows 保留设备名："+path);}
  }
  /// <summary>
  /// Same rules as ValidateRelative, except that '%' and '#' are allowed in local paths.
  /// </summary>
  static void ValidateLocalRelative(string path){
   if(string.IsNullOrEmpty(path)||path.Length>225||path.StartsWith("/",StringComparison.Ordinal)||path.IndexOf('\\')>=0||path.IndexOf(':')>=0||path.IndexOf('?')>=0||Path.IsPathRooted(path))throw new LauncherException("不安全的本地相对路径："+path);
   foreach(var part in path.Split('/')){if(part.Length==0||part=="."||part==".."||part.EndsWith(".",StringComparison.Ordinal)||part.EndsWith(" ",StringComparison.Ordinal)||part.StartsWith(".ln-",StringComparison.OrdinalIgnoreCase)||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||part.Any(char.IsControl))throw new LauncherException("不安全的本地路径片段："+path);var root=part.Split('.')[0];if(Regex.IsMatch(root,"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$",RegexOptions.IgnoreCase))throw new LauncherException("本地路径包含 Windows 保留设备名："+path);}
  }
  /// <summary>
  /// A root ending in "/" matches as a prefix, and any other root must match exactly,
  /// case-insensitively. "mods/" matches "mods/a.jar", but "mods" matches only "mods".
  /// </summary>
  bool IsManaged(string p){return (Config.allowVersionedReleaseDocuments&&IsVersionedReleaseDocument(p))||Config.allowedManagedRoots.Any(r=>r.EndsWith("/",StringComparison.Ordinal)?p.StartsWith(r,StringComparison.OrdinalIgnoreCase):string.Equals(p,r,StringComparison.OrdinalIgnoreCase));}
  static bool IsVersionedReleaseDocument(string p){return p!=null&&Regex.IsMatch(p,"\\A(?:历史说明/)?(?:CLIENT-RELEASE-r[0-9]+\\.json|开始使用-r[0-9]+\\.txt|本轮更新与启动说明-r[0-9]+\\.txt)\\z",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);}
  bool IsStrictlyManaged(string p){return Config.strictManagedRoots.Any(r=>r.EndsWith("/",StringComparison.Ordinal)?p.StartsWith(r,StringComparison.OrdinalIgnoreCase):string.Equals(p,r,StringComparison.OrdinalIgnoreCase));}
  /// <summary>
  /// Unlike the other root checks, default roots always match as prefixes, whether or not they end
  /// in "/".
  /// </summary>
  bool IsDefaultManaged(string p){return Config.allowedDefaultRoots.Any(r=>p.StartsWith(r,StringComparison.OrdinalIgnoreCase));}
  /// <summary>
  /// Hard protection is checked first, so configuration can add protected paths but never remove
  /// the built-in ones.
  /// </summary>
  bool IsProtected(string p){return IsHardProtected(p)||Config.protectedPaths.Any(r=>r.EndsWith("/",StringComparison.Ordinal)?p.StartsWith(r,StringComparison.OrdinalIgnoreCase):string.Equals(p,r,StringComparison.OrdinalIgnoreCase));}
  bool IsHardProtected(string p){
   var publicException=Config.publicManagedExceptions.Contains(p,StringComparer.OrdinalIgnoreCase);
   // Every segment is tested, so "config/saves/x" is protected. A public exception lifts only the
   // "password" rule, and only for an exactly listed path. The token/session pattern needs
   // delimited words: "session.json" matches but "sessions" does not.
   foreach(var part in p.Split('/')){var seg=part.ToLowerInvariant();if(seg=="screenshots"||seg=="saves"||seg=="logs"||seg=="crash-reports"||seg=="backups"||seg=="voxy"||seg=="journeymap"||seg=="xaeroworldmap"||seg=="xaerominimap"||seg=="replay_recordings"||seg=="pcl"||seg=="pcl.ini"||seg=="accounts"||seg=="accounts.json"||seg=="launcher_accounts.json"||seg=="launcher_profiles.json"||seg=="usercache.json"||seg=="usernamecache.json"||(!publicException&&seg.Contains("password"))||seg.Contains("credential")||Regex.IsMatch(seg,"(^|[-_.])(token|session)([-_.]|$)")||seg.EndsWith(".lock",StringComparison.Ordinal)||seg.EndsWith(".log",StringComparison.Ordinal)||seg.StartsWith("servers.dat",StringComparison.Ordinal)||(seg.StartsWith("options",StringComparison.Ordinal)&&seg.EndsWith(".txt",StringComparison.Ordinal)))return true;}
   return false;
  }
  static bool IsKnownPublicManagedException(string path){return Regex.IsMatch(path,"^versions/[A-Za-z0-9._-]+/(?:mods/AstraOfficial-Public-1\\.0\\.0-prod5c-password-readiness\\.jar|runtime/java21/conf/management/jmxremote\\.password\\.template)$",RegexOptions.IgnoreCase);}
  static void ValidateBundledInitialPath(string path){
   ValidateRelative(path);
   // 基础包首次安装额外条目只能是既有个人默认值或本版本生成的原生库。
   bool personalDefault=Regex.IsMatch(path,"^(?:versions/[A-Za-z0-9._-]+/)?(?:options[A-Za-z0-9._-]*\\.txt|servers\\.dat(?:_old)?|config/(?:defaultoptions|fancymenu|drippyloadingscreen)/(?:[A-Za-z0-9._-]+/)*options[A-Za-z0-9._-]*\\.txt)$",RegexOptions.IgnoreCase);
   // The backreference requires the natives folder to repeat the profile name:
   // "versions/A/A-natives/x.dll" passes, while "versions/A/B-natives/x.dll" does not.
   bool generatedNative=Regex.IsMatch(path,"^versions/(?<profile>[A-Za-z0-9._-]+)/\\k<profile>-natives/[A-Za-z0-9._-]+\\.dll$",RegexOptions.IgnoreCase);
   if(!personalDefault&&!generatedNative)throw new LauncherException("基础包首次额外文件只允许已审核的个人默认值和本版本生成原生库。");
  }
 }
}

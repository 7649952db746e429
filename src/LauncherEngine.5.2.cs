using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix {
public sealed partial class LauncherEngine {
 /// <summary>
 /// Retries only on a name collision with an existing file or directory; 16 hex characters of a
 /// GUID make a second attempt rare, and after 20 clashes the caller gets an error instead of
 /// looping.
 /// </summary>
 string NewGenerationId(){ for(int i=0;i<20;i++){ string id="g-"+Guid.NewGuid().ToString("N").Substring(0,16), path=Generation(id); if(!File.Exists(path)&&!Directory.Exists(path))return id; } throw new LauncherException("无法分配独立客户端代目录，请稍后重试。"); }
 /// <summary>
 /// The ".s-" prefix keeps stages apart from generations: pruning skips these names, and
 /// TryCleanupOwnedStage accepts only this exact pattern.
 /// </summary>
 string NewStagePath(){ for (int i = 0; i < 20; i++) { string path = Path.Combine(generationRoot, ".s-" + Guid.NewGuid().ToString("N").Substring(0, 16)); EnsureNoReparse(path); if (!File.Exists(path) && !Directory.Exists(path)) return path; } throw new LauncherException("无法分配独立更新暂存目录，请稍后重试。"); }
 /// <summary>
 /// A missing file means a fresh install, but any unreadable or out-of-range record blocks launch
 /// instead of being reset. The pending transaction id and hash must be both set or both empty, and
 /// a nonzero highSequence requires a 64-hex manifest hash. The Generation calls discard their
 /// result; any exception they raise is reported as corruption here.
 /// </summary>
 State ReadState() { if (!File.Exists(statePath)) return new State(); try { EnsureNoReparse(statePath); var s = ReadJson<State>(ReadBoundedFile(statePath, MaxChunksPerFile)); if (s == null || s.schemaVersion != 1 || s.highSequence < 0 || (s.highSequence>0 && (s.highManifestHash == null || !Regex.IsMatch(s.highManifestHash, "^[a-f0-9]{64}$")))) throw new LauncherException("状态记录格式未知。"); if (string.IsNullOrEmpty(s.pendingTransactionId) != string.IsNullOrEmpty(s.pendingTransactionHash) || (!string.IsNullOrEmpty(s.pendingTransactionId) && (!Regex.IsMatch(s.pendingTransactionId, "^tx-[a-f0-9]{16}$") || !Regex.IsMatch(s.pendingTransactionHash, "^[a-f0-9]{64}$"))) || (!string.IsNullOrEmpty(s.activeManifestHash) && !Regex.IsMatch(s.activeManifestHash, "^[a-f0-9]{64}$"))) throw new LauncherException("更新事务状态记录格式未知。"); if (!string.IsNullOrEmpty(s.activeGeneration)) Generation(s.activeGeneration); if (!string.IsNullOrEmpty(s.previousGeneration)) Generation(s.previousGeneration); return s; } catch(Exception e) { throw new LauncherException("本地状态记录损坏，禁止启动；请保留 data 目录供恢复。",e);} }
 /// <summary>
 /// The new bytes are flushed to disk before the swap, so a crash leaves either the old or the new
 /// state file whole. File.Replace keeps the replaced copy as state.previous.json. The finally
 /// block removes the temp file if the swap throws.
 /// </summary>
 void SaveState(State s) { var bytes = Encoding.UTF8.GetBytes(json.Serialize(s)); var tmp=Path.Combine(data,".state-"+Guid.NewGuid().ToString("N")+".tmp"); EnsureNoReparse(statePath); using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(bytes,0,bytes.Length);f.Flush(true);} try{ if(File.Exists(statePath)){ string previous=Path.Combine(data,"state.previous.json"); EnsureNoReparse(previous); File.Replace(tmp,statePath,previous,true);} else File.Move(tmp,statePath);} finally{ if(File.Exists(tmp)) File.Delete(tmp);} }
 /// <summary>
 /// The returned stream is the lock, held through FileShare.None until the caller disposes it.
 /// Pending transactions are recovered while it is held, and the lock is released if recovery
 /// throws.
 /// </summary>
 FileStream AcquireLease(Action<UpdateProgress> recoveryProgress = null){
  string path=Path.Combine(data,"operation.lock"); EnsureNoReparse(path); FileStream f; try{f=new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);} catch(IOException e){throw new LauncherException("另一项启动器操作正在进行，请稍后重试。",e);}
  try{ RecoverPendingTransactions(recoveryProgress); return f;}catch{ f.Dispose(); throw; }
 }
 void EnsureClientClosed(string dir){ if(!IsTestMode){
  // Opening the mutex succeeds only while it exists, so success means a running instance. Access
  // denied is treated as running, because the check cannot be confirmed.
  try{ Mutex.OpenExisting("PCL_SingletonMutex").Dispose(); throw new LauncherException("检测到 PCL 已运行。请关闭所有 PCL 和游戏后重试，避免唤醒旧客户端。",null,"client-pcl-running");}catch(WaitHandleCannotBeOpenedException){}catch(UnauthorizedAccessException e){throw new LauncherException("无法确认 PCL 是否关闭，请关闭其他 PCL 后重试。",e);}}
// With no directory only the mutex check applies. The trailing separator stops a sibling such as
// "g-ab" from matching inside "g-abc".
if(string.IsNullOrEmpty(dir)) return; string prefix=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
// Processes whose name cannot be read are skipped.
foreach(var p in System.Diagnostics.Process.GetProcesses()) using(p){ string name; try{name=p.ProcessName;}catch{continue;} bool java=name.Equals("java",StringComparison.OrdinalIgnoreCase)||name.Equals("javaw",StringComparison.OrdinalIgnoreCase); bool liveLauncher=name.Equals("Plain Craft Launcher",StringComparison.OrdinalIgnoreCase); bool ownedNativeProcess=liveLauncher||(!IsNativeJava&&name.Equals("FixtureMarker",StringComparison.OrdinalIgnoreCase));
  if(!java&&!ownedNativeProcess) continue;
  // InvalidOperationException, raised for a process that has already exited, is ignored. Any other
  // failure to read the executable path blocks the operation instead of assuming the client is
  // closed.
  try{ string exe=p.MainModule.FileName; if(exe.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new LauncherException(liveLauncher?"当前客户端的 PCL 仍在运行，请先关闭 PCL 和游戏后再更新或启动。":(IsNativeJava?"当前隔离客户端 Java 仍在运行，请先退出游戏。":"当前隔离客户端仍在运行，请关闭游戏与 PCL 后更新/启动。"),null,liveLauncher?"client-pcl-running":(java?"client-java-running":null));}
  catch(LauncherException){throw;}catch(InvalidOperationException){}catch(Exception e){throw new LauncherException(liveLauncher?"无法确认相关 PCL 进程已关闭，请退出 PCL 后重试。":(IsNativeJava?"无法确认相关 Java 进程已关闭，请退出游戏后重试。":"无法确认相关游戏进程已关闭，请退出 PCL/Java 后重试。"),e);} }
}
 /// <summary>
 /// The test is written as t &gt; Max - l so the sum never overflows: with Max 100, t 90 and l 20,
 /// 90 &gt; 80 throws before t is added to.
 /// </summary>
 long TreeSize(string dir,CancellationToken token){ long t=0; foreach(var f in EnumerateSafeFiles(dir,token)){ var l=new FileInfo(f).Length; if(t>MaxInstallBytes-l) throw new LauncherException("玩家客户端总大小超过安全上限。"); t+=l;} return t; }
 void WriteGenerationOwnership(string directory, string id, Manifest manifest) {
  if (!Regex.IsMatch(id, "^g-[a-f0-9]{16}$")) throw new LauncherException("客户端代归属标识无效。");
  string path = Path.Combine(directory, ".ln-generation.json");
  EnsureNoReparse(path);
  var ownership = new GenerationOwnership { schemaVersion = 1, owner = "TelraRixClientTerminal", generationId = id, manifestSha256 = manifest.manifestSha256 };
  var bytes = Encoding.UTF8.GetBytes(json.Serialize(ownership));
  // CreateNew never overwrites an existing ownership record.
  using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
 }
 bool HasGenerationOwnership(string directory,Manifest manifest){
  // The id comes from the directory's own name, so a record copied into another generation folder
  // fails the generationId match.
  string id=Path.GetFileName(Path.GetFullPath(directory)); if(!Regex.IsMatch(id,"^g-[a-f0-9]{16}$")) return false;
  string path=Path.Combine(directory,".ln-generation.json"); if(!File.Exists(path)) return false;
  var ownership=ReadJson<GenerationOwnership>(ReadBoundedFile(path,MaxChunksPerFile));
  return ownership!=null&&ownership.schemaVersion==1&&ownership.owner=="TelraRixClientTerminal"&&ownership.generationId==id&&ownership.manifestSha256==manifest.manifestSha256;
 }
 void VerifyStoredManifestAuthority(string directory, Manifest manifest, State state, bool allowExplicitLocalCheck) {
  if (IsPinnedBundleBytes(manifest.RawBytes)) return;
  // The test-mode shortcut also requires the state's highest sequence and hash to match this
  // manifest and the directory to hold its own ownership record.
  if (allowExplicitLocalCheck && IsTestMode && state != null && state.highSequence == manifest.releaseSequence && state.highManifestHash == manifest.manifestSha256 && HasGenerationOwnership(directory, manifest)) return;
  // Without a public key there is no way to authenticate the generation, so it is kept.
  if (string.IsNullOrWhiteSpace(Config.publicKeyXml)) throw new LauncherException("此旧代没有可验证的发布公钥或本地基础摘要，不会自动删除。");
  VerifySignature(manifest.RawBytes, manifest.Signature);
 }
 void TryPruneRetainedGenerations(State committed, Action<UpdateProgress> progress){
  try {
   var live = ReadState();
   // State is read again because it may have changed since the commit. Any mismatch keeps every
   // old generation.
   if (live.activeGeneration != committed.activeGeneration || live.previousGeneration != committed.previousGeneration) throw new LauncherException("客户端状态在清理前变化，保留所有旧代。");
   EnsureNoReparse(generationRoot);
   foreach (string directory in Directory.GetDirectories(generationRoot)) {
    string id = Path.GetFileName(directory);
    // Active, previous, bundled and in-progress stage directories are never candidates.
    if (string.Equals(id, committed.activeGeneration, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, committed.previousGeneration, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, Config.bundledGeneration, StringComparison.OrdinalIgnoreCase) ||
        id.StartsWith(".s-", StringComparison.Ordinal)) continue;
    try {
     ValidateRetentionTarget(directory);
     bool bundled=string.Equals(id, Config.bundledGeneration, StringComparison.Ordinal);
     if(!bundled && !Regex.IsMatch(id, "^g-[a-f0-9]{16}$")) throw new LauncherException("目录不是此终端已知的完整代，交管理员检查。");
     Manifest old = ReadStoredManifest(directory);
     if(bundled) { if(!IsPinnedBundleBytes(old.RawBytes)) throw new LauncherException("基础代清单与本地固定摘要不符。"); }
     else if(!HasGenerationOwnership(directory,old)) throw new LauncherException("旧代缺少或损坏归属记录，交管理员检查。");
     VerifyStoredManifestAuthority(directory, old, null, false);
     // Nothing is deleted while a client process runs from this directory.
     EnsureClientClosed(directory);
     DeleteRetiredGeneration(directory, committed);
     Log("Removed authenticated retired generation: " + id);
     // A failing progress callback is only logged, so a finished removal is not reported as a
     // retention warning.
     try { Report(progress, "cleanup", "已清理更早的完整代 " + id + "，保留当前、上一代与固定基础包", 1, 1); } catch (Exception cleanupProgressError) { Log("Cleanup progress callback ignored after successful commit: " + cleanupProgressError.GetType().Name); }
    } catch(Exception e) { CleanupWarning(progress,"保留旧目录 " + id + "：" + e.Message); }
   }
  } catch(Exception e){ CleanupWarning(progress,"旧代清理未完成；已激活的新客户端保持成功：" + e.Message); }
 }
 void ValidateRetentionTarget(string directory){
  string parent=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
  string expectedParent=Path.GetFullPath(generationRoot).TrimEnd(Path.DirectorySeparatorChar);
  // Full paths resolve ".." first, so only a direct child of generationRoot passes.
  if(!string.Equals(Path.GetDirectoryName(parent),expectedParent,StringComparison.OrdinalIgnoreCase)) throw new LauncherException("旧代清理目标离开当前启动器的代目录。");
  EnsureNoReparse(parent);
 }
 void DeleteRetiredGeneration(string directory, State committed){
  ValidateRetentionTarget(directory);
  string id=Path.GetFileName(directory);
  State live=ReadState();
  if(string.Equals(id,Config.bundledGeneration,StringComparison.OrdinalIgnoreCase)) throw new LauncherException("固定完整基础包是累计更新依赖，禁止作为旧代清理。");
  // The state is checked once more right before deletion, because an earlier iteration or another
  // step may have changed it.
  if(live.activeGeneration!=committed.activeGeneration || live.previousGeneration!=committed.previousGeneration || string.Equals(id,live.activeGeneration,StringComparison.OrdinalIgnoreCase) || string.Equals(id,live.previousGeneration,StringComparison.OrdinalIgnoreCase)) throw new LauncherException("清理目标仍被当前状态使用，保留旧代。");
  // The files and directories are listed before anything is deleted, so entries that appear later
  // are not in the list.
  string[] expected = EnumerateSafeFiles(directory, CancellationToken.None).ToArray();
  var directories = new List<string>(); var pending = new Stack<string>(); pending.Push(directory);
  while (pending.Count > 0) { string current = pending.Pop(); EnsureNoReparse(current); directories.Add(current); foreach (string child in Directory.GetDirectories(current)) { EnsureNoReparse(child); pending.Push(child); } }
  ValidateRetentionTarget(directory);
  foreach (string file in expected.OrderBy(x => x.Length)) { EnsureNoReparse(file); File.Delete(file); }
  // Longer paths come first, so children go before their parents. A non-recursive delete throws if
  // a directory still holds something unlisted.
  foreach (string innerDirectory in directories.OrderByDescending(x => x.Length)) { EnsureNoReparse(innerDirectory); Directory.Delete(innerDirectory, false); }
 }
 void CleanupWarning(Action<UpdateProgress> progress, string message) { Log("Retention warning after successful activation: " + message); try { Report(progress, "cleanup-warning", message, 0, 0); } catch(Exception progressError){ Log("Cleanup warning callback ignored after successful commit: " + progressError.GetType().Name); } }
 void TryCleanupOwnedStage(string stage) {
  try {
   string fullStage = Path.GetFullPath(stage);
   string expectedParent = Path.GetFullPath(generationRoot).TrimEnd(Path.DirectorySeparatorChar), id = Path.GetFileName(fullStage);
   // Only a direct child of generationRoot named ".s-" plus 16 hex characters is removed. A
   // failure leaves the stage in place and is only logged.
   if (!string.Equals(Path.GetDirectoryName(fullStage), expectedParent, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(id, "^\\.s-[a-f0-9]{16}$")) throw new LauncherException("暂存清理范围无效。");
   if (!Directory.Exists(fullStage)) return; EnsureNoReparse(fullStage);
   string[] files=EnumerateSafeFiles(fullStage,CancellationToken.None).ToArray(); var directories=new List<string>(); var pending=new Stack<string>(); pending.Push(fullStage);
   while(pending.Count>0){ string current=pending.Pop(); EnsureNoReparse(current); directories.Add(current); foreach(string child in Directory.GetDirectories(current)){ EnsureNoReparse(child); pending.Push(child); } }
   foreach (string file in files) { EnsureNoReparse(file); File.Delete(file); }
   foreach (string innerDirectory in directories.OrderByDescending(x=>x.Length)) { EnsureNoReparse(innerDirectory); Directory.Delete(innerDirectory, false); }
  } catch(Exception e){ Log("Incomplete owned stage retained because safe cleanup could not finish: " + e.Message); }
 }
 void CopyTree(string source,string target,CancellationToken token,Action<UpdateProgress> progress,long total){
  long done=0;
  // Root-level ".ln-" records are not copied, so the new generation gets its own ownership and
  // manifest files. CreateNew refuses to overwrite anything already in the target.
  foreach(string file in EnumerateSafeFiles(source,token)){ string rel=Relative(source,file); if(rel.StartsWith(".ln-",StringComparison.Ordinal)) continue; string dst=SafeLocalPath(target,rel); CreateSafeDirectory(Path.GetDirectoryName(dst)); using(FileStream i=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read),o=new FileStream(dst,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ byte[] b=new byte[MaxChunksPerFile]; int n; while((n=i.Read(b,0,b.Length))>0){ token.ThrowIfCancellationRequested(); o.Write(b,0,n); done+=n; Report(progress,"preserve","复制玩家文件与上一代",done,total); } } }
 }
 void RemoveUnrecognizedManagedFiles(string dir,HashSet<string> expected,CancellationToken token){
  // ToArray takes a snapshot, since files are moved while the enumeration runs.
  foreach(string file in EnumerateSafeFiles(dir,token).ToArray()){ string rel=Relative(dir,file); if(IsProtected(rel))continue; if(IsStrictlyManaged(rel)&&!expected.Contains(rel)){
    // Do not delete code that is not in the authenticated target. Moving it
    // preserves the player's bytes for review while preventing an old mod from
    // remaining active in a new generation.
    string quarantineRoot=Path.Combine(data,"quarantine"); CreateSafeDirectory(quarantineRoot);
    // Each moved file gets its own fresh folder and keeps its relative path, so repeated moves of
    // the same name never collide.
    string quarantine=null; for(int i=0;i<20;i++){ string candidate=SafePath(quarantineRoot,Guid.NewGuid().ToString("N").Substring(0,16)); if(!Directory.Exists(candidate)&&!File.Exists(candidate)){quarantine=candidate;break;}}
    if(quarantine==null)throw new LauncherException("无法分配代码隔离备份目录。");
    CreateSafeDirectory(quarantine); string destination=SafeLocalPath(quarantine,rel); CreateSafeDirectory(Path.GetDirectoryName(destination)); File.Move(file,destination); Log("Unlisted managed code preserved in quarantine: " + rel);
  }}
 }
 /// <summary>
 /// The result uses '/' to match manifest paths. Parent "C:\g\x\" with file "C:\g\x\mods\a.jar"
 /// gives "mods/a.jar".
 /// </summary>
 static string Relative(string parent,string file){ return file.Substring(parent.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace(Path.DirectorySeparatorChar,'/'); }
 /// <summary>
 /// The decoder throws on invalid UTF-8 rather than substituting characters. A leading BOM is
 /// stripped before parsing.
 /// </summary>
 T ReadJson<T>(byte[] bytes){ return json.Deserialize<T>(new UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF')); }
 /// <summary>
 /// The size is checked before the read, so an oversized file is never loaded.
 /// </summary>
 static byte[] ReadBoundedFile(string path,int max){ EnsureNoReparse(path); var info=new FileInfo(path); if(!info.Exists||info.Length>max) throw new LauncherException("文件缺失或超出安全大小："+Path.GetFileName(path)); return File.ReadAllBytes(path); }
 /// <summary>
 /// Produces 64 lowercase hex characters, the form the state and manifest checks compare against.
 /// </summary>
 static string HashBytes(byte[] bytes){ using(SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-"," ").Replace(" ","").ToLowerInvariant(); }
 static string HashFile(string path,CancellationToken token){ EnsureNoReparse(path); using(SHA256 s=SHA256.Create()) using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,MaxChunksPerFile,FileOptions.SequentialScan)){ byte[] b=new byte[MaxChunksPerFile]; int n; while((n=f.Read(b,0,b.Length))>0){ token.ThrowIfCancellationRequested(); s.TransformBlock(b,0,n,null,0);} s.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(s.Hash).Replace("-"," ").Replace(" ","").ToLowerInvariant(); } }
 /// <summary>
 /// The length is compared first, so a size mismatch skips hashing. A missing file returns false.
 /// </summary>
 static bool FileMatches(string path,ManifestFile expected,CancellationToken token){ token.ThrowIfCancellationRequested(); EnsureNoReparse(path); return File.Exists(path)&&new FileInfo(path).Length==expected.size&&HashFile(path,token)==expected.sha256; }
 static void Report(Action<UpdateProgress> progress,string phase,string message,long done,long total){ if(progress!=null)progress(new UpdateProgress{Phase=phase,Message=message,Completed=done,Total=total}); }
 /// <summary>
 /// Logging never throws. Line breaks are flattened so each message stays on one line of the daily
 /// UTC file.
 /// </summary>
 void Log(string message){ try{ string p=Path.Combine(data,"logs",DateTime.UtcNow.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+".log"); EnsureNoReparse(p); File.AppendAllText(p,DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)+" "+message.Replace('\r',' ').Replace('\n',' ')+Environment.NewLine,new UTF8Encoding(false)); }catch{} }
 bool VerifyManagedRecords(string directory, Manifest manifest, CancellationToken token, Action<UpdateProgress> progress) {
  EnsureNoReparse(directory); if (!Directory.Exists(directory)) return false; string manifestPath=Path.Combine(directory,".ln-manifest.json");
  EnsureNoReparse(manifestPath);
  // The on-disk manifest must hash to the expected value unless the directory is an equivalent
  // pinned base.
  if((!File.Exists(manifestPath) || HashFile(manifestPath,token)!=manifest.manifestSha256) && !IsEquivalentPinnedBase(directory,manifest,token)) return false;
  long done=0L, total=manifest.files.Sum(f=>f.size);
  // A mismatch returns false instead of throwing. Extra files are not checked here.
  foreach(var f in manifest.files){ if(!FileMatches(SafePath(directory,f.path),f,token)) return false; done += f.size; Report(progress,"verify","校验受管文件 "+f.path,done,total); }
  return true;
 }
 /// <summary>
 /// Listed files are checked first. VerifyStrictRoots then throws on any unlisted file, rather than
 /// returning false.
 /// </summary>
 bool VerifyGenerationPure(string directory,Manifest manifest,CancellationToken token,Action<UpdateProgress> progress){ if(!VerifyManagedRecords(directory,manifest,token,progress)) return false; VerifyStrictRoots(directory,manifest,token,true); return true;}
 void VerifyStrictRoots(string directory,Manifest manifest,CancellationToken token,bool permitAuditedConnectorCache){
  var expected=new HashSet<string>(manifest.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);
  bool verifiedCache=false; string connectorCache=SafePath(directory,ConnectorCache);
  if(permitAuditedConnectorCache&&Directory.Exists(connectorCache)){
   var jar=manifest.files.FirstOrDefault(f=>f.path==ConnectorJar);
   // The connector cache is tolerated only when all of these hold: native Java, the connector
   // profile, a jar entry with exactly this size and hash, no manifest entries inside the cache,
   // and the jar on disk matching its entry.
   verifiedCache=IsNativeJava&&Config.minecraftProfile==ConnectorProfile&&jar!=null&&jar.size==5046108&&jar.sha256==ConnectorHash&&
     !manifest.files.Any(f=>f.path.StartsWith(ConnectorCache+"/",StringComparison.OrdinalIgnoreCase))&&
     FileMatches(SafePath(directory,ConnectorJar),jar,token);
   if(verifiedCache) SnapshotConnectorCache(connectorCache,token);
  }
  // A strict root may be a single file, or it may be absent.
  foreach(string root in Config.strictManagedRoots){ string managedRoot=root.TrimEnd('/'), path=SafePath(directory,managedRoot); var files=!Directory.Exists(path) ? File.Exists(path) ? new[]{path}:new string[0] : EnumerateSafeFiles(path,token); foreach(string file in files){ token.ThrowIfCancellationRequested(); string rel=Relative(directory,file);
     if(!expected.Contains(rel)&&!IsProtected(rel)){ if(!verifiedCache||!rel.StartsWith(ConnectorCache+"/",StringComparison.OrdinalIgnoreCase)) throw new LauncherException("受管代码目录中存在未列入签名清单的文件，已保留原件且停止更新/启动："+rel);}}}
 }
 /// <summary>
 /// The fixed id format keeps the transaction path under data/transactions.
 /// </summary>
 string TransactionRoot(string id){ if(id==null||!Regex.IsMatch(id,"^tx-[a-f0-9]{16}$"))throw new LauncherException("更新事务标识无效。"); return SafePath(data,"transactions/"+id); }
 string TransactionFile(string transaction,string leaf){ return SafePath(transaction,leaf); }
 /// <summary>
 /// Slots are zero-padded to six digits: index 42 becomes "new/000042.bin". The 0–500000 range fits
 /// that width.
 /// </summary>
 string TransactionSlot(string transaction,string folder,int index){ if((folder!="new"&&folder!="backup")||index<0||index>500000)throw new LauncherException("更新事务槽位无效。"); return TransactionFile(transaction,folder+"/"+index.ToString("D6",CultureInfo.InvariantCulture)+".bin"); }
 /// <summary>
 /// Metadata paths must be on the allowlist and are joined directly. All other paths go through
 /// SafePath.
 /// </summary>
 string OperationDestination(string directory,TransactionOperation op){ if(op.kind!="metadata")return SafePath(directory,op.path); if(!TransactionMetadata.Contains(op.path,StringComparer.Ordinal))throw new LauncherException("未知的事务元数据路径。"); string path=Path.Combine(directory,op.path);EnsureNoReparse(path);return path;}
 static void WriteDurable(string path,byte[] bytes){ EnsureNoReparse(path); using(var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,MaxChunksPerFile,FileOptions.WriteThrough)){f.Write(bytes,0,bytes.Length);f.Flush(true);} }
 /// <summary>
 /// The stale temp file is deleted first because WriteDurable uses CreateNew. The replace or move
 /// leaves progress.json either old or new, never partial.
 /// </summary>
 void SaveTransactionProgress(string transaction,string planHash,string phase,int index,int piece=-1){ string final=TransactionFile(transaction,"progress.json"), temp=TransactionFile(transaction,"progress.tmp"); if(File.Exists(temp))File.Delete(temp); WriteDurable(temp,Encoding.UTF8.GetBytes(json.Serialize(new TransactionProgress{schemaVersion=1,planHash=planHash,phase=phase,index=index,piece=piece}))); if(File.Exists(final)) File.Replace(temp,final,null); else File.Move(temp,final); }
 void TransactionCheckpoint(Action<UpdateProgress> progress,string point){ Report(progress,"transaction-checkpoint",point,0,0); }
 byte[] OwnershipBytes(string generation,Manifest manifest){ return Encoding.UTF8.GetBytes(json.Serialize(new GenerationOwnership{schemaVersion=1,owner="TelraRixClientTerminal",generationId=generation,manifestSha256=manifest.manifestSha256})); }
 string ConfigurationHash(){ return HashBytes(Encoding.UTF8.GetBytes(json.Serialize(Config))); }
 /// <summary>
 /// The path is uppercased and stripped of its trailing separator, so differences in letter case or
 /// a trailing backslash give the same hash.
 /// </summary>
 string InstallationHash(){ return HashBytes(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant())); }
 TransactionOperation PlanOperation(string directory,string kind,string path,ManifestFile next,CancellationToken token){
  var op=new TransactionOperation{kind=kind,path=path,newExists=next!=null,newSize=next==null?0:next.size,newHash=next==null?null:next.sha256};
  string destination=OperationDestination(directory,op); if(Directory.Exists(destination))throw new LauncherException("更新文件与现有目录冲突，已保留原件："+path);
  // The old existence, size and hash are recorded so recovery can tell which version is on disk. A
  // directory in the target position is refused.
  op.oldExists=File.Exists(destination); if(op.oldExists){op.oldSize=new FileInfo(destination).Length;op.oldHash=HashFile(destination,token);}
  return op;
 }
}}

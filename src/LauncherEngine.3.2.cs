using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelraRix {
 public sealed partial class LauncherEngine {
  Manifest ReadPinnedBaseManifest(){
   try{
    if(!HasBundledClient)throw new LauncherException("未配置完整基础包。");
    var m=Path.Combine(Generation(Config.bundledGeneration),".ln-manifest.json");EnsureNoReparse(m);
    var b=ReadBoundedFile(m,MaxManifestBytes);
    // The raw bytes are checked against the pinned digest before any JSON is parsed, so only
    // pinned content reaches ReadJson.
    if(!IsPinnedBundleBytes(b))throw new LauncherException("完整基础清单的固定摘要不符。");
    var mf=ReadJson<Manifest>(b);
    // The pinned base must be self-contained. It may declare no base manifest, and no entry in
    // files, defaultFiles or initialExtras may be a base reference, so base packages can never
    // chain. Null lists count as empty.
    if(mf==null||!string.IsNullOrEmpty(mf.baseManifestSha256)||(mf.files??new ManifestFile[0]).Concat(mf.defaultFiles??new ManifestFile[0]).Concat(mf.initialExtras??new ManifestFile[0]).Any(IsBaseReference))throw new LauncherException("完整基础清单不能再次依赖其他基础包。");
    return ParseManifest(b,null,false,true);
   }catch(Exception e){throw new LauncherException("固定完整基础包清单缺失、损坏或不受支持；请保留玩家文件并修复配套完整基础包，不会自动下载整套客户端。",e);}
  }

  static void ValidateBaseReferences(IEnumerable<ManifestFile> targets,IEnumerable<ManifestFile> basis){
   var by=basis.ToDictionary(f=>f.path,StringComparer.Ordinal);ManifestFile b;
   // Each base reference must match a basis file by basePath (ordinal), size and sha256.
   // ToDictionary throws on duplicate basis paths.
   foreach(var f in targets.Where(IsBaseReference)) if(!by.TryGetValue(f.basePath,out b)||b.size!=f.size||b.sha256!=f.sha256)throw new LauncherException("基础引用不属于固定清单的同类文件，或大小/摘要不符："+f.path);
  }

  string RequireBaseFile(Manifest manifest,ManifestFile file,CancellationToken token){
   token.ThrowIfCancellationRequested();
   // Base references are honoured only when the manifest names the configured bundled manifest
   // hash.
   if(!IsBaseReference(file)||!HasBundledClient||manifest.baseManifestSha256!=Config.bundledManifestSha256)throw new LauncherException("基础引用缺少本机固定完整基础包授权。");
   // Cancellation is rethrown unchanged so it is not reported as a damaged base package.
   try{var source=SafePath(Generation(Config.bundledGeneration),file.basePath);
    if(!FileMatches(source,file,token))throw new LauncherException("基础文件大小或摘要不符。");
    return source;
   }catch(OperationCanceledException){throw;}
   catch(Exception e){throw new LauncherException("所需完整基础包文件缺失或损坏，请修复配套完整基础包后重试；不会尝试全量下载："+file.basePath,e);}
  }

  void CopyBaseFile(Manifest manifest,ManifestFile file,string target,CancellationToken token){
   var source=RequireBaseFile(manifest,file,token);
   // At least file.size+MaxChunkBytes must be free on the data drive before copying.
   if(new DriveInfo(Path.GetPathRoot(data)).AvailableFreeSpace<file.size+MaxChunkBytes)throw new LauncherException("从完整基础包恢复文件需要更多磁盘空间；当前客户端保持不变。");
   token.ThrowIfCancellationRequested();CreateSafeDirectory(Path.GetDirectoryName(target));EnsureNoReparse(target);File.Copy(source,target,true);
   // The copy is verified again, which catches a source that changed after RequireBaseFile checked
   // it.
   if(!FileMatches(target,file,token))throw new LauncherException("从完整基础包复制后的文件校验失败，未激活新版本："+file.path);
  }

  /// <summary>
  /// Verification errors other than cancellation are logged and reported as "not current".
  /// </summary>
  public bool IsCurrent(Manifest m,CancellationToken token,Action<UpdateProgress> progress){using(AcquireLease(progress)){var s=ReadState();if(CurrentVersionBound(m,s,token))return true;m=RequireChecked(m);if(string.IsNullOrEmpty(s.activeGeneration))return false;var d=Generation(s.activeGeneration);try{var ok=VerifyGenerationPure(d,m,token,progress);if(ok)RememberVerifiedGeneration(d,m,s);return ok;}catch(OperationCanceledException){throw;}catch(Exception e){Log("Local verification denied: "+e.Message);return false;}}}
  /// <summary>
  /// Fields are re-parsed from RawBytes rather than taken from the supplied object. The signature
  /// is skipped only in test mode. Sequence and hash must equal the stored high-water values, so a
  /// manifest from an earlier check is refused.
  /// </summary>
  Manifest RequireChecked(Manifest supplied){if(supplied==null||supplied.RawBytes==null)throw new LauncherException("必须先核验当前发布清单。");var m=ParseManifest(supplied.RawBytes,supplied.Signature,true,installOnly&&IsPinnedBundleBytes(supplied.RawBytes));if(!IsTestMode)VerifySignature(m.RawBytes,m.Signature);var s=ReadState();if(s.highSequence!=m.releaseSequence||s.highManifestHash!=m.manifestSha256)throw new LauncherException("清单已变化，请重新检查更新。");return m;}
  /// <summary>
  /// The update always uses the freshly checked manifest. The supplied one only has to carry the
  /// same hash.
  /// </summary>
  public void Update(Manifest supplied,CancellationToken token,Action<UpdateProgress> progress){using(AcquireLease(progress)){var fresh=CheckInternal(token,progress);if(supplied==null||supplied.manifestSha256!=fresh.manifestSha256)throw new LauncherException("发布版本刚刚变化，请重新检查后更新。");UpdateInternal(fresh,token,progress);}}
  string UpdateInternal(Manifest fresh,CancellationToken token,Action<UpdateProgress> progress){
   if(IsUsingPreinstalledRelease&&fresh.manifestSha256==preinstalledSelectionHash)
    throw new LauncherException("当前采用已签名随包 "+fresh.version+"，旧更新源不能覆盖或在线修复此版本；请联系管理员提供当前版本的修复资源。");
   return TransactionalUpdate(fresh,token,progress);
  }
  public Process Launch(Manifest supplied,CancellationToken token,Action<UpdateProgress> progress){return Launch(supplied,token,progress,null);}
  public Process Launch(Manifest supplied,CancellationToken token,Action<UpdateProgress> progress,Action<string,CancellationToken> beforeStart) {
   if(IsNativeJava) throw new LauncherException("独立 Java 模式必须提供完整的本地启动计划，禁止使用兼容入口或空参数启动。");
   if(installOnly) throw new LauncherException("本地整包验收模式只允许安装和校验，禁止启动任何游戏或组件。");
   using(AcquireLease(progress)){
    var fresh=CheckInternal(token,progress);var state=ReadState();
    if(string.IsNullOrEmpty(state.activeGeneration))throw new LauncherException("尚未安装完整客户端，请先更新。");
    var dir=Generation(state.activeGeneration);
    bool selected=CurrentVersionBound(fresh,state,token);
    if(!selected){if(!VerifyGeneration(dir,fresh,token,progress))throw new LauncherException("客户端过期、未知或损坏；必须先更新成功并校验通过。");RememberVerifiedGeneration(dir,fresh,state);}
    EnsureClientClosed(dir);
    var entry=SafePath(dir,Config.launchRelativePath);
    if(IsTestMode&&Path.GetFileName(entry)!="FixtureMarker.exe")throw new LauncherException("隔离测试禁止启动游戏。");
    if(IsTestMode){if(string.IsNullOrEmpty(Config.fixtureMarkerSha256)||HashFile(entry,token)!=Config.fixtureMarkerSha256)throw new LauncherException("测试启动标记与本地固定摘要不一致，禁止运行。");}
    var workDir=string.IsNullOrEmpty(Config.launchWorkingDirectory)?dir:SafePath(dir,Config.launchWorkingDirectory);
    if(!Directory.Exists(workDir))throw new LauncherException("启动工作目录不存在。");
    // beforeStart may run for any length of time, so cancellation and client closure are checked
    // again after it.
    token.ThrowIfCancellationRequested();if(beforeStart!=null)beforeStart(dir,token);token.ThrowIfCancellationRequested();EnsureClientClosed(dir);
    // First throws if the manifest has no launch entry. The match ignores case.
    var launchEntry=fresh.files.First(f=>string.Equals(f.path,Config.launchRelativePath,StringComparison.OrdinalIgnoreCase));
    if(!FileMatches(entry,selected?versionOnlyEntry:launchEntry,token))throw new LauncherException("启动准备期间入口文件发生改变，禁止运行。");
    var psi=new ProcessStartInfo(entry){WorkingDirectory=workDir,Arguments="",UseShellExecute=false};
    var p=Process.Start(psi);if(p==null)throw new LauncherException("原启动组件未能运行。");
    Log(IsTestMode?"Isolated fixture launched.":"Verified original launcher opened; authentication remains in PCL.");
    Report(progress,"launched",IsTestMode?"隔离启动标记程序已运行":"PCL 已打开，请继续原账户登录与游戏启动",1,1);
    return p;
   }
  }

  public Process LaunchJava(Manifest supplied,CancellationToken token,Action<UpdateProgress> progress,Func<string,CancellationToken,ProcessStartInfo> buildStartInfo) {
   return LaunchJavaPrepared(token,progress,buildStartInfo,null);
  }
  public Process LaunchJavaPrepared(CancellationToken token,Action<UpdateProgress> progress,Func<string,CancellationToken,ProcessStartInfo> buildStartInfo,Action<Manifest,bool> checkedCallback) {
   if(buildStartInfo==null) throw new LauncherException("缺少完整的本地 Java 启动计划构建器。");
   return LaunchJavaPrepared(token,progress,delegate(string dir,CancellationToken cancel,bool versionCurrent){return buildStartInfo(dir,cancel);},checkedCallback);
  }
  public Process LaunchJavaPrepared(CancellationToken token,Action<UpdateProgress> progress,Func<string,CancellationToken,bool,ProcessStartInfo> buildStartInfo,Action<Manifest,bool> checkedCallback) {
   if(!IsNativeJava) throw new LauncherException("此配置不是独立 Java 启动模式。");
   if(installOnly) throw new LauncherException("本地整包验收模式只允许安装和校验，禁止启动 Java 或任何组件。");
   if(buildStartInfo==null) throw new LauncherException("缺少完整的本地 Java 启动计划构建器。");
   using(AcquireLease(progress)){
    InitializeBundledForOperation(token,progress);
    var fresh=CheckInternal(token,progress);var state=ReadState();
    var dir=string.IsNullOrEmpty(state.activeGeneration)?null:Generation(state.activeGeneration);
    bool selected=CurrentVersionBound(fresh,state,token);
    // With no active generation the client is never current. VerifyGeneration runs only when the
    // version binding did not already select it.
    bool currentClient=dir!=null&&(selected||VerifyGeneration(dir,fresh,token,progress));
    if(currentClient&&!selected)RememberVerifiedGeneration(dir,fresh,state);
    // The callback is called before the refusal below, so callers learn the check result even when
    // launch is denied.
    if(checkedCallback!=null)checkedCallback(fresh,currentClient);
    if(!currentClient)throw new LauncherException("客户端过期、未知或损坏；请先完成必需更新。");
    EnsureClientClosed(dir);
    var entry=SafePath(dir,Config.launchRelativePath);VerifyNativeFixture(entry,token);
    if(selected)VerifySelectedProfile(dir,token);
    token.ThrowIfCancellationRequested();ProcessStartInfo prepared;
    // Only the exception type name is surfaced, not the builder's message.
    try{prepared=buildStartInfo(dir,token,selected);}catch(OperationCanceledException){throw;}catch(Exception e){throw new LauncherException("本地 Java 启动计划构建失败（"+e.GetType().Name+"）。");}
    token.ThrowIfCancellationRequested();ValidateNativeStartInfo(prepared,dir,entry);
    // State may change while the plan is built, so the manifest, or the version binding, is
    // re-checked after building.
    if(!selected)RequireChecked(fresh);else CurrentVersionBound(fresh,ReadState(),token);EnsureClientClosed(dir);
    token.ThrowIfCancellationRequested();
    var launchEntry=fresh.files.First(f=>string.Equals(f.path,Config.launchRelativePath,StringComparison.OrdinalIgnoreCase));
    // The entry is re-hashed immediately before start, after every callback and check. When
    // selected is true it is compared with versionOnlyEntry instead of the manifest record.
    if(!FileMatches(entry,selected?versionOnlyEntry:launchEntry,token))throw new LauncherException("启动准备期间内置 Java 入口发生改变，禁止运行。");
    VerifyNativeFixture(entry,token);
    Process p;try{p=Process.Start(prepared);}catch(Exception e){throw new LauncherException("内置 Java 进程未能启动（"+e.GetType().Name+"），请检查安装与系统权限。");}
    if(p==null)throw new LauncherException("内置 Java 进程未能运行。");
    Log(IsTestMode?"Native launch path exercised using isolated pinned CLR marker only.":"Verified bundled Java process started; launch arguments and account tokens are not logged.");
    Report(progress,"launched",IsTestMode?"隔离原生启动标记已运行，未执行 Java 或游戏":"已启动内置 Java 游戏进程",1,1);
    return p;
   }
  }
  /// <summary>
  /// Only existence and length are compared; no hash is computed.
  /// </summary>
  static bool EntryPresent(string path,long size){EnsureNoReparse(path);var f=new FileInfo(path);return f.Exists&&f.Length==size;}
  void VerifyNativeFixture(string entry,CancellationToken token){
   if(!IsTestMode)return;
   if(string.IsNullOrEmpty(Config.fixtureMarkerSha256)||HashFile(entry,token)!=Config.fixtureMarkerSha256)throw new LauncherException("隔离原生启动标记与固定摘要不一致，禁止运行。");
   // GetAssemblyName throws for non-.NET files. That error becomes a refusal, so only a managed
   // assembly named FixtureMarker runs.
   try{if(AssemblyName.GetAssemblyName(entry).Name!="FixtureMarker")throw new LauncherException("隔离原生测试只允许运行自制标记，不能执行真实 Java。");}
   catch(LauncherException){throw;}catch{throw new LauncherException("隔离原生测试拒绝真实 Java 或未知可执行文件。");}
  }
  void ValidateNativeStartInfo(ProcessStartInfo plan,string directory,string entry){
   if(plan==null)throw new LauncherException("本地 Java 启动计划为空。");
   // A plan that uses the shell, a verb, other credentials, profile loading or an error dialog is
   // refused, even if its paths would pass.
   if(plan.UseShellExecute||!string.IsNullOrEmpty(plan.Verb)||!string.IsNullOrEmpty(plan.UserName)||!string.IsNullOrEmpty(plan.Domain)||(plan.Password!=null&&plan.Password.Length>0)||!string.IsNullOrEmpty(plan.PasswordInClearText)||plan.LoadUserProfile||plan.ErrorDialog)throw new LauncherException("Java 启动计划不能使用 Shell、提权或其他系统账号。");
   // Trailing separators are trimmed on both sides, so "C:\d\" and "C:\d" compare equal.
   string fileName=ValidateAbsoluteNativePlanPath(plan.FileName),workDir=ValidateAbsoluteNativePlanPath(plan.WorkingDirectory).TrimEnd(Path.DirectorySeparatorChar),managed=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
   if(!string.Equals(fileName,Path.GetFullPath(entry),StringComparison.OrdinalIgnoreCase))throw new LauncherException("Java 启动计划不能更换已校验的内置入口。");
   // A separator is appended before the prefix test, so "C:\gameX" is not accepted as lying under
   // "C:\game".
   if(!string.Equals(workDir,managed,StringComparison.OrdinalIgnoreCase)&&!workDir.StartsWith(managed+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new LauncherException("Java 工作目录不能离开当前隔离客户端。");
   if(!Directory.Exists(workDir))throw new LauncherException("Java 工作目录不存在。");
   EnsureNoReparse(fileName);EnsureNoReparse(workDir);
  }
  static string ValidateAbsoluteNativePlanPath(string path){
   try{
    // The path must be shorter than 248 characters, contain no quote or control character, and
    // start with a drive letter plus separator or with "\\". "C:\x" passes, while "C:x" and "x\y"
    // are rejected.
    if(string.IsNullOrEmpty(path)||path.Length>=248||path.IndexOf('"')>=0||path.Any(c=>char.IsControl(c))||(!Regex.IsMatch(path,@"^[A-Za-z]:[\\/]")&&!path.StartsWith(@"\\",StringComparison.Ordinal))) throw new LauncherException("Java 启动计划必须使用明确的绝对路径。");
    // "." and ".." are rejected here because Path.GetFullPath would silently collapse them.
    foreach(string segment in path.Split(new char[]{'\\','/'})) if(segment=="."||segment=="..") throw new LauncherException("Java 启动计划不接受路径跳转片段。");
    return Path.GetFullPath(path);
   }
   catch(LauncherException){throw;}
   catch{throw new LauncherException("Java 启动计划路径格式无效。");}
  }
  /// <summary>
  /// Pending state is read before the lease is taken, so the message reflects what was pending at
  /// the call.
  /// </summary>
  public void Rollback(CancellationToken token,Action<UpdateProgress> progress){var hadPending=!string.IsNullOrEmpty(ReadState().pendingTransactionId);using(AcquireLease(progress)){token.ThrowIfCancellationRequested();Report(progress,"ready",hadPending?"未完成更新已安全恢复或完成；个人文件保持原位":"没有需要恢复的未完成更新；已有历史目录保持原样",1,1);}}
  /// <summary>
  /// The order is managed records, then the cache reset, then the strict root check.
  /// </summary>
  bool VerifyGeneration(string dir,Manifest m,CancellationToken token,Action<UpdateProgress> progress){if(!VerifyManagedRecords(dir,m,token,progress))return false;ResetKnownConnectorCache(dir,m,token,progress);VerifyStrictRoots(dir,m,token,false);return true;}
  /// <summary>
  /// This applies only to the bundled generation directory, a required manifest based on the
  /// bundled hash, and no initial extras.
  /// </summary>
  bool IsEquivalentPinnedBase(string directory,Manifest required,CancellationToken token){token.ThrowIfCancellationRequested();if(!HasBundledClient||!string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),Generation(Config.bundledGeneration),StringComparison.OrdinalIgnoreCase))return false;if(required==null||!string.Equals(required.baseManifestSha256,Config.bundledManifestSha256,StringComparison.Ordinal))return false;var req=RequireChecked(required);if(req.initialExtras.Length!=0)return false;var b=ReadPinnedBundledManifest();return EquivalentBaseRecords(b.files,req.files)&&EquivalentBaseRecords(b.defaultFiles,req.defaultFiles);}
  static bool EquivalentBaseRecords(ManifestFile[] bundled,ManifestFile[] required){
   if(bundled.Length!=required.Length)return false;var by=bundled.ToDictionary(f=>f.path,StringComparer.Ordinal);ManifestFile b;
   // Every required record must point to itself (basePath==path) with no url and no chunks. Equal
   // lengths plus the lookups mean both sets are identical.
   foreach(var f in required)if(!by.TryGetValue(f.path,out b)||f.size!=b.size||f.sha256!=b.sha256||f.basePath!=f.path||!string.IsNullOrEmpty(f.url)||(f.chunks!=null&&f.chunks.Length!=0))return false;
   return true;
  }
  void ResetKnownConnectorCache(string dir,Manifest manifest,CancellationToken token,Action<UpdateProgress> progress){
   if(!IsNativeJava||Config.minecraftProfile!=ConnectorProfile)return;string cache=SafePath(dir,ConnectorCache);if(!Directory.Exists(cache))return;
   // The reset runs only for this exact jar: size 5046108 and ConnectorHash. Any other build
   // leaves the cache untouched.
   var jar=manifest.files.FirstOrDefault(f=>string.Equals(f.path,ConnectorJar,StringComparison.Ordinal));if(jar==null||jar.size!=5046108L||jar.sha256!=ConnectorHash)return;
   // Moving a cache that the manifest versions would remove released files, so this case throws
   // instead of returning.
   if((manifest.files.Concat(manifest.defaultFiles).Concat(manifest.initialExtras)).Any(f=>string.Equals(f.path,ConnectorCache,StringComparison.OrdinalIgnoreCase)||f.path.StartsWith(ConnectorCache+"/",StringComparison.OrdinalIgnoreCase)))throw new LauncherException("发布清单将 Connector 生成缓存列为版本文件，不能自动重置。");
   EnsureClientClosed(dir);if(!FileMatches(SafePath(dir,ConnectorJar),jar,token))throw new LauncherException("Connector 模组校验失败，未处理缓存或启动游戏。");
   // The backup id is "c-" followed by 16 hex characters.
   var backup=SnapshotConnectorCache(cache,token);string backupRoot=SafePath(data,"cache/connector-generated");CreateSafeDirectory(backupRoot);string backupId="c-"+Guid.NewGuid().ToString("N").Substring(0,16);string marker=SafePath(backupRoot,backupId);
   if(Directory.Exists(marker)||File.Exists(marker))throw new LauncherException("Connector 缓存备份目录冲突，原缓存保持不变。");
   backup.schemaVersion=1;backup.owner=ConnectorBackupOwner;backup.backupId=backupId;backup.profile=ConnectorProfile;backup.connectorSha256=ConnectorHash;backup.manifestSha256=manifest.manifestSha256;backup.createdUtc=DateTime.UtcNow.ToString("o");
   // On failure, the marker is deleted only if no payload arrived and it holds nothing but
   // ownership.json. The original exception is then rethrown.
   CreateSafeDirectory(marker);string ownership=SafePath(marker,"ownership.json"),payload=SafePath(marker,"payload");
   // ownership.json is created with CreateNew and flushed to disk before the move, so a moved
   // payload always has its record. The client is checked closed again right before
   // Directory.Move.
   try{byte[] bytes=new UTF8Encoding(false).GetBytes(json.Serialize(backup));using(var f=new FileStream(ownership,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}EnsureClientClosed(dir);token.ThrowIfCancellationRequested();EnsureNoReparse(cache);EnsureNoReparse(payload);Directory.Move(cache,payload);}
   catch{try{EnsureNoReparse(marker);if(!Directory.Exists(payload)&&Directory.GetFileSystemEntries(marker).All(p=>p==ownership)){if(File.Exists(ownership))File.Delete(ownership);Directory.Delete(marker,false);}}catch{}throw;}
   Log("Generated Connector cache moved outside client: "+backupId+"; files="+backup.files.Length);
   Report(progress,"connector-cache","已备份并重置 Connector 生成缓存，游戏会安全重新生成",1,1);PruneConnectorBackups(backupRoot,progress);
  }
  ConnectorCacheBackup SnapshotConnectorCache(string directory,CancellationToken token){
   // The walk uses an explicit stack, and every directory and file is checked for reparse points,
   // so links are never followed into other trees.
   EnsureNoReparse(directory);var files=new List<ManifestFile>();var dirs=new List<string>();var stack=new Stack<string>();stack.Push(directory);long total=0;int count=0;
   while(stack.Count>0){
    token.ThrowIfCancellationRequested();string d=stack.Pop();EnsureNoReparse(d);
    foreach(string sub in Directory.GetDirectories(d)){EnsureNoReparse(sub);var rel=Relative(directory,sub);ValidateRelative(rel);if(++count>MaxConnectorCacheEntries)throw new LauncherException("Connector 缓存条目过多，未自动移动。");dirs.Add(rel);stack.Push(sub);}
    foreach(string file in Directory.GetFiles(d)){
     // Comparing total against MaxConnectorCacheBytes-len avoids overflowing total+len. With a
     // limit of 100, total 90 and len 20, 90>80 refuses.
     token.ThrowIfCancellationRequested();EnsureNoReparse(file);var rel=Relative(directory,file);ValidateRelative(rel);long len=new FileInfo(file).Length;if(++count>MaxConnectorCacheEntries||total>MaxConnectorCacheBytes-len)throw new LauncherException("Connector 缓存超过自动备份上限，未启动游戏。");total+=len;
     files.Add(new ManifestFile{path=rel,size=len,sha256=HashFile(file,token)});
    }
   }
   // Ordinal sorting makes the snapshot order independent of enumeration order.
   return new ConnectorCacheBackup{files=files.OrderBy(f=>f.path,StringComparer.Ordinal).ToArray(),directories=dirs.OrderBy(p=>p,StringComparer.Ordinal).ToArray()};
  }
 }
}

/*
 * Recovers interrupted update transactions and opens the bundled launcher executable once the
 * installed client has been checked. RecoverPendingTransactions reads the pending transaction id
 * from state and trusts the stored plan only if its bytes hash to the recorded value. It then
 * checks the plan against both signed manifests and dispatches on the journal phase: staging
 * deletes partial downloads, committed finishes cleanup, and every other phase undoes operations
 * in reverse order. Pending fields in state are cleared only after the files on disk have been
 * confirmed. LaunchPclOperation holds a lease, checks the client and updates it if allowed,
 * applies settings, checks again, and then starts the executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Web.Script.Serialization;
namespace TelraRix {
 public sealed partial class LauncherEngine {
  /// <summary>
  /// Before staged work is discarded, each destination must still be exactly what the plan
  /// recorded: when oldExists is true, a file with oldSize and oldHash; otherwise nothing at all. A
  /// file or directory that appeared later stops recovery instead of being overwritten.
  /// </summary>
  private static void RequireOldDestination(string path,TransactionOperation op){
   EnsureNoReparse(path);
   if(op.oldExists)RequireOperationFile(path,op.oldSize,op.oldHash);
   else if(File.Exists(path)||Directory.Exists(path))throw new LauncherException("更新准备后目标出现新内容，未覆盖："+op.path);
  }
  /// <summary>
  /// Binds the plan to the live state through the active and previous generation, the pending id
  /// and the plan hash. The active manifest hash may equal either the before hash or the after
  /// hash, so the check passes whether or not state has already switched to the new manifest.
  /// </summary>
  private void RequireTransactionState(State state,UpdateTransaction plan,string planHash){
   if(state.activeGeneration!=plan.generation||state.previousGeneration!=plan.previousGeneration
    ||state.pendingTransactionId!=plan.id||state.pendingTransactionHash!=planHash
    ||(state.activeManifestHash!=plan.beforeHash&&state.activeManifestHash!=plan.afterHash))throw new LauncherException("更新事务与当前客户端状态不一致，未修改文件。");
  }
  /// <summary>
  /// Reads "&lt;name&gt;.manifest" and "&lt;name&gt;.signature" from the transaction folder with
  /// byte caps. The signature is checked over the raw bytes before they are parsed.
  /// </summary>
  private Manifest ReadTransactionManifest(string transaction,string name){
   var raw=ReadBoundedFile(TransactionFile(transaction,name+".manifest"),MaxManifestBytes);
   var sig=ReadBoundedFile(TransactionFile(transaction,name+".signature"),8192);VerifySignature(raw,sig);return ParseManifest(raw,sig,false,false);
  }
  /// <summary>
  /// Rejects the plan unless every claim matches signed or recorded evidence. The generation must
  /// match g- plus 16 lowercase hex digits and must differ from the bundled generation. The after
  /// sequence may not exceed the state's high sequence, must carry the recorded high hash when
  /// equal to it, and may not fall below the before sequence. There must be at least three
  /// operations, because the last three are always metadata.
  /// </summary>
  private void ValidateTransactionPlan(string transaction,UpdateTransaction plan,State state,Manifest before,Manifest after){
   if(plan==null||plan.schemaVersion!=1||plan.owner!=TransactionOwner||TransactionRoot(plan.id)!=transaction
    ||plan.generation!=state.activeGeneration||plan.generation==Config.bundledGeneration||(!Regex.IsMatch(plan.generation??"","^g-[a-f0-9]{16}$"))
    ||plan.previousGeneration!=state.previousGeneration||plan.configurationHash!=ConfigurationHash()||plan.installationHash!=InstallationHash()
    ||plan.beforeHash!=before.manifestSha256||plan.afterHash!=after.manifestSha256||before.initialExtras.Length!=0||after.initialExtras.Length!=0
    ||after.releaseSequence>state.highSequence||(after.releaseSequence==state.highSequence&&after.manifestSha256!=state.highManifestHash)
    ||after.releaseSequence<before.releaseSequence||plan.operations==null||plan.operations.Length<3||plan.operations.Length>MaxTransactionOperations)
    throw new LauncherException("更新事务的签名、策略或安装身份校验失败。");
   // The saved ownership and state snapshots are capped at MaxChunksPerFile bytes and must hash to
   // the values fixed in the plan.
   var oldOwnershipBytes=ReadBoundedFile(TransactionFile(transaction,"before.ownership"),MaxChunksPerFile);
   var oldStateBytes=ReadBoundedFile(TransactionFile(transaction,"before.state"),MaxChunksPerFile);
   if(HashBytes(oldOwnershipBytes)!=plan.beforeOwnershipHash||HashBytes(oldStateBytes)!=plan.beforeStateHash)throw new LauncherException("事务原始状态证据被改变。");
   var oldOwnership=ReadJson<GenerationOwnership>(oldOwnershipBytes);var oldState=ReadJson<State>(oldStateBytes);
   // The snapshot must describe a state with no transaction of its own pending and a high sequence
   // no greater than the current one. Its manifest hash, when present, must be the before
   // manifest.
   if(oldOwnership==null||oldOwnership.schemaVersion!=1||oldOwnership.owner!="TelraRixClientTerminal"||oldOwnership.generationId!=plan.generation
    ||oldOwnership.manifestSha256!=before.manifestSha256||oldState==null||oldState.schemaVersion!=1||oldState.activeGeneration!=plan.generation
    ||oldState.previousGeneration!=plan.previousGeneration||oldState.channel!=Config.channel||!string.IsNullOrEmpty(oldState.pendingTransactionId)
    ||!string.IsNullOrEmpty(oldState.pendingTransactionHash)||oldState.highSequence>state.highSequence
    ||(!string.IsNullOrEmpty(oldState.activeManifestHash)&&oldState.activeManifestHash!=before.manifestSha256))
    throw new LauncherException("事务原始所有权或状态无效。");
   // The lookups ignore case, so ToDictionary throws if a manifest lists two paths that differ
   // only in case.
   var oldByPath=before.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);
   var newByPath=after.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);
   var defaults=after.defaultFiles.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);
   // ValidateInitialFile returns the configured seed bytes; their length and hash later act as the
   // approved content for seed operations.
   var initial=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);foreach(var f in Config.initialFiles)initial.Add(f.path,ValidateInitialFile(f));
   var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   for(int i=0;i<plan.operations.Length;i++){var op=plan.operations[i];
    // Each path may appear once, ignoring case, with a null path counted as empty. Sizes must lie
    // in 0..MaxFileBytes. A present side needs a 64-character lowercase hex hash, and an absent
    // side must have size 0 and a null hash.
    if(op==null||!seen.Add(op.path??"")||op.oldSize<0||op.oldSize>MaxFileBytes||op.newSize<0||op.newSize>MaxFileBytes
     ||(op.oldExists?!Regex.IsMatch(op.oldHash??"","^[a-f0-9]{64}$"):op.oldSize!=0||op.oldHash!=null)
     ||(op.newExists?!Regex.IsMatch(op.newHash??"","^[a-f0-9]{64}$"):op.newSize!=0||op.newHash!=null))throw new LauncherException("事务文件记录重复或无效。");
    ManifestFile expected=null;
    // Metadata operations must fill exactly the last three slots, in TransactionMetadata order.
    // Example: with 7 operations, i=4 gives index 0 and i=6 gives index 2, while a metadata entry
    // at i=3 gives -1 and is rejected.
    if(op.kind=="metadata"){var index=i-(plan.operations.Length-3);if(index<0||index>2||op.path!=TransactionMetadata[index]||!op.oldExists||!op.newExists)throw new LauncherException("事务元数据顺序无效。");
     // Index 0 compares the manifest bytes, index 1 the signature, and index 2 the ownership
     // record. The new ownership bytes are rebuilt from the generation and the after manifest, so
     // both sides of every metadata operation trace back to signed evidence.
     var oldMetaBytes=index==0?before.RawBytes:(index==1?before.Signature:oldOwnershipBytes);var newMetaBytes=index==0?after.RawBytes:(index==1?after.Signature:OwnershipBytes(plan.generation,after));
     if(op.oldSize!=oldMetaBytes.Length||op.oldHash!=HashBytes(oldMetaBytes)||op.newSize!=newMetaBytes.Length||op.newHash!=HashBytes(newMetaBytes))throw new LauncherException("事务元数据与签名证据不一致。");continue;}
    // A non-metadata operation may not sit in the last three slots. Protected paths may be touched
    // only by seed operations.
    ValidateRelative(op.path);if(i>=plan.operations.Length-3||(op.kind!="seed"&&IsProtected(op.path)))throw new LauncherException("事务尝试修改受保护个人文件。");
    // A managed operation writes a file that the after manifest lists, and it may replace one only
    // if the before manifest listed it too. A remove operation deletes a file that only the before
    // manifest lists and that is not a default. A default or seed operation may only create a
    // missing file; a seed file must not otherwise be managed.
    if(op.kind=="managed"){if(!newByPath.TryGetValue(op.path,out expected)||!op.newExists||(op.oldExists&&!oldByPath.ContainsKey(op.path)))throw new LauncherException("受管文件替换未获前后签名授权。");}
    else if(op.kind=="remove"){if(!oldByPath.ContainsKey(op.path)||newByPath.ContainsKey(op.path)||defaults.ContainsKey(op.path)||!op.oldExists||op.newExists)throw new LauncherException("受管文件移除未获签名授权。");}
    else if(op.kind=="default"){if(!defaults.TryGetValue(op.path,out expected)||op.oldExists||!op.newExists)throw new LauncherException("默认配置事务不能覆盖已有文件。");}
    else if(op.kind=="seed"){byte[] raw;if(!initial.TryGetValue(op.path,out raw)||newByPath.ContainsKey(op.path)||defaults.ContainsKey(op.path)||op.oldExists||!op.newExists)throw new LauncherException("初始配置事务范围无效。");expected=new ManifestFile{size=raw.Length,sha256=HashBytes(raw)};}
    else throw new LauncherException("未知更新事务操作。");
    // Remove operations leave expected null, so only kinds that have approved content have their
    // new size and hash compared.
    if(expected!=null&&(op.newSize!=expected.size||op.newHash!=expected.sha256))throw new LauncherException("事务内容与已批准文件摘要不一致。");
   }
   // Checks each parent prefix, cut at every '/', against all operation paths. Example: "a/b/c"
   // checks "a" and "a/b"; if "a" is also an operation path, a file and a directory would claim
   // the same name.
   foreach(var p in seen){int separator=p.IndexOf('/');while(separator>=0){if(seen.Contains(p.Substring(0,separator)))throw new LauncherException("事务存在文件/目录前缀冲突。");separator=p.IndexOf('/',separator+1);}}
  }
  private void RecoverPendingTransactions(Action<UpdateProgress> progress){
   // Returns at once when no transaction is pending, which is the normal startup case.
   var state=ReadState();if(string.IsNullOrEmpty(state.pendingTransactionId))return;
   Report(progress,"recovery","正在核对上次更新的恢复记录",0,0);
   var transaction=TransactionRoot(state.pendingTransactionId);var active=Generation(state.activeGeneration);EnsureClientClosed(active);
   var planBytes=ReadBoundedFile(TransactionFile(transaction,"plan.json"),MaxManifestBytes);
   // If the plan has been edited since it was recorded, launch stays blocked rather than acting on
   // the changed plan.
   if(HashBytes(planBytes)!=state.pendingTransactionHash)throw new LauncherException("中断更新的事务记录已改变，启动被阻止以保护个人文件。");
   var plan=ReadJson<UpdateTransaction>(planBytes);var before=ReadTransactionManifest(transaction,"before");var after=ReadTransactionManifest(transaction,"after");
   ValidateTransactionPlan(transaction,plan,state,before,after);RequireTransactionState(state,plan,state.pendingTransactionHash);
   var journalBytes=ReadBoundedFile(TransactionFile(transaction,"progress.json"),MaxChunksPerFile);
   var journal=ReadJson<TransactionProgress>(journalBytes);
   // Index may equal the operation count, meaning every operation has passed. Any other phase name
   // stops recovery.
   if(journal==null||journal.schemaVersion!=1||journal.planHash!=state.pendingTransactionHash||(journal.phase!="staging"&&journal.phase!="prepared"&&journal.phase!="applying"&&journal.phase!="recovering"&&journal.phase!="committed")||journal.index<0||journal.index>plan.operations.Length)
    throw new LauncherException("中断更新的进度记录无效，未覆盖文件。");
   TransactionCheckpoint(progress,"recovery-start");
   // In the staging phase the client has not been touched, so only partial downloads need
   // removing.
   if(journal.phase=="staging"){RecoverStagingTransaction(transaction,plan,before,after,journal,progress);return;}
   // In the committed phase the new version is already in place and only cleanup remains.
   if(journal.phase=="committed"){FinishCommittedTransaction(transaction,plan,after,state.pendingTransactionHash,progress);return;}
   // The prepared, applying and recovering phases all lead here, so a crash during rollback reruns
   // this same rollback with the journal index kept.
   SaveTransactionProgress(transaction,state.pendingTransactionHash,"recovering",journal.index,-1);
   // Reverse order undoes the metadata operations first, then the files. Operations never reached
   // still have their old file and no backup, so restoring them only verifies.
   for(int index=plan.operations.Length-1;index>=0;index--){
    EnsureClientClosed(active);var op=plan.operations[index];TransactionCheckpoint(progress,"recovery-before:"+index.ToString(CultureInfo.InvariantCulture));RestoreTransactionOperation(active,transaction,op,index);TransactionCheckpoint(progress,"recovery-after:"+index.ToString(CultureInfo.InvariantCulture));
   }
   // After rollback, the manifest and signature on disk must match the before copies byte for
   // byte, and ownership must match the before manifest.
   RequireOperationFile(Path.Combine(active,".ln-manifest.json"),before.RawBytes.Length,before.manifestSha256);
   RequireOperationFile(Path.Combine(active,".ln-manifest.sig"),before.Signature.Length,HashBytes(before.Signature));
   if(!HasGenerationOwnership(active,before))throw new LauncherException("恢复后客户端所有权校验失败。");
   TransactionCheckpoint(progress,"recovery-restored");
   // With committed set to false, any backup still present makes cleanup throw, because every
   // backup should have been moved back by now.
   CleanupTransactionPayload(transaction,plan,false);
   // State is reread and checked again immediately before the pending fields are cleared and the
   // before manifest is marked active.
   state=ReadState();RequireTransactionState(state,plan,journal.planHash);state.activeManifestHash=before.manifestSha256;state.pendingTransactionId=null;state.pendingTransactionHash=null;SaveState(state);TransactionCheckpoint(progress,"recovery-cleared");
   TryCleanupFinishedTransaction(transaction,plan,false,progress);Report(progress,"recovery","已恢复中断更新前的受管文件；个人文件未移动",1,1);
  }
  /// <summary>
  /// Rolls back a download that was cut off before any client file moved. The folder may hold only
  /// known names, the backup folder must be empty, and the new folder must hold flat slot files
  /// only.
  /// </summary>
  private void RecoverStagingTransaction(string transaction,UpdateTransaction plan,Manifest before,Manifest after,TransactionProgress journal,Action<UpdateProgress> progress){
   var active=Generation(plan.generation);
   // Every destination must still hold its old content, which confirms that nothing was applied.
   foreach(var op in plan.operations)RequireOldDestination(OperationDestination(active,op),op);
   var known=new HashSet<string>(new[]{"before.manifest","before.signature","before.ownership","before.state","after.manifest","after.signature","plan.json","progress.json","progress.tmp","chunk.tmp"},StringComparer.Ordinal);
   EnsureNoReparse(transaction);foreach(var path in Directory.GetFiles(transaction)){EnsureNoReparse(path);if(!known.Contains(Path.GetFileName(path)))throw new LauncherException("下载暂存目录出现未知文件，保留当前事务且禁止再次下载。");}
   foreach(var path in Directory.GetDirectories(transaction)){
    EnsureNoReparse(path);var name=Path.GetFileName(path);if(name!="new"&&name!="backup")throw new LauncherException("下载暂存目录出现未知子目录，未清理。");
   }
   var newDir=TransactionFile(transaction,"new");var backupDir=TransactionFile(transaction,"backup");EnsureNoReparse(newDir);EnsureNoReparse(backupDir);
   if(!Directory.Exists(newDir)||!Directory.Exists(backupDir)||Directory.GetFileSystemEntries(backupDir).Length!=0||Directory.GetDirectories(newDir).Length!=0)
    throw new LauncherException("下载阶段出现非预期备份或目录，未修改当前客户端。");
   var expected=new Dictionary<string,int>(StringComparer.Ordinal);
   // Maps slot file names to operation indexes, only for operations that create content.
   for(int i=0;i<plan.operations.Length;i++)if(plan.operations[i].newExists)expected.Add(Path.GetFileName(TransactionSlot(transaction,"new",i)),i);
   var oldSlots=new List<string>();
   foreach(var path in Directory.GetFiles(newDir)){
    EnsureNoReparse(path);int index; TransactionOperation op;
    // Slots past the journal index cannot exist yet. Finished slots must match exactly, and the
    // slot at the journal index may be partial but no larger than newSize.
    if(!expected.TryGetValue(Path.GetFileName(path),out index)||index>journal.index)throw new LauncherException("下载暂存槽未登记，保留证据且停止恢复。");
    op=plan.operations[index];
    if(index<journal.index)RequireOperationFile(path,op.newSize,op.newHash);
    else if(new FileInfo(path).Length>op.newSize)throw new LauncherException("进行中的暂存文件超过签名大小上限，未清理。");
    oldSlots.Add(path);
   }
   var chunkTemp=TransactionFile(transaction,"chunk.tmp");
   if(File.Exists(chunkTemp)){
    EnsureNoReparse(chunkTemp);
    if(journal.index>=plan.operations.Length||journal.piece<0)throw new LauncherException("下载临时分片没有对应进行中记录。");
    // Only managed and default operations have chunk lists. A seed or remove operation yields null
    // here and is rejected below.
    var op=plan.operations[journal.index];ManifestFile file=op.kind=="managed"?after.files.FirstOrDefault(f=>f.path==op.path):(op.kind=="default"?after.defaultFiles.FirstOrDefault(f=>f.path==op.path):null);
    // The temporary chunk belongs to piece journal.piece and may not exceed that chunk's signed
    // size.
    if(file==null||file.chunks==null||journal.piece>=file.chunks.Length||new FileInfo(chunkTemp).Length>file.chunks[journal.piece].size)throw new LauncherException("临时分片超出已登记的签名范围，未清理。");
    oldSlots.Add(chunkTemp);
   }
   var progressTemp=TransactionFile(transaction,"progress.tmp");
   // A progress.tmp over 64 KiB stops recovery; a smaller one is left for the final cleanup list.
   if(File.Exists(progressTemp)&&new FileInfo(progressTemp).Length>65536)throw new LauncherException("进度临时记录大小异常，未清理。");
   TransactionCheckpoint(progress,"staging-recovery-start");
   // Deletion starts only after every check has passed, so an unexpected item stops recovery
   // before anything is removed.
   for(int i=0;i<oldSlots.Count;i++){
    EnsureNoReparse(oldSlots[i]);File.Delete(oldSlots[i]);TransactionCheckpoint(progress,"staging-recovery-after:"+i.ToString(CultureInfo.InvariantCulture));
   }
   var state=ReadState();RequireTransactionState(state,plan,journal.planHash);state.activeManifestHash=before.manifestSha256;state.pendingTransactionId=null;state.pendingTransactionHash=null;SaveState(state);
   TransactionCheckpoint(progress,"staging-recovery-cleared");
   TryCleanupFinishedTransaction(transaction,plan,false,progress);Report(progress,"recovery","已清理本次中断下载的临时文件；当前客户端及个人文件保持原样，可重新下载差异",1,1);
  }
  /// <summary>
  /// Chooses the undo step from which of the destination, staged slot and backup slot exist. Every
  /// file is matched against its recorded size and hash before it is deleted or moved, so unknown
  /// content stops recovery and is kept.
  /// </summary>
  private void RestoreTransactionOperation(string active,string transaction,TransactionOperation op,int index){
   var dest=OperationDestination(active,op);var staged=TransactionSlot(transaction,"new",index);var backup=TransactionSlot(transaction,"backup",index);
   // Directories can wrongly put crossed types into the file-only branches below.
   EnsureNoReparse(dest);EnsureNoReparse(staged);EnsureNoReparse(backup);
   if(Directory.Exists(dest)||Directory.Exists(staged)||Directory.Exists(backup))throw new LauncherException("恢复路径出现目录冲突，未删除内容。");
   bool destExists=File.Exists(dest);bool stagedExists=File.Exists(staged);bool backupExists=File.Exists(backup);
   if(stagedExists){if(!op.newExists)throw new LauncherException("删除事务出现未知暂存文件。");RequireOperationFile(staged,op.newSize,op.newHash);}
   // A present backup means the old file was moved aside; it is verified and moved back into
   // place.
   if(backupExists){
    if(!op.oldExists)throw new LauncherException("新增文件事务出现未知备份。");RequireOperationFile(backup,op.oldSize,op.oldHash);
    if(destExists){
     // If the destination and backup both exist, the new file was already placed, so its staged
     // slot must have been consumed.
     if(!op.newExists||stagedExists)throw new LauncherException("恢复目标与备份状态冲突，已保留全部内容。");
     RequireOperationFile(dest,op.newSize,op.newHash);File.Delete(dest);
    }
    // The parent directory is created first, since File.Move does not create missing directories.
    CreateSafeDirectory(Path.GetDirectoryName(dest));File.Move(backup,dest);return;
   }
   // No backup but an old file means this operation was never applied, so the old file only needs
   // checking.
   if(op.oldExists){
    if(!destExists)throw new LauncherException("事务原文件及备份均缺失，停止恢复。");RequireOperationFile(dest,op.oldSize,op.oldHash);return;
   }
   if(destExists){
    // A staged slot that is still present means the new file was never moved in, so a file at the
    // destination is not from this transaction.
    if(!op.newExists||stagedExists)throw new LauncherException("恢复时发现非事务新增文件，未删除。");RequireOperationFile(dest,op.newSize,op.newHash);File.Delete(dest);
   }
  }
  /// <summary>
  /// Completes a committed update. justVerified lets a caller that has just verified the whole
  /// generation skip a second full pass. State must already name the after manifest.
  /// </summary>
  private void FinishCommittedTransaction(string transaction,UpdateTransaction plan,Manifest after,string planHash,Action<UpdateProgress> progress,bool justVerified=false){
   var state=ReadState();RequireTransactionState(state,plan,planHash);var active=Generation(plan.generation);
   if(state.activeManifestHash!=after.manifestSha256||(!justVerified&&!VerifyGenerationPure(active,after,CancellationToken.None,progress))||!HasGenerationOwnership(active,after))
    throw new LauncherException("已提交事务的新版本校验失败，保留恢复记录并阻止启动。");
   RequireOperationFile(Path.Combine(active,".ln-manifest.sig"),after.Signature.Length,HashBytes(after.Signature));
   foreach(var op in plan.operations){
    // Removed targets must still be absent, and every written target must still match.
    var dest=OperationDestination(active,op);if(op.newExists)RequireOperationFile(dest,op.newSize,op.newHash);
    else if(File.Exists(dest)||Directory.Exists(dest))throw new LauncherException("已提交事务的删除目标再次出现，保留记录待检查。");}
   TransactionCheckpoint(progress,"cleanup");
   // Payload files are deleted before the pending fields are cleared; if that deletion throws,
   // state still points at this transaction.
   CleanupTransactionPayload(transaction,plan,true);state=ReadState();RequireTransactionState(state,plan,planHash);state.pendingTransactionId=null;state.pendingTransactionHash=null;SaveState(state);
   TryCleanupFinishedTransaction(transaction,plan,true,progress);
  }
  /// <summary>
  /// Staged slots are deleted only when they match the new hash. Backups are deleted only in
  /// committed mode and only when they match the old hash; anything else throws and stays on disk.
  /// </summary>
  private void CleanupTransactionPayload(string transaction,UpdateTransaction plan,bool committed){
   for(int i=0;i<plan.operations.Length;i++){var op=plan.operations[i];var staged=TransactionSlot(transaction,"new",i);var backup=TransactionSlot(transaction,"backup",i);EnsureNoReparse(staged);EnsureNoReparse(backup);
    if(File.Exists(staged)){if(!op.newExists)throw new LauncherException("清理遇到未知暂存文件。");RequireOperationFile(staged,op.newSize,op.newHash);File.Delete(staged);}
    if(File.Exists(backup)){if(!committed||!op.oldExists)throw new LauncherException("清理遇到尚未恢复的备份，保留原件。");RequireOperationFile(backup,op.oldSize,op.oldHash);File.Delete(backup);}
   }
  }
  /// <summary>
  /// Runs on a best-effort basis: any failure becomes a warning and leaves the remaining files in
  /// place. Directories are deleted without recursion, so an unexpected leftover makes the delete
  /// fail instead of being removed.
  /// </summary>
  private void TryCleanupFinishedTransaction(string transaction,UpdateTransaction plan,bool committed,Action<UpdateProgress> progress){
   try{
    CleanupTransactionPayload(transaction,plan,committed);
    foreach(var name in new[]{"before.manifest","before.signature","before.ownership","before.state","after.manifest","after.signature","plan.json","progress.json","progress.tmp"}){var path=TransactionFile(transaction,name);if(File.Exists(path))File.Delete(path);}
    foreach(var dirName in new[]{"new","backup"}){var dir=TransactionFile(transaction,dirName);EnsureNoReparse(dir);if(Directory.Exists(dir))Directory.Delete(dir,false);}
    EnsureNoReparse(transaction);Directory.Delete(transaction,false);
   }catch(Exception ex){CleanupWarning(progress,"更新事务已结束，少量临时证据保留："+ex.Message);}
  }
  /// <summary>
  /// Removes a transaction folder that state does not reference. It skips a folder whose path is
  /// not the root for its own name, and the pending one. Files are collected and deleted first,
  /// then directories longest path first, so children go before parents.
  /// </summary>
  private void TryRemoveUnanchoredTransaction(string transaction){
   try{if(TransactionRoot(Path.GetFileName(transaction))!=transaction)return;var state=ReadState();if(state.pendingTransactionId==Path.GetFileName(transaction))return;
    var files=EnumerateSafeFiles(transaction,CancellationToken.None).ToArray();var directories=new List<string>();var stack=new Stack<string>();stack.Push(transaction);
    while(stack.Count>0){var current=stack.Pop();EnsureNoReparse(current);directories.Add(current);foreach(var child in Directory.GetDirectories(current))stack.Push(child);}
    foreach(var file in files){EnsureNoReparse(file);File.Delete(file);}
    foreach(var directory in directories.OrderByDescending(d=>d.Length)){Directory.Delete(directory,false);}
   }catch(Exception ex){Log("Unanchored transaction retained: "+ex.Message);} }
  /// <summary>
  /// Refuses in install-only or test mode; otherwise launches without updating an outdated client.
  /// </summary>
  public Process LaunchPcl(Manifest supplied, CancellationToken token, Action<UpdateProgress> progress, Action<string, CancellationToken> beforeLaunch) {
   if(installOnly||IsTestMode)throw new LauncherException("隔离验证不运行真实 PCL，也不发起正版登录。");
   return LaunchPclOperation(token,progress,beforeLaunch,null,false,0);
  }
  /// <summary>
  /// Passes 0 as the memory request, which is resolved by MemoryPolicy.
  /// </summary>
  public Process PrepareAndLaunchPcl(CancellationToken token,Action<UpdateProgress> progress,Action<string,CancellationToken> beforeLaunch,Action<Manifest,bool> checkedCallback){
   return PrepareAndLaunchPcl(token,progress,beforeLaunch,checkedCallback,0);
  }
  public Process PrepareAndLaunchPcl(CancellationToken token,Action<UpdateProgress> progress,Action<string,CancellationToken> beforeLaunch,Action<Manifest,bool> checkedCallback,int maxMemoryMiB){
   return LaunchPclOperation(token,progress,beforeLaunch,checkedCallback,true,maxMemoryMiB);
  }
  private Process LaunchPclOperation(CancellationToken token,Action<UpdateProgress> progress,Action<string,CancellationToken> beforeLaunch,Action<Manifest,bool> checkedCallback,bool updateIfRequired,int maxMemoryMiB){
   if(!IsNativeJava||!PclLaunchProvider.IsSelected(Config))throw new LauncherException("此配置未选择 PCL 正版启动。");
   if(installOnly)throw new LauncherException("隔离验证不运行真实 PCL，也不发起正版登录。");
   // The requested memory and the total physical memory are resolved into one value before the
   // lease is taken.
   var effectiveMemory=MemoryPolicy.Resolve(maxMemoryMiB,MemoryPolicy.GetTotalPhysicalMiB());
   using(AcquireLease(progress)){
    // The closed check uses the generation recorded before setup, and state is read again
    // afterwards.
    token.ThrowIfCancellationRequested();var stateBeforeRecovery=ReadState();EnsureClientClosed(string.IsNullOrEmpty(stateBeforeRecovery.activeGeneration)?null:Generation(stateBeforeRecovery.activeGeneration));InitializeBundledForOperation(token,progress);var checkedManifest=CheckInternal(token,progress);
    var state=ReadState();string active=string.IsNullOrEmpty(state.activeGeneration)?null:Generation(state.activeGeneration);
    var currentBound=CurrentVersionBound(checkedManifest,state,token);
    // The client is usable when the current version is already bound or passes a full
    // verification. A fresh success is recorded, and a missing active generation is never usable.
    var usable=active!=null&&(currentBound||VerifyGeneration(active,checkedManifest,token,progress));if(usable&&!currentBound)RememberVerifiedGeneration(active,checkedManifest,state);
    if(checkedCallback!=null)checkedCallback(checkedManifest,usable);token.ThrowIfCancellationRequested();
    if(!currentBound)checkedManifest=RequireChecked(checkedManifest);
    // An unusable client throws unless updating is allowed. UpdateInternal returns the new active
    // folder.
    if(!usable){if(!updateIfRequired)throw new LauncherException("客户端过期、未知或损坏；必须先更新成功并校验通过。");active=UpdateInternal(checkedManifest,token,progress);}
    token.ThrowIfCancellationRequested();if(IsTestMode)throw new LauncherException("隔离验证不运行真实 PCL，也不发起正版登录。");
    Report(progress,"inspect","准备打开 PCL 正版登录",0,0);
    // The connector reset and mod checks run after an update or on the bound shortcut; they are
    // skipped only when the client was just fully verified.
    if(!usable||currentBound){ResetKnownConnectorCache(active,checkedManifest,token,progress);VerifyFastModsAndStrictRoots(active,checkedManifest,token);}
    if(!currentBound)RequireChecked(checkedManifest);EnsureClientClosed(active);
    // The entry must be present with the expected size before any settings are written.
    var entry=SafePath(active,PclLaunchProvider.RelativePath);if(!EntryPresent(entry,PclLaunchProvider.Size))throw new LauncherException("随包 PCL 入口缺失或大小不符。");
    var version=SafePath(active,"versions/"+Config.minecraftProfile+"/"+Config.minecraftProfile+".json");if(!File.Exists(version))throw new LauncherException("配套 Minecraft 版本文件缺失，未打开 PCL。");
    token.ThrowIfCancellationRequested();if(beforeLaunch!=null)beforeLaunch(active,token);
    ApplyPclPresentation(active,token,progress);
    PclMemorySettings.Apply(active,Config.minecraftProfile,effectiveMemory,token);
    token.ThrowIfCancellationRequested();
    // Binding is checked again because beforeLaunch and the settings writers changed files inside
    // the active folder.
    if(currentBound){if(!CurrentVersionBound(checkedManifest,ReadState(),token))throw new LauncherException("已安装版本状态刚刚改变或签名已过期，请重新检查更新。");VerifySelectedProfile(active,token);}else RequireChecked(checkedManifest);EnsureClientClosed(active);
    VerifyPclEntry(entry,token);
    // Starts the executable directly, without arguments, with the active generation as its working
    // directory.
    var start=new ProcessStartInfo(entry,""){UseShellExecute=false,WorkingDirectory=active,CreateNoWindow=false};
    // A start failure is reported with only the exception type name.
    Process p;try{p=Process.Start(start);}catch(Exception ex){throw new LauncherException("随包 PCL 未能打开（"+ex.GetType().Name+"），请检查完整解压与系统权限。");}
    if(p==null)throw new LauncherException("随包 PCL 未能打开。");
    Log("Verified original bundled PCL GUI opened. No account data was read or passed; Minecraft login/start remains in PCL.");
    Report(progress,"pcl-opened","已打开 PCL；请在其中选择微软正版账号并开始游戏。",1,1);return p;
   }
  }
  /// <summary>
  /// Compares the executable's size and hash with a fixed expected record through FileMatches,
  /// right before it is started.
  /// </summary>
  private void VerifyPclEntry(string entry,CancellationToken token){
   var expected=new ManifestFile{path=PclLaunchProvider.RelativePath,size=PclLaunchProvider.Size,sha256=PclLaunchProvider.Sha256};
   if(!FileMatches(entry,expected,token,null))throw new LauncherException("随包原版 PCL 缺失或被修改，未打开正版入口；请恢复完整配套包。");
  }
 }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TelraRix {
public sealed partial class LauncherEngine {
/// <summary>
/// Every target is checked before anything is written, so one player-changed file, an unknown
/// asset, or any other file under Pictures leaves all PCL files untouched. Each file may be absent,
/// the known original, the current seed, or a listed earlier seed.
/// </summary>
void ApplyPclPresentation(string directory,CancellationToken token,Action<UpdateProgress> progress){string settings=SafePath(directory,"PCL/Setup.ini"),instance=SafePath(directory,"versions/"+Config.minecraftProfile+"/PCL/Setup.ini"),selector=SafePath(directory,"PCL.ini"),custom=SafePath(directory,"PCL/Custom.xaml"),logo=SafePath(directory,"PCL/Logo.png"),pictures=SafePath(directory,"PCL/Pictures"),city=SafePath(directory,"PCL/Pictures/TelraRix-city.png");string version="Version:"+Config.minecraftProfile+"\r\n";string originalSettings=PclTextHash(LegacyPclPresentationSettings),brandedTitle=PclTextHash(LegacyBrandedTitleSettings),originalInstance=PclTextHash(LegacyPclInstanceSettings);bool safe=IsKnownPclSeed(settings,OriginalPclSettingsHash,PclPresentationSettings,token,originalSettings,brandedTitle)&&IsKnownPclSeed(instance,OriginalInstanceSettingsHash,PclInstanceSettings,token,originalInstance)&&IsKnownPclSeed(selector,OriginalVersionSelectorHash,version,token)&&IsKnownPclSeed(custom,LegacyPclHomeHash,PclHome,token,LegacySwitchHomeHash)&&PclAssetAvailableForSeed(logo,PclLogoHash,token)&&PclAssetAvailableForSeed(city,PclCityHash,token)&&(!Directory.Exists(pictures)||Directory.GetFiles(pictures).All(p=>String.Equals(p,city,StringComparison.OrdinalIgnoreCase)));if(!safe){Report(progress,"pcl-settings-preserved","检测到已有 PCL 设置、主页或图片，已原样保留；请在 PCL 中选择微软正版账号与配套版本。",1,1);return;}CopyPclPresentationAsset(SafePath(root,"assets/city-after-dark.png"),city,1993281L,PclCityHash,token);WriteKnownPclSeed(custom,LegacyPclHomeHash,PclHome,token,LegacySwitchHomeHash);WriteKnownPclSeed(instance,OriginalInstanceSettingsHash,PclInstanceSettings,token,originalInstance);WriteKnownPclSeed(selector,OriginalVersionSelectorHash,version,token);WriteKnownPclSeed(settings,OriginalPclSettingsHash,PclPresentationSettings,token,originalSettings,brandedTitle);Report(progress,"pcl-settings","PCL 已应用末日背景与精简正版主页；标题使用 PCL 原标识，固定控件颜色保持不变。",1,1);}

/// <summary>
/// A missing file counts as seedable, but a directory at the path throws. A file over 64 KiB counts
/// as the player's own without being hashed.
/// </summary>
bool IsKnownPclSeed(string path,string originalHash,string contents,CancellationToken token,params string[] previousHashes){EnsureNoReparse(path);if(Directory.Exists(path))throw new LauncherException("PCL 配置路径被目录占用，未打开 PCL。");if(!File.Exists(path))return true;if(new FileInfo(path).Length>65536L)return false;string h=HashFile(path,token);return h==originalHash||h==PclTextHash(contents)||previousHashes.Contains(h,StringComparer.Ordinal);}static string PclTextHash(string value){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false).GetBytes(value))).Replace("-","").ToLowerInvariant();}

/// <summary>
/// The file is checked again just before and just after the temp write, so an edit made meanwhile
/// stops the overwrite. A file that already holds the seed is left alone. The temp file is removed
/// in finally on every failure path.
/// </summary>
void WriteKnownPclSeed(string path,string originalHash,string contents,CancellationToken token,params string[] previousHashes){if(!IsKnownPclSeed(path,originalHash,contents,token,previousHashes))throw new LauncherException("PCL 设置在准备期间发生变化，已停止打开；请关闭其他修改程序后重试。");if(File.Exists(path)&&HashFile(path,token)==PclTextHash(contents))return;CreateSafeDirectory(Path.GetDirectoryName(path));string next=path+".ln-"+Guid.NewGuid().ToString("N")+".tmp";try{byte[] bytes=new UTF8Encoding(false).GetBytes(contents);using(FileStream output=new FileStream(next,FileMode.CreateNew,FileAccess.Write,FileShare.None,MaxConnectorCacheEntries,FileOptions.WriteThrough)){output.Write(bytes,0,bytes.Length);output.Flush(true);}token.ThrowIfCancellationRequested();if(!IsKnownPclSeed(path,originalHash,contents,token,previousHashes))throw new LauncherException("PCL 设置在保存前发生变化，未覆盖已有设置。");if(File.Exists(path))File.Replace(next,path,null,true);else File.Move(next,path);}finally{if(File.Exists(next))File.Delete(next);}}

/// <summary>
/// Unlike the settings check, a directory here just means unavailable. The 4L*1024*1024 limit is
/// 4,194,304 bytes.
/// </summary>
bool PclAssetAvailableForSeed(string path,string expectedHash,CancellationToken token){EnsureNoReparse(path);if(Directory.Exists(path))return false;return!File.Exists(path)||(new FileInfo(path).Length<=4L*1024*1024&&HashFile(path,token)==expectedHash);}

/// <summary>
/// The source must match the fixed size and hash first. A target that already matches is kept. The
/// copy is verified before the Move, and Move fails if a file appeared at the target meanwhile.
/// </summary>
void CopyPclPresentationAsset(string source,string target,long size,string hash,CancellationToken token){var checked_=new ManifestFile{path=Path.GetFileName(source),size=size,sha256=hash};if(!FileMatches(source,checked_,token))throw new LauncherException("启动器配套外观素材缺失或改变，未打开 PCL；请恢复完整启动器包。");if(!PclAssetAvailableForSeed(target,hash,token))throw new LauncherException("检测到玩家自己的 PCL 图片，已停止替换。");if(File.Exists(target))return;CreateSafeDirectory(Path.GetDirectoryName(target));string next=target+".ln-"+Guid.NewGuid().ToString("N")+".tmp";try{File.Copy(source,next,false);if(!FileMatches(next,checked_,token))throw new LauncherException("PCL 外观素材复制校验失败。");token.ThrowIfCancellationRequested();File.Move(next,target);}finally{if(File.Exists(next))File.Delete(next);}}

static readonly string[] TransactionMetadata={".ln-manifest.json",".ln-manifest.sig",".ln-generation.json"};
/// <summary>
/// The prefix test is ordinal and case-sensitive.
/// </summary>
static int MetadataRank(string f){if(!Path.GetFileName(f).StartsWith(".ln-",StringComparison.Ordinal)) return 0;return 1;}
static int PathLength(string x){return x.Length;}

sealed class ProfileIdentity{public string id{get;set;}public string inheritsFrom{get;set;}}



/// <summary>
/// The enumeration is lazy, so reparse checks and the 500,000-file cap apply while the caller
/// iterates. Popping from a stack visits subdirectories in reverse listing order.
/// </summary>
IEnumerable<string> EnumerateSafeFiles(string dir,CancellationToken token){
EnsureNoReparse(dir);var pending=new Stack<string>();pending.Push(dir);int count=0;
while(pending.Count>0){token.ThrowIfCancellationRequested();string current=pending.Pop();EnsureNoReparse(current);
foreach(string f in Directory.GetFiles(current)){token.ThrowIfCancellationRequested();EnsureNoReparse(f);if(++count>500000)throw new LauncherException("客户端文件数超过安全上限。");yield return f;}
foreach(string d in Directory.GetDirectories(current)){EnsureNoReparse(d);pending.Push(d);}
}
}

}

internal sealed class UpdateTransaction{
public int schemaVersion{get;set;}public string owner{get;set;}public string id{get;set;}public string generation{get;set;}public string previousGeneration{get;set;}public string configurationHash{get;set;}public string installationHash{get;set;}public string beforeHash{get;set;}public string afterHash{get;set;}public string beforeOwnershipHash{get;set;}public string beforeStateHash{get;set;}public TransactionOperation[] operations{get;set;}
}
internal sealed class TransactionOperation{public string kind{get;set;}public string path{get;set;}public bool oldExists{get;set;}public long oldSize{get;set;}public string oldHash{get;set;}public bool newExists{get;set;}public long newSize{get;set;}public string newHash{get;set;}}
internal sealed class TransactionProgress{public int schemaVersion{get;set;}public string planHash{get;set;}public string phase{get;set;}public int index{get;set;}public int piece{get;set;}}

public static class PclLaunchProvider {
public const string RelativePath="Plain Craft Launcher.exe";
public const string Sha256="6b6e1260cb5a1d6a303855f1c60cab3d0bc1aebba7e40a964180188b271e7386";
public const long Size=5980160L;
/// <summary>
/// Comparisons are ordinal, so any other provider, including null, throws. "pcl" requires the exact
/// bundled path and hash.
/// </summary>
public static bool IsSelected(Config config){
if(config==null)throw new LauncherException("缺少正版启动方式配置。");
if(config.officialLoginProvider=="microsoft")return false;
if(config.officialLoginProvider!="pcl")throw new LauncherException("正版启动方式未知，请联系管理员。");
if(config.pclRelativePath!=RelativePath||config.pclSha256!=Sha256)throw new LauncherException("正版 PCL 入口必须是本项目已核对的随包原版文件。");
return true;
}
}

public sealed class LaunchIdentity{public string mode{get;set;}public string nickname{get;set;}public LaunchIdentity(){mode="offline";nickname="";}public static LaunchIdentity Microsoft(){return new LaunchIdentity{mode="microsoft",nickname=""};}public static LaunchIdentity Offline(string name){IdentityPreferencesStore.ValidateNickname(name);return new LaunchIdentity{mode="offline",nickname=name};}}

public sealed class IdentityPreferences{public int schemaVersion{get;set;}public string mode{get;set;}public string nickname{get;set;}public string[] recentNicknames{get;set;}public IdentityPreferences(){schemaVersion=2;mode="offline";nickname="";recentNicknames=new string[0];}}

// Every mutation requires a reparse-free data directory and its own file lock.
// Whole-file replacement stores a complete known snapshot; a corrupt old file is
// renamed into a freshly allocated backup slot before the new valid file appears.
public sealed class IdentityPreferencesStore{
readonly string directory,path;readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=8};
public IdentityPreferencesStore(string launcherRoot,bool testMode){string root=Path.GetFullPath(launcherRoot);EnsureNoReparse(root);directory=Path.Combine(root,testMode?"test-data":"data");EnsureNoReparse(directory);Directory.CreateDirectory(directory);path=Path.Combine(directory,"identity-preferences.json");}
/// <summary>
/// \A and \z reject a trailing newline, which $ would accept.
/// </summary>
public static void ValidateNickname(string name){if(String.IsNullOrWhiteSpace(name))throw new InvalidOperationException("请输入离线游戏昵称，不能留空。");if(!Regex.IsMatch(name,@"\A[A-Za-z0-9_]{3,16}\z")){throw new InvalidOperationException("昵称须为 3–16 位英文字母、数字或下划线，不能含空格或中文。");}}
/// <summary>
/// The strict UTF-8 decoder throws on invalid bytes. The version is read from the raw dictionary
/// before typed deserialization. Version 1's "pcl" mode maps to "microsoft". An empty nickname is
/// allowed, and recents must be at most 8 distinct names. Every failure becomes the same message,
/// and a loaded record always reports schemaVersion 2.
/// </summary>
public IdentityPreferences Load(){EnsureNoReparse(path);if(!File.Exists(path))return new IdentityPreferences();try{if(new FileInfo(path).Length>16384L)throw new InvalidDataException();string text=new UTF8Encoding(false,true).GetString(File.ReadAllBytes(path));var raw=json.DeserializeObject(text) as Dictionary<string,object>;object version;if(raw==null||!raw.TryGetValue("schemaVersion",out version)||!(version is int)||((int)version!=1&&(int)version!=2))throw new InvalidDataException();var p=json.Deserialize<IdentityPreferences>(text);if(p==null||p.recentNicknames==null||p.recentNicknames.Length>8)throw new InvalidDataException();if(p.schemaVersion==1&&p.mode=="pcl")p.mode="microsoft";if(p.mode!="offline"&&p.mode!="microsoft")throw new InvalidDataException();if(!String.IsNullOrEmpty(p.nickname))ValidateNickname(p.nickname);foreach(string item in p.recentNicknames)ValidateNickname(item);if(p.recentNicknames.Distinct(StringComparer.Ordinal).Count()!=p.recentNicknames.Length)throw new InvalidDataException();p.schemaVersion=2;return p;}catch(Exception){throw new InvalidOperationException("本地昵称记录无法读取。请重新选择昵称或微软正版；恢复时原记录会单独保留备份。");}}
/// <summary>
/// The lock file is held with FileShare.None for the whole read-modify-write. An unreadable
/// existing file goes to a unique corrupt backup, so it never replaces previous.json. Recents start
/// with the new offline name, then older names in order, without duplicates and capped at 8. For
/// example, [abc, bob, cat] becomes [bob, abc, cat] when bob is chosen. Microsoft mode keeps the
/// last nickname.
/// </summary>
public IdentityPreferences Save(LaunchIdentity identity){if(identity==null||(identity.mode!="offline"&&identity.mode!="microsoft"))throw new InvalidOperationException("请选择离线昵称或微软正版。");if(identity.mode=="offline")ValidateNickname(identity.nickname);string lockPath=Path.Combine(directory,"identity-preferences.lock");EnsureNoReparse(lockPath);using(new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){IdentityPreferences current=null;bool corrupt=false;try{current=Load();}catch{current=new IdentityPreferences();corrupt=File.Exists(path);}var recents=new List<string>();string nickname=current.nickname??"";if(identity.mode=="offline"){nickname=identity.nickname;recents.Add(nickname);}foreach(string item in current.recentNicknames)if(!recents.Contains(item,StringComparer.Ordinal)&&recents.Count<8)recents.Add(item);var next=new IdentityPreferences{mode=identity.mode,nickname=nickname,recentNicknames=recents.ToArray()};string tmp=Path.Combine(directory,".identity-"+Guid.NewGuid().ToString("N")+".tmp");string backup=corrupt?NewCorruptBackupPath():Path.Combine(directory,"identity-preferences.previous.json");EnsureNoReparse(path);EnsureNoReparse(backup);try{byte[] payload=new UTF8Encoding(false).GetBytes(json.Serialize(next));using(var output=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(payload,0,payload.Length);output.Flush(true);}if(File.Exists(path))File.Replace(tmp,path,backup);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}return next;}}
/// <summary>
/// Gives up after 20 occupied names and leaves the original record in place.
/// </summary>
string NewCorruptBackupPath(){for(int i=0;i<20;i++){string candidate=Path.Combine(directory,"identity-preferences.corrupt-"+Guid.NewGuid().ToString("N")+".json");EnsureNoReparse(candidate);if(!File.Exists(candidate)&&!Directory.Exists(candidate))return candidate;}throw new IOException("无法分配独立的昵称记录恢复备份，原记录保持不变。");}
/// <summary>
/// Each existing component is checked from the full path up to the root. Missing components are
/// skipped, so a later-created link is caught only by a later call.
/// </summary>
public static void EnsureNoReparse(string path){string current=Path.GetFullPath(path);while(!String.IsNullOrEmpty(current)){if((File.Exists(current)||Directory.Exists(current))&&((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0))throw new IOException("昵称偏好路径包含链接，已停止操作。");string parent=Path.GetDirectoryName(current);if(String.Equals(parent,current,StringComparison.OrdinalIgnoreCase))break;current=parent;}}
}

/// <summary>
/// The struct must match the native layout, and Length must be set before the call.
/// </summary>
public static class MemoryPolicy {public const int Minimum=2*1024,Maximum=32*1024,Default=10*1024,SystemReserve=2*1024;[StructLayout(LayoutKind.Sequential)]struct Status{public uint Length,Load;public ulong TotalPhysical,AvailablePhysical,TotalPageFile,AvailablePageFile,TotalVirtual,AvailableVirtual,AvailableExtended;}[DllImport("kernel32.dll",SetLastError=true)]static extern bool GlobalMemoryStatusEx(ref Status status);
/// <summary>
/// Returns 0 when the query fails; callers treat values of 0 or less as unknown.
/// </summary>
public static int GetTotalPhysicalMiB(){try{Status status=new Status{Length=(uint)Marshal.SizeOf(typeof(Status))};if(GlobalMemoryStatusEx(ref status))return (int)Math.Min(Int32.MaxValue,status.TotalPhysical/1024/1024);}catch{}return 0;}
/// <summary>
/// Steps are 1 GiB from 2 to 16 GiB, then 2 GiB up to 32 GiB. So 17,408 is rejected and 18,432 is
/// accepted.
/// </summary>
public static bool IsSelectable(int requestedMiB){return requestedMiB>=2*1024 && requestedMiB<=Maximum && requestedMiB%1024==0 && (requestedMiB<=16*1024 || requestedMiB%(2*1024)==0);}
/// <summary>
/// Total minus the 2 GiB reserve, floored to whole GiB, capped at 32 GiB, and floored to an even
/// GiB above 16. For example, 20,000 gives 17,952, then 17,408, then 16,384. A total of 16,300
/// gives 13,312.
/// </summary>
public static int MaximumMiB(int totalMiB){if(totalMiB<=0)return 0;int candidate=Math.Max(0,Math.Min(Maximum,(totalMiB-SystemReserve)/1024*1024));return candidate<=16*1024?candidate:candidate/(2*1024)*(2*1024);}
/// <summary>
/// Half the total, floored to whole GiB, capped at 6 GiB and at the machine maximum. For example,
/// 16,300 gives 7,168, then 6,144, while 8,192 gives 4,096. A total of 4,096 yields exactly 2,048,
/// and anything lower throws.
/// </summary>
public static int RecommendedMiB(int totalMiB){if(totalMiB<=0)throw new InvalidOperationException("无法读取本机物理内存，暂不能确认安全上限；请重新打开启动器后再试。");if(MaximumMiB(totalMiB)<Minimum)throw new InvalidOperationException("本机物理内存不足：至少需要 4 GB，才能为游戏和 Windows 各保留 2 GB。");return Math.Max(Minimum,Math.Min(6*1024,Math.Min(MaximumMiB(totalMiB),totalMiB/(2*1024)*1024)));}
public static void ValidateSelection(int requestedMiB){if(requestedMiB!=0&&!IsSelectable(requestedMiB))throw new InvalidOperationException("请选择 2–16 GB（每 1 GB）或 18–32 GB（每 2 GB），也可选择自动推荐。");}
/// <summary>
/// An explicit choice above the machine maximum throws instead of being lowered. Zero resolves to
/// the recommendation.
/// </summary>
public static int Resolve(int requestedMiB,int totalMiB){ValidateSelection(requestedMiB);if(totalMiB<=0)throw new InvalidOperationException("无法读取本机物理内存，暂不能确认安全上限；请重新打开启动器后再试。");int maximum=MaximumMiB(totalMiB);if(maximum<Minimum)throw new InvalidOperationException("本机物理内存不足：至少需要 4 GB，才能为游戏和 Windows 各保留 2 GB。");int chosen=requestedMiB==0 ? RecommendedMiB(totalMiB) : requestedMiB;if(chosen>maximum)throw new InvalidOperationException("当前设置 "+(chosen/1024)+" GB 超出本机可选上限 "+(maximum/1024)+" GB；请在设置中调低，至少为 Windows 保留 2 GB。");return chosen;}
}

public sealed class MemoryPreferencesStore {
readonly string directory,path; readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=8};
public MemoryPreferencesStore(string launcherRoot,bool testMode){string root=Path.GetFullPath(launcherRoot);IdentityPreferencesStore.EnsureNoReparse(root);directory=Path.Combine(root,testMode?"test-data":"data");IdentityPreferencesStore.EnsureNoReparse(directory);Directory.CreateDirectory(directory);path=Path.Combine(directory,"runtime-preferences.json");}
/// <summary>
/// A missing file and a missing key both yield 10 GiB unvalidated against installed memory, which
/// Resolve checks later. A stored 0 means automatic.
/// </summary>
Dictionary<string,object> Read(){IdentityPreferencesStore.EnsureNoReparse(path);if(!File.Exists(path))return new Dictionary<string,object>{{"schemaVersion",1},{"maxMemoryMiB",1024*10}};if(new FileInfo(path).Length>16384L)throw new InvalidDataException();var d=json.DeserializeObject(new UTF8Encoding(false,true).GetString(File.ReadAllBytes(path))) as Dictionary<string,object>;object version;if(d==null||!d.TryGetValue("schemaVersion",out version)||!(version is int)||(int)version!=1)throw new InvalidDataException();object raw;if(!d.TryGetValue("maxMemoryMiB",out raw)){d["maxMemoryMiB"]=1024*10;return d;}if(!(raw is int))throw new InvalidDataException();MemoryPolicy.ValidateSelection((int)raw);return d;}
public int Load(){try{return (int)Read()["maxMemoryMiB"];}catch{throw new InvalidOperationException("运行内存偏好无法读取。请重新选择；保存时会保留原记录备份。");}}
/// <summary>
/// The payload is capped at the same 16,384 bytes that Read accepts. Unknown keys in a readable
/// document are kept. The reparse check is repeated just before the replace.
/// </summary>
public void Save(int requestedMiB){MemoryPolicy.ValidateSelection(requestedMiB);string lockPath=Path.Combine(directory,"runtime-preferences.lock");IdentityPreferencesStore.EnsureNoReparse(lockPath);using(new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){Dictionary<string,object> document;bool corrupt=false;try{document=Read();}catch{document=new Dictionary<string,object>{{"schemaVersion",1}};corrupt=File.Exists(path);}document["maxMemoryMiB"]=requestedMiB;string tmp=Path.Combine(directory,".runtime-"+Guid.NewGuid().ToString("N")+".tmp");string backup=Path.Combine(directory,corrupt?"runtime-preferences.corrupt-"+Guid.NewGuid().ToString("N")+".json":"runtime-preferences.previous.json");IdentityPreferencesStore.EnsureNoReparse(path);IdentityPreferencesStore.EnsureNoReparse(backup);try{byte[] payload=new UTF8Encoding(false).GetBytes(json.Serialize(document));if(payload.Length>16384)throw new IOException("运行内存偏好过大，未保存。");using(var output=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(payload,0,payload.Length);output.Flush(true);}IdentityPreferencesStore.EnsureNoReparse(path);if(File.Exists(path))File.Replace(tmp,path,backup);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}}}
}
}

using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Globalization;
using System.Web.Script.Serialization;
namespace TelraRix
{
    public sealed partial class LauncherEngine
    {
        public Manifest VerifyBundledClient(CancellationToken token,Action<UpdateProgress> progress)
        {
            using(AcquireLease(progress)){
                if(!HasBundledClient)throw new LauncherException("尚未配置随附基础客户端。");
                // The first-run preference files are verified only while no state file exists yet.
                return VerifyBundledInternal(token,progress,!File.Exists(statePath));
            }
        }
        private Manifest VerifyBundledInternal(CancellationToken token,Action<UpdateProgress> progress,bool verifyInitialPreferences)
        {
            token.ThrowIfCancellationRequested();
            string dir=Generation(Config.bundledGeneration);
            string mp=Path.Combine(dir,".ln-manifest.json");
            byte[] raw=ReadBoundedFile(mp,MaxManifestBytes);
            // The raw bytes are checked against the pinned hash before parsing. The time window is
            // skipped, so the bundled manifest never expires.
            if(!IsPinnedBundleBytes(raw))throw new LauncherException("随包基础清单摘要不匹配；不能把未知安装视作已更新。");
            var manifest=ParseManifest(raw,null,false,true);
            if(!VerifyGenerationPure(dir,manifest,token,progress))throw new LauncherException("随包基础客户端缺失或损坏，请保留个人文件并重新获取完整包。");
            if(verifyInitialPreferences)VerifyBundledInitialFiles(dir,manifest,token,progress);
            return manifest;
        }
        private void VerifyBundledInitialFiles(string dir,Manifest bundled,CancellationToken token,Action<UpdateProgress> progress)
        {
            // Progress advances by each file's size after it matches, so the reported total equals
            // the sum of all sizes.
            long total=bundled.defaultFiles.Concat(bundled.initialExtras).Sum(f=>f.size);long written=0;
            foreach(var f in bundled.defaultFiles.Concat(bundled.initialExtras)){
                token.ThrowIfCancellationRequested();
                if(!FileMatches(SafePath(dir,f.path),f,token))throw new LauncherException("随包首次默认文件缺失或摘要错误："+f.path);
                written+=f.size;Report(progress,"bundle","校验首次基础文件 "+f.path,written,total);
            }
            foreach(var item in Config.initialFiles){
                string p=SafePath(dir,item.path);
                if(!File.Exists(p)||!ReadBoundedFile(p,MaxChunksPerFile).SequenceEqual(ValidateInitialFile(item)))throw new LauncherException("随包 PCL 首次纯设置与已审核种子不一致。");
            }
        }
        private bool IsPinnedBundleBytes(byte[] raw){
            return HasBundledClient&&raw!=null&&string.Equals(HashBytes(raw),Config.bundledManifestSha256,StringComparison.Ordinal);
        }
        private Manifest CheckInternal(CancellationToken token,Action<UpdateProgress> progress)
        {
            ClearCheckSelection();
            token.ThrowIfCancellationRequested();
            Report(progress,"check",IsTestMode?"读取隔离测试清单":"检查必需版本与签名",0,1);
            byte[] raw;byte[] sig=null;
            if(IsTestMode){
                raw=ReadBoundedFile(testManifest,MaxManifestBytes);
            }else{
                var sourceUri=ProductionSource();
                // The signature is fetched before the manifest body so that an unchanged signature
                // can be matched against the active generation's saved copy, and the body download
                // skipped. The UTF-8 decoder throws on invalid bytes, so a malformed signature
                // file fails here and never decodes loosely.
                byte[] sigRaw=FetchSmall(new Uri(sourceUri.AbsoluteUri+".sig"),16*1024,token);
                try{sig=Convert.FromBase64String(new UTF8Encoding(false,true).GetString(sigRaw).Trim());}catch(Exception ex){throw new LauncherException("更新清单签名格式无效，禁止启动。",ex);}
                var acceptedCurrent=TryCurrentSignedVersion(sig,token,progress);
                if(acceptedCurrent!=null)return acceptedCurrent;
                raw=FetchSmall(sourceUri,MaxManifestBytes,token);
            }
            return AcceptFetchedManifest(raw,sig,token,progress);
        }
        private Manifest TryCurrentSignedVersion(byte[] signature,CancellationToken token,Action<UpdateProgress> progress){
            token.ThrowIfCancellationRequested();
            if(IsTestMode||installOnly||signature==null||signature.Length==0)return null;
            var state=ReadState();
            // The shortcut applies only when the active generation is the recorded high-water
            // release on this channel and no transaction is pending. Otherwise a full check runs.
            if(String.IsNullOrEmpty(state.activeGeneration)||state.highSequence<=0L||state.activeManifestHash!=state.highManifestHash||state.channel!=Config.channel||!String.IsNullOrEmpty(state.pendingTransactionId))return null;
            string dir=Generation(state.activeGeneration);
            try{
                byte[] savedSig=ReadBoundedFile(Path.Combine(dir,".ln-manifest.sig"),8*1024);
                if(!savedSig.SequenceEqual(signature))return null;
                byte[] raw=ReadBoundedFile(Path.Combine(dir,".ln-manifest.json"),MaxManifestBytes);
                if(HashBytes(raw)!=state.activeManifestHash)return null;
                VerifySignature(raw,signature);
                var manifest=ReadJson<Manifest>(raw);
                if(manifest==null||manifest.schemaVersion!=1||manifest.releaseSequence!=state.highSequence||manifest.channel!=state.channel||String.IsNullOrEmpty(manifest.version)||(!String.IsNullOrEmpty(manifest.baseManifestSha256)&&manifest.baseManifestSha256!=Config.bundledManifestSha256))return null;
                DateTimeOffset pub,exp;ManifestTimeWindow(manifest,true,out pub,out exp);
                manifest.RawBytes=raw;manifest.Signature=signature;manifest.manifestSha256=state.activeManifestHash;
                if(!HasGenerationOwnership(dir,manifest))return null;
                ManifestFile entry=manifest.files==null?null:manifest.files.FirstOrDefault(f=>f!=null&&String.Equals(f.path,Config.launchRelativePath,StringComparison.OrdinalIgnoreCase));
                if(entry==null||entry.size<=0)return null;
                token.ThrowIfCancellationRequested();
                versionOnlyEntry=new ManifestFile{size=entry.size,sha256=entry.sha256};
                // This keeps only entries shaped exactly "versions/<id>/<id>.json", which has two
                // slashes. VerifySelectedProfile later checks each inherited profile against these
                // signed hashes.
                versionOnlyProfiles=manifest.files.Where(f=>f.path.StartsWith("versions/",StringComparison.OrdinalIgnoreCase)&&f.path.EndsWith(".json",StringComparison.OrdinalIgnoreCase)&&f.path.Count(c=>c=='/')==2).ToDictionary(f=>f.path,f=>f.sha256,StringComparer.OrdinalIgnoreCase);
                // These fields pin the exact manifest, state and signature for
                // CurrentVersionBound. The signature is cloned so later changes to the caller's
                // array cannot alter the stored copy.
                versionOnlyManifest=manifest;versionOnlySequence=manifest.releaseSequence;versionOnlyHash=manifest.manifestSha256;versionOnlyGeneration=state.activeGeneration;versionOnlyChannel=manifest.channel;versionOnlySignature=(byte[])signature.Clone();versionOnlyExpires=exp;versionOnlyPublished=pub;
                LastCheckedRemoteVersion=manifest.version;Report(progress,"version-current","当前已安装版本 "+manifest.version,1,1);
                return manifest;
            }catch(OperationCanceledException){throw;}catch(Exception ex){
                // Expected local failures, including an expired saved manifest, return null so the
                // caller falls back to a full fetch. Cancellation and unexpected exception types
                // still propagate.
                if(ex is IOException||ex is UnauthorizedAccessException||ex is LauncherException||ex is InvalidOperationException||ex is ArgumentException)return null;throw;
            }
        }
        private bool CurrentVersionBound(Manifest m,State state,CancellationToken token){
            token.ThrowIfCancellationRequested();
            // Only the very manifest object returned by TryCurrentSignedVersion qualifies. Any
            // other instance falls through to the full install path.
            if(versionOnlyManifest==null||!Object.ReferenceEquals(m,versionOnlyManifest))return false;
            // The state is re-read and compared again, because another check or install may have
            // run since selection. The validity window gets the same five-minute allowance for a
            // future publish time.
            if(m.releaseSequence!=versionOnlySequence||m.manifestSha256!=versionOnlyHash||m.channel!=versionOnlyChannel||state.activeGeneration!=versionOnlyGeneration||state.activeManifestHash!=versionOnlyHash||state.highManifestHash!=versionOnlyHash||state.highSequence!=versionOnlySequence||state.channel!=versionOnlyChannel||!String.IsNullOrEmpty(state.pendingTransactionId)||versionOnlyPublished>DateTimeOffset.UtcNow.AddMinutes(5)||versionOnlyExpires<=DateTimeOffset.UtcNow)throw new LauncherException("已安装版本状态刚刚改变或签名已过期，请重新检查更新。");
            string dir=Generation(state.activeGeneration);
            if(!HasGenerationOwnership(dir,m)||!ReadBoundedFile(Path.Combine(dir,".ln-manifest.sig"),8*1024).SequenceEqual(versionOnlySignature)||HashFile(Path.Combine(dir,".ln-manifest.json"),token)!=versionOnlyHash)throw new LauncherException("本地发布清单或活动代归属刚刚改变，请重新检查更新。");
            return true;
        }
        private void VerifySelectedProfile(string directory,CancellationToken token){
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string id=Config.minecraftProfile;
            while(!String.IsNullOrEmpty(id)){
                token.ThrowIfCancellationRequested();
                // The seen set stops inheritance cycles, and the count caps chain depth at 16. \A
                // and \z anchor the whole id, so a trailing newline cannot pass into the path
                // built below.
                if(!seen.Add(id)||seen.Count>16||!Regex.IsMatch(id,@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z"))throw new LauncherException("选中版本的启动配置继承无效。");
                string rel="versions/"+id+"/"+id+".json";string expected;
                if(!versionOnlyProfiles.TryGetValue(rel,out expected))throw new LauncherException("选中的启动配置不属于当前已签版本。");
                byte[] data=ReadBoundedFile(SafePath(directory,rel),MaxManifestBytes);
                if(HashBytes(data)!=expected)throw new LauncherException("选中的启动配置已改变，请恢复对应的版本文件。");
                var profile=ReadJson<ProfileIdentity>(data);
                if(profile==null||profile.id!=id)throw new LauncherException("选中版本的启动配置标识不符。");
                id=profile.inheritsFrom;
            }
        }
        private void RememberVerifiedGeneration(string dir,Manifest m,State state){
            // This only fills a missing active hash. It requires the saved signature and manifest
            // bytes on disk to match the already recorded high-water release exactly.
            if(IsTestMode||installOnly||!String.IsNullOrEmpty(state.activeManifestHash)||state.highSequence!=m.releaseSequence||state.highManifestHash!=m.manifestSha256||state.channel!=m.channel||!HasGenerationOwnership(dir,m))return;
            string sigPath=Path.Combine(dir,".ln-manifest.sig");
            if(m.Signature==null||!File.Exists(sigPath)||!m.Signature.SequenceEqual(ReadBoundedFile(sigPath,8*1024))||HashBytes(ReadBoundedFile(Path.Combine(dir,".ln-manifest.json"),MaxManifestBytes))!=m.manifestSha256)return;
            state.activeManifestHash=m.manifestSha256;SaveState(state);
        }
        private Manifest AcceptFetchedManifest(byte[] raw,byte[] sig,CancellationToken token,Action<UpdateProgress> progress)
        {
            // Clearing first keeps a selection from an earlier check from surviving a failed or
            // different one.
            ClearCheckSelection();
            token.ThrowIfCancellationRequested();
            if(!IsTestMode)VerifySignature(raw,sig);
            // First-run extras are allowed only during install-only runs, and only when the
            // fetched bytes are exactly the pinned bundled manifest.
            var remote=ParseManifest(raw,sig,true,installOnly&&IsPinnedBundleBytes(raw));
            var state=ReadState();
            // A recorded channel binds all later manifests. A channel switch is refused even when
            // the sequence is higher.
            if(state.highSequence>0L&&!String.Equals(state.channel,remote.channel,StringComparison.Ordinal))throw new LauncherException("通道与本地已核验记录不一致。");
            var preinstalled=TrySelectPinnedPreinstalledRelease(remote,state,token);
            // A preinstalled selection returns before the high-water state is written, so the
            // recorded sequence stays at the higher local release.
            if(preinstalled!=null){
                token.ThrowIfCancellationRequested();
                preinstalledSelectionHash=preinstalled.manifestSha256;
                LastCheckedRemoteVersion=remote.version;
                Report(progress,"check","线上 "+remote.version+" 签名已核验；采用已签名随包 "+preinstalled.version+"，未降级客户端",1,1);
                Log("Authenticated public "+remote.version+"; admitted exact signed preinstalled "+preinstalled.version+" without changing the high-water state.");
                return preinstalled;
            }
            // A lower sequence is always refused. At an equal sequence, only byte-identical
            // content, compared by hash, is accepted.
            if(remote.releaseSequence<state.highSequence)throw new LauncherException("检测到清单版本倒退，禁止启动；由管理员发布更高序号的回退包。");
            if(remote.releaseSequence==state.highSequence&&!String.Equals(remote.manifestSha256,state.highManifestHash,StringComparison.Ordinal))throw new LauncherException("相同发布序号的清单内容发生改变，禁止启动。");
            token.ThrowIfCancellationRequested();
            // The high-water mark is saved as soon as the manifest is accepted, before anything is
            // installed, so a later check cannot go back below it.
            state.highSequence=remote.releaseSequence;state.highManifestHash=remote.manifestSha256;state.channel=remote.channel;SaveState(state);
            LastCheckedRemoteVersion=remote.version;
            Report(progress,"check","必需版本 "+remote.version+" 已核验",1,1);
            Log("Manifest verified: "+remote.version+" sequence="+remote.releaseSequence.ToString(CultureInfo.InvariantCulture));
            return remote;
        }
        private void ClearCheckSelection(){
            preinstalledSelectionHash=null;LastCheckedRemoteVersion=null;
            versionOnlyManifest=null;versionOnlySignature=null;versionOnlyEntry=null;versionOnlyProfiles=null;
        }
        private Manifest TrySelectPinnedPreinstalledRelease(Manifest remote,State state,CancellationToken token)
        {
            // Each branch admits one fixed case: the remote list names an older release than the
            // recorded high-water one, and the local active generation is that higher release. The
            // remote r21 (1706) maps to a held r24 (1709) or r22 (1707). Sequence 1705 maps to a
            // held r21 (1706), and 1703 maps to a held r19 (1704). The local manifest is rehashed,
            // its signature is checked, it is parsed with the time window enforced, and its
            // ownership is confirmed before it is returned in place of a rollback error.
            if(!IsTestMode&&!installOnly&&Config.manifestUrl==PackagedSource&&Config.channel=="stable"&&Config.bundledManifestSha256==PackagedBaseHash&&remote.channel=="stable"&&remote.version=="r21"&&remote.releaseSequence==1706&&remote.manifestSha256=="b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"&&remote.baseManifestSha256==PackagedBaseHash&&state.channel=="stable"&&state.highSequence==1709&&state.highManifestHash==PackagedR24Hash&&state.activeGeneration==PackagedR24Generation){
                token.ThrowIfCancellationRequested();
                string pd=Generation(PackagedR24Generation);
                byte[] praw=ReadBoundedFile(Path.Combine(pd,".ln-manifest.json"),MaxManifestBytes);
                if(HashBytes(praw)!=PackagedR24Hash)throw new LauncherException("随包 r24 清单与固定发布摘要不一致，请修复完整客户端。");
                byte[] psig=ReadBoundedFile(Path.Combine(pd,".ln-manifest.sig"),8*1024);
                VerifySignature(praw,psig);
                Manifest pinned=ParseManifest(praw,psig,true,false);
                if(pinned.version!="r24"||pinned.channel!="stable"||pinned.releaseSequence!=1709||pinned.manifestSha256!=PackagedR24Hash||pinned.baseManifestSha256!=PackagedBaseHash||!HasGenerationOwnership(pd,pinned))throw new LauncherException("随包 r24 发布归属无法确认，请修复完整客户端。");
                return pinned;
            }
            if(!IsTestMode&&!installOnly&&Config.manifestUrl==PackagedSource&&Config.channel=="stable"&&Config.bundledManifestSha256==PackagedBaseHash&&remote.channel=="stable"&&remote.version=="r21"&&remote.releaseSequence==1706&&remote.manifestSha256=="b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"&&remote.baseManifestSha256==PackagedBaseHash&&state.channel=="stable"&&state.highSequence==1707&&state.highManifestHash==PackagedR22Hash&&state.activeGeneration==PackagedR22Generation){
                token.ThrowIfCancellationRequested();
                string rd=Generation(PackagedR22Generation);
                byte[] rraw=ReadBoundedFile(Path.Combine(rd,".ln-manifest.json"),MaxManifestBytes);
                if(HashBytes(rraw)!=PackagedR22Hash)throw new LauncherException("随包 r22 清单与固定发布摘要不一致，请修复完整客户端。");
                byte[] rsig=ReadBoundedFile(Path.Combine(rd,".ln-manifest.sig"),8*1024);
                VerifySignature(rraw,rsig);
                Manifest rolling=ParseManifest(rraw,rsig,true,false);
                if(rolling.version!="r22"||rolling.channel!="stable"||rolling.releaseSequence!=1707||rolling.manifestSha256!=PackagedR22Hash||rolling.baseManifestSha256!=PackagedBaseHash||!HasGenerationOwnership(rd,rolling))throw new LauncherException("随包 r22 发布归属无法确认，请修复完整客户端。");
                return rolling;
            }
            if(!IsTestMode&&!installOnly&&Config.manifestUrl==PackagedSource&&Config.channel=="stable"&&Config.bundledManifestSha256==PackagedBaseHash&&remote.channel=="stable"&&remote.releaseSequence==1705&&remote.manifestSha256==PackagedR21RemoteHash&&remote.baseManifestSha256==PackagedBaseHash&&state.channel=="stable"&&state.highSequence==1706&&state.highManifestHash=="b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"&&state.activeGeneration==PackagedR21Generation){
                token.ThrowIfCancellationRequested();
                string rd=Generation(PackagedR21Generation);
                byte[] rraw=ReadBoundedFile(Path.Combine(rd,".ln-manifest.json"),MaxManifestBytes);
                if(HashBytes(rraw)!="b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979")throw new LauncherException("随包 r21 清单与固定发布摘要不一致，请修复完整客户端。");
                byte[] rsig=ReadBoundedFile(Path.Combine(rd,".ln-manifest.sig"),8*1024);
                VerifySignature(rraw,rsig);
                Manifest rolling=ParseManifest(rraw,rsig,true,false);
                if(rolling.version!="r21"||rolling.channel!="stable"||rolling.releaseSequence!=1706||rolling.manifestSha256!="b8f889bb46020ef8d0468ac5f83331a9ba225daac6b026c288ce058a4f0d7979"||rolling.baseManifestSha256!=PackagedBaseHash||!HasGenerationOwnership(rd,rolling))throw new LauncherException("随包 r21 发布归属无法确认，请修复完整客户端。");
                return rolling;
            }
            // Every other combination returns null, so the caller applies the normal rollback
            // rules.
            if(IsTestMode||installOnly||Config.manifestUrl!=PackagedSource||Config.channel!="stable"||Config.bundledManifestSha256!=PackagedBaseHash||remote.channel!="stable"||remote.releaseSequence!=1703||remote.manifestSha256!=PackagedRemoteHash||remote.baseManifestSha256!=PackagedBaseHash||state.channel!="stable"||state.highSequence!=1704||state.highManifestHash!=PackagedManifestHash||state.activeGeneration!=PackagedGeneration)return null;
            token.ThrowIfCancellationRequested();
            string dir=Generation(PackagedGeneration);
            byte[] raw=ReadBoundedFile(Path.Combine(dir,".ln-manifest.json"),MaxManifestBytes);
            if(HashBytes(raw)!=PackagedManifestHash)throw new LauncherException("随包 r19 清单与固定发布摘要不一致，请重新安装完整包。");
            byte[] sig=ReadBoundedFile(Path.Combine(dir,".ln-manifest.sig"),8*1024);
            VerifySignature(raw,sig);
            var selected=ParseManifest(raw,sig,true,false);
            if(selected.version!="r19"||selected.channel!="stable"||selected.releaseSequence!=1704||selected.manifestSha256!=PackagedManifestHash||selected.baseManifestSha256!=PackagedBaseHash||!HasGenerationOwnership(dir,selected))throw new LauncherException("随包 r19 发布归属无法确认，请重新安装完整包。");
            return selected;
        }
        private Uri ProductionSource(){
            if(String.IsNullOrWhiteSpace(Config.manifestUrl))throw new LauncherException("更新服务尚未配置 HTTPS 发布地址，暂时无法检查更新或启动。");
            Uri source;
            // ".sig" is appended to AbsoluteUri. With a query or fragment present, the suffix
            // would land inside that part and not on the path, so both are refused along with
            // embedded credentials.
            if(!Uri.TryCreate(Config.manifestUrl,UriKind.Absolute,out source)||source.Scheme!=Uri.UriSchemeHttps||!String.IsNullOrEmpty(source.UserInfo)||!String.IsNullOrEmpty(source.Fragment)||!String.IsNullOrEmpty(source.Query))throw new LauncherException("正式更新源必须是无账号、无参数的 HTTPS 清单地址。");
            if(String.IsNullOrWhiteSpace(Config.publicKeyXml))throw new LauncherException("尚未配置获授权的发布签名公钥，禁止更新与启动。");
            return source;
        }
        private void VerifySignature(byte[] raw,byte[] sig)
        {
            try{
                using(var rsa=new RSACryptoServiceProvider())
                {
                    // The imported public key is not persisted in a key container. Keys under 2048
                    // bits are refused.
                    rsa.PersistKeyInCsp=false;rsa.FromXmlString(Config.publicKeyXml);
                    if(rsa.KeySize<2048||!rsa.VerifyData(raw,CryptoConfig.MapNameToOID("SHA256"),sig))
                        throw new LauncherException("更新清单签名验证失败，禁止启动。");
                }
            }catch(LauncherException){throw;}catch(Exception ex){throw new LauncherException("无法验证更新清单签名，禁止启动。",ex);}
        }
        private Manifest ParseManifest(byte[] raw,byte[] sig,bool checkTime,bool allowPinnedBundleExtras=false)
        {
            Manifest m;try{m=ReadJson<Manifest>(raw);}catch(Exception ex){throw new LauncherException("更新清单无法解析，禁止启动。",ex);}
            if(m==null||m.schemaVersion!=1||m.releaseSequence<=0||!String.Equals(m.channel,Config.channel,StringComparison.Ordinal))
                throw new LauncherException("更新清单格式、通道或发布序号未知。");
            if(m.version==null||!Regex.IsMatch(m.version,"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
                throw new LauncherException("版本标识无效。");
            DateTimeOffset published,expires;ManifestTimeWindow(m,checkTime,out published,out expires);
            if(m.defaultFiles==null)m.defaultFiles=new ManifestFile[0];if(m.initialExtras==null)m.initialExtras=new ManifestFile[0];
            // Only the pinned local base manifest may carry first-run-only files; every remote manifest is forbidden from doing so.
            if(m.initialExtras.Length>0&&(!allowPinnedBundleExtras||!IsPinnedBundleBytes(raw)))throw new LauncherException("远端清单不能包含基础包专用的首次个人文件。");
            if(m.files==null||m.files.Length==0||m.files.Length+m.defaultFiles.Length+m.initialExtras.Length>150000)
                throw new LauncherException("更新清单文件数量无效。");
            if(m.announcement!=null&&m.announcement.Length>MaxTransactionOperations)throw new LauncherException("公告内容过长。");
            bool baseReferences=!String.IsNullOrEmpty(m.baseManifestSha256);
            if(baseReferences)
            {
                if(!HasBundledClient||!String.Equals(m.baseManifestSha256,Config.bundledManifestSha256,StringComparison.Ordinal))
                    throw new LauncherException("更新依赖的完整基础包与本机固定版本不一致；请获取本启动器配套的完整基础包，不能替换基础信任摘要。");
            }
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;int chunksTotal=0;
            foreach(var f in m.files.Concat(m.defaultFiles).Concat(m.initialExtras))
            {
                if(f==null)throw new LauncherException("清单存在空文件记录。");ValidateRelative(f.path);
                // Base references copy from the pinned base client. They need the manifest's base
                // hash and cannot also carry a URL or chunks.
                if(IsBaseReference(f)){ValidateRelative(f.basePath);if(!baseReferences||!String.IsNullOrEmpty(f.url)||f.chunks!=null)throw new LauncherException("基础包引用必须绑定固定基础摘要，且不能同时提供下载地址或分片："+f.path);}
                else ValidateRelative(f.url);
                // Paths are compared case-insensitively, so "A/b" and "a/B" count as duplicates.
                if(!paths.Add(f.path))throw new LauncherException("清单存在重复文件（含大小写冲突）："+f.path);
                if(f.size<0||f.size>MaxFileBytes||f.sha256==null||!Regex.IsMatch(f.sha256,"^[a-f0-9]{64}$"))
                    throw new LauncherException("文件大小或 SHA-256 格式无效："+f.path);
                // The bound is compared by subtraction so the running total cannot overflow. Sizes
                // are already known to be non-negative here.
                if(total>MaxInstallBytes-f.size)throw new LauncherException("更新总大小超过安全上限。");total+=f.size;
                if(f.chunks!=null){
                    // The subtraction form keeps the manifest-wide chunk count from overflowing.
                    if(f.chunks.Length==0||f.chunks.Length>MaxChunksPerFile||chunksTotal>MaxManifestChunks-f.chunks.Length)throw new LauncherException("分片数量无效或超过安全上限："+f.path);
                    chunksTotal+=f.chunks.Length;
                    long chunkTotal=0;foreach(var ch in f.chunks){
                        if(ch==null||ch.size<=0||ch.size>MaxChunkBytes||ch.sha256==null||!Regex.IsMatch(ch.sha256,"^[a-f0-9]{64}$"))throw new LauncherException("分片大小或 SHA-256 格式无效："+f.path);
                        // For example, with a size of 10 and chunks 4, 4, 4, the third chunk fails
                        // because 8 > 10-4. Chunks 4, 4, 2 pass and then equal the size exactly.
                        ValidateRelative(ch.url);if(chunkTotal>f.size-ch.size)throw new LauncherException("分片总长超过完整文件大小："+f.path);chunkTotal+=ch.size;
                    }
                    if(chunkTotal!=f.size)throw new LauncherException("分片总长与完整文件大小不一致："+f.path);
                }
            }
            // Managed files may touch no protected path, while default files are barred only from
            // hard-protected ones.
            foreach(var f in m.files)if(IsProtected(f.path)||!IsManaged(f.path))throw new LauncherException("清单试图覆盖白名单以外或玩家保留文件："+f.path);
            foreach(var f in m.defaultFiles)if(IsHardProtected(f.path)||!IsDefaultManaged(f.path))throw new LauncherException("默认设置超出白名单或包含硬保护玩家数据："+f.path);
            foreach(var f in m.initialExtras){
                if(IsBaseReference(f))throw new LauncherException("基础包首次个人文件不能使用基础引用。");
                ValidateBundledInitialPath(f.path);
                if(!Config.bundledInitialPaths.Contains(f.path,StringComparer.OrdinalIgnoreCase))throw new LauncherException("基础包首次个人文件不在本地精确名单："+f.path);
            }
            // For "a/b/c" this checks "a/b" and "a", rejecting any listed file that is also a
            // parent directory of another entry.
            foreach(var p in paths){int sep=p.LastIndexOf('/');while(sep>=0){if(paths.Contains(p.Substring(0,sep)))throw new LauncherException("清单存在文件与目录路径冲突。");sep=p.LastIndexOf('/',sep-1);}}
            // The launch component must be an immutable managed file, not a default.
            if(String.IsNullOrEmpty(Config.launchRelativePath)||!m.files.Any(f=>String.Equals(f.path,Config.launchRelativePath,StringComparison.OrdinalIgnoreCase)))throw new LauncherException("清单未将合法启动组件列入不可变受管文件。");
            if(baseReferences){
                var bm=ReadPinnedBaseManifest();ValidateBaseReferences(m.files,bm.files);ValidateBaseReferences(m.defaultFiles,bm.defaultFiles);
            }
            m.RawBytes=raw;m.Signature=sig;m.manifestSha256=HashBytes(raw);return m;
        }
        private static void ManifestTimeWindow(Manifest m,bool checkTime,out DateTimeOffset published,out DateTimeOffset expires){
            // Both times must be written with a zero offset, and expiry must come strictly after
            // publication.
            if(!DateTimeOffset.TryParse(m.publishedUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out published)||
               !DateTimeOffset.TryParse(m.expiresUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out expires)||
               published.Offset!=TimeSpan.Zero||expires.Offset!=TimeSpan.Zero||expires<=published)throw new LauncherException("更新清单有效期无效。");
            // The future publish time allows five minutes of clock skew. A time four minutes ahead
            // passes, and six minutes ahead fails.
            if(checkTime&&(published>DateTimeOffset.UtcNow.AddMinutes(5)||expires<=DateTimeOffset.UtcNow))throw new LauncherException("更新清单尚未生效或已过期，禁止启动；请联系管理员续发。");
        }
        private static bool IsBaseReference(ManifestFile file){return file!=null&&!String.IsNullOrEmpty(file.basePath);}
    }
}

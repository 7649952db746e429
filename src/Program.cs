using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Threading;

namespace TelraRix {
 public sealed class AuthDiagnostic{
  public string Stage{get;private set;}
  public string Endpoint{get;private set;}
  public int?HttpStatus{get;private set;}
  public string Category{get;private set;}
  private AuthDiagnostic(string stage,string endpoint,int?status,string category){Stage=stage;Endpoint=endpoint;HttpStatus=status;Category=category;}
  internal static AuthDiagnostic ForRequest(string endpoint){
   string logicalStage;
   switch(endpoint){
    case "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode":logicalStage="microsoft_device_code";break;
    case "https://login.microsoftonline.com/consumers/oauth2/v2.0/token":logicalStage="microsoft_token";break;
    case "https://user.auth.xboxlive.com/user/authenticate":logicalStage="xbox_user";break;
    case "https://xsts.auth.xboxlive.com/xsts/authorize":logicalStage="xbox_xsts";break;
    case "https://api.minecraftservices.com/authentication/login_with_xbox":logicalStage="minecraft_login_exchange";break;
    case "https://api.minecraftservices.com/entitlements/mcstore":logicalStage="minecraft_entitlement";break;
    case "https://api.minecraftservices.com/minecraft/profile":logicalStage="minecraft_profile";break;
    // Unknown endpoints keep an empty endpoint, so only the listed URLs ever reach the log.
    default:return new AuthDiagnostic("unknown_endpoint","",null,"no_response");
   }
   return new AuthDiagnostic(logicalStage,endpoint,null,"no_response");
  }
  internal AuthDiagnostic WithResponse(AuthHttpResponse response){
   if(response==null)return this;
   // Codes outside 100–599 are stored as null, so the summary reads as no response. The category
   // is still chosen from the raw code, so 700 is classified as an error.
   int?status=response.StatusCode>=100&&response.StatusCode<=599?response.StatusCode:(int?)null;
   string category=response.StatusCode>=400?ClassifyError(response.Body):"response_received";
   return new AuthDiagnostic(Stage,Endpoint,status,category);
  }
  private static string ClassifyError(byte[]body){
   if(body==null||body.Length==0)return "empty_error_response";
   // This is the same 1 MiB limit as MaxJsonLength, checked before any decoding.
   if(body.Length>1048576)return "oversized_error_response";
   try{
    var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=32};
    // Invalid UTF-8 throws here and is reported as non_json_error_response.
    string text=new System.Text.UTF8Encoding(false,true).GetString(body);
    var document=serializer.DeserializeObject(text) as Dictionary<string,object>;
    if(document==null)return "non_object_error_response";
    // Keys are tried in this order. A missing or non-string value, or a string that matches
    // nothing, moves on to the next key.
    foreach(string key in new[]{"error","errorMessage","error_description"}){
     object raw;string category=document.TryGetValue(key,out raw)?raw as string:null;if(category==null)continue;
     // This is matched case-insensitively, either exactly or followed by a comma or period. It is
     // checked before the OAuth codes for each key.
     if(category.Equals("Invalid app registration",StringComparison.OrdinalIgnoreCase)||category.StartsWith("Invalid app registration,",StringComparison.OrdinalIgnoreCase)||category.StartsWith("Invalid app registration.",StringComparison.OrdinalIgnoreCase))return "response_reports_invalid_app_registration";
     switch(category){case "invalid_client":return "oauth_invalid_client";case "unauthorized_client":return "oauth_unauthorized_client";case "invalid_grant":return "oauth_invalid_grant";case "authorization_declined":case "access_denied":return "oauth_authorization_declined";case "expired_token":return "oauth_expired_code";}
    }
    return "unclassified_error_response";
   }catch{return "non_json_error_response";}
  }
  public string SafeSummary{get{return Stage+" / "+(HttpStatus==null?"未收到 HTTP 响应":"HTTP "+HttpStatus.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))+" / "+Category;}}
 }
 public static class AuthDiagnosticLog{
  private static readonly HashSet<string>Codes=new HashSet<string>(new[]{"MICROSOFT_DEVICE_DENIED","AUTH_ACCOUNT_MISMATCH","AUTH_APP_DENIED","AUTH_APP_NOT_CONFIGURED","AUTH_CODE_EXPIRED","AUTH_ENDPOINT_INVALID","AUTH_HEADER_INVALID","AUTH_IN_PROGRESS","AUTH_LOGIN_REQUIRED","AUTH_MICROSOFT_DENIED","AUTH_MINECRAFT_REQUEST_FORBIDDEN","AUTH_MINECRAFT_APP_REGISTRATION_REJECTED","AUTH_MINECRAFT_DENIED","AUTH_NETWORK_UNAVAILABLE","AUTH_NO_JAVA_OWNERSHIP","AUTH_OWNERSHIP_FORBIDDEN","AUTH_OWNERSHIP_UNAVAILABLE","AUTH_PROFILE_FORBIDDEN","AUTH_PROFILE_MISSING","AUTH_PROFILE_UNAVAILABLE","AUTH_RATE_LIMITED","AUTH_REDIRECT_BLOCKED","AUTH_REFRESH_UNAVAILABLE","AUTH_REMEMBERED_SESSION_UNAVAILABLE","AUTH_RESPONSE_INVALID","AUTH_SECURE_STORAGE_FAILED","AUTH_SERVICE_UNAVAILABLE","AUTH_SESSION_EXPIRED","AUTH_SIGNOUT_STORAGE_FAILED","AUTH_STORAGE_PATH_INVALID","AUTH_TEST_MODE_BLOCKED","AUTH_UI_REQUIRED","AUTH_USER_DECLINED","AUTH_XBOX_AGE_VERIFICATION","AUTH_XBOX_FAMILY_REQUIRED","AUTH_XBOX_PROFILE_MISSING","AUTH_XBOX_REGION_RESTRICTED","AUTH_XBOX_UNAVAILABLE","AUTH_XSTS_DENIED"},StringComparer.Ordinal);
  private static readonly object Sync=new object();
  public static bool TryRecord(string launcherRoot,MicrosoftAuthException error){
   if(error==null)return false;
   // The lock serializes writers in this process only. A temp file left behind after a failure is
   // deleted in finally.
   lock(Sync){string temporaryPath=null;try{
    string logs=Path.Combine(Path.GetFullPath(launcherRoot),"data","logs");NoLinks(logs);Directory.CreateDirectory(logs);
    string path=Path.Combine(logs,"auth-diagnostics.jsonl");string previous=Path.Combine(logs,"auth-diagnostics.previous.jsonl");NoLinks(path);NoLinks(previous);
    // Codes outside the allowlist are logged as AUTH_UNCLASSIFIED_FAILURE. A missing diagnostic is
    // recorded as a local failure with no HTTP context.
    var d=error.Diagnostic;var record=new{utc=DateTime.UtcNow.ToString("o"),errorCode=Codes.Contains(error.Code)?error.Code:"AUTH_UNCLASSIFIED_FAILURE",stage=d==null?"local_authentication":d.Stage,endpoint=d==null?"":d.Endpoint,httpStatus=d==null?(int?)null:d.HttpStatus,category=d==null?"no_http_context":d.Category};
    byte[]line=System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(record)+"\n");byte[]current=new byte[0];
    // If the log already exceeds 262144 bytes, nothing is written. If the new line would push it
    // past the cap, the old contents are not copied, so the new file holds only this line.
    // Example: a 262000-byte log and a 200-byte line give 262000 > 261944, so the file restarts.
    if(File.Exists(path)){long length=new FileInfo(path).Length;if(length>262144)return false;if(length<=262144-line.Length)current=File.ReadAllBytes(path);}
    // The temp file sits in the same directory so Replace and Move stay on one volume. CreateNew
    // fails rather than reuse an existing name.
    temporaryPath=Path.Combine(logs,".auth-diagnostic-"+Guid.NewGuid().ToString("N")+".tmp");
    // Flush(true) pushes the bytes to disk before the temp file replaces the log.
    using(var stream=new FileStream(temporaryPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(current,0,current.Length);stream.Write(line,0,line.Length);stream.Flush(true);}
    // Links are checked again just before the swap. File.Replace moves the old log to the previous
    // file, so one older generation is kept.
    NoLinks(path);NoLinks(previous);if(File.Exists(path))File.Replace(temporaryPath,path,previous);else File.Move(temporaryPath,path);temporaryPath=null;return true;
   }catch{return false;}finally{if(temporaryPath!=null){try{NoLinks(temporaryPath);File.Delete(temporaryPath);}catch{}}}}
  }
  private static void NoLinks(string path){
   for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){
    // Any reparse point on the path or one of its ancestors throws. TryRecord catches this and
    // returns false, so nothing is written through a link.
    if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException();
    string parent=Path.GetDirectoryName(current);if(string.Equals(parent,current,StringComparison.OrdinalIgnoreCase))return;
   }
  }
 }
 public sealed class DeviceAuthorizationActions{
  private readonly Action<string>copy;private readonly Action<Uri>open;
  public DeviceAuthorizationActions():this(CopyToClipboard,OpenOfficialPage){}
  public DeviceAuthorizationActions(Action<string>copyAction,Action<Uri>openAction){if(copyAction==null)throw new ArgumentNullException("copyAction");if(openAction==null)throw new ArgumentNullException("openAction");copy=copyAction;open=openAction;}
  public bool TryCopy(string userCode){
   // Only 4–20 uppercase letters, digits or hyphens are accepted. \z also rejects a trailing
   // newline.
   if(userCode==null||!System.Text.RegularExpressions.Regex.IsMatch(userCode,"\\A[A-Z0-9-]{4,20}\\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant))return false;
   try{copy(userCode);return true;}catch{return false;}
  }
  public bool TryOpen(Uri verificationUri){
   // Non-HTTPS, embedded user info, a non-default port or an absolute URI over 2048 characters is
   // refused.
   if(verificationUri==null||!verificationUri.IsAbsoluteUri||verificationUri.AbsoluteUri.Length>2048||verificationUri.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(verificationUri.UserInfo)||!verificationUri.IsDefaultPort)return false;
   string host=verificationUri.DnsSafeHost;
   // Hosts must match exactly; any other subdomain is refused.
   if(!string.Equals(host,"microsoft.com",StringComparison.OrdinalIgnoreCase)&&!string.Equals(host,"www.microsoft.com",StringComparison.OrdinalIgnoreCase)&&!string.Equals(host,"login.microsoftonline.com",StringComparison.OrdinalIgnoreCase))return false;
   try{open(verificationUri);return true;}catch{return false;}
  }
  private static void CopyToClipboard(string userCode){
   // Clipboard use requires an STA thread that owns the dispatcher. The throw becomes false in
   // TryCopy.
   if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA)throw new InvalidOperationException("Clipboard access requires the UI thread.");
   var application=Application.Current;if(application!=null&&!application.Dispatcher.CheckAccess())throw new InvalidOperationException("Clipboard access requires the UI thread.");
   Clipboard.SetText(userCode,TextDataFormat.UnicodeText);
  }
  private static void OpenOfficialPage(Uri verificationUri){
   var start=new System.Diagnostics.ProcessStartInfo(verificationUri.AbsoluteUri){UseShellExecute=true};
   // Start may return null when the shell hands the URL to an existing process.
   var process=System.Diagnostics.Process.Start(start);if(process!=null)process.Dispose();
  }
 }
 public sealed class StartupSurface:IDisposable{
  private static readonly DependencyProperty SurfaceProperty=DependencyProperty.RegisterAttached("Surface",typeof(StartupSurface),typeof(StartupSurface),new PropertyMetadata(null));
  [StructLayout(LayoutKind.Sequential)]private struct RECT{public int Left,Top,Right,Bottom;}
  [DllImport("user32.dll")]private static extern bool GetClientRect(IntPtr hwnd,out RECT rect);
  [DllImport("user32.dll")]private static extern int FillRect(IntPtr dc,ref RECT rect,IntPtr brush);
  [DllImport("gdi32.dll")]private static extern IntPtr CreateSolidBrush(uint color);
  [DllImport("gdi32.dll")]private static extern IntPtr GetStockObject(int objectId);
  [DllImport("gdi32.dll")]private static extern bool DeleteObject(IntPtr obj);
  private readonly Window window;private HwndSource source;private IntPtr brush;private bool ownsBrush;private bool disposed;private bool hooked;
  private StartupSurface(Window owner){window=owner;window.SourceInitialized+=SourceInitialized;window.Closed+=Closed;}
  public static StartupSurface Attach(Window window){
   if(window==null)throw new ArgumentNullException("window");var existing=window.GetValue(SurfaceProperty) as StartupSurface;
   // One live surface per window; a disposed one is replaced.
   if(existing!=null&&!existing.disposed)return existing;var created=new StartupSurface(window);window.SetValue(SurfaceProperty,created);
   // If the handle already exists, SourceInitialized has already fired, so initialize now.
   if(new WindowInteropHelper(window).Handle!=IntPtr.Zero)created.Initialize();return created;
  }
  private void SourceInitialized(object sender,EventArgs e){Initialize();}
  private void Initialize(){if(disposed||hooked)return;try{
   source=HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);if(source==null)return;
   // This is the same colour as the GDI brush below. COLORREF is 0x00BBGGRR, so 0x1b140b is R 11,
   // G 20, B 27.
   if(source.CompositionTarget!=null)source.CompositionTarget.BackgroundColor=Color.FromRgb(11,20,27);
   // The stock fallback is not owned, so ReleaseBrush never deletes it.
   brush=CreateSolidBrush(0x1b140bu);ownsBrush=brush!=IntPtr.Zero;if(brush==IntPtr.Zero)brush=GetStockObject(4);if(brush==IntPtr.Zero)return;
   // Unsubscribing plus the hooked flag keeps a second SourceInitialized from adding the hook
   // twice.
   source.AddHook(WindowMessage);hooked=true;window.SourceInitialized-=SourceInitialized;
  }catch{ReleaseBrush();}}
  private IntPtr WindowMessage(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam,ref bool handled){
   // wParam is the device context to fill. Returning zero without setting handled leaves the
   // message to default processing.
   if(disposed||message!=0x14||wParam==IntPtr.Zero||brush==IntPtr.Zero)return IntPtr.Zero;
   try{RECT rect;if(GetClientRect(hwnd,out rect)&&FillRect(wParam,ref rect,brush)!=0){handled=true;return new IntPtr(1);}}catch{}
   return IntPtr.Zero;
  }
  private void Closed(object sender,EventArgs e){Dispose();}
  /// <summary>
  /// Clear the attached value only if it still points here, so a newer surface is not detached.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;window.SourceInitialized-=SourceInitialized;window.Closed-=Closed;if(hooked&&source!=null){try{source.RemoveHook(WindowMessage);}catch{}}hooked=false;source=null;ReleaseBrush();if(ReferenceEquals(window.GetValue(SurfaceProperty),this))window.ClearValue(SurfaceProperty);}
  private void ReleaseBrush(){if(ownsBrush&&brush!=IntPtr.Zero){try{DeleteObject(brush);}catch{}}brush=IntPtr.Zero;ownsBrush=false;}
 }
 public static class Program{
  [STAThread] public static void Main(string[] args){
   string source=null,capture=null,captureProgress=null,testNickname=null,historyChoice=null;bool autoUpdate=false,autoStart=false,exitAfterCapture=false,testRepeatClick=false,testCancelDownload=false,microsoftMode=false,rememberNickname=false,loginAfterLoad=false;
   // A value option with no following argument is ignored, as are unknown arguments. A repeated
   // option keeps its last value.
   for(int i=0;i<args.Length;i++){if(args[i]=="--test-source"&&i+1<args.Length)source=args[++i];else if(args[i]=="--capture"&&i+1<args.Length)capture=args[++i];else if(args[i]=="--capture-progress"&&i+1<args.Length)captureProgress=args[++i];else if(args[i]=="--test-nickname"&&i+1<args.Length)testNickname=args[++i];else if(args[i]=="--test-history-choice"&&i+1<args.Length)historyChoice=args[++i];else if(args[i]=="--test-microsoft-mode")microsoftMode=true;else if(args[i]=="--test-login")loginAfterLoad=true;else if(args[i]=="--test-remember-nickname")rememberNickname=true;else if(args[i]=="--auto-update")autoUpdate=true;else if(args[i]=="--auto-start")autoStart=true;else if(args[i]=="--test-repeat-click")testRepeatClick=true;else if(args[i]=="--test-cancel-download")testCancelDownload=true;else if(args[i]=="--exit-after-capture")exitAfterCapture=true;}
   var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose};
   // Any failure while constructing or running the window shows the error box and sets exit code
   // 1.
   try{app.Run(new TerminalWindow(AppDomain.CurrentDomain.BaseDirectory,source,capture,captureProgress,autoUpdate,autoStart,exitAfterCapture,testRepeatClick,testCancelDownload,testNickname,historyChoice,microsoftMode,rememberNickname,loginAfterLoad));}
   catch(Exception){MessageBox.Show("启动器无法初始化。请完整解压启动器文件，并核对 launcher.json 的独立 Java 配置。","长夜之后",MessageBoxButton.OK,MessageBoxImage.Error);Environment.ExitCode=1;}
  }
 }
}

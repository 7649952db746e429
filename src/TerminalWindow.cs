/*
 * Runs the launcher's main window. It loads its layout and icon from embedded resources, wires
 * each button to an async flow, and enables controls only while no operation and no game or pcl
 * process is running. The check, update, start, pcl-start, rollback and sign-in flows follow one
 * pattern: guard on busy, SetBusy(true), a fresh CancellationTokenSource in `cancel`, engine work
 * on a pool thread with Report as the progress sink, then Ready or Fail, and SetBusy(false) in
 * finally. Report marshals progress onto the dispatcher and raises commitSeen once a commit phase
 * is reached, after which cancelling is no longer offered. Memory and identity choices go through
 * their preference stores. The loadingMemory and loadingIdentity flags keep change handlers quiet
 * while the code itself changes a selection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
namespace TelraRix {
/// <summary>
/// Main window with no system chrome. Its own title bar handles dragging, maximizing, minimizing
/// and closing.
/// </summary>
public sealed class TerminalWindow : Window {
 /// <summary>
 /// savedMemoryMiB is the last value known to be stored, where 0 means automatic.
 /// memoryPreferencesInvalid marks a store that could not be read; in that case a rejected choice
 /// clears the selection instead of restoring a previous one.
 /// </summary>
 readonly string root; readonly LauncherEngine engine; readonly IdentityPreferencesStore identities; readonly MicrosoftLoginService auth; readonly MemoryPreferencesStore memoryPreferences; readonly int totalMemoryMiB; readonly DeviceAuthorizationActions deviceActions = new DeviceAuthorizationActions(); CheckBox rememberMicrosoft; ComboBox memoryChoice; TextBlock memoryHardware; TextBlock memoryHint; TextBlock memorySaveStatus; bool loadingMemory, memoryPreferencesInvalid; int savedMemoryMiB;
 /// <summary>
 /// commitSeen and cancelOnce are 0/1 flags read and written through Interlocked, because Report
 /// sets them on worker threads. clientRunningReason is set by ShowClientRunning and cleared by
 /// BeginRemoteCheck and Fail. updateOperations only feeds the capture text.
 /// </summary>
 readonly bool autoUpdate, autoStart, exitCapture, testRepeat, testCancel, testMicrosoft, testRemember, testLogin; readonly string capturePath, testNickname, testHistory; string progressCapturePath, lastOfflineName = ""; CancellationTokenSource cancel; Process game, pcl; Manifest last; bool busy, needsUpdate, loadingIdentity, closed, closeRequested; int commitSeen; int cancelOnce; int updateOperations; int pclSettingsPreserved; string clientRunningReason; UpdateCheckState updateCheckState = UpdateCheckState.Unknown; readonly object progressGate = new object(); long lastProgressTick;
 string lastProgressPhase; ComboBox identityMode; ComboBox nicknameBox; Button rememberNickname; Button primary,recheck,updateNow,cancelButton,rollback,folder,log,signOut; TextBlock identityHint,title,detail,phase,current,required,announcement,notice,progressText,mode,statusBadge,actionHint; ProgressBar progress; TextBox eventLog; IndustrialScene scene; StartupIntro intro; Window authDialog;
 /// <summary>
 /// loginUiEpoch is bumped when a sign-in dialog opens and again when it ends, so callbacks from an
 /// older dialog fail its active() check. showingDeviceCode stops Capture from saving a screen that
 /// shows a device code.
 /// </summary>
 bool showingDeviceCode; long loginUiEpoch;
 bool UsesPcl { get { return PclLaunchProvider.IsSelected(engine.Config); } }
 /// <summary>
 /// PCL mode needs both the pcl provider in config and identity index 1, the signed-in entry.
 /// Offline index 0 always uses the native Java path.
 /// </summary>
 bool PclMode { get { return UsesPcl && identityMode.SelectedIndex == 1; } }
 /// <summary>
 /// Throws unless launchMode is nativeJava. The client id is read from launcher.json only outside
 /// test mode and when pcl is not selected; otherwise an empty id is passed to the login service.
 /// Window fields are set before the XAML is loaded.
 /// </summary>
 public TerminalWindow(string baseRoot,string source,string capture,string progressCapture,bool update,bool start,bool exit,bool repeat,bool cancelTest,string nickname,string history,bool microsoft,bool remember,bool login) { StartupSurface.Attach(this); root=Path.GetFullPath(baseRoot); engine=new LauncherEngine(root,source); if(engine.Config.launchMode!="nativeJava") throw new InvalidOperationException("此构建只支持独立 Java 启动。"); identities=new IdentityPreferencesStore(root,engine.IsTestMode); auth=new MicrosoftLoginService(root,(engine.IsTestMode||UsesPcl)?string.Empty:ReadMicrosoftClientId(root)); memoryPreferences=new MemoryPreferencesStore(root,engine.IsTestMode); totalMemoryMiB=MemoryPolicy.GetTotalPhysicalMiB(); capturePath=capture; progressCapturePath=progressCapture; autoUpdate=update; autoStart=start; exitCapture=exit; testRepeat=repeat; testCancel=cancelTest; testNickname=nickname; testHistory=history; testMicrosoft=microsoft; testRemember=remember; testLogin=login; Title="长夜之后"; Width=1280; Height=800; MinWidth=1100; MinHeight=720; WindowStartupLocation=WindowStartupLocation.CenterScreen; WindowStyle=System.Windows.WindowStyle.None; ResizeMode=ResizeMode.CanResize; Background=Brushes.Black; FontFamily=new FontFamily("Microsoft YaHei UI");
  using(Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("TelraRix.App.ico")) {
   if(icon==null) throw new IOException("Application icon is missing.");
   // Uses the widest frame in the icon file. It is frozen before being assigned.
   IconBitmapDecoder decoder=new IconBitmapDecoder(icon,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad); BitmapFrame selected=decoder.Frames[0]; foreach(BitmapFrame frame in decoder.Frames) if(frame.PixelWidth>selected.PixelWidth) selected=frame; selected.Freeze(); Icon=selected;
  }
  // Content has to be set here, before any Find call, because Find looks names up inside Content.
  using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("TelraRix.Modern.xaml")) { if(stream==null) throw new IOException(); Content=(UIElement)XamlReader.Load(stream); }
  // With the OnLoad cache option the logo file is read completely at EndInit; the image is then
  // frozen.
  BitmapImage serverLogo=new BitmapImage(); serverLogo.BeginInit(); serverLogo.CacheOption=BitmapCacheOption.OnLoad; serverLogo.UriSource=new Uri(Path.Combine(root,"assets","server-logo.png")); serverLogo.EndInit(); serverLogo.Freeze(); Find<Image>("ServerLogo").Source=serverLogo;
  // Hooks SelectionChanged before LoadMemory runs, so LoadMemory relies on loadingMemory to keep
  // its own selections from being saved. The scene goes in at index 0 so it draws behind the other
  // children of Scene.
  title=Find<TextBlock>("StateTitle");detail=Find<TextBlock>("StateDetail");phase=Find<TextBlock>("Phase");current=Find<TextBlock>("CurrentVersion");required=Find<TextBlock>("RequiredVersion");announcement=Find<TextBlock>("Announcement");notice=Find<TextBlock>("Notice");progressText=Find<TextBlock>("ProgressText");mode=Find<TextBlock>("Mode");statusBadge=Find<TextBlock>("StatusBadge");actionHint=Find<TextBlock>("ActionHint");primary=Find<Button>("Primary");recheck=Find<Button>("Recheck");updateNow=Find<Button>("UpdateNow");cancelButton=Find<Button>("CancelAction");rollback=Find<Button>("Rollback");folder=Find<Button>("OpenFolder");log=Find<Button>("OpenLog");progress=Find<ProgressBar>("Progress");eventLog=Find<TextBox>("EventLog");identityMode=Find<ComboBox>("IdentityMode");nicknameBox=Find<ComboBox>("NicknameBox");rememberNickname=Find<Button>("RememberNickname");identityHint=Find<TextBlock>("IdentityHint");rememberMicrosoft=Find<CheckBox>("RememberMicrosoft");signOut=Find<Button>("SignOut");memoryChoice=Find<ComboBox>("MemoryChoice");memoryHardware=Find<TextBlock>("MemoryHardware");memoryHint=Find<TextBlock>("MemoryHint");memorySaveStatus=Find<TextBlock>("MemorySaveStatus");memoryChoice.SelectionChanged+=delegate{SaveMemoryChoice();};scene=new IndustrialScene();Find<Grid>("Scene").Children.Insert(0,scene);
  var announcementPanel=Find<Border>("AnnouncementPanel"); var settingsPanel=Find<Border>("SettingsPanel");
  // A double-click toggles maximized and normal; a single press starts a window drag.
  Find<Grid>("TitleBar").MouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){if(e.ClickCount==2)WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else DragMove();}; Find<Button>("MinimizeWindow").Click+=delegate{WindowState=WindowState.Minimized;}; Find<Button>("CloseWindow").Click+=delegate{Close();};
  Find<Button>("HomeNav").Click+=delegate{announcementPanel.Visibility=Visibility.Collapsed;settingsPanel.Visibility=Visibility.Collapsed;};
  // The announcement and settings panels toggle but never show together: opening one collapses the
  // other.
  Find<Button>("AnnouncementNav").Click+=delegate{announcementPanel.Visibility=announcementPanel.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;settingsPanel.Visibility=Visibility.Collapsed;};
  Find<Button>("SettingsNav").Click+=delegate{settingsPanel.Visibility=settingsPanel.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;announcementPanel.Visibility=Visibility.Collapsed;};
  // Switching to the signed-in entry saves the typed offline name, because UpdateIdentityHint then
  // overwrites the box with account text. Switching back restores it.
  identityMode.SelectionChanged += delegate { if(!loadingIdentity){if(identityMode.SelectedIndex==1)lastOfflineName=nicknameBox.Text;else nicknameBox.Text=lastOfflineName;UpdateIdentityHint();}};
  // TextChanged bubbles up from the editable combo's inner text box. Only offline mode records it
  // as the last offline name.
  nicknameBox.AddHandler(TextBoxBase.TextChangedEvent,new TextChangedEventHandler(delegate{if(!loadingIdentity&&identityMode.SelectedIndex==0){lastOfflineName=nicknameBox.Text;UpdateIdentityHint();}}));
  // In offline mode the button saves the nickname; otherwise it starts sign-in, or the pcl flow
  // when PclMode is on.
  rememberNickname.Click+=async delegate{ if(identityMode.SelectedIndex==0){RememberIdentity();return;} await SignInFlow(); };
  // Sign-out is ignored in pcl mode, while an operation is busy, or while a game is running.
  signOut.Click+=delegate{ if(UsesPcl||busy||GameRunning()) return; try{auth.SignOut();UpdateIdentityHint();Append("已退出本启动器正版登录并清除本机加密会话。");}catch(Exception error){Fail(error);} };
  // Cancel only works until commitSeen turns 1. After a commit phase, the token is left alone so
  // the commit can finish.
  primary.Click+=async delegate{await StartFlow();}; recheck.Click+=async delegate{await CheckFlow();}; updateNow.Click+=async delegate{await UpdateFlow();}; cancelButton.Click+=delegate{if(cancel!=null&&Interlocked.CompareExchange(ref commitSeen,0,0)==0)cancel.Cancel();}; rollback.Click+=async delegate{await RollbackFlow();}; folder.Click+=delegate{OpenDirectory(engine.ActiveDirectory);}; log.Click+=delegate{OpenDirectory(Path.Combine(root,engine.IsTestMode?"test-data":"data","logs"));};
  // Closing during an operation is deferred: the close is cancelled, closeRequested is set, and
  // the token is cancelled if no commit has been seen. SetBusy(false) later posts the real Close.
  Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e){ if(intro!=null) intro.Dispose(); if(busy){ closeRequested=true; e.Cancel=true; if(cancel!=null&&Interlocked.CompareExchange(ref commitSeen,0,0)==0)cancel.Cancel(); if(authDialog!=null)authDialog.Close(); detail.Text="正在安全结束操作，完成后自动关闭。"; } };
  // Identity and memory are loaded before SetBusy(false), so the enabled states it computes see
  // the loaded selections.
  Closed+=delegate{closed=true;if(intro!=null)intro.Dispose();auth.Dispose();if(authDialog!=null)authDialog.Close();}; LoadIdentity(); LoadMemory(); RefreshVersion(); SetBusy(false); Loaded+=OnLoaded; mode.Text=engine.IsTestMode?"隔离功能验证":PclMode?"PCL 正版启动":"独立离线启动";
  notice.Text=engine.IsTestMode?"隔离验证 · 只运行标记程序，不启动 Minecraft":string.IsNullOrWhiteSpace(engine.Config.manifestUrl)?"更新服务未配置 · 开始游戏暂不可用":"启动时自动核对官网版本";
  // A failure in the intro is swallowed and the window carries on without it. OnLoaded creates the
  // intro again only when the field is still null.
  try{intro=new StartupIntro(((Grid)Content),Find<Grid>("HeroPanel"),Find<Grid>("Scene"),Find<Image>("ServerLogo").Source);intro.Prepare();}catch{if(intro!=null)intro.Dispose();}}
 /// <summary>
 /// Calls EnsureNoReparse on launcher.json before reading it, and throws IOException for files over
 /// 1 MiB (1048576 bytes). A null result or a missing key gives an empty string.
 /// </summary>
 static string ReadMicrosoftClientId(string baseRoot) { string path=Path.Combine(baseRoot,"launcher.json"); IdentityPreferencesStore.EnsureNoReparse(path); if(new FileInfo(path).Length>1024L*1024L) throw new IOException(); AuthBootstrap bootstrap=new JavaScriptSerializer().Deserialize<AuthBootstrap>(File.ReadAllText(path,System.Text.Encoding.UTF8)); return bootstrap==null||bootstrap.microsoftClientId==null?string.Empty:bootstrap.microsoftClientId; }
 sealed class AuthBootstrap { public string microsoftClientId {get;set;} }
 /// <summary>
 /// A RequestedMiB of 0 is the automatic entry. ToString returns Label so the combo box shows the
 /// label.
 /// </summary>
 sealed class MemoryChoiceItem { public int RequestedMiB; public string Label; public override string ToString() { return Label; } }
 /// <summary>
 /// Only Required lets SetBusy enable updateNow. Failed and Unknown need a new check first.
 /// </summary>
 enum UpdateCheckState { Unknown, Checking, Required, Current, Failed }
 /// <summary>
 /// FindName looks in the loaded XAML's name scope. OnLoaded is async void, so an exception thrown
 /// after an await goes to the dispatcher.
 /// </summary>
 T Find<T>(string n) where T:FrameworkElement{return (T)((FrameworkElement)Content).FindName(n);} async void OnLoaded(object sender,RoutedEventArgs e){
  try{if(intro==null)intro=new StartupIntro((Grid)Content,Find<Grid>("HeroPanel"),Find<Grid>("Scene"),Find<Image>("ServerLogo").Source);intro.Start();}catch{if(intro!=null)intro.Dispose();}
  // In test mode, the constructor flags script the identity selection, an optional remember, and a
  // check before anything else.
  if(engine.IsTestMode){ if(testNickname!=null){identityMode.SelectedIndex=0;nicknameBox.Text=testNickname;lastOfflineName=testNickname;} if(testHistory!=null){identityMode.SelectedIndex=0;nicknameBox.SelectedItem=testHistory;lastOfflineName=nicknameBox.Text;} if(testMicrosoft)identityMode.SelectedIndex=1;UpdateIdentityHint();if(testRemember)RememberIdentity(); await CheckFlow();
  // With testRepeat, the primary and update buttons are clicked while the update is running. The
  // busy guards at the top of StartFlow and UpdateFlow turn those clicks into no-ops.
  if(autoUpdate && last!=null){Task update=UpdateFlow();if(testRepeat){primary.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));updateNow.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Append("隔离 UI：忙碌时重复点击已阻止。");}await update;}
  if(testLogin){await SignInFlow();}
  if(autoStart && last!=null){await StartFlow();}}
  else{ if(engine.HasBundledClient){await VerifyBundledFlow();}else{title.Text="等待基础客户端";detail.Text="请完整解压包含基础客户端的一体包。";statusBadge.Text="未安装";}
  // A remembered sign-in is restored only in signed-in mode, outside pcl mode, when the login
  // service is configured, and when no close is pending.
  if(!closeRequested&&!UsesPcl&&identityMode.SelectedIndex==1&&auth.IsConfigured) await RestoreLogin(); }
  // The 5.2 second delay lets the intro and layout settle before the screenshot.
  if(!closeRequested&&!closed&&capturePath!=null){await Task.Delay(5200);Capture(capturePath);if(exitCapture)Close();}
 }
 /// <summary>
 /// Sets busy for the restore so other flows cannot start meanwhile. Cancellation is swallowed
 /// quietly; auth failures are logged and shown in the identity hint.
 /// </summary>
 async Task RestoreLogin(){if(UsesPcl||engine.IsTestMode||identityMode.SelectedIndex!=1||busy||GameRunning())return;SetBusy(true);cancel=new CancellationTokenSource();try{VerifiedMinecraftAccount restored=await auth.RestoreAsync(cancel.Token,AuthStatusChanged);if(restored!=null){UpdateIdentityHint();Append("已恢复此前选择记住的本机加密登录。");}}catch(MicrosoftAuthException e){RecordAuthFailure(e);identityHint.Text=e.Message;}catch(OperationCanceledException){}finally{SetBusy(false);}}
 /// <summary>
 /// HasExited can throw, for example on a Process with no associated process; any exception counts
 /// as not running.
 /// </summary>
 bool PclRunning() { try { return pcl != null && !pcl.HasExited; } catch { return false; } }
 /// <summary>
 /// A running pcl counts as a running game, so every flow and control stays locked while either
 /// process is alive.
 /// </summary>
 bool GameRunning(){ if(PclRunning()) return true; try{return game!=null&&!game.HasExited;}catch{return false;}}
 void RefreshVersion(){try{string v=engine.ActiveVersion;current.Text=string.IsNullOrEmpty(v)?"尚未安装":v;}catch{current.Text="安装状态异常";}}
 /// <summary>
 /// Each new operation resets commitSeen to 0. updateNow also needs a Required check result,
 /// needsUpdate and a manifest. When an operation ends with a close pending, Close is posted rather
 /// than called, so the Closing handler sees busy already false.
 /// </summary>
 void SetBusy(bool value){busy=value;if(value)Interlocked.Exchange(ref commitSeen,0);bool canOperate=!value&&!GameRunning();primary.IsEnabled=canOperate;recheck.IsEnabled=canOperate;updateNow.IsEnabled=canOperate&&updateCheckState==UpdateCheckState.Required&&needsUpdate&&last!=null;rollback.IsEnabled=canOperate;folder.IsEnabled=!value;memoryChoice.IsEnabled=canOperate;identityMode.IsEnabled=canOperate;nicknameBox.IsEnabled=canOperate&&identityMode.SelectedIndex==0;rememberNickname.IsEnabled=canOperate;rememberMicrosoft.IsEnabled=canOperate;signOut.IsEnabled=canOperate&&!UsesPcl&&auth.CurrentAccount!=null;cancelButton.Visibility=value?Visibility.Visible:Visibility.Collapsed;cancelButton.IsEnabled=true;progress.IsIndeterminate=value;scene.SetActivity(value);if(!value)RefreshPrimaryLabel();if(!value&&closeRequested&&!closed)Dispatcher.BeginInvoke((Action)delegate{if(!closed&&!busy)Close();});}
 /// <summary>
 /// Rebuilds the memory list with an automatic entry plus steps of 1024 MiB. loadingMemory stays
 /// set until the list is filled and the saved choice selected.
 /// </summary>
 void LoadMemory(){
  loadingMemory=true;
  try{
   memoryChoice.Items.Clear();
   int recommended=0;
   // If the recommendation throws, recommended stays 0 and the automatic label asks for the
   // machine memory to be confirmed first.
   try{recommended=MemoryPolicy.RecommendedMiB(totalMemoryMiB);}catch{}
   int maximum=MemoryPolicy.MaximumMiB(totalMemoryMiB);
   // Example: 16384 MiB total reads as "16 GB". The maximum uses integer division, so 15872 MiB
   // shows as 15 GB.
   memoryHardware.Text=totalMemoryMiB>0?"本机物理内存 "+(totalMemoryMiB/1024.0).ToString("0.#")+" GB · 可选上限 "+(maximum/1024)+" GB":"未能读取本机物理内存，暂不能确认安全上限";
   memoryHardware.Text+="\n首次默认 10 GB · 全局最高 32 GB";
   memoryChoice.Items.Add(new MemoryChoiceItem{RequestedMiB=0,Label=recommended>0?"自动（沿用推荐 "+(recommended/1024)+" GB）":"自动（需先确认本机内存）"});
   // Starts at MemoryPolicy.Minimum and steps by 1024 MiB up to the maximum. IsSelectable can
   // still drop a step.
   for(int mebibytes=MemoryPolicy.Minimum;mebibytes<=maximum;mebibytes+=1024)if(MemoryPolicy.IsSelectable(mebibytes))memoryChoice.Items.Add(new MemoryChoiceItem{RequestedMiB=mebibytes,Label=(mebibytes/1024)+" GB"+(mebibytes==MemoryPolicy.Default?"（默认）":"")});
   // On a load failure no entry is selected and memoryPreferencesInvalid is set, so a launch is
   // refused until a valid choice is saved.
   try{savedMemoryMiB=memoryPreferences.Load();memoryPreferencesInvalid=false;SelectSavedMemory();memorySaveStatus.Text="选择后自动保存，下次启动生效。";}
   catch{savedMemoryMiB=0;memoryPreferencesInvalid=true;memoryChoice.SelectedIndex=-1;memorySaveStatus.Text="内存设置无法读取，请重新选择后保存。";}
  }finally{loadingMemory=false;}
  // Runs after the finally block, so the hint reflects the final saved and invalid state.
  UpdateMemoryHint();
 }
 void SelectSavedMemory(){
  // Keeps the caller's loadingMemory value, so setting SelectedItem here never triggers a save.
  bool wasLoading=loadingMemory;loadingMemory=true;
  try{foreach(object item in memoryChoice.Items){MemoryChoiceItem choice=item as MemoryChoiceItem;if(choice!=null&&choice.RequestedMiB==savedMemoryMiB){memoryChoice.SelectedItem=choice;return;}}
   // A saved value missing from the list, for example above this machine's maximum, gets its own
   // entry. A later call matches that entry in the loop, so no duplicate is added.
   MemoryChoiceItem custom=new MemoryChoiceItem{RequestedMiB=savedMemoryMiB,Label=(savedMemoryMiB/1024)+(totalMemoryMiB>0?" GB（超出本机范围）":" GB（待确认本机内存）")};memoryChoice.Items.Add(custom);memoryChoice.SelectedItem=custom;
  }finally{loadingMemory=wasLoading;}
 }
 /// <summary>
 /// Handles a user's change of memory choice.
 /// </summary>
 void SaveMemoryChoice(){
  if(loadingMemory)return;
  MemoryChoiceItem choice=memoryChoice.SelectedItem as MemoryChoiceItem;if(choice==null)return;
  // While busy or while a game is running, the change is reverted instead of saved: back to no
  // selection if the store was unreadable, otherwise to the saved entry.
  if(busy||GameRunning()){if(memoryPreferencesInvalid){loadingMemory=true;memoryChoice.SelectedIndex=-1;loadingMemory=false;}else SelectSavedMemory();return;}
  // Resolve is called only to validate the choice before saving. Its InvalidOperationException
  // message is what the status line shows.
  try{MemoryPolicy.Resolve(choice.RequestedMiB,totalMemoryMiB);memoryPreferences.Save(choice.RequestedMiB);savedMemoryMiB=choice.RequestedMiB;memoryPreferencesInvalid=false;memorySaveStatus.Text="已保存，下次从本启动器启动时生效。";memorySaveStatus.Foreground=new SolidColorBrush(Color.FromRgb(141,181,163));}
  catch(Exception error){if(memoryPreferencesInvalid){loadingMemory=true;memoryChoice.SelectedIndex=-1;loadingMemory=false;}else SelectSavedMemory();memorySaveStatus.Text=error is InvalidOperationException?error.Message:"未能保存内存设置，已保留此前选择。请检查目录权限后重试。";memorySaveStatus.Foreground=new SolidColorBrush(Color.FromRgb(218,173,115));}
  UpdateMemoryHint();
 }
 /// <summary>
 /// Describes the effective heap. A warning colour is used when the heap is at least three quarters
 /// of physical memory or leaves less than 4096 MiB free.
 /// </summary>
 void UpdateMemoryHint(){
  memoryHint.Foreground=new SolidColorBrush(Color.FromRgb(141,163,174));
  if(memoryPreferencesInvalid){memoryHint.Text="选择合适的内存后再启动游戏；首次默认 10 GB，已有选择会保留。";return;}
  try{int heap=MemoryPolicy.Resolve(savedMemoryMiB,totalMemoryMiB);memoryHint.Text="离线与 PCL 正版共用 "+(heap/1024)+" GB 上限。";
   // Example: 12288 MiB of 16384 gives 12288*4 = 49152 >= 16384*3 = 49152, so the warning shows.
   // 10240 of 32768 passes both tests. The long casts keep the products from overflowing int.
   if(savedMemoryMiB==0)memoryHint.Text+="已保留自动推荐选择。";if(totalMemoryMiB>0&&((long)heap*4>=(long)totalMemoryMiB*3||totalMemoryMiB-heap<4096)){memoryHint.Text+="分配偏高，建议关闭其他占内存程序，或使用自动推荐。";memoryHint.Foreground=new SolidColorBrush(Color.FromRgb(218,173,115));}else if(totalMemoryMiB<=0)memoryHint.Text+="无法读取总内存，请按本机配置选择。";else memoryHint.Text+="为系统和其他程序保留内存。";
  }catch(InvalidOperationException e){memoryHint.Text=e.Message+" 请重新选择。";memoryHint.Foreground=new SolidColorBrush(Color.FromRgb(218,173,115));}
 }
 /// <summary>
 /// Re-reads the stored choice and the current physical memory at launch time instead of trusting
 /// the cached fields, then re-syncs the combo and hint.
 /// </summary>
 int ResolveLaunchMemory(){
  try{int requested=memoryPreferences.Load();int heap=MemoryPolicy.Resolve(requested,MemoryPolicy.GetTotalPhysicalMiB());savedMemoryMiB=requested;memoryPreferencesInvalid=false;SelectSavedMemory();UpdateMemoryHint();Append("本次游戏内存上限："+(heap/1024)+" GB。");return heap;}
  catch(Exception e){string summary=e is InvalidOperationException?e.Message:"运行内存设置不可用，请重新选择可用内存并保存后启动。";memorySaveStatus.Text=summary;memorySaveStatus.Foreground=new SolidColorBrush(Color.FromRgb(218,173,115));Find<Border>("SettingsPanel").Visibility=Visibility.Visible;throw new InvalidOperationException(summary,e);}
 }
 /// <summary>
 /// The primary label depends on both PclMode and whether the last check found a required update.
 /// </summary>
 void RefreshPrimaryLabel(){primary.Content=PclMode?(updateCheckState==UpdateCheckState.Required?"更新并继续到 PCL  →":"继续到 PCL  →"):"开始游戏  →";}
 /// <summary>
 /// Resets the check state so updateNow stays disabled until this check finishes with Ready.
 /// </summary>
 void BeginRemoteCheck(){clientRunningReason=null;updateCheckState=UpdateCheckState.Checking;needsUpdate=false;updateNow.ToolTip="正在核对必需更新，检查完成后显示可用状态。";}
 /// <summary>
 /// loadingIdentity keeps the selection and text handlers from firing during the load. An
 /// unreadable store falls back to offline mode with an empty name.
 /// </summary>
 void LoadIdentity(){loadingIdentity=true;try{try{IdentityPreferences saved=identities.Load();nicknameBox.ItemsSource=saved.recentNicknames;lastOfflineName=saved.nickname;nicknameBox.Text=saved.nickname;identityMode.SelectedIndex=saved.mode=="microsoft"?1:0;}catch{lastOfflineName="";identityMode.SelectedIndex=0;Append("本机昵称偏好无法读取，请重新选择；未读取其他启动器账户。");}}finally{loadingIdentity=false;}UpdateIdentityHint();}
 /// <summary>
 /// Any index other than 0 is the signed-in identity. Offline with a bad nickname throws, and
 /// StartFlow catches that as InvalidOperationException.
 /// </summary>
 LaunchIdentity ChosenIdentity(){ if(identityMode.SelectedIndex!=0)return LaunchIdentity.Microsoft();return LaunchIdentity.Offline(nicknameBox.Text); }
 /// <summary>
 /// Writes to nicknameBox are wrapped in loadingIdentity, so account or pcl text is never recorded
 /// as the offline name. Offline names are checked through ValidateNickname, and its message
 /// becomes the hint.
 /// </summary>
 void UpdateIdentityHint(){bool offline=identityMode.SelectedIndex==0;nicknameBox.IsEnabled=offline&&!busy&&!GameRunning();rememberNickname.Content=offline?"记住昵称":UsesPcl?"打开 PCL 正版登录":auth.CurrentAccount==null?"微软正版登录":"切换正版账号";signOut.IsEnabled=!UsesPcl&&!busy&&!GameRunning()&&auth.CurrentAccount!=null;identityHint.Foreground=new SolidColorBrush(Color.FromRgb(126,151,155));rememberMicrosoft.Visibility=UsesPcl?Visibility.Collapsed:(offline?Visibility.Collapsed:Visibility.Visible);signOut.Visibility=UsesPcl?Visibility.Collapsed:Visibility.Visible;Find<TextBlock>("NicknameLabel").Text=offline?"游戏昵称 / 最近使用":"正版账号";mode.Text=engine.IsTestMode?"隔离功能验证":PclMode?"PCL 正版启动":"独立离线启动";if(!busy)RefreshPrimaryLabel();if(!offline&&UsesPcl){loadingIdentity=true;nicknameBox.Text="在 PCL 中选择正版账号";loadingIdentity=false;identityHint.Text="先检查更新，再打开随包 PCL 登录并开始；正版昵称由该账号决定。";identityHint.ToolTip="正版模式依赖原版 PCL。选择微软正版账号与配套游戏版本后，在 PCL 中点击开始游戏；本启动器不读取 PCL 账号或密码。";return;}else{identityHint.ToolTip=null;}if(!offline){loadingIdentity=true;nicknameBox.Text=auth.CurrentAccount==null?"未登录正版账号":auth.CurrentAccount.Name;loadingIdentity=false;identityHint.Text=auth.CurrentAccount!=null?"正版身份已由微软与 Minecraft 验证，游戏昵称由正版档案决定。":auth.IsConfigured?"点击登录，在微软官方页面授权；启动器不接收密码。":"正版登录服务尚未配置，请联系服主；可选择离线昵称。";return;}if(string.IsNullOrEmpty(nicknameBox.Text)){identityHint.Text="填写游戏昵称，或从下拉列表选择本机曾用昵称。";return;}try{IdentityPreferencesStore.ValidateNickname(nicknameBox.Text);identityHint.Text="3–16 位字母、数字、下划线；改昵称不会迁移服务器进度或绑定。";}catch(Exception e){identityHint.Text=e.Message;identityHint.Foreground=new SolidColorBrush(Color.FromRgb(218,157,96));}}
 /// <summary>
 /// Reloads after saving so the recent-nickname list and mode reflect what was stored.
 /// </summary>
 void RememberIdentity(){if(busy)return;try{identities.Save(ChosenIdentity());LoadIdentity();identityHint.Text="已在本机记住昵称与登录方式；未保存密码。";}catch(Exception e){identityHint.Text=e.Message;}}
 /// <summary>
 /// The login service can report status from any thread, so the update is posted to the dispatcher
 /// and skipped once the window is closed.
 /// </summary>
 void AuthStatusChanged(AuthStatus state){Dispatcher.BeginInvoke((Action)delegate{if(!closed){phase.Text=state.Message;Append(state.Message);}});}
 /// <summary>
 /// Builds a modeless device-code dialog and runs sign-in attempts inside it until the dialog
 /// closes. The remember choice is read once, before the dialog opens. The dialog's phase TextBlock
 /// shadows the window's phase field inside this method.
 /// </summary>
 async Task SignInFlow(){ if(busy||GameRunning())return; if(PclMode){ await StartPclFlow(); return; } if(!auth.IsConfigured){identityHint.Text="正版登录服务尚未配置，请联系服主；可选择离线昵称。";Append("AUTH_APP_NOT_CONFIGURED：未发起任何认证请求。");return;} bool rememberLogin=rememberMicrosoft.IsChecked==true; SetBusy(true);CancellationTokenSource loginCts=new CancellationTokenSource();cancel=loginCts;CancellationToken token=loginCts.Token;long epoch=++loginUiEpoch;int attemptNumber=0;bool attemptActive=false;Uri verification=null;string publicCode=null;StackPanel panel=new StackPanel();panel.Margin=new Thickness(28);panel.Children.Add(new TextBlock{Text="微软正版登录",FontSize=24,Foreground=Brushes.White,Margin=new Thickness(0,0,0,12)});panel.Children.Add(new TextBlock{Text="授权码会自动复制，并打开微软官方页面。请由你本人登录并确认授权。",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray,Margin=new Thickness(0,0,0,12)});panel.Children.Add(new TextBlock{Text=rememberLogin?"本次选择：Windows 加密记住登录。":"本次不记住登录；需要时可在主界面勾选。",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray,Margin=new Thickness(0,0,0,18)});TextBlock code=new TextBlock{Text="正在获取授权码…",FontSize=23,Foreground=new SolidColorBrush(Color.FromRgb(229,190,129)),Margin=new Thickness(0,0,0,12),TextWrapping=TextWrapping.Wrap};panel.Children.Add(code);TextBlock phase=new TextBlock{Text="连接微软官方认证服务",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray,Margin=new Thickness(0,0,0,12)};panel.Children.Add(phase);TextBlock actionStatus=new TextBlock{Text="",TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(229,190,129)),Margin=new Thickness(0,0,0,12)};panel.Children.Add(actionStatus);Button copy=new Button{Content="复制授权码",IsEnabled=false,Padding=new Thickness(16,10,16,10),Margin=new Thickness(0,0,0,10)};panel.Children.Add(copy);Button open=new Button{Content="打开微软授权页面",IsEnabled=false,Padding=new Thickness(16,10,16,10),Margin=new Thickness(0,0,0,10)};panel.Children.Add(open);Button retry=new Button{Content="重新获取授权码",IsEnabled=false,Padding=new Thickness(16,10,16,10),Margin=new Thickness(0,0,0,10)};panel.Children.Add(retry);Button cancelAuth=new Button{Content="取消登录",Padding=new Thickness(16,10,16,10)};panel.Children.Add(cancelAuth);Style buttonStyle=(Style)((FrameworkElement)Content).Resources[typeof(Button)];foreach(Button button in new Button[]{copy,open,retry,cancelAuth}){button.Style=buttonStyle;button.FontSize=13;button.Background=new SolidColorBrush(Color.FromRgb(38,57,66));}open.Background=new SolidColorBrush(Color.FromRgb(225,187,128));open.Foreground=new SolidColorBrush(Color.FromRgb(24,38,45));open.FontWeight=FontWeights.SemiBold;cancelAuth.Background=Brushes.Transparent;
  Window dialog=new Window{Title="长夜之后 · 微软官方授权",Icon=Icon,Owner=this,Width=520,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=new SolidColorBrush(Color.FromRgb(16,29,38)),FontFamily=FontFamily,Content=panel};
  StartupSurface.Attach(dialog);authDialog=dialog;
  // A callback may act only while the window is open, this dialog is still the current one and
  // visible, its epoch is still current, and the token is not cancelled.
  Func<bool> active=delegate{return !closed&&epoch==loginUiEpoch&&!token.IsCancellationRequested&&ReferenceEquals(authDialog,dialog)&&dialog.IsVisible;};
  copy.Click+=delegate{if(active()&&publicCode!=null)actionStatus.Text=deviceActions.TryCopy(publicCode)?"授权码已复制。":"剪贴板暂不可用，请手动输入上方授权码。";};open.Click+=delegate{if(active()&&verification!=null)actionStatus.Text=deviceActions.TryOpen(verification)?"已打开微软授权页面。":"浏览器未能打开，请自行访问上方微软官方地址。";};
  // done completes when the dialog closes. inFlight always holds the latest attempt, so the
  // finally block below waits for it to finish.
  TaskCompletionSource<bool> done=new TaskCompletionSource<bool>();
  Task inFlight=Task.FromResult(true);
  // attemptActive stops retry from overlapping a running attempt. thisAttempt lets stale prompt
  // and status callbacks from an earlier attempt be ignored.
  Func<Task> perform=async delegate{if(attemptActive||!active())return;attemptActive=true;int thisAttempt=++attemptNumber;retry.IsEnabled=false;copy.IsEnabled=false;open.IsEnabled=false;verification=null;publicCode=null;showingDeviceCode=false;code.Text="正在获取授权码…";actionStatus.Text="";
  // The prompt callback runs through Dispatcher.Invoke. It shows the code and the verification
  // URI, then tries to copy the code and open the page. On success the signed-in identity is saved
  // and the dialog closes, which completes done.
  try{await auth.SignInAsync(rememberLogin,delegate(DeviceCodePrompt prompt){Dispatcher.Invoke((Action)delegate{if(!active()||attemptNumber!=thisAttempt)return;showingDeviceCode=true;verification=prompt.VerificationUri;publicCode=prompt.UserCode;code.Text=publicCode+"\n"+verification.AbsoluteUri;copy.IsEnabled=true;open.IsEnabled=true;bool copied=deviceActions.TryCopy(publicCode);bool opened=deviceActions.TryOpen(verification);actionStatus.Text=(copied?"授权码已复制。":"复制失败，请手动输入授权码。")+(opened?"已打开微软页面，请完成授权。":"浏览器未能打开，可使用下方按钮重试。");});},token,delegate(AuthStatus state){Dispatcher.BeginInvoke((Action)delegate{if(active()&&attemptNumber==thisAttempt){phase.Text=state.Message;Append(state.Message);}});});token.ThrowIfCancellationRequested();if(active()){identities.Save(LaunchIdentity.Microsoft());Append("微软、Xbox 与 Minecraft 资格和档案验证完成。");dialog.Close();}}catch(OperationCanceledException){if(dialog.IsVisible)dialog.Close();}catch(MicrosoftAuthException error){RecordAuthFailure(error);if(active()){showingDeviceCode=false;verification=null;publicCode=null;copy.IsEnabled=false;open.IsEnabled=false;code.Text=error.Message;phase.Text="本次登录未完成";actionStatus.Text="可重新获取授权码，或取消后稍后再试。";}}
  catch{if(active()){showingDeviceCode=false;verification=null;publicCode=null;copy.IsEnabled=false;open.IsEnabled=false;code.Text="官方授权未完成，请重试。";phase.Text="本次登录未完成";}}finally{attemptActive=false;if(active())retry.IsEnabled=true;}};
  // Every way of closing cancels loginCts, so a pending SignInAsync stops when the user dismisses
  // the dialog.
  retry.Click+=delegate{if(!attemptActive&&active())inFlight=perform();};cancelAuth.Click+=delegate{loginCts.Cancel();dialog.Close();};dialog.Closing+=delegate{loginCts.Cancel();};dialog.Closed+=delegate{loginCts.Cancel();done.TrySetResult(true);};
  // The order matters: after the dialog closes, the last attempt is still awaited before the busy
  // state is cleared.
  try{dialog.Show();inFlight=perform();await done.Task;await inFlight;}
  finally{if(epoch==loginUiEpoch)loginUiEpoch++;showingDeviceCode=false;publicCode=null;verification=null;if(ReferenceEquals(authDialog,dialog))authDialog=null;if(ReferenceEquals(cancel,loginCts))cancel=null;loginCts.Dispose();SetBusy(false);UpdateIdentityHint();}
 }
 /// <summary>
 /// Reads only the installed bundled client's version, with no remote check, and leaves the
 /// progress bar at zero.
 /// </summary>
 async Task VerifyBundledFlow(){SetBusy(true);cancel=new CancellationTokenSource();title.Text="正在读取客户端信息";detail.Text="正在读取本地已安装的版本号。";statusBadge.Text="读取信息";try{Manifest installed=await Task.Run(()=>engine.InspectBundledClient(cancel.Token));RefreshVersion();if(installed!=null)current.Text=installed.version;title.Text="客户端已安装";detail.Text="点击启动后会核对官网要求的版本号。";statusBadge.Text="等待启动";phase.Text="等待版本检查";progress.IsIndeterminate=false;progress.Maximum=100;progress.Value=0;actionHint.Text=PclMode?"正版登录与实际游戏启动由随包 PCL 完成":"离线昵称 · 独立启动内置 Java";}catch(Exception e){Fail(e);}finally{SetBusy(false);}}
 /// <summary>
 /// Called from worker threads. Shared flags use Interlocked, the throttle uses a lock, and UI work
 /// is posted to the dispatcher.
 /// </summary>
 void Report(UpdateProgress p){
  if(p.Phase=="pcl-settings-preserved")Interlocked.Exchange(ref pclSettingsPreserved,1);
  // Once one of these phases is reported the update is treated as committed, and cancelling is no
  // longer offered.
  if(p.Phase=="ready"||p.Phase=="cleanup"||p.Phase=="cleanup-warning")Interlocked.Exchange(ref commitSeen,1);
  // The test cancel fires only once, on the first partial download report.
  if(engine.IsTestMode&&testCancel&&p.Phase=="download"&&p.Completed>0&&p.Completed<p.Total&&Interlocked.CompareExchange(ref cancelOnce,1,0)==0)Dispatcher.Invoke((Action)delegate{cancelButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));});
  // Drops same-phase progress reports that arrive within 100 ms (Stopwatch.Frequency/10 ticks) of
  // the last one. A report with Completed at 0 or equal to Total, or with a new phase, always gets
  // through.
  lock(progressGate){long now=Stopwatch.GetTimestamp();if(p.Phase==lastProgressPhase&&p.Completed!=p.Total&&p.Completed!=0&&now-lastProgressTick<Stopwatch.Frequency/10)return;lastProgressTick=now;lastProgressPhase=p.Phase;}
  Dispatcher.BeginInvoke((Action)delegate{
   if(closed)return;
   phase.Text=PhaseName(p.Phase);progressText.Text=p.Message??"";
   if(Interlocked.CompareExchange(ref commitSeen,0,0)==1)cancelButton.IsEnabled=false;
   // Byte sizes are added only when Total exceeds 1024, so small counts are shown without units.
   if(p.Total>0){progress.IsIndeterminate=false;progress.Maximum=p.Total;progress.Value=Math.Min(p.Completed,p.Total);if(p.Total>1024)progressText.Text+="  "+Size(p.Completed)+" / "+Size(p.Total);}
   Append(p.Message??p.Phase);
   // Clears progressCapturePath before capturing, so only the first partial download is captured.
   if(engine.IsTestMode&&progressCapturePath!=null&&p.Phase=="download"&&p.Completed>0&&p.Completed<p.Total){string target=progressCapturePath;progressCapturePath=null;Capture(target);}
  });
 }
 /// <summary>
 /// Maps progress phase keys to display names. Any unknown key falls to the generic default.
 /// </summary>
 static string PhaseName(string p){
  switch(p){
   case "check":return "检查必需版本";
   case "plan":return "核对更新清单";
   case "download":return "下载与校验";
   case "reuse":return "复用本地正确文件";
   case "cache":return "复用已校验文件";
   case "assemble":return "重组并核验文件";
   case "verify":return "完整性校验";
   case "bundle":return "基础包自检";
   case "cleanup":return "保留上一代备份";
   case "remove":return "移除过期受管文件";
   case "preserve":return "保留个人文件";
   case "ready":return "部署完成";
   case "native-plan":return "准备 Java / Forge";
   case "pcl-opened":return "已打开 PCL 正版入口";
   case "launched":return "游戏进程已启动";
   default:return "处理中";
  }
 }
 /// <summary>
 /// Uses binary units. Example: 1572864 is at least 1048576, so it reads "1.5 MB".
 /// </summary>
 static string Size(long n){if(n>=1073741824L)return (n/1073741824.0).ToString("0.00")+" GB";if(n>=1048576L)return (n/1048576.0).ToString("0.0")+" MB";if(n>=1024L)return (n/1024.0).ToString("0.0")+" KB";return n+" B";}
 /// <summary>
 /// Nothing is recorded in test mode. Only the diagnostic's SafeSummary is appended to the event
 /// log.
 /// </summary>
 void RecordAuthFailure(MicrosoftAuthException e){if(engine.IsTestMode)return;bool saved=AuthDiagnosticLog.TryRecord(root,e);Append("认证诊断："+(e.Diagnostic==null?"本机身份处理":e.Diagnostic.SafeSummary)+(saved?"；已保存到日志。":"；诊断文件未能写入。"));}
 /// <summary>
 /// When the log passes 160 lines it is cleared entirely rather than trimmed.
 /// </summary>
 void Append(string s){if(eventLog.LineCount>160)eventLog.Text="";eventLog.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+s+Environment.NewLine);eventLog.ScrollToEnd();}
 /// <summary>
 /// Keeps the manifest in last, which UpdateFlow later installs.
 /// </summary>
 void ShowManifest(Manifest m){last=m;required.Text=m.version;announcement.Text=string.IsNullOrWhiteSpace(m.announcement)?"管理员尚未发布公告。":m.announcement;}
 /// <summary>
 /// Moves the check state to Current or Required from a finished check, and sets the labels and
 /// progress bar to match.
 /// </summary>
 void Ready(bool ok){
  RefreshVersion();needsUpdate=!ok;updateCheckState=ok?UpdateCheckState.Current:UpdateCheckState.Required;
  updateNow.ToolTip=ok?"当前已是必需版本，无需更新。":"有必需更新；校验完成后才允许启动。";
  progress.IsIndeterminate=false;progress.Maximum=100;progress.Value=ok?100:0;
  progressText.Text=ok?"本地版本与官网一致。":"更新完成后才能启动；个人文件会保留。";
  title.Text=ok?"客户端已就绪":"需要更新客户端";
  detail.Text=ok?(PclMode?"版本一致。点击继续，在 PCL 中登录并开始游戏。":"版本一致。点击开始游戏即可使用内置 Java 启动。"):(PclMode?"点击更新并继续到 PCL，将自动完成必需更新和校验后打开正版入口。也可先点击立即更新。":"当前客户端与必需版本不一致，请先点击立即更新。");
  statusBadge.Text=ok?"校验通过":"必须更新";RefreshPrimaryLabel();phase.Text=ok?"校验完成":"等待更新";
  actionHint.Text=engine.IsTestMode?"隔离验证只启动固定标记程序":PclMode?"正版模式依赖随包 PCL · 账号与启动在其中完成":"离线昵称 · 独立 Java / Forge";
 }
 /// <summary>
 /// Fetches the manifest, then compares the local client against it with the same token. Either
 /// step failing goes to Fail.
 /// </summary>
 async Task CheckFlow(){if(busy||GameRunning())return;BeginRemoteCheck();SetBusy(true);cancel=new CancellationTokenSource();title.Text="正在检查更新";detail.Text="正在核对本地版本与官网发布版本。";statusBadge.Text="检查中";try{ Manifest m=await Task.Run(() =>engine.Check(cancel.Token,Report));ShowManifest(m);bool ok=await Task.Run(() => engine.IsCurrent(m,cancel.Token,Report));Ready(ok);}catch(Exception e){Fail(e);}finally{SetBusy(false);}}
 /// <summary>
 /// Runs only after a check has found a required update. Once Update returns, the commit is marked
 /// and cancelling is disabled before Ready(true).
 /// </summary>
 async Task UpdateFlow(){if(busy||GameRunning()||updateCheckState!=UpdateCheckState.Required||last==null)return;updateOperations++;BeginRemoteCheck();SetBusy(true);cancel=new CancellationTokenSource();title.Text="正在更新客户端";detail.Text="只下载变化文件，校验成功后切换；当前版本和个人文件会保留。";statusBadge.Text="更新中";try{Manifest m=last;await Task.Run(()=>engine.Update(m,cancel.Token,Report));ShowManifest(m);Interlocked.Exchange(ref commitSeen,1);cancelButton.IsEnabled=false;Ready(true);}catch(Exception e){Fail(e);}finally{SetBusy(false);}}
 /// <summary>
 /// Native launch path. The engine decides currency, and calls back into this method to build the
 /// process start info.
 /// </summary>
 async Task StartFlow(){if(busy||GameRunning())return;if(PclMode){ await StartPclFlow(); return; }MicrosoftAuthException launchAuthError=null;bool updateRequired=false;BeginRemoteCheck();SetBusy(true);cancel=new CancellationTokenSource();title.Text="正在准备游戏";detail.Text="版本一致就会使用内置 Java 启动游戏。";statusBadge.Text="启动检查";try{
  // A nickname that fails validation ends the flow with a prompt and no call to Fail; the finally
  // block still clears busy.
  LaunchIdentity selected;try{selected=ChosenIdentity();}catch(InvalidOperationException error){title.Text="请检查游戏昵称";detail.Text=error.Message;identityHint.Text=error.Message;statusBadge.Text="需修正昵称";phase.Text="等待修改昵称";return;}
  int heapMiB=ResolveLaunchMemory();
  string session=null;
  string sessionsRoot=Path.Combine(root,"data","launch-sessions");
  // Runs on the engine's worker thread, so the blocking GetResult on the login service does not
  // block the UI. An auth exception is kept in launchAuthError so Fail shows it rather than a
  // wrapping exception.
  Func<string,CancellationToken,bool,ProcessStartInfo> fixture=delegate(string client,CancellationToken t,bool currentSignedVersion){t.ThrowIfCancellationRequested();GameIdentity identity;try{if(selected.mode=="offline")identity=GameIdentity.CreateOffline(selected.nickname);else{if(engine.IsTestMode)throw new MicrosoftAuthException("AUTH_TEST_MODE_BLOCKED","隔离验证不连接微软认证服务，请使用离线昵称。");VerifiedMinecraftAccount account=auth.GetForLaunchAsync(t,AuthStatusChanged).GetAwaiter().GetResult();identity=new GameIdentity{IsOnline=true,Name=account.Name,Uuid=account.Uuid,AccessToken=account.AccessToken,UserType=account.UserType,Xuid=account.Xuid,ClientId=account.ClientId};}}catch(MicrosoftAuthException e){launchAuthError=e;throw;}
   if(engine.IsTestMode) return FixturePlan(client,identity);
   // The session directory is stored so it can be cleaned up when the game process exits.
   NativeLaunchPlan nativePlan=NativeLaunch.BuildPlan(client,engine.Config.minecraftProfile,identity,sessionsRoot,new NativeLaunchOptions{MaxMemoryMiB=heapMiB},t,Report,currentSignedVersion);
   session=nativePlan.SessionDirectory;
   return nativePlan.StartInfo;
  };
  // The engine reports the manifest and whether it is current. When it is not, updateRequired
  // suppresses the generic failure message.
  Process p=await Task.Run(()=>engine.LaunchJavaPrepared(cancel.Token,Report,fixture,delegate(Manifest m,bool ok){Dispatcher.Invoke((Action)delegate{ShowManifest(m);if(!ok){updateRequired=true;Ready(false);Append("启动已阻止：请先完成必需更新。");}});}));game=p;
  // In test mode the marker program is expected to exit within 5 seconds. If it does, game is
  // cleared so controls unlock.
  if(engine.IsTestMode){ bool exited=await Task.Run(()=>p.WaitForExit(5000)); if(exited)game=null; }
  else{ EventHandler onExit=null; onExit=delegate{try{if(session!=null)NativeLaunch.TryCleanupSession(sessionsRoot,session);}catch{}Dispatcher.BeginInvoke((Action)delegate{if(closed||!ReferenceEquals(game,p)||busy)return;game=null;SetBusy(false);title.Text="游戏已退出";detail.Text="可以重新检查更新后启动。";statusBadge.Text="待启动";});};p.Exited+=onExit;p.EnableRaisingEvents=true; }
  // Saving the identity happens after launch, so a save failure never stops a game that has
  // already started.
  bool savedIdentity=false;try{identities.Save(selected);savedIdentity=true;}catch{Append("游戏进程已启动，但本机昵称偏好未能保存；下次请重新选择。");}
  Ready(true);if(savedIdentity)LoadIdentity();else UpdateIdentityHint();title.Text=engine.IsTestMode?"启动门禁测试通过":"游戏进程已启动";detail.Text=engine.IsTestMode?"已将所选离线昵称和标准 UUID 传入隔离标记程序；未启动 Minecraft。":"已直接运行随包 Java / Forge。服务器登录和绑定仍遵循原规则。";phase.Text="独立启动";
 }catch(Exception e){
  // When the launch was blocked for a required update, the Ready(false) screen is kept instead of
  // the failure screen.
  if(!updateRequired || !(e is LauncherException)) Fail(launchAuthError!=null && !(e is OperationCanceledException) ? launchAuthError : e);
 }finally{ SetBusy(false); if(!engine.IsTestMode && game!=null && !GameRunning()){ game=null; title.Text="游戏已退出"; detail.Text="游戏进程已经退出，可以检查更新后重试。"; statusBadge.Text="待启动"; } }
 }
 /// <summary>
 /// Signed-in path: the engine checks the version, updates if needed, and then starts the pcl
 /// process with the resolved heap.
 /// </summary>
 async Task StartPclFlow(){if(busy||GameRunning())return;if(!PclMode)throw new InvalidOperationException("请先选择正版登录方式。");Interlocked.Exchange(ref pclSettingsPreserved,0);BeginRemoteCheck();SetBusy(true);cancel=new CancellationTokenSource();title.Text="正在核对客户端版本";detail.Text="版本一致就会打开 PCL。有新版时会先下载并校验更新。";statusBadge.Text="启动检查";try{
  if (closeRequested) return;
  int heap=ResolveLaunchMemory();
  // Both callbacks run on the UI thread. Throwing OperationCanceledException there propagates back
  // to the engine and aborts the run if a close is pending. The first callback re-allows
  // cancellation before an update begins; the second reports a needed update and counts it.
  Process process=await Task.Run(()=>engine.PrepareAndLaunchPcl(cancel.Token,Report,delegate(string client,CancellationToken t){Dispatcher.Invoke((Action)delegate{if(closeRequested||closed)throw new OperationCanceledException();Interlocked.Exchange(ref commitSeen,0);cancelButton.IsEnabled=true;});t.ThrowIfCancellationRequested();},delegate(Manifest m,bool isCurrent){Dispatcher.Invoke((Action)delegate{ShowManifest(m);if(closeRequested||closed)throw new OperationCanceledException();if(!isCurrent){Ready(false);updateOperations++;title.Text="正在更新后继续到 PCL";detail.Text="发现必需更新；保留个人设置，完成后自动打开正版入口。";statusBadge.Text="更新中";Append("发现必需更新，完成后自动继续到 PCL。");}});},heap));pcl=process;process.Exited+=delegate{Dispatcher.BeginInvoke((Action)delegate{if(!closed&&!busy)PclClosed(process);});};process.EnableRaisingEvents=true;try{identities.Save(LaunchIdentity.Microsoft());}catch{Append("已打开 PCL，但本机登录方式未能保存。");}Ready(true);title.Text="已打开 PCL 正版入口";detail.Text=(pclSettingsPreserved==1?"已保留原有 PCL 界面设置。":"")+"请在 PCL 中选择微软正版账号和配套游戏版本，再点击开始游戏。账号验证与实际启动由 PCL 完成。";statusBadge.Text="等待 PCL 操作";phase.Text="PCL 已打开";actionHint.Text="PCL 打开期间暂停本终端更新；关闭后可重新检查";Append("只确认 PCL 窗口已打开；尚未确认正版登录或 Minecraft 运行。");}catch(Exception e){Fail(e);}finally{SetBusy(false);if(pcl!=null&&!PclRunning())PclClosed(pcl);}}
 /// <summary>
 /// Ignores exit events from an older pcl process and events that arrive while busy. A pending
 /// running-client message is left on screen.
 /// </summary>
 void PclClosed(Process expected){if(closed||busy||!ReferenceEquals(pcl,expected)||PclRunning())return;pcl=null;SetBusy(false);if(!string.IsNullOrEmpty(clientRunningReason))return;title.Text="PCL 已关闭";detail.Text="关闭 PCL 不会退出游戏；如需重新打开 PCL，请先在游戏内正常退出。";statusBadge.Text="待检查";phase.Text="PCL 已关闭";actionHint.Text="正常退出游戏后，可再次继续到 PCL";}
 /// <summary>
 /// Test-only launch. It writes the chosen offline identity beside the client and starts the
 /// configured marker executable with that identity as arguments.
 /// </summary>
 ProcessStartInfo FixturePlan(string client,GameIdentity identity){if(!engine.IsTestMode||identity.IsOnline)throw new InvalidOperationException("只允许离线隔离标记。");string exe=Path.GetFullPath(Path.Combine(client,engine.Config.launchRelativePath.Replace('/',Path.DirectorySeparatorChar)));string parent=Path.GetDirectoryName(exe);Directory.CreateDirectory(parent);File.WriteAllText(Path.Combine(client,"launcher-identity.json"),new JavaScriptSerializer().Serialize(new{mode="offline",nickname=identity.Name,uuid=identity.Uuid,userType=identity.UserType}),new System.Text.UTF8Encoding(false));return new ProcessStartInfo(exe,"--username "+identity.Name+" --uuid "+identity.Uuid+" --userType "+identity.UserType){UseShellExecute=false,WorkingDirectory=client,CreateNoWindow=true};}
 /// <summary>
 /// Asks for confirmation first. Afterwards the cached manifest is dropped, so updateNow stays
 /// disabled until a new check.
 /// </summary>
 async Task RollbackFlow(){if(busy||GameRunning())return;if(MessageBox.Show("仅检查并恢复被中断的更新，保留账号、存档与个人设置。已完成的更新不会降级，已有历史目录也不会被删除。","恢复未完成更新",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;SetBusy(true);cancel=new CancellationTokenSource();try{await Task.Run(()=>engine.Rollback(cancel.Token,Report));last=null;needsUpdate=false;updateCheckState=UpdateCheckState.Unknown;RefreshVersion();title.Text="恢复检查完成";detail.Text="未完成事务已处理；若没有待恢复更新，客户端文件保持原样。开始前仍会核验当前必需版本。";statusBadge.Text="等待检查";}catch(Exception e){Fail(e);}finally{SetBusy(false);}}
 /// <summary>
 /// Handles only the two client-running reasons. It resets the check state and shows a wait message
 /// instead of a failure; every other error returns false.
 /// </summary>
 bool ShowClientRunning(Exception error){LauncherException launcher=error as LauncherException;if(launcher==null||(launcher.Reason!="client-java-running"&&launcher.Reason!="client-pcl-running"))return false;bool java=launcher.Reason=="client-java-running";clientRunningReason=launcher.Reason;updateCheckState=UpdateCheckState.Unknown;needsUpdate=false;updateNow.IsEnabled=false;updateNow.ToolTip="请先正常退出正在运行的程序，再检查更新。";progress.IsIndeterminate=false;progress.Value=0;RefreshVersion();title.Text=java?"游戏仍在运行":"PCL 已在运行";detail.Text=java?(PclMode?"关闭 PCL 不会退出游戏，请先在游戏内正常退出，再打开 PCL。":"当前游戏尚未退出，请在游戏内正常退出后，再启动游戏。"):"请使用已打开的 PCL；如需重新打开，请先正常关闭 PCL，并确认游戏也已退出。";phase.Text=java?"等待游戏退出":"等待 PCL 关闭";statusBadge.Text="运行中";progressText.Text="正常退出后可重试，启动前仍会检查必需版本。";RefreshPrimaryLabel();actionHint.Text=java?(PclMode?"退出游戏后，可再次点击继续到 PCL":"退出游戏后，可再次点击开始游戏"):"关闭已打开的 PCL 后可重试";Append(launcher.Reason+"："+detail.Text);return true;}
 /// <summary>
 /// Marks the check Failed, so updates need a new check. The detail shows the exception message
 /// only for auth, launcher and InvalidOperationException errors.
 /// </summary>
 void Fail(Exception e){if(ShowClientRunning(e))return;clientRunningReason=null;var authError=e as MicrosoftAuthException;if(authError!=null)RecordAuthFailure(authError);updateCheckState=UpdateCheckState.Failed;needsUpdate=false;updateNow.ToolTip="检查或操作未完成，请先点击检查更新重试。";progress.IsIndeterminate=false;progress.Value=0;RefreshVersion();bool cancelled=e is OperationCanceledException;title.Text=cancelled?"操作已取消":"暂时无法继续";detail.Text=cancelled?"操作已安全取消，可重新检查后重试。":authError!=null?e.Message:e is LauncherException?e.Message:e is InvalidOperationException?e.Message:"操作未完成，请检查客户端文件与目录权限后重试。";phase.Text=cancelled?"已取消":"检查未完成";statusBadge.Text=cancelled?"未启动":"启动锁定";progressText.Text="请查看上方的具体原因，处理后点击重试。";primary.Content="重试检查  →";actionHint.Text="修复后重新检查即可重试";Append(e.GetType().Name+"："+detail.Text);}
 /// <summary>
 /// Does nothing for an empty or missing path; a failure to start explorer is only logged.
 /// </summary>
 void OpenDirectory(string p){try{if(string.IsNullOrWhiteSpace(p)||!Directory.Exists(p))return;Process.Start(new ProcessStartInfo("explorer.exe","\""+p+"\""){UseShellExecute=true});}catch{Append("无法打开此目录。");}}
 /// <summary>
 /// Skipped while a device code is on screen. It renders the window at 96 DPI into a PNG, then
 /// writes a .txt beside it with the visible state and the diagnostic counters.
 /// </summary>
 void Capture(string path){ if(showingDeviceCode)return;UpdateLayout();Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render((Visual)this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);File.WriteAllText(path+".txt","Captured actual native-controller WPF at "+DateTime.UtcNow.ToString("o")+"\r\nTitle: "+title.Text+"\r\nCurrent: "+current.Text+"\r\nRequired: "+required.Text+"\r\nState: "+statusBadge.Text+"\r\nTestMode: "+engine.IsTestMode+"\r\nIdentityMode: "+(identityMode.SelectedIndex==0?"offline":"microsoft")+"\r\nNickname: "+nicknameBox.Text+"\r\nNicknameInputEnabled: "+nicknameBox.IsEnabled+"\r\nIdentityHint: "+identityHint.Text+"\r\nMicrosoftApplicationConfigured: "+auth.IsConfigured+"\r\nUpdateOperationsThisSession: "+updateOperations+"\r\nRepeatClickDiagnostic: "+testRepeat+"\r\nCancelButtonDiagnostic: "+(cancelOnce==1)+"\r\n",new System.Text.UTF8Encoding(false));}
}
}

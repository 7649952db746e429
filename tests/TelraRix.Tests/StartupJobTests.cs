/*
 * Checks the launcher as shipped beside the test assembly. The engine is built from the output
 * folder, where launcher.json and the assets are expected. The first test expects native Java
 * mode, no test mode, no manifest URL and no installed client. The second loads the XAML view
 * embedded as a resource. It checks that each name the window looks up is declared on an element
 * of the expected type, and it checks a few item and style details.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace TelraRix.Tests
{
    public class StartupJobTests
    {
        /// <summary>
        /// Folder of the assembly that contains LauncherEngine, which is the build output where the
        /// shipped files sit.
        /// </summary>
        static readonly string Output = Path.GetDirectoryName(typeof(LauncherEngine).Assembly.Location);

        [Fact]
        public void ShippedLauncherJsonStartsTheEngineWithNoClientInstalled()
        {
            // A null manifest path leaves the engine to rely on the launcher.json found in Output.
            var engine = new LauncherEngine(Output, null);

            Assert.True(engine.IsNativeJava);
            Assert.False(engine.IsTestMode);
            Assert.True(string.IsNullOrWhiteSpace(engine.Config.manifestUrl));
            Assert.False(PclLaunchProvider.IsSelected(engine.Config));
            Assert.Equal("未安装", engine.ActiveVersion);
            Assert.Null(engine.InspectBundledClient(CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(Output, "assets", "server-logo.png")));
        }

        [Fact]
        public void EmbeddedViewDeclaresEveryElementTheWindowLooksUp()
        {
            XDocument view;
            // Loads the view from the embedded resource stream rather than from a file on disk.
            using (Stream stream = typeof(LauncherEngine).Assembly.GetManifestResourceStream("TelraRix.Modern.xaml")) view = XDocument.Load(stream);
            Assert.Equal("Grid", view.Root.Name.LocalName);
            // Each entry has the form "ElementType:Name1,Name2,…". It is split at ':' and then at
            // ',' below.
            var expected = new[] {
                "Grid:TitleBar,Scene,HeroPanel", "Image:ServerLogo", "Border:AnnouncementPanel,SettingsPanel",
                "Button:Primary,Recheck,UpdateNow,CancelAction,Rollback,OpenFolder,OpenLog,RememberNickname,SignOut,MinimizeWindow,CloseWindow,HomeNav,AnnouncementNav,SettingsNav",
                "CheckBox:RememberMicrosoft", "ComboBox:IdentityMode,NicknameBox,MemoryChoice", "ProgressBar:Progress", "TextBox:EventLog",
                "TextBlock:StateTitle,StateDetail,Phase,CurrentVersion,RequiredVersion,Announcement,Notice,ProgressText,Mode,StatusBadge,ActionHint,IdentityHint,NicknameLabel,MemoryHardware,MemoryHint,MemorySaveStatus" };
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Maps each x:Name to the element's local name. ToDictionary throws on a repeated
            // name, so duplicate names also fail the test.
            var named = view.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
            foreach (string group in expected)
            {
                string type = group.Split(':')[0];
                foreach (string name in group.Split(':')[1].Split(','))
                    Assert.True(named.ContainsKey(name) && named[name] == type, name + " should be a " + type);
            }
            // Reads the Content of IdentityMode's child items in document order.
            var identityItems = view.Descendants().Single(e => (string)e.Attribute(x + "Name") == "IdentityMode").Elements().Select(e => (string)e.Attribute("Content")).ToArray();
            Assert.Equal(new[] { "离线昵称", "微软正版" }, identityItems);
            Assert.Equal("True", (string)view.Descendants().Single(e => (string)e.Attribute(x + "Name") == "NicknameBox").Attribute("IsEditable"));
            // Requires an implicit Button style, meaning one with TargetType Button and no x:Key.
            Assert.Contains(view.Root.Descendants().Where(e => e.Name.LocalName == "Style"), s => (string)s.Attribute("TargetType") == "Button" && s.Attribute(x + "Key") == null);
        }
    }
}

/*
 * Tests ForestServerApp by loading it through ModuleMain with a config file, the way the host
 * does, then driving it and checking its state, the captured log and its console entries. xUnit
 * makes a new instance of the class for each test, so each test gets its own temporary folder, log
 * and FeatureManager. The module takes its Steamcmdhelper from that same FeatureManager, so a test
 * can ask for the helper to inspect it or change it. The server runs as a separate process whose
 * output arrives on other threads, so the tests poll with WaitFor rather than checking right after
 * a call. Dispose kills whatever server a test left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ModuleShared;
using steamcmdplugin;
using Xunit;

namespace TheForestModule.Tests
{
    public class ForestServerAppTests : IDisposable
    {
        /// <summary>
        /// SteamCMDPath is set to this folder, so the server is installed under it, in
        /// folder/556450.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("forest").FullName;
        /// <summary>
        /// ConsoleLogger locks this writer on each write, and Log takes the same lock, so reading
        /// it while server threads log is consistent.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        private readonly FeatureManager features = new FeatureManager();
        private ForestServerApp app;

        // Starts the module as AMP does, with the config's lines after the server folder.
        private ModuleMain Load(params string[] settings)
        {
            string config = Path.Combine(folder, "forest.cfg");
            // SteamCMDPath is written first, and the serializer applies lines in order, so a test
            // that sets it again overrides it.
            File.WriteAllLines(config, settings.Prepend($"Config.SteamCMDPath={folder}"));
            ModuleMain module = new ModuleMain(new ConsoleLogger(log), new FileConfigSerializer(config), SupportedOS.Linux, null, features);
            module.Init(out IApplicationWrapper application, out _);
            module.PostInit();
            // The cast throws if Init returned any other wrapper type.
            app = (ForestServerApp)application;
            return module;
        }

        private string Log
        {
            get { lock (log) return log.ToString(); }
        }

        private string ConsoleText => string.Join("\n", app.GetConsoleEntries().Select(e => $"{e.Source}: {e.Contents}"));

        /// <summary>
        /// Each server start logs one "Process id: N" entry, and the 12 characters of that prefix
        /// are cut off before parsing N.
        /// </summary>
        private int[] ServerPids() => app.GetConsoleEntries().Where(e => e.Contents.StartsWith("Process id: ")).Select(e => int.Parse(e.Contents.Substring(12))).ToArray();

        private static void WaitFor(Func<bool> condition)
        {
            // Tries up to 100 times, 100 ms apart, which is about 10 seconds; the final assert
            // checks once more, so a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // app is still null if Load threw before assigning it.
            app?.Kill();
        }

        [Fact]
        public void LoadReadsSettingsAndJoinsSteamCMD()
        {
            // Values are parsed from text, and the enum name is matched without regard to case.
            ModuleMain module = Load("Config.ServerName=My Forest", "Gameplay.GameDifficulty=Hard");
            ForestServerConfig settings = (ForestServerConfig)module.SettingStores.Single();
            Assert.Equal("My Forest", settings.Config.ServerName);
            Assert.Equal(ForestServerConfig.Difficulty.Hard, settings.Gameplay.GameDifficulty);
            Steamcmdhelper steamcmd = features.RequestFeature<Steamcmdhelper>();
            // The module sets this app id on the shared helper, and the same number names the
            // install folder in the Oxide test.
            Assert.Equal(556450, steamcmd.CurrentApp.ID);
            Assert.Equal(folder, steamcmd.WorkingDirectory);
        }

        [Fact]
        public void StartInstallsAndRunsTheServerWithItsSettings()
        {
            Load("Config.ServerName=My Forest", "Gameplay.VeganMode=True");
            Assert.Equal(ActionResult.Success, app.Start());
            Assert.Equal(ApplicationState.Running, app.State);
            // The installed server prints its arguments, each in brackets, and that output reaches
            // the logger as Console lines, after Start has already returned.
            WaitFor(() => Log.Contains("[Console] Arguments: [-showlogs] [-batchmode] [-configfilepath] [Server.cfg] [-savefolderpath]"));
            Assert.Contains("SteamCMD: Installed", ConsoleText);
            // These arguments appear without being set in the config.
            Assert.Contains("[-enableVAC] [-inittype] [New]", ConsoleText);
            Assert.Contains("[-servername] [My Forest]", ConsoleText);
            // VeganMode=True adds a bare switch, and the difficulty that follows keeps its
            // default, Normal.
            Assert.Contains("[-veganmode] [-difficulty] [Normal]", ConsoleText);
            // Empty settings and switches that are off stay off the command line.
            Assert.DoesNotContain("[-serverpassword]", ConsoleText);
            Assert.DoesNotContain("-vegetarianmode", ConsoleText);
        }

        [Fact]
        public void StartFailsWhenTheInstallThrows()
        {
            // A plain file named "file" means folder/file/server can't be created as a directory,
            // so the install throws during Start.
            File.WriteAllText(Path.Combine(folder, "file"), "");
            Load($"Config.SteamCMDPath={Path.Combine(folder, "file", "server")}");
            Assert.Equal(ActionResult.Failure, app.Start());
            Assert.Equal(ApplicationState.Failed, app.State);
            // No server was ever set up: there is nothing to stop.
            app.Stop();
        }

        [Fact]
        public void StopAndKillStopTheServerNormally()
        {
            Load();
            int normalStops = 0;
            // Kill is expected to raise NormalStop as Stop does, so the count reaches 2.
            app.NormalStop += (s, e) => normalStops++;
            app.Start();
            app.Stop();
            WaitFor(() => normalStops == 1 && app.State == ApplicationState.Stopped);
            app.Start();
            app.Kill();
            WaitFor(() => normalStops == 2 && app.State == ApplicationState.Stopped);
            Assert.Contains("[Info] The server stopped successfully", Log);
        }

        [Fact]
        public void RestartStartsTheServerAgain()
        {
            Load();
            app.Start();
            // Waits until the first process has reported its id, so Restart acts on a running
            // server.
            WaitFor(() => ServerPids().Length == 1);
            app.Restart();
            WaitFor(() => ServerPids().Length == 2 && app.State == ApplicationState.Running);
            // Two different ids show that Restart launched a new process.
            Assert.NotEqual(ServerPids()[0], ServerPids()[1]);
        }

        [Fact]
        public void AServerThatDiesByItselfIsReported()
        {
            Load();
            bool unexpected = false;
            app.UnexpectedStop += (s, e) => unexpected = true;
            app.Start();
            WaitFor(() => ServerPids().Length == 1);
            // The process is killed from outside the app, so the app did not ask it to stop.
            Process.GetProcessById(ServerPids()[0]).Kill();
            WaitFor(() => unexpected && app.State == ApplicationState.Stopped);
            // 137 is 128 + 9, the Unix exit status of a process ended by SIGKILL, which
            // Process.Kill sends on Linux.
            Assert.Contains("[Warning] The application stopped unexpectedly. Exit code 137", Log);
        }

        [Fact]
        public void UpdateReinstallsTheServerAndStopsItFirstWhenRunning()
        {
            Load();
            // An update while stopped installs the server and leaves the state Stopped.
            app.Update();
            Assert.Equal(ApplicationState.Stopped, app.State);
            Assert.True(app.IsGameServerInstalled());
            app.Start();
            // An update while running stops the server first, so the test waits for Stopped.
            app.Update();
            WaitFor(() => app.State == ApplicationState.Stopped);
            Assert.Equal(2, app.GetConsoleEntries().Count(e => e.Source == "SteamCMD"));
            // App id 1 has no depot, so the stub reports an install error and the app ends Failed.
            features.RequestFeature<Steamcmdhelper>().CurrentApp = new Steamcmdhelper.AppInfo { ID = 1 };
            app.Update();
            Assert.Equal(ApplicationState.Failed, app.State);
        }

        [Fact]
        public void WriteLineAnswersThatTheConsoleIsNotWritable()
        {
            Load();
            app.WriteLine("hello");
            // The reply is the only console entry, with source AMP and the rest of the text as its
            // contents.
            Assert.Equal("AMP: This application does not have a writable console.", ConsoleText);
        }

        [Fact]
        public void PlayersAreCappedBySettingAndClearedWhenTheServerStops()
        {
            Load("Config.ServerPlayers=4");
            Assert.Equal(4, app.MaxUsers);
            app.Start();
            // Users is an ordinary list, so the test adds a player directly and then expects
            // stopping the server to empty it.
            app.Users.Add(new SimpleUser());
            app.Stop();
            WaitFor(() => app.State == ApplicationState.Stopped && app.Users.Count == 0);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateUnpacksOxideOverTheServerOnlyWhenItIsOn(bool installOxide)
        {
            // A local zip holding one entry at a path inside the server folder, reached through a
            // file URI so that nothing is downloaded.
            string zip = Path.Combine(folder, "oxide-build.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("TheForestDedicatedServer_Data/Managed/Oxide.Core.dll");
            }
            Load($"Config.InstallOxide={installOxide}", $"Config.OxideURL={new Uri(zip)}");
            // The second update unpacks over what the first one left.
            app.Update();
            app.Update();
            // The unpacked file is present only when InstallOxide is on.
            Assert.Equal(installOxide, File.Exists(Path.Combine(folder, "556450", "TheForestDedicatedServer_Data/Managed/Oxide.Core.dll")));
            // In both cases the downloaded archive is not left in the install folder.
            Assert.False(File.Exists(Path.Combine(folder, "556450", "Oxide.zip")));
        }

        [Fact]
        public void SleepIsRefused()
        {
            Load();
            // Sleep is not supported and always throws.
            Assert.Throws<NotSupportedException>(() => app.Sleep());
        }
    }
}

/*
 * Wraps a dedicated game server process for the hosting panel. It installs or updates the server
 * files through the shared SteamCMD helper, builds a command line from the module's settings,
 * launches the process and tracks its lifecycle in State. Update starts an install, and when the
 * helper reports completion the progress handler sets State to Stopped and can download Oxide into
 * the working directory. Stop, Kill and Restart set State before killing the process, so the
 * Exited handler can tell a deliberate stop, a restart and a crash apart, raise the matching
 * event, clear the user list and start again when restarting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using ModuleShared;
using System.Linq;
using steamcmdplugin;
namespace TheForestModule
{
    /// <summary>
    /// Carries the UTC time at which the exit was handled; ApplicationProcess_Exited fills it with
    /// DateTime.UtcNow.
    /// </summary>
    public class ServerStoppedEventArgs : EventArgs
    {
        public DateTime Time { get; private set; }

        public ServerStoppedEventArgs(DateTime time)
        {
            Time = time;
        }
    }

    public class ForestServerApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        /// <summary>
        /// ServerFile joins the entry for module.os onto WorkingDir; an OS missing from this map
        /// makes the indexer throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<SupportedOS, string> ServerFileNames = new Dictionary<SupportedOS, string> { { SupportedOS.Windows, "TheForestDedicatedServer.exe" }, { SupportedOS.Linux, "TheForestDedicatedServer" } };
        private readonly ModuleMain module;
        /// <summary>
        /// Passed as a relative name to -configfilepath; the process is started with WorkingDir as
        /// its working directory.
        /// </summary>
        private readonly string ConfigFile = "Server.cfg";

        public List<SimpleUser> Users { get; private set; }
        /// <summary>
        /// Read live from the settings on each access, so a changed Max Players value shows up at
        /// once.
        /// </summary>
        public int MaxUsers => module.settings.Config.ServerPlayers;

        public string ApplicationName => "The Forest Dedicated Server";
        
        public string ModuleName => "TFDSAdmin";
        
        public override SupportedOS SupportedOperatingSystems => SupportedOS.Windows;

        /// <summary>
        /// Reads and writes the SteamCMDPath setting, so assigning it also moves WorkingDir and
        /// every path derived from it.
        /// </summary>
        public string BaseDirectory { get => module.settings.Config.SteamCMDPath; set => module.settings.Config.SteamCMDPath = value; }

        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;

        [ScheduleableEvent("The Forest Server stops unexpectedly")]
        public event EventHandler<ServerStoppedEventArgs> UnexpectedStop;
        [ScheduleableEvent("The Forest Server stops normally")]
        public event EventHandler<ServerStoppedEventArgs> NormalStop;

        public ForestServerApp(ModuleMain module) : base(null)
        {
            this.module = module;
            Users = new List<SimpleUser>();
        }

        internal void PostInit()
        {
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
            // Subscribes before assigning the app, so progress from any later update reaches the
            // handler; the id matches the one ModuleMain.PostInit sets.
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(556450);
        }

        /// <summary>
        /// Finished is checked first, so a report with both flags set counts as success; State is
        /// set to Stopped before the Oxide step, so an exception there leaves State at Stopped.
        /// </summary>
        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
                InstallOxide();
            }
            else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        #region Installers

        private void InstallOxide()
        {
            // Nothing is downloaded unless the InstallOxide setting is on.
            if (!module.settings.Config.InstallOxide) return;
            string zipFile = Path.Combine(WorkingDir, "Oxide.zip");
            using (WebClient client = new WebClient())
            {
                // The download is synchronous and blocks the thread raising the progress event
                // until the archive is saved inside WorkingDir.
                client.DownloadFile(module.settings.Config.OxideURL, zipFile);
            }
            // Extracts over the installed server files with overwrite enabled, then removes the
            // archive.
            ZipFile.ExtractToDirectory(zipFile, WorkingDir, true);
            File.Delete(zipFile);
            module.log.Info("Oxide was installed");
        }
        #endregion


        private Steamcmdhelper.AppInfo CurrentApp => module.steamcmd.CurrentApp;
        /// <summary>
        /// With SteamCMDPath "./TheForest/" and app id 556450 this gives "./TheForest/556450".
        /// </summary>
        private string WorkingDir => Path.Combine(module.settings.Config.SteamCMDPath, CurrentApp.ID.ToString());
        private string ServerFile => Path.Combine(WorkingDir, ServerFileNames[module.os]);

        private string SavesDir => Path.Combine(WorkingDir, "Saves");

        /// <summary>
        /// Counts as installed only if the executable exists; no other file is checked.
        /// </summary>
        public bool IsGameServerInstalled()
        {
            return File.Exists(ServerFile);
        }
        
        /// <summary>
        /// Does nothing when already Stopped; Killing tells ApplicationProcess_Exited that this
        /// exit was deliberate.
        /// </summary>
        public void Kill()
        {
            if (State != ApplicationState.Stopped)
            {
                State = ApplicationState.Killing;
                ApplicationProcess?.Kill();
            }
        }
        
        /// <summary>
        /// Sets Restarting whatever the current State, unlike Kill.
        /// </summary>
        public void Restart()
        {
            State = ApplicationState.Restarting;
            // This will cause the server to automatically restart after exit.
            ApplicationProcess?.Kill();
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a new process object on each start, so the handlers attach only to that
        /// instance; this must run before ApplicationProcess.Start.
        /// </summary>
        private void SetupProcess()
        {
            ApplicationProcess = new AMPProcess
            {
                Win32RequiresConsoleAssistant = true,
                Win32CAUnityCompatibility = true
            };
            List<string> launchArgs = new List<string>
            {
                "-showlogs", "-batchmode",
                $"-configfilepath \"{ConfigFile}\"",
                $"-savefolderpath \"{SavesDir}\"",
            };
            if (module.settings.Config.EnableVAC)
            {
                launchArgs.Add("-enableVAC");
            }
            // Creates the save folder before the server is pointed at it; an existing folder is
            // left as it is.
            Directory.CreateDirectory(SavesDir);
            // Appends every tagged setting with a non-blank value: a key starting with '-' is
            // written bare, any other as -key "value". For example, key servername with value Foo
            // gives -servername "Foo". Union also drops repeated strings.
            string launchArg = string.Join(" ", launchArgs.Union(module.settings.GetAllTaggedValues(true).Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.ToString())).Select(kvp => kvp.Key.StartsWith("-") ? kvp.Key : $"-{kvp.Key} \"{kvp.Value}\"")));
            ApplicationProcess.StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = false,
                RedirectStandardInput = false,
                RedirectStandardError = false,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = WorkingDir,
                FileName = ServerFile,
                Arguments = launchArg
            };
            ApplicationProcess.EnableRaisingEvents = false;
            ApplicationProcess.Exited += ApplicationProcess_Exited;
            ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
            // Both streams share one handler, so error lines are treated like normal output.
            ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
        }

        /// <summary>
        /// ProcessOutput sees each line first; only lines for which it returns false and that are
        /// not blank reach the console view and the module log.
        /// </summary>
        private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            if (!ProcessOutput(data) && !string.IsNullOrWhiteSpace(data))
            {
                AddConsoleEntry(new ConsoleEntry { Contents = data });
                module.log.ConsoleOutput(data);
            }
        }
        
        /// <summary>
        /// State is read before it is reset to Stopped: anything other than Killing or Restarting
        /// counts as a crash. After Restart, for example, the exit logs a normal stop, raises
        /// NormalStop, clears Users and then calls Start.
        /// </summary>
        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            Process proc = sender as Process;
            if (proc == null) return;
            bool crashed = State != ApplicationState.Killing && State != ApplicationState.Restarting;
            bool restarting = State == ApplicationState.Restarting;
            State = ApplicationState.Stopped;
            if (crashed)
            {
                module.log.Warning($"The application stopped unexpectedly. Exit code {proc.ExitCode}");
                UnexpectedStop.InvokeSafe(this, new ServerStoppedEventArgs(DateTime.UtcNow));
            }
            else
            {
                module.log.Info("The server stopped successfully");
                NormalStop.InvokeSafe(this, new ServerStoppedEventArgs(DateTime.UtcNow));
            }
            Users.Clear();
            if (restarting)
            {
                Start();
            }
        }

        #region Schedulable Tasks
        /// <summary>
        /// Installs on demand when the executable is missing, and any exception from Update fails
        /// the start. The file is checked again afterwards, and Start fails if it still does not
        /// exist.
        /// </summary>
        [ScheduleableTask("")]
        public ActionResult Start()
        {
            if (!IsGameServerInstalled())
            {
               
                try
                {
                    Update();
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.Failure;
                }                
            }
            State = ApplicationState.Starting;
            if (IsGameServerInstalled())
            {
                SetupProcess();
                ApplicationProcess.Start();
                // Running is set as soon as the process is launched, without waiting for any
                // server output.
                State = ApplicationState.Running;
                return ActionResult.Success;
            }
            else
            {
                State = ApplicationState.Failed;
                module.log.Warning("The Forest Server is not installed!");
                return ActionResult.Failure;
            }
        }

        [ScheduleableTask("")]
        public void Stop()
        {
            State = ApplicationState.Killing;
            ApplicationProcess?.Kill();
        }

        /// <summary>
        /// A server that is not Stopped is killed and waited for before SteamCMD runs; State stays
        /// Updating until the progress handler sets Stopped or Failed.
        /// </summary>
        [ScheduleableTask("")]
        public RunningTask Update()
        {
            if (State != ApplicationState.Stopped)
            {
                Stop();
                ApplicationProcess?.WaitForExit();
            }
            State = ApplicationState.Updating;
            return module.steamcmd.UpdateAndInstallApplication(ApplicationName, "", null);
        }

        #endregion

        public void WriteLine(string message)
        {
            ProcessOutput("AMP: This application does not have a writable console.");
        }
    }
}

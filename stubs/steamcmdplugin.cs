// Stand-in for AMP's steamcmdplugin and SteamCMD itself, which no registry serves and which can't reach Steam here.
// It installs an app by copying stubs/depot/<app id>/ (copied beside the build output) into <WorkingDirectory>/<app id>.
using System;
using System.IO;
using ModuleShared;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public class AppInfo
        {
            public int ID { get; set; }
        }

        public class ConsoleOutputEventArgs : EventArgs
        {
            public string Data { get; set; }
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; set; }
            public bool Error { get; set; }
        }

        public AppInfo CurrentApp { get; set; }
        public string WorkingDirectory { get; set; }

        public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        public AppInfo GetAppInfo(int id) => new AppInfo { ID = id };

        public RunningTask UpdateAndInstallApplication(string name, string branch, string branchPassword)
        {
            string depot = Path.Combine(AppContext.BaseDirectory, "depot", CurrentApp.ID.ToString());
            if (!Directory.Exists(depot))
            {
                Output($"No depot for app {CurrentApp.ID}: {name} can't be installed");
                UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Error = true });
                return RunningTask.Failure;
            }
            string target = Path.Combine(WorkingDirectory, CurrentApp.ID.ToString());
            foreach (string file in Directory.GetFiles(depot, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(depot, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
                Output($"Installed {copy}");
            }
            UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Finished = true });
            return RunningTask.Success;
        }

        private void Output(string data) => SteamCMDConsoleOutput?.Invoke(this, new ConsoleOutputEventArgs { Data = data });
    }
}

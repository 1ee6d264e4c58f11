/*
 * Entry point of the module. The constructor stores the host services and loads the saved
 * settings, Init creates the server wrapper, and PostInit gets the SteamCMD helper, points it at
 * the configured install path and routes its console output into the wrapper before calling the
 * wrapper's own PostInit. This order matters because ForestServerApp's paths and its update
 * handling use the helper, which exists only after PostInit.
 */
using ModuleShared;
using steamcmdplugin;
using System.Collections.Generic;

namespace TheForestModule
{    
    [AMPDependency(nameof(steamcmdplugin))]
    public class ModuleMain : AppModule
    {
        internal ILogger log;
        internal IRunningTasksManager taskmgr;
        internal ForestServerConfig settings;
        internal IConfigSerializer config;
        internal SupportedOS os;
        internal Steamcmdhelper steamcmd;
        internal ForestServerApp app;
        internal IFeatureManager features;

        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            this.taskmgr = taskManager;
            this.config = config;
            this.os = currentPlatform;
            this.features = features;
            // Settings load at construction time, so they are available before Init creates the
            // wrapper that reads them.
            this.settings = config.Load<ForestServerConfig>("", true);
        }
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new ForestServerApp(this);
            Application = app;
            APIMethods = null;
        }

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            steamcmd.CurrentApp = steamcmd.GetAppInfo(556450);
            steamcmd.WorkingDirectory = settings.Config.SteamCMDPath;
            // SteamCMD output goes to the wrapper's console under the "SteamCMD" source name.
            steamcmd.SteamCMDConsoleOutput += (s, e) => app.InjectOuput("SteamCMD", e.Data);
            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores
        {
            get
            {
                return Utilities.EnumerableFrom(new ForestServerConfig[] { settings });
            }
        }
    }
}

/*
 * Defines the stored settings for the module in two sections, server and gameplay, whose
 * attributes drive the web settings page and the provisioning defaults. Many WebSetting attributes
 * carry a command-line name such as "servername" or "-veganmode". ForestServerApp.SetupProcess
 * turns tagged values into launch arguments: names starting with '-' are written as bare flags and
 * all others as -name "value". Fields with an empty name, such as InstallOxide, EnableVAC and
 * SteamCMDPath, are read directly by ForestServerApp instead.
 */
using ModuleShared;

namespace TheForestModule
{
    public class ForestServerConfig : SettingStore
    {
        [WriteAsString]
        public enum InitTypes
        {
            New,
            Continue
        }
        

        [WriteAsString]
        public enum Difficulty
        {
            Peaceful, Normal, Hard
        }
        
        /// <summary>
        /// ForestServerApp reads fields of Config such as SteamCMDPath, EnableVAC, ServerPlayers
        /// and the Oxide settings directly.
        /// </summary>
        public ServerConfig Config = new ServerConfig();
        public GameplayConfig Gameplay = new GameplayConfig();

        public class ServerConfig : SettingSectionStore
        {

            /// <summary>
            /// Checked only after an update finishes successfully; turning it on does not install
            /// Oxide into an existing install.
            /// </summary>
            [WebSetting("Install Oxide Mod", "Auto-installs the Oxide mod when the server is updated", false, "", "", "", false, "", "", "", "")]
            public bool InstallOxide = false;

            [WebSetting("Init Type", "", false, "inittype", "", "", false, "", "", "", "")]
            public InitTypes InitType = InitTypes.New;

            /// <summary>
            /// Relative path that ModuleMain gives SteamCMD as its working directory, and that also
            /// serves as the root of ForestServerApp's WorkingDir; BaseDirectory writes here.
            /// </summary>
            public string SteamCMDPath = "./TheForest/";

            /// <summary>
            /// Source of the archive that InstallOxide saves as Oxide.zip and extracts over the
            /// server files.
            /// </summary>
            public string OxideURL = "https://umod.org/games/the-forest/download";

            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource", false, false)]
            [ProvisionSetting("Server IP Binding", "IPAddress", "0.0.0.0")]
            [WebSetting("Server IP Binding", "", false, "serverip", "IPAddress", "", false, "", "", "", "")]
            public string IPBinding = "0.0.0.0";

            [WebSetting("Game Port", "", false, "servergameport", "", "", false, "", "UDP", "", "")]
            [ProvisionSetting("Game Port", "UDPPort", 27015)]
            [RelatedSetting(nameof(IPBinding))]
            public int ServerGamePort = 27015;

            [WebSetting("Steam Port", "", false, "serversteamport", "", "", false, "", "TCP", "", "")]
            [ProvisionSetting("Server Steam Port", "TCPPort", 8766)]
            public int ServerSteamPort = 8766;

            [WebSetting("Query Port", "", false, "serverqueryport", "", "", false, "", "UDP", "", "")]
            [ProvisionSetting("Query Port", "UDPPort", 27016)]
            public int ServerQueryPort = 27016;

            [WebSetting("Server Name", "", false, "servername", "", "", false, "", "", "", "")]
            public string ServerName = "";

            [WebSetting("Max Players", "", false, "serverplayers", "", "", false, "", "", "", "")]
            [ProvisionSetting("Maximum Players", null, 8)]
            public int ServerPlayers = 8;

            [WebSetting("Server Password", "Require a password for players to join", false, "serverpassword", "Password", "", false, "", "", "", "")]
            [StoreEncrypted(false)]
            public string ServerPassword = "";

            [WebSetting("Server Admin Password", "", false, "serverpassword_admin", "Password", "", false, "", "", "", "")]
            [StoreEncrypted(false)]
            public string ServerAdminPassword = "";

            [WebSetting("Server Steam Account", "", false, "serversteamaccount", "", "", false, "", "", "", "")]
            public string ServerSteamAccount = "";

            [WebSetting("Enable VAC Anti-Cheat", "", false, "", "", "", false, "", "", "", "")]
            public bool EnableVAC = true;

            [WebSetting("Server save interval", "How often in minutes the server should save changes to disk", false, "serverautosaveinterval", "", "", false, "", "", "", "")]
            public int ServerAutoSaveInterval = 15;

            [WebSetting("Save Slot", "", false, "slot", "", "", false, "", "", "", "")]
            public int SaveSlot = 1;
        }

        public class GameplayConfig : SettingSectionStore
        {

            [WebSetting("Vegan Mode", "Disables enemies", false, "-veganmode", "", "", false, "", "", "", "")]
            public bool VeganMode = false;

            [WebSetting("Vegetarian Mode", "Disables enemies during the daytime", false, "-vegetarianmode", "", "", false, "", "", "", "")]
            public bool VegetarianMode = false;

            [WebSetting("No building destruction", "Prevents buildings from being damaged by players or enemies", false, "-nobuildingdestruction", "", "", false, "", "", "", "")]
            public bool NoDestruction = false;

            [WebSetting("Trees grow while sleeping", "", false, "-treeregrowmode", "", "", false, "", "", "", "")]
            public bool TreeGrowMode = false;
            
            [WebSetting("Allow Cheats", "Allow clients to use the development console (Use with caution!)", false, "-allowcheats", "", "", false, "", "", "", "")]
            public bool AllowCheats = false;

            [WebSetting("Reset Holes", "Reset all existing floor holes when loading a save", false, "-resetholesmode", "", "", false, "", "", "", "")]
            public bool ResetHoles = false;

            [WebSetting("Allow enemies in creative", "", false, "-allowenemiescreative", "", "", false, "", "", "", "")]
            public bool EnemiesCreative = false;

            [WebSetting("Realistic Player Damage", "", false, "-realisticPlayerDamage", "", "", false, "", "", "", "")]
            public bool RealisticPlayerDamage = false;

            [WebSetting("Difficulty", "", false, "difficulty", "", "", false, "", "", "", "")]
            public Difficulty GameDifficulty = Difficulty.Normal;
        }
    }
}

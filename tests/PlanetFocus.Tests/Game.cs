using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlanetFocus.Tests
{
    /// <summary>
    /// One game folder for the whole run (the mod reads it once, in static fields). Each test
    /// starts from default settings and an empty log, and loads the addon through the host as the
    /// example does.
    /// </summary>
    public abstract class Game : IDisposable
    {
        protected static readonly string Root = MakeRoot();
        protected static readonly string PluginData = Path.Combine(Root, "GameData", "PlanetFocus", "PluginData");
        protected static readonly string Stock = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stock.txt"));

        protected GameHost host;

        private static string MakeRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "planetfocus-tests-" + Environment.ProcessId);
            string art = Path.Combine(FindRepository(), "GameData", "PlanetFocus", "Textures");
            if (Directory.Exists(art))
            {
                foreach (string file in Directory.GetFiles(art, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(root, "GameData", "PlanetFocus", "Textures", Path.GetRelativePath(art, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
            return root;
        }

        private static string FindRepository()
        {
            string directory = AppContext.BaseDirectory;
            while (directory != null && !File.Exists(Path.Combine(directory, "PlanetFocus.sln")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }

        /// <summary>Starts the game with settings.cfg holding the given lines over the defaults.</summary>
        protected void Start(string system = null, params string[] settings)
        {
            Clean();
            File.WriteAllLines(Settings, Defaults.Concat(settings));
            Boot(system);
        }

        /// <summary>Loads the game as it is on disk.</summary>
        protected void Boot(string system = null)
        {
            host = new GameHost(Root, system ?? Stock, typeof(PlanetFocus).Assembly);
            host.LoadScene(GameScenes.FLIGHT);
            host.Frames(0.1f);
        }

        protected static void Clean()
        {
            Directory.CreateDirectory(PluginData);
            foreach (string file in Directory.GetFiles(PluginData))
            {
                File.Delete(file);
            }
        }

        private static readonly string[] Defaults =
        {
            "WindowX=20", "WindowY=200", "WindowWidth=300", "WindowHeight=410", "Visible=True",
            "ShowFavorites=True", "ShowActiveBodyIndicator=True", "ShowBodyIcons=True", "ShowSearch=True",
            "ShowBodyInfo=True", "ShowContextNavigation=True", "HierarchicalSystems=True",
            "FavoriteSortMode=System", "UIScale=0", "Theme=MissionControl", "ToggleKey=P",
            "HierarchyStateInitialized=False"
        };

        protected static string Settings { get { return Path.Combine(PluginData, "settings.cfg"); } }
        protected static string Log { get { return File.ReadAllText(Path.Combine(PluginData, "PlanetFocus.log")); } }
        protected static string[] SettingsLines { get { return File.ReadAllLines(Settings); } }

        protected bool Shows(string text)
        {
            return host.Find(text) != null;
        }

        public void Dispose()
        {
            if (host != null)
            {
                host.Quit();
            }
        }
    }
}

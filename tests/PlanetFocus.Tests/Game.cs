/*
 * Base for the test fixtures. It builds one temporary game folder per process, holding copies of
 * the repository's texture art, and writes settings before starting a flight through GameHost. It
 * also provides helpers that read the settings file and the log and that write small PNG files. A
 * test calls Start, or Clean then Boot, and then works through host; xUnit then calls Dispose,
 * which quits the host and removes everything under GameData except PlanetFocus and its Textures.
 * Parallel runs are disabled for the assembly because all tests share this folder and its files.
 */
using System;
using System.IO;
using System.IO.Compression;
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
        /// <summary>
        /// Built from the temp path and the process id, so separate test processes get separate
        /// folders. The art is copied when the class's static fields are first initialized.
        /// </summary>
        protected static readonly string Root = MakeRoot();
        protected static readonly string PluginData = Path.Combine(Root, "GameData", "PlanetFocus", "PluginData");
        /// <summary>
        /// Stock system text, read from stock.txt beside the test binaries; tests append body lines
        /// to it or replace parts of it to vary the system.
        /// </summary>
        protected static readonly string Stock = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stock.txt"));

        /// <summary>
        /// Set by Boot, and each Boot replaces it. Dispose quits only the last host, so a test that
        /// boots twice must Quit the earlier one itself.
        /// </summary>
        protected GameHost host;

        /// <summary>
        /// Copies every file under the repository's Textures folder into the same relative place
        /// under root, overwriting earlier copies. When that folder is missing, nothing is copied
        /// and root is not created here.
        /// </summary>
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

        /// <summary>
        /// Walks up from the test binaries' folder, one parent at a time, until a folder holding
        /// PlanetFocus.sln is found; it returns null once it passes the filesystem root without
        /// finding one.
        /// </summary>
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
            // Only files lying directly in PluginData are deleted, which drops the previous
            // settings and log. Subfolders such as DeltaVMaps are kept.
            Directory.CreateDirectory(PluginData);
            foreach (string file in Directory.GetFiles(PluginData))
            {
                File.Delete(file);
            }
            // The test's lines come after Defaults, so a line like ToggleKey=K follows the default
            // ToggleKey=P in the file; StartTests shows the later line taking effect.
            File.WriteAllLines(Settings, Defaults.Concat(settings));
            Boot(system);
        }

        /// <summary>Loads the game as it is on disk.</summary>
        protected void Boot(string system = null)
        {
            // A null system falls back to the stock text. The addon's assembly is handed to the
            // host, the flight scene is loaded, and a tenth of a second of frames runs before the
            // test acts.
            host = new GameHost(Root, system ?? Stock, typeof(PlanetFocus).Assembly);
            host.LoadScene(GameScenes.FLIGHT);
            host.Frames(0.1f);
        }

        /// <summary>Removes what a test left in the game folder; the art stays.</summary>
        protected static void Clean()
        {
            // Deletes each folder directly under GameData except PlanetFocus, and each folder
            // directly under GameData/PlanetFocus except Textures. PluginData is therefore removed
            // and then recreated empty. Files lying directly in those two folders stay.
            foreach (string directory in Directory.GetDirectories(Path.Combine(Root, "GameData")).Concat(Directory.GetDirectories(Path.Combine(Root, "GameData", "PlanetFocus"))))
            {
                if (Path.GetFileName(directory) != "PlanetFocus" && Path.GetFileName(directory) != "Textures")
                {
                    Directory.Delete(directory, true);
                }
            }
            Directory.CreateDirectory(PluginData);
        }

        /// <summary>
        /// Baseline lines that Start writes ahead of a test's own lines. Tests rely on values from
        /// here, such as WindowWidth=300, ToggleKey=P and FavoriteSortMode=System.
        /// </summary>
        private static readonly string[] Defaults =
        {
            "WindowX=20", "WindowY=200", "WindowWidth=300", "WindowHeight=410", "Visible=True",
            "ShowFavorites=True", "ShowActiveBodyIndicator=True", "ShowBodyIcons=True", "ShowSearch=True",
            "ShowBodyInfo=True", "ShowContextNavigation=True", "HierarchicalSystems=True",
            "FavoriteSortMode=System", "UIScale=0", "Theme=MissionControl", "ToggleKey=P",
            "HierarchyStateInitialized=False"
        };

        protected static string Settings { get { return Path.Combine(PluginData, "settings.cfg"); } }
        /// <summary>
        /// Reads the whole log anew on each access, so a check sees every line written so far;
        /// File.ReadAllText throws if the file does not exist yet.
        /// </summary>
        protected static string Log { get { return File.ReadAllText(Path.Combine(PluginData, "PlanetFocus.log")); } }
        protected static string[] SettingsLines { get { return File.ReadAllLines(Settings); } }

        /// <summary>Writes a blank PNG image of that size.</summary>
        protected static void Png(string path, int width, int height)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Raw image data is height rows, each one zero byte followed by four zero bytes per
            // pixel. For 400 by 300 that is (400*4+1)*300 = 480,300 bytes before compression.
            MemoryStream pixels = new MemoryStream();
            // The zlib stream is disposed before pixels.ToArray is read, so the compressed data is
            // complete when written.
            using (ZLibStream zlib = new ZLibStream(pixels, CompressionLevel.Fastest))
            {
                zlib.Write(new byte[(width * 4 + 1) * height]);
            }
            using (FileStream file = File.Create(path))
            {
                // Fixed leading bytes come first, then the header, data and end chunks, in that
                // order.
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                // The header holds width and height most significant byte first, followed by five
                // fixed bytes.
                Chunk(file, "IHDR", Concat(BigEndian(width), BigEndian(height), new byte[] { 8, 6, 0, 0, 0 }));
                Chunk(file, "IDAT", pixels.ToArray());
                Chunk(file, "IEND", new byte[0]);
            }
        }

        /// <summary>
        /// Writes one chunk as length, then type plus data, then a checksum. The length counts only
        /// the data, not the four type bytes. The checksum runs bit by bit over type and data, with
        /// the register starting at all ones and inverted before writing.
        /// </summary>
        private static void Chunk(Stream file, string type, byte[] data)
        {
            byte[] typed = Concat(System.Text.Encoding.ASCII.GetBytes(type), data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            file.Write(BigEndian(data.Length));
            file.Write(typed);
            file.Write(BigEndian((int)~crc));
        }

        /// <summary>
        /// Most significant byte first: 1200 gives 0, 0, 4, 176.
        /// </summary>
        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// True when the host finds a drawn item with this text; tests use it for labels and for
        /// icon names such as focus_18.
        /// </summary>
        protected bool Shows(string text)
        {
            return host.Find(text) != null;
        }

        /// <summary>
        /// xUnit calls this after each test. The host is quit before Clean deletes folders, and
        /// Clean still runs when no host was started.
        /// </summary>
        public void Dispose()
        {
            if (host != null)
            {
                host.Quit();
            }
            Clean();
        }
    }
}

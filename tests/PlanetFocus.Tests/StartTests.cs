/*
 * Checks startup, the toggle shortcut, scene changes and settings loading. Each test boots a
 * flight through the host and then reads the settings file, the log, the live objects or the
 * static Config values.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PlanetFocus.Tests
{
    public class StartTests : Game
    {
        [Fact]
        public void FlightStartsTheAddonWritesDefaultsAndLoadsTheBodies()
        {
            // Clean then Boot skips Start, so no settings file exists beforehand, and the addon
            // must write one itself.
            Clean();
            Boot();
            // Loading the flight scene a second time must still leave exactly one addon object and
            // one window.
            host.LoadScene(GameScenes.FLIGHT);
            host.Frames(1.2f);

            Assert.True(File.Exists(Settings));
            Assert.Contains("SESSION_START", Log);
            Assert.Contains("SETTINGS | ", Log);
            Assert.Contains("STATE | Reason=Startup", Log);
            Assert.Contains("BODIES | Loaded=17 | FlightGlobals=17", Log);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<PlanetFocus>());
            Assert.Single(UnityEngine.Object.FindObjectsOfType<PlanetWindow>());
        }

        [Fact]
        public void TheShortcutHidesAndShowsTheWindowAndASavedKeyReplacesIt()
        {
            Start();
            host.Key(KeyCode.P);
            Assert.Contains("WINDOW | Hidden | Shortcut=P", Log);
            Assert.Contains("Visible=False", SettingsLines);
            host.Key(KeyCode.P);
            Assert.Contains("WINDOW | Visible | Shortcut=P", Log);
            Assert.Contains("Visible=True", SettingsLines);
            host.Quit();

            // The settings get ToggleKey=K after the default P; P then no longer hides the window,
            // while K does.
            Start(null, "ToggleKey=K");
            host.Key(KeyCode.P);
            Assert.DoesNotContain("WINDOW | Hidden", Log);
            host.Key(KeyCode.K);
            Assert.Contains("WINDOW | Hidden | Shortcut=K", Log);
        }

        [Fact]
        public void LeavingFlightDropsTheStateAndTheNextFlightReloadsTheBodies()
        {
            Start();
            host.ToggleMap();
            Assert.True(Shows("SYSTÈME SUN"));
            // In the space centre nothing is drawn. The next flight logs the body load again,
            // which makes two BODIES lines in the same log.
            host.LoadScene(GameScenes.SPACECENTER);
            host.Frame();
            Assert.Empty(host.Screen);
            host.LoadScene(GameScenes.FLIGHT);
            host.Frames(1.2f);
            Assert.Equal(2, Regex.Matches(Log, "BODIES \\| Loaded=17").Count);
            host.ToggleMap();
            Assert.True(Shows("SYSTÈME SUN"));
        }

        [Fact]
        public void SavedSettingsAreNormalizedOnLoad()
        {
            // Each value is out of range or unreadable. Width 120 comes back as 300 and scale 2 as
            // 1.5, while the bad sort mode, key and visibility fall back to System, P and true;
            // Favorite=Mun becomes the favourite order.
            Start(null, "WindowWidth=120", "UIScale=2", "FavoriteSortMode=bogus", "Favorite=Mun", "ToggleKey=?", "Visible=maybe");
            Assert.Equal(300f, Config.WindowRect.width);
            Assert.Equal(1.5f, Config.UiScale);
            Assert.Equal("System", Config.FavoriteSortMode);
            Assert.Equal(new[] { "Mun" }, Config.FavoriteOrder);
            Assert.Equal(KeyCode.P, Config.ToggleKey);
            Assert.True(Config.WindowVisible);
        }
    }
}

/*
 * Drives the explorer window through the test host and checks both what is drawn and what the
 * addon writes to its log. Each test starts a flight and opens the map window, then opens the
 * explorer from its EXP button. That button is reached either after expanding the Sun system or
 * after focusing a body found by search. Delta-v map tests write image files into the plugin data
 * folder before starting the flight or before clicking a retry button, so the map that loads
 * depends on which files exist at that moment.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PlanetFocus.Tests
{
    public class ExplorerTests : Game
    {
        /// <summary>
        /// Extra body lines appended to the stock system text: Kcalbeloh, whose second field is
        /// '-', so it heads its own system, and Ber and Cay under it.
        /// </summary>
        private const string SecondStar = "Kcalbeloh - 5000000 1e19 0 0 0\nBer Kcalbeloh 300000 1e11 5e9 5e7 0\nCay Kcalbeloh 300000 1e11 9e9 5e7 0\n";

        /// <summary>
        /// Folder the delta-v map images are read from. Start deletes only the files lying directly
        /// in PluginData, so images written here before Start survive until Dispose's Clean removes
        /// the whole PluginData folder.
        /// </summary>
        private static string Maps { get { return Path.Combine(PluginData, "DeltaVMaps"); } }

        /// <summary>
        /// Starts a fresh flight with the given system text (stock when null), opens the map
        /// window, expands the Sun system and opens the explorer from its title-bar button, which
        /// the log records as Source=TitleBar.
        /// </summary>
        private void OpenExplorer(string system = null)
        {
            Start(system);
            host.ToggleMap();
            host.Click("SYSTÈME SUN");
            host.Click("EXP");
        }

        /// <summary>Opens the explorer after focusing a planet of the second star.</summary>
        private void OpenOnSecondStar()
        {
            // Searching for "ber" and clicking the result focuses Ber, so the explorer opened next
            // shows Kcalbeloh, the system of the focused body.
            Start(Stock + SecondStar);
            host.ToggleMap();
            host.Click("Rechercher...");
            host.Type("ber");
            host.Click("Ber");
            host.Click("EXP");
        }

        /// <summary>
        /// Switches the open explorer to its delta-v mode; the map lookup is logged right after
        /// this click, so any image must already be in place.
        /// </summary>
        private void OpenDeltaV(string system = null)
        {
            OpenExplorer(system);
            host.Click("Δv MAP");
        }

        /// <summary>
        /// Returns the first drawn text containing "TOTAL", which is the route summary, or null
        /// when none is drawn; tests use null to confirm that × cleared the route.
        /// </summary>
        private string Route()
        {
            Drawn total = host.Screen.FirstOrDefault(d => d.Text.Contains("TOTAL"));
            return total != null ? total.Text : null;
        }

        [Fact]
        public void TheTitleBarOpensTheExplorerBesideTheWindowAndThreeThingsCloseIt()
        {
            OpenExplorer();
            // The explorer's left edge lies past the main window's right edge, so it opens beside
            // the window and not over it.
            Assert.True(host.Find("EXPLORATEUR • ATLAS").Rect.x > host.Find("PlanetFocus").Rect.xMax);
            Assert.Contains("EXPLORER | Opened | Source=TitleBar", Log);
            // Three separate clicks close the explorer: the second drawn close icon, the raccoon
            // icon and the settings icon. EXP reopens it between them, so each check starts from
            // an open explorer.
            host.Click("close_18", 2);
            Assert.False(Shows("EXPLORATEUR • ATLAS"));
            host.Click("EXP");
            host.Click("raccoon_48");
            Assert.False(Shows("EXPLORATEUR • ATLAS"));
            host.Click("EXP");
            host.Click("settings_18");
            Assert.False(Shows("EXPLORATEUR • ATLAS"));
        }

        [Fact]
        public void TheAtlasShowsTheSelectedSystemSelectsANodeAndChangesSystem()
        {
            OpenOnSecondStar();
            Assert.True(Shows("KCALBELOH"));
            // ">" moves the atlas on to the Sun system and "<" returns to Kcalbeloh. The one
            // second of frames lets the change settle before the system's counts are read.
            host.Click(">");
            host.Frames(1f);
            Assert.True(Shows("SUN"));
            Assert.True(Shows("RACINE"));
            Assert.True(Shows("MONDES  7"));
            Assert.True(Shows("SATELLITES  9"));
            host.Click("Mun");
            Assert.Contains("EXPLORER_ATLAS_SELECT | Mun", Log);
            // The detail lines for Mun give radius, surface gravity in g, atmosphere, and a sphere
            // of influence written in thousands of km, so 2.4k km means about 2,400 km.
            Assert.True(Shows("R 200 km"));
            Assert.True(Shows("G 0.166 g"));
            Assert.True(Shows("ATM NON"));
            Assert.True(Shows("SOI 2.4k km"));
            host.Click("<");
            Assert.True(Shows("KCALBELOH"));
        }

        [Fact]
        public void TheGalaxyShowsOneCardASystemAndOpensTheAtlasOnIt()
        {
            OpenExplorer(Stock + SecondStar);
            host.Click("GALAXIE");
            Assert.True(Shows("CARTE DES SYSTÈMES"));
            Assert.True(Shows("Kcalbeloh"));
            // Clicking the card only selects it, which is logged. The atlas opens on that system
            // through the separate OUVRIR DANS ATLAS button.
            host.Click("Kcalbeloh");
            Assert.Contains("EXPLORER_GALAXY_SELECT | Kcalbeloh", Log);
            host.Click("OUVRIR DANS ATLAS");
            Assert.True(Shows("EXPLORATEUR • ATLAS"));
            Assert.True(Shows("KCALBELOH"));
        }

        [Fact]
        public void TheDeltaVWorkspaceOpensGrowsAndGoesBack()
        {
            OpenDeltaV();
            Assert.Contains("EXPLORER_MODE | DeltaVMap", Log);
            // Width of the delta-v explorer before AGRANDIR. NORMAL must restore this exact width,
            // not merely a smaller one.
            float width = host.Find("EXPLORATEUR • Δv MAP").Rect.width;
            host.Click("AGRANDIR");
            Assert.Contains("DELTAV_WORKSPACE | Expanded=True", Log);
            Assert.True(host.Find("EXPLORATEUR • Δv MAP").Rect.width > width);
            host.Click("NORMAL");
            Assert.Equal(width, host.Find("EXPLORATEUR • Δv MAP").Rect.width);
            host.Click("RETOUR ATLAS");
            Assert.True(Shows("EXPLORATEUR • ATLAS"));
        }

        [Fact]
        public void ARoutePickedInTheListShowsItsTotalAndAMoonToItsPlanetIsEstimated()
        {
            OpenDeltaV();
            host.Click("DÉPART  choisir");
            host.Click("Kerbin");
            Assert.Contains("DELTAV_ROUTE_PICK | Start=Kerbin", Log);
            host.Click("DESTINATION  choisir");
            host.Click("Duna");
            // The summary joins start and end with an arrow and adds the total, and a line
            // starting with RÉFÉRENCE is drawn with it.
            Assert.Equal("Kerbin  →  Duna  •  TOTAL 6520 m/s", Route());
            Assert.Contains(host.Screen, d => d.Text.StartsWith("RÉFÉRENCE  •  Départ"));
            // × clears the route, after which no TOTAL line is drawn and Route returns null.
            host.Click("×");
            Assert.Null(Route());

            // Mun to Kerbin and Duna to Ike, a moon and its planet in either order, are both drawn
            // as ESTIMÉ, each with its own transfer figure of 98 and 55 m/s.
            host.Click("DÉPART  choisir");
            host.Click("Mun");
            host.Click("DESTINATION  choisir");
            host.Click("Kerbin");
            Assert.StartsWith("Mun  →  Kerbin  •  TOTAL", Route());
            Assert.Contains(host.Screen, d => d.Text.StartsWith("ESTIMÉ") && d.Text.Contains("transfert 98 m/s"));
            host.Click("×");

            host.Click("DÉPART  choisir");
            host.Click("Duna");
            host.Click("DESTINATION  choisir");
            host.Click("Ike");
            Assert.Contains(host.Screen, d => d.Text.StartsWith("ESTIMÉ") && d.Text.Contains("transfert 55 m/s"));
            host.Click("×");

            // With no route set, clicking Duna in the list focuses it and fills a route by itself,
            // logged as an autoroute from Kerbin, the body the stock vessel orbits, to Duna.
            host.Click("Duna");
            Assert.Contains("DELTAV_FOCUS_AUTOROUTE | Start=Kerbin | End=Duna", Log);
            Assert.StartsWith("Kerbin  →  Duna", Route());
        }

        [Fact]
        public void TheStockMapIsLoadedLocallyZoomedAndPanned()
        {
            Png(Path.Combine(Maps, "stock_community_dark.png"), 1200, 800);
            OpenDeltaV();
            Assert.Contains("DELTAV_MAP_LOAD_LOCAL | Key=stock_community_dark", Log);
            Assert.True(Shows("LOCAL • glisser • molette"));
            string map = "PlanetFocus_DeltaV_stock_community_dark";
            string[] zooms = new string[5];
            // Zoom readings are taken after each action and compared in pairs. "+" changes the
            // zoom, "−" brings it back to exactly the starting value, and AJUSTER and LECTURE each
            // leave a value different from the one before.
            string[] actions = { "+", "−", "AJUSTER", "LECTURE" };
            zooms[0] = Zoom();
            for (int i = 0; i < actions.Length; i++)
            {
                host.Click(actions[i]);
                zooms[i + 1] = Zoom();
            }
            Assert.NotEqual(zooms[0], zooms[1]);
            Assert.Equal(zooms[0], zooms[2]);
            Assert.NotEqual(zooms[2], zooms[3]);
            Assert.NotEqual(zooms[3], zooms[4]);
            // The pointer is placed on the image centre before the two wheel notches, so the wheel
            // acts over the map.
            host.Move(host.Find(map).Rect.center.x, host.Find(map).Rect.center.y);
            host.Wheel(2);
            Assert.NotEqual(zooms[4], Zoom());
            Rect before = host.Find(map).Rect;
            // Dragging by 50 and 20 from the centre moves the image, so its drawn rectangle
            // changes.
            host.Drag(before.center.x, before.center.y, 50f, 20f);
            Assert.NotEqual(before, host.Find(map).Rect);
        }

        /// <summary>
        /// Reads the zoom label, the one drawn label ending in "%". Single throws when there is
        /// none or more than one, so a second "%" label on screen fails the calling test.
        /// </summary>
        private string Zoom()
        {
            return host.Screen.Single(d => d.Kind == "Label" && d.Text.EndsWith("%")).Text;
        }

        [Fact]
        public void WithNoMapTheDownloadFailsAndRetryLoadsAPlacedImageButNotAFileThatIsNoImage()
        {
            // No image exists yet, so the download attempt is logged as failed and the unavailable
            // panel shows with its download message.
            OpenDeltaV();
            Assert.True(Shows("CARTE DE RÉFÉRENCE INDISPONIBLE"));
            Assert.Contains("DELTAV_MAP_DOWNLOAD_FAIL | Key=stock_community_dark", Log);
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Téléchargement impossible"));

            // A text file under the expected name makes the retry find a file that cannot be
            // decoded, which gets its own message, distinct from the download failure.
            Directory.CreateDirectory(Maps);
            File.WriteAllText(Path.Combine(Maps, "stock_community_dark.png"), "not an image");
            host.Click("RÉESSAYER");
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Le fichier image n'a pas pu être décodé."));

            // Overwriting it with a real PNG lets the next retry load it, so the image is drawn
            // under its map name.
            Png(Path.Combine(Maps, "stock_community_dark.png"), 1200, 800);
            host.Click("RÉESSAYER");
            Assert.True(Shows("PlanetFocus_DeltaV_stock_community_dark"));
        }

        [Fact]
        public void ThePackMapsAreChosenFromTheLoadedBodies()
        {
            // Both pack images exist in every case, so the key logged follows the bodies added:
            // Sarnus gives opm_community and Blas gives quackpack_official_dark.
            Png(Path.Combine(Maps, "OPM_DeltaV.png"), 400, 300);
            Png(Path.Combine(Maps, "QuackPackDVMapDark.png"), 400, 300);
            OpenDeltaV(Stock + "Sarnus Sun 5300000 8.2e13 1.25e11 2.7e9 580000 nosurface\n");
            Assert.Contains("Key=opm_community", Log);
            // Quit ends this flight. The next Start deletes the log, so each check reads only the
            // new flight's lines.
            host.Quit();

            OpenDeltaV(Stock + "Blas Sun 100000 1e10 5e11 1e8 0\n");
            Assert.Contains("Key=quackpack_official_dark", Log);
            host.Quit();

            OpenDeltaV(Stock + "Sarnus Sun 5300000 8.2e13 1.25e11 2.7e9 580000 nosurface\nBlas Sun 100000 1e10 5e11 1e8 0\n");
            Assert.Contains("Key=opm_community", Log);
            // With both bodies the automatic pick is opm_community. The pack button then cycles
            // its label from AUTO to OPM to QUACK, and the click on OPM loads the other pack's
            // map.
            host.Click("AUTO");
            Assert.True(Shows("OPM"));
            host.Click("OPM");
            Assert.Contains("Key=quackpack_official_dark", Log);
            Assert.True(Shows("QUACK"));
        }

        [Fact]
        public void KcalbelohGetsItsOwnMapAndTheBrightDarkSwitch()
        {
            Png(Path.Combine(Maps, "Kcalbeloh dv Map - Dark.png"), 400, 300);
            Png(Path.Combine(Maps, "Kcalbeloh dv Map - Bright.png"), 400, 300);
            OpenOnSecondStar();
            host.Click("Δv MAP");
            // Focusing a Kcalbeloh body picks that system's dark map. SOMBRE switches to the
            // bright one, and the button then reads CLAIR.
            Assert.Contains("Key=kcalbeloh_dark_source", Log);
            host.Click("SOMBRE");
            Assert.Contains("Key=kcalbeloh_bright_source", Log);
            Assert.True(Shows("CLAIR"));
        }

        [Fact]
        public void ACustomMapReplacesTheGeneratedView()
        {
            // An image named after a body is placed under GameData/PlanetFocus/DeltaVMaps, not
            // under PluginData. It is shown as a custom map, and no route picker is drawn.
            Png(Path.Combine(Root, "GameData", "PlanetFocus", "DeltaVMaps", "Sun.png"), 300, 200);
            OpenDeltaV();
            Assert.True(Shows("CARTE PERSONNALISÉE • Sun"));
            Assert.False(Shows("DÉPART  choisir"));
        }
    }
}

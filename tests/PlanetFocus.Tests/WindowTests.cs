/*
 * Tests of the PlanetFocus window, run through a scripted host that opens the map view, clicks
 * labelled controls, types, presses keys, drags and scrolls. Each test checks three outputs: the
 * text the window shows, the saved settings lines, and the log. Every test first calls OpenMap,
 * because the window only appears once the map is toggled.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PlanetFocus.Tests
{
    public class WindowTests : Game
    {
        /// <summary>
        /// The strings passed in are key=value settings given to Start. The first test below shows
        /// that the window is visible right after the map is toggled.
        /// </summary>
        private void OpenMap(params string[] settings)
        {
            Start(null, settings);
            host.ToggleMap();
        }

        /// <summary>
        /// Closing the window must also be saved, as Visible=False, and not only hidden on screen.
        /// </summary>
        [Fact]
        public void TheMapShowsTheWindowAndItsCloseIconHidesIt()
        {
            OpenMap();
            Assert.True(Shows("PlanetFocus"));
            Assert.True(Shows("SYSTÈME SUN"));
            Assert.True(Shows("FOCUS VAISSEAU ACTIF"));
            host.Click("close_18");
            Assert.False(Shows("PlanetFocus"));
            Assert.Contains("Visible=False", SettingsLines);
        }

        /// <summary>
        /// Each toggle starts out True, since one click on it must save and log False.
        /// HierarchicalSystems is then clicked a second time to check that it flips back to True.
        /// </summary>
        [Fact]
        public void EachSettingsToggleFlipsSavesAndLogsItsValue()
        {
            OpenMap();
            host.Click("settings_18");
            Assert.True(Shows("RÉGLAGES"));
            Assert.Contains("SETTINGS_PANEL | Opened", Log);
            string[] labels =
            {
                "Afficher les favoris", "Afficher l'icône du vaisseau actif", "Afficher les icônes des corps",
                "Afficher la recherche", "Afficher les informations du corps", "Navigation contextuelle",
                "Affichage groupé par système"
            };
            string[] keys =
            {
                "ShowFavorites", "ShowActiveBodyIndicator", "ShowBodyIcons", "ShowSearch", "ShowBodyInfo",
                "ShowContextNavigation", "HierarchicalSystems"
            };
            for (int i = 0; i < labels.Length; i++)
            {
                host.Click(labels[i]);
                Assert.Contains(keys[i] + "=False", SettingsLines);
                Assert.Contains("SETTING | " + keys[i] + "=False", Log);
            }
            host.Click("Affichage groupé par système");
            Assert.Contains("HierarchicalSystems=True", SettingsLines);
            // Scrolls the panel before RETOUR is clicked. The last assertion checks that the panel
            // is gone.
            host.Move(150f, 500f);
            host.Wheel(-10);
            host.Click("RETOUR");
            Assert.False(Shows("RÉGLAGES"));
        }

        /// <summary>
        /// Alpha1 is a digit and not a letter, so the capture prompt stays on screen. After K is
        /// captured, time is advanced, then K is pressed twice: the first press hides the window
        /// and the second brings it back, so that the new "RACCOURCI : K" button can be clicked.
        /// </summary>
        [Fact]
        public void TheShortcutCaptureTakesALetterIgnoresOtherKeysAndEscapeCancels()
        {
            OpenMap();
            host.Click("settings_18");
            host.Click("RACCOURCI : P");
            Assert.True(Shows("APPUYEZ SUR UNE LETTRE..."));
            host.Key(KeyCode.Alpha1);
            Assert.True(Shows("APPUYEZ SUR UNE LETTRE..."));
            host.Key(KeyCode.K);
            Assert.Contains("ToggleKey=K", SettingsLines);
            Assert.Contains("SETTING | Shortcut P -> K", Log);
            Assert.True(Shows("✓ RACCOURCI ENREGISTRÉ : K"));
            host.Frames(0.6f);
            host.Key(KeyCode.K);
            Assert.Contains("WINDOW | Hidden | Shortcut=K", Log);
            host.Key(KeyCode.K);

            host.Click("RACCOURCI : K");
            // Escape leaves the captured key at K.
            host.Key(KeyCode.Escape);
            Assert.True(Shows("Modification annulée."));
            Assert.Contains("ToggleKey=K", SettingsLines);
        }

        [Fact]
        public void AThemeButtonAppliesAndSavesTheTheme()
        {
            OpenMap();
            host.Click("settings_18");
            host.Click("DUNA");
            Assert.Contains("Theme=Duna", SettingsLines);
            Assert.Contains("THEME | Applied=Duna", Log);
            Assert.True(Shows("Actuel : DUNA"));
        }

        /// <summary>
        /// The width is read before scaling, so at 125% it must be 1.25 times that value, compared
        /// to one decimal place. "AUTO KSP" saves the scale as 0.
        /// </summary>
        [Fact]
        public void TheUiScaleScalesTheWindowAndAutoGoesBackToZero()
        {
            OpenMap();
            float width = host.Find("PlanetFocus").Rect.width;
            host.Click("settings_18");
            host.Click("125%");
            Assert.Contains("UIScale=1.25", SettingsLines);
            Assert.Contains("SETTING | UIScale=1.25", Log);
            Assert.Equal(width * 1.25f, host.Find("PlanetFocus").Rect.width, 1);
            host.Click("AUTO KSP");
            Assert.Contains("UIScale=0", SettingsLines);
        }

        [Fact]
        public void ResetPutsTheWindowBackAndSupportCopiesDiagnosticAndLogs()
        {
            // The saved position matches the reset rectangle 20,200 shifted by the last two Drag
            // arguments: 20+300 gives 320 and 200+100 gives 300.
            OpenMap();
            host.Drag(150f, 220f, 300f, 100f);
            Assert.Contains("DRAG_START", Log);
            Assert.Contains("DRAG_END", Log);
            Assert.Contains("WindowX=320", SettingsLines);
            Assert.Contains("WindowY=300", SettingsLines);

            host.Click("settings_18");
            host.Move(450f, 600f);
            host.Wheel(-10);
            host.Click("RÉINITIALISER LA FENÊTRE");
            Assert.Contains("WINDOW | Reset position/size | Rect=20,200,300", Log);
            host.Move(150f, 500f);
            host.Wheel(-10);
            host.Click("COPIER LE DIAGNOSTIC");
            Assert.StartsWith("PlanetFocus Diagnostic", host.Clipboard);
            Assert.True(Shows("✓ Diagnostic copié."));
            // The copied logs must include the earlier "SETTINGS_PANEL | Opened" entry, so they
            // hold the session's history and not only the latest line.
            host.Click("COPIER LES LOGS PLANETFOCUS");
            Assert.StartsWith("PlanetFocus Logs", host.Clipboard);
            Assert.Contains("SETTINGS_PANEL | Opened", host.Clipboard);
        }

        /// <summary>
        /// Dragging while the settings panel is open shifts X from 20 to 120. The configured width
        /// of 360 must survive the move. The second click on settings_18 closes the panel again.
        /// </summary>
        [Fact]
        public void AMoveWhileSettingsAreOpenKeepsTheSavedWidth()
        {
            OpenMap("WindowWidth=360");
            host.Click("settings_18");
            host.Drag(150f, 220f, 100f, 50f);
            host.Click("settings_18");
            Assert.Contains("WindowX=120", SettingsLines);
            Assert.Contains("WindowWidth=360", SettingsLines);
        }

        [Fact]
        public void TheRaccoonOpensAndClosesTheLegend()
        {
            OpenMap();
            // The close control is named "raccoon_hover_48", which differs from the icon used to
            // open the legend.
            host.Click("raccoon_48");
            Assert.True(Shows("LÉGENDE"));
            Assert.Contains("LEGEND | Opened", Log);
            host.Click("raccoon_hover_48");
            Assert.False(Shows("LÉGENDE"));
        }

        /// <summary>
        /// "mun" matches both Mun and Sun, and the exact match is listed first. "minmis" still
        /// finds Minmus despite the typo. P, the shortcut shown as "RACCOURCI : P", must not hide
        /// the window while the search field has focus.
        /// </summary>
        [Fact]
        public void SearchRanksToleratesATypoAndKeepsTheShortcutWhileTyping()
        {
            OpenMap();
            host.Click("Rechercher...");
            host.Type("mun");
            Assert.True(Shows("RÉSULTATS  ·  2"));
            Drawn[] rows = host.Screen.Where(d => d.Kind == "Button" && (d.Text == "Mun" || d.Text == "Sun")).ToArray();
            Assert.Equal("Mun", rows[0].Text);
            host.Key(KeyCode.P);
            Assert.True(Shows("PlanetFocus"));
            host.Click("clear_search_18");
            host.Click("Rechercher...");
            host.Type("minmis");
            Assert.True(Shows("Minmus"));
            host.Click("clear_search_18");
            host.Click("Rechercher...");
            host.Type("xyzzy");
            Assert.True(Shows("Aucun corps trouvé"));
            host.Click("clear_search_18");
            Assert.True(Shows("SYSTÈME SUN"));
        }

        /// <summary>
        /// 600 KiB is written, which is past the 512 KiB limit. Clicking the icon logs a new entry;
        /// that write must move the old content to ".old" and start a file under 1 KiB.
        /// </summary>
        [Fact]
        public void ALogPast512KiBIsRotated()
        {
            OpenMap();
            string log = Path.Combine(PluginData, "PlanetFocus.log");
            File.WriteAllText(log, new string('x', 600 * 1024));
            host.Click("raccoon_48");
            Assert.True(File.Exists(log + ".old"));
            Assert.True(new FileInfo(log).Length < 1024);
        }
    }
}

/*
 * Exercises the main window over the map through the test host. It covers grouping and sorting of
 * the list, focusing and framing a body, targets, favourites, the info panel, navigation history,
 * the return to the vessel, the input guard, inherited targets and technical bodies. Most tests
 * start a flight with default settings, open the map, and expand the Sun system before clicking
 * rows by their drawn text or icon name. Checks read the map camera's target and distance, the
 * settings lines and the log.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PlanetFocus.Tests
{
    public class MapTests : Game
    {
        /// <summary>
        /// The first map open leaves the Sun system collapsed, so it is expanded here to make its
        /// body rows clickable.
        /// </summary>
        private void OpenSun(string system = null)
        {
            Start(system);
            host.ToggleMap();
            host.Click("SYSTÈME SUN");
        }

        /// <summary>
        /// Body rows are the non-empty buttons that have an item starting with favorite_ drawn 3
        /// pixels below their top edge. This skips headers and other buttons, and names come back
        /// in the order host.Screen lists them.
        /// </summary>
        private string[] Rows()
        {
            return host.Screen.Where(d => d.Kind == "Button" && host.Screen.Any(o => o.Text.StartsWith("favorite_") && o.Rect.y == d.Rect.y + 3f) && d.Text.Length > 0)
                .Select(d => d.Text).ToArray();
        }

        [Fact]
        public void TheListIsGroupedCollapsedThenFollowsTheHierarchyOrAlphabet()
        {
            Start();
            host.ToggleMap();
            // The first map open stores Sun as a collapsed node, so no Kerbin row exists until
            // SYSTÈME SUN is clicked, which removes that settings line.
            Assert.Contains("CollapsedHierarchyNode=system:Sun", SettingsLines);
            Assert.False(Shows("Kerbin"));
            host.Click("SYSTÈME SUN");
            Assert.DoesNotContain("CollapsedHierarchyNode=system:Sun", SettingsLines);
            Assert.Contains("HIERARCHY | system:Sun | Collapsed=False", Log);
            // Grouped order follows the hierarchy, with each planet followed by its moons: Gilly
            // after Eve, and Mun and Minmus after Kerbin.
            Assert.Equal(new[] { "Sun", "Moho", "Eve", "Gilly", "Kerbin", "Mun", "Minmus", "Duna" }, Rows().Take(8));

            host.Click("settings_18");
            host.Click("Affichage groupé par système");
            host.Move(150f, 500f);
            host.Wheel(-10);
            host.Click("RETOUR");
            // After grouping is switched off in settings, rows sort by name alone, so moons such
            // as Bop and Gilly mix with planets.
            Assert.Equal(new[] { "Bop", "Dres", "Duna", "Eeloo", "Eve", "Gilly", "Ike", "Jool" }, Rows().Take(8));
        }

        [Fact]
        public void FocusingABodyFramesItThenTurnsToTheDaySide()
        {
            OpenSun();
            host.Click("Kerbin");
            // The camera target changes as soon as the row is clicked. The automatic framing is
            // logged only after 0.3 s of frames, and the distance is checked to one decimal place.
            Assert.Equal("Kerbin", MapView.MapCamera.target.name);
            Assert.Contains("FOCUS_BODY_REQUEST | Kerbin", Log);
            Assert.Contains("FOCUS_BODY_OK | Kerbin", Log);
            host.Frames(0.3f);
            Assert.Contains("AUTO_FRAME | Kerbin | Mode=RadiusAdaptive", Log);
            Assert.Equal(666.67f, MapView.MapCamera.Distance, 1);
            // After a further 1.5 s the day-side turn is applied, and a settle check finds Kerbin
            // still centred. The Sun is framed but not turned, logged as an unsupported body type.
            host.Frames(1.5f);
            Assert.Contains("DAY_SIDE_CAMERA_APPLY | Body=Kerbin | Applied=True", Log);
            Assert.Matches("DAY_SIDE_CAMERA_SETTLE_VERIFY \\| Body=Kerbin .*Result=StillCentered", Log);

            host.Click("Sun");
            host.Frames(2f);
            Assert.Contains("AUTO_FRAME | Sun", Log);
            Assert.Contains("DAY_SIDE_CAMERA_APPLY | Body=Sun | Applied=False | Reason=UnsupportedBodyType", Log);
        }

        [Fact]
        public void AWheelNotchBeforeTheAutoFrameCancelsIt()
        {
            OpenSun();
            host.Click("Kerbin");
            // A wheel notch right after the click, before any frame runs, cancels the pending
            // framing, so even 2 s later no AUTO_FRAME line for Kerbin exists.
            host.Wheel(1);
            host.Frames(2f);
            Assert.DoesNotContain("AUTO_FRAME | Kerbin", Log);
        }

        [Fact]
        public void TheTargetIconTargetsTheBodyAndASecondClickClearsIt()
        {
            OpenSun();
            // The eighth target icon is Duna's, as Duna is the eighth row of the grouped Sun list.
            // Once targeted, its icon becomes focus_18, and clicking that clears the vessel's
            // target.
            host.Click("focus_inactive_18", 8);
            Assert.Same(host.Body("Duna"), host.Vessel.targetObject);
            Assert.Contains("TARGET | Duna | Enabled=True", Log);
            Assert.True(Shows("focus_18"));
            host.Click("focus_18");
            Assert.Null(host.Vessel.targetObject);
            Assert.False(Shows("focus_18"));
        }

        [Fact]
        public void FavouritesAreAddedSortedReorderedAndRemoved()
        {
            OpenSun();
            // The sixth favourite icon is Mun's. Mun's icon then turns to favorite_on_18, so the
            // second icon still off belongs to Moho, and the favourites are stored as Mun then
            // Moho.
            host.Click("favorite_off_18", 6);
            Assert.Contains("FAVORITE | Mun | Enabled=True", Log);
            Assert.Contains("Favorite=Mun", SettingsLines);
            Assert.True(Shows("★ FAVORIS"));
            host.Click("favorite_off_18", 2);
            // Each sort button writes its mode to settings at once. MANUEL also writes the
            // explicit order, which matches the order the favourites were added.
            host.Click("NOM");
            Assert.Contains("FavoriteSortMode=Name", SettingsLines);
            host.Click("TYPE");
            Assert.Contains("FavoriteSortMode=Type", SettingsLines);
            host.Click("SYST.");
            Assert.Contains("FavoriteSortMode=System", SettingsLines);
            host.Click("MANUEL");
            Assert.Contains("FavoriteSortMode=Manual", SettingsLines);
            Assert.Equal(new[] { "FavoriteOrder=Mun", "FavoriteOrder=Moho" }, SettingsLines.Where(l => l.StartsWith("FavoriteOrder=")));
            // ↓ moves Mun one place down, so the stored order becomes Moho then Mun.
            host.Click("↓");
            Assert.Contains("FAVORITE_ORDER", Log);
            Assert.Equal(new[] { "FavoriteOrder=Moho", "FavoriteOrder=Mun" }, SettingsLines.Where(l => l.StartsWith("FavoriteOrder=")));
            // After the swap the favourites list Moho first, so the second on icon is Mun's, and
            // clicking it removes Mun.
            host.Click("favorite_on_18", 2);
            Assert.Contains("FAVORITE | Mun | Enabled=False", Log);
            Assert.DoesNotContain("Favorite=Mun", SettingsLines);
        }

        [Fact]
        public void TheInfoPanelShowsTheFocusedBodyAndItsOrbitalData()
        {
            OpenSun();
            host.Click("Kerbin");
            // The title may show the name in capitals or as written, so both forms are accepted.
            Assert.True(Shows("INFOS • KERBIN") || Shows("INFOS • Kerbin"));
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Type : "));
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Parent : Sun"));
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Rayon : ") && d.Text.Contains("Gravité : "));
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Atmosphère : Oui"));
            // Clicking the header expands the orbital data; the expansion is logged and the Orbite
            // line is drawn.
            host.Click("▶ DONNÉES ORBITALES");
            Assert.Contains("BODY_INFO_ORBITAL | Body=Kerbin | Expanded=True", Log);
            Assert.Contains(host.Screen, d => d.Text.StartsWith("Orbite : "));
        }

        [Fact]
        public void NavigationGoesBackForwardAndToTheParent()
        {
            OpenSun();
            host.Click("Kerbin");
            host.Click("Mun");
            // History holds Kerbin then Mun. ◀ returns to Kerbin, ▶ goes forward to Mun, and the
            // parent button, labelled with Mun's parent, focuses Kerbin.
            host.Click("◀");
            Assert.Equal("Kerbin", MapView.MapCamera.target.name);
            host.Click("▶");
            Assert.Equal("Mun", MapView.MapCamera.target.name);
            host.Click("↑ Kerbin");
            Assert.Equal("Kerbin", MapView.MapCamera.target.name);
        }

        [Fact]
        public void TheVesselButtonRestoresTheCameraFramesTheVesselAndChecksTheSurface()
        {
            // The stock vessel line is rewritten so Explorer is landed on the Mun instead of
            // orbiting Kerbin. The 3 s of frames after the click cover the restore, the framing
            // and its stabilising, and the safety and surface checks.
            OpenSun(Stock.Replace("vessel Explorer Kerbin ORBITING 100000", "vessel Explorer Mun LANDED 0"));
            host.Click("Kerbin");
            host.Frames(2f);
            host.Click("FOCUS VAISSEAU ACTIF");
            host.Frames(3f);
            Assert.Equal("Explorer", MapView.MapCamera.target.name);
            Assert.Contains("MAP_CAMERA_RESTORE", Log);
            Assert.Contains("AUTO_FRAME | Vessel", Log);
            Assert.Contains("AUTO_FRAME_STABILIZE | Vessel", Log);
            Assert.Contains("VESSEL_RETURN_SAFETY", Log);
            Assert.Contains("VESSEL_SURFACE_VERIFY", Log);
        }

        [Fact]
        public void ThePointerOverTheWindowGuardsTheMapAndAwayReleasesIt()
        {
            Start();
            host.ToggleMap();
            float zoom = MapView.MapCamera.zoomScaleFactor;
            // With the window at 20, 200 and 300 by 410, the point 150, 400 lies inside it. There
            // the guard lock is added and the map zoom factor drops to 0.
            host.Move(150f, 400f);
            Assert.Contains("PlanetFocus_MapInputGuard", InputLockManager.lockStack.Keys);
            Assert.Equal(0f, MapView.MapCamera.zoomScaleFactor);
            Assert.Contains("MAP_INPUT_GUARD | Enabled", Log);
            Assert.Contains("MAP_SCROLL_GUARD | Enabled", Log);
            // Moving the pointer to 1200, 600, outside the window, and waiting 0.3 s removes every
            // lock and restores the zoom read before.
            host.Move(1200f, 600f);
            host.Frames(0.3f);
            Assert.Empty(InputLockManager.lockStack);
            Assert.Equal(zoom, MapView.MapCamera.zoomScaleFactor);
        }

        [Fact]
        public void AnInheritedBodyTargetIsClearedUnlessTheUserPicksOne()
        {
            // The stock vessel line gets a Mun target, so the flight starts with it set. After one
            // second the addon has cleared it and logged why.
            Start(Stock.Replace("ORBITING 100000", "ORBITING 100000 target=Mun"));
            host.Frames(1f);
            Assert.Null(host.Vessel.targetObject);
            Assert.Contains("TARGET_SESSION_RESET | Cleared late inherited body target=Mun", Log);

            host.ToggleMap();
            host.Click("SYSTÈME SUN");
            // A target the user picks later, Duna's icon, is still set after 2 s of frames.
            host.Click("focus_inactive_18", 8);
            host.Frames(2f);
            Assert.Same(host.Body("Duna"), host.Vessel.targetObject);
        }

        [Fact]
        public void ATechnicalBodyCannotBeFocusedNorTargeted()
        {
            // Bary has two children, Alpha and Beta. Clicking Bary's search result leaves the
            // camera on the vessel, and reaching it as Alpha's parent is blocked and logged, so
            // Alpha stays focused.
            OpenSun(Stock + "Bary Sun 100 1e16 60000000000 1e9 0 nosurface\nAlpha Bary 1000 1e9 1000000 1e5 0\nBeta Bary 1000 1e9 2000000 1e5 0\n");
            host.Click("Rechercher...");
            host.Type("bary");
            host.Click("Bary");
            Assert.Equal("Explorer", MapView.MapCamera.target.name);
            host.Click("Alpha");
            host.Click("↑ Bary");
            Assert.Contains("FOCUS_BODY_BLOCKED | Bary | TechnicalBody=True", Log);
            Assert.Equal("Alpha", MapView.MapCamera.target.name);
            // Bary's row has no item starting with focus_ at its icon height, 3 pixels below the
            // row's top, so it can be neither focused nor targeted.
            Drawn row = host.Find("Bary");
            Assert.DoesNotContain(host.Screen, d => d.Text.StartsWith("focus_") && d.Rect.y == row.Rect.y + 3f);
        }
    }
}

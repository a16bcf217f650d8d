/*
 * Draws part of an in-game IMGUI window: theme label and selection handling, a support block that
 * copies a diagnostic report or log text to the clipboard, the shortcut and setting toggles, the
 * close button, the search field, and a panel describing the selected body with optional orbital
 * data. It also keeps a bounded back/forward history of focused bodies and computes the placement
 * and starting view of a side explorer popup. Methods share instance state such as searchText,
 * scroll, searchHasFocus, selectedBody, navigationHistory with navigationHistoryIndex, and the
 * explorer fields. Draw methods run on every GUI event, so button clicks are handled in the same
 * call that draws them. Theme selection, setting toggles and the close button follow their change
 * with Config.Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Maps known theme identifiers to short uppercase labels; any other name is returned
        /// unchanged, for example "Duna" gives "DUNA" while "Custom" gives "Custom".
        /// </summary>
        private string GetThemeShortLabel(string themeName)
        {
            switch (themeName)
            {
                case "MissionControl":
                    return "MISSION";
                case "KSPClassic":
                    return "CLASSIC";
                case "DeepSpace":
                    return "SPACE";
                case "KerbalGreen":
                    return "KERBAL";
                case "Duna":
                    return "DUNA";
                case "Monochrome":
                    return "MONO";
                default:
                    return themeName;
            }
        }

        /// <summary>
        /// Null or empty names return before anything is applied, saved or logged. The log line
        /// reads Config.ThemeName rather than the argument, so it shows what the configuration
        /// holds after ApplyTheme.
        /// </summary>
        private void ApplyThemeSelection(string themeName)
        {
            if (string.IsNullOrEmpty(themeName))
            {
                return;
            }

            PlanetFocusTheme.ApplyTheme(themeName);
            Config.Save();
            WritePlanetFocusLog("THEME | Applied=" + Config.ThemeName + " | Display=" + PlanetFocusTheme.GetThemeDisplayName(Config.ThemeName) + " | " + PlanetFocusTheme.BuildActiveThemeStatus());
        }

        /// <summary>
        /// supportMessage is a field, so the result of the last click stays visible on later frames
        /// until another button replaces it.
        /// </summary>
        private void DrawSupportSection()
        {
            GUILayout.Label("SUPPORT", PlanetFocusTheme.Title);
            GUILayout.Space(5);

            if (GUILayout.Button("COPIER LE DIAGNOSTIC", PlanetFocusTheme.BodyButton, GUILayout.Height(28)))
            {
                // lastAction is set before BuildDiagnostic runs, so the report's "Last action"
                // line reads CopyDiagnostic.
                lastAction = "CopyDiagnostic";
                WritePlanetFocusLog("SUPPORT | Copy diagnostic requested");
                GUIUtility.systemCopyBuffer = BuildDiagnostic();
                supportMessage = "✓ Diagnostic copié.";
            }

            GUILayout.Space(4);

            if (GUILayout.Button("COPIER LES LOGS PLANETFOCUS", PlanetFocusTheme.BodyButton, GUILayout.Height(28)))
            {
                string logs = ReadPlanetFocusLogs();
                GUIUtility.systemCopyBuffer = logs;
                // Success is judged only by the returned text: a result starting with "Aucune
                // ligne" is treated as "no log found", and any other text counts as copied.
                supportMessage = logs.StartsWith("Aucune ligne") ? "Aucun log PlanetFocus trouvé." : "✓ Logs PlanetFocus copiés.";
            }

            if (!string.IsNullOrEmpty(supportMessage))
            {
                GUILayout.Space(5);
                GUILayout.Label(supportMessage, PlanetFocusTheme.Footer);
            }
        }

        /// <summary>
        /// Null entries are skipped; an entry that appears twice in bodies is counted twice.
        /// </summary>
        private int CountFavoriteBodies()
        {
            int count = 0;

            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];

                if (body == null)
                {
                    continue;
                }

                if (Config.IsFavorite(body.bodyName))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts distinct systems holding at least one favorite, comparing star names
        /// case-insensitively. Favorites with no star found share one "AUTRES" bucket, so two
        /// favorites under one star plus one starless favorite give 2.
        /// </summary>
        private int CountFavoriteSystems()
        {
            HashSet<string> systems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (CelestialBody body in bodies)
            {
                if (body == null || !Config.IsFavorite(body.bodyName))
                {
                    continue;
                }

                CelestialBody star = FindSystemStar(body);
                systems.Add(star != null ? star.bodyName : "AUTRES");
            }

            return systems.Count;
        }

        /// <summary>
        /// Builds a plain-text report with one "Label : value" line per item; absent references
        /// print "None" instead of failing. "Configuration : Release" is a fixed string, not read
        /// from the build.
        /// </summary>
        private string BuildDiagnostic()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("PlanetFocus Diagnostic");
            builder.AppendLine("Version : " + ModVersion);
            builder.AppendLine("Build : " + BuildNumber);
            builder.AppendLine("Configuration : Release");
            // Local time in 24-hour format.
            builder.AppendLine("Date : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("Scene : " + HighLogic.LoadedScene.ToString());
            builder.AppendLine("Bodies : " + bodies.Count.ToString());
            builder.AppendLine("Favorites : " + CountFavoriteBodies().ToString());
            builder.AppendLine("Selected : " + (selectedBody != null ? selectedBody.bodyName : "None"));
            builder.AppendLine("Active vessel : " + (FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.vesselName : "None"));
            // The vessel and its mainBody are checked in order, so either being null prints
            // "None".
            builder.AppendLine("Active body : " + (FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.mainBody != null ? FlightGlobals.ActiveVessel.mainBody.bodyName : "None"));
            builder.AppendLine("Map view : " + (MapView.MapIsEnabled ? "Enabled" : "Disabled"));
            builder.AppendLine("Window : " + (visible ? "Visible" : "Hidden"));
            builder.AppendLine("Shortcut : " + Config.ToggleKey.ToString());
            builder.AppendLine("Search : " + (Config.ShowSearch ? "Visible" : "Hidden"));
            builder.AppendLine("Favorites section : " + (Config.ShowFavorites ? "Visible" : "Hidden"));
            builder.AppendLine("Body icons : " + (Config.ShowBodyIcons ? "Visible" : "Hidden"));
            builder.AppendLine("Active-vessel icon : " + (Config.ShowActiveBodyIndicator ? "Visible" : "Hidden"));
            builder.AppendLine("PlanetFocus.log : " + (File.Exists(LogFile) ? "Present" : "Absent"));
            builder.AppendLine("Log path : " + LogFile);
            builder.AppendLine("Session : " + sessionId);
            builder.AppendLine("Last action : " + lastAction);
            builder.AppendLine("Runtime state : " + BuildRuntimeState());
            builder.AppendLine("Favorite list : " + BuildFavoriteList());
            // Default float ToString follows the current culture, so decimals may use a comma and
            // run into the comma separators.
            builder.AppendLine("Window rect : " + windowRect.x.ToString() + "," + windowRect.y.ToString() + "," + windowRect.width.ToString() + "," + windowRect.height.ToString());
            builder.AppendLine("Config last operation : " + Config.LastOperation);
            builder.AppendLine("Config last error : " + (string.IsNullOrEmpty(Config.LastError) ? "None" : Config.LastError));
            builder.AppendLine("Texture status : " + PlanetFocusTheme.BuildTextureStatus());
            builder.AppendLine("Grouped system view : " + (Config.HierarchicalSystems ? "Enabled" : "Disabled"));
            builder.AppendLine("Detected systems : " + GetSystemStars().Count.ToString());
            builder.AppendLine("View mode : " + (Config.HierarchicalSystems ? "Grouped" : "Classic"));
            builder.AppendLine("Missing textures : " + PlanetFocusTheme.BuildMissingTextureStatus());
            return builder.ToString();
        }

        /// <summary>
        /// lastAction and the request log line are written before the log is read, so that write
        /// happens first.
        /// </summary>
        private string ReadPlanetFocusLogs()
        {
            lastAction = "CopyLogs";
            WritePlanetFocusLog("SUPPORT | Copy logs requested");

            return ReadDedicatedPlanetFocusLog();
        }

        /// <summary>
        /// A click only flips waitingForShortcut and clears the message; it does not read a key.
        /// Search focus is dropped so keyboard input stops going to the search field while a key is
        /// awaited.
        /// </summary>
        private void DrawShortcutSetting()
        {
            GUILayout.Label("OUVERTURE / FERMETURE", PlanetFocusTheme.Footer);

            if (GUILayout.Button(waitingForShortcut ? "APPUYEZ SUR UNE LETTRE..." : "RACCOURCI : " + Config.ToggleKey.ToString(), PlanetFocusTheme.BodyButton, GUILayout.Height(28)))
            {
                waitingForShortcut = !waitingForShortcut;
                shortcutMessage = "";
                searchHasFocus = false;
                GUI.FocusControl("");
            }

            if (!string.IsNullOrEmpty(shortcutMessage))
            {
                GUILayout.Space(4);
                GUILayout.Label(shortcutMessage, PlanetFocusTheme.BodyButton, GUILayout.Height(24));
            }
        }

        /// <summary>
        /// Lets DrawSettingToggle write any boolean setting without knowing which field it is.
        /// </summary>
        private delegate void SettingSetter(bool value);

        private void DrawSettingToggle(string label, bool currentValue, SettingSetter setter)
        {
            // GUILayout.Toggle returns the state after this event; comparing it with the input
            // detects a click.
            bool value = GUILayout.Toggle(currentValue, label, GUILayout.Height(28));

            if (value == currentValue)
            {
                return;
            }

            // Runs only on the frame the value changed, so the config file is not rewritten every
            // frame.
            setter(value);
            Config.Save();
        }

        private void DrawCloseButton()
        {
            // Placed from the window's right edge in window-local coordinates; for a 400-wide
            // window, a 24-wide button and a 6 right margin, x is 370.
            Rect closeRect = new Rect(windowRect.width - CloseButtonWidth - CloseButtonRight, CloseButtonTop, CloseButtonWidth, CloseButtonHeight);
            bool hovered = closeRect.Contains(Event.current.mousePosition);
            if (hovered)
            {
                // The hover background is drawn before the button and the icon, so the icon stays
                // on top.
                DrawTitleBarHoverBackground(closeRect, new Color(0.45f, 0.08f, 0.08f, 0.82f));
            }

            // GUIStyle.none makes the button invisible; it only captures the click, and the icon
            // is drawn over it.
            bool pressed = GUI.Button(closeRect, GUIContent.none, GUIStyle.none);
            DrawCenteredTexture(closeRect, PlanetFocusTheme.CloseIconTexture, TitleBarIconSize);

            if (!pressed)
            {
                return;
            }

            // Visibility is stored in Config and saved so the hidden state persists.
            visible = false;
            Config.WindowVisible = false;
            Config.Save();
        }

        private void DrawSearchBar()
        {
            // Fixed-height row split into a text field and a 24-wide trailing slot with a 4-pixel
            // gap; a 300-wide row gives a 272-wide field, and the field never goes below 20.
            Rect rowRect = GUILayoutUtility.GetRect(1f, SearchHeight, GUILayout.ExpandWidth(true), GUILayout.Height(SearchHeight), GUILayout.MinHeight(SearchHeight), GUILayout.MaxHeight(SearchHeight));
            Rect fieldRect = new Rect(rowRect.x, rowRect.y, Mathf.Max(20f, rowRect.width - 24f - 4f), SearchHeight);
            Rect trailingRect = new Rect(rowRect.xMax - 24f, rowRect.y, 24f, SearchHeight);
            // The name must be set right before TextField so focus can later be checked by that
            // name.
            GUI.SetNextControlName(SearchControlName);

            // Input is capped at 64 characters.
            string nextValue = GUI.TextField(fieldRect, searchText, 64);

            if (nextValue != searchText)
            {
                searchText = nextValue;
                // Scroll resets on every text change so the filtered list starts at its top.
                scroll = Vector2.zero;
            }

            // Focus is read after the field is drawn in this same event.
            searchHasFocus = GUI.GetNameOfFocusedControl() == SearchControlName;

            // Empty text shows the search icon and, only while unfocused, the placeholder so it
            // never overlays the caret; non-empty text turns the trailing slot into a clear
            // button.
            if (string.IsNullOrEmpty(searchText))
            {
                if (PlanetFocusTheme.SearchTexture != null)
                {
                    GUI.DrawTexture(
                        new Rect(
                            trailingRect.x + (trailingRect.width - SearchIconSize) * 0.5f,
                            trailingRect.y + (trailingRect.height - SearchIconSize) * 0.5f,
                            SearchIconSize,
                            SearchIconSize),
                        PlanetFocusTheme.SearchTexture,
                        ScaleMode.ScaleToFit,
                        true);
                }

                if (!searchHasFocus)
                {
                    GUI.Label(new Rect(fieldRect.x + 7, fieldRect.y, Mathf.Max(10f, fieldRect.width - 12f), fieldRect.height), "Rechercher...");
                }
            }
            else
            {
                // The button is drawn before the icon so the icon sits above the button style, and
                // the click is acted on only after both are drawn.
                bool clear = GUI.Button(trailingRect, GUIContent.none, PlanetFocusTheme.CloseButton);
                DrawCenteredTexture(trailingRect, PlanetFocusTheme.ClearSearchTexture, 18f);

                if (clear)
                {
                    ClearSearch();
                }
            }
        }

        /// <summary>
        /// Layout-based version of the field with the same 64-character cap, scroll reset and focus
        /// tracking; the placeholder and clear button rely on it being the last layout control
        /// drawn.
        /// </summary>
        private void DrawSearchTextField()
        {
            GUI.SetNextControlName(SearchControlName);

            string nextValue = GUILayout.TextField(searchText, 64, GUILayout.Height(24), GUILayout.ExpandWidth(true));

            if (nextValue != searchText)
            {
                searchText = nextValue;
                scroll = Vector2.zero;
            }

            searchHasFocus = GUI.GetNameOfFocusedControl() == SearchControlName;
        }

        private void DrawSearchIconSlot()
        {
            // An empty 24x24 label reserves the layout cell even when no texture exists, so the
            // row keeps its width; GetLastRect then returns that cell for centering the icon.
            GUILayout.Label(GUIContent.none, GUILayout.Width(24), GUILayout.Height(24));

            Rect iconSlot = GUILayoutUtility.GetLastRect();

            if (PlanetFocusTheme.SearchTexture == null)
            {
                return;
            }

            GUI.DrawTexture(
                new Rect(
                    iconSlot.x + (iconSlot.width - SearchIconSize) * 0.5f,
                    iconSlot.y + (iconSlot.height - SearchIconSize) * 0.5f,
                    SearchIconSize,
                    SearchIconSize),
                PlanetFocusTheme.SearchTexture,
                ScaleMode.ScaleToFit,
                true);
        }

        private void DrawClearSearchButton()
        {
            bool clear = GUILayout.Button(GUIContent.none, PlanetFocusTheme.CloseButton, GUILayout.Width(24), GUILayout.Height(24));
            // GetLastRect must be read right after the button, before any other layout control, to
            // center the icon on it.
            DrawCenteredTexture(GUILayoutUtility.GetLastRect(), PlanetFocusTheme.ClearSearchTexture, 18f);

            if (!clear)
            {
                return;
            }

            ClearSearch();
        }

        /// <summary>
        /// Shows the placeholder only when the field is empty and unfocused. It takes its position
        /// from GetLastRect, so it must be called directly after the layout text field; the width
        /// leaves room for the icon, a 6-pixel gap and the 24-wide slot.
        /// </summary>
        private void DrawSearchPlaceholder()
        {
            if (!string.IsNullOrEmpty(searchText))
            {
                return;
            }

            if (searchHasFocus)
            {
                return;
            }

            Rect inputRect = GUILayoutUtility.GetLastRect();

            GUI.Label(new Rect(inputRect.x + 7, inputRect.y, inputRect.width - SearchIconSize - 6f - 24f, inputRect.height), "Rechercher...");
        }

        /// <summary>
        /// Resets text, scroll and focus together; FocusControl with an empty name removes keyboard
        /// focus from the field.
        /// </summary>
        private void ClearSearch()
        {
            searchText = "";
            scroll = Vector2.zero;
            searchHasFocus = false;
            GUI.FocusControl("");
        }

        private void DrawSelectedBodyInfoPanelAnchored()
        {
            DrawSelectedBodyInfoPanel();
        }
        private void DrawSelectedBodyInfoPanel()
        {
            // Height is fixed from GetSelectedBodyInfoHeight with equal min and max so content
            // cannot resize the panel; every path, including the early return, must call
            // EndVertical.
            float panelHeight = GetSelectedBodyInfoHeight();

            GUILayout.BeginVertical(PlanetFocusTheme.ListPanel, GUILayout.Height(panelHeight), GUILayout.MinHeight(panelHeight), GUILayout.MaxHeight(panelHeight), GUILayout.ExpandHeight(false));

            if (selectedBody == null)
            {
                GUILayout.Space(12);
                GUILayout.Label("INFOS DU CORPS", PlanetFocusTheme.Footer);
                GUILayout.Space(8);
                GUILayout.Label("Sélectionnez un corps pour afficher ses informations.", PlanetFocusTheme.Footer);
                GUILayout.EndVertical();
                return;
            }

            CelestialBody body = selectedBody;
            CelestialBody parent = body.referenceBody;
            CelestialBody primary = FindSystemStar(body);
            string effectiveType = GetEffectiveBodyType(body);

            // A body with no parent, or one that is its own reference body, shows "—".
            string parentName = parent != null && parent != body ? parent.bodyName : "—";
            string primaryName = primary != null ? primary.bodyName : "—";
            string typeName = GetLocalizedBodyType(effectiveType);
            string radius = FormatDistance(body.Radius);
            // Negative surface gravity shows "—"; otherwise up to three decimals, e.g. 0.8 gives
            // "0.8 g".
            string gravity = body.GeeASL >= 0d ? body.GeeASL.ToString("0.###") + " g" : "—";
            string atmosphere = body.atmosphere ? "Oui • " + FormatDistance(body.atmosphereDepth) : "Aucune";
            string ocean = body.ocean ? "Oui" : "Non";
            // Surface state comes from the effective type, not from a flag on the body.
            bool hasSolidSurface = HasMeaningfulSolidSurface(effectiveType);
            string surfaceState = hasSolidSurface ? "Solide" : "Non solide";

            GUILayout.Label("INFOS • " + body.bodyName, PlanetFocusTheme.Footer);
            GUILayout.Label("Type : " + typeName, PlanetFocusTheme.Footer);
            GUILayout.Label("Parent : " + parentName + "   |   Système : " + primaryName, PlanetFocusTheme.Footer);
            GUILayout.Label("Rayon : " + radius + "   |   Gravité : " + gravity, PlanetFocusTheme.Footer);
            GUILayout.Label("Atmosphère : " + atmosphere, PlanetFocusTheme.Footer);
            GUILayout.Label("Océan : " + ocean + "   |   Surface : " + surfaceState, PlanetFocusTheme.Footer);
            GUILayout.Space(4);

            if (Config.ShowContextNavigation)
            {
                DrawSelectedBodyNavigation(body);

                GUILayout.Space(3);
            }

            if (GUILayout.Button(orbitalDataExpanded ? "▼ DONNÉES ORBITALES" : "▶ DONNÉES ORBITALES", PlanetFocusTheme.BodyButton, GUILayout.Height(22)))
            {
                orbitalDataExpanded = !orbitalDataExpanded;
                lastAction = orbitalDataExpanded ? "BodyOrbitalInfoOpened" : "BodyOrbitalInfoClosed";
                // The log records window and list heights computed after the flip, since expanding
                // changes the panel content.
                WritePlanetFocusLog("BODY_INFO_ORBITAL | Body=" + body.bodyName + " | Expanded=" + orbitalDataExpanded.ToString() + " | WindowHeight=" + GetNormalWindowHeight().ToString() + " | BodyListHeight=" + GetAdaptiveBodyListHeight().ToString());
            }

            if (orbitalDataExpanded)
            {
                GUILayout.Space(4);
                DrawOrbitalBodyInfo(body, effectiveType);
            }

            GUILayout.EndVertical();
        }

        private void DrawOrbitalBodyInfo(CelestialBody body, string effectiveType)
        {
            GUILayout.Space(4);

            // SOI is shown only when positive and finite; rotation only when positive.
            string soi = body.sphereOfInfluence > 0d && !double.IsInfinity(body.sphereOfInfluence)
                ? FormatDistance(body.sphereOfInfluence)
                : "—";
            string rotation = body.rotationPeriod > 0d ? FormatDuration(body.rotationPeriod) : "—";

            GUILayout.Label("SOI : " + soi + "   |   Rotation : " + rotation, PlanetFocusTheme.Footer);

            Orbit orbit = body.orbit;

            // Orbit figures need an orbit and a distinct parent; a root body gets a single dash
            // line instead.
            if (orbit != null && body.referenceBody != null && body.referenceBody != body)
            {
                GUILayout.Label("Orbite : " + FormatDistance(orbit.semiMajorAxis) + "   |   Période : " + FormatDuration(orbit.period), PlanetFocusTheme.Footer);
                GUILayout.Label("Inclinaison : " + orbit.inclination.ToString("0.##") + "°   |   Excentricité : " + orbit.eccentricity.ToString("0.###"), PlanetFocusTheme.Footer);
            }
            else
            {
                GUILayout.Label("Orbite autour d'un parent : —", PlanetFocusTheme.Footer);
            }

            // Low-orbit data is skipped for stars, black holes, wormholes and technical bodies,
            // and for any body with non-positive radius or gravitational parameter, since the
            // speed formula needs both.
            bool canComputeLowOrbit = effectiveType != "Star" && effectiveType != "BlackHole" && effectiveType != "Wormhole" && effectiveType != "TechnicalBody" && body.Radius > 0d && body.gravParameter > 0d;

            if (!canComputeLowOrbit)
            {
                GUILayout.Label("Données d'orbite basse : non applicables", PlanetFocusTheme.Footer);
                return;
            }

            double referenceAltitude = GetLowOrbitReferenceAltitude(body);
            string altitudeText = body.atmosphere
                ? "≥ " + FormatDistance(referenceAltitude)
                : "Pas de limite atmos. • réf. " + FormatDistance(referenceAltitude);

            GUILayout.Label("Orbite basse : " + altitudeText, PlanetFocusTheme.Footer);

            double speedRadius = body.Radius + referenceAltitude;
            // Circular speed is sqrt(GM / r) with r = radius + reference altitude; GM 3.5316e12
            // and r 670000 m give about 2296 m/s.
            double circularSpeed = speedRadius > 0d ? Math.Sqrt(body.gravParameter / speedRadius) : 0d;

            GUILayout.Label("Vitesse circulaire : " + (circularSpeed > 0d ? circularSpeed.ToString("0") + " m/s" : "—") + "   @ " + FormatDistance(referenceAltitude), PlanetFocusTheme.Footer);
        }

        private void DrawSelectedBodyNavigation(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            CelestialBody parent = body.referenceBody;
            bool hasParent = parent != null && parent != body;
            List<CelestialBody> children = GetDirectChildren(body, false);
            // The incoming GUI.enabled state is saved and restored so disabling these buttons does
            // not leak to controls drawn later.
            bool previousEnabled = GUI.enabled;

            GUILayout.BeginHorizontal();
            // Back is disabled at the start of history; parent is disabled when there is no
            // distinct parent; forward is disabled at the end.
            GUI.enabled = CanNavigateHistoryBack();

            if (GUILayout.Button("◀", PlanetFocusTheme.BodyButton, GUILayout.Width(34), GUILayout.Height(22)))
            {
                NavigateHistory(-1);
            }

            GUI.enabled = hasParent;
            if (GUILayout.Button(hasParent ? "↑ " + parent.bodyName : "↑ —", PlanetFocusTheme.BodyButton, GUILayout.Height(22), GUILayout.ExpandWidth(true)))
            {
                FocusBodyFromHierarchy(parent);
            }

            GUI.enabled = previousEnabled;
            // The child count is drawn with the original enabled state so it never appears greyed
            // out.
            GUILayout.Label(children.Count.ToString() + " SAT.", PlanetFocusTheme.Footer, GUILayout.Width(62), GUILayout.Height(22));

            GUI.enabled = CanNavigateHistoryForward();
            if (GUILayout.Button("▶", PlanetFocusTheme.BodyButton, GUILayout.Width(34), GUILayout.Height(22)))
            {
                NavigateHistory(1);
            }

            GUI.enabled = previousEnabled;
            GUILayout.EndHorizontal();
        }

        private bool CanNavigateHistoryBack()
        {
            // Requires at least two entries and a current position past the first.
            return navigationHistoryIndex > 0 && navigationHistory.Count > 1;
        }

        private bool CanNavigateHistoryForward()
        {
            // An index of -1, as with empty history, disables forward as well.
            return navigationHistoryIndex >= 0 && navigationHistoryIndex < navigationHistory.Count - 1;
        }

        /// <summary>
        /// direction is -1 for back and +1 for forward. A target outside the list or a null entry
        /// leaves the index unchanged.
        /// </summary>
        private void NavigateHistory(int direction)
        {
            int targetIndex = navigationHistoryIndex + direction;

            if (targetIndex < 0 || targetIndex >= navigationHistory.Count)
            {
                return;
            }

            CelestialBody body = navigationHistory[targetIndex];

            if (body == null)
            {
                return;
            }

            navigationHistoryIndex = targetIndex;
            // The flag is true only while FocusBodyFromHierarchy runs and is reset in finally even
            // if that call throws, so a move through history is marked as not a new entry.
            suppressNavigationHistoryRecord = true;

            try
            {
                FocusBodyFromHierarchy(body);
            }
            finally
            {
                suppressNavigationHistoryRecord = false;
            }
        }

        /// <summary>
        /// Works like browser history: focusing the current entry again does nothing; otherwise
        /// forward entries are dropped, the body is appended and becomes current. From [A,B,C] at
        /// index 1, recording D gives [A,B,D] at index 2; with index -1 and three entries,
        /// RemoveRange(0,3) clears the list first.
        /// </summary>
        private void RecordNavigationHistory(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            if (navigationHistoryIndex >= 0 && navigationHistoryIndex < navigationHistory.Count && navigationHistory[navigationHistoryIndex] == body)
            {
                return;
            }

            if (navigationHistoryIndex < navigationHistory.Count - 1)
            {
                navigationHistory.RemoveRange(navigationHistoryIndex + 1, navigationHistory.Count - navigationHistoryIndex - 1);
            }

            navigationHistory.Add(body);

            // At most 32 entries are kept; the oldest is dropped and the index is then set to 31.
            if (navigationHistory.Count > 32)
            {
                navigationHistory.RemoveAt(0);
            }

            navigationHistoryIndex = navigationHistory.Count - 1;
        }

        /// <summary>
        /// Keys are body names, so a null body and a body with a null name share the empty key.
        /// </summary>
        private string GetExplorerNodeKey(CelestialBody body)
        {
            if (body == null)
            {
                return string.Empty;
            }

            return body.bodyName ?? string.Empty;
        }

        private void InitializeExplorerHierarchy()
        {
            // Clearing the collapsed set shows every node expanded.
            explorerCollapsedNodes.Clear();

            List<CelestialBody> stars = GetSystemStars();

            CelestialBody selectedPrimary = selectedBody != null ? FindSystemStar(selectedBody) : null;

            if (selectedPrimary != null)
            {
                for (int i = 0; i < stars.Count; i++)
                {
                    if (stars[i] == selectedPrimary)
                    {
                        explorerSystemIndex = i;
                        break;
                    }
                }
            }

            // If the selected body's star was not found, the previous index is kept when still
            // valid, otherwise 0; with no stars at all the index still becomes 0.
            if (explorerSystemIndex < 0 || explorerSystemIndex >= stars.Count)
            {
                explorerSystemIndex = 0;
            }

            // An explorer selection made earlier is kept; selectedBody is copied only when nothing
            // is selected.
            if (explorerSelectedBody == null && selectedBody != null)
            {
                explorerSelectedBody = selectedBody;
            }
        }

        /// <summary>
        /// Mode 2 uses the delta-v workspace width, expanded or normal. If the space right of the
        /// window fits at least min(desired, 420), width is min(desired, available) clamped to
        /// 320..desired; otherwise the screen width minus 8 is clamped the same way. A 1920 screen,
        /// 400 window, 10 gap and 700 desired gives 700.
        /// </summary>
        private float GetExplorerPopupWidth()
        {
            float logicalWidth = GetLogicalScreenWidth();
            float desiredWidth = explorerMode == 2
                ? (deltaVWorkspaceExpanded ? DeltaVExpandedWidth : DeltaVWorkspaceWidth)
                : ExplorerPopupWidth;
            float availableWidthOnRightSide = logicalWidth - windowRect.width - ExplorerPopupGap - 12f;

            if (availableWidthOnRightSide >= Mathf.Min(desiredWidth, 420f))
            {
                return Mathf.Clamp(Mathf.Min(desiredWidth, availableWidthOnRightSide), 320f, desiredWidth);
            }

            return Mathf.Clamp(logicalWidth - 8f, 320f, desiredWidth);
        }

        private float GetExplorerPopupHeight()
        {
            float logicalHeight = GetLogicalScreenHeight();

            // Outside mode 2 the popup matches the main window's height.
            if (explorerMode != 2)
            {
                return windowRect.height;
            }

            float desiredHeight = deltaVWorkspaceExpanded ? DeltaVExpandedHeight : DeltaVWorkspaceHeight;

            // Clamped between min(window height, screen - 8) and max(240, screen - 8); a 1080
            // screen, 600 window and 900 desired gives 900.
            return Mathf.Clamp(desiredHeight, Mathf.Min(windowRect.height, logicalHeight - 8f), Mathf.Max(240f, logicalHeight - 8f));
        }

        private Rect GetExplorerPopupRect()
        {
            float popupHeight = GetExplorerPopupHeight();
            float popupWidth = GetExplorerPopupWidth();
            // Placed to the right of the window; if that overruns the screen's 4-pixel margin it
            // flips to the left, e.g. window x 1500 width 400, gap 10, popup 500 on a 1920 screen
            // goes from 1910 to 990.
            float left = windowRect.x + windowRect.width + ExplorerPopupGap;

            if (left + popupWidth > GetLogicalScreenWidth() - 4f)
            {
                left = windowRect.x - popupWidth - ExplorerPopupGap;
            }

            left = Mathf.Clamp(left, 4f, Mathf.Max(4f, GetLogicalScreenWidth() - popupWidth - 4f));
            float top = windowRect.y;

            if (explorerMode == 2 && popupHeight > windowRect.height)
            {
                // A mode-2 popup taller than the window is centered on the window vertically
                // instead of top-aligned.
                top = windowRect.center.y - (popupHeight * 0.5f);
            }

            // Clamped so the popup stays inside a 4-pixel screen margin; the Max keeps the range
            // valid when the popup is taller than the screen.
            top = Mathf.Clamp(top, 4f, Mathf.Max(4f, GetLogicalScreenHeight() - popupHeight - 4f));

            return new Rect(left, top, popupWidth, popupHeight);
        }

        /// <summary>
        /// Null bodies are ignored. The system index moves to the body's star in the cached list
        /// and stays unchanged if the star is not found.
        /// </summary>
        private void SetExplorerContextFromBody(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            explorerSelectedBody = body;
            explorerContextBody = body;
            StartExplorerNavigationPulse(body);

            CelestialBody primary = FindSystemStar(body);
            List<CelestialBody> systems = GetExplorerCachedSystemStars();

            if (primary != null)
            {
                for (int i = 0; i < systems.Count; i++)
                {
                    if (systems[i] == primary)
                    {
                        explorerSystemIndex = i;
                        break;
                    }
                }
            }

            List<CelestialBody> children = GetDirectChildren(body, false);

            string effectiveType = GetEffectiveBodyType(body);

            // Zoom depends on type: stars and black holes 1.0, bodies with children 1.45,
            // childless bodies with a distinct parent 1.75, anything else 1.35; this order matches
            // ResolveExplorerDisplayRoot.
            if (effectiveType == "Star" || effectiveType == "BlackHole")
            {
                explorerContextZoom = 1.0f;
            }
            else if (children.Count > 0)
            {
                explorerContextZoom = 1.45f;
            }
            else if (body.referenceBody != null && body.referenceBody != body)
            {
                explorerContextZoom = 1.75f;
            }
            else
            {
                explorerContextZoom = 1.35f;
            }

            // Pan is reset so the selected body is centered; all preset zooms already fall inside
            // the 0.55–6.0 clamp.
            explorerViewPan = Vector2.zero;
            explorerViewZoom = Mathf.Clamp(explorerContextZoom, 0.55f, 6.0f);
            WritePlanetFocusLog("EXPLORER_CONTEXT_FOCUS | Body=" + body.bodyName + " | System=" + (primary != null ? primary.bodyName : "None") + " | Zoom=" + explorerViewZoom.ToString("0.00") + " | RecenterSelected=True | HeroScale=" + GetExplorerFocusedBodyScale(body, false).ToString("0.00"));
        }

        /// <summary>
        /// Without a context body the default system root is used. Stars, black holes and bodies
        /// with children are shown as the root themselves, and a childless body falls back to its
        /// distinct parent so its siblings show; otherwise the default root is used.
        /// </summary>
        private CelestialBody ResolveExplorerDisplayRoot(CelestialBody defaultSystemRoot)
        {
            if (explorerContextBody == null)
            {
                return defaultSystemRoot;
            }

            string effectiveType = GetEffectiveBodyType(explorerContextBody);

            if (effectiveType == "Star" || effectiveType == "BlackHole")
            {
                return explorerContextBody;
            }

            if (GetDirectChildren(explorerContextBody, false).Count > 0)
            {
                return explorerContextBody;
            }

            CelestialBody parent = explorerContextBody.referenceBody;

            if (parent != null && parent != explorerContextBody)
            {
                return parent;
            }

            return defaultSystemRoot;
        }

        private void DrawExplorerWindow()
        {
            Rect popupRect = GetExplorerPopupRect();
            // GUIStyle.none draws no window frame; the contents callback draws everything.
            GUI.Window(ExplorerWindowId, popupRect, DrawExplorerWindowContents, GUIContent.none, GUIStyle.none);
        }

        private void DrawExplorerWindowContents(int id)
        {
            // Window contents use window-local coordinates, so the rect is computed again and only
            // its size is used, starting at 0,0.
            Rect popupRect = GetExplorerPopupRect();
            Rect localRect = new Rect(0, 0, popupRect.width, popupRect.height);
            DrawExplorerPopup(localRect);
        }
    }
}

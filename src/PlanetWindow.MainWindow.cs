/*
 * Classifies the loaded celestial bodies for diagnostic logs, and runs the main PlanetFocus
 * window's immediate-mode GUI in the flight map view. OnGUI checks visibility and applies the UI
 * scale matrix. It then draws either the normal or the settings window, plus the optional legend
 * and explorer popups, swallows mouse events over them, clamps the window and persists its
 * position. Dragging is split across three steps: DrawWindow catches a title-bar press and records
 * an offset, LateUpdate moves the window from the mouse each frame until release, and
 * SaveWindowRectIfChanged writes the config once the drag ends and the mouse is up or the position
 * has sat idle. GetEffectiveBodyType layers black-hole, wormhole and technical-body checks over
 * BodyClassifier's category, and every log summary counts by that string.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Returns true for a body only if it passes all of these tests: it is not a black hole or
        /// wormhole, not a star or gas giant, has no solid surface, PQS, ocean or atmosphere, and
        /// at least two bodies orbit it. It must then also have surface gravity above 100 g or
        /// share an orbit with a sibling. For example, a bare body with three children and GeeASL
        /// 250 yields reason "NoSurface+NoPQS+NoAtmo+Children=3+ExtremeGeeASL=250".
        /// </summary>
        private bool IsHighConfidenceTechnicalBody(CelestialBody body, out string reason)
        {
            // Assigned before any return so the out parameter is set on every path; every false
            // result leaves it as "None".
            reason = "None";
            if (body == null)
            {
                return false;
            }
            if (SpecialBodyDetector.IsBlackHole(body) || SpecialBodyDetector.IsWormhole(body))
            {
                return false;
            }
            BodyCategory bodyCategory = BodyClassifier.Classify(body);
            if (bodyCategory == BodyCategory.Star || bodyCategory == BodyCategory.GasGiant)
            {
                return false;
            }
            // Any single physical feature disqualifies the body, so a real planet or moon cannot
            // be flagged whatever its gravity or orbit.
            if (body.hasSolidSurface || body.pqsController != null || body.ocean || body.atmosphere)
            {
                return false;
            }
            // Counts direct children by scanning the whole bodies list. The body itself is
            // excluded, so a body whose reference body is itself does not count as its own child.
            int childCount = 0;
            foreach (CelestialBody candidate in bodies)
            {
                if (candidate != null && candidate != body && candidate.referenceBody == body)
                {
                    childCount++;
                }
            }
            // A body with exactly one moon stops here and is never treated as technical.
            if (childCount < 2)
            {
                return false;
            }
            if (body.GeeASL > 100.0)
            {
                reason = "NoSurface+NoPQS+NoAtmo+Children=" + childCount + "+ExtremeGeeASL=" + body.GeeASL;
                return true;
            }
            // The co-orbital test needs both an orbit and a parent; without them only the gravity
            // test above can flag the body.
            if (body.orbit != null && body.referenceBody != null)
            {
                foreach (CelestialBody sibling in bodies)
                {
                    if (sibling != null && sibling != body && sibling.referenceBody == body.referenceBody && sibling.orbit != null)
                    {
                        double semiMajorAxis = Math.Abs(body.orbit.semiMajorAxis);
                        // Tolerance is relative (1e-8 of the semi-major axis) with a floor of 1.
                        // For an axis of 5e9 it is 50; for an axis of 1e7 the relative value 0.1
                        // is raised to 1.
                        double axisTolerance = Math.Max(1.0, semiMajorAxis * 1E-08);
                        double axisDelta = Math.Abs(body.orbit.semiMajorAxis - sibling.orbit.semiMajorAxis);
                        double eccentricityDelta = Math.Abs(body.orbit.eccentricity - sibling.orbit.eccentricity);
                        double inclinationDelta = Math.Abs(body.orbit.inclination - sibling.orbit.inclination);
                        // All three orbital elements must match within tolerance. The first
                        // sibling in list order that matches is the one named in the reason.
                        if (axisDelta <= axisTolerance && eccentricityDelta <= 1E-06 && inclinationDelta <= 1E-06)
                        {
                            reason = "NoSurface+NoPQS+NoAtmo+Children=" + childCount + "+CoOrbitalSibling=" + sibling.bodyName + "+AxisDelta=" + axisDelta;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The order of checks sets precedence: a body detected as both black hole and wormhole
        /// reports "BlackHole", and "TechnicalBody" overrides the classifier. The fallback uses the
        /// BodyCategory name, which is why the log switches compare against those exact spellings.
        /// </summary>
        private string GetEffectiveBodyType(CelestialBody body)
        {
            if (body == null)
            {
                return "Unknown";
            }
            if (SpecialBodyDetector.IsBlackHole(body))
            {
                return "BlackHole";
            }
            if (SpecialBodyDetector.IsWormhole(body))
            {
                return "Wormhole";
            }
            if (IsHighConfidenceTechnicalBody(body))
            {
                return "TechnicalBody";
            }
            return BodyClassifier.Classify(body).ToString();
        }

        /// <summary>
        /// Roots are black holes or bodies classified as stars; wormholes and technical bodies are
        /// never roots by this test.
        /// </summary>
        private bool IsSystemRoot(CelestialBody body)
        {
            if (body == null)
            {
                return false;
            }
            if (SpecialBodyDetector.IsBlackHole(body))
            {
                return true;
            }
            return BodyClassifier.Classify(body) == BodyCategory.Star;
        }

        /// <summary>
        /// Tallies each body once by its effective type. It writes a French summary to the Unity
        /// log and an English one to the plugin log, then logs per-system and per-body detail.
        /// </summary>
        private void LogBodyClassificationSummary()
        {
            int starCount = 0;
            int blackHoleCount = 0;
            int wormholeCount = 0;
            int technicalCount = 0;
            int rockyPlanetCount = 0;
            int oceanPlanetCount = 0;
            int gasGiantCount = 0;
            int moonCount = 0;
            int oceanMoonCount = 0;
            int unknownCount = 0;
            foreach (CelestialBody body in bodies)
            {
                // A null entry comes back as "Unknown" and lands in default. Any category name
                // without a case here, such as a newly added BodyCategory value, is also counted
                // as unknown.
                switch (GetEffectiveBodyType(body))
                {
                    case "Star":
                        starCount++;
                        break;
                    case "BlackHole":
                        blackHoleCount++;
                        break;
                    case "Wormhole":
                        wormholeCount++;
                        break;
                    case "TechnicalBody":
                        technicalCount++;
                        break;
                    case "RockyPlanet":
                        rockyPlanetCount++;
                        break;
                    case "OceanPlanet":
                        oceanPlanetCount++;
                        break;
                    case "GasGiant":
                        gasGiantCount++;
                        break;
                    case "Moon":
                        moonCount++;
                        break;
                    case "OceanMoon":
                        oceanMoonCount++;
                        break;
                    default:
                        unknownCount++;
                        break;
                }
            }
            Debug.Log("[PlanetFocus] Corps chargés : " + bodies.Count + " | Étoiles : " + starCount + " | Trous noirs : " + blackHoleCount + " | Trous de ver : " + wormholeCount + " | Planètes rocheuses : " + rockyPlanetCount + " | Planètes océaniques : " + oceanPlanetCount + " | Géantes gazeuses : " + gasGiantCount + " | Lunes : " + moonCount + " | Lunes océaniques : " + oceanMoonCount + " | Corps techniques : " + technicalCount + " | Inconnus : " + unknownCount);
            WritePlanetFocusLog("BODY_CLASSIFICATION | Total=" + bodies.Count + " | Stars=" + starCount + " | BlackHoles=" + blackHoleCount + " | Wormholes=" + wormholeCount + " | RockyPlanets=" + rockyPlanetCount + " | OceanPlanets=" + oceanPlanetCount + " | GasGiants=" + gasGiantCount + " | Moons=" + moonCount + " | OceanMoons=" + oceanMoonCount + " | TechnicalBodies=" + technicalCount + " | Unknown=" + unknownCount);
            // The root count comes from GetSystemStars, not from the tallies above, and is logged
            // beside the star and black-hole totals so the two can be compared.
            int count = GetSystemStars().Count;
            WritePlanetFocusLog("SYSTEMS | DetectedRoots=" + count + " | Stars=" + starCount + " | BlackHoles=" + blackHoleCount + " | ViewMode=" + (Config.HierarchicalSystems ? "Grouped" : "Classic"));
            LogDetectedSystems();
            LogDetectedBodyMap();
        }

        /// <summary>
        /// For each root, counts the bodies whose FindSystemStar result is that root, grouped into
        /// broad classes. The cost is roots × bodies × one FindSystemStar call.
        /// </summary>
        private void LogDetectedSystems()
        {
            foreach (CelestialBody systemStar in GetSystemStars())
            {
                if (systemStar == null)
                {
                    continue;
                }
                int planetCount = 0;
                int moonCount = 0;
                int wormholeCount = 0;
                int technicalCount = 0;
                int nestedBlackHoleCount = 0;
                int nestedStarCount = 0;
                int unknownCount = 0;
                foreach (CelestialBody body in bodies)
                {
                    // The root itself is skipped. Stars or black holes counted below are bodies
                    // that FindSystemStar assigned to this root rather than to themselves.
                    if (body == null || body == systemStar || FindSystemStar(body) != systemStar)
                    {
                        continue;
                    }
                    string effectiveBodyType = GetEffectiveBodyType(body);
                    if (effectiveBodyType == "RockyPlanet" || effectiveBodyType == "OceanPlanet" || effectiveBodyType == "GasGiant")
                    {
                        planetCount++;
                    }
                    else if (effectiveBodyType == "Moon" || effectiveBodyType == "OceanMoon")
                    {
                        moonCount++;
                    }
                    else if (effectiveBodyType == "Wormhole")
                    {
                        wormholeCount++;
                    }
                    else if (effectiveBodyType == "TechnicalBody")
                    {
                        technicalCount++;
                    }
                    else if (effectiveBodyType == "BlackHole")
                    {
                        nestedBlackHoleCount++;
                    }
                    else if (effectiveBodyType == "Star")
                    {
                        nestedStarCount++;
                    }
                    else
                    {
                        unknownCount++;
                    }
                }
                WritePlanetFocusLog("SYSTEM | Root=" + systemStar.bodyName + " | RootType=" + GetEffectiveBodyType(systemStar) + " | Planets=" + planetCount + " | Moons=" + moonCount + " | Wormholes=" + wormholeCount + " | TechnicalBodies=" + technicalCount + " | NestedStars=" + nestedStarCount + " | NestedBlackHoles=" + nestedBlackHoleCount + " | Unknown=" + unknownCount);
            }
        }

        /// <summary>
        /// Writes one BODY_MAP line per non-null body. RawCategory appears beside Category so
        /// overrides such as TechnicalBody are visible.
        /// </summary>
        private void LogDetectedBodyMap()
        {
            foreach (CelestialBody body in bodies)
            {
                if (body == null)
                {
                    continue;
                }
                CelestialBody referenceBody = body.referenceBody;
                CelestialBody systemStar = FindSystemStar(body);
                // The "R" round-trip format keeps full double precision, so the near-equal axes
                // used by the co-orbital test can be compared from the log.
                string semiMajorAxisText = ((body.orbit == null) ? "None" : body.orbit.semiMajorAxis.ToString("R"));
                // Parent shows "None" both when there is no reference body and when a body
                // references itself.
                WritePlanetFocusLog("BODY_MAP | Name=" + body.bodyName + " | Category=" + GetEffectiveBodyType(body) + " | RawCategory=" + BodyClassifier.Classify(body).ToString() + " | Parent=" + ((referenceBody != null && referenceBody != body) ? referenceBody.bodyName : "None") + " | SystemStar=" + ((systemStar != null) ? systemStar.bodyName : "None") + " | SMA=" + semiMajorAxisText);
            }
        }

        /// <summary>
        /// Base 356 plus 156 for the info panel, with navigation and expanded-orbital extras added
        /// only while the info panel is shown. For example, info on, navigation off and orbital
        /// data collapsed gives 512.
        /// </summary>
        private float GetNormalWindowHeight()
        {
            float height = 356f;
            if (Config.ShowBodyInfo)
            {
                height += 156f;
                if (Config.ShowContextNavigation)
                {
                    height += SelectedBodyNavigationHeight;
                }
                if (selectedBody != null && orbitalDataExpanded)
                {
                    height += SelectedBodyInfoOrbitalExtraHeight;
                }
            }
            return height;
        }

        /// <summary>
        /// Applies the same conditional additions as GetNormalWindowHeight, starting from the
        /// compact panel height, so the panel and the window grow together.
        /// </summary>
        private float GetSelectedBodyInfoHeight()
        {
            float height = SelectedBodyInfoCompactHeight;
            if (Config.ShowBodyInfo)
            {
                if (Config.ShowContextNavigation)
                {
                    height += SelectedBodyNavigationHeight;
                }
                if (selectedBody != null && orbitalDataExpanded)
                {
                    height += SelectedBodyInfoOrbitalExtraHeight;
                }
            }
            return height;
        }

        /// <summary>
        /// Hiding the search bar gives its 29 pixels back to the body list.
        /// </summary>
        private float GetAdaptiveBodyListHeight()
        {
            float height = NormalBodyListHeight;
            if (!Config.ShowSearch)
            {
                height += 29f;
            }
            return height;
        }

        /// <summary>
        /// Advances a drag begun in DrawWindow once per frame, reading the mouse button directly
        /// rather than waiting for a GUI event.
        /// </summary>
        private void LateUpdate()
        {
            UpdateSmoothWindowDrag();
        }

        private void OnGUI()
        {
            if (!CanDrawWindow())
            {
                return;
            }
            AdaptWindowToResolutionIfNeeded();
            // The incoming matrix is restored in finally, so an exception while drawing does not
            // leave later GUI code scaled.
            Matrix4x4 matrix = GUI.matrix;
            float effectiveUiScale = GetEffectiveUiScale();
            // The scale is multiplied onto the left of the existing matrix, so any matrix already
            // in effect is kept underneath it.
            GUI.matrix = Matrix4x4.Scale(new Vector3(effectiveUiScale, effectiveUiScale, 1f)) * matrix;
            try
            {
                PlanetFocusTheme.Initialize();
                // Theme and texture status is logged only once per instance, after Initialize has
                // loaded the theme.
                if (!themeStatusLogged)
                {
                    themeStatusLogged = true;
                    WritePlanetFocusLog("TEXTURES | " + PlanetFocusTheme.BuildTextureStatus());
                    WritePlanetFocusLog("TEXTURE_MISSING | " + PlanetFocusTheme.BuildMissingTextureStatus());
                    WritePlanetFocusLog("THEME_STATUS | " + PlanetFocusTheme.BuildActiveThemeStatus());
                }
                if (!settingsOpen)
                {
                    // The height is set before the call so the frame draws at the computed size.
                    // It is set again afterwards because windowRect is replaced by GUI.Window's
                    // return value.
                    float height = GetNormalWindowHeight();
                    windowRect.height = height;
                    windowRect = GUI.Window(WindowId, windowRect, DrawWindow, GUIContent.none, PlanetFocusTheme.Window);
                    windowRect.height = height;
                }
                else
                {
                    // Settings force a fixed size. The normal width survives in Config.WindowRect
                    // and is put back when settings close.
                    windowRect.width = SettingsWindowWidth;
                    windowRect.height = SettingsWindowHeight;
                    windowRect = GUI.Window(WindowId, windowRect, DrawWindow, GUIContent.none, PlanetFocusTheme.Window);
                    windowRect.width = SettingsWindowWidth;
                    windowRect.height = SettingsWindowHeight;
                }
                // The popups are drawn after the main window. The explorer is hidden while
                // settings are open, even if explorerOpen is still true.
                if (legendOpen)
                {
                    DrawLegendPopup();
                }
                if (explorerOpen && !settingsOpen)
                {
                    DrawExplorerWindow();
                }
                // Order matters here. Events are consumed after every window is drawn, so the hit
                // rects are current. Clamping runs before saving, so the clamped position is the
                // one written.
                ConsumeMouseEventOverPlanetFocusUi();
                KeepWindowOnScreen();
                SaveWindowRectIfChanged();
            }
            finally
            {
                GUI.matrix = matrix;
            }
        }

        /// <summary>
        /// The window can show only in the flight scene with the map view open, after
        /// initialization, and while visible is set.
        /// </summary>
        private bool CanDrawWindow()
        {
            if (HighLogic.LoadedScene != GameScenes.FLIGHT)
            {
                return false;
            }
            if (!MapView.MapIsEnabled)
            {
                return false;
            }
            if (!initialized)
            {
                return false;
            }
            return visible;
        }

        /// <summary>
        /// Works in two phases: detect a move, then save once no drag is active and either a
        /// MouseUp arrives or 0.22 s pass without change. For example, a move at t=10.00 is saved
        /// on the first OnGUI at t≥10.22, or sooner on mouse release.
        /// </summary>
        private void SaveWindowRectIfChanged()
        {
            // The NaN values act as a first-call sentinel that forces one change to be registered.
            // The 0.01 threshold ignores float jitter.
            if (float.IsNaN(lastObservedWindowX) || float.IsNaN(lastObservedWindowY) || Mathf.Abs(windowRect.x - lastObservedWindowX) > 0.01f || Mathf.Abs(windowRect.y - lastObservedWindowY) > 0.01f)
            {
                lastObservedWindowX = windowRect.x;
                lastObservedWindowY = windowRect.y;
                windowRectSavePending = true;
                windowRectLastChangeAt = Time.unscaledTime;
            }
            if (!windowRectSavePending)
            {
                return;
            }
            // Nothing is saved mid-drag; EndSmoothWindowDrag marks the save pending again when the
            // drag finishes.
            if (windowDragActive)
            {
                return;
            }
            Event current = Event.current;
            bool mouseReleased = current != null && current.rawType == EventType.MouseUp;
            bool idleElapsed = Time.unscaledTime - windowRectLastChangeAt >= 0.22f;
            if (!mouseReleased && !idleElapsed)
            {
                return;
            }
            // The stored height is always 410 whatever the current height, since the live height
            // is recomputed from the visible sections. While settings force their 300 width, the
            // saved width is kept so it can be restored when they close.
            Rect savedRect = new Rect(windowRect.x, windowRect.y, settingsOpen ? Config.WindowRect.width : windowRect.width, NormalWindowHeight);
            windowRectSavePending = false;
            // The config file is written only when the rect actually differs, so idle frames cause
            // no disk writes.
            if (savedRect != Config.WindowRect)
            {
                Config.WindowRect = savedRect;
                Config.Save();
                if (VerboseDiagnostics)
                {
                    WritePlanetFocusLog("WINDOW_POSITION_SAVED | X=" + savedRect.x + " | Y=" + savedRect.y + " | Trigger=" + (mouseReleased ? "MouseUp" : "Idle"));
                }
            }
        }

        /// <summary>
        /// Marks mouse events over any PlanetFocus surface as used, so later GUI handlers see them
        /// as consumed. The position is converted to logical coordinates to match the unscaled
        /// rects.
        /// </summary>
        private void ConsumeMouseEventOverPlanetFocusUi()
        {
            Event current = Event.current;
            if (current == null)
            {
                return;
            }
            EventType type = current.type;
            if (type != EventType.MouseDown && type != EventType.MouseUp && type != EventType.ScrollWheel && type != EventType.MouseDrag && type != EventType.MouseMove)
            {
                return;
            }
            Vector2 logicalEventMousePosition = GetLogicalEventMousePosition(current.mousePosition);
            bool overWindow = windowRect.Contains(logicalEventMousePosition);
            bool overLegend = legendOpen && GetLegendPopupRect().Contains(logicalEventMousePosition);
            bool overExplorer = explorerOpen && !settingsOpen && GetExplorerPopupRect().Contains(logicalEventMousePosition);
            if (overWindow || overLegend || overExplorer)
            {
                current.Use();
            }
        }

        /// <summary>
        /// Drag detection runs last. A title-bar button that already used the MouseDown changes the
        /// event type, so the press does not also start a drag.
        /// </summary>
        private void DrawWindow(int id)
        {
            DrawUnifiedPlanetFocusFrame();
            DrawTitleBar();
            GUILayout.Space(ContentTopSpacing);
            if (settingsOpen)
            {
                DrawSettingsPanel();
            }
            else
            {
                if (Config.ShowSearch)
                {
                    DrawSearchBar();
                    GUILayout.Space(SearchVerticalGap);
                }
                DrawBodyList();
                if (Config.ShowBodyInfo)
                {
                    GUILayout.Space(BodyInfoVerticalGap);
                    DrawSelectedBodyInfoPanelAnchored();
                }
                GUILayout.Space(8f);
                DrawAnchoredVesselButton();
            }
            HandleSmoothWindowDragInput();
        }

        /// <summary>
        /// Covers the title bar minus its right 88 pixels, where the EXP, settings and close
        /// buttons sit. The coordinates are window-local, to match the mouse position inside
        /// DrawWindow.
        /// </summary>
        private Rect GetWindowDragRect()
        {
            return new Rect(0f, 0f, windowRect.width - 88f, TitleBarHeight);
        }

        private Vector2 GetMouseGuiScreenPosition()
        {
            return GetLogicalGuiMousePosition();
        }

        /// <summary>
        /// The offset between the mouse and the window corner is taken in logical screen
        /// coordinates and held fixed for the whole drag, so the window does not jump to the
        /// cursor.
        /// </summary>
        private void HandleSmoothWindowDragInput()
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.MouseDown && current.button == 0 && GetWindowDragRect().Contains(current.mousePosition))
            {
                Vector2 mouseGuiScreenPosition = GetMouseGuiScreenPosition();
                windowDragOffset = new Vector2(mouseGuiScreenPosition.x - windowRect.x, mouseGuiScreenPosition.y - windowRect.y);
                windowDragActive = true;
                windowDragStartedAt = Time.unscaledTime;
                windowDragLastUpdateAt = Time.unscaledTime;
                windowDragHitchCount = 0;
                WritePlanetFocusLog("DRAG_START | X=" + windowRect.x + " | Y=" + windowRect.y);
                current.Use();
            }
        }

        /// <summary>
        /// Setting the last-change time to 0 makes the idle test pass at the next
        /// SaveWindowRectIfChanged, so the final position is saved at once.
        /// </summary>
        private void EndSmoothWindowDrag(string reason)
        {
            if (windowDragActive)
            {
                windowDragActive = false;
                windowRectSavePending = true;
                windowRectLastChangeAt = 0f;
                WritePlanetFocusLog("DRAG_END | Reason=" + reason + " | Duration=" + (Time.unscaledTime - windowDragStartedAt).ToString("0.000") + " | Hitches=" + windowDragHitchCount + " | X=" + windowRect.x + " | Y=" + windowRect.y);
            }
        }

        /// <summary>
        /// Ends the drag if the window can no longer show or the left button is up. Otherwise the
        /// window tracks the mouse using the stored offset.
        /// </summary>
        private void UpdateSmoothWindowDrag()
        {
            if (windowDragActive)
            {
                if (!visible || !MapView.MapIsEnabled || HighLogic.LoadedScene != GameScenes.FLIGHT)
                {
                    EndSmoothWindowDrag("WindowUnavailable");
                    return;
                }
                if (!Input.GetMouseButton(0))
                {
                    EndSmoothWindowDrag("MouseUp");
                    return;
                }
                float unscaledTime = Time.unscaledTime;
                float frameDelta = unscaledTime - windowDragLastUpdateAt;
                // A frame gap over 75 ms counts as a hitch, and only the first three per drag are
                // logged. The >0 guard skips the check before any update time has been recorded.
                if (windowDragLastUpdateAt > 0f && frameDelta > 0.075f)
                {
                    windowDragHitchCount++;
                    if (windowDragHitchCount <= 3)
                    {
                        WritePlanetFocusLog("DRAG_HITCH | Delta=" + frameDelta.ToString("0.000") + " | SearchActive=" + !string.IsNullOrWhiteSpace(searchText));
                    }
                }
                windowDragLastUpdateAt = unscaledTime;
                Vector2 mouseGuiScreenPosition = GetMouseGuiScreenPosition();
                windowRect.x = mouseGuiScreenPosition.x - windowDragOffset.x;
                windowRect.y = mouseGuiScreenPosition.y - windowDragOffset.y;
                // Clamping every frame keeps the dragged window from leaving the screen.
                KeepWindowOnScreen();
            }
        }

        /// <summary>
        /// The inner border is inset by 3 pixels on each side, so it is drawn only when both
        /// dimensions exceed 8 and the inset rect stays positive.
        /// </summary>
        private void DrawUnifiedPlanetFocusFrame()
        {
            DrawExplorerFrame(new Rect(0f, 0f, windowRect.width, windowRect.height));
            if (windowRect.width > 8f && windowRect.height > 8f)
            {
                DrawExplorerInnerBorder(new Rect(3f, 3f, windowRect.width - 6f, windowRect.height - 6f));
            }
        }

        private void DrawTitleBar()
        {
            GUI.Box(new Rect(TitleBarSideMargin, TitleBarTop, windowRect.width - 4f, TitleBarHeight), GUIContent.none, PlanetFocusTheme.TitleBar);
            DrawRaccoonIcon();
            DrawTitle();
            DrawExplorerTitleButton();
            DrawSettingsButton();
            DrawCloseButton();
        }

        /// <summary>
        /// Clicking toggles the legend. Opening it closes the explorer, so the two popups are never
        /// open together from this path.
        /// </summary>
        private void DrawRaccoonIcon()
        {
            if (PlanetFocusTheme.RaccoonTexture != null)
            {
                Rect rect = new Rect(RaccoonLeft, RaccoonTop, RaccoonSize, RaccoonSize);
                // Hover is tested before the button so the hover texture, when present, can
                // replace the normal one.
                bool hovered = rect.Contains(Event.current.mousePosition);
                bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
                Texture2D image = ((hovered && PlanetFocusTheme.RaccoonHoverTexture != null) ? PlanetFocusTheme.RaccoonHoverTexture : PlanetFocusTheme.RaccoonTexture);
                GUI.DrawTexture(rect, image, ScaleMode.ScaleToFit, alphaBlend: true);
                if (clicked)
                {
                    legendOpen = !legendOpen;
                    if (legendOpen && explorerOpen)
                    {
                        explorerOpen = false;
                        WritePlanetFocusLog("EXPLORER | Closed | Reason=LegendOpened");
                    }
                    lastAction = (legendOpen ? "LegendOpen" : "LegendClose");
                    WritePlanetFocusLog("LEGEND | " + (legendOpen ? "Opened" : "Closed"));
                    searchHasFocus = false;
                }
            }
        }

        private void DrawTitle()
        {
            GUI.Label(new Rect(TitleHorizontalReserve, TitleTop, windowRect.width - 116f, TitleHeight), "PlanetFocus", PlanetFocusTheme.Title);
        }

        private void DrawExplorerTitleButton()
        {
            // A 34×22 box placed one pixel left of the settings button, inside the right-hand area
            // excluded from dragging.
            Rect rect = new Rect(windowRect.width - CloseButtonWidth - CloseButtonRight - SettingsButtonWidth - SettingsButtonGap - 34f - 1f, 4f, 34f, 22f);
            if (rect.Contains(Event.current.mousePosition))
            {
                DrawTitleBarHoverBackground(rect, new Color(0.28f, 0.31f, 0.34f, 0.72f));
            }
            bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            // A fresh copy of the muted style is built each draw, centred and without a
            // background, so only the hover box shows behind the label.
            GUIStyle labelStyle = new GUIStyle(PlanetFocusTheme.ExplorerMutedText);
            labelStyle.alignment = TextAnchor.MiddleCenter;
            labelStyle.normal.background = null;
            GUI.Label(rect, "EXP", labelStyle);
            if (!clicked)
            {
                return;
            }
            explorerOpen = !explorerOpen;
            if (explorerOpen)
            {
                if (legendOpen)
                {
                    legendOpen = false;
                    WritePlanetFocusLog("LEGEND | Closed | Reason=ExplorerOpened");
                }

                // The explorer starts on the selected body, otherwise on the active vessel's main
                // body, otherwise on null.
                CelestialBody defaultExplorerBody = selectedBody;
                if (defaultExplorerBody == null && FlightGlobals.ActiveVessel != null)
                {
                    defaultExplorerBody = FlightGlobals.ActiveVessel.mainBody;
                }
                explorerSelectedBody = defaultExplorerBody;
                InitializeExplorerHierarchy();
            }
            lastAction = (explorerOpen ? "ExplorerOpen" : "ExplorerClose");
            WritePlanetFocusLog("EXPLORER | " + (explorerOpen ? "Opened" : "Closed") + " | Source=TitleBar");
            searchHasFocus = false;
        }

        private void DrawSettingsButton()
        {
            Rect rect = new Rect(windowRect.width - CloseButtonWidth - CloseButtonRight - SettingsButtonWidth - SettingsButtonGap, 4f, SettingsButtonWidth, SettingsButtonHeight);
            if (rect.Contains(Event.current.mousePosition))
            {
                DrawTitleBarHoverBackground(rect, new Color(0.28f, 0.31f, 0.34f, 0.72f));
            }
            bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            Rect iconRect = rect;
            iconRect.x += SettingsIconOffsetX;
            DrawCenteredTexture(iconRect, PlanetFocusTheme.SettingsTexture, TitleBarIconSize);
            if (!clicked)
            {
                return;
            }
            // Opening settings closes the explorer but leaves the legend as it is.
            settingsOpen = !settingsOpen;
            if (settingsOpen)
            {
                explorerOpen = false;
            }
            lastAction = (settingsOpen ? "SettingsOpen" : "SettingsClose");
            WritePlanetFocusLog("SETTINGS_PANEL | " + (settingsOpen ? "Opened" : "Closed"));
            // Closing restores the saved width and cancels any shortcut capture. Opening resets
            // the scroll and forces the settings size at once, rather than waiting for the next
            // OnGUI.
            if (!settingsOpen)
            {
                waitingForShortcut = false;
                shortcutMessage = "";
                windowRect.width = Config.WindowRect.width;
            }
            else
            {
                settingsScroll = Vector2.zero;
                windowRect.width = SettingsWindowWidth;
                windowRect.height = SettingsWindowHeight;
            }
            searchHasFocus = false;
            // Clears keyboard focus so a text field such as the search box does not keep typing
            // focus across the panel switch.
            GUI.FocusControl("");
        }

        private void DrawSettingsPanel()
        {
            GUILayout.BeginVertical(PlanetFocusTheme.ListPanel);
            float contentWidth = Mathf.Max(220f, 266f);
            settingsScroll = GUILayout.BeginScrollView(settingsScroll, false, true, GUILayout.Width(290f));
            GUILayout.BeginVertical(GUILayout.Width(contentWidth));
            GUILayout.Space(4f);
            GUILayout.Label("RÉGLAGES", PlanetFocusTheme.Title);
            GUILayout.Space(8f);
            DrawThemeSetting();
            GUILayout.Space(10f);
            DrawUiScaleSetting();
            GUILayout.Space(10f);
            DrawSettingToggle("Afficher les favoris", Config.ShowFavorites, delegate(bool value)
            {
                Config.ShowFavorites = value;
                WritePlanetFocusLog("SETTING | ShowFavorites=" + value);
            });
            DrawSettingToggle("Afficher l'icône du vaisseau actif", Config.ShowActiveBodyIndicator, delegate(bool value)
            {
                Config.ShowActiveBodyIndicator = value;
                WritePlanetFocusLog("SETTING | ShowActiveBodyIndicator=" + value);
            });
            DrawSettingToggle("Afficher les icônes des corps", Config.ShowBodyIcons, delegate(bool value)
            {
                Config.ShowBodyIcons = value;
                WritePlanetFocusLog("SETTING | ShowBodyIcons=" + value);
            });
            DrawSettingToggle("Afficher la recherche", Config.ShowSearch, delegate(bool value)
            {
                Config.ShowSearch = value;
                WritePlanetFocusLog("SETTING | ShowSearch=" + value);
                if (!value)
                {
                    searchHasFocus = false;
                    GUI.FocusControl("");
                }
            });
            // Collapsing the orbital data means the height logged next is recomputed without the
            // orbital extra.
            DrawSettingToggle("Afficher les informations du corps", Config.ShowBodyInfo, delegate(bool value)
            {
                Config.ShowBodyInfo = value;
                orbitalDataExpanded = false;
                WritePlanetFocusLog("SETTING | ShowBodyInfo=" + value);
                WritePlanetFocusLog("UI_LAYOUT | Reason=ShowBodyInfo | WindowHeight=" + GetNormalWindowHeight() + " | BodyListHeight=" + GetAdaptiveBodyListHeight() + " | BodyInfo=" + value + " | OrbitalExpanded=" + orbitalDataExpanded);
            });
            DrawSettingToggle("Navigation contextuelle", Config.ShowContextNavigation, delegate(bool value)
            {
                Config.ShowContextNavigation = value;
                WritePlanetFocusLog("SETTING | ShowContextNavigation=" + value);
                WritePlanetFocusLog("UI_LAYOUT | Reason=ShowContextNavigation | WindowHeight=" + GetNormalWindowHeight());
            });
            // The scroll is reset because the list layout changes between grouped and classic
            // modes.
            DrawSettingToggle("Affichage groupé par système", Config.HierarchicalSystems, delegate(bool value)
            {
                Config.HierarchicalSystems = value;
                scroll = Vector2.zero;
                WritePlanetFocusLog("SETTING | HierarchicalSystems=" + value);
                lastAction = (value ? "ViewModeGrouped" : "ViewModeClassic");
                WritePlanetFocusLog("VIEW_MODE | " + (value ? "Grouped" : "Classic"));
                LogState("ViewModeChanged");
            });
            GUILayout.Space(10f);
            DrawShortcutSetting();
            GUILayout.Space(12f);
            // Resets the config rect, then takes the rect back with its height recomputed from the
            // sections currently visible.
            if (GUILayout.Button("RÉINITIALISER LA FENÊTRE", PlanetFocusTheme.VesselButton, GUILayout.Height(29f)))
            {
                Config.ResetWindowRect();
                windowRect = Config.WindowRect;
                windowRect.height = GetNormalWindowHeight();
                scroll = Vector2.zero;
                lastAction = "WindowReset";
                WritePlanetFocusLog("WINDOW | Reset position/size | Rect=" + windowRect.x + "," + windowRect.y + "," + windowRect.width + "," + windowRect.height);
            }
            GUILayout.Space(12f);
            DrawSupportSection();
            GUILayout.Space(12f);
            // Does the same as closing through the settings button, and also clears
            // supportMessage, but writes no log line and does not set lastAction.
            if (GUILayout.Button("RETOUR", PlanetFocusTheme.BodyButton, GUILayout.Height(26f)))
            {
                settingsOpen = false;
                waitingForShortcut = false;
                shortcutMessage = "";
                supportMessage = "";
                windowRect.width = Config.WindowRect.width;
            }
            GUILayout.Space(8f);
            GUILayout.Label("Les choix sont sauvegardés automatiquement.", PlanetFocusTheme.Footer);
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Offers five presets. A value of 0 stands for automatic scaling, which follows the game's
        /// own UI scale.
        /// </summary>
        private void DrawUiScaleSetting()
        {
            GUILayout.Label("ÉCHELLE INTERFACE", PlanetFocusTheme.Footer);
            GUILayout.BeginHorizontal();
            DrawUiScaleButton("AUTO KSP", 0f);
            DrawUiScaleButton("80%", 0.8f);
            DrawUiScaleButton("100%", 1f);
            DrawUiScaleButton("125%", 1.25f);
            DrawUiScaleButton("150%", 1.5f);
            GUILayout.EndHorizontal();
            GUILayout.Label("Actuel : " + GetEffectiveUiScale().ToString("0.00") + "x  •  KSP : " + GetKspNativeUiScaleStatic().ToString("0.00") + "x  •  Écran : " + Screen.width + "×" + Screen.height, PlanetFocusTheme.Footer);
        }

        private void DrawUiScaleButton(string label, float value)
        {
            // Any stored scale at or below 0.01 selects the automatic button; the others match
            // within 0.01. A stored 1.25 shows "[125%]". Clicking the already selected button does
            // nothing.
            bool isSelected = value <= 0.01f ? Config.UiScale <= 0.01f : Mathf.Abs(Config.UiScale - value) < 0.01f;
            if (GUILayout.Button(isSelected ? ("[" + label + "]") : label, PlanetFocusTheme.BodyButton, GUILayout.Height(26f)) && !isSelected)
            {
                Config.UiScale = value;
                Config.Save();
                lastAction = "UiScaleChanged";
                WritePlanetFocusLog("SETTING | UIScale=" + (value <= 0.01f ? "Auto" : value.ToString("0.00")));
            }
        }

        /// <summary>
        /// Lays the themes out in at most two rows of three, so only the first six available themes
        /// get a button.
        /// </summary>
        private void DrawThemeSetting()
        {
            GUILayout.Label("THEME", PlanetFocusTheme.Footer);
            GUILayout.Space(3f);
            string[] availableThemes = PlanetFocusTheme.AvailableThemes;
            for (int i = 0; i < 2; i++)
            {
                GUILayout.BeginHorizontal();
                for (int j = 0; j < 3; j++)
                {
                    int index = i * 3 + j;
                    // Stops the row once the list runs out. The outer loop still opens the second
                    // row's horizontal group even when it ends up empty.
                    if (index >= availableThemes.Length)
                    {
                        break;
                    }
                    string themeName = availableThemes[index];
                    GUIStyle style = (string.Equals(Config.ThemeName, themeName, StringComparison.OrdinalIgnoreCase) ? PlanetFocusTheme.SelectedBodyButton : PlanetFocusTheme.BodyButton);
                    if (GUILayout.Button(GetThemeShortLabel(themeName), style, GUILayout.Height(24f)))
                    {
                        ApplyThemeSelection(themeName);
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(2f);
            GUILayout.Label("Actuel : " + PlanetFocusTheme.GetThemeDisplayName(Config.ThemeName), PlanetFocusTheme.Footer);
        }
    }
}

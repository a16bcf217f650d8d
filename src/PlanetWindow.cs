/*
 * Drives a Unity MonoBehaviour window that lists celestial bodies during flight, and handles its
 * logging, UI scaling and per-frame bookkeeping. Start loads the saved config, restores the window
 * rectangle and collapsed hierarchy nodes, and opens a session in a size-rotated log file. Each
 * Update outside the flight scene wipes all flight state. Inside flight, Update runs a fixed chain
 * of guards and deferred camera steps, then watches map toggles, body count, active-vessel changes
 * and shortcut keys, and reloads the body list. Deferred work is coordinated through paired
 * pending flags and unscaled-time deadlines that Update polls each frame. The effective UI scale
 * converts screen and mouse coordinates into the logical units used by windowRect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Unity IMGUI keys window state by id, so the main window and the explorer need different
        /// ids to drag and focus independently.
        /// </summary>
        private const int WindowId = 987654;
        private const int ExplorerWindowId = 987655;
        private const string ModVersion = "1.0.0";
        private const string ReleaseLabel = "Release Hardening";
        private const string BuildNumber = "20260819.197";
        private const string SearchControlName = "PlanetFocusSearch";
        private const string MapInputLockId = "PlanetFocus_MapInputGuard";
        private const float SearchHeight = 24f;
        private const float SearchIconSize = 17f;
        private const float SearchIconRightPadding = 6f;
        private const float SmallUiIconSize = 18f;
        private const float TitleBarIconSize = 11f;
        private const float FavoriteButtonWidth = 29f;
        private const float TargetButtonWidth = 29f;
        private const float VesselIconSize = 18f;
        private const float LegendPopupWidth = 198f;
        private const float LegendPopupHeight = 404f;
        private const float LegendPopupGap = 8f;
        private const float ExplorerPopupWidth = 560f;
        private const float ExplorerPopupHeight = 600f;
        private const float ExplorerPopupGap = 4f;
        private const float DeltaVWorkspaceWidth = 800f;
        private const float DeltaVWorkspaceHeight = 620f;
        private const float DeltaVExpandedWidth = 960f;
        private const float DeltaVExpandedHeight = 700f;
        private const float SelectedBodyNavigationHeight = 30f;
        /// <summary>
        /// Start forces any saved window height onto this value, so the saved height never
        /// overrides the layout height.
        /// </summary>
        private const float NormalWindowHeight = 410f;
        private const float MainFooterReserve = 22f;
        private const float VesselButtonHeight = 29f;
        private const float VesselButtonSideMargin = 6f;
        private const float VesselButtonBottomMargin = 7f;
        private const float SelectedBodyInfoCompactHeight = 150f;
        private const float SelectedBodyInfoOrbitalExtraHeight = 122f;
        private const float BodyInfoVerticalGap = 6f;
        private const float MainContentBottomReserve = 8f;
        private const float NormalBodyListHeight = 226f;
        private const float SettingsWindowWidth = 300f;
        private const float SettingsWindowHeight = 548f;
        private const float SearchVerticalGap = 5f;
        private const float AutoFrameDelay = 0.12f;
        private const float AutoFrameBodyFactor = 24f;
        private const float AutoFrameBlackHoleFactor = 4.35f;
        private const float AutoFrameStarFactor = 3.8f;
        private const float AutoFrameWormholeFactor = 3.4f;
        private const float AutoFrameVesselFactor = 5.6f;
        private const double AutoFrameNaturalRadiusDivisor = 3000d;
        private const double AutoFrameRadiusDivisor = 900d;
        private const float AutoFrameSmallBodyMinDistance = 5f;
        private const float AutoFrameStabilizeDelay = 0.1f;
        private const float ContextFocusPitchDegrees = 26f;
        private const float BodyIconColumnWidth = 24f;
        private const float BodyIconSize = 18f;
        private const float BodyRowHeight = 24f;
        private const float TitleBarHeight = 52f;
        private const float TitleBarTop = 2f;
        private const float TitleBarSideMargin = 2f;
        private const float RaccoonSize = 48f;
        private const float RaccoonLeft = 4f;
        private const float RaccoonTop = 4f;
        private const float CloseButtonWidth = 24f;
        private const float CloseButtonHeight = 22f;
        private const float CloseButtonRight = 4f;
        private const float CloseButtonTop = 4f;
        private const float SettingsButtonWidth = 24f;
        private const float SettingsButtonHeight = 22f;
        private const float SettingsButtonGap = 1f;
        private const float SettingsIconOffsetX = 1f;
        private const float TitleHorizontalReserve = 58f;
        private const float TitleTop = 10f;
        private const float TitleHeight = 36f;
        private const float ContentTopSpacing = 54f;

        /// <summary>
        /// Held in logical GUI units, screen pixels divided by the effective UI scale, as
        /// AdaptWindowToResolutionIfNeeded and the logical screen sizes assume.
        /// </summary>
        private Rect windowRect;
        private Vector2 scroll;
        private GUIStyle hiddenVerticalScrollbarStyle;
        private bool mainListScrollbarVisible;
        private Vector2 settingsScroll;
        private bool initialized;
        private bool loaded;
        private bool searchHasFocus;
        private bool settingsOpen;
        private bool legendOpen;
        private bool vesselMapCameraStateCaptured;
        private float vesselCameraMinDistance;
        private float vesselCameraMaxDistance;
        private float vesselCameraZoomScaleFactor;
        private float vesselCameraStartDistance;
        private float vesselCameraDistance;
        /// <summary>
        /// Each deferred step uses a triple: a pending flag, an unscaled-time deadline, and a
        /// camera distance captured when the step was queued. ResetSelectionWhenVesselChanges and
        /// ResetFlightState clear these triples.
        /// </summary>
        private bool vesselReturnSafetyPending;
        private float vesselReturnSafetyAt;
        private float vesselReturnSafetyDistance;
        private bool vesselSurfaceVerifyPending;
        private float vesselSurfaceVerifyAt;
        private float vesselSurfaceVerifyDistance;
        private bool orbitingReturnVerifyPending;
        private float orbitingReturnVerifyAt;
        private float orbitingReturnVerifyDistance;
        private CelestialBody pendingAutoFrameBody;
        private bool pendingAutoFrameVessel;
        private float autoFrameAt;
        private bool pendingAutoFrameStabilize;
        private float autoFrameStabilizeAt;
        private float autoFrameStabilizeDistance;
        private bool mapZoomGuardActive;
        private bool mapInputGuardActive;
        private bool mapNativeHoverGuardActive;
        private bool mapNativeHoverCandidatesReady;
        private float mapGuardReleaseAfter;
        /// <summary>
        /// Grace period for releasing map guards. It is kept apart from the layout constants
        /// because it is a time in seconds, not a size in pixels.
        /// </summary>
        private const float MapGuardReleaseGrace = 0.14f;
        private bool postAutoFrameDaySidePending;
        private float postAutoFrameDaySideAt;
        private CelestialBody postAutoFrameDaySideBody;
        private bool daySideRetryPending;
        private float daySideRetryAt;
        private CelestialBody daySideRetryBody;
        /// <summary>
        /// Serial counters for day-side focusing. A queued retry carries one serial so it can tell
        /// whether a newer focus request replaced it.
        /// </summary>
        private int daySideFocusSerial;
        private int daySideRetrySerial;
        private bool daySideVerifyPending;
        private float daySideVerifyAt;
        private CelestialBody daySideVerifyBody;
        private float mapZoomGuardSavedScale;
        private bool waitingForShortcut;
        private float ignoreShortcutUntil;
        private float nextBodyListCheckTime;
        private float nextStateSnapshotTime;
        private bool lastMapViewState;
        private bool themeStatusLogged;
        /// <summary>
        /// Together with windowRectLastChangeAt, this defers writing the window rectangle to config
        /// instead of saving on every change. AdaptWindowToResolutionIfNeeded raises it after
        /// repositioning.
        /// </summary>
        private bool windowRectSavePending;
        private float windowRectLastChangeAt;
        private bool windowDragActive;
        private float windowDragStartedAt;
        private float windowDragLastUpdateAt;
        private int windowDragHitchCount;

        private CelestialBody selectedBody;
        private bool orbitalDataExpanded;
        private bool suppressNavigationHistoryRecord;
        private bool explorerOpen;
        private CelestialBody explorerSelectedBody;
        private int explorerSystemIndex;
        private bool explorerAnimationPaused;
        private CelestialBody explorerContextBody;
        private float explorerVisualPulse;
        private float explorerVisualPulseTarget;
        private Texture2D explorerFocusedPreviewTexture;
        private string explorerFocusedPreviewBodyName = "";
        private const int ExplorerPreviewLayer = 30;
        private const int ExplorerPreviewTextureSize = 256;
        private const int ExplorerFocusedPreviewTextureSize = 768;
        private GameObject explorerPreviewCameraObject;
        private Camera explorerPreviewCamera;
        private GameObject explorerPreviewLightObject;
        private Light explorerPreviewLight;
        private Texture2D explorerStarfieldTexture;
        private CelestialBody explorerLastVisualBody;
        private bool explorerMapCameraSuppressed;
        private float explorerPauseStartedAt;
        private float explorerAccumulatedPauseTime;
        private int explorerMode;
        private CelestialBody deltaVRouteStart;
        private CelestialBody deltaVRouteEnd;
        private bool deltaVRoutePickArmed;
        private bool deltaVWorkspaceExpanded;
        private bool deltaVMapDragging;
        private bool startupBodyTargetResetComplete;
        private bool sessionBodyTargetChosenByUser;
        private bool deltaVKcalbelohUseBrightMap;
        private CelestialBody explorerAtlasLastAutoScrollBody;
        private CelestialBody explorerNavigationPulseBody;
        private const float ExplorerNavigationPulseDuration = 0.82f;
        private float explorerAtlasSmoothScrollTargetY;
        private bool explorerAtlasSmoothScrollActive;
        private const float ExplorerModeTransitionDuration = 0.24f;
        private CelestialBody explorerHierarchyCacheFirstBody;
        private Texture2D explorerPixelTexture;

        private Vessel lastActiveVessel;

        /// <summary>
        /// Appends one timestamped line to the dedicated log and keeps at most one backup. When the
        /// file grows past the size cap it becomes "&lt;log&gt;.old" and a fresh file starts. Every
        /// IO failure is caught and reported as a Unity warning, so logging never throws into
        /// Update, Start or OnDestroy.
        /// </summary>
        private static void WritePlanetFocusLog(string message)
        {
            try
            {
                Directory.CreateDirectory(LogFolder);

                // 512 × 1024 = 524288 bytes. The check runs before the append, so the live file
                // can exceed the cap by one line before it rotates.
                const long maxLogSizeInBytes = 512L * 1024L;
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > maxLogSizeInBytes)
                {
                    string oldLogFile = LogFile + ".old";
                    // File.Move throws when the destination already exists, so the older backup
                    // must be deleted first.
                    if (File.Exists(oldLogFile))
                    {
                        File.Delete(oldLogFile);
                    }

                    File.Move(LogFile, oldLogFile);
                }

                // Uses local time with second resolution. Lines written within the same second
                // share a timestamp.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine;
                File.AppendAllText(LogFile, line);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[PlanetFocus] File log unavailable : " + exception.Message);
            }
        }

        /// <summary>
        /// Builds the text shown as a log viewer: a header with version and build, then at most the
        /// last 250 lines of the log. A missing file or a read error returns a short header with a
        /// message instead of throwing.
        /// </summary>
        private static string ReadDedicatedPlanetFocusLog()
        {
            try
            {
                if (!File.Exists(LogFile))
                {
                    return "PlanetFocus Logs" + Environment.NewLine + "Version : " + ModVersion + Environment.NewLine + "Build : " + BuildNumber + Environment.NewLine + "Aucun fichier PlanetFocus.log n'existe encore.";
                }

                string[] lines = File.ReadAllLines(LogFile);
                // Tail start index. With 1000 lines, firstLine = 750 and 250 lines are shown. With
                // 100 lines, Max clamps to 0 and all 100 are shown.
                int firstLine = Math.Max(0, lines.Length - 250);
                StringBuilder text = new StringBuilder();

                text.AppendLine("PlanetFocus Logs");
                text.AppendLine("Version : " + ModVersion);
                text.AppendLine("Build : " + BuildNumber);
                text.AppendLine("Source : " + LogFile);
                text.AppendLine("Dernières lignes : " + (lines.Length - firstLine).ToString());

                for (int index = firstLine; index < lines.Length; index++)
                {
                    text.AppendLine(lines[index]);
                }

                return text.ToString();
            }
            catch (Exception exception)
            {
                return "PlanetFocus Logs" + Environment.NewLine + "Erreur de lecture : " + exception.Message;
            }
        }

        /// <summary>
        /// Scale relative to a 1920×1080 reference, taking the tighter axis so the window fits both
        /// ways. 2560×1440 gives 1.333. An ultra-wide 3840×1080 gives min(2.0, 1.0) = 1.0. 1280×720
        /// gives 0.667, which is clamped up to 0.8.
        /// </summary>
        private static float GetResolutionUiScaleStatic()
        {
            float widthScale = Screen.width / 1920f;
            float heightScale = Screen.height / 1080f;
            return Mathf.Clamp(Mathf.Min(widthScale, heightScale), 0.8f, 1.5f);
        }

        /// <summary>
        /// Reads KSP's own UI scale so the window tracks the game's UI size. It returns 1 when game
        /// scaling is off, when the value is NaN, infinite or near zero, or when reading the
        /// settings throws. Valid values are clamped to 0.8–2.0.
        /// </summary>
        private static float GetKspNativeUiScaleStatic()
        {
            try
            {
                if (!GameSettings.UIELEMENTSCALINGENABLED)
                {
                    return 1f;
                }

                float kspUiScale = GameSettings.UI_SCALE;
                if (float.IsNaN(kspUiScale) || float.IsInfinity(kspUiScale) || kspUiScale <= 0.01f)
                {
                    return 1f;
                }

                return Mathf.Clamp(kspUiScale, 0.8f, 2.0f);
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// A manual config scale above 0.01 wins and is clamped to 0.8–1.5. Zero or less means
        /// automatic, which multiplies the resolution scale by KSP's scale and clamps to 0.8–2.0.
        /// Example: 2560×1440 (1.333) with KSP at 1.2 gives 1.6 in auto mode, while a manual 1.6
        /// would be cut to 1.5.
        /// </summary>
        private static float GetEffectiveUiScaleStatic()
        {
            if (Config.UiScale > 0.01f)
            {
                return Mathf.Clamp(Config.UiScale, 0.8f, 1.5f);
            }

            float resolutionScale = GetResolutionUiScaleStatic();
            float kspNativeScale = GetKspNativeUiScaleStatic();
            return Mathf.Clamp(resolutionScale * kspNativeScale, 0.8f, 2.0f);
        }

        private float GetEffectiveUiScale()
        {
            return GetEffectiveUiScaleStatic();
        }

        /// <summary>
        /// Screen width in the same logical units as windowRect. At 1920 px and scale 1.5 this
        /// gives 1280.
        /// </summary>
        private float GetLogicalScreenWidth()
        {
            return Screen.width / GetEffectiveUiScale();
        }

        private float GetLogicalScreenHeight()
        {
            return Screen.height / GetEffectiveUiScale();
        }

        /// <summary>
        /// Input.mousePosition has a bottom-left origin, while GUI coordinates start at the
        /// top-left. Y is therefore flipped before dividing by the scale. Example: at screen height
        /// 1080, mouse y 1000 and scale 1.5, the logical y is (1080 − 1000) / 1.5 ≈ 53.3.
        /// </summary>
        private Vector2 GetLogicalGuiMousePosition()
        {
            float scale = GetEffectiveUiScale();
            return new Vector2(
                Input.mousePosition.x / scale,
                (Screen.height - Input.mousePosition.y) / scale);
        }

        /// <summary>
        /// Event.mousePosition is already top-left based, so only the scale division is needed, not
        /// the flip used for Input.mousePosition.
        /// </summary>
        private Vector2 GetLogicalEventMousePosition(Vector2 rawGuiPosition)
        {
            return rawGuiPosition / GetEffectiveUiScale();
        }

        /// <summary>
        /// Keeps the window at the same relative screen position when the resolution or effective
        /// scale changes. The first call only records a baseline and clamps the window on screen.
        /// Later calls do nothing unless the pixel size changed or the scale moved by more than
        /// 0.001. Each adaptation is logged and marks the rectangle for saving.
        /// </summary>
        private void AdaptWindowToResolutionIfNeeded()
        {
            float currentScale = GetEffectiveUiScale();
            if (lastUiScreenWidth <= 0 || lastUiScreenHeight <= 0 || lastEffectiveUiScale <= 0f)
            {
                lastUiScreenWidth = Screen.width;
                lastUiScreenHeight = Screen.height;
                lastEffectiveUiScale = currentScale;
                KeepWindowOnScreen();
                return;
            }

            bool screenChanged = lastUiScreenWidth != Screen.width || lastUiScreenHeight != Screen.height;
            bool scaleChanged = Mathf.Abs(lastEffectiveUiScale - currentScale) > 0.001f;
            if (!screenChanged && !scaleChanged)
            {
                return;
            }

            float oldLogicalWidth = lastUiScreenWidth / lastEffectiveUiScale;
            float oldLogicalHeight = lastUiScreenHeight / lastEffectiveUiScale;
            float logicalWidth = Screen.width / currentScale;
            float logicalHeight = Screen.height / currentScale;
            // The travel range for the window's corner on the old screen. Max(1) prevents division
            // by zero when the window is as wide or tall as the screen, and Clamp01 folds
            // off-screen positions back into 0–1.
            float oldMaxX = Mathf.Max(1f, oldLogicalWidth - windowRect.width);
            float oldMaxY = Mathf.Max(1f, oldLogicalHeight - windowRect.height);
            float xRatio = Mathf.Clamp01(windowRect.x / oldMaxX);
            float yRatio = Mathf.Clamp01(windowRect.y / oldMaxY);
            // Example: the old logical width is 1920 with a 300-wide window at x = 810, so the
            // ratio is 810 / 1620 = 0.5. On a new logical width of 1280, x = 0.5 × 980 = 490,
            // keeping the window centred.
            windowRect.x = xRatio * Mathf.Max(0f, logicalWidth - windowRect.width);
            windowRect.y = yRatio * Mathf.Max(0f, logicalHeight - windowRect.height);

            WritePlanetFocusLog(
                "UI_RESOLUTION_ADAPT | From=" + lastUiScreenWidth + "x" + lastUiScreenHeight +
                "@" + lastEffectiveUiScale.ToString("0.00") +
                " | To=" + Screen.width + "x" + Screen.height + "@" + currentScale.ToString("0.00") +
                " | X=" + windowRect.x.ToString("0.0") + " | Y=" + windowRect.y.ToString("0.0"));

            // The baseline is updated after the move, so the next comparison is made against the
            // new resolution and scale.
            lastUiScreenWidth = Screen.width;
            lastUiScreenHeight = Screen.height;
            lastEffectiveUiScale = currentScale;
            KeepWindowOnScreen();
            windowRectSavePending = true;
            windowRectLastChangeAt = 0f;
        }


        /// <summary>
        /// Produces a single log line of user settings. UiScale is shown as "Auto(x)" with the
        /// scale actually in effect when no manual value is set, next to both inputs that feed the
        /// auto value.
        /// </summary>
        private static string BuildSettingsSnapshot()
        {
            return "Shortcut=" + Config.ToggleKey +
                " | WindowVisible=" + Config.WindowVisible +
                " | Favorites=" + Config.ShowFavorites +
                " | FavoriteSort=" + Config.FavoriteSortMode +
                " | ActiveVesselIcon=" + Config.ShowActiveBodyIndicator +
                " | BodyIcons=" + Config.ShowBodyIcons +
                " | Search=" + Config.ShowSearch +
                " | UiScale=" + (Config.UiScale <= 0.01f ? "Auto(" + GetEffectiveUiScaleStatic().ToString("0.00") + ")" : Config.UiScale.ToString("0.00")) +
                " | ResolutionScale=" + GetResolutionUiScaleStatic().ToString("0.00") +
                " | KspUiScale=" + GetKspNativeUiScaleStatic().ToString("0.00") +
                " | KspUiScalingEnabled=" + GameSettings.UIELEMENTSCALINGENABLED +
                " | ViewMode=" + (Config.HierarchicalSystems ? "Grouped" : "Classic");
        }

        private string BuildFavoriteList()
        {
            // Sorts a copy so the order of Config.FavoriteBodies is left unchanged. Names are
            // joined case-insensitively, and "None" is returned when there are none.
            List<string> names = new List<string>(Config.FavoriteBodies);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.Count == 0 ? "None" : string.Join(",", names.ToArray());
        }

        private string BuildRuntimeState()
        {
            // Each vessel-derived field falls back to "None". mainBody gets its own null check
            // because a vessel can exist without one.
            Vessel vessel = FlightGlobals.ActiveVessel;
            string vesselName = vessel != null ? vessel.vesselName : "None";
            string vesselId = vessel != null ? vessel.id.ToString() : "None";
            string mainBody = vessel != null && vessel.mainBody != null ? vessel.mainBody.bodyName : "None";
            string situation = vessel != null ? vessel.situation.ToString() : "None";

            return "Session=" + sessionId +
                " | Scene=" + HighLogic.LoadedScene +
                " | Map=" + MapView.MapIsEnabled +
                " | Window=" + visible +
                " | SettingsOpen=" + settingsOpen +
                " | ViewMode=" + (Config.HierarchicalSystems ? "Grouped" : "Classic") +
                " | Vessel=" + vesselName +
                " | VesselId=" + vesselId +
                " | Situation=" + situation +
                " | MainBody=" + mainBody +
                " | Bodies=" + bodies.Count +
                " | Selected=" + (selectedBody != null ? selectedBody.bodyName : "None") +
                " | LastAction=" + lastAction;
        }

        /// <summary>
        /// Every state snapshot goes through here, so the reason tag makes heartbeat, map-change
        /// and vessel-change entries easy to tell apart.
        /// </summary>
        private void LogState(string reason)
        {
            WritePlanetFocusLog("STATE | Reason=" + reason + " | " + BuildRuntimeState());
        }

        /// <summary>
        /// Config.Load must run first because everything after it reads Config. The collapsed-node
        /// set is cleared before being refilled, so a repeated Start does not merge old and saved
        /// keys.
        /// </summary>
        void Start()
        {
            Config.Load();
            collapsedHierarchyNodes.Clear();
            foreach (string savedKey in Config.CollapsedHierarchyNodes)
            {
                collapsedHierarchyNodes.Add(savedKey);
            }

            windowRect = Config.WindowRect;
            // A saved height differing from the fixed height by more than half a pixel is
            // corrected and written back at once. Later loads then start from the normalized
            // rectangle.
            if (Mathf.Abs(windowRect.height - NormalWindowHeight) > 0.5f)
            {
                WritePlanetFocusLog("WINDOW | Legacy height normalized | OldHeight=" + windowRect.height + " | NewHeight=" + NormalWindowHeight);
                windowRect.height = NormalWindowHeight;
                Config.WindowRect = new Rect(windowRect.x, windowRect.y, windowRect.width, NormalWindowHeight);
                Config.Save();
            }

            visible = Config.WindowVisible;
            // Selection, tracked vessel and delta-v route start empty. The route picker begins on
            // the start body and the delta-v map is flagged to re-frame on its next draw.
            selectedBody = null;
            lastActiveVessel = null;
            deltaVRouteStart = null;
            deltaVRouteEnd = null;
            deltaVSelectingStart = true;
            deltaVMapAutoFramePending = true;
            initialized = true;
            sessionId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            lastAction = "Start";
            // Seeded with the current map state, so the first Update does not log a spurious map
            // toggle.
            lastMapViewState = MapView.MapIsEnabled;
            // The first heartbeat snapshot comes 30 seconds after start. Update then pushes the
            // deadline forward by 30 seconds each time.
            nextStateSnapshotTime = Time.unscaledTime + 30f;

            UnityEngine.Debug.Log("[PlanetFocus] démarré");
            WritePlanetFocusLog("==================================================");
            WritePlanetFocusLog("SESSION_START | PlanetFocus | Session=" + sessionId + " | Version=" + ModVersion + " | Build=" + BuildNumber);
            WritePlanetFocusLog("ENV | Unity=" + Application.unityVersion + " | OS=" + SystemInfo.operatingSystem + " | RAM_MB=" + SystemInfo.systemMemorySize + " | GPU=" + SystemInfo.graphicsDeviceName + " | VRAM_MB=" + SystemInfo.graphicsMemorySize + " | Resolution=" + Screen.width + "x" + Screen.height);
            WritePlanetFocusLog("SETTINGS | " + BuildSettingsSnapshot() + " | FavoritesList=" + BuildFavoriteList() + " | WindowRect=" + Config.WindowRect.x + "," + Config.WindowRect.y + "," + Config.WindowRect.width + "," + Config.WindowRect.height);
            WritePlanetFocusLog("CONFIG | LastOperation=" + Config.LastOperation + " | LastError=" + (string.IsNullOrEmpty(Config.LastError) ? "None" : Config.LastError));

            LogState("Startup");
        }

        /// <summary>
        /// Frees the preview cameras, lights and textures, and undoes every map camera and input
        /// guard before the component goes away. Without this, a lock or a suppressed map camera
        /// could outlive the window. The stop is logged last with a final state snapshot.
        /// </summary>
        void OnDestroy()
        {
            ReleaseExplorerPreviewResources();
            ReleaseDeltaVReferenceMapTextures();
            ReleaseExplorerMapCameraSuppression();
            ReleaseMapNativeHoverGuard();
            ReleaseMapInputGuard();
            ReleaseMapZoomGuard(MapView.MapCamera);
            lastAction = "OnDestroy";
            WritePlanetFocusLog("SESSION_STOP | Session=" + sessionId + " | Scene=" + HighLogic.LoadedScene);
            LogState("OnDestroy");
        }

        /// <summary>
        /// For up to 18 seconds after flight is ready with an active vessel, this clears any
        /// celestial-body target the vessel carries from before the session. It is skipped once the
        /// user picks a body target this session. Vessel and other non-body targets fail the cast
        /// and are left alone.
        /// </summary>
        private void ProcessStartupBodyTargetReset()
        {
            if (!startupBodyTargetResetPending || startupBodyTargetResetComplete || sessionBodyTargetChosenByUser)
            {
                return;
            }

            if (HighLogic.LoadedScene != GameScenes.FLIGHT || FlightGlobals.fetch == null || !FlightGlobals.ready)
            {
                return;
            }

            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null)
            {
                return;
            }

            // A negative eligible time means the guard window has not opened yet. The first
            // qualifying frame opens it, sets the 18-second deadline and empties the delta-v
            // route.
            if (startupBodyTargetResetEligibleTime < 0f)
            {
                startupBodyTargetResetEligibleTime = Time.unscaledTime;
                startupBodyTargetResetDeadline = Time.unscaledTime + 18f;
                startupBodyTargetLastClearTime = Time.unscaledTime;

                deltaVRouteStart = null;
                deltaVRouteEnd = null;
                deltaVSelectingStart = true;
                deltaVMapAutoFramePending = true;
                WritePlanetFocusLog("TARGET_SESSION_RESET | Startup guard opened for 18s");
            }

            // A body target found here is cleared and the route reset. The early return means the
            // guard can only finish on a frame where no body target is present.
            CelestialBody inheritedBodyTarget = vessel.targetObject as CelestialBody;
            if (inheritedBodyTarget != null)
            {
                try
                {
                    FlightGlobals.fetch.SetVesselTarget(null, false);
                    startupBodyTargetLastClearTime = Time.unscaledTime;
                    deltaVRouteStart = null;
                    deltaVRouteEnd = null;
                    deltaVSelectingStart = true;
                    WritePlanetFocusLog("TARGET_SESSION_RESET | Cleared late inherited body target=" + inheritedBodyTarget.bodyName);
                }
                catch (Exception exception)
                {
                    WritePlanetFocusLog("TARGET_SESSION_RESET | Failed=" + exception.GetType().Name + " | " + exception.Message);
                }
                return;
            }

            // After the deadline both flags switch, so the first check at the top returns on every
            // later frame and the reset never runs again this session.
            if (Time.unscaledTime >= startupBodyTargetResetDeadline)
            {
                startupBodyTargetResetPending = false;
                startupBodyTargetResetComplete = true;
                WritePlanetFocusLog("TARGET_SESSION_RESET | Startup guard complete");
            }
        }

        /// <summary>
        /// Outside the flight scene nothing but the full reset runs, every frame, so all
        /// flight-only state starts clean when flight is entered again.
        /// </summary>
        void Update()
        {
            if (HighLogic.LoadedScene != GameScenes.FLIGHT)
            {
                ResetFlightState();
                return;
            }

            // Runs the startup target reset, then the map guards, then each deferred auto-frame,
            // vessel-return and day-side step in this fixed order every frame. Each step checks
            // its own pending flag and deadline.
            ProcessStartupBodyTargetReset();
            UpdateExplorerMapCameraSuppression();
            UpdateMapZoomGuard();
            UpdateMapInputGuard();
            UpdateMapNativeHoverGuard();
            ProcessPendingAutoFrame();
            ProcessPendingAutoFrameStabilize();
            ProcessPendingVesselReturnSafety();
            ProcessPendingVesselSurfaceVerify();
            ProcessPendingOrbitingReturnVerify();
            ProcessPendingPostAutoFrameDaySide();
            ProcessPendingDaySideVerification();
            ProcessPendingDaySideRetry();

            // Edge detection: the map toggle is logged once per change, not on every frame the map
            // is open.
            bool currentMapState = MapView.MapIsEnabled;
            if (currentMapState != lastMapViewState)
            {
                lastMapViewState = currentMapState;
                lastAction = currentMapState ? "MapViewEnabled" : "MapViewDisabled";
                WritePlanetFocusLog("MAP | " + (currentMapState ? "Enabled" : "Disabled"));
                LogState("MapChange");
            }

            // Only logs changes in the raw body count, with −1 meaning no count has been seen yet.
            // Reloading the list is left to EnsureBodiesLoaded.
            if (FlightGlobals.Bodies != null)
            {
                int currentBodyCount = FlightGlobals.Bodies.Count;
                if (lastObservedBodyCount < 0)
                {
                    lastObservedBodyCount = currentBodyCount;
                }
                else if (currentBodyCount != lastObservedBodyCount)
                {
                    WritePlanetFocusLog("BODIES_CHANGED | Old=" + lastObservedBodyCount + " | New=" + currentBodyCount);
                    lastObservedBodyCount = currentBodyCount;
                }
            }

            // Runs before the shortcut handlers, so a vessel switch clears the selection before
            // input for this frame is handled.
            ResetSelectionWhenVesselChanges();
            HandleShortcutCapture();
            HandleWindowShortcut();
            EnsureBodiesLoaded();

            if (Time.unscaledTime >= nextStateSnapshotTime)
            {
                nextStateSnapshotTime = Time.unscaledTime + 30f;
                LogState("Heartbeat30s");
            }
        }

        /// <summary>
        /// Compares vessel references, so switching to another vessel or to no vessel both count as
        /// a change. Captured map camera distances, pending return and verification steps, and the
        /// selected body are discarded because they belonged to the previous vessel. Only a
        /// non-null new vessel is logged.
        /// </summary>
        private void ResetSelectionWhenVesselChanges()
        {
            if (FlightGlobals.ActiveVessel == lastActiveVessel)
            {
                return;
            }

            lastActiveVessel = FlightGlobals.ActiveVessel;
            vesselMapCameraStateCaptured = false;
            vesselCameraMinDistance = 0f;
            vesselCameraMaxDistance = 0f;
            vesselCameraZoomScaleFactor = 0f;
            vesselCameraStartDistance = 0f;
            vesselCameraDistance = 0f;
            pendingAutoFrameStabilize = false;
            autoFrameStabilizeName = "";
            vesselReturnSafetyPending = false;
            vesselReturnSafetyDistance = 0f;
            vesselReturnSafetyName = "";
            vesselReturnSafetySituation = "";
            vesselReturnSafetyBody = "";
            vesselSurfaceVerifyPending = false;
            vesselSurfaceDesiredDirection = Vector3.zero;
            vesselSurfaceVerifyDistance = 0f;
            vesselSurfaceVerifyName = "";
            orbitingReturnVerifyPending = false;
            orbitingReturnDesiredDirection = Vector3.zero;
            orbitingReturnVerifyDistance = 0f;
            orbitingReturnVerifyVessel = "";
            selectedBody = null;
            orbitalDataExpanded = false;

            if (lastActiveVessel != null)
            {
                lastAction = "VesselChanged";
                WritePlanetFocusLog(
                    "VESSEL | Active=" + lastActiveVessel.vesselName +
                    " | VesselId=" + lastActiveVessel.id +
                    " | Situation=" + lastActiveVessel.situation +
                    " | Body=" + (lastActiveVessel.mainBody != null ? lastActiveVessel.mainBody.bodyName : "None"));

                LogState("VesselChanged");
            }
        }

        /// <summary>
        /// While waiting for a new shortcut, Escape cancels and any letter A–Z becomes the toggle
        /// key and is saved immediately. Other keys are ignored. If several letters go down in one
        /// frame, the earliest in alphabetical order wins.
        /// </summary>
        private void HandleShortcutCapture()
        {
            if (!waitingForShortcut)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                waitingForShortcut = false;
                shortcutMessage = "Modification annulée.";
                lastAction = "ShortcutChangeCancelled";
                WritePlanetFocusLog("SETTING | Shortcut change cancelled");
                return;
            }

            for (KeyCode key = KeyCode.A; key <= KeyCode.Z; key++)
            {
                if (Input.GetKeyDown(key))
                {
                    KeyCode oldKey = Config.ToggleKey;
                    Config.ToggleKey = key;
                    Config.Save();
                    lastAction = "ShortcutChanged";
                    WritePlanetFocusLog("SETTING | Shortcut " + oldKey + " -> " + Config.ToggleKey);
                    // HandleWindowShortcut runs right after this in the same Update, while
                    // GetKeyDown for the new key is still true. Without this half-second block,
                    // the assigning keypress would also toggle the window.
                    ignoreShortcutUntil = Time.unscaledTime + 0.5f;
                    waitingForShortcut = false;
                    shortcutMessage = "✓ RACCOURCI ENREGISTRÉ : " + Config.ToggleKey;
                    return;
                }
            }
        }

        /// <summary>
        /// The toggle key is ignored while the search field has focus, so typing that letter into
        /// the search does not hide the window. It is also ignored during shortcut capture and its
        /// grace period. Each toggle is saved so visibility persists.
        /// </summary>
        private void HandleWindowShortcut()
        {
            if (searchHasFocus || waitingForShortcut || Time.unscaledTime < ignoreShortcutUntil)
            {
                return;
            }

            if (!Input.GetKeyDown(Config.ToggleKey))
            {
                return;
            }

            visible = !visible;
            Config.WindowVisible = visible;
            Config.Save();
            WritePlanetFocusLog("WINDOW | " + (visible ? "Visible" : "Hidden") + " | Shortcut=" + Config.ToggleKey);
        }

        /// <summary>
        /// Checks for a needed body reload at most once per second of unscaled time. A null or
        /// empty body list is skipped without changing state. A reload happens when nothing is
        /// loaded yet or when the raw count differs from the count recorded at the last load.
        /// </summary>
        private void EnsureBodiesLoaded()
        {
            if (Time.unscaledTime < nextBodyListCheckTime)
            {
                return;
            }

            nextBodyListCheckTime = Time.unscaledTime + 1f;

            if (FlightGlobals.Bodies == null)
            {
                return;
            }

            int candidateBodyCount = FlightGlobals.Bodies.Count;
            if (candidateBodyCount == 0)
            {
                return;
            }

            if (!loaded || candidateBodyCount != lastKnownBodyCount)
            {
                LoadBodies();
            }
        }

        /// <summary>
        /// Called every frame outside flight, and idempotent. It releases map guards, cancels every
        /// deferred camera step, closes the explorer and clears navigation, search and the body
        /// list.
        /// </summary>
        private void ResetFlightState()
        {
            ReleaseMapNativeHoverGuard();
            ReleaseMapInputGuard();
            ReleaseMapZoomGuard(MapView.MapCamera);
            legendOpen = false;
            vesselMapCameraStateCaptured = false;
            pendingAutoFrameBody = null;
            pendingAutoFrameVessel = false;
            pendingAutoFrameStabilize = false;
            autoFrameStabilizeName = "";
            vesselReturnSafetyPending = false;
            vesselReturnSafetyDistance = 0f;
            vesselReturnSafetyName = "";
            vesselReturnSafetySituation = "";
            vesselReturnSafetyBody = "";
            vesselSurfaceVerifyPending = false;
            vesselSurfaceDesiredDirection = Vector3.zero;
            vesselSurfaceVerifyDistance = 0f;
            vesselSurfaceVerifyName = "";
            orbitingReturnVerifyPending = false;
            orbitingReturnDesiredDirection = Vector3.zero;
            orbitingReturnVerifyDistance = 0f;
            orbitingReturnVerifyVessel = "";
            mapZoomGuardActive = false;
            mapInputGuardActive = false;
            selectedBody = null;
            orbitalDataExpanded = false;
            explorerOpen = false;
            explorerSelectedBody = null;
            explorerCollapsedNodes.Clear();
            explorerTreeScroll = Vector2.zero;
            explorerChildrenScroll = Vector2.zero;
            selectedBodyChildrenScroll = Vector2.zero;
            navigationHistory.Clear();
            navigationHistoryIndex = -1;
            suppressNavigationHistoryRecord = false;
            lastActiveVessel = null;
            loaded = false;
            bodies.Clear();
            InvalidateSmartSearchCache();
            searchText = "";
            searchHasFocus = false;
            scroll = Vector2.zero;
            // Setting the count to −1 and the check time to 0 makes EnsureBodiesLoaded reload on
            // the very first frame back in flight.
            lastKnownBodyCount = -1;
            nextBodyListCheckTime = 0f;
        }

        /// <summary>
        /// Rebuilds the body list from FlightGlobals.Bodies, clearing the detector cache, explorer
        /// selection, navigation history and search cache, since they may refer to the old body
        /// set. Null entries are skipped and the list is sorted by name, case-insensitively.
        /// </summary>
        private void LoadBodies()
        {
            SpecialBodyDetector.ClearCache();
            bodies.Clear();
            explorerCollapsedNodes.Clear();
            explorerSelectedBody = null;
            navigationHistory.Clear();
            navigationHistoryIndex = -1;
            suppressNavigationHistoryRecord = false;
            InvalidateSmartSearchCache();

            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body != null)
                {
                    bodies.Add(body);
                }
            }

            bodies.Sort(delegate(CelestialBody first, CelestialBody second)
            {
                return string.Compare(first.bodyName, second.bodyName, StringComparison.OrdinalIgnoreCase);
            });

            // Stores the raw FlightGlobals count, not bodies.Count. Otherwise a list containing
            // nulls would never match and EnsureBodiesLoaded would reload every second.
            lastKnownBodyCount = FlightGlobals.Bodies.Count;
            loaded = true;
            // Hierarchy state is restored only after the list is filled and marked loaded.
            RestoreOrInitializeHierarchyState();

            WritePlanetFocusLog("BODIES | Loaded=" + bodies.Count + " | FlightGlobals=" + FlightGlobals.Bodies.Count);
            LogBodyClassificationSummary();
        }

        /// <summary>
        /// Convenience overload for callers that only need the verdict. The classification reason
        /// is discarded.
        /// </summary>
        private bool IsHighConfidenceTechnicalBody(CelestialBody body)
        {
            string reason;
            return IsHighConfidenceTechnicalBody(body, out reason);
        }
    }
}

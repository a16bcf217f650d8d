/*
 * Keeps mouse input over the PlanetFocus window from reaching the KSP map view, and draws the
 * legend popup and keeps the window on screen. Each map guard has an update step and a release
 * step: one disables native MapObject/MapNode behaviours, one sets an InputLockManager control
 * lock, one zeroes the map camera's scroll zoom factor, and one turns the map camera off while the
 * right button is held over PlanetFocus. The native-hover and zoom guards push the shared deadline
 * mapGuardReleaseAfter forward while the cursor is over the window, so the guards stay on briefly
 * after the cursor leaves. Every release method does nothing when its guard is off, so it can be
 * called every frame. Map camera settings are saved by CaptureVesselMapCameraState and put back by
 * RestoreVesselMapCameraState, and a restore before any capture is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using KSP.UI.Screens.Mapview;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Screen size and UI scale start at -1, which no real value matches, so the first
        /// comparison against them always counts as a change.
        /// </summary>
        private int lastUiScreenWidth = -1;
        private int lastUiScreenHeight = -1;
        private float lastEffectiveUiScale = -1f;
        private bool visible = true;
        private string vesselReturnSafetyName = "";
        private string vesselReturnSafetySituation = "";
        private string vesselReturnSafetyBody = "";
        private Vector3 vesselSurfaceDesiredDirection = Vector3.zero;
        private string vesselSurfaceVerifyName = "";
        private Vector3 orbitingReturnDesiredDirection = Vector3.zero;
        private string orbitingReturnVerifyVessel = "";
        private string autoFrameStabilizeName = "";
        /// <summary>
        /// Holds only the behaviours this class switched off itself, so a release turns those back
        /// on and leaves alone any behaviour that was already disabled.
        /// </summary>
        private readonly List<Behaviour> mapNativeHoverDisabled = new List<Behaviour>();
        /// <summary>
        /// Cache of MapObject and MapNode behaviours found by the one full engine scan in
        /// UpdateMapNativeHoverGuard.
        /// </summary>
        private readonly List<Behaviour> mapNativeHoverCandidates = new List<Behaviour>();
        private Vector3 daySideVerifyDesiredDirection = Vector3.zero;
        private string shortcutMessage = "";
        private string supportMessage = "";
        private int lastKnownBodyCount = -1;
        private string sessionId = "";
        private string lastAction = "None";
        private int lastObservedBodyCount = -1;
        private string searchText = "";
        private string cachedSmartSearchQuery = "";
        private int cachedSmartSearchBodyCount = -1;
        private readonly List<SmartSearchResult> cachedSmartSearchResults = new List<SmartSearchResult>();
        /// <summary>
        /// NaN compares unequal to every float, including itself, so the first window position seen
        /// always differs from these.
        /// </summary>
        private float lastObservedWindowX = float.NaN;
        private float lastObservedWindowY = float.NaN;
        private Vector2 windowDragOffset = Vector2.zero;
        /// <summary>
        /// Used with navigationHistoryIndex; -1 goes with the empty list.
        /// </summary>
        private readonly List<CelestialBody> navigationHistory = new List<CelestialBody>();
        private int navigationHistoryIndex = -1;
        private Vector2 explorerTreeScroll = Vector2.zero;
        private Vector2 explorerChildrenScroll = Vector2.zero;
        private Vector2 selectedBodyChildrenScroll = Vector2.zero;
        /// <summary>
        /// Keys are matched ignoring case.
        /// </summary>
        private readonly HashSet<string> explorerCollapsedNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private float explorerContextZoom = 1f;
        private readonly List<Rect> explorerLabelRects = new List<Rect>();
        private readonly Dictionary<string, Texture2D> explorerScaledPreviewCache = new Dictionary<string, Texture2D>();
        private readonly HashSet<string> explorerScaledPreviewFailed = new HashSet<string>();
        private float explorerHeroViewportMinDimension = 320f;
        private bool explorerMapCameraWasEnabled = true;
        private bool explorerShowLabels = true;
        private bool explorerShowMoons = true;
        private Vector2 explorerAtlasScroll = Vector2.zero;
        private Vector2 explorerDeltaVScroll = Vector2.zero;
        private readonly Dictionary<string, Texture2D> explorerDeltaVTextureCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private bool deltaVSelectingStart = true;
        private readonly List<Rect> deltaVNodeHitRects = new List<Rect>();
        private readonly List<CelestialBody> deltaVNodeHitBodies = new List<CelestialBody>();
        private readonly HashSet<string> deltaVExpandedBranches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Vector2 deltaVMapPan = Vector2.zero;
        private float deltaVMapZoom = 1f;
        private Vector2 deltaVMapLastMouse = Vector2.zero;
        private bool deltaVMapAutoFramePending = true;
        private bool startupBodyTargetResetPending = true;
        private float startupBodyTargetResetEligibleTime = -1f;
        private float startupBodyTargetResetDeadline = -1f;
        private float startupBodyTargetLastClearTime = -1f;
        private readonly Dictionary<string, Texture2D> deltaVReferenceMapTextures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> deltaVReferenceMapLoadAttempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> deltaVReferenceMapErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> deltaVMapZoomByView = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Vector2> deltaVMapPanByView = new Dictionary<string, Vector2>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> deltaVReferenceMapOrigins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string deltaVReferenceMapManualMode = "AUTO";
        private string deltaVLastMapKey = "";
        private int explorerAtlasLastAutoScrollSystemIndex = -1;
        private float explorerNavigationPulseStartedAt = -10f;
        private float explorerModeTransitionStartedAt = -10f;
        private readonly Dictionary<CelestialBody, List<CelestialBody>> explorerHierarchyChildrenCache = new Dictionary<CelestialBody, List<CelestialBody>>();
        private readonly Dictionary<CelestialBody, int> explorerHierarchyDescendantCountCache = new Dictionary<CelestialBody, int>();
        private readonly List<CelestialBody> explorerHierarchySystemsCache = new List<CelestialBody>();
        private int explorerHierarchyCacheBodyCount = -1;
        private readonly List<Rect> explorerAtlasNodeRects = new List<Rect>();
        private float explorerViewZoom = 1f;
        private Vector2 explorerViewPan = Vector2.zero;
        private float explorerViewTilt = 42f;
        private float explorerViewRotation = -12f;
        private readonly HashSet<string> explorerRuntimeTextureProbeDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<CelestialBody> bodies = new List<CelestialBody>();
        private readonly HashSet<string> collapsedHierarchyNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Constant false, so anything gated on it stays off unless the value is edited.
        /// </summary>
        private static readonly bool VerboseDiagnostics = false;

        /// <summary>
        /// Log directory under the game root: GameData/PlanetFocus/PluginData.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(
            KSPUtil.ApplicationRootPath,
            "GameData",
            "PlanetFocus",
            "PluginData");

        private static readonly string LogFile = Path.Combine(
            LogFolder,
            "PlanetFocus.log");

        /// <summary>
        /// Plain data holder with no behaviour of its own: a body, its parent and a depth.
        /// </summary>
        private sealed class DeltaVBodyEntry
        {
            public CelestialBody Body;
            public CelestialBody Parent;
            public int Depth;
        }

        /// <summary>
        /// Plain data holder with no behaviour; SourceUv is only meaningful alongside HasSourceUv.
        /// </summary>
        private sealed class DeltaVReferenceMapDescriptor
        {
            public string Key;
            public string ViewKey;
            public string DisplayName;
            public string SourceLabel;
            public string RemoteUrl;
            public string CacheFileName;
            public string[] LocalCandidates;
            public bool SupportsRouteOverlay;
            public bool IsKcalbeloh;
            public bool HasSourceUv;
            public Rect SourceUv;
        }

        /// <summary>
        /// Plain data holder for delta-v route figures and their text; Valid flags whether the
        /// other fields hold a result.
        /// </summary>
        private sealed class DeltaVRouteResult
        {
            public bool Valid;
            public bool CrossSystem;
            public double Departure;
            public double Transfer;
            public double Arrival;
            public double Total;
            public CelestialBody CommonParent;
            public bool UsesReferenceProfile;
            public string ReferenceProfileName;
            public string ReferenceSource;
            public string Summary;
            public string Detail;
        }

        /// <summary>
        /// Disables native map hover behaviours while the cursor is over PlanetFocus, so map
        /// objects under the window do not react to it. Disabling happens once per activation, not
        /// every frame; it stays active until the map closes, the window hides, or the grace
        /// deadline passes with the cursor elsewhere.
        /// </summary>
        private void UpdateMapNativeHoverGuard()
        {
            // Never change the native hover guard while the window is being dragged.
            if (windowDragActive)
                return;

            // All three must hold; with the map closed or the window hidden the cursor test is not
            // run.
            bool overPlanetFocus = MapView.MapIsEnabled
                                  && visible
                                  && IsMouseOverPlanetFocusUi();

            // Each frame over the window moves the deadline forward. If the cursor leaves at time
            // T, the guard is released on the first frame where unscaledTime reaches T +
            // MapGuardReleaseGrace.
            if (overPlanetFocus)
                mapGuardReleaseAfter = Time.unscaledTime + MapGuardReleaseGrace;

            // Release covers a closed map, a hidden window, or an expired grace period with the
            // cursor away.
            if (!MapView.MapIsEnabled
                || !visible
                || (!overPlanetFocus && Time.unscaledTime >= mapGuardReleaseAfter))
            {
                ReleaseMapNativeHoverGuard();
                return;
            }

            // Enabling waits until the cursor is over the window.
            if (!overPlanetFocus && !mapNativeHoverGuardActive)
                return;

            // Already active: the behaviours were disabled on the activation frame and stay
            // disabled until release.
            if (mapNativeHoverGuardActive)
                return;

            // Starts a new record of disabled behaviours for this activation.
            mapNativeHoverDisabled.Clear();
            int candidates = 0;
            int disabled = 0;
            int candidateObjects = 0;
            int candidateNodes = 0;
            try
            {
                // Resources.FindObjectsOfTypeAll scans every engine object, so the
                // native candidate set is built once and reused afterwards.
                if (!mapNativeHoverCandidatesReady)
                {
                    // This call also returns inactive and non-scene objects, so the filter below
                    // picks only map object and node types.
                    Behaviour[] allBehaviours = Resources.FindObjectsOfTypeAll<Behaviour>();
                    mapNativeHoverCandidates.Clear();
                    if (allBehaviours != null)
                    {
                        for (int i = 0; i < allBehaviours.Length; i++)
                        {
                            Behaviour behaviour = allBehaviours[i];
                            if (behaviour == null)
                                continue;

                            Type type = behaviour.GetType();
                            if (type == null)
                                continue;

                            string typeName = type.Name;
                            string fullName = type.FullName ?? "";
                            // Exact, case-sensitive match on the short type name.
                            bool isMapObject = string.Equals(typeName, "MapObject", StringComparison.Ordinal);
                            // Do not catch MapView.
                            bool isMapNode = string.Equals(typeName, "MapNode", StringComparison.Ordinal)
                                             || fullName.IndexOf(".Mapview.MapNode", StringComparison.OrdinalIgnoreCase) >= 0;

                            if (isMapObject || isMapNode)
                                mapNativeHoverCandidates.Add(behaviour);
                        }
                    }
                    // Set even when nothing matched, so an empty result is kept and the scan is
                    // not repeated.
                    mapNativeHoverCandidatesReady = true;
                    WritePlanetFocusLog("MAP_NATIVE_CACHE | Built | Candidates=" + mapNativeHoverCandidates.Count.ToString());
                }

                for (int i = 0; i < mapNativeHoverCandidates.Count; i++)
                {
                    Behaviour behaviour = mapNativeHoverCandidates[i];
                    // Unity's null check is also true for destroyed objects, so entries destroyed
                    // since the scan are skipped.
                    if (behaviour == null)
                        continue;

                    Type type = behaviour.GetType();
                    if (type == null)
                        continue;

                    string typeName = type.Name;
                    string fullName = type.FullName ?? "";
                    bool isMapObject = string.Equals(typeName, "MapObject", StringComparison.Ordinal);
                    // Do not catch MapView.
                    bool isMapNode = string.Equals(typeName, "MapNode", StringComparison.Ordinal)
                                     || fullName.IndexOf(".Mapview.MapNode", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!isMapObject && !isMapNode)
                        continue;

                    candidates++;
                    if (isMapObject) candidateObjects++;
                    if (isMapNode) candidateNodes++;

                    // Hover state is cleared even on behaviours that are already disabled, so none
                    // is left in a highlighted state.
                    ForceNativeHoverExit(behaviour);

                    // Only behaviours that were enabled are switched off and recorded; one already
                    // disabled stays off after release.
                    if (behaviour.enabled)
                    {
                        behaviour.enabled = false;
                        mapNativeHoverDisabled.Add(behaviour);
                        disabled++;
                    }
                }

                // Set only after the loop completes; an exception before this leaves the flag
                // false.
                mapNativeHoverGuardActive = true;
                WritePlanetFocusLog("MAP_NATIVE_HOVER_GUARD | Enabled | Candidates="
                    + candidates.ToString()
                    + " | MapObjects=" + candidateObjects.ToString()
                    + " | MapNodes=" + candidateNodes.ToString()
                    + " | Disabled=" + disabled.ToString());
            }
            catch (Exception ex)
            {
                // ReleaseMapNativeHoverGuard runs here even though the flag is false, because its
                // early return also checks for recorded behaviours.
                WritePlanetFocusLog("ERROR | MAP_NATIVE_HOVER_GUARD_ENABLE | " + ex.GetType().Name + " | " + ex.Message);
                // Do not leave a half-enabled guard; release restores anything
                // already disabled.
                ReleaseMapNativeHoverGuard();
            }
        }

        /// <summary>
        /// Uses reflection to make a behaviour drop any hover or highlight state: calls any
        /// parameterless instance method with one of the listed names, then sets to false every
        /// bool instance field whose name mentions hover, mouse-over or highlight.
        /// </summary>
        private void ForceNativeHoverExit(Behaviour behaviour)
        {
            if (behaviour == null)
                return;

            try
            {
                Type type = behaviour.GetType();
                if (type == null)
                    return;

                string[] zeroArgMethodNames = new string[] { "OnMouseExit", "OnHoverOut", "MouseExit", "HoverOut", "Unhighlight" };
                for (int i = 0; i < zeroArgMethodNames.Length; i++)
                {
                    // Type.EmptyTypes limits the lookup to overloads without parameters; public
                    // and non-public methods are both found.
                    MethodInfo method = type.GetMethod(
                        zeroArgMethodNames[i],
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (method != null)
                        method.Invoke(behaviour, null);
                }

                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fields == null)
                    return;

                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    // Only bool fields are touched; fields of other types are left as they are,
                    // whatever their names.
                    if (field == null || field.FieldType != typeof(bool))
                        continue;

                    // Field names are lowercased first, so "isHovered" and "HighlightOn" both
                    // match.
                    string name = field.Name == null ? "" : field.Name.ToLowerInvariant();
                    if (name.IndexOf("hover") >= 0 || name.IndexOf("mouseover") >= 0 || name.IndexOf("mouse_over") >= 0 || name.IndexOf("highlight") >= 0)
                        field.SetValue(behaviour, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-enables the behaviours recorded on activation and marks the guard inactive.
        /// </summary>
        private void ReleaseMapNativeHoverGuard()
        {
            // Also runs when the flag is false but behaviours are recorded, as after a failed
            // activation.
            if (!mapNativeHoverGuardActive && mapNativeHoverDisabled.Count == 0)
                return;

            int restored = 0;
            try
            {
                for (int i = 0; i < mapNativeHoverDisabled.Count; i++)
                {
                    Behaviour behaviour = mapNativeHoverDisabled[i];
                    // Destroyed behaviours are skipped and not counted as restored.
                    if (behaviour == null)
                        continue;

                    behaviour.enabled = true;
                    restored++;
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | MAP_NATIVE_HOVER_GUARD_RELEASE | " + ex.GetType().Name + " | " + ex.Message);
            }

            // The list and flag are cleared even after an exception, so a partial restore is not
            // retried.
            mapNativeHoverDisabled.Clear();
            mapNativeHoverGuardActive = false;
            WritePlanetFocusLog("MAP_NATIVE_HOVER_GUARD | Disabled | Restored=" + restored.ToString());
        }


        /// <summary>
        /// Mouse position is in GUI coordinates; the explorer and legend popups count only while
        /// open.
        /// </summary>
        private bool IsMouseOverAnyPlanetFocusSurface(Vector2 mouseGui)
        {
            if (windowRect.Contains(mouseGui))
                return true;

            if (explorerOpen && GetExplorerPopupRect().Contains(mouseGui))
                return true;

            if (legendOpen && GetLegendPopupRect().Contains(mouseGui))
                return true;

            return false;
        }

        /// <summary>
        /// Turns off the map camera while the right mouse button is held over any PlanetFocus
        /// surface, so right-dragging inside the window does not also orbit the map camera.
        /// </summary>
        private void UpdateExplorerMapCameraSuppression()
        {
            PlanetariumCamera camera = MapView.MapCamera;
            if (camera == null || !MapView.MapIsEnabled || !visible)
            {
                ReleaseExplorerMapCameraSuppression();
                return;
            }

            Vector2 mouseGui = GetMouseGuiScreenPosition();
            bool mouseOverPlanetFocus = IsMouseOverAnyPlanetFocusSurface(mouseGui);
            // Button 1 is the right mouse button.
            bool rightMouseHeld = Input.GetMouseButton(1);

            // Suppression starts only when the right button is held over a PlanetFocus surface;
            // pressing outside and dragging in does not trigger it.
            if (!explorerMapCameraSuppressed && mouseOverPlanetFocus && rightMouseHeld)
            {
                // Saves the camera's prior enabled state so release puts that back rather than
                // forcing it on.
                explorerMapCameraWasEnabled = camera.enabled;
                camera.enabled = false;
                explorerMapCameraSuppressed = true;
                WritePlanetFocusLog("PLANETFOCUS_MAP_CAMERA_GUARD | Enabled");
                return;
            }

            // Release depends only on the button being let go; the cursor may still be over the
            // window.
            if (explorerMapCameraSuppressed && !rightMouseHeld)
                ReleaseExplorerMapCameraSuppression();
        }

        /// <summary>
        /// Restores the saved camera enabled state. It is safe to call repeatedly since it returns
        /// early when not suppressed.
        /// </summary>
        private void ReleaseExplorerMapCameraSuppression()
        {
            if (!explorerMapCameraSuppressed)
                return;

            // Errors while restoring are swallowed so the suppression flag below is still cleared.
            try
            {
                PlanetariumCamera camera = MapView.MapCamera;
                if (camera != null)
                    camera.enabled = explorerMapCameraWasEnabled;
            }
            catch
            {
            }

            explorerMapCameraSuppressed = false;
            WritePlanetFocusLog("PLANETFOCUS_MAP_CAMERA_GUARD | Disabled");
        }

        /// <summary>
        /// Puts an InputLockManager control lock on map input while the cursor is over PlanetFocus.
        /// This method does not move mapGuardReleaseAfter; it reads the deadline that the
        /// native-hover and zoom guards extend.
        /// </summary>
        private void UpdateMapInputGuard()
        {
            if (windowDragActive)
                return;

            bool overPlanetFocus = MapView.MapIsEnabled
                                  && visible
                                  && IsMouseOverPlanetFocusUi();

            // Same release rule as the native hover guard.
            if (!MapView.MapIsEnabled
                || !visible
                || (!overPlanetFocus && Time.unscaledTime >= mapGuardReleaseAfter))
            {
                ReleaseMapInputGuard();
                return;
            }

            // Enabling waits until the cursor is over the window.
            if (!overPlanetFocus && !mapInputGuardActive)
                return;

            if (mapInputGuardActive)
                return;

            try
            {
                // The control-type mask is passed as a raw numeric cast. The lock is stored under
                // MapInputLockId, which ReleaseMapInputGuard uses to remove it.
                InputLockManager.SetControlLock(
                    (ControlTypes)13510798882111488L,
                    MapInputLockId);
                mapInputGuardActive = true;
                WritePlanetFocusLog("MAP_INPUT_GUARD | Enabled | ImguiHoverGuard=True");
            }
            catch (Exception ex)
            {
                // Left false on failure so the next frame over the window tries again.
                mapInputGuardActive = false;
                WritePlanetFocusLog("ERROR | MAP_INPUT_GUARD_ENABLE | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the control lock by its id when the guard is on.
        /// </summary>
        private void ReleaseMapInputGuard()
        {
            if (!mapInputGuardActive)
                return;

            try
            {
                InputLockManager.RemoveControlLock(MapInputLockId);
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | MAP_INPUT_GUARD_RELEASE | " + ex.GetType().Name + " | " + ex.Message);
            }

            // Cleared even if removal threw, so removal is not attempted again.
            mapInputGuardActive = false;
            WritePlanetFocusLog("MAP_INPUT_GUARD | Disabled");
        }
        /// <summary>
        /// Blocks map scroll zoom over the window by setting the camera's zoomScaleFactor to zero,
        /// and restores the saved factor on release.
        /// </summary>
        private void UpdateMapZoomGuard()
        {
            // Do not touch the native camera while the window is being dragged.
            if (windowDragActive)
                return;

            PlanetariumCamera camera = MapView.MapCamera;
            if (camera == null || !MapView.MapIsEnabled || !visible)
            {
                ReleaseMapZoomGuard(camera);
                return;
            }

            // Outside the window, an active guard stays on until the grace deadline. An inactive
            // guard is not switched on by the grace period alone.
            bool overPlanetFocus = IsMouseOverPlanetFocusUi();
            if (overPlanetFocus)
                mapGuardReleaseAfter = Time.unscaledTime + MapGuardReleaseGrace;
            else if (mapZoomGuardActive && Time.unscaledTime < mapGuardReleaseAfter)
                overPlanetFocus = true;

            if (overPlanetFocus)
            {
                if (!mapZoomGuardActive)
                {
                    // Saved only on the activation frame, so the stored value is the real factor
                    // and not the 0 written below.
                    mapZoomGuardSavedScale = camera.zoomScaleFactor;
                    mapZoomGuardActive = true;
                    WritePlanetFocusLog("MAP_SCROLL_GUARD | Enabled | ZoomScale=" + mapZoomGuardSavedScale.ToString());
                }

                // Neutralise scroll zoom while the cursor is over the window.
                camera.zoomScaleFactor = 0f;
                return;
            }

            // Cursor away with the grace period over, or the guard never active; release returns
            // early in the second case.
            ReleaseMapZoomGuard(camera);
        }

        /// <summary>
        /// With a null camera the flag is still cleared but the saved zoom factor is not written
        /// back.
        /// </summary>
        private void ReleaseMapZoomGuard(PlanetariumCamera camera)
        {
            if (!mapZoomGuardActive)
                return;

            if (camera != null)
                camera.zoomScaleFactor = mapZoomGuardSavedScale;

            mapZoomGuardActive = false;
            WritePlanetFocusLog("MAP_SCROLL_GUARD | Disabled | ZoomScale=" + mapZoomGuardSavedScale.ToString());
        }

        /// <summary>
        /// Saves the map camera's distance limits, zoom factor, start distance and current distance
        /// for RestoreVesselMapCameraState, and marks the capture as taken.
        /// </summary>
        private void CaptureVesselMapCameraState()
        {
            try
            {
                PlanetariumCamera camera = MapView.MapCamera;
                // With no map camera nothing is saved and the captured flag keeps its previous
                // value.
                if (camera == null)
                    return;

                vesselCameraMinDistance = camera.minDistance;
                vesselCameraMaxDistance = camera.maxDistance;
                vesselCameraZoomScaleFactor = camera.zoomScaleFactor;
                vesselCameraStartDistance = camera.startDistance;
                vesselCameraDistance = camera.Distance;
                vesselMapCameraStateCaptured = true;

                WritePlanetFocusLog("MAP_CAMERA_CAPTURE | Min=" + vesselCameraMinDistance.ToString()
                    + " | Max=" + vesselCameraMaxDistance.ToString()
                    + " | ZoomScale=" + vesselCameraZoomScaleFactor.ToString()
                    + " | Start=" + vesselCameraStartDistance.ToString()
                    + " | Distance=" + vesselCameraDistance.ToString()
                    + " | Target=" + (camera.target != null ? camera.target.name : "None"));
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | MAP_CAMERA_CAPTURE | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the captured limits, zoom factor and start distance back to the map camera, then
        /// sets the distance. Logs the values before and after.
        /// </summary>
        private void RestoreVesselMapCameraState()
        {
            // Without an earlier capture, restoring would apply the fields' default values, so the
            // method logs a skip instead.
            if (!vesselMapCameraStateCaptured)
            {
                WritePlanetFocusLog("MAP_CAMERA_RESTORE | Skipped=NoCapture");
                return;
            }

            try
            {
                PlanetariumCamera camera = MapView.MapCamera;
                if (camera == null)
                    return;

                float beforeMin = camera.minDistance;
                float beforeMax = camera.maxDistance;
                float beforeZoom = camera.zoomScaleFactor;
                float beforeDistance = camera.Distance;

                // Limits are restored before the distance so the clamp and SetDistance work within
                // the captured range.
                camera.minDistance = vesselCameraMinDistance;
                camera.maxDistance = vesselCameraMaxDistance;
                camera.zoomScaleFactor = vesselCameraZoomScaleFactor;
                camera.startDistance = vesselCameraStartDistance;

                // The saved distance is kept inside the saved limits. Example: distance 5000 with
                // min 100 and max 3000 gives 3000; 2000 stays 2000.
                float restoredDistance = Mathf.Clamp(vesselCameraDistance, vesselCameraMinDistance, vesselCameraMaxDistance);
                camera.SetDistance(restoredDistance);

                WritePlanetFocusLog("MAP_CAMERA_RESTORE | BeforeMin=" + beforeMin.ToString()
                    + " | BeforeMax=" + beforeMax.ToString()
                    + " | BeforeZoom=" + beforeZoom.ToString()
                    + " | BeforeDistance=" + beforeDistance.ToString()
                    + " | RestoredMin=" + camera.minDistance.ToString()
                    + " | RestoredMax=" + camera.maxDistance.ToString()
                    + " | RestoredZoom=" + camera.zoomScaleFactor.ToString()
                    + " | RestoredDistance=" + restoredDistance.ToString()
                    + " | Target=" + (camera.target != null ? camera.target.name : "None"));
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | MAP_CAMERA_RESTORE | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the rect with a solid color by tinting the white texture with GUI.color. The
        /// previous color is put back so later draws are not tinted.
        /// </summary>
        private static void DrawTitleBarHoverBackground(Rect buttonRect, Color backgroundColor)
        {
            Color previousColor = GUI.color;
            GUI.color = backgroundColor;
            GUI.DrawTexture(buttonRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws a square of side textureSize centered in the container. Example: a 40x30 container
        /// and size 16 give offsets 12 and 7. A size larger than the container gives negative
        /// offsets, and the texture spills past its edges.
        /// </summary>
        private static void DrawCenteredTexture(Rect containerRect, Texture2D texture, float textureSize)
        {
            if (texture == null)
                return;

            float x = containerRect.x + ((containerRect.width - textureSize) * 0.5f);
            float y = containerRect.y + ((containerRect.height - textureSize) * 0.5f);

            GUI.DrawTexture(
                new Rect(x, y, textureSize, textureSize),
                texture,
                ScaleMode.ScaleToFit,
                true);
        }

        /// <summary>
        /// Draws the legend popup from top to bottom with a running y cursor: title, version and
        /// build, then the body icon rows, the focus-state rows, and the shortcut hints, with
        /// separators between groups.
        /// </summary>
        private void DrawLegendPopup()
        {
            Rect popup = GetLegendPopupRect();

            // Uses the window style's background texture directly when it has one; otherwise the
            // style draws the box itself.
            Texture2D windowBackground = PlanetFocusTheme.Window.normal.background;
            if (windowBackground != null)
                GUI.DrawTexture(popup, windowBackground, ScaleMode.StretchToFill, true);
            else
                GUI.Box(popup, GUIContent.none, PlanetFocusTheme.Window);

            DrawPopupBorder(popup);
            // GUIStyle.none draws nothing visible over the popup.
            GUI.Box(popup, GUIContent.none, GUIStyle.none);

            // Content is inset 12 px from the left, and label widths subtract 24 px to leave the
            // same margin on the right.
            float x = popup.x + 12f;
            float y = popup.y + TitleTop;
            GUI.Label(new Rect(x, y, popup.width - 24f, 22f), "PLANETFOCUS", PlanetFocusTheme.Title);
            y += 23f;
            GUI.Label(new Rect(x, y, popup.width - 24f, 18f), "Version " + ModVersion + "  •  " + ReleaseLabel, PlanetFocusTheme.Footer);
            y += 17f;
            GUI.Label(new Rect(x, y, popup.width - 24f, 18f), "Build " + BuildNumber, PlanetFocusTheme.Footer);
            y += 23f;
            DrawPopupSeparator(popup.x + 10f, y, popup.width - 20f);

            y += 8f;
            GUI.Label(new Rect(x, y, popup.width - 24f, 20f), "LÉGENDE", PlanetFocusTheme.Title);
            y += 23f;

            // Each row moves y down 20 px, so the nine body rows take 180 px.
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.StarIcon, "Étoile");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.RockyPlanetIcon, "Planète rocheuse");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.OceanPlanetIcon, "Planète océanique");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.GasGiantIcon, "Géante gazeuse");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.MoonIcon, "Lune");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.OceanMoonIcon, "Lune océanique");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.WormholeIcon, "Trou de ver");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.BlackHoleIcon, "Trou noir");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.TechnicalBodyIcon, "Nœud système");

            // This separator is drawn 2 px below the cursor without moving it, and y then moves by
            // 8.
            DrawPopupSeparator(popup.x + 10f, y + 2f, popup.width - 20f);
            y += 8f;
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.FocusInactiveTexture, "Cible disponible");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.FocusTexture, "Corps actuellement ciblé");
            DrawPopupLegendRow(popup, ref y, PlanetFocusTheme.VesselTexture, "Corps du vaisseau actif");

            y += 3f;
            DrawPopupSeparator(popup.x + 10f, y, popup.width - 20f);
            y += 7f;
            // The shortcut text shows the key currently set in Config.ToggleKey.
            GUI.Label(new Rect(x, y, popup.width - 24f, 16f), "[ " + Config.ToggleKey.ToString() + " ] Afficher / Masquer", PlanetFocusTheme.Footer);
            y += 18f;
            GUI.Label(new Rect(x, y, popup.width - 24f, 16f), "Cliquer sur le raton pour fermer", PlanetFocusTheme.Footer);
        }

        /// <summary>
        /// Puts the legend to the right of the window, or to its left when the right side would
        /// pass the screen edge less a 4 px margin. The result is then clamped to stay 4 px inside
        /// the screen.
        /// </summary>
        private Rect GetLegendPopupRect()
        {
            float x = windowRect.x + windowRect.width + LegendPopupGap;
            // Example with a 300 px popup and an 8 px gap on a 1920 px screen: a window at x 1500
            // with width 400 gives 1908, which overflows, so x becomes 1500 - 300 - 8 = 1192.
            if (x + LegendPopupWidth > GetLogicalScreenWidth() - 4f)
                x = windowRect.x - LegendPopupWidth - LegendPopupGap;

            // Mathf.Max keeps the upper bound at least 4 so the clamp never gets reversed bounds;
            // on a screen narrower than the popup, x is pinned to 4.
            x = Mathf.Clamp(x, 4f, Mathf.Max(4f, GetLogicalScreenWidth() - LegendPopupWidth - 4f));
            // The popup top follows the window top, clamped the same way vertically.
            float y = Mathf.Clamp(windowRect.y, 4f, Mathf.Max(4f, GetLogicalScreenHeight() - LegendPopupHeight - 4f));

            return new Rect(x, y, LegendPopupWidth, LegendPopupHeight);
        }

        /// <summary>
        /// Draws one legend row: an 18 px icon at the left and a label starting 39 px in, with a 12
        /// px right margin. A null texture leaves the icon slot empty but the row still advances y
        /// by 20.
        /// </summary>
        private static void DrawPopupLegendRow(Rect popupRect, ref float y, Texture2D texture, string label)
        {
            if (texture != null)
                GUI.DrawTexture(new Rect(popupRect.x + 12f, y + 1f, 18f, 18f), texture, ScaleMode.ScaleToFit, true);

            GUI.Label(new Rect(popupRect.x + 39f, y, popupRect.width - 51f, 20f), label, PlanetFocusTheme.LegendLabel);
            y += 20f;
        }

        /// <summary>
        /// Draws a 1 px outline from four strips along the rect's edges, using the body button
        /// background texture or plain white when it has none.
        /// </summary>
        private static void DrawPopupBorder(Rect rect)
        {
            Texture2D border = PlanetFocusTheme.BodyButton.normal.background;
            if (border == null)
                border = Texture2D.whiteTexture;

            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), border);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), border);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), border);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), border);
        }

        /// <summary>
        /// Draws a 1 px horizontal line with the same texture and fallback as the popup border.
        /// </summary>
        private static void DrawPopupSeparator(float x, float y, float width)
        {
            Texture2D texture = PlanetFocusTheme.BodyButton.normal.background;
            if (texture == null)
                texture = Texture2D.whiteTexture;

            GUI.DrawTexture(new Rect(x, y, width, 1f), texture);
        }

        /// <summary>
        /// Clamps the window inside the logical screen.
        /// </summary>
        private void KeepWindowOnScreen()
        {
            float maxX = GetLogicalScreenWidth() - windowRect.width;
            float maxY = GetLogicalScreenHeight() - windowRect.height;

            // Mathf.Max pins the window to 0 when it is wider or taller than the screen. Example:
            // 1280 px wide screen, 400 px window at x 1000: maxX is 880, so x becomes 880.
            windowRect.x = Mathf.Clamp(windowRect.x, 0f, Mathf.Max(0f, maxX));
            windowRect.y = Mathf.Clamp(windowRect.y, 0f, Mathf.Max(0f, maxY));
        }
    }
}

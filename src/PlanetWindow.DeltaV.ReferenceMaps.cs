/*
 * Shows the delta-v reference map panel of the planet window and loads the image it displays. The
 * top-level draw method stacks a title, a route selection bar, a framed viewport and a summary
 * strip. The viewport asks ResolveDeltaVReferenceMap for a descriptor and falls back to a text
 * message when none resolves. Route state is shared across the file: the bar arms a pick,
 * SelectDeltaVRouteBody consumes it, and the chosen start and end then drive branch expansion and
 * which map the star system resolves to. Textures come from local candidate files first, then a
 * disk cache, then a download. They are kept in per-key dictionaries, and requesting a new key
 * evicts every other loaded texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
    /// <summary>
    /// Entries are built and checked before the hit-rect lists are cleared, so an empty or null
    /// result returns with the previous lists untouched.
    /// </summary>
    private void DrawExplorerGeneratedDeltaVMap(Rect mapRect, CelestialBody system)
    {
        List<DeltaVBodyEntry> entries = BuildDeltaVBodyEntries(system);
        if (entries == null || entries.Count == 0)
            return;
        deltaVNodeHitRects.Clear();
        deltaVNodeHitBodies.Clear();

        // One entry is left out of the count in the title, so 5 entries read as 4 bodies.
        GUI.Label(new Rect(mapRect.x + 10f, mapRect.y + 6f, mapRect.width - 20f, 22f),
            system.bodyName.ToUpperInvariant() + "  •  " + (entries.Count - 1) + " CORPS",
            PlanetFocusTheme.ExplorerTitle);
        Rect selectionRect = new Rect(mapRect.x + 10f, mapRect.y + 24f, mapRect.width - 20f, 22f);
        DrawDeltaVRouteSelectionBar(selectionRect);
        // The viewport starts 41 units down, below the title and the selection bar. Its height
        // reserves 36 units for the summary and 8 for gaps, with a floor of 110. For example, a
        // 400-high panel gives 400-41-36-8 = 315, while a 150-high panel gives 65, which is raised
        // to 110, and then the summary strip extends past the panel bottom.
        Rect viewport = new Rect(mapRect.x + 6f, mapRect.y + 41f, mapRect.width - 12f,
            Mathf.Max(110f, mapRect.height - 41f - 36f - 8f));
        GUI.Box(viewport, GUIContent.none, PlanetFocusTheme.ExplorerCanvas);
        DrawExplorerInnerBorder(viewport);
        DrawDeltaVClassicMapGraph(viewport, system, entries);
        Rect summaryRect = new Rect(mapRect.x + 6f, viewport.yMax + 4f, mapRect.width - 12f, 36f);
        GUI.Box(summaryRect, GUIContent.none, PlanetFocusTheme.ListPanel);
        DrawDeltaVRouteSummary(summaryRect, system);
    }

    /// <summary>
    /// There are three outcomes: no resolved profile gives the estimated label, a profile with
    /// ValuesEncoded set gives the reference label, and any other profile gives the
    /// official-map-detected label.
    /// </summary>
    private string GetDeltaVProfileBadge(CelestialBody system)
    {
        DeltaVReferenceProfile profile = DeltaVProfileCatalog.ResolveForSystem(system);
        if (profile == null)
            return "  •  PROFIL ESTIMÉ";
        return profile.ValuesEncoded ? "  •  PROFIL RÉFÉRENCE" : "  •  CARTE OFFICIELLE DÉTECTÉE";
    }

    /// <summary>
    /// A resolved reference descriptor takes over the whole graph area and returns at once. Only
    /// when none resolves is the canvas framed and a one-line message centred vertically in it.
    /// </summary>
    private void DrawDeltaVClassicMapGraph(Rect graphRect, CelestialBody system, List<DeltaVBodyEntry> entries)
    {
        if (system == null)
            return;

        DeltaVReferenceMapDescriptor referenceMap = ResolveDeltaVReferenceMap(system);
        if (referenceMap != null)
        {
            DrawReferenceDeltaVMap(graphRect, system, referenceMap);
            return;
        }

        GUI.Box(graphRect, GUIContent.none, PlanetFocusTheme.ExplorerCanvas);
        DrawExplorerInnerBorder(graphRect);
        GUI.Label(new Rect(graphRect.x + 20f, graphRect.center.y - 12f, graphRect.width - 40f, 24f),
            IsKcalbelohMapSystem(system.bodyName)
                ? "Carte Δv dédiée en validation pour ce système."
                : "Aucune carte Δv image disponible pour ce système.",
            PlanetFocusTheme.ExplorerMutedText);
    }

    /// <summary>
    /// The start and destination buttons split whatever width is left after the fixed 38 and 32
    /// slots and three 4-unit gaps. For example, a width of 400 gives (400-38-32-12)*0.5 = 159
    /// each. The destination button is placed after the 38-unit middle slot.
    /// </summary>
    private void DrawDeltaVRouteSelectionBar(Rect rect)
    {
        float midW = 38f;
        float clearW = 32f;
        float spacing = 4f;
        float buttonW = (rect.width - midW - clearW - spacing * 3f) * 0.5f;
        Rect startRect = new Rect(rect.x, rect.y, buttonW, rect.height);
        Rect midRect = new Rect(startRect.xMax + spacing, rect.y, midW, rect.height);
        Rect endRect = new Rect(midRect.xMax + spacing, rect.y, buttonW, rect.height);
        Rect clearRect = new Rect(endRect.xMax + spacing, rect.y, clearW, rect.height);

        // At most one of these is true, and both are false while no pick is armed; the armed one
        // is drawn with the toggle-on style.
        bool startArmed = deltaVRoutePickArmed && deltaVSelectingStart;
        bool endArmed = deltaVRoutePickArmed && !deltaVSelectingStart;

        if (GUI.Button(startRect, (startArmed ? "CHOISIR DÉPART  •  " : "DÉPART  ") +
                (deltaVRouteStart != null ? deltaVRouteStart.bodyName : "choisir"),
                startArmed ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton))
        {
            // This only arms the pick; the body is assigned later by SelectDeltaVRouteBody when a
            // map body is chosen.
            deltaVSelectingStart = true;
            deltaVRoutePickArmed = true;
        }

        GUI.enabled = deltaVRouteStart != null && deltaVRouteEnd != null;
        GUI.enabled = true;
        if (GUI.Button(endRect, (endArmed ? "CHOISIR DESTINATION  •  " : "DESTINATION  ") +
                (deltaVRouteEnd != null ? deltaVRouteEnd.bodyName : "choisir"),
                endArmed ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton))
        {
            deltaVSelectingStart = false;
            deltaVRoutePickArmed = true;
        }
        // Clearing also resets the manual map mode to AUTO, so ResolveDeltaVReferenceMap goes back
        // to choosing a map from loaded bodies and route relevance.
        if (GUI.Button(clearRect, "×", PlanetFocusTheme.ExplorerButton))
        {
            deltaVRouteStart = null;
            deltaVRouteEnd = null;
            deltaVSelectingStart = true;
            deltaVRoutePickArmed = false;
            deltaVReferenceMapManualMode = "AUTO";
        }
    }

    /// <summary>
    /// This does nothing unless a pick is armed and the body is non-null. It writes the body into
    /// the end being selected and drops the other end if it is the same body, so start and end
    /// never coincide. For example, with start A and end B, picking B as start leaves start B and
    /// end null. The pick is then disarmed, so later clicks do not overwrite the choice.
    /// </summary>
    private void SelectDeltaVRouteBody(CelestialBody body)
    {
        if (body == null || !deltaVRoutePickArmed)
            return;

        if (deltaVSelectingStart)
        {
            deltaVRouteStart = body;
            if (deltaVRouteEnd == body)
                deltaVRouteEnd = null;
        }
        else
        {
            deltaVRouteEnd = body;
            if (deltaVRouteStart == body)
                deltaVRouteStart = null;
        }
        deltaVRoutePickArmed = false;
        WritePlanetFocusLog("DELTAV_ROUTE_PICK | Start=" +
            (deltaVRouteStart != null ? deltaVRouteStart.bodyName : "None") +
            " | End=" + (deltaVRouteEnd != null ? deltaVRouteEnd.bodyName : "None"));
    }

    /// <summary>
    /// A branch is expanded when its name is in the manually expanded set, or when either route end
    /// is the planet itself or sits below it in the reference-body tree.
    /// </summary>
    private bool ShouldExpandDeltaVBranch(CelestialBody planet)
    {
        if (planet == null)
            return false;

        if (deltaVExpandedBranches.Contains(planet.bodyName))
            return true;

        if (IsDeltaVDescendantOf(deltaVRouteStart, planet) || IsDeltaVDescendantOf(deltaVRouteEnd, planet))
            return true;

        return false;
    }

    /// <summary>
    /// This walks up referenceBody links from body and returns true on reaching ancestor, including
    /// at the first step when both are the same. The walk stops at a body with no parent or one
    /// that is its own parent. The 64-step cap bounds the loop even if the parent links form a
    /// cycle.
    /// </summary>
    private bool IsDeltaVDescendantOf(CelestialBody body, CelestialBody ancestor)
    {
        if (body == null || ancestor == null)
            return false;

        CelestialBody cursor = body;
        for (int depth = 0; cursor != null && depth < 64; depth++)
        {
            if (cursor == ancestor)
                return true;
            CelestialBody parent = cursor.referenceBody;
            if (parent == null || parent == cursor)
                break;
            cursor = parent;
        }
        return false;
    }

    /// <summary>
    /// This handles scroll-to-zoom and left-drag panning inside the viewport, storing zoom and pan
    /// in fields that the map drawing reads. Zoom is floored at 0.01 wherever it is used as a
    /// divisor.
    /// </summary>
    private void HandleDeltaVRouteCanvasNavigation(Rect viewport)
    {
        Event e = Event.current;
        if (e == null)
            return;

        bool inside = viewport.Contains(e.mousePosition);
        if (inside && e.type == EventType.ScrollWheel)
        {
            float oldZoom = Mathf.Max(0.01f, deltaVMapZoom);
            // The map-space point under the cursor is captured before zooming, and the pan is then
            // solved so that the same point stays under the cursor. For example, with the cursor
            // 100 right of centre, zoom 1 and pan 0, before is 100. Scrolling up sets zoom to 1.12
            // and pan to 100/1.12-100 ≈ -10.7, and 89.3-(-10.7) gives 100 again.
            Vector2 before = (e.mousePosition - viewport.center) / oldZoom - deltaVMapPan;
            // A positive delta zooms out by 0.90 and anything else zooms in by 1.12, with the
            // result clamped to 0.08 to 5.
            float factor = e.delta.y > 0f ? 0.90f : 1.12f;
            deltaVMapZoom = Mathf.Clamp(deltaVMapZoom * factor, 0.08f, 5.0f);
            deltaVMapPan = (e.mousePosition - viewport.center) / Mathf.Max(0.01f, deltaVMapZoom) - before;
            e.Use();
            return;
        }

        // The press is not consumed, so controls drawn after this in the viewport can still
        // receive the click that starts a drag.
        if (inside && e.type == EventType.MouseDown && e.button == 0)
        {
            deltaVMapDragging = true;
            deltaVMapLastMouse = e.mousePosition;
            return;
        }

        // Once started, a drag keeps panning even when the cursor leaves the viewport. The screen
        // delta is divided by zoom so the pan moves in map units.
        if (deltaVMapDragging && e.type == EventType.MouseDrag && e.button == 0)
        {
            Vector2 delta = e.mousePosition - deltaVMapLastMouse;
            deltaVMapPan += delta / Mathf.Max(0.01f, deltaVMapZoom);
            deltaVMapLastMouse = e.mousePosition;
            e.Use();
            return;
        }

        // rawType is checked as well because it still reports a mouse-up that has been filtered,
        // so the drag flag does not stay stuck on.
        if (deltaVMapDragging && (e.rawType == EventType.MouseUp || e.type == EventType.MouseUp))
            deltaVMapDragging = false;
    }

    /// <summary>
    /// This draws a fixed 420 by 144 card centred in the viewport, so a viewport narrower than 420
    /// clips the card.
    /// </summary>
    private void DrawDeltaVRouteEmptyState(Rect viewport)
    {
        Rect card = new Rect(viewport.center.x - 210f, viewport.center.y - 72f, 420f, 144f);
        GUI.Box(card, GUIContent.none, PlanetFocusTheme.ListPanel);
        GUI.Label(new Rect(card.x + 20f, card.y + 17f, card.width - 40f, 26f), "CARTE Δv PRÊTE", PlanetFocusTheme.ExplorerTitle);
        GUI.Label(new Rect(card.x + 24f, card.y + 50f, card.width - 48f, 22f),
            "Cible un monde avec PlanetFocus.", PlanetFocusTheme.ExplorerText);
        GUI.Label(new Rect(card.x + 24f, card.y + 77f, card.width - 48f, 48f),
            "Le corps actuel devient le départ ; PlanetFocus trace ensuite le chemin topologique et calcule le budget Δv.",
            PlanetFocusTheme.ExplorerMutedText);
    }

    /// <summary>
    /// The title shows start and end only when both are set. The summary and detail come from the
    /// route result, with fallback text and an empty detail when it is null.
    /// </summary>
    private void DrawDeltaVRouteUnavailable(Rect viewport, DeltaVRouteResult route)
    {
        Rect card = new Rect(viewport.center.x - 240f, viewport.center.y - 76f, 480f, 152f);
        GUI.Box(card, GUIContent.none, PlanetFocusTheme.ListPanel);
        GUI.Label(new Rect(card.x + 18f, card.y + 14f, card.width - 36f, 25f),
            deltaVRouteStart != null && deltaVRouteEnd != null ? deltaVRouteStart.bodyName + "  →  " + deltaVRouteEnd.bodyName : "TRAJET Δv",
            PlanetFocusTheme.ExplorerTitle);
        GUI.Label(new Rect(card.x + 18f, card.y + 49f, card.width - 36f, 38f),
            route != null ? route.Summary : "Estimation indisponible.", PlanetFocusTheme.ExplorerText);
        GUI.Label(new Rect(card.x + 18f, card.y + 91f, card.width - 36f, 42f),
            route != null ? route.Detail : "", PlanetFocusTheme.ExplorerMutedText);
    }

    /// <summary>
    /// This builds the ordered body path for a route: it climbs from start to the lowest common
    /// parent (fork), then descends from the fork to end. For example, with moon M orbiting planet
    /// P and end planet Q, both around star S, the fork is S. The upward part is M, P, S, the lower
    /// list from Q is just [Q], and the chain is M, P, S, Q. Without a fork, the chain holds start
    /// and end, with end added only if it differs.
    /// </summary>
    private List<CelestialBody> BuildDeltaVRouteBodyChain(CelestialBody start, CelestialBody end)
    {
        List<CelestialBody> chain = new List<CelestialBody>();
        if (start == null || end == null)
            return chain;

        CelestialBody fork = FindLowestCommonDeltaVParent(start, end);
        if (fork == null)
        {
            chain.Add(start);
            if (end != start)
                chain.Add(end);
            return chain;
        }

        CelestialBody cursor = start;
        // The upward walk includes the fork itself and stops there. It also stops at a root or
        // after 64 steps.
        for (int i = 0; cursor != null && i < 64; i++)
        {
            chain.Add(cursor);
            if (cursor == fork)
                break;
            CelestialBody parent = cursor.referenceBody;
            if (parent == null || parent == cursor)
                break;
            cursor = parent;
        }

        // The end side is gathered upward, excluding the fork because it is already in the chain.
        // It is then reversed so it runs from just below the fork down to end.
        List<CelestialBody> lower = new List<CelestialBody>();
        cursor = end;
        for (int i = 0; cursor != null && cursor != fork && i < 64; i++)
        {
            lower.Add(cursor);
            CelestialBody parent = cursor.referenceBody;
            if (parent == null || parent == cursor)
                break;
            cursor = parent;
        }
        lower.Reverse();
        foreach (CelestialBody body in lower)
        {
            if (body != null)
                chain.Add(body);
        }
        return chain;
    }

    /// <summary>
    /// This converts a rectangle measured from an image's top-left in 0..1 units into Unity's
    /// bottom-left UV space by flipping y to 1-y-height. For example, y 0.125 with height 0.185
    /// gives v 0.69. Each component is clamped separately, so out-of-range input is cut to 0..1
    /// rather than rejected.
    /// </summary>
    private Rect DeltaVTopLeftUv(float x, float y, float width, float height)
    {
        return new Rect(Mathf.Clamp01(x), Mathf.Clamp01(1.0f - y - height), Mathf.Clamp01(width), Mathf.Clamp01(height));
    }

    /// <summary>
    /// Two system names get a sub-rectangle of the image, and every other name gets the full image.
    /// </summary>
    private Rect GetKcalbelohSystemPhotoUv(string systemName)
    {
        if (string.Equals(systemName, "Kcalbeloh", StringComparison.OrdinalIgnoreCase))
            return DeltaVTopLeftUv(0.245f, 0.125f, 0.455f, 0.185f);
        if (string.Equals(systemName, "Maelg", StringComparison.OrdinalIgnoreCase))
            return DeltaVTopLeftUv(0.250f, 0.375f, 0.250f, 0.060f);
        return new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// This picks which reference image descriptor to show. Names in the IsKcalbelohMapSystem list
    /// share one Key per bright or dark variant, so all those systems reuse a single cached
    /// texture, while ViewKey includes the system name. Only the star whose name is tested below
    /// gets the planet-pack branches, and every other system returns null. All descriptors here
    /// disable the route overlay and use the full image.
    /// </summary>
    private DeltaVReferenceMapDescriptor ResolveDeltaVReferenceMap(CelestialBody system)
    {
        if (system == null)
            return null;

        string systemName = system.bodyName ?? "";

        if (IsKcalbelohMapSystem(systemName))
        {
            return new DeltaVReferenceMapDescriptor
            {
                Key = deltaVKcalbelohUseBrightMap ? "kcalbeloh_bright_source" : "kcalbeloh_dark_source",
                ViewKey = (deltaVKcalbelohUseBrightMap ? "kcalbeloh_bright|" : "kcalbeloh_dark|") + systemName,
                DisplayName = systemName.ToUpperInvariant() + " • Δv",
                SourceLabel = "Carte officielle Kcalbeloh • original intact",
                RemoteUrl = deltaVKcalbelohUseBrightMap
                    ? "https://maps.example/kcalbeloh/Kcalbeloh%20dv%20Map%20-%20Bright.png"
                    : "https://maps.example/kcalbeloh/Kcalbeloh%20dv%20Map%20-%20Dark.png",
                CacheFileName = deltaVKcalbelohUseBrightMap ? "kcalbeloh_dv_bright.png" : "kcalbeloh_dv_dark.png",
                LocalCandidates = BuildKcalbelohMapCandidates(deltaVKcalbelohUseBrightMap ? "Kcalbeloh dv Map - Bright.png" : "Kcalbeloh dv Map - Dark.png"),
                SupportsRouteOverlay = false,
                IsKcalbeloh = true,
                HasSourceUv = false,
                SourceUv = new Rect(0f, 0f, 1f, 1f)
            };
        }

        if (string.Equals(systemName, "Sun", StringComparison.OrdinalIgnoreCase))
        {
            // This branch is taken ahead of all others whenever either marker body is loaded. A
            // png found by scanning the pack's own folder is preferred; otherwise the generic
            // plugin-folder candidates are used.
            bool jnsqLoaded = HasLoadedBodyNamed("Lindor") || HasLoadedBodyNamed("Nara");
            if (jnsqLoaded)
            {
                string jnsqLocal = FindLocalDeltaVMapInFolder(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "JNSQ"));
                return new DeltaVReferenceMapDescriptor
                {
                    Key = "jnsq_official_dark",
                    ViewKey = "jnsq_official_dark",
                    DisplayName = "JNSQ • Δv",
                    SourceLabel = "Carte Δv officielle JNSQ • original intact",
                    RemoteUrl = "https://i.imgur.com/Gjn4ugC.png",
                    CacheFileName = "jnsq_official_dark.png",
                    LocalCandidates = !string.IsNullOrEmpty(jnsqLocal)
                        ? new[] { jnsqLocal }
                        : BuildGenericMapCandidates("jnsq_official_dark", "JNSQ_DeltaV_Dark.png"),
                    SupportsRouteOverlay = false,
                    IsKcalbeloh = false,
                    HasSourceUv = false,
                    SourceUv = new Rect(0f, 0f, 1f, 1f)
                };
            }

            // The loaded flags test whether the pack's bodies exist in the game. The relevant
            // flags test whether the route start or end is one of the listed bodies. The manual
            // flags read the mode string that the clear button resets to AUTO.
            bool opmLoaded = HasLoadedBodyNamed("Sarnus") || HasLoadedBodyNamed("Urlum") ||
                             HasLoadedBodyNamed("Neidon") || HasLoadedBodyNamed("Plock");
            bool quackLoaded = HasLoadedBodyNamed("Blas") || HasLoadedBodyNamed("Geet") ||
                               HasLoadedBodyNamed("Jot") || HasLoadedBodyNamed("Subon") ||
                               HasLoadedBodyNamed("Cind");

            bool quackRelevant = DeltaVRouteUsesAnyBody("Blas", "Geet", "Jot", "Subon", "Cind");
            bool opmRelevant = DeltaVRouteUsesAnyBody("Sarnus", "Hale", "Ovok", "Slate", "Tekto",
                                                     "Urlum", "Polta", "Priax", "Wal", "Tal",
                                                     "Neidon", "Thatmo", "Nissee", "Plock", "Karen");
            bool manualQuack = string.Equals(deltaVReferenceMapManualMode, "QUACK", StringComparison.OrdinalIgnoreCase);
            bool manualOpm = string.Equals(deltaVReferenceMapManualMode, "OPM", StringComparison.OrdinalIgnoreCase);

            // The first pack wins if it is loaded and either manually chosen or not overridden by
            // the other mode, and the route touches its bodies or the other pack is absent. If the
            // route touches both packs in AUTO mode, this branch wins because it is tested first.
            if (quackLoaded && (manualQuack || (!manualOpm && (quackRelevant || !opmLoaded))))
            {
                return new DeltaVReferenceMapDescriptor
                {
                    Key = "quackpack_official_dark",
                    ViewKey = "quackpack_official_dark",
                    DisplayName = "QUACKPACK • Δv",
                    SourceLabel = "QuackPack Δv Map Dark • original intact",
                    RemoteUrl = "https://maps.example/quackpack/QuackPackDVMapDark.png",
                    CacheFileName = "quackpack_dv_dark.png",
                    LocalCandidates = BuildQuackPackMapCandidates("QuackPackDVMapDark.png"),
                    SupportsRouteOverlay = false,
                    IsKcalbeloh = false,
                    HasSourceUv = false,
                    SourceUv = new Rect(0f, 0f, 1f, 1f)
                };
            }

            // For example, with both packs loaded, AUTO mode and a route touching neither, the
            // branch above fails and this one passes through !quackRelevant. With mode QUACK but
            // only this pack loaded, !manualQuack fails and the result falls through to the stock
            // map.
            if (opmLoaded && (manualOpm || (!manualQuack && (opmRelevant || !quackRelevant))))
            {
                return new DeltaVReferenceMapDescriptor
                {
                    Key = "opm_community",
                    ViewKey = "opm_community",
                    DisplayName = "KERBOL + OPM • Δv",
                    SourceLabel = "Community Outer Planets Δv Map • CC BY-NC-SA",
                    RemoteUrl = "https://i.imgur.com/howZSMy.png",
                    CacheFileName = "opm_community.png",
                    LocalCandidates = BuildGenericMapCandidates("opm", "OPM_DeltaV.png"),
                    SupportsRouteOverlay = false,
                    IsKcalbeloh = false,
                    HasSourceUv = false,
                    SourceUv = new Rect(0f, 0f, 1f, 1f)
                };
            }

            // This is the fallback for that star whenever no pack branch matched.
            return new DeltaVReferenceMapDescriptor
            {
                Key = "stock_community_dark",
                ViewKey = "stock_community_dark",
                DisplayName = "KERBOL STOCK • Δv",
                SourceLabel = "Community Delta-V Map • CC BY-NC-SA",
                RemoteUrl = "https://maps.example/stock/ksp1-delta-v-map-dark.jpg",
                CacheFileName = "stock_community_dark.jpg",
                LocalCandidates = BuildGenericMapCandidates("stock_community_dark", "stock_community_dark.jpg"),
                SupportsRouteOverlay = false,
                IsKcalbeloh = false,
                HasSourceUv = false,
                SourceUv = new Rect(0f, 0f, 1f, 1f)
            };
        }
        return null;
    }

    /// <summary>
    /// A null or empty name returns false; otherwise this is a case-insensitive match against five
    /// fixed names.
    /// </summary>
    private bool IsKcalbelohMapSystem(string systemName)
    {
        if (string.IsNullOrEmpty(systemName))
            return false;
        return string.Equals(systemName, "Kcalbeloh", StringComparison.OrdinalIgnoreCase)
            || string.Equals(systemName, "AralcA", StringComparison.OrdinalIgnoreCase)
            || string.Equals(systemName, "AralcB", StringComparison.OrdinalIgnoreCase)
            || string.Equals(systemName, "Maelg", StringComparison.OrdinalIgnoreCase)
            || string.Equals(systemName, "Sunorc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a linear, case-insensitive scan of every loaded body, and it returns false when the
    /// body list itself is null.
    /// </summary>
    private bool HasLoadedBodyNamed(string bodyName)
    {
        if (string.IsNullOrEmpty(bodyName) || FlightGlobals.Bodies == null)
            return false;

        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            if (body != null && string.Equals(body.bodyName, bodyName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// This returns true if the route start or end name equals any given name, ignoring case. Empty
    /// wanted names are skipped, and an unset end never matches.
    /// </summary>
    private bool DeltaVRouteUsesAnyBody(params string[] bodyNames)
    {
        if (bodyNames == null || bodyNames.Length == 0)
            return false;

        string start = deltaVRouteStart != null ? deltaVRouteStart.bodyName : null;
        string end = deltaVRouteEnd != null ? deltaVRouteEnd.bodyName : null;
        foreach (string wanted in bodyNames)
        {
            if (string.IsNullOrEmpty(wanted))
                continue;
            if ((!string.IsNullOrEmpty(start) && string.Equals(start, wanted, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(end) && string.Equals(end, wanted, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The candidates are tried in array order by GetDeltaVReferenceMapTexture: the game root, then
    /// the pack folder, then the plugin's DeltaVMaps folder.
    /// </summary>
    private string[] BuildQuackPackMapCandidates(string fileName)
    {
        return new[]
        {
            Path.Combine(KSPUtil.ApplicationRootPath, fileName),
            Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "QuackPack", fileName),
            Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PlanetFocus", "PluginData", "DeltaVMaps", fileName)
        };
    }

    private string[] BuildKcalbelohMapCandidates(string fileName)
    {
        return new[]
        {
            Path.Combine(KSPUtil.ApplicationRootPath, fileName),
            Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KcalbelohSystem", fileName),
            Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PlanetFocus", "PluginData", "DeltaVMaps", fileName)
        };
    }

    /// <summary>
    /// Both candidates live in the same folder as the download cache. When the cache name equals
    /// fileName, as with the stock map's .jpg, a previously downloaded file is found here and
    /// reported as LOCAL.
    /// </summary>
    private string[] BuildGenericMapCandidates(string profileName, string fileName)
    {
        return new[]
        {
            Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PlanetFocus", "PluginData", "DeltaVMaps", fileName),
            Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PlanetFocus", "PluginData", "DeltaVMaps", profileName + ".png")
        };
    }

    /// <summary>
    /// This recursively scans for png files and compacts each name by removing hyphens, underscores
    /// and spaces and lowercasing it. It returns the first name containing both "dv" and "map"; for
    /// example, "Delta-V Map Dark" becomes "deltavmapdark" and matches. With several matches, the
    /// result depends on the directory enumeration order. Any I/O exception is logged and gives
    /// null.
    /// </summary>
    private string FindLocalDeltaVMapInFolder(string folder)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return null;

            foreach (string file in Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories))
            {
                if (string.IsNullOrEmpty(file))
                    continue;

                string compact = Path.GetFileNameWithoutExtension(file)
                    .Replace("-", "").Replace("_", "").Replace(" ", "").ToLowerInvariant();
                if ((compact.Contains("deltav") || compact.Contains("dvmap") || compact.Contains("dv")) && compact.Contains("map"))
                    return file;
            }
        }
        catch (Exception ex)
        {
            WritePlanetFocusLog("DELTAV_MAP_LOCAL_SCAN_FAIL | Folder=" + folder + " | " + ex.GetType().Name + " | " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Cached downloads always go in the plugin's DeltaVMaps folder under the descriptor's cache
    /// file name.
    /// </summary>
    private string GetDeltaVReferenceMapCachePath(DeltaVReferenceMapDescriptor descriptor)
    {
        if (descriptor == null)
            return null;
        return Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "PlanetFocus", "PluginData", "DeltaVMaps", descriptor.CacheFileName);
    }

    /// <summary>
    /// This returns the texture for the descriptor's Key and loads it at most once per key until
    /// forceRetry is passed. After a failed attempt, later calls return null without touching disk
    /// or network, and the reason is kept in deltaVReferenceMapErrors.
    /// </summary>
    private Texture2D GetDeltaVReferenceMapTexture(DeltaVReferenceMapDescriptor descriptor, bool forceRetry)
    {
        if (descriptor == null || string.IsNullOrEmpty(descriptor.Key))
            return null;

        // One large image is enough and prevents old Unity textures from accumulating when
        // the user changes between maps during a route.
        if (!deltaVReferenceMapTextures.ContainsKey(descriptor.Key) && deltaVReferenceMapTextures.Count > 0)
        {
            // The keys are copied first because removing from the dictionary while enumerating its
            // key collection would throw. All four per-key collections are cleared together, so an
            // evicted key loads fresh when it is requested again.
            List<string> keys = new List<string>(deltaVReferenceMapTextures.Keys);
            foreach (string key in keys)
            {
                Texture2D oldTexture = deltaVReferenceMapTextures[key];
                if (oldTexture != null)
                    UnityEngine.Object.Destroy(oldTexture);
                deltaVReferenceMapTextures.Remove(key);
                deltaVReferenceMapLoadAttempted.Remove(key);
                deltaVReferenceMapErrors.Remove(key);
                deltaVReferenceMapOrigins.Remove(key);
            }
        }

        Texture2D cached;
        if (!forceRetry && deltaVReferenceMapTextures.TryGetValue(descriptor.Key, out cached))
            return cached;

        // A retry drops the attempt flag, error, origin and any existing texture, destroying it so
        // the Unity object is freed, so that the load below runs again.
        if (forceRetry)
        {
            deltaVReferenceMapLoadAttempted.Remove(descriptor.Key);
            deltaVReferenceMapErrors.Remove(descriptor.Key);
            deltaVReferenceMapOrigins.Remove(descriptor.Key);
            if (deltaVReferenceMapTextures.TryGetValue(descriptor.Key, out cached) && cached != null)
                UnityEngine.Object.Destroy(cached);
            deltaVReferenceMapTextures.Remove(descriptor.Key);
        }

        // A key that was already attempted and failed stays null here until a forced retry.
        if (deltaVReferenceMapLoadAttempted.Contains(descriptor.Key))
            return null;
        deltaVReferenceMapLoadAttempted.Add(descriptor.Key);

        string sourcePath = null;
        string origin = null;
        // The first existing candidate wins, so the order of LocalCandidates sets the priority.
        if (descriptor.LocalCandidates != null)
        {
            foreach (string candidate in descriptor.LocalCandidates)
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    sourcePath = candidate;
                    origin = "LOCAL";
                    break;
                }
            }
        }

        string cachePath = GetDeltaVReferenceMapCachePath(descriptor);
        // The cache is consulted only when no local candidate exists.
        if (string.IsNullOrEmpty(sourcePath) && !string.IsNullOrEmpty(cachePath) && File.Exists(cachePath))
        {
            sourcePath = cachePath;
            origin = "CACHE";
        }

        byte[] bytes = null;
        if (!string.IsNullOrEmpty(sourcePath))
        {
            try
            {
                bytes = File.ReadAllBytes(sourcePath);
                WritePlanetFocusLog("DELTAV_MAP_LOAD_LOCAL | Key=" + descriptor.Key + " | Path=" + sourcePath);
            }
            catch (Exception ex)
            {
                // A read failure records the error but leaves bytes null, so the download below is
                // still tried.
                deltaVReferenceMapErrors[descriptor.Key] = "Lecture locale impossible : " + ex.Message;
            }
        }

        if (bytes == null && !string.IsNullOrEmpty(descriptor.RemoteUrl))
        {
            try
            {
                bytes = DownloadDeltaVReferenceMap(descriptor.RemoteUrl);
                if (bytes != null && bytes.Length > 0)
                    origin = "WEB";
                // Only a non-empty download is written to the cache, creating the folder if
                // needed, so later loads find it without the network.
                if (bytes != null && bytes.Length > 0 && !string.IsNullOrEmpty(cachePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                    File.WriteAllBytes(cachePath, bytes);
                }
                WritePlanetFocusLog("DELTAV_MAP_DOWNLOAD_OK | Key=" + descriptor.Key + " | Bytes=" + (bytes != null ? bytes.Length : 0));
            }
            catch (Exception ex)
            {
                deltaVReferenceMapErrors[descriptor.Key] = "Téléchargement impossible : " + ex.GetType().Name + " • " + ex.Message;
                WritePlanetFocusLog("DELTAV_MAP_DOWNLOAD_FAIL | Key=" + descriptor.Key + " | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        if (bytes == null || bytes.Length == 0)
        {
            // A more specific earlier error, such as a read or download failure, is kept in
            // preference to this generic message.
            if (!deltaVReferenceMapErrors.ContainsKey(descriptor.Key))
                deltaVReferenceMapErrors[descriptor.Key] = "Aucune image de référence disponible.";
            return null;
        }

        try
        {
            // The 2 by 2 texture is replaced by LoadImage with the decoded size. A false result,
            // or a size still no larger than 2 on either side, is treated as a failed decode, and
            // the texture is destroyed so it is not leaked.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            texture.name = "PlanetFocus_DeltaV_" + descriptor.Key;
            if (!texture.LoadImage(bytes, false) || texture.width <= 2 || texture.height <= 2)
            {
                UnityEngine.Object.Destroy(texture);
                deltaVReferenceMapErrors[descriptor.Key] = "Le fichier image n'a pas pu être décodé.";
                return null;
            }
            // Clamp keeps bilinear sampling at the image edges from blending in pixels from the
            // opposite side.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // On success the texture is cached under its key and any stale error for that key is
            // removed.
            deltaVReferenceMapTextures[descriptor.Key] = texture;
            deltaVReferenceMapOrigins[descriptor.Key] = !string.IsNullOrEmpty(origin) ? origin : "LOCAL";
            deltaVReferenceMapErrors.Remove(descriptor.Key);
            return texture;
        }
        catch (Exception ex)
        {
            deltaVReferenceMapErrors[descriptor.Key] = "Décodage image impossible : " + ex.GetType().Name + " • " + ex.Message;
            return null;
        }
    }
}

}

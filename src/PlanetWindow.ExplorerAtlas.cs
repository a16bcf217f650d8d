/*
 * Draws the explorer popup: its frame, title bar and close button, the mode tabs, a starfield
 * canvas, a footer, and one of three views chosen by explorerMode (0 atlas, 1 galaxy, any other
 * value the Δv map). The atlas lays out one star system as three columns inside a scroll view: the
 * root star, its direct children sorted by orbit, and each child's own children. It can also glide
 * the scroll toward the selected or context body. The Δv map shows a custom texture for the system
 * if GameDatabase has one and otherwise falls back to a generated map. The views share
 * explorerMode, explorerSystemIndex, explorerContextBody, explorerSelectedBody and the scroll
 * fields, and any button that changes mode or system returns at once so the rest of that call is
 * not drawn from stale layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

namespace PlanetFocus
{
    // ============================================================
    // UI PRINCIPALE
    // ============================================================
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Runs in IMGUI, so it is called for every GUI event and must lay out the same controls
        /// each time. The close button is handled before any content, so a close click ends the
        /// call before the view is built.
        /// </summary>
        private void DrawExplorerPopup(Rect popupRect)
        {
            // Canvas principal projet.
            Texture2D explorerWindowBackground = PlanetFocusTheme.ExplorerWindow.normal.background;

            // If the theme style has no background texture, the style itself is drawn as a box
            // instead.
            if (explorerWindowBackground != null)
                GUI.DrawTexture(popupRect, explorerWindowBackground, ScaleMode.StretchToFill, true);
            else
                GUI.Box(popupRect, GUIContent.none, PlanetFocusTheme.ExplorerWindow);

            DrawExplorerFrame(popupRect);

            // The title bar is inset 2 px on three sides and is 36 px high, so it ends at y+38,
            // and the tab strip starts at y+42.
            Rect titleBar = new Rect(
                popupRect.x + 2f,
                popupRect.y + 2f,
                popupRect.width - 4f,
                36f);

            GUI.Box(
                titleBar,
                GUIContent.none,
                PlanetFocusTheme.TitleBar);

            // A mode of 0 shows the atlas title, 1 the galaxy title, and any other value the Δv
            // map title.
            GUI.Label(
                new Rect(titleBar.x + 12f, titleBar.y + 4f, titleBar.width - 52f, 28f),
                explorerMode == 0 ? "EXPLORATEUR • ATLAS" : (explorerMode == 1 ? "EXPLORATEUR • GALAXIE" : "EXPLORATEUR • Δv MAP"),
                PlanetFocusTheme.ExplorerTitle);

            Rect closeRect = new Rect(
                titleBar.xMax - CloseButtonWidth - CloseButtonRight,
                titleBar.y + 5f,
                CloseButtonWidth,
                CloseButtonHeight);

            // The red hover tint is drawn first, so the close icon drawn afterwards sits on top of
            // it.
            if (closeRect.Contains(Event.current.mousePosition))
                DrawTitleBarHoverBackground(
                    closeRect,
                    new Color(0.45f, 0.08f, 0.08f, 0.82f));

            // GUIStyle.none makes the button invisible: it only catches the click, and the icon is
            // drawn separately by DrawCenteredTexture.
            bool close = GUI.Button(
                closeRect,
                GUIContent.none,
                GUIStyle.none);

            DrawCenteredTexture(
                closeRect,
                PlanetFocusTheme.CloseIconTexture,
                TitleBarIconSize);

            // Returning here means nothing else in the popup is drawn for this event once it is
            // closed.
            if (close)
            {
                explorerOpen = false;
                lastAction = "ExplorerClose";
                WritePlanetFocusLog("EXPLORER | Closed | Mode=AtlasGalaxy");
                return;
            }

            // Pendant le déplacement de la fenêtre, conserver l'ossature,
            // mais éviter de reconstruire toute la cartographie à chaque frame.
            if (windowDragActive)
            {
                // While the window is being dragged, the cached system lookup and every view below
                // are skipped, and only the fast-path drawing runs.
                DrawExplorerDragFastPath(popupRect);
                return;
            }

            List<CelestialBody> systems = GetExplorerCachedSystemStars();

            // With no systems, only the message is shown; tabs, canvas and footer are not drawn.
            if (systems.Count == 0)
            {
                GUI.Label(
                    new Rect(
                        popupRect.x + 14f,
                        popupRect.y + 56f,
                        popupRect.width - 28f,
                        24f),
                    "Aucun système détecté.",
                    PlanetFocusTheme.ExplorerText);

                return;
            }

            // Resets a stale index, for example when the list of systems became shorter than the
            // stored position.
            if (explorerSystemIndex < 0 || explorerSystemIndex >= systems.Count)
                explorerSystemIndex = 0;

            Rect systemTabsRect = new Rect(
                popupRect.x + 8f,
                popupRect.y + 42f,
                popupRect.width - 16f,
                34f);

            GUI.Box(systemTabsRect, GUIContent.none, PlanetFocusTheme.ListPanel);
            DrawExplorerAtlasTabs(systemTabsRect);

            // The canvas starts at y+81 and ends at yMax-56. The footer starts at yMax-51, which
            // leaves a 5 px gap between them; a 500 px popup gives a 363 px canvas.
            Rect contentRect = new Rect(
                popupRect.x + 8f,
                popupRect.y + 81f,
                popupRect.width - 16f,
                popupRect.height - 137f);
            GUI.Box(contentRect, GUIContent.none, PlanetFocusTheme.ExplorerCanvas);
            DrawExplorerInnerBorder(contentRect);

            Texture2D explorerStarfield = GetExplorerStarfieldTexture();

            // The starfield is laid over the canvas at 38% opacity. GUI.color is restored
            // afterwards so later widgets are not tinted.
            if (explorerStarfield != null)
            {
                Color previousExplorerColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.38f);
                GUI.DrawTexture(contentRect, explorerStarfield, ScaleMode.StretchToFill, true);
                GUI.color = previousExplorerColor;
            }

            // Inside the group, coordinates start at the canvas's top-left corner, which is why
            // the view receives a rect at (0,0). EndGroup must always follow.
            GUI.BeginGroup(contentRect);
            Rect localContent = new Rect(0, 0, contentRect.width, contentRect.height);
            if (explorerMode == 0)
                DrawExplorerAtlasView(localContent, systems);
            else if (explorerMode == 1)
                DrawExplorerGalaxyView(localContent, systems);
            else
                DrawExplorerDeltaVMapView(localContent, systems);
            GUI.EndGroup();

            Rect footerRect = new Rect(
                popupRect.x + 8f,
                popupRect.yMax - 51f,
                popupRect.width - 16f,
                43f);
            GUI.Box(footerRect, GUIContent.none, PlanetFocusTheme.ListPanel);

            // The mode-change flash is drawn only during Repaint and after the view, so it lies
            // over the whole canvas. Its alpha falls linearly from 0.055 to 0: halfway through
            // ExplorerModeTransitionDuration, fade is 0.5 and alpha is 0.0275. A negative elapsed
            // time draws nothing.
            if (Event.current.type == EventType.Repaint)
            {
                float modeElapsed = Time.realtimeSinceStartup - explorerModeTransitionStartedAt;

                if (modeElapsed >= 0f && modeElapsed < ExplorerModeTransitionDuration)
                {
                    float fade = 1f - Mathf.Clamp01(modeElapsed / ExplorerModeTransitionDuration);
                    Color previous = GUI.color;
                    Color accent = PlanetFocusTheme.ExplorerAccentColor;
                    accent.a = 0.055f * fade;
                    GUI.color = accent;
                    GUI.DrawTexture(contentRect, GetExplorerPixelTexture());
                    GUI.color = previous;
                }
            }

            // The footer is drawn last, below the canvas and outside the group.
            DrawExplorerAtlasFooter(footerRect);
        }

        /// <summary>
        /// Only Atlas and Galaxy have tabs here; the Δv map is entered from the atlas header. Each
        /// button is a quarter of the width left after 28 px of margins, capped at 118: a 400 px
        /// strip gives 93 px buttons.
        /// </summary>
        private void DrawExplorerAtlasTabs(Rect rect)
        {
            float buttonW = Mathf.Min(118f, (rect.width - 28f) * 0.25f);
            Rect atlasButton = new Rect(rect.x + 7f, rect.y + 5f, buttonW, 24f);
            Rect galaxyButton = new Rect(atlasButton.xMax + 5f, atlasButton.y, buttonW, 24f);

            GUIStyle atlasStyle = explorerMode == 0 ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton;
            GUIStyle galaxyStyle = explorerMode == 1 ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton;

            if (GUI.Button(atlasButton, "ATLAS", atlasStyle))
            {
                explorerMode = 0;
                // This timestamp starts the flash in DrawExplorerPopup. Clicking the tab that is
                // already active restarts the flash as well.
                explorerModeTransitionStartedAt = Time.realtimeSinceStartup;
                lastAction = "ExplorerAtlas";
                WritePlanetFocusLog("EXPLORER_MODE | Atlas");
            }

            if (GUI.Button(galaxyButton, "GALAXIE", galaxyStyle))
            {
                explorerMode = 1;
                explorerModeTransitionStartedAt = Time.realtimeSinceStartup;
                lastAction = "ExplorerGalaxy";
                WritePlanetFocusLog("EXPLORER_MODE | Galaxy");
            }

        }

        /// <summary>
        /// Lays out the atlas in coordinates local to the canvas group. The first pass measures the
        /// height of each block, the second picks an auto-scroll target when the target has
        /// changed, and the last draws nodes and connectors. All three use the same block formula
        /// so their positions agree.
        /// </summary>
        private void DrawExplorerAtlasView(Rect rect, List<CelestialBody> systems)
        {
            if (systems == null || systems.Count == 0) return;

            // Cleared at the start of every call, so it holds nothing left over from an earlier
            // system or layout.
            explorerAtlasNodeRects.Clear();

            if (explorerSystemIndex < 0 || explorerSystemIndex >= systems.Count)
                explorerSystemIndex = 0;

            CelestialBody system = systems[explorerSystemIndex];
            if (system == null) return;

            // If the context body belongs to a different star in the list, that star's system is
            // shown and the stored index follows it. If its star is not in the list, the index is
            // left as it was.
            if (explorerContextBody != null)
            {
                CelestialBody contextSystem = FindSystemStar(explorerContextBody);

                if (contextSystem != null && contextSystem != system)
                {
                    for (int i = 0; i < systems.Count; i++)
                    {
                        if (systems[i] == contextSystem)
                        {
                            explorerSystemIndex = i;
                            system = contextSystem;
                            break;
                        }
                    }
                }
            }

            // Worlds are ordered by CompareExplorerBodiesByOrbit. The auto-scroll and draw passes
            // sort each world's satellites with the same comparer, so row positions match between
            // them.
            List<CelestialBody> orderedChildren = GetExplorerCachedDirectChildren(system, false);
            orderedChildren.Sort(CompareExplorerBodiesByOrbit);

            // Counts satellites across all non-null worlds. This total feeds the header text, the
            // satellites column label and the density test.
            int satelliteCount = 0;
            for (int i = 0; i < orderedChildren.Count; i++)
            {
                CelestialBody child = orderedChildren[i];
                if (child == null) continue;
                satelliteCount += GetExplorerCachedDirectChildren(child, false).Count;
            }

            // Corps de référence du chemin : le corps sélectionné, sinon le contexte.
            CelestialBody atlasPrimaryPathBody = explorerSelectedBody != null ? explorerSelectedBody : explorerContextBody;
            // The header is 62 px high. Its accent bar is painted only on Repaint, while the
            // labels and buttons below are laid out on every event.
            Rect regionHeader = new Rect(12f, 7f, rect.width - 24f, 62f);
            if (Event.current.type == EventType.Repaint)
            {
                Color oldHeaderColor = GUI.color;
                Color headerLine = PlanetFocusTheme.ExplorerAccentColor;
                headerLine.a = 0.85f;
                GUI.color = headerLine;
                GUI.DrawTexture(
                    new Rect(regionHeader.x, regionHeader.y + 1f, 3f, 54f),
                    GetExplorerPixelTexture());
                GUI.color = oldHeaderColor;
            }

            GUI.Label(
                new Rect(regionHeader.x, regionHeader.y, regionHeader.width - 116f, 24f),
                system.bodyName.ToUpperInvariant(),
                PlanetFocusTheme.ExplorerTitle);
            string systemFamily = GetExplorerTypeDisplayName(GetEffectiveBodyType(system));
            // Singular forms are chosen when a count is exactly 1, for example "3 mondes • 1
            // satellite". The local-vessel tag is added only when IsActiveVesselSystem returns
            // true.
            GUI.Label(
                new Rect(regionHeader.x, regionHeader.y + 22f, regionHeader.width - 116f, 18f),
                systemFamily + "  •  " + orderedChildren.Count.ToString() + (orderedChildren.Count == 1 ? " monde" : " mondes") + "  •  " + satelliteCount.ToString() + (satelliteCount == 1 ? " satellite" : " satellites") + (IsActiveVesselSystem(system) ? "  •  VAISSEAU LOCAL" : ""),
                PlanetFocusTheme.ExplorerMutedText);
            GUI.Label(
                new Rect(regionHeader.x, regionHeader.y + 40f, regionHeader.width - 12f, 17f),
                "CHEMIN  " + GetExplorerAtlasBreadcrumb(atlasPrimaryPathBody, system),
                PlanetFocusTheme.ExplorerMutedText);

            // Switches to the Δv map, resets its scroll and asks for an automatic framing. The
            // return stops the rest of the atlas from being laid out in this event.
            if (GUI.Button(
                new Rect(regionHeader.xMax - 108f, regionHeader.y + 34f, 108f, 22f),
                "Δv MAP",
                PlanetFocusTheme.ExplorerButton))
            {
                explorerMode = 2;
                explorerDeltaVScroll = Vector2.zero;
                deltaVMapAutoFramePending = true;
                lastAction = "ExplorerDeltaVMap";
                WritePlanetFocusLog("EXPLORER_MODE | DeltaVMap | System=" + system.bodyName);
                return;
            }

            // The previous, count and next controls take 30+3+42+3+30 = 108 px, matching the Δv
            // button below them at the right edge.
            Rect atlasPrev = new Rect(regionHeader.xMax - 108f, regionHeader.y + 4f, 30f, 24f);
            Rect atlasCount = new Rect(atlasPrev.xMax + 3f, regionHeader.y + 4f, 42f, 24f);
            Rect atlasNext = new Rect(atlasCount.xMax + 3f, regionHeader.y + 4f, 30f, 24f);

            // Steps back with wrap-around, so index 0 goes to Count-1. Context and selection both
            // become the star, so the context check at the top keeps this system, and the
            // auto-scroll target changes on the next call.
            if (GUI.Button(atlasPrev, "<", PlanetFocusTheme.ExplorerButton))
            {
                explorerSystemIndex--;
                if (explorerSystemIndex < 0)
                    explorerSystemIndex = systems.Count - 1;

                // La flèche change le système consulté, sans focus de la carte.
                explorerContextBody = systems[explorerSystemIndex];
                explorerSelectedBody = systems[explorerSystemIndex];
                StartExplorerNavigationPulse(explorerSelectedBody);
                explorerAtlasScroll = Vector2.zero;
                WritePlanetFocusLog("EXPLORER_ATLAS_SYSTEM | " + explorerContextBody.bodyName + " | Direction=Previous | MapFocus=False");
            }

            GUI.Label(
                atlasCount,
                (explorerSystemIndex + 1).ToString() + "/" + systems.Count.ToString(),
                PlanetFocusTheme.ExplorerMutedText);

            // Moves forward with wrap-around, so the last index goes to 0.
            if (GUI.Button(atlasNext, ">", PlanetFocusTheme.ExplorerButton))
            {
                explorerSystemIndex++;
                if (explorerSystemIndex >= systems.Count)
                    explorerSystemIndex = 0;

                // Même règle que pour Précédent.
                explorerContextBody = systems[explorerSystemIndex];
                explorerSelectedBody = systems[explorerSystemIndex];
                StartExplorerNavigationPulse(explorerSelectedBody);
                explorerAtlasScroll = Vector2.zero;
                WritePlanetFocusLog("EXPLORER_ATLAS_SYSTEM | " + explorerContextBody.bodyName + " | Direction=Next | MapFocus=False");
            }

            // A system counts as dense above 12 worlds or 24 satellites. Node, row and gap sizes
            // then shrink from 34/22/10 to 30/19/6.
            bool dense = orderedChildren.Count > 12 || satelliteCount > 24;

            // Système dense : pastilles compactes.
            float nodeHeight = dense ? 30f : 34f;
            float childHeight = dense ? 19f : 22f;
            float rowGap = dense ? 6f : 10f;
            // These labels and marker lines use their own positions, at least 126 and 270 px or
            // 27% and 57% of the width. They are not derived from the scroll content's column
            // positions computed further down.
            float columnHeaderY = 69f;
            float laneMarkerY = 84f;
            GUI.Label(new Rect(16f, columnHeaderY, 96f, 16f), "RACINE", PlanetFocusTheme.ExplorerMutedText);
            GUI.Label(new Rect(Mathf.Max(126f, rect.width * 0.27f), columnHeaderY, 110f, 16f), "MONDES  " + orderedChildren.Count.ToString(), PlanetFocusTheme.ExplorerMutedText);
            GUI.Label(new Rect(Mathf.Max(270f, rect.width * 0.57f), columnHeaderY, rect.width - 282f, 16f), "SATELLITES  " + satelliteCount.ToString(), PlanetFocusTheme.ExplorerMutedText);
            if (Event.current.type == EventType.Repaint)
            {
                Color oldFrameColor = GUI.color;
                Color frameColor = PlanetFocusTheme.ExplorerAccentColor;
                frameColor.a = 0.22f;
                GUI.color = frameColor;
                GUI.DrawTexture(new Rect(16f, laneMarkerY, 78f, 1f), GetExplorerPixelTexture());
                GUI.DrawTexture(new Rect(Mathf.Max(126f, rect.width * 0.27f), laneMarkerY, 92f, 1f), GetExplorerPixelTexture());
                GUI.DrawTexture(new Rect(Mathf.Max(270f, rect.width * 0.57f), laneMarkerY, Mathf.Max(64f, rect.width - Mathf.Max(270f, rect.width * 0.57f) - 22f), 1f), GetExplorerPixelTexture());
                GUI.color = oldFrameColor;
            }

            if (dense)
            {
                // The chip spans xMax-204 to xMax-118, ending 10 px left of the 108 px Δv button.
                Rect denseInfo = new Rect(regionHeader.xMax - 204f, regionHeader.y + 35f, 86f, 17f);
                DrawExplorerInfoChip(denseInfo, "PACK DENSE");
            }

            float headerHeight = 86f;
            // The viewport starts 86 px below the group top and is never shorter than 120 px.
            float scrollHeight = Mathf.Max(120f, rect.height - headerHeight - 8f);

            // Passe de mesure pour connaître la hauteur totale.
            float metricsContentHeight = 18f;
            for (int i = 0; i < orderedChildren.Count; i++)
            {
                List<CelestialBody> childMetrics = GetExplorerCachedDirectChildren(orderedChildren[i], false);
                int rowCount = Mathf.Max(1, childMetrics.Count);
                float blockHeight = Mathf.Max(nodeHeight, rowCount * childHeight);
                metricsContentHeight += blockHeight + rowGap;
            }
            // The content is at least as tall as the viewport and keeps a 16 px bottom margin past
            // the measured blocks.
            float contentHeight = Mathf.Max(scrollHeight, metricsContentHeight + 16f);

            // This is the height of the world blocks without the initial 18 px margin. It is used
            // only to center short lists.
            float metricsLeftBlockHeight = Mathf.Max(0f, metricsContentHeight - 18f);
            float rowVerticalOffset = 10f;

            // One or two worlds are centered vertically. With a 300 px viewport and one world
            // without moons, the blocks take 44 px, the content is 300 px, and the offset is
            // (300-44)/2 = 128.
            if (orderedChildren.Count <= 2 && metricsLeftBlockHeight < contentHeight - 24f)
                rowVerticalOffset = Mathf.Max(10f, (contentHeight - metricsLeftBlockHeight) * 0.5f);

            Rect viewportRect = new Rect(6f, headerHeight, rect.width - 12f, scrollHeight);

            // The scroll content is never narrower than 410. A narrower viewport
            // therefore scrolls horizontally instead of squeezing the columns.
            float contentWidth = Mathf.Max(410f, viewportRect.width - 18f);

            float rootColumnX = 10f;
            // The column widths and gaps scale with the width but stay clamped. For contentWidth 500,
            // the root column is 100, the gap is 27.5 and the worlds column is 135.
            float rootColumnWidth = Mathf.Clamp(contentWidth * 0.20f, 82f, 112f);
            float worldColumnX = rootColumnX + rootColumnWidth + Mathf.Clamp(contentWidth * 0.055f, 22f, 34f);
            float worldColumnWidth = Mathf.Clamp(contentWidth * 0.27f, 112f, 142f);
            // Continuing the example of a 500 px content width, the worlds column starts at 137.5,
            // the satellites column at 300, and the satellites column is max(108, 500-300-8) = 192
            // px wide.
            float satelliteColumnX = worldColumnX + worldColumnWidth + Mathf.Clamp(contentWidth * 0.055f, 22f, 34f);
            float satelliteColumnWidth = Mathf.Max(108f, contentWidth - satelliteColumnX - 8f);

            Rect contentRect = new Rect(0f, 0f, contentWidth, contentHeight);

            // Mise au point douce sur le corps sélectionné.
            CelestialBody autoScrollTarget = atlasPrimaryPathBody != null ? atlasPrimaryPathBody : system;

            // A target is computed only when the body or the system index changes, so manual
            // scrolling is not overridden on every call.
            if (autoScrollTarget != explorerAtlasLastAutoScrollBody ||
                explorerSystemIndex != explorerAtlasLastAutoScrollSystemIndex)
            {
                // The default target is the center of the root node, which is centered in the
                // content. Setting found to true at once covers the case where the target is the
                // root itself.
                float targetY = Mathf.Max(16f, (contentHeight - nodeHeight) * 0.5f) + nodeHeight * 0.5f;
                float localY = rowVerticalOffset;
                bool found = autoScrollTarget == system;

                // Walks the blocks with the same geometry as the draw loop. A world's target is
                // the center of its node; a satellite's target is its row top plus 10, the middle
                // of its 20 px row.
                for (int i = 0; i < orderedChildren.Count && !found; i++)
                {
                    CelestialBody child = orderedChildren[i];
                    if (child == null) continue;

                    List<CelestialBody> localGrandChildren = GetExplorerCachedDirectChildren(child, false);
                    localGrandChildren.Sort(CompareExplorerBodiesByOrbit);

                    int rowCount = Mathf.Max(1, localGrandChildren.Count);
                    float blockHeight = Mathf.Max(nodeHeight, rowCount * childHeight);
                    float blockTop = localY + Mathf.Max(0f, (blockHeight - nodeHeight) * 0.5f);

                    if (autoScrollTarget == child)
                    {
                        targetY = blockTop + nodeHeight * 0.5f;
                        found = true;
                        break;
                    }

                    for (int grand = 0; grand < localGrandChildren.Count; grand++)
                    {
                        if (autoScrollTarget == localGrandChildren[grand])
                        {
                            // Cible secondaire : on vise son rang réel sous ce parent.
                            targetY = localY + grand * childHeight + 10f;
                            found = true;
                            break;
                        }
                    }

                    localY += blockHeight + rowGap;
                }

                // A body outside this system starts no glide. The body and index are still
                // recorded, so the search is not repeated on every call.
                if (found)
                {
                    float maxScroll = Mathf.Max(0f, contentHeight - scrollHeight);
                    // Puts the target 40% of the way down the viewport, clamped to the scroll
                    // range. With targetY 500, viewport 300 and content 900, the target offset is
                    // 380.
                    explorerAtlasSmoothScrollTargetY = Mathf.Clamp(targetY - scrollHeight * 0.4f, 0f, maxScroll);
                    explorerAtlasSmoothScrollActive = true;
                }

                explorerAtlasLastAutoScrollBody = autoScrollTarget;
                explorerAtlasLastAutoScrollSystemIndex = explorerSystemIndex;
            }

            // Interpolation visuelle : l'inertie du scroll reçoit une direction douce après un clic.
            if (explorerAtlasSmoothScrollActive)
            {
                if ((Event.current.type == EventType.ScrollWheel || Event.current.type == EventType.MouseDrag || Event.current.type == EventType.MouseDown) &&
                    viewportRect.Contains(Event.current.mousePosition))
                {
                    // L'utilisateur reprend volontairement la main sur la carte.
                    explorerAtlasSmoothScrollActive = false;
                }
                else if (Mathf.Abs(explorerAtlasSmoothScrollTargetY - explorerAtlasScroll.y) < 0.7f)
                {
                    explorerAtlasScroll.y = explorerAtlasSmoothScrollTargetY;
                    explorerAtlasSmoothScrollActive = false;
                }
                else
                {
                    explorerAtlasScroll.y = Mathf.Lerp(explorerAtlasScroll.y, explorerAtlasSmoothScrollTargetY, 0.22f);
                }
            }

            // The vertical scrollbar is always shown. Horizontal scrolling appears only when the
            // minimum content width exceeds the viewport.
            explorerAtlasScroll = GUI.BeginScrollView(viewportRect, explorerAtlasScroll, contentRect, false, true);
            // This band, with a 3 px margin, is used only to skip connectors for rows out of view;
            // nodes are drawn whatever their position.
            float visibleTop = explorerAtlasScroll.y - 3f;
            float visibleBottom = explorerAtlasScroll.y + scrollHeight + 3f;

            // The root node is centered vertically in the content, with at least 16 px above it.
            Rect primaryNode = new Rect(rootColumnX, Mathf.Max(16f, (contentHeight - nodeHeight) * 0.5f), rootColumnWidth, nodeHeight);

            if (Event.current.type == EventType.Repaint)
            {
                Color oldBackboneColor = GUI.color;
                Color spineColor = PlanetFocusTheme.ExplorerOrbitRearColor;
                spineColor.a = 0.11f;
                GUI.color = spineColor;
                // A faint vertical spine runs down the middle of the gap between the root column
                // and the worlds column.
                GUI.DrawTexture(
                    new Rect(worldColumnX - Mathf.Clamp(contentWidth * 0.055f, 22f, 34f) * 0.5f, 6f, 1f, Mathf.Max(1f, contentHeight - 12f)),
                    GetExplorerPixelTexture());
                GUI.color = oldBackboneColor;
            }
            if (Event.current.type == EventType.Repaint)
            {
                // The three column lanes are painted only on Repaint, with the worlds lane
                // slightly stronger than the other two.
                DrawExplorerAtlasLaneBackground(
                    new Rect(rootColumnX - 4f, 4f, rootColumnWidth + 8f, Mathf.Max(1f, contentHeight - 8f)),
                    0.045f);
                DrawExplorerAtlasLaneBackground(
                    new Rect(worldColumnX - 5f, 4f, worldColumnWidth + 10f, Mathf.Max(1f, contentHeight - 8f)),
                    0.065f);
                DrawExplorerAtlasLaneBackground(
                    new Rect(satelliteColumnX - 5f, 4f, satelliteColumnWidth + 10f, Mathf.Max(1f, contentHeight - 8f)),
                    0.045f);
            }
            DrawExplorerAtlasNode(primaryNode, system, true, 0);

            float localYDraw = rowVerticalOffset;
            for (int planetIndex = 0; planetIndex < orderedChildren.Count; planetIndex++)
            {
                CelestialBody child = orderedChildren[planetIndex];
                if (child == null) continue;

                // The same cached list, sorted the same way as in the auto-scroll pass, so rows
                // land where the glide aimed.
                List<CelestialBody> grandChildren = GetExplorerCachedDirectChildren(child, false);
                grandChildren.Sort(CompareExplorerBodiesByOrbit);

                int rowCount = Mathf.Max(1, grandChildren.Count);
                float blockHeight = Mathf.Max(nodeHeight, rowCount * childHeight);
                // This is the node's top, placed so the node sits centered in its block: a 66 px
                // block with a 34 px node puts it 16 px down.
                float centerY = localYDraw + Mathf.Max(0f, (blockHeight - nodeHeight) * 0.5f);
                Rect planetNode = new Rect(worldColumnX, centerY, worldColumnWidth, nodeHeight);

                // Odd-numbered worlds get a shaded band from the worlds column to the right edge,
                // to separate neighbouring blocks.
                if (Event.current.type == EventType.Repaint && (planetIndex % 2) == 1)
                {
                    Color oldBlockColor = GUI.color;
                    GUI.color = new Color(0.040f, 0.140f, 0.200f, 0.18f);
                    GUI.DrawTexture(
                        new Rect(worldColumnX - 8f, localYDraw - 3f, contentRect.width - worldColumnX + 2f, blockHeight + 6f),
                        GetExplorerPixelTexture());
                    GUI.color = oldBlockColor;
                }

                // The root-to-world connector is highlighted according to IsExplorerAtlasPathBody.
                // For satellites the test is plain equality with the path body.
                bool planetPathActive = IsExplorerAtlasPathBody(atlasPrimaryPathBody, child);
                bool planetVisibleY = planetNode.yMax >= visibleTop && planetNode.y <= visibleBottom;

                if (planetVisibleY)
                {
                    Vector2 primaryFrom = new Vector2(primaryNode.xMax, primaryNode.center.y);
                    Vector2 planetTo = new Vector2(planetNode.x, planetNode.center.y);
                    DrawExplorerAtlasConnector(primaryFrom, planetTo, planetPathActive);
                    // Depth 1 marks the root-to-world link for the navigation pulse; satellites
                    // use depth 2.
                    DrawExplorerNavigationPulseOnConnector(primaryFrom, planetTo, atlasPrimaryPathBody, child, 1);
                }

                DrawExplorerAtlasNode(planetNode, child, false, 1);

                // A world without satellites gets a placeholder label 8 px below its node's top in
                // the satellites column.
                if (grandChildren.Count == 0)
                {
                    GUI.Label(
                        new Rect(satelliteColumnX, planetNode.y + 8f, satelliteColumnWidth, 16f),
                        "— aucun satellite —",
                        PlanetFocusTheme.ExplorerMutedText);
                }
                else
                {
                    for (int grandIndex = 0; grandIndex < grandChildren.Count; grandIndex++)
                    {
                        CelestialBody grand = grandChildren[grandIndex];
                        if (grand == null) continue;

                        // Satellite rows stack from the block top in childHeight steps, and each
                        // row is 20 px tall.
                        Rect grandNode = new Rect(
                            satelliteColumnX,
                            localYDraw + grandIndex * childHeight,
                            satelliteColumnWidth,
                            20f);

                        bool grandPathActive = atlasPrimaryPathBody == grand;
                        bool grandVisibleY = grandNode.yMax >= visibleTop && grandNode.y <= visibleBottom;
                        if (grandVisibleY)
                        {
                            Vector2 planetFrom = new Vector2(planetNode.xMax, planetNode.center.y);
                            Vector2 grandTo = new Vector2(grandNode.x, grandNode.center.y);
                            DrawExplorerAtlasConnector(planetFrom, grandTo, grandPathActive);
                            DrawExplorerNavigationPulseOnConnector(planetFrom, grandTo, atlasPrimaryPathBody, grand, 2);
                        }

                        DrawExplorerAtlasNode(grandNode, grand, false, 2);
                    }
                }

                // Advances by the same block height plus gap that the measuring pass added.
                localYDraw += blockHeight + rowGap;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Shows the Δv map for the system at explorerSystemIndex. Unlike the atlas, it does not
        /// follow the context body's system. Along the header, the expand toggle spans xMax-320 to
        /// -230, the system navigation -226 to -118, and the return button -112 to -4. Every header
        /// button changes state and returns, so the map is not drawn from the old settings in that
        /// event.
        /// </summary>
        private void DrawExplorerDeltaVMapView(Rect rect, List<CelestialBody> systems)
        {
            if (systems == null || systems.Count == 0) return;

            if (explorerSystemIndex < 0 || explorerSystemIndex >= systems.Count)
                explorerSystemIndex = 0;

            CelestialBody system = systems[explorerSystemIndex];
            if (system == null) return;

            Rect header = new Rect(12f, 7f, rect.width - 24f, 42f);
            if (Event.current.type == EventType.Repaint)
            {
                Color oldDvColor = GUI.color;
                Color dvAccent = PlanetFocusTheme.ExplorerAccentColor;
                dvAccent.a = 0.85f;
                GUI.color = dvAccent;
                GUI.DrawTexture(new Rect(header.x, header.y + 1f, 3f, 34f), GetExplorerPixelTexture());
                GUI.color = oldDvColor;
            }

            GUI.Label(new Rect(header.x + 10f, header.y, header.width - 128f, 24f),
                "Δv MAP • " + system.bodyName.ToUpperInvariant(),
                PlanetFocusTheme.ExplorerTitle);

            if (GUI.Button(new Rect(header.xMax - 320f, header.y + 3f, 90f, 24f), deltaVWorkspaceExpanded ? "NORMAL" : "AGRANDIR", deltaVWorkspaceExpanded ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton))
            {
                // Toggling the workspace size also requests an automatic framing and empties
                // deltaVLastMapKey, the same two steps the system arrows take below.
                deltaVWorkspaceExpanded = !deltaVWorkspaceExpanded;
                deltaVMapAutoFramePending = true;
                deltaVLastMapKey = "";
                lastAction = deltaVWorkspaceExpanded ? "DeltaVWorkspaceExpanded" : "DeltaVWorkspaceNormal";
                WritePlanetFocusLog("DELTAV_WORKSPACE | Expanded=" + deltaVWorkspaceExpanded.ToString());
                return;
            }

            if (GUI.Button(new Rect(header.xMax - 112f, header.y + 3f, 108f, 24f), "RETOUR ATLAS", PlanetFocusTheme.ExplorerButton))
            {
                // Returns to the atlas with its scroll reset to the top.
                explorerMode = 0;
                explorerAtlasScroll = Vector2.zero;
                lastAction = "ExplorerDeltaVReturnAtlas";
                WritePlanetFocusLog("EXPLORER_MODE | Atlas | From=DeltaVMap");
                return;
            }
            Rect previousSystemRect = new Rect(header.xMax - 226f, header.y + 4f, 30f, 22f);
            Rect systemIndexRect = new Rect(previousSystemRect.xMax + 3f, header.y + 4f, 42f, 22f);
            Rect nextSystemRect = new Rect(systemIndexRect.xMax + 3f, header.y + 4f, 30f, 22f);

            // Wraps like the atlas arrows and selects the new star. It also resets the Δv scroll
            // and requests a new framing.
            if (GUI.Button(previousSystemRect, "<", PlanetFocusTheme.ExplorerButton))
            {
                explorerSystemIndex--;
                if (explorerSystemIndex < 0) explorerSystemIndex = systems.Count - 1;
                explorerContextBody = systems[explorerSystemIndex];
                explorerSelectedBody = explorerContextBody;
                explorerDeltaVScroll = Vector2.zero;
                deltaVMapAutoFramePending = true;
                deltaVLastMapKey = "";
                return;
            }

            GUI.Label(systemIndexRect, (explorerSystemIndex + 1).ToString() + "/" + systems.Count.ToString(), PlanetFocusTheme.ExplorerMutedText);

            if (GUI.Button(nextSystemRect, ">", PlanetFocusTheme.ExplorerButton))
            {
                explorerSystemIndex++;
                if (explorerSystemIndex >= systems.Count) explorerSystemIndex = 0;
                explorerContextBody = systems[explorerSystemIndex];
                explorerSelectedBody = explorerContextBody;
                explorerDeltaVScroll = Vector2.zero;
                deltaVMapAutoFramePending = true;
                deltaVLastMapKey = "";
                return;
            }

            // The map area starts below the 42 px header, with a 14 px margin on each side.
            Rect mapRect = new Rect(14f, 52f, rect.width - 28f, rect.height - 64f);
            GUI.Box(mapRect, GUIContent.none, PlanetFocusTheme.ListPanel);

            // ============================================================
            // DELTA-V MAP ENGINE
            // Carte personnalisée prioritaire. Si aucune carte n'existe pour le corps,
            // le moteur générique est utilisé en secours.
            // ============================================================
            Texture2D customDeltaVMap = GetExplorerCustomDeltaVMap(system);
            if (customDeltaVMap != null)
            {
                DrawExplorerCustomDeltaVMap(mapRect, customDeltaVMap, system);
                return;
            }

            // Fallback : moteur orbital générique pour les corps sans carte dédiée.
            DrawExplorerGeneratedDeltaVMap(mapRect, system);
        }

        /// <summary>
        /// Looks up "PlanetFocus/DeltaVMaps/&lt;sanitized name&gt;" in GameDatabase. Results are
        /// cached by sanitized name, including null when no texture exists, so each name is looked
        /// up only once. Names that sanitize to the same text, such as "Mun 2" and "Mun_2", share
        /// one entry.
        /// </summary>
        private Texture2D GetExplorerCustomDeltaVMap(CelestialBody system)
        {
            if (system == null || string.IsNullOrEmpty(system.bodyName))
                return null;

            string mapName = SanitizeDeltaVMapName(system.bodyName);
            Texture2D cached;
            if (explorerDeltaVTextureCache.TryGetValue(mapName, out cached))
                return cached;

            Texture2D texture = null;

            // Any exception from the lookup is treated as having no custom map, and that result is
            // cached too.
            try
            {
                texture = GameDatabase.Instance.GetTexture("PlanetFocus/DeltaVMaps/" + mapName, false);
            }
            catch
            {
                texture = null;
            }

            explorerDeltaVTextureCache[mapName] = texture;
            return texture;
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and replaces every other character with '_', so the
        /// length stays the same: "Kerbol Prime" becomes "Kerbol_Prime". An empty input gives
        /// "Unknown".
        /// </summary>
        private string SanitizeDeltaVMapName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "Unknown";

            System.Text.StringBuilder safe = new System.Text.StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    safe.Append(c);
                else
                    safe.Append('_');
            }

            return safe.ToString();
        }

        /// <summary>
        /// The caller has already checked that the texture is not null. The label is drawn first,
        /// so a texture of zero size still shows the title and nothing else.
        /// </summary>
        private void DrawExplorerCustomDeltaVMap(Rect mapRect, Texture2D texture, CelestialBody system)
        {
            GUI.Label(
                new Rect(mapRect.x + 10f, mapRect.y + 8f, mapRect.width - 20f, 18f),
                "CARTE PERSONNALISÉE • " + system.bodyName,
                PlanetFocusTheme.ExplorerMutedText);

            Rect imageRect = new Rect(
                mapRect.x + 10f,
                mapRect.y + 30f,
                mapRect.width - 20f,
                mapRect.height - 40f);

            if (texture.width <= 0 || texture.height <= 0)
                return;

            // The scale is the smaller of the two ratios, so the whole image fits without
            // distortion. For a 600×400 area and a 1200×600 texture, the scale is 0.5, giving
            // 600×300, centered with 50 px above and below.
            float scale = Mathf.Min(
                imageRect.width / texture.width,
                imageRect.height / texture.height);

            float drawWidth = texture.width * scale;
            float drawHeight = texture.height * scale;
            Rect fitted = new Rect(
                imageRect.center.x - drawWidth * 0.5f,
                imageRect.center.y - drawHeight * 0.5f,
                drawWidth,
                drawHeight);

            // The rect already has the texture's aspect ratio, so ScaleToFit fills it exactly.
            GUI.DrawTexture(fitted, texture, ScaleMode.ScaleToFit, true);
        }
    }
}

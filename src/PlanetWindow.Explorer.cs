/*
 * Draws the planet window's explorer views with Unity's immediate-mode GUI: a delta-v row for one
 * body, a logical map of system roots placed on ellipses around the selected system, and clickable
 * atlas nodes for single bodies. Each draw method runs on every GUI event. Tinted fills and
 * brackets are painted only on Repaint, while the invisible or styled buttons process clicks on
 * every event. Clicking a system card or an atlas node writes the shared selection state
 * (explorerSystemIndex, explorerSelectedBody and sometimes explorerContextBody), starts the
 * navigation pulse, sets lastAction and writes a log line. Every card and node rectangle is
 * appended to explorerAtlasNodeRects, and the galaxy view clears that list at its start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow
    {
        /// <summary>
        /// Draws one body row as a depth-indented tinted box holding an icon, the name, a role line
        /// and two delta-v columns. The indent is min(132, depth × 22), so depth 2 gives 44 px and
        /// every depth from 6 down shares the 132 px indent.
        /// </summary>
        private void DrawDeltaVBodyRow(Rect rowRect, DeltaVBodyEntry entry)
        {
            CelestialBody body = entry.Body;
            bool canEstimate = CanEstimateLocalDeltaV(body);

            float indent = Mathf.Min(132f, entry.Depth * 22f);
            // The width never drops below 160 px, so on a narrow row deep in the tree the box can
            // extend past the right edge of rowRect.
            Rect selectionRect = new Rect(
                rowRect.x + 16f + indent,
                rowRect.y + 2f,
                Mathf.Max(160f, rowRect.width - 22f - indent),
                rowRect.height - 4f);

            if (Event.current.type == EventType.Repaint)
            {
                // GUI.color is saved and restored around the tinting so the labels drawn later in
                // the row are not tinted.
                Color previousColor = GUI.color;
                Color accentBackground = PlanetFocusTheme.ExplorerAccentColor;
                // Root rows (depth 0) get a stronger fill and left bar than nested rows, which
                // makes system roots stand out in the list.
                accentBackground.a = entry.Depth == 0 ? 0.20f : 0.075f;
                GUI.color = accentBackground;
                GUI.DrawTexture(selectionRect, GetExplorerPixelTexture());

                accentBackground.a = entry.Depth == 0 ? 0.95f : 0.48f;
                GUI.color = accentBackground;
                GUI.DrawTexture(new Rect(selectionRect.x, selectionRect.y, 3f, selectionRect.height), GetExplorerPixelTexture());
                GUI.color = previousColor;
            }

            Texture2D icon = GetExplorerAtlasIcon(body);
            Rect iconRect = new Rect(selectionRect.x + 8f, selectionRect.y + 9f, 18f, 18f);
            if (icon != null)
            {
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
            }

            // The delta-v panel takes at most 190 px or 48% of the box. For example, a 300 px box
            // gives a 144 px panel, and each column then gets 72 px minus a 3 px gap.
            float rightPanelWidth = Mathf.Min(190f, selectionRect.width * 0.48f);
            float deltaVX = selectionRect.xMax - rightPanelWidth - 8f;
            // The name and role labels fill the space between the icon and the delta-v panel, with
            // a 30 px minimum so a cramped row still shows something.
            float labelWidth = Mathf.Max(30f, deltaVX - iconRect.xMax - 8f);

            GUI.Label(
                new Rect(iconRect.xMax + 6f, selectionRect.y + 3f, labelWidth, 20f),
                body.bodyName,
                entry.Depth == 0 ? PlanetFocusTheme.ExplorerTitle : PlanetFocusTheme.ExplorerText);

            string role = entry.Depth == 0
                ? "RACINE DU SYSTÈME"
                : "ORBITE • niveau " + entry.Depth.ToString();

            GUI.Label(
                new Rect(iconRect.xMax + 6f, selectionRect.y + 20f, labelWidth, 15f),
                role,
                PlanetFocusTheme.ExplorerMutedText);

            // Both columns stay as a dash when CanEstimateLocalDeltaV rejects the body.
            string surfaceToLow = "—";
            string lowToEscape = "—";

            if (canEstimate)
            {
                // Both estimates use the same parking radius. The two shown figures therefore add
                // up to the escape speed at that radius: circular + (escape − circular) = escape.
                double parkingAltitude = GetDeltaVParkingAltitude(body);

                surfaceToLow =
                    FormatDeltaV(EstimateSurfaceToLowOrbitDeltaV(body, parkingAltitude));

                lowToEscape =
                    FormatDeltaV(EstimateLowOrbitToEscapeDeltaV(body, parkingAltitude));
            }

            float deltaVColumnsX = selectionRect.xMax - rightPanelWidth;
            float halfWidth = rightPanelWidth * 0.5f;

            GUI.Label(
                new Rect(deltaVColumnsX, selectionRect.y + 4f, halfWidth - 3f, 14f),
                "▲ ORBITE",
                PlanetFocusTheme.ExplorerMutedText
            );

            GUI.Label(
                new Rect(deltaVColumnsX, selectionRect.y + 19f, halfWidth - 3f, 18f),
                surfaceToLow,
                PlanetFocusTheme.ExplorerText
            );

            GUI.Label(
                new Rect(deltaVColumnsX + halfWidth, selectionRect.y + 4f, halfWidth - 3f, 14f),
                "◆ ÉCHAP.",
                PlanetFocusTheme.ExplorerMutedText
            );

            GUI.Label(
                new Rect(deltaVColumnsX + halfWidth, selectionRect.y + 19f, halfWidth - 3f, 18f),
                lowToEscape,
                PlanetFocusTheme.ExplorerText
            );
        }

        /// <summary>
        /// Decides whether a row gets numbers. It returns false for null, system roots, black
        /// holes, wormholes and high-confidence technical bodies. Otherwise it needs a positive
        /// radius and a finite positive gravParameter. Positive infinity passes the &gt; 0 test, so
        /// the infinity check is what rules it out.
        /// </summary>
        private bool CanEstimateLocalDeltaV(CelestialBody body)
        {
            if (body == null)
            {
                return false;
            }

            if (
                IsSystemRoot(body) ||
                SpecialBodyDetector.IsBlackHole(body) ||
                SpecialBodyDetector.IsWormhole(body) ||
                IsHighConfidenceTechnicalBody(body))
            {
                return false;
            }

            return
                body.Radius > 0 &&
                body.gravParameter > 0 &&
                !double.IsNaN(body.gravParameter) &&
                !double.IsInfinity(body.gravParameter);
        }

        /// <summary>
        /// Picks the circular-orbit altitude, in the same units as Radius, that both estimates use.
        /// With an atmosphere it is the depth plus max(10000, 10% of the depth): 70000 gives 80000
        /// and 140000 gives 154000. Without one it is 5% of the radius clamped to [10000, 250000]:
        /// radius 600000 gives 30000, 100000 gives 10000 and 10000000 gives 250000.
        /// </summary>
        private double GetDeltaVParkingAltitude(CelestialBody body)
        {
            if (body == null)
            {
                return 10000;
            }

            if (body.atmosphere && body.atmosphereDepth > 0)
            {
                return body.atmosphereDepth + Math.Max(10000, body.atmosphereDepth * 0.1);
            }

            return Math.Min(250000, Math.Max(10000, body.Radius * 0.05));
        }

        /// <summary>
        /// Estimates surface-to-low-orbit delta-v as the circular orbital speed sqrt(mu / r) at the
        /// parking radius, with no terms for rotation, drag or gravity losses. For example, mu
        /// 3.5316e12 with r 680000 gives about 2279 m/s.
        /// </summary>
        private double EstimateSurfaceToLowOrbitDeltaV(CelestialBody body, double altitude)
        {
            if (body == null)
            {
                return double.NaN;
            }

            // A negative altitude is clamped to zero, so r is never below the body's radius. The
            // NaN result then reaches FormatDeltaV and is shown as a dash.
            double r = body.Radius + Math.Max(0, altitude);
            if (r <= 0 || body.gravParameter <= 0)
            {
                return double.NaN;
            }

            return Math.Sqrt(body.gravParameter / r);
        }

        /// <summary>
        /// The escape increment is sqrt(2mu/r) − sqrt(mu/r), which is (√2 − 1) × circular, about
        /// 0.414 × circular. A 2279 m/s orbit therefore needs about 944 m/s more. Max(0) keeps the
        /// result from going negative.
        /// </summary>
        private double EstimateLowOrbitToEscapeDeltaV(CelestialBody body, double altitude)
        {
            if (body == null)
            {
                return double.NaN;
            }

            double r = body.Radius + Math.Max(0, altitude);
            if (r <= 0 || body.gravParameter <= 0)
            {
                return double.NaN;
            }

            double circular = Math.Sqrt(body.gravParameter / r);
            double escape = Math.Sqrt((2d * body.gravParameter) / r);

            return Math.Max(0d, escape - circular);
        }

        /// <summary>
        /// Turns a speed into display text. NaN, infinities and negatives become a dash. Values of
        /// 10000 or more are shown in km/s with one decimal, so 12345 becomes "12.3 km/s". Smaller
        /// values are rounded to whole m/s, so 2278.9 becomes "2279 m/s". ToString uses the current
        /// culture, so the decimal separator can be a comma.
        /// </summary>
        private string FormatDeltaV(double metersPerSecond)
        {
            if (double.IsNaN(metersPerSecond) || double.IsInfinity(metersPerSecond) || metersPerSecond < 0)
            {
                return "—";
            }

            if (metersPerSecond >= 10000)
            {
                return (metersPerSecond / 1000d).ToString("0.0") + " km/s";
            }

            return metersPerSecond.ToString("0") + " m/s";
        }

        /// <summary>
        /// Draws the logical system map. The selected system sits in the centre as the anchor card,
        /// and every other non-null system is a card on one or two ellipses around it. The header
        /// shows totals and a button that opens the selected system in the atlas, and two footer
        /// lines describe the view.
        /// </summary>
        private void DrawExplorerGalaxyView(Rect rect, List<CelestialBody> systems)
        {
            // The list is cleared before the empty-list early return, so rectangles from an
            // earlier frame never survive into a frame that draws no cards.
            explorerAtlasNodeRects.Clear();
            if (systems == null || systems.Count == 0)
            {
                return;
            }

            // An index left out of range, for example after the system list shrinks, falls back to
            // the first system.
            if (explorerSystemIndex < 0 || explorerSystemIndex >= systems.Count)
            {
                explorerSystemIndex = 0;
            }

            CelestialBody selectedSystem = systems[explorerSystemIndex];

            if (Event.current.type == EventType.Repaint)
            {
                Color previousColor = GUI.color;
                Color accent = PlanetFocusTheme.ExplorerAccentColor;
                accent.a = 0.80f;
                GUI.color = accent;
                GUI.DrawTexture(new Rect(14f, 8f, 3f, 42f), GetExplorerPixelTexture());
                GUI.color = previousColor;
            }

            GUI.Label(new Rect(22f, 8f, rect.width - 190f, 24f), "CARTE DES SYSTÈMES", PlanetFocusTheme.ExplorerTitle);

            // The totals skip null entries. They add up each system's hierarchy descendants and
            // its direct children, and the direct-child count is what the header labels as primary
            // worlds.
            int galaxyDescendantTotal = 0;
            int primaryWorldTotal = 0;
            for (int statsIndex = 0; statsIndex < systems.Count; statsIndex++)
            {
                if (systems[statsIndex] == null)
                {
                    continue;
                }

                galaxyDescendantTotal += CountExplorerHierarchyDescendants(systems[statsIndex]);
                primaryWorldTotal += GetExplorerCachedDirectChildren(systems[statsIndex], false).Count;
            }

            GUI.Label(
                new Rect(14f, 32f, rect.width - 182f, 18f),
                systems.Count.ToString() +
                (systems.Count == 1 ? " système" : " systèmes") +
                "  •  " +
                primaryWorldTotal.ToString() +
                (primaryWorldTotal == 1 ? " monde principal" : " mondes principaux") +
                "  •  " +
                galaxyDescendantTotal.ToString() +
                " corps",
                PlanetFocusTheme.ExplorerMutedText);

            // Navigation pure: ne touche jamais à la caméra, à la sélection de carte ou à la cible.
            if (GUI.Button(new Rect(rect.width - 174f, 10f, 160f, 26f), "OUVRIR DANS ATLAS", PlanetFocusTheme.ExplorerButton))
            {
                // Makes the selected system both the atlas context and the selection, and resets
                // the atlas scroll. The early return stops the map from being drawn for the rest
                // of this event.
                explorerMode = 0;
                explorerContextBody = selectedSystem;
                explorerSelectedBody = selectedSystem;
                explorerAtlasScroll = Vector2.zero;
                lastAction = "ExplorerGalaxyOpenAtlas";
                WritePlanetFocusLog("EXPLORER_GALAXY_OPEN_ATLAS | " + (selectedSystem != null ? selectedSystem.bodyName : "None") + " | MapFocus=False");
                return;
            }

            // Coordonnées strictement logiques. Le rayon N'EXPRIME PAS l'espace ou un parsec.
            Rect orbitRect = new Rect(
                14f,
                58f,
                rect.width - 28f,
                rect.height - 72f);
            // The ellipses, axes and rays are all centred here, and their radii are derived from
            // orbitRect below.
            Vector2 center = orbitRect.center;

            if (Event.current.type == EventType.Repaint)
            {
                DrawExplorerGalaxyCornerTicks(orbitRect);
            }

            // Null entries are counted in otherCount even though they draw no card, so their
            // angular slots on the ring stay empty.
            int otherCount = Mathf.Max(0, systems.Count - 1);
            // Layout tiers: below 6 systems there is one ring with wider cards. From 6 systems the
            // dual-orbit sizes apply. From 9 systems the cards get narrower and the others are
            // split across two rings.
            bool dualOrbit = systems.Count >= 6;
            bool wideDualOrbit = systems.Count >= 9;
            // Worked example with an orbit width of 500: 3 systems give 500 × 0.27 = 135, which is
            // clamped to 132. 10 systems give 500 × 0.20 = 100.
            float cardWidth = dualOrbit
                ? Mathf.Clamp(orbitRect.width * (wideDualOrbit ? 0.20f : 0.23f), 94f, 116f)
                : Mathf.Clamp(orbitRect.width * 0.27f, 104f, 132f);
            float cardHeight = dualOrbit ? 40f : 44f;

            // The radius keeps half a card clear of the edge, with a minimum. For a width of 500
            // and 132 px cards, (500 − 132) × 0.43 ≈ 158 px.
            float radiusX = Mathf.Max(
                dualOrbit ? 86f : 78f,
                (orbitRect.width - cardWidth) * (dualOrbit ? 0.47f : 0.43f));
            float radiusY = Mathf.Max(
                dualOrbit ? 62f : 56f,
                (orbitRect.height - cardHeight) * (dualOrbit ? 0.45f : 0.40f));

            if (Event.current.type == EventType.Repaint)
            {
                // Three concentric guide ellipses are drawn at 100%, 72% and 42% of the outer
                // radii.
                DrawExplorerGalaxyGuide(center, radiusX, radiusY);
                DrawExplorerGalaxyGuide(center, radiusX * 0.72f, radiusY * 0.72f);
                DrawExplorerGalaxyGuide(center, radiusX * 0.42f, radiusY * 0.42f);

                Color previousGuideColor = GUI.color;
                Color horizonAxis = PlanetFocusTheme.ExplorerOrbitRearColor;
                horizonAxis.a = 0.10f;
                GUI.color = horizonAxis;
                DrawExplorerLine(new Vector2(orbitRect.x + 8f, center.y), new Vector2(orbitRect.xMax - 8f, center.y), 1f);
                DrawExplorerLine(new Vector2(center.x, orbitRect.y + 8f), new Vector2(center.x, orbitRect.yMax - 8f), 1f);

                Color sector = PlanetFocusTheme.ExplorerAccentColor;
                sector.a = 0.18f;
                GUI.color = sector;
                DrawExplorerLine(center, new Vector2(center.x + radiusX * 0.78f, center.y - radiusY * 0.52f), 1f);
                GUI.color = previousGuideColor;
            }

            // The anchor card is 16% wider than the other cards and 50 px tall, and it is centred
            // on the ellipse centre.
            Rect anchorRect = new Rect(
                center.x - cardWidth * 0.58f,
                center.y - 25f,
                cardWidth * 1.16f,
                50f);
            DrawExplorerGalaxySystemCard(anchorRect, selectedSystem, explorerSystemIndex, true, systems);
            GUI.Label(new Rect(anchorRect.x, anchorRect.y - 18f, anchorRect.width, 16f), "SYSTÈME SÉLECTIONNÉ", PlanetFocusTheme.ExplorerMutedText);

            // drawnOtherIndex counts only cards actually placed, skipping the selected entry and
            // null entries. Angles follow position among the drawn cards, not the index in the
            // list.
            int drawnOtherIndex = 0;
            for (int i = 0; i < systems.Count; i++)
            {
                if (i == explorerSystemIndex)
                {
                    continue;
                }

                CelestialBody system = systems[i];
                if (system == null)
                {
                    continue;
                }

                int ringIndex = 0;
                int ringStart = drawnOtherIndex;
                int ringCount = otherCount;
                // With at least 9 systems otherCount is at least 8, so this branch runs whenever
                // wideDualOrbit is set. With 10 systems (9 others), the first 4 drawn go on the
                // inner ring and the remaining 5 go on the outer ring.
                if (wideDualOrbit && otherCount > 7)
                {
                    int innerCount = Mathf.Min(4, otherCount);
                    if (drawnOtherIndex < innerCount)
                    {
                        ringIndex = 1;
                        ringStart = drawnOtherIndex;
                        ringCount = innerCount;
                    }
                    else
                    {
                        ringIndex = 0;
                        ringStart = drawnOtherIndex - innerCount;
                        ringCount = otherCount - innerCount;
                    }
                }

                // Angles start at −90°, which is the top because GUI y grows downward, and are
                // spaced evenly. The third card of a 5-card outer ring sits at 144 − 90 = 54°. The
                // second inner card sits at 90 − 90 + 45 = 45°, because the inner ring is rotated
                // by 45°. A lone card goes straight up.
                float angle = ringCount <= 1
                    ? -90f
                    : (360f * ringStart / ringCount) - 90f + (ringIndex == 1 ? 45f : 0f);
                angle *= Mathf.Deg2Rad;
                // The inner ring uses 58% of the horizontal radius and 56% of the vertical radius.
                float ringRadiusScale = ringIndex == 1 ? 0.58f : 1f;
                float ringYScale = ringIndex == 1 ? 0.56f : 1f;

                Vector2 cardCenter = new Vector2(
                    center.x + Mathf.Cos(angle) * radiusX * ringRadiusScale,
                    center.y + Mathf.Sin(angle) * radiusY * ringYScale);
                Rect nodeRect = new Rect(
                    cardCenter.x - cardWidth * 0.5f,
                    cardCenter.y - cardHeight * 0.5f,
                    cardWidth,
                    cardHeight);
                // The card is clamped inside orbitRect with a 2 px margin. At the bottom, 24 px
                // are kept clear so cards do not cover the two footer labels.
                nodeRect.x = Mathf.Clamp(nodeRect.x, orbitRect.x + 2f, orbitRect.xMax - nodeRect.width - 2f);
                nodeRect.y = Mathf.Clamp(nodeRect.y, orbitRect.y + 2f, orbitRect.yMax - nodeRect.height - 24f);
                // The ray is drawn to the clamped centre, so it still meets the card after the
                // card has been pushed inward.
                Vector2 resolvedCardCenter = nodeRect.center;

                if (Event.current.type == EventType.Repaint)
                {
                    Color previousGuideColor = GUI.color;
                    Color rayColor = PlanetFocusTheme.ExplorerOrbitFrontColor;
                    rayColor.a = 0.14f;
                    GUI.color = rayColor;
                    DrawExplorerLine(center, resolvedCardCenter, 1f);
                    GUI.color = previousGuideColor;
                }

                // The list index i is passed, not drawnOtherIndex, so a click sets
                // explorerSystemIndex to the right entry.
                DrawExplorerGalaxySystemCard(nodeRect, system, i, false, systems);
                drawnOtherIndex++;
            }

            // When there is no selected system, the footer falls back to a generic type label and
            // a dash for the name.
            string selectedType = selectedSystem != null ? GetExplorerTypeDisplayName(GetEffectiveBodyType(selectedSystem)) : "Système";
            GUI.Label(
                new Rect(orbitRect.x + 8f, orbitRect.yMax - 31f, orbitRect.width - 16f, 14f),
                "NAV  " + (selectedSystem != null ? selectedSystem.bodyName : "—") +
                "  •  " + selectedType +
                "  •  " + systems.Count.ToString() + " systèmes indexés" +
                GetExplorerVesselGalaxySuffix(),
                PlanetFocusTheme.ExplorerMutedText);
            GUI.Label(
                new Rect(orbitRect.x + 8f, orbitRect.yMax - 17f, orbitRect.width - 16f, 16f),
                "INDEX GALACTIQUE • navigation logique • distances non représentées",
                PlanetFocusTheme.ExplorerMutedText);
        }

        /// <summary>
        /// Draws L-shaped brackets at the four corners, each made of two 10 px segments inset by 2
        /// px, in a faint accent colour.
        /// </summary>
        private void DrawExplorerGalaxyCornerTicks(Rect rect)
        {
            Color previousColor = GUI.color;
            Color tick = PlanetFocusTheme.ExplorerAccentColor;
            tick.a = 0.34f;
            GUI.color = tick;
            DrawExplorerAxisSegment(new Vector2(rect.x + 2f, rect.y + 2f), new Vector2(rect.x + 12f, rect.y + 2f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.x + 2f, rect.y + 2f), new Vector2(rect.x + 2f, rect.y + 12f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.xMax - 12f, rect.y + 2f), new Vector2(rect.xMax - 2f, rect.y + 2f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.xMax - 2f, rect.y + 2f), new Vector2(rect.xMax - 2f, rect.y + 12f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.x + 2f, rect.yMax - 2f), new Vector2(rect.x + 12f, rect.yMax - 2f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.x + 2f, rect.yMax - 12f), new Vector2(rect.x + 2f, rect.yMax - 2f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.xMax - 12f, rect.yMax - 2f), new Vector2(rect.xMax - 2f, rect.yMax - 2f), 1f);
            DrawExplorerAxisSegment(new Vector2(rect.xMax - 2f, rect.yMax - 12f), new Vector2(rect.xMax - 2f, rect.yMax - 2f), 1f);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws one clickable system card with its halo, pulse, type bar, icon, optional vessel
        /// marker, name and counts, then records its rectangle. Clicking selects that system.
        /// Because the anchor for this frame is already placed, the new layout appears on the next
        /// GUI pass.
        /// </summary>
        private void DrawExplorerGalaxySystemCard(
            Rect nodeRect,
            CelestialBody system,
            int systemIndex,
            bool anchor,
            List<CelestialBody> systems)
        {
            if (system == null) return;

            // Hover is read from the mouse position on every event and is only used to decide
            // whether the halo is painted.
            bool hovered = nodeRect.Contains(Event.current.mousePosition);
            bool activeSystem = IsActiveVesselSystem(system);

            // An invisible full-card button with GUIStyle.none takes the click. It sets the system
            // index, the selected body and the context body together, so the map and the atlas
            // agree on the same system.
            if (GUI.Button(nodeRect, GUIContent.none, GUIStyle.none))
            {
                explorerSystemIndex = systemIndex;
                explorerSelectedBody = system;
                explorerContextBody = system;
                StartExplorerNavigationPulse(system);
                lastAction = "ExplorerGalaxySelect:" + system.bodyName;
                WritePlanetFocusLog("EXPLORER_GALAXY_SELECT | " + system.bodyName + " | MapFocus=False");
            }

            if (Event.current.type == EventType.Repaint && (anchor || hovered || activeSystem))
            {
                Color previousColor = GUI.color;
                Color halo = PlanetFocusTheme.ExplorerAccentColor;
                // Halo strength goes by priority: anchor 0.28, then the active-vessel system 0.18,
                // then hover 0.14.
                halo.a = anchor ? 0.28f : activeSystem ? 0.18f : 0.14f;
                GUI.color = halo;
                GUI.DrawTexture(
                    new Rect(nodeRect.x - 4f, nodeRect.y - 4f, nodeRect.width + 8f, nodeRect.height + 8f),
                    GetExplorerPixelTexture());
                GUI.color = previousColor;
            }

            if (Event.current.type == EventType.Repaint &&
                explorerNavigationPulseBody == system)
            {
                // The pulse runs for ExplorerNavigationPulseDuration seconds of real time.
                // Progress goes from 0 to 1. Sin gives an alpha envelope that is 0 at the start
                // and end and peaks halfway, while the brackets grow from 3 px to 9 px out. At
                // halfway the alpha is 0.34 and the expansion is 6 px.
                float elapsed = Time.realtimeSinceStartup - explorerNavigationPulseStartedAt;
                if (elapsed >= 0f && elapsed <= ExplorerNavigationPulseDuration)
                {
                    float pulse01 = elapsed / ExplorerNavigationPulseDuration;
                    pulse01 = Mathf.Clamp01(pulse01);

                    float activePulse = Mathf.Sin(pulse01 * Mathf.PI);
                    float pulseExpansion = 3f + (6f * pulse01);

                    DrawExplorerPulseBrackets(
                        new Rect(
                            nodeRect.x - pulseExpansion,
                            nodeRect.y - pulseExpansion,
                            nodeRect.width + (pulseExpansion * 2f),
                            nodeRect.height + (pulseExpansion * 2f)),
                        0.34f * activePulse);
                }
            }

            // The styled box is drawn after the halo and pulse so it sits on top of them. The
            // anchor uses the toggled-on style.
            GUI.Box(
                nodeRect,
                GUIContent.none,
                anchor ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton);

            if (anchor && Event.current.type == EventType.Repaint)
            {
                DrawExplorerSelectionBrackets(nodeRect);
            }

            if (Event.current.type == EventType.Repaint)
            {
                Color previousColor = GUI.color;
                Color systemBar = PlanetFocusTheme.ExplorerAccentColor;
                string systemBarType = GetEffectiveBodyType(system);

                // The top bar's opacity encodes the effective body type: black holes are
                // strongest, then stars, then everything else.
                if (systemBarType == "BlackHole")
                {
                    systemBar.a = 0.92f;
                }
                else if (systemBarType == "Star")
                {
                    systemBar.a = 0.72f;
                }
                else
                {
                    systemBar.a = 0.48f;
                }

                GUI.color = systemBar;
                GUI.DrawTexture(
                    new Rect(nodeRect.x + 2f, nodeRect.y + 2f, nodeRect.width - 4f, anchor ? 3f : 2f),
                    GetExplorerPixelTexture());

                GUI.DrawTexture(
                    new Rect(nodeRect.x + 4f, nodeRect.center.y - 2f, 4f, 4f),
                    GetExplorerPixelTexture());

                GUI.color = previousColor;
            }

            Texture2D icon = GetExplorerAtlasIcon(system);
            float iconSize = anchor ? 26f : 22f;
            Rect iconRect = new Rect(
                nodeRect.x + 7f,
                nodeRect.center.y - iconSize * 0.5f,
                iconSize,
                iconSize);
            if (icon != null)
            {
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
            }

            if (activeSystem)
            {
                DrawExplorerVesselMarker(new Rect(nodeRect.xMax - 22f, nodeRect.y + 5f, 15f, 15f));
            }

            float textX = iconRect.xMax + 6f;
            // When the vessel marker is shown, 27 px are reserved on the right so the name does
            // not run under it.
            float rightReserve = activeSystem ? 27f : 8f;
            GUI.Label(
                new Rect(textX, nodeRect.y + 4f, Mathf.Max(18f, nodeRect.xMax - rightReserve - textX), 18f),
                system.bodyName,
                PlanetFocusTheme.ExplorerText);

            int descendants = CountExplorerHierarchyDescendants(system);
            int primaryWorlds = GetExplorerCachedDirectChildren(system, false).Count;
            string typeName = GetExplorerTypeDisplayName(GetEffectiveBodyType(system));
            // Cards narrower than 110 px drop the type name, so they show for example "3M • 12C".
            // The system containing the active vessel gets " • LOCAL" appended.
            GUI.Label(
                new Rect(textX, nodeRect.y + 21f, nodeRect.width - iconSize - 18f, 16f),
                (nodeRect.width < 110f
                    ? primaryWorlds.ToString() + "M • " + descendants.ToString() + "C"
                    : typeName + " • " + primaryWorlds.ToString() + "M • " + descendants.ToString() + "C") +
                (activeSystem ? " • LOCAL" : ""),
                PlanetFocusTheme.ExplorerMutedText);

            explorerAtlasNodeRects.Add(nodeRect);
        }

        /// <summary>
        /// Returns true when candidate is selected itself or one of its ancestors along
        /// referenceBody. The walk stops at null, at a body that is its own parent, or after 64
        /// bodies.
        /// </summary>
        private bool IsExplorerAtlasPathBody(CelestialBody selected, CelestialBody candidate)
        {
            if (selected == null || candidate == null)
            {
                return false;
            }

            CelestialBody cursor = selected;
            int guard = 0;

            while (cursor != null && guard < 64)
            {
                if (cursor == candidate)
                {
                    return true;
                }

                CelestialBody parent = cursor.referenceBody;

                if (parent == null || parent == cursor)
                {
                    break;
                }

                cursor = parent;
                guard++;
            }

            return false;
        }

        /// <summary>
        /// Builds a root-first path such as "Star  ›  Planet  ›  Moon". It collects names from body
        /// upward, stops at fallbackSystem, a self-parented root or 16 names, then reverses the
        /// list. If fallbackSystem is not an ancestor, the path runs to the top of the chain
        /// instead.
        /// </summary>
        private string GetExplorerAtlasBreadcrumb(
            CelestialBody body,
            CelestialBody fallbackSystem)
        {
            if (body == null)
            {
                return fallbackSystem != null ? fallbackSystem.bodyName : "—";
            }

            List<string> parts = new List<string>();

            CelestialBody cursor = body;
            int guard = 0;

            while (cursor != null && guard < 16)
            {
                parts.Add(cursor.bodyName);

                if (cursor == fallbackSystem)
                {
                    break;
                }

                CelestialBody parent = cursor.referenceBody;

                if (parent == null || parent == cursor)
                {
                    break;
                }

                cursor = parent;
                guard++;
            }

            parts.Reverse();

            if (parts.Count == 0)
            {
                return body.bodyName;
            }

            return string.Join("  ›  ", parts.ToArray());
        }

        /// <summary>
        /// Draws one atlas node: selection, pulse, root and path highlights, then a button that
        /// selects the body, followed by the icon, name, type line, vessel marker and child-count
        /// badge. It also records the node's rectangle.
        /// </summary>
        private void DrawExplorerAtlasNode(
            Rect rect,
            CelestialBody body,
            bool systemRoot,
            int depth)
        {
            if (body == null) return;

            // A node counts as selected when it is either the selected body or the context body,
            // so two nodes can show selection brackets at once.
            bool selected = body == explorerSelectedBody ||
                            body == explorerContextBody;

            GUIStyle style = selected
                ? PlanetFocusTheme.ExplorerToggleOn
                : PlanetFocusTheme.ExplorerButton;

            if (Event.current.type == EventType.Repaint && selected)
            {
                Color previousOverlayColor = GUI.color;
                Color selectedOverlayColor = PlanetFocusTheme.ExplorerAccentColor;

                selectedOverlayColor.a = 0.18f;
                GUI.color = selectedOverlayColor;

                GUI.DrawTexture(
                    new Rect(rect.x - 3f, rect.y - 2f, rect.width + 6f, rect.height + 4f),
                    GetExplorerPixelTexture());

                selectedOverlayColor.a = 0.85f;
                GUI.color = selectedOverlayColor;

                GUI.DrawTexture(
                    new Rect(rect.x + 1f, rect.y + 3f, 2f, rect.height - 6f),
                    GetExplorerPixelTexture());

                GUI.color = previousOverlayColor;
            }

            // Same pulse as the system cards, but smaller: the brackets grow from 2 px to 7 px and
            // the alpha peaks at 0.30.
            if (Event.current.type == EventType.Repaint &&
                explorerNavigationPulseBody == body)
            {
                float elapsed = Time.realtimeSinceStartup - explorerNavigationPulseStartedAt;

                if (elapsed >= 0f && elapsed <= ExplorerNavigationPulseDuration)
                {
                    float pulse01 = elapsed / ExplorerNavigationPulseDuration;
                    pulse01 = Mathf.Clamp01(pulse01);

                    float activePulse = Mathf.Sin(pulse01 * Mathf.PI);
                    float pulseExpansion = 2f + (5f * pulse01);

                    DrawExplorerPulseBrackets(
                        new Rect(
                            rect.x - pulseExpansion,
                            rect.y - pulseExpansion,
                            rect.width + (pulseExpansion * 2f),
                            rect.height + (pulseExpansion * 2f)),
                        0.30f * activePulse);
                }
            }

            // System roots get a wider background fill, which is doubled in strength for black
            // holes.
            if (Event.current.type == EventType.Repaint && systemRoot)
            {
                Color previousAccentColor = GUI.color;
                Color systemAccent = PlanetFocusTheme.ExplorerAccentColor;

                string systemBodyType = GetEffectiveBodyType(body);
                systemAccent.a =
                    systemBodyType == "BlackHole"
                        ? 0.24f
                        : 0.12f;

                GUI.color = systemAccent;

                GUI.DrawTexture(
                    new Rect(rect.x - 5f, rect.y - 4f, rect.width + 10f, rect.height + 8f),
                    GetExplorerPixelTexture());

                GUI.color = previousAccentColor;
            }

            // The path highlight follows the selected body, or the context body when nothing is
            // selected.
            CelestialBody focusedBody =
                explorerSelectedBody != null
                    ? explorerSelectedBody
                    : explorerContextBody;

            bool isInSelectedPath =
                IsExplorerAtlasPathBody(focusedBody, body);

            // Ancestors of the focused body get a thin left bar. Nodes that are already selected
            // skip it because they have their own bars and brackets.
            if (Event.current.type == EventType.Repaint &&
                isInSelectedPath &&
                !selected)
            {
                Color previousAccentColor = GUI.color;
                Color pathAccent = PlanetFocusTheme.ExplorerAccentColor;

                pathAccent.a = 0.42f;
                GUI.color = pathAccent;

                GUI.DrawTexture(
                    new Rect(rect.x + 1f, rect.y + 4f, 1f, Mathf.Max(1f, rect.height - 8f)),
                    GetExplorerPixelTexture());

                GUI.color = previousAccentColor;
            }

            // A click selects the body and starts its pulse. It then moves explorerSystemIndex to
            // the body's system star's position in GetSystemStars(). If no star is found or it is
            // not in the list, the index is left unchanged. The context body is not changed here.
            if (GUI.Button(rect, GUIContent.none, style))
            {
                explorerSelectedBody = body;
                StartExplorerNavigationPulse(body);

                CelestialBody selectedSystem = FindSystemStar(body);
                List<CelestialBody> systems = GetSystemStars();

                if (selectedSystem != null)
                {
                    for (int i = 0; i < systems.Count; i++)
                    {
                        if (systems[i] == selectedSystem)
                        {
                            explorerSystemIndex = i;
                            break;
                        }
                    }
                }

                lastAction = "ExplorerAtlasSelect:" + body.bodyName;
                WritePlanetFocusLog(
                    "EXPLORER_ATLAS_SELECT | " +
                    body.bodyName +
                    " | Depth=" + depth +
                    " | MapFocus=False");
            }

            Texture2D icon = GetExplorerBodyTexture(body);
            // The icon is at most 24 px and is always 6 px shorter than the node, so it fits short
            // rows.
            float iconSize = Mathf.Min(24f, rect.height - 6f);
            Rect iconRect = new Rect(
                rect.x + 6f,
                rect.center.y - iconSize * 0.5f,
                iconSize,
                iconSize);
            if (icon != null)
            {
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
            }

            string typeName = GetEffectiveBodyType(body);
            bool activeVessel = IsActiveVesselNavigationBody(body);
            int childCount = GetExplorerCachedDirectChildren(body, false).Count;
            float nodeTextX = iconRect.xMax + 6f;
            float rightReserve = activeVessel ? 24f : 7f;
            float availableContentWidth = Mathf.Max(
                0f,
                rect.xMax - rightReserve - nodeTextX);

            // The "+N" badge appears only on non-root nodes that have children and are at least 92
            // px wide, and only when the measured name plus the 29 px badge fits. For example, 120
            // px of space with a 70 px name needs 74 + 29 = 103 px, so the badge is shown.
            bool showChildBadge = false;
            if (!systemRoot && childCount > 0 && rect.width >= 92f)
            {
                float nameWidthEstimate =
                    PlanetFocusTheme.ExplorerText.CalcSize(new GUIContent(body.bodyName)).x + 4f;
                showChildBadge =
                    availableContentWidth >= nameWidthEstimate + 29f;
            }

            float childBadgeReserve = showChildBadge ? 29f : 0f;
            float labelReserve = rightReserve + childBadgeReserve;

            GUI.Label(
                new Rect(nodeTextX, rect.y + 3f, Mathf.Max(18f, rect.xMax - labelReserve - nodeTextX), 16f),
                body.bodyName,
                PlanetFocusTheme.ExplorerText);

            // The type line appears only on nodes at least 28 px tall. Roots always read "Système"
            // instead of their body type.
            if (rect.height >= 28f)
            {
                GUI.Label(
                    new Rect(iconRect.xMax + 6f, rect.y + 17f, rect.width - iconSize - 16f, 13f),
                    systemRoot
                        ? "Système"
                        : GetExplorerTypeDisplayName(typeName),
                    PlanetFocusTheme.ExplorerMutedText);
            }

            if (activeVessel)
            {
                DrawExplorerVesselMarker(new Rect(rect.xMax - 22f, rect.y + 4f, 16f, 16f));
            }

            if (showChildBadge)
            {
                string childBadgeLabel = "+" + childCount.ToString();
                // The badge moves 24 px further left when the vessel marker occupies the right
                // edge (51 px instead of 27 px from xMax).
                Rect childBadgeRect = new Rect(
                    rect.xMax - (activeVessel ? 51f : 27f),
                    rect.y + 5f,
                    21f,
                    15f);
                if (Event.current.type == EventType.Repaint)
                {
                    Color previousColor = GUI.color;
                    Color toggleBackground = PlanetFocusTheme.ExplorerAccentColor;
                    toggleBackground.a = 0.18f;
                    GUI.color = toggleBackground;
                    GUI.DrawTexture(childBadgeRect, GetExplorerPixelTexture());
                    GUI.color = previousColor;
                }

                GUI.Label(
                    childBadgeRect,
                    childBadgeLabel,
                    PlanetFocusTheme.ExplorerMutedText);
            }

            if (selected && Event.current.type == EventType.Repaint)
            {
                DrawExplorerSelectionBrackets(rect);
            }

            explorerAtlasNodeRects.Add(rect);
        }
    }
}

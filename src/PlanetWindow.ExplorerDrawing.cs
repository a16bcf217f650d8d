/*
 * Draws the pieces of the explorer atlas and orrery views with Unity IMGUI: elbow connectors,
 * corner brackets, lane backgrounds, frames, info chips, a footer with body stats, and the
 * controls that switch systems and reset the view. StartExplorerNavigationPulse stores a body and
 * a start time. DrawExplorerNavigationPulseOnConnector reads them and moves a dot along the same
 * three-leg path that DrawExplorerAtlasConnector draws, because both split the path at 46% of the
 * horizontal span. Animation time leaves out paused intervals by tracking the total pause time.
 * Most helpers save GUI.color and restore it, and many draw textures only during Repaint events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Uses realtimeSinceStartup so the pulse keeps running, and times out, regardless of
        /// Time.timeScale.
        /// </summary>
        private void StartExplorerNavigationPulse(CelestialBody body)
        {
            explorerNavigationPulseBody = body;
            explorerNavigationPulseStartedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Any exception from FlightGlobals is swallowed, so callers only ever have to handle a
        /// null result when there is no active vessel or main body.
        /// </summary>
        private CelestialBody GetActiveVesselNavigationBody()
        {
            try
            {
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel != null && vessel.mainBody != null) return vessel.mainBody;
            }
            catch { }
            return null;
        }

        private bool IsActiveVesselNavigationBody(CelestialBody body)
        {
            return body != null && body == GetActiveVesselNavigationBody();
        }

        /// <summary>
        /// True only when the vessel's current body resolves, through FindSystemStar, to the given
        /// star.
        /// </summary>
        private bool IsActiveVesselSystem(CelestialBody system)
        {
            CelestialBody vesselBody = GetActiveVesselNavigationBody();
            return vesselBody != null && system != null && FindSystemStar(vesselBody) == system;
        }

        /// <summary>
        /// For a vessel at body B in the system of star S, this gives "  •  VAISSEAU S › B". It
        /// returns an empty string when there is no vessel body or no star is found.
        /// </summary>
        private string GetExplorerVesselGalaxySuffix()
        {
            CelestialBody body = GetActiveVesselNavigationBody();
            if (body == null) return "";
            CelestialBody star = FindSystemStar(body);
            return star != null ? "  •  VAISSEAU " + star.bodyName + " › " + body.bodyName : "";
        }

        /// <summary>
        /// The glow rectangle is 2 px larger on every side and drawn at alpha 0.22 during Repaint
        /// only. The icon, or the "V" text fallback when the texture is missing, is drawn on every
        /// event.
        /// </summary>
        private void DrawExplorerVesselMarker(Rect rect)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Color origin = GUI.color;
                Color glow = PlanetFocusTheme.ExplorerAccentColor;
                glow.a = 0.22f;
                GUI.color = glow;
                GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), GetExplorerPixelTexture());
                GUI.color = origin;
            }
            Texture2D vessel = PlanetFocusTheme.VesselTexture;
            if (vessel != null) GUI.DrawTexture(rect, vessel, ScaleMode.ScaleToFit, true);
            else GUI.Label(rect, "V", PlanetFocusTheme.ExplorerText);
        }

        /// <summary>
        /// Draws the pulse in two stages. Depth-1 connectors lead to the pulse body, or to its
        /// parent when the body orbits something other than the system star. Depth-2 connectors
        /// lead to the pulse body itself. Nothing is drawn unless the connector belongs to the
        /// pulse body's path and the elapsed time is between 0 and ExplorerNavigationPulseDuration.
        /// </summary>
        private void DrawExplorerNavigationPulseOnConnector(Vector2 start, Vector2 end, CelestialBody currentPathBody, CelestialBody segmentEndBody, int depth)
        {
            if (Event.current.type != EventType.Repaint || explorerNavigationPulseBody == null || currentPathBody == null || explorerNavigationPulseBody != currentPathBody || segmentEndBody == null) return;
            float elapsed = Time.realtimeSinceStartup - explorerNavigationPulseStartedAt;
            if (elapsed < 0f || elapsed > ExplorerNavigationPulseDuration) return;
            bool isPulseSegment = false;
            float normalized = 0f;
            if (depth == 1)
            {
                CelestialBody parent = explorerNavigationPulseBody;
                // For a moon this steps up to its planet, so the depth-1 dot travels toward the
                // planet. For a body orbiting the star directly, parent stays the body itself.
                if (parent.referenceBody != null && parent.referenceBody != FindSystemStar(parent)) parent = parent.referenceBody;
                isPulseSegment = parent == segmentEndBody;
                // When the depth-1 connector ends at the pulse body, the dot uses the full
                // duration. Otherwise it crosses in 56% of the duration and is hidden after 60%.
                // Example with duration 1 s and elapsed 0.28 s: 0.28 / 0.56 = 0.5, so the dot sits
                // halfway.
                float segmentDuration = explorerNavigationPulseBody == segmentEndBody ? 1f : 0.56f;
                normalized = Mathf.Clamp01(elapsed / (ExplorerNavigationPulseDuration * segmentDuration));
                if (explorerNavigationPulseBody != segmentEndBody && elapsed > ExplorerNavigationPulseDuration * 0.6f) isPulseSegment = false;
            }
            else if (depth == 2)
            {
                isPulseSegment = explorerNavigationPulseBody == segmentEndBody;
                // The depth-2 dot crosses between 42% and 100% of the duration. For example, at
                // 0.71 of the duration, (0.71 − 0.42) / 0.58 = 0.5. It is hidden before 38%, so
                // from 38% to 42% it waits at the start, where normalized is clamped to 0.
                normalized = Mathf.Clamp01((elapsed - ExplorerNavigationPulseDuration * 0.42f) / (ExplorerNavigationPulseDuration * 0.58f));
                if (elapsed < ExplorerNavigationPulseDuration * 0.38f) isPulseSegment = false;
            }
            if (!isPulseSegment) return;
            Vector2 point = GetExplorerOrthogonalConnectorPoint(start, end, normalized);
            Color origin = GUI.color;
            Color pulse = PlanetFocusTheme.ExplorerAccentColor;
            // Alpha eases from 0.92 at the start to 0.46 at the end. The 14 px halo drawn next
            // uses a fifth of the dot's alpha.
            float fade = 1f - Mathf.Clamp01(elapsed / ExplorerNavigationPulseDuration);
            pulse.a = 0.92f * Mathf.Lerp(0.5f, 1f, fade);
            GUI.color = pulse;
            GUI.DrawTexture(new Rect(point.x - 3f, point.y - 3f, 6f, 6f), GetExplorerPixelTexture());
            pulse.a *= 0.2f;
            GUI.color = pulse;
            GUI.DrawTexture(new Rect(point.x - 7f, point.y - 7f, 14f, 14f), GetExplorerPixelTexture());
            GUI.color = origin;
        }

        /// <summary>
        /// Converts a 0..1 fraction into a point by arc length along start → (midX, start.y) →
        /// (midX, end.y) → end. The 0.46 split must match DrawExplorerAtlasConnector, or the dot
        /// leaves the drawn line. Example: start (0,0) and end (100,50) give midX 46 and legs 46,
        /// 50 and 54, total 150. At 0.5 the target is 75, which leaves 29 into the vertical leg, so
        /// the point is (46, 29).
        /// </summary>
        private Vector2 GetExplorerOrthogonalConnectorPoint(Vector2 start, Vector2 end, float normalized)
        {
            float middleX = Mathf.Lerp(start.x, end.x, 0.46f);
            Vector2 a = start, b = new Vector2(middleX, start.y), c = new Vector2(middleX, end.y), d = end;
            float legA = Vector2.Distance(a, b), legB = Vector2.Distance(b, c), legC = Vector2.Distance(c, d);
            // The 0.001 floor keeps a zero-length path from dividing by zero, and any leg shorter
            // than that jumps straight to its end point.
            float total = Mathf.Max(0.001f, legA + legB + legC);
            float target = Mathf.Clamp01(normalized) * total;
            if (target <= legA) return Vector2.Lerp(a, b, legA <= 0.001f ? 1f : target / legA);
            target -= legA;
            if (target <= legB) return Vector2.Lerp(b, c, legB <= 0.001f ? 1f : target / legB);
            target -= legB;
            return Vector2.Lerp(c, d, legC <= 0.001f ? 1f : Mathf.Clamp01(target / legC));
        }

        /// <summary>
        /// Draws eight 7 px ticks, inset 2 px, that form four L-shaped corners in the accent color
        /// at the caller's alpha. Nothing is drawn at alpha 0 or below.
        /// </summary>
        private void DrawExplorerPulseBrackets(Rect rect, float alpha)
        {
            if (Event.current.type != EventType.Repaint || alpha <= 0f) return;
            Color origin = GUI.color;
            Color accent = PlanetFocusTheme.ExplorerAccentColor;
            accent.a = Mathf.Clamp01(alpha);
            GUI.color = accent;
            float left = rect.x + 2f, right = rect.xMax - 2f, top = rect.y + 2f, bottom = rect.yMax - 2f;
            DrawExplorerAxisSegment(new Vector2(left, top), new Vector2(left + 7f, top), 1f);
            DrawExplorerAxisSegment(new Vector2(left, top), new Vector2(left, top + 7f), 1f);
            DrawExplorerAxisSegment(new Vector2(right - 7f, top), new Vector2(right, top), 1f);
            DrawExplorerAxisSegment(new Vector2(right, top), new Vector2(right, top + 7f), 1f);
            DrawExplorerAxisSegment(new Vector2(left, bottom), new Vector2(left + 7f, bottom), 1f);
            DrawExplorerAxisSegment(new Vector2(left, bottom - 7f), new Vector2(left, bottom), 1f);
            DrawExplorerAxisSegment(new Vector2(right - 7f, bottom), new Vector2(right, bottom), 1f);
            DrawExplorerAxisSegment(new Vector2(right, bottom - 7f), new Vector2(right, bottom), 1f);
            GUI.color = origin;
        }

        /// <summary>
        /// Draws the same corner shape as DrawExplorerPulseBrackets, but at a fixed alpha of 0.82.
        /// </summary>
        private void DrawExplorerSelectionBrackets(Rect rect)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color origin = GUI.color;
            Color accent = PlanetFocusTheme.ExplorerAccentColor;
            accent.a = 0.82f;
            GUI.color = accent;
            float left = rect.x + 2f, right = rect.xMax - 2f, top = rect.y + 2f, bottom = rect.yMax - 2f;
            DrawExplorerAxisSegment(new Vector2(left, top), new Vector2(left + 7f, top), 1f);
            DrawExplorerAxisSegment(new Vector2(left, top), new Vector2(left, top + 7f), 1f);
            DrawExplorerAxisSegment(new Vector2(right - 7f, top), new Vector2(right, top), 1f);
            DrawExplorerAxisSegment(new Vector2(right, top), new Vector2(right, top + 7f), 1f);
            DrawExplorerAxisSegment(new Vector2(left, bottom), new Vector2(left + 7f, bottom), 1f);
            DrawExplorerAxisSegment(new Vector2(left, bottom - 7f), new Vector2(left, bottom), 1f);
            DrawExplorerAxisSegment(new Vector2(right - 7f, bottom), new Vector2(right, bottom), 1f);
            DrawExplorerAxisSegment(new Vector2(right, bottom - 7f), new Vector2(right, bottom), 1f);
            GUI.color = origin;
        }

        /// <summary>
        /// Draws an elbow through the same 46% midpoint used by
        /// GetExplorerOrthogonalConnectorPoint. A highlighted connector is accent-colored at 2 px
        /// and gets an extra 5 px pass at alpha 0.2 over the main lines. A plain one is 1 px at
        /// alpha 0.42.
        /// </summary>
        private void DrawExplorerAtlasConnector(Vector2 start, Vector2 end, bool highlighted)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color origin = GUI.color;
            Color color = highlighted ? PlanetFocusTheme.ExplorerAccentColor : PlanetFocusTheme.ExplorerOrbitFrontColor;
            color.a = highlighted ? 0.9f : 0.42f;
            GUI.color = color;
            float middleX = Mathf.Lerp(start.x, end.x, 0.46f);
            float lineWidth = highlighted ? 2f : 1f;
            DrawExplorerAxisSegment(start, new Vector2(middleX, start.y), lineWidth);
            DrawExplorerAxisSegment(new Vector2(middleX, start.y), new Vector2(middleX, end.y), lineWidth);
            DrawExplorerAxisSegment(new Vector2(middleX, end.y), end, lineWidth);
            if (highlighted)
            {
                Color glow = color;
                glow.a = 0.2f;
                GUI.color = glow;
                DrawExplorerAxisSegment(start, new Vector2(middleX, start.y), lineWidth + 3f);
                DrawExplorerAxisSegment(new Vector2(middleX, start.y), new Vector2(middleX, end.y), lineWidth + 3f);
                DrawExplorerAxisSegment(new Vector2(middleX, end.y), end, lineWidth + 3f);
            }
            GUI.color = origin;
        }

        /// <summary>
        /// Draws only horizontal or vertical strips centered on start's cross coordinate. The
        /// dominant axis decides the direction and the other coordinate of end is ignored, so
        /// diagonal input becomes a straight bar. Segments of 0.01 or shorter are skipped, and
        /// width is at least 1 px.
        /// </summary>
        private void DrawExplorerAxisSegment(Vector2 start, Vector2 end, float width)
        {
            float drawWidth = Mathf.Max(1f, width);
            if (Mathf.Abs(end.x - start.x) >= Mathf.Abs(end.y - start.y))
            {
                float left = Mathf.Min(start.x, end.x);
                float length = Mathf.Abs(end.x - start.x);
                if (length <= 0.01f) return;
                GUI.DrawTexture(new Rect(left, start.y - drawWidth * 0.5f, length, drawWidth), GetExplorerPixelTexture());
            }
            else
            {
                float top = Mathf.Min(start.y, end.y);
                float length = Mathf.Abs(end.y - start.y);
                if (length <= 0.01f) return;
                GUI.DrawTexture(new Rect(start.x - drawWidth * 0.5f, top, drawWidth, length), GetExplorerPixelTexture());
            }
        }

        /// <summary>
        /// Fills the lane with the rear orbit color and adds a 1 px left edge at 2.8 times that
        /// alpha, clamped. For example, alpha 0.1 gives an edge of 0.28. There is no Repaint check
        /// here.
        /// </summary>
        private void DrawExplorerAtlasLaneBackground(Rect rect, float alpha)
        {
            Color origin = GUI.color;
            Color fill = PlanetFocusTheme.ExplorerOrbitRearColor;
            fill.a = Mathf.Clamp01(alpha);
            GUI.color = fill;
            GUI.DrawTexture(rect, GetExplorerPixelTexture());
            Color leftAccent = PlanetFocusTheme.ExplorerOrbitFrontColor;
            leftAccent.a = Mathf.Clamp01(alpha * 2.8f);
            GUI.color = leftAccent;
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), GetExplorerPixelTexture());
            GUI.color = origin;
        }

        /// <summary>
        /// Approximates an ellipse with 48 segments of 7.5° each, starting at angle 0 on the +x
        /// radius and closing back on it at 360°.
        /// </summary>
        private void DrawExplorerGalaxyGuide(Vector2 center, float radiusX, float radiusY)
        {
            Color origin = GUI.color;
            Color guide = PlanetFocusTheme.ExplorerOrbitRearColor;
            guide.a = 0.18f;
            GUI.color = guide;
            Vector2 previous = new Vector2(center.x + radiusX, center.y);
            for (int step = 1; step <= 48; step++)
            {
                float radians = (step * 360f / 48f) * Mathf.Deg2Rad;
                Vector2 point = new Vector2(center.x + Mathf.Cos(radians) * radiusX, center.y + Mathf.Sin(radians) * radiusY);
                DrawExplorerLine(previous, point, 1f);
                previous = point;
            }
            GUI.color = origin;
        }

        /// <summary>
        /// Maps internal type keys to French labels. Null or empty input gives "Corps", and unknown
        /// keys are returned unchanged.
        /// </summary>
        private string GetExplorerTypeDisplayName(string effectiveType)
        {
            if (String.IsNullOrEmpty(effectiveType)) return "Corps";
            switch (effectiveType)
            {
                case "Star": return "Étoile";
                case "BlackHole": return "Trou noir";
                case "GasGiant": return "Géante gazeuse";
                case "OceanWorld": return "Monde océanique";
                case "Moon": return "Lune";
                case "OceanMoon": return "Lune océanique";
                case "RockyPlanet": return "Planète rocheuse";
                default: return effectiveType;
            }
        }

        /// <summary>
        /// Describes the selected body, falling back to the context body. With neither, it shows
        /// two hint lines. Otherwise it shows a breadcrumb line with the type name and then four
        /// stat chips.
        /// </summary>
        private void DrawExplorerAtlasFooter(Rect rect)
        {
            CelestialBody body = explorerSelectedBody != null ? explorerSelectedBody : explorerContextBody;
            if (body == null)
            {
                GUI.Label(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, 18f), "Sélectionnez un nœud pour lire sa fiche.", PlanetFocusTheme.ExplorerMutedText);
                GUI.Label(new Rect(rect.x + 10f, rect.y + 30f, rect.width - 20f, 18f), "EXPLORATEUR LOCAL • le focus KSP reste dans PlanetFocus", PlanetFocusTheme.ExplorerMutedText);
                return;
            }
            string typeName = GetExplorerTypeDisplayName(GetEffectiveBodyType(body));
            CelestialBody star = FindSystemStar(body);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 2f, rect.width - 20f, 17f), GetExplorerAtlasBreadcrumb(body, star) + "  •  " + typeName, PlanetFocusTheme.ExplorerText);
            float chipY = rect.y + 22f;
            float chipSpacing = 4f;
            // Four chips share the width left after 20 px of margins and three 4 px gaps, with a
            // floor of 72 px each. For example, width 340 gives (340 − 20 − 12) / 4 = 77. In
            // narrow rects the floor can push chips past the right edge.
            float chipWidth = Mathf.Max(72f, (rect.width - 20f - chipSpacing * 3f) / 4f);
            float x = rect.x + 10f;
            // Radius is in meters, so 600000 is shown as "R 600 km".
            DrawExplorerInfoChip(new Rect(x, chipY, chipWidth, 17f), "R " + (body.Radius / 1000.0).ToString("0.#") + " km");
            x += chipWidth + chipSpacing;
            DrawExplorerInfoChip(new Rect(x, chipY, chipWidth, 17f), "G " + body.GeeASL.ToString("0.###") + " g");
            x += chipWidth + chipSpacing;
            DrawExplorerInfoChip(new Rect(x, chipY, chipWidth, 17f), body.atmosphere ? "ATM OUI" : "ATM NON");
            x += chipWidth + chipSpacing;
            DrawExplorerInfoChip(new Rect(x, chipY, chipWidth, 17f), "SOI " + FormatExplorerDistanceKm(body.sphereOfInfluence));
        }

        private void DrawExplorerInfoChip(Rect rect, string text)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Color origin = GUI.color;
                Color chip = PlanetFocusTheme.ExplorerAccentColor;
                chip.a = 0.1f;
                GUI.color = chip;
                GUI.DrawTexture(rect, GetExplorerPixelTexture());
                chip.a = 0.42f;
                GUI.color = chip;
                GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), GetExplorerPixelTexture());
                GUI.color = origin;
            }
            GUI.Label(rect, text, PlanetFocusTheme.ExplorerMutedText);
        }

        /// <summary>
        /// Returns "—" for NaN, infinite, zero or negative input. Values from 1000 km use a "k km"
        /// suffix and values from a million km use "M km". For example, 84,159,286 m is 84159.3 km,
        /// which shows as "84.2k km".
        /// </summary>
        private string FormatExplorerDistanceKm(double meters)
        {
            if (Double.IsNaN(meters) || Double.IsInfinity(meters) || meters <= 0.0) return "—";
            double kilometers = meters / 1000.0;
            if (kilometers >= 1000000.0) return (kilometers / 1000000.0).ToString("0.##") + "M km";
            if (kilometers >= 1000.0) return (kilometers / 1000.0).ToString("0.#") + "k km";
            return kilometers.ToString("0.#") + " km";
        }

        /// <summary>
        /// Draws a 1 px border just inside the rect using the built-in white texture tinted with
        /// the theme border color.
        /// </summary>
        private static void DrawExplorerFrame(Rect rect)
        {
            Color origin = GUI.color;
            GUI.color = PlanetFocusTheme.ExplorerBorderColor;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.color = origin;
        }

        /// <summary>
        /// Draws the same 1 px border as DrawExplorerFrame, with the border color's alpha capped at
        /// 0.55.
        /// </summary>
        private static void DrawExplorerInnerBorder(Rect rect)
        {
            Color origin = GUI.color;
            Color color = PlanetFocusTheme.ExplorerBorderColor;
            color.a = Mathf.Min(color.a, 0.55f);
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.color = origin;
        }

        /// <summary>
        /// The previous and next buttons step explorerSystemIndex with wraparound, clear the
        /// context and selection, reset the view without logging, and log the new system. The
        /// systems list must hold at least one entry, because the new index is read from it. The
        /// toggles are placed right to left, and the title takes the space between, with a minimum
        /// of 80 px.
        /// </summary>
        private void DrawExplorerOrreryControls(Rect rect, List<CelestialBody> systems, CelestialBody current)
        {
            Rect prevRect = new Rect(rect.x, rect.y + 2f, 32f, 24f);
            if (GUI.Button(prevRect, "◀", PlanetFocusTheme.ExplorerButton))
            {
                explorerSystemIndex--; if (explorerSystemIndex < 0) explorerSystemIndex = systems.Count - 1;
                explorerContextBody = null;
                explorerSelectedBody = null;
                ResetExplorerView(false);
                WritePlanetFocusLog("EXPLORER_SYSTEM | " + systems[explorerSystemIndex].bodyName);
            }
            Rect nextRect = new Rect(prevRect.xMax + 5f, prevRect.y, 32f, prevRect.height);
            if (GUI.Button(nextRect, "▶", PlanetFocusTheme.ExplorerButton))
            {
                explorerSystemIndex++; if (explorerSystemIndex >= systems.Count) explorerSystemIndex = 0;
                explorerContextBody = null;
                explorerSelectedBody = null;
                ResetExplorerView(false);
                WritePlanetFocusLog("EXPLORER_SYSTEM | " + systems[explorerSystemIndex].bodyName);
            }
            float right = rect.xMax;
            Rect labelsRect = new Rect(right - 68f, rect.y + 2f, 68f, 24f);
            if (GUI.Button(labelsRect, explorerShowLabels ? "NOMS ✓" : "NOMS", explorerShowLabels ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton)) explorerShowLabels = !explorerShowLabels;
            right = labelsRect.x - 5f;
            Rect moonsRect = new Rect(right - 68f, rect.y + 2f, 68f, 24f);
            if (GUI.Button(moonsRect, explorerShowMoons ? "LUNES ✓" : "LUNES", explorerShowMoons ? PlanetFocusTheme.ExplorerToggleOn : PlanetFocusTheme.ExplorerButton)) explorerShowMoons = !explorerShowMoons;
            Rect titleRect = new Rect(nextRect.xMax + 8f, rect.y + 2f, Mathf.Max(80f, moonsRect.x - nextRect.xMax - 16f), 24f);
            // Copies the theme styles so that changing alignment does not alter the shared style
            // objects.
            GUIStyle titleStyle = new GUIStyle(PlanetFocusTheme.ExplorerTitle);
            titleStyle.alignment = TextAnchor.MiddleCenter;
            GUI.Label(titleRect, current != null ? current.bodyName.ToUpperInvariant() : "—", titleStyle);
            GUIStyle mutedStyle = new GUIStyle(PlanetFocusTheme.ExplorerMutedText);
            mutedStyle.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(rect.x + 4f, rect.y + 34f, rect.width - 116f, 20f),
                "ZOOM " + explorerViewZoom.ToString("0.00") + "x   •   INCL. " + explorerViewTilt.ToString("0") + "°   •   ROT. " + explorerViewRotation.ToString("0") + "°",
                mutedStyle);
            if (GUI.Button(new Rect(rect.xMax - 104f, rect.y + 31f, 104f, 24f), "RESET VUE", PlanetFocusTheme.ExplorerButton)) ResetExplorerView(true);
        }

        /// <summary>
        /// Restores zoom 1, zero pan, 42° tilt and −12° rotation. These are the values shown in the
        /// controls' status line.
        /// </summary>
        private void ResetExplorerView(bool writeLog)
        {
            explorerViewZoom = 1f;
            explorerViewPan = Vector2.zero;
            explorerViewTilt = 42f;
            explorerViewRotation = -12f;
            if (writeLog) WritePlanetFocusLog("EXPLORER_VIEW_RESET");
        }

        /// <summary>
        /// Pausing stores the pause start time. Resuming adds the paused span to the running total,
        /// so animation time continues from where it froze.
        /// </summary>
        private void ToggleExplorerAnimationPause()
        {
            float now = Time.realtimeSinceStartup;
            if (!explorerAnimationPaused)
            {
                explorerAnimationPaused = true;
                explorerPauseStartedAt = now;
            }
            else
            {
                explorerAccumulatedPauseTime += Mathf.Max(0f, now - explorerPauseStartedAt);
                explorerAnimationPaused = false;
            }
            WritePlanetFocusLog("EXPLORER_ANIMATION | Paused=" + explorerAnimationPaused.ToString());
        }

        /// <summary>
        /// While paused, this returns the time frozen at the pause start. Example: paused at 10 s
        /// with 3 s already accumulated, it returns 7 s. After resuming at 15 s, the total becomes
        /// 8 s, so it still returns 7 s at 15 s.
        /// </summary>
        private float GetExplorerAnimationTime()
        {
            float now = explorerAnimationPaused ? explorerPauseStartedAt : Time.realtimeSinceStartup;
            return Mathf.Max(0f, now - explorerAccumulatedPauseTime);
        }

        /// <summary>
        /// When the viewed body changes, the pulse restarts at 0 and rises at 2.6 per second,
        /// taking about 0.38 s. It then switches its target to 0 and decays back. Because it steps
        /// by unscaledDeltaTime, it advances once per call.
        /// </summary>
        private void UpdateExplorerVisualTransition()
        {
            CelestialBody visualBody = explorerContextBody != null ? explorerContextBody : explorerSelectedBody;
            if (visualBody != explorerLastVisualBody)
            {
                explorerLastVisualBody = visualBody;
                explorerVisualPulse = 0f;
                explorerVisualPulseTarget = 1f;
            }
            explorerVisualPulse = Mathf.MoveTowards(explorerVisualPulse, explorerVisualPulseTarget, Time.unscaledDeltaTime * 2.6f);
            if (explorerVisualPulse >= 0.999f) explorerVisualPulseTarget = 0f;
        }

        /// <summary>
        /// Tint checks in order: star, black hole, ocean, atmosphere, and otherwise grey, a little
        /// brighter for the root body.
        /// </summary>
        private Color GetExplorerBodyTint(CelestialBody body, bool isRoot)
        {
            if (body == null) return Color.white;
            string type = GetEffectiveBodyType(body);
            if (type == "Star") return new Color(1f, 0.82f, 0.24f, 1f);
            if (type == "BlackHole") return new Color(0.55f, 0.62f, 0.9f, 1f);
            if (body.ocean) return new Color(0.48f, 0.78f, 1f, 1f);
            if (body.atmosphere) return new Color(0.9f, 0.72f, 0.46f, 1f);
            return isRoot ? new Color(0.88f, 0.91f, 0.96f, 1f) : new Color(0.76f, 0.79f, 0.84f, 1f);
        }

        /// <summary>
        /// Maps zoom 0.55..6 onto an orbit scale of 0.72..1.62. The 0.58 exponent makes early zoom
        /// steps grow the scale faster. Example: zoom 1 gives 0.45 / 5.45 ≈ 0.083, which becomes ≈
        /// 0.236 after the exponent, so the scale is ≈ 0.93.
        /// </summary>
        private float GetExplorerOrbitVisualZoom()
        {
            float zoomProgress = Mathf.InverseLerp(0.55f, 6f, explorerViewZoom);
            zoomProgress = Mathf.Pow(Mathf.Clamp01(zoomProgress), 0.58f);
            return Mathf.Lerp(0.72f, 1.62f, zoomProgress);
        }

        /// <summary>
        /// Returns the negated projected position of the context body, so adding it moves that body
        /// to the view center. It returns zero when there is no context body, when the context body
        /// is the root, or when it is not among the primary children.
        /// </summary>
        private Vector2 GetExplorerContextCenterOffset(CelestialBody root, List<CelestialBody> primaryChildren, float baseMinOrbitRadius, float baseMaxOrbitRadius, float animationTime)
        {
            if (root == null || explorerContextBody == null || explorerContextBody == root || primaryChildren == null || primaryChildren.Count == 0) return Vector2.zero;
            int index = primaryChildren.IndexOf(explorerContextBody);
            if (index < 0) return Vector2.zero;
            // The square root spreads inner orbits wider, and a single child sits at 0.55. For
            // example, index 2 of 5 children gives sqrt(0.5) ≈ 0.71 of the way from the minimum to
            // the maximum radius.
            float t = Mathf.Sqrt(Mathf.Clamp01(primaryChildren.Count == 1 ? 0.55f : (float)index / (primaryChildren.Count - 1)));
            float radius = Mathf.Lerp(baseMinOrbitRadius, baseMaxOrbitRadius, t) * GetExplorerOrbitVisualZoom();
            float angle = GetExplorerDisplayAngle(explorerContextBody, animationTime, index, false);
            Vector3 p = ProjectExplorerOrbitPoint(Vector2.zero, radius, angle);
            return new Vector2(-p.x, -p.y);
        }
    }
}

/*
 * Draws an interactive tilted-orbit view of a root body and its direct children inside an IMGUI
 * rect, and renders offscreen preview textures of bodies. DrawExplorerOrrery first handles mouse
 * input, which updates the shared zoom, pan, rotation and tilt fields. Those fields then drive
 * ProjectExplorerOrbitPoint, through which every ring, child and sub-moon position passes. Bodies
 * are ordered by semi-major axis and placed on rings whose radii grow with that order, at angles
 * built from a name hash plus animation time, so positions stay stable from frame to frame.
 * Previews are rendered with a hidden camera and light rig, cached by body name, and freed by
 * ReleaseExplorerPreviewResources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Runs on every IMGUI event. Input is handled first so a scroll or drag in this event
        /// already affects the layout computed below. Rings and sprites are only painted on
        /// Repaint, while the root label and the child count are emitted on every event.
        /// </summary>
        private void DrawExplorerOrrery(Rect canvasRect, CelestialBody root)
        {
            if (root == null) return;

            UpdateExplorerVisualTransition();
            // The list is rebuilt on each call, so it only holds rects added during this pass,
            // such as the root label rect appended near the end.
            explorerLabelRects.Clear();
            HandleExplorerViewInput(canvasRect);

            // Insets the canvas by 12 px on every side, so a 600x400 canvas yields a 576x376
            // drawing area.
            Rect area = new Rect(canvasRect.x + 12f, canvasRect.y + 12f, canvasRect.width - 24f, canvasRect.height - 24f);

            // Pan is added to the area centre, so every ring, sprite and label shifts with it,
            // including the context offset added below.
            Vector2 center = area.center + explorerViewPan;
            List<CelestialBody> moons = GetDirectChildren(root, false);
            moons.Sort(CompareExplorerBodiesByOrbit);

            // With a 576x376 area: viewMinDimension = 376, hero viewport = 376, maxRadius =
            // max(74, 188 - 34) = 154. Rings therefore run from 62 to 154 px before orbit zoom.
            float viewMinDimension = Mathf.Min(area.width, area.height);
            explorerHeroViewportMinDimension = Mathf.Max(180f, viewMinDimension);
            float maxRadius = Mathf.Max(74f, viewMinDimension * 0.5f - 34f);
            float minRadius = 62f;
            float animationTime = GetExplorerAnimationTime();
            // The context offset is computed from the same ring radii and animation time that are
            // used for drawing, so it matches the positions painted below.
            center += GetExplorerContextCenterOffset(root, moons, minRadius, maxRadius, animationTime);

            if (Event.current.type == EventType.Repaint)
            {
                for (int i = 0; i < moons.Count; i++)
                {
                    // The square root spreads the inner rings farther apart than the outer ones.
                    // With 5 children and radii 62..154, index 1 gives sqrt(0.25) = 0.5, so radius
                    // 108. A single child uses sqrt(0.55) ≈ 0.742. This formula is repeated in the
                    // child loop and both copies must match, or children leave their rings.
                    float normalized = Mathf.Sqrt(Mathf.Clamp01(moons.Count == 1 ? 0.55f : (float)i / (moons.Count - 1)));
                    float radius = Mathf.Lerp(minRadius, maxRadius, normalized) * GetExplorerOrbitVisualZoom();
                    DrawExplorerOrbitRing3D(center, radius, 54);
                }

                // The root grows only slightly with zoom: at zoom 1 the factor is 0.96 (42.24 px),
                // and at zoom 6 it is 1.135 (about 49.9 px), within the 0.9..1.14 clamp.
                float rootSize = GetExplorerBodyDisplaySize(root, true) * Mathf.Clamp(0.96f + (explorerViewZoom - 1f) * 0.035f, 0.9f, 1.14f);
                // The focus scale is applied here only to size the selection marker.
                // DrawExplorerBodySprite applies it again itself, which is why it receives the
                // unscaled rootSize.
                float rootRenderedSize = rootSize * GetExplorerFocusedBodyScale(root, true);
                if (root == explorerSelectedBody || root == explorerContextBody)
                {
                    DrawExplorerSelectionMarker(center, rootRenderedSize + 10f + explorerVisualPulse * 8f);
                }
                DrawExplorerBodySprite(root, center, rootSize, true);

                for (int i = 0; i < moons.Count; i++)
                {
                    CelestialBody moon = moons[i];
                    if (moon == null) continue;

                    // Must stay identical to the ring loop above so each child sits on its own
                    // ring.
                    float normalized = Mathf.Sqrt(Mathf.Clamp01(moons.Count == 1 ? 0.55f : (float)i / (moons.Count - 1)));
                    float radius = Mathf.Lerp(minRadius, maxRadius, normalized) * GetExplorerOrbitVisualZoom();
                    float angle = GetExplorerDisplayAngle(moon, animationTime, i, false);
                    // The z component is a depth in -1..1, where positive values are the half of
                    // the orbit nearer the viewer.
                    Vector3 depthPoint = ProjectExplorerOrbitPoint(center, radius, angle);
                    Vector2 moonCenter = new Vector2(depthPoint.x, depthPoint.y);
                    // L’avant-plan devient plus grand ; l’arrière-plan recule sans changer l’orbite.
                    float moonDepthFactor = Mathf.Lerp(0.82f, 1.18f, Mathf.Clamp01((depthPoint.z + 1f) * 0.5f));
                    // At zoom 1 the zoom factor is 0.965. A child at the front (z = 1) is drawn
                    // 1.18 times larger and one at the back (z = -1) 0.82 times larger.
                    float moonSize = GetExplorerBodyDisplaySize(moon, false) * moonDepthFactor * Mathf.Clamp(0.94f + explorerViewZoom * 0.025f, 0.9f, 1.1f);
                    float moonRenderedSize = moonSize * GetExplorerFocusedBodyScale(moon, false);

                    if (moon == explorerSelectedBody || moon == explorerContextBody)
                    {
                        DrawExplorerSelectionMarker(moonCenter, moonRenderedSize + 10f + explorerVisualPulse * 6f);
                    }

                    DrawExplorerBodySprite(moon, moonCenter, moonSize, false);
                    // The label is placed from the rendered size, so it clears a body enlarged by
                    // focus scaling.
                    if (explorerShowLabels) DrawExplorerBodyLabel(moon, moonCenter, moonRenderedSize);

                    if (explorerShowMoons)
                    {
                        // Sub-moons inherit this child's depth factor, so they shrink or grow
                        // along with their parent.
                        DrawExplorerMoons3D(moon, moonCenter, animationTime, moonDepthFactor);
                    }
                }
            }

            if (explorerShowLabels)
            {
                // This label is outside the Repaint block, so it is emitted on every event type,
                // unlike the child labels drawn in the loop.
                Rect rootLabelRect = FindExplorerLabelRect(root.bodyName, center, 36f, true);
                GUI.Label(rootLabelRect, root.bodyName, PlanetFocusTheme.ExplorerText);
                explorerLabelRects.Add(rootLabelRect);
            }
            // The count is the size of the direct-children list, singular wording for exactly one.
            GUI.Label(new Rect(area.x + 6f, area.y + 4f, 220f, 18f), moons.Count + (moons.Count == 1 ? " orbiteur principal" : " orbiteurs principaux"), PlanetFocusTheme.ExplorerText);
        }

        /// <summary>
        /// Only events whose mouse position lies inside the canvas are handled, so a drag that
        /// leaves the canvas stops affecting the view. Each handled event is consumed so no other
        /// control reacts to it.
        /// </summary>
        private void HandleExplorerViewInput(Rect canvasRect)
        {
            Event current = Event.current;
            if (current == null || !canvasRect.Contains(current.mousePosition)) return;

            // Left and right presses are consumed so the following drag and release events are not
            // taken by other controls.
            if (current.type == EventType.MouseDown && (current.button == 0 || current.button == 1))
            {
                current.Use();
                return;
            }

            if (current.type == EventType.ScrollWheel)
            {
                float oldZoom = explorerViewZoom;
                // Exponential steps make zoom-in and zoom-out reciprocal: delta.y = 3 gives a
                // factor of about 0.799, and -3 gives about 1.252.
                float factor = Mathf.Exp(-current.delta.y * 0.075f);
                explorerViewZoom = Mathf.Clamp(explorerViewZoom * factor, 0.55f, 6f);
                // The offset is the cursor position relative to the panned centre. Shifting the
                // pan by 35% of the growth keeps the area under the cursor partly in place: zoom 1
                // to 1.252 with the cursor 100 px right moves the pan about 8.8 px left. The
                // oldZoom guard avoids dividing by zero.
                Vector2 cursorOffset = current.mousePosition - canvasRect.center - explorerViewPan;
                if (oldZoom > 0.001f) explorerViewPan -= cursorOffset * (explorerViewZoom / oldZoom - 1f) * 0.35f;
                WritePlanetFocusLog("EXPLORER_VIEW_ZOOM | Zoom=" + explorerViewZoom.ToString("0.00"));
                current.Use();
                return;
            }

            if (current.type == EventType.MouseDrag)
            {
                if (current.button == 0)
                {
                    explorerViewPan += current.delta;
                    current.Use();
                    return;
                }

                if (current.button == 1)
                {
                    // Keeps rotation in -180..180: 170 degrees plus a 20 px drag (11 degrees)
                    // gives 181, and Repeat(361, 360) - 180 = -179.
                    explorerViewRotation = Mathf.Repeat(explorerViewRotation + current.delta.x * 0.55f + 180f, 360f) - 180f;
                    // Tilt stays between 12 and 78 degrees, so the orbit ellipse is never
                    // flattened to a line or opened to a full circle.
                    explorerViewTilt = Mathf.Clamp(explorerViewTilt - current.delta.y * 0.45f, 12f, 78f);
                    current.Use();
                    return;
                }
            }

            // Releases of either button are consumed to match the presses consumed above.
            if ((current.type == EventType.MouseUp) && (current.button == 0 || current.button == 1))
                current.Use();
        }

        /// <summary>
        /// Projects a point on a circular orbit to screen space. The vertical axis is squashed by
        /// sin(tilt) and the result is rotated by the view rotation. Example: radius 100, angle 90,
        /// tilt 30, rotation 0 gives offset (0, 50) and depth 0.866. IMGUI y grows downward, so the
        /// lower half of the ellipse has positive depth.
        /// </summary>
        private Vector3 ProjectExplorerOrbitPoint(Vector2 center, float radius, float angleDegrees)
        {
            float angle = angleDegrees * Mathf.Deg2Rad;
            float tilt = explorerViewTilt * Mathf.Deg2Rad;
            float rotation = explorerViewRotation * Mathf.Deg2Rad;

            // L’orbite est un cercle sur le plan orbital, puis ce plan est incliné dans l’espace.
            float orbitalX = Mathf.Cos(angle) * radius;
            // Sine without the radius is used only for depth, so depth stays in
            // -cos(tilt)..cos(tilt) whatever the ring size.
            float orbitalY = Mathf.Sin(angle);
            float liftedY = Mathf.Sin(angle) * radius * Mathf.Sin(tilt);
            float x = orbitalX * Mathf.Cos(rotation) - liftedY * Mathf.Sin(rotation);
            float y = orbitalX * Mathf.Sin(rotation) + liftedY * Mathf.Cos(rotation);
            float depth = orbitalY * Mathf.Cos(tilt);
            return new Vector3(center.x + x, center.y + y, Mathf.Clamp(depth, -1f, 1f));
        }

        /// <summary>
        /// Draws the ring as a closed polyline. Each segment is drawn with the mean depth of its
        /// two endpoints so DrawExplorerLineDepth can fade the back of the ring. Radii of zero or
        /// less and fewer than 8 segments draw nothing.
        /// </summary>
        private void DrawExplorerOrbitRing3D(Vector2 center, float radius, int segments)
        {
            if (radius <= 0f || segments < 8) return;
            Vector3 previousPoint = ProjectExplorerOrbitPoint(center, radius, 0f);
            Vector2 previous = new Vector2(previousPoint.x, previousPoint.y);

            // Running i up to segments ends at 360 degrees, which closes the ring on the starting
            // point. With 54 segments the steps are about 6.67 degrees.
            for (int i = 1; i <= segments; i++)
            {
                float angle = 360f * i / segments;
                Vector3 point = ProjectExplorerOrbitPoint(center, radius, angle);
                Vector2 current = new Vector2(point.x, point.y);
                float depth = (previousPoint.z + point.z) * 0.5f;
                DrawExplorerLineDepth(previous, current, 1f, depth);
                previous = current;
                previousPoint = point;
            }
        }

        /// <summary>
        /// Draws at most seven sub-moons of a child on small rings around it. Null entries among
        /// the first seven are skipped without pulling in an eighth child.
        /// </summary>
        private void DrawExplorerMoons3D(CelestialBody parent, Vector2 parentPosition, float animationTime, float parentDepthFactor)
        {
            List<CelestialBody> children = GetDirectChildren(parent, false);
            if (children.Count == 0) return;
            children.Sort(CompareExplorerBodiesByOrbit);
            int count = Mathf.Min(children.Count, 7);

            for (int i = 0; i < count; i++)
            {
                CelestialBody moon = children[i];
                if (moon == null) continue;
                // Ring radius grows 3.2 px per index and follows zoom within 0.7..1.55. At zoom 1,
                // index 6 gives 31.2 px. At zoom 6 the clamp gives 48.36 px.
                float radius = (12f + i * 3.2f) * Mathf.Clamp(explorerViewZoom, 0.7f, 1.55f);
                DrawExplorerOrbitRing3D(parentPosition, radius, 24);

                float angle = GetExplorerDisplayAngle(moon, animationTime, i, true);
                Vector3 point = ProjectExplorerOrbitPoint(parentPosition, radius, angle);
                Vector2 moonPosition = new Vector2(point.x, point.y);
                float moonDepth = Mathf.Lerp(0.85f, 1.15f, Mathf.Clamp01((point.z + 1f) * 0.5f));
                // The base sprite size is 8 px, scaled by both the parent's and the sub-moon's own
                // depth. DrawExplorerBodySprite may still enlarge it through the focus scale.
                DrawExplorerBodySprite(moon, moonPosition, 8f * parentDepthFactor * moonDepth, false);
            }

            // With 10 children and labels on, the overflow label reads "+3".
            if (children.Count > count && explorerShowLabels)
            {
                GUI.Label(new Rect(parentPosition.x + 12f, parentPosition.y + 9f, 54f, 16f), "+" + (children.Count - count), PlanetFocusTheme.ExplorerText);
            }
        }

        /// <summary>
        /// Sorts ascending by semi-major axis, with ties broken by a case-insensitive name. Bodies
        /// without a usable axis get double.MaxValue and so sort last, alphabetically among
        /// themselves. A null body compares as an empty name.
        /// </summary>
        private int CompareExplorerBodiesByOrbit(CelestialBody first, CelestialBody second)
        {
            double firstAxis = GetExplorerSemiMajorAxis(first);
            double secondAxis = GetExplorerSemiMajorAxis(second);
            if (firstAxis < secondAxis) return -1;
            if (firstAxis > secondAxis) return 1;
            return string.Compare(first != null ? first.bodyName : "", second != null ? second.bodyName : "", StringComparison.OrdinalIgnoreCase);
        }

        private double GetExplorerSemiMajorAxis(CelestialBody body)
        {
            // Any exception while reading the orbit is swallowed. A missing orbit, a zero axis or
            // a negative axis also yields double.MaxValue.
            try { if (body != null && body.orbit != null && body.orbit.semiMajorAxis > 0d) return body.orbit.semiMajorAxis; } catch { }
            return double.MaxValue;
        }

        /// <summary>
        /// The angle is the stable seed plus time times speed, wrapped to 0..360. Sub-moon speeds
        /// cycle through 18, 22.5, 27 and 31.5 by index. Main orbiter speeds cycle through 3.5,
        /// 4.35, 5.2, 6.05 and 6.9. Example: seed 100, time 10, main index 0 gives 135 degrees.
        /// </summary>
        private float GetExplorerDisplayAngle(CelestialBody body, float animationTime, int index, bool moon)
        {
            float seed = GetExplorerStableAngleSeed(body);
            float speed = moon ? 18f + (index % 4) * 4.5f : 3.5f + (index % 5) * 0.85f;
            return Mathf.Repeat(seed + animationTime * speed, 360f);
        }

        /// <summary>
        /// Derives a start angle from the name's characters with a 17/31 rolling hash that wraps on
        /// overflow. The sign bit is masked before the modulo, so the result is 0..359. Example:
        /// "A" gives 17*31 + 65 = 592, which is 232 degrees. A null or empty name falls back to
        /// "Body", so all such bodies share one angle.
        /// </summary>
        private float GetExplorerStableAngleSeed(CelestialBody body)
        {
            string name = body != null && !string.IsNullOrEmpty(body.bodyName) ? body.bodyName : "Body";
            int hash = 17;
            for (int i = 0; i < name.Length; i++) hash = unchecked(hash * 31 + name[i]);
            return (hash & 0x7fffffff) % 360;
        }

        /// <summary>
        /// A flat circle point with no tilt or rotation, unlike ProjectExplorerOrbitPoint.
        /// </summary>
        private Vector2 ExplorerPointOnCircle(Vector2 center, float radius, float angleDegrees)
        {
            float angle = angleDegrees * Mathf.Deg2Rad;
            return new Vector2(center.x + Mathf.Cos(angle) * radius, center.y + Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// A flat variant of DrawExplorerMoons3D: the same seven-moon limit and radii, but no zoom
        /// or depth scaling, a fixed 8 px size, 22-segment rings and the Footer style for the
        /// overflow label.
        /// </summary>
        private void DrawExplorerMoons(CelestialBody parent, Vector2 parentPosition, float animationTime)
        {
            List<CelestialBody> children = GetDirectChildren(parent, false);
            if (children.Count == 0) return;
            children.Sort(CompareExplorerBodiesByOrbit);
            int count = Mathf.Min(children.Count, 7);

            for (int i = 0; i < count; i++)
            {
                CelestialBody moon = children[i];
                if (moon == null) continue;
                float radius = 12f + i * 3.2f;
                DrawExplorerOrbitRing(parentPosition, radius, 22);
                float angle = GetExplorerDisplayAngle(moon, animationTime, i, true);
                Vector2 moonPosition = ExplorerPointOnCircle(parentPosition, radius, angle);
                DrawExplorerBodySprite(moon, moonPosition, 8f, false);
            }

            if (children.Count > count && explorerShowLabels)
            {
                GUI.Label(new Rect(parentPosition.x + 12f, parentPosition.y + 9f, 54f, 16f), "+" + (children.Count - count), PlanetFocusTheme.Footer);
            }
        }

        /// <summary>
        /// The root check comes first, so a root is always 44 px even when null. The black-hole
        /// check precedes the type lookup, and any type not listed falls back to 14 px.
        /// </summary>
        private float GetExplorerBodyDisplaySize(CelestialBody body, bool root)
        {
            if (root) return 44f;
            if (body == null) return 14f;

            if (SpecialBodyDetector.IsBlackHole(body)) return 30f;

            string type = GetEffectiveBodyType(body);
            if (type == "Star") return 29f;
            if (type == "GasGiant") return 26f;
            if (type == "OceanPlanet" || type == "RockyPlanet") return 20f;
            if (type == "OceanMoon") return 15f;
            return 14f;
        }
        /// <summary>
        /// Returns the on-screen pixel size the focused body should reach at full zoom. The
        /// category fill ratio is reduced by 0.008 per visible child, clamped to 0.012..0.055, so
        /// one child still costs 0.012 and seven or more cost 0.055. Childless bodies gain 0.025
        /// and roots lose 0.015. Example: a non-root gas giant with 3 children in a 400 px viewport
        /// gives 0.616 * 400 = 246.4. The result is always clamped to 156..268.
        /// </summary>
        private float GetExplorerAdaptiveHeroTargetPixels(CelestialBody body, bool root)
        {
            if (body == null) return 184f;
            string type = GetEffectiveBodyType(body);
            float viewport = Mathf.Clamp(explorerHeroViewportMinDimension, 180f, 620f);

            // Les valeurs de catégorie donnent l'identité visuelle,
            // l'espace réel du focus ajuste finement la place disponible.
            float fillRatio = 0.6f;
            if (SpecialBodyDetector.IsBlackHole(body)) fillRatio = 0.57f;
            else if (type == "Star") fillRatio = 0.59f;
            else if (type == "GasGiant") fillRatio = 0.64f;
            else if (type == "OceanPlanet" || type == "RockyPlanet") fillRatio = 0.62f;
            else if (type == "OceanMoon") fillRatio = 0.59f;
            else fillRatio = 0.57f;

            List<CelestialBody> visibleChildren = GetDirectChildren(body, false);
            if (visibleChildren != null && visibleChildren.Count > 0)
                fillRatio -= Mathf.Clamp(visibleChildren.Count * 0.008f, 0.012f, 0.055f);
            else
                fillRatio += 0.025f;
            if (root) fillRatio -= 0.015f;

            return Mathf.Clamp(viewport * fillRatio, 156f, 268f);
        }

        /// <summary>
        /// Only the context body is enlarged with zoom. A selected non-root body gets a fixed 1.18,
        /// and everything else stays at 1.
        /// </summary>
        private float GetExplorerFocusedBodyScale(CelestialBody body, bool root)
        {
            // Seuls le planet focus principal et sa vue contextuelle
            // restent protagonistes. Le préavant-plan est réservé au focus contextuel.
            if (body == null) return 1f;
            if (body == explorerContextBody)
            {
                float targetPixels = GetExplorerAdaptiveHeroTargetPixels(body, root);
                float baseSize = root ? 44f : GetExplorerBodyDisplaySize(body, false);
                // The fitted scale is never below 1, so the hero never shrinks. A 14 px body
                // targeting 268 px could reach 19.1, which the final 16 cap limits.
                float fittedScale = Mathf.Max(1f, targetPixels / Mathf.Max(baseSize, 1f));
                // Zoom 0.75 or lower gives scale 1, and zoom 6 gives the full fitted scale.
                // Example: a root with target 246.4 (fitted 5.6) at zoom 3 has progress 0.4286,
                // eased by the 1.12 power to about 0.387, giving a scale of about 2.78.
                float zoomProgress = Mathf.InverseLerp(0.75f, 6f, explorerViewZoom);
                zoomProgress = Mathf.Pow(Mathf.Clamp01(zoomProgress), 1.12f);
                return Mathf.Min(Mathf.Lerp(1f, fittedScale, zoomProgress), 16f);
            }
            if (!root && body == explorerSelectedBody) return 1.18f;
            return 1f;
        }

        /// <summary>
        /// The size passed in is pre-focus. The focus scale is applied here and the square rect is
        /// centred on the position. Without an atlas icon, a flat tinted pixel texture is drawn
        /// instead.
        /// </summary>
        private void DrawExplorerBodySprite(CelestialBody body, Vector2 position, float size, bool root)
        {
            float renderedSize = size * GetExplorerFocusedBodyScale(body, root);
            Texture2D icon = GetExplorerBodyTexture(body);
            Rect rect = new Rect(position.x - renderedSize * 0.5f, position.y - renderedSize * 0.5f, renderedSize, renderedSize);
            if (icon != null)
            {
                GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
                return;
            }

            Color old = GUI.color;
            GUI.color = root ? PlanetFocusTheme.Title.normal.textColor : PlanetFocusTheme.Footer.normal.textColor;
            GUI.DrawTexture(rect, GetExplorerPixelTexture());
            // GUI.color is restored so the tint does not leak into later IMGUI drawing.
            GUI.color = old;
        }

        private Texture2D GetExplorerBodyTexture(CelestialBody body)
        {
            // Les icônes proviennent uniquement de l'atlas visuel. Aucune conversion du preview
            // ScaledSpace n'est appliquée aux icônes vignettes du système focus.
            return GetExplorerAtlasIcon(body);
        }

        /// <summary>
        /// The order of checks decides precedence: a body that is both technical and a black hole
        /// gets the technical icon. Only bodies matching none of the special checks go through
        /// BodyClassifier.
        /// </summary>
        private Texture2D GetExplorerAtlasIcon(CelestialBody body)
        {
            if (body == null) return null;

            if (IsHighConfidenceTechnicalBody(body)) return PlanetFocusTheme.TechnicalBodyIcon;
            if (SpecialBodyDetector.IsBlackHole(body)) return PlanetFocusTheme.BlackHoleIcon;
            if (SpecialBodyDetector.IsWormhole(body)) return PlanetFocusTheme.WormholeIcon;
            return PlanetFocusTheme.GetBodyIcon(BodyClassifier.Classify(body));
        }

        /// <summary>
        /// Keeps a single preview slot for the body in inspection, matched by name ignoring case.
        /// Building happens only on Repaint, when offscreen rendering is done here. The old texture
        /// is destroyed before the new build, and a failed build leaves the slot empty, so the next
        /// Repaint tries again.
        /// </summary>
        private Texture2D GetExplorerFocusedScaledSpacePreview(CelestialBody body)
        {
            if (body == null || string.IsNullOrEmpty(body.bodyName)) return null;
            if (explorerFocusedPreviewTexture != null && string.Equals(explorerFocusedPreviewBodyName, body.bodyName, StringComparison.OrdinalIgnoreCase)) return explorerFocusedPreviewTexture;
            if (Event.current == null || Event.current.type != EventType.Repaint) return null;

            if (explorerFocusedPreviewTexture != null)
            {
                Destroy(explorerFocusedPreviewTexture);
                explorerFocusedPreviewTexture = null;
                explorerFocusedPreviewBodyName = null;
            }

            Texture2D generated = BuildExplorerScaledSpacePreview(body, ExplorerFocusedPreviewTextureSize);
            if (generated != null)
            {
                explorerFocusedPreviewTexture = generated;
                explorerFocusedPreviewBodyName = body.bodyName;
                WritePlanetFocusLog("EXPLORER_FOCUSED_PREVIEW | Body=" + body.bodyName + " | Resolution=" + ExplorerFocusedPreviewTextureSize + " | Mode=Inspection");
            }
            return generated;
        }

        /// <summary>
        /// A per-name cache of successful previews plus a set of names that failed. A failed body
        /// is not rebuilt until ReleaseExplorerPreviewResources clears the set. Builds only start
        /// on Repaint.
        /// </summary>
        private Texture2D GetExplorerScaledSpacePreview(CelestialBody body)
        {
            if (body == null || string.IsNullOrEmpty(body.bodyName)) return null;

            Texture2D cached;
            if (explorerScaledPreviewCache.TryGetValue(body.bodyName, out cached)) return cached;
            if (explorerScaledPreviewFailed.Contains(body.bodyName)) return null;
            if (Event.current == null || Event.current.type != EventType.Repaint) return null;

            Texture2D generated = BuildExplorerScaledSpacePreview(body, ExplorerPreviewTextureSize);
            if (generated != null)
            {
                explorerScaledPreviewCache[body.bodyName] = generated;
                return generated;
            }

            explorerScaledPreviewFailed.Add(body.bodyName);
            return null;
        }

        /// <summary>
        /// Copies the first renderer in the scaled body's hierarchy that has a mesh, with its
        /// materials and property block, onto a hidden object normalised to unit radius. It renders
        /// that object with the preview rig into a temporary render target and reads the pixels
        /// back into a Texture2D. Returns null on a missing mesh or rig, a quality-gate rejection
        /// or an exception; the caller owns any texture returned.
        /// </summary>
        private Texture2D BuildExplorerScaledSpacePreview(CelestialBody body, int textureSize)
        {
            GameObject previewObject = null;
            RenderTexture texture = null;
            // The previous active target is captured first, so the finally block restores it on
            // every path, early returns included.
            RenderTexture previousTarget = RenderTexture.active;

            try
            {
                if (body == null || body.scaledBody == null) return null;
                Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
                MeshFilter sourceMeshFilter = null;
                Renderer sourceRenderer = null;
                // GetComponentsInChildren(true) also returns inactive renderers, and the first one
                // with a shared mesh wins.
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null) continue;
                    MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                    if (meshFilter == null || meshFilter.sharedMesh == null) continue;
                    sourceRenderer = renderer;
                    sourceMeshFilter = meshFilter;
                    break;
                }
                if (sourceRenderer == null || sourceMeshFilter == null)
                {
                    WritePlanetFocusLog("EXPLORER_SCALED_PREVIEW_FALLBACK | Body=" + body.bodyName + " | Reason=NoMeshRenderer");
                    return null;
                }

                EnsureExplorerPreviewRig();
                if (explorerPreviewCamera == null) return null;

                previewObject = new GameObject("PlanetFocusPreview_" + body.bodyName);
                previewObject.hideFlags = HideFlags.HideAndDontSave;
                // The preview layer, together with the camera and light culling masks set below,
                // limits both to objects on that layer.
                previewObject.layer = ExplorerPreviewLayer;
                MeshFilter filter = previewObject.AddComponent<MeshFilter>();
                filter.sharedMesh = sourceMeshFilter.sharedMesh;
                MeshRenderer previewRenderer = previewObject.AddComponent<MeshRenderer>();
                previewRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                MaterialPropertyBlock previewProperties = new MaterialPropertyBlock();
                sourceRenderer.GetPropertyBlock(previewProperties);
                // The property block is copied only when non-empty, so per-renderer overrides on
                // the source reach the preview.
                if (!previewProperties.isEmpty) previewRenderer.SetPropertyBlock(previewProperties);
                previewRenderer.enabled = true;

                previewObject.transform.position = Vector3.zero;
                previewObject.transform.rotation = Quaternion.Euler(12f, -28f, 0f);
                Bounds meshBounds = sourceMeshFilter.sharedMesh.bounds;
                // The largest extent becomes the radius: extents of 500 give scale 0.002, so the
                // mesh fits a unit sphere. Degenerate meshes of radius 0.0001 or less keep scale
                // 1.
                float meshRadius = Mathf.Max(meshBounds.extents.x, Mathf.Max(meshBounds.extents.y, meshBounds.extents.z));
                if (meshRadius <= 0.0001f) meshRadius = 1f;
                previewObject.transform.localScale = Vector3.one * (1f / meshRadius);

                explorerPreviewCamera.transform.position = new Vector3(0f, 0f, -3.2f);
                explorerPreviewCamera.transform.rotation = Quaternion.identity;
                explorerPreviewCamera.orthographic = true;
                // An orthographic half-height of 1.16 makes the unit sphere (diameter 2) fill
                // about 86% of the texture height.
                explorerPreviewCamera.orthographicSize = 1.16f;
                // From z = -3.2 the sphere lies 2.2 to 4.2 units away, inside the 0.01..10 clip
                // range.
                explorerPreviewCamera.nearClipPlane = 0.01f;
                explorerPreviewCamera.farClipPlane = 10f;
                explorerPreviewCamera.clearFlags = CameraClearFlags.SolidColor;
                // The background is transparent so pixels outside the body keep zero alpha in the
                // output.
                explorerPreviewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                explorerPreviewCamera.cullingMask = 1 << ExplorerPreviewLayer;
                if (explorerPreviewLight != null)
                {
                    explorerPreviewLight.transform.rotation = Quaternion.Euler(28f, -38f, 0f);
                    explorerPreviewLight.intensity = 1.08f;
                    explorerPreviewLight.cullingMask = 1 << ExplorerPreviewLayer;
                }

                texture = new RenderTexture(textureSize, textureSize, 16, RenderTextureFormat.ARGB32);
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.filterMode = FilterMode.Trilinear;
                texture.Create();

                explorerPreviewCamera.targetTexture = texture;
                explorerPreviewCamera.Render();
                // ReadPixels reads from RenderTexture.active, so the target must be made active
                // after rendering and before reading.
                RenderTexture.active = texture;

                Texture2D output = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false);
                output.name = "PlanetFocusScaledPreview_" + body.bodyName;
                output.hideFlags = HideFlags.HideAndDontSave;
                output.filterMode = FilterMode.Trilinear;
                output.wrapMode = TextureWrapMode.Clamp;
                output.ReadPixels(new Rect(0f, 0f, textureSize, textureSize), 0, 0, false);
                // The data is uploaded without mipmaps and the texture is kept readable.
                output.Apply(false, false);
                if (!PostProcessExplorerScaledPreview(output, body))
                {
                    WritePlanetFocusLog("EXPLORER_SCALED_PREVIEW_FALLBACK | Body=" + body.bodyName + " | Reason=QualityGateRejected");
                    // A rejected texture is destroyed here because it is never returned to a
                    // caller.
                    UnityEngine.Object.Destroy(output);
                    return null;
                }
                WritePlanetFocusLog("EXPLORER_SCALED_PREVIEW_OK | Body=" + body.bodyName + " | Renderer=" + sourceRenderer.GetType().Name + " | Mesh=" + sourceMeshFilter.sharedMesh.name + " | Materials=" + sourceRenderer.sharedMaterials.Length + " | PropertyBlock=" + (!previewProperties.isEmpty ? "Copied" : "Empty") + " | Shaders=" + GetExplorerRendererShaderSummaryInline(sourceRenderer) + " | PreviewTransform=OriginalScaledMeshOrigin | PreviewLight=1.08 | PreviewFilter=TrilinearClamp | Resolution=" + textureSize);
                return output;
            }
            catch (Exception exception)
            {
                // Exceptions are logged and become null, which callers treat as a failed build.
                WritePlanetFocusLog("EXPLORER_SCALED_PREVIEW_ERROR | Body=" + (body != null ? body.bodyName : "None") + " | Type=" + exception.GetType().Name + " | Message=" + exception.Message);
                return null;
            }
            finally
            {
                // The camera is detached before the render texture is destroyed, and the
                // previously active target is restored on every path.
                if (explorerPreviewCamera != null) explorerPreviewCamera.targetTexture = null;
                RenderTexture.active = previousTarget;
                if (texture != null)
                {
                    texture.Release();
                    Destroy(texture);
                }
                if (previewObject != null)
                {
                    // Destroy is deferred until the end of the frame, so the object is deactivated
                    // first to keep it from being rendered in the meantime.
                    previewObject.SetActive(false);
                    Destroy(previewObject);
                }
            }
        }

        /// <summary>
        /// Builds a comma-joined list of shader names for the log line, writing "Null" for a
        /// missing material and "NoShader" for a material without a shader.
        /// </summary>
        private string GetExplorerRendererShaderSummaryInline(Renderer renderer)
        {
            if (renderer == null) return "None";
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) return "None";

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < materials.Length; i++)
            {
                if (i > 0) builder.Append(",");
                Material material = materials[i];
                if (material == null) builder.Append("Null");
                else if (material.shader != null) builder.Append(material.shader.name);
                else builder.Append("NoShader");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Lazily creates the camera and light, and recreates either one if it has been destroyed.
        /// The camera is disabled so it only renders through the explicit Render call in
        /// BuildExplorerScaledSpacePreview. The light's culling mask is assigned during each build.
        /// </summary>
        private void EnsureExplorerPreviewRig()
        {
            if (explorerPreviewCamera == null)
            {
                explorerPreviewCameraObject = new GameObject("PlanetFocusExplorerPreviewCamera");
                explorerPreviewCameraObject.hideFlags = HideFlags.HideAndDontSave;
                explorerPreviewCamera = explorerPreviewCameraObject.AddComponent<Camera>();
                explorerPreviewCamera.enabled = false;
            }
            if (explorerPreviewLight == null)
            {
                explorerPreviewLightObject = new GameObject("PlanetFocusExplorerPreviewLight");
                explorerPreviewLightObject.hideFlags = HideFlags.HideAndDontSave;
                explorerPreviewLight = explorerPreviewLightObject.AddComponent<Light>();
                explorerPreviewLight.type = LightType.Directional;
                explorerPreviewLight.shadows = LightShadows.None;
                explorerPreviewLight.enabled = true;
            }
        }

        /// <summary>
        /// Destroys every cached preview, the inspection preview, the starfield texture and the rig
        /// objects. The failure set is cleared so failed bodies are retried afterwards. The fields
        /// are nulled so EnsureExplorerPreviewRig rebuilds the rig on the next preview.
        /// </summary>
        private void ReleaseExplorerPreviewResources()
        {
            foreach (KeyValuePair<string, Texture2D> pair in explorerScaledPreviewCache)
                if (pair.Value != null) Destroy(pair.Value);
            explorerScaledPreviewCache.Clear();
            explorerScaledPreviewFailed.Clear();
            if (explorerFocusedPreviewTexture != null)
            {
                Destroy(explorerFocusedPreviewTexture);
                explorerFocusedPreviewTexture = null;
                explorerFocusedPreviewBodyName = null;
            }
            if (explorerStarfieldTexture != null) { Destroy(explorerStarfieldTexture); explorerStarfieldTexture = null; }
            if (explorerPreviewCameraObject != null)
            {
                Destroy(explorerPreviewCameraObject);
                explorerPreviewCameraObject = null;
                explorerPreviewCamera = null;
            }
            if (explorerPreviewLightObject != null)
            {
                Destroy(explorerPreviewLightObject);
                explorerPreviewLightObject = null;
                explorerPreviewLight = null;
            }
        }
    }
}

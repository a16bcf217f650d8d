/*
 * Masks, measures and tone-grades a body preview texture, builds cached starfield and one-pixel
 * textures, and draws the explorer's labels, selection brackets, orbit lines, system tree and
 * details pane, plus the main body list. PostProcessExplorerScaledPreview cuts a feathered disk
 * out of the preview and gathers statistics from what stays visible. It rejects invisible,
 * washed-out or near-black results, and passes only accepted pixels to ApplyExplorerAdaptiveTone,
 * which edits the same array before a second upload. The tree and details panes share
 * explorerSelectedBody and explorerChildrenScroll, so a click in either pane moves the selection
 * and rewinds the satellite list. Each label placed through FindExplorerLabelRect is stored in
 * explorerLabelRects, so every later label steers around the earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Picks one of two grading modes from statistics measured on the masked preview and
        /// rewrites RGB in place. Alpha is left untouched. Returns false, without logging, for
        /// empty input or when neither mode applies. width and height only gate the empty-input
        /// check; the loop walks the flat array.
        /// </summary>
        private bool ApplyExplorerAdaptiveTone(
            Color[] pixels,
            int width,
            int height,
            float averageLuminance,
            float averageSpread,
            float whiteRatio,
            CelestialBody body,
            out string mode,
            out float exposureScale,
            out float contrast)
        {
            // The out values are set to neutral first, so every early false return still hands
            // back exposure 1, contrast 1 and mode "None".
            mode = "None";
            exposureScale = 1.0f;
            contrast = 1.0f;
            if (pixels == null || pixels.Length == 0 || width <= 0 || height <= 0)
            {
                return false;
            }

            // Bright discs that are not mostly pure white are darkened toward a luminance of 0.70.
            // For example, an average of 0.85 gives 0.70 / 0.85 ≈ 0.824, which already lies inside
            // the 0.72–0.94 clamp. Flat-coloured discs (spread ≤ 0.035) also get the stronger 1.10
            // contrast.
            if (averageLuminance >= 0.78f && whiteRatio < 0.58f)
            {
                exposureScale = Mathf.Clamp(0.70f / Mathf.Max(averageLuminance, 0.001f), 0.72f, 0.94f);
                contrast = averageSpread <= 0.035f ? 1.10f : 1.04f;
                mode = "HighlightRecovery";
            }
            else if (averageLuminance >= 0.34f && averageLuminance <= 0.72f && averageSpread <= 0.02f)
            {
                // Mid-grey, almost colourless discs (average luminance 0.34–0.72, spread ≤ 0.02)
                // keep exposure 1 and only receive a 1.16 contrast boost to bring out surface
                // relief.
                contrast = 1.16f;
                mode = "SurfaceRelief";
            }
            else
            {
                // Anything else, including bright discs with a white ratio of 0.58 or more, is
                // left as is.
                return false;
            }

            // The contrast pivot is the exposed average, kept between 0.32 and 0.72. With the 0.85
            // example, 0.85 × 0.824 ≈ 0.70 stays as is. With SurfaceRelief at an average of 0.5,
            // the pivot is 0.5.
            float midLuma = Mathf.Clamp(averageLuminance * exposureScale, 0.32f, 0.72f);
            int adjusted = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                // Pixels the circular mask made (almost) transparent are skipped and are not
                // counted in the adjusted total.
                if (pixel.a <= 0.02f)
                {
                    continue;
                }

                float r = Mathf.Clamp01(pixel.r * exposureScale);
                float g = Mathf.Clamp01(pixel.g * exposureScale);
                float b = Mathf.Clamp01(pixel.b * exposureScale);
                // Each channel is pushed away from the pivot by the contrast factor after
                // exposure. For example, 0.95 × 0.824 ≈ 0.782 becomes 0.70 + 0.082 × 1.10 ≈ 0.790.
                // Clamp01 keeps the result inside 0–1.
                r = Mathf.Clamp01(midLuma + (r - midLuma) * contrast);
                g = Mathf.Clamp01(midLuma + (g - midLuma) * contrast);
                b = Mathf.Clamp01(midLuma + (b - midLuma) * contrast);
                pixel.r = r;
                pixel.g = g;
                pixel.b = b;
                pixels[i] = pixel;
                adjusted++;
            }

            WritePlanetFocusLog(
                "EXPLORER_PREVIEW_TONE"
                + " | Body=" + (body != null ? body.bodyName : "None")
                + " | Mode=" + mode
                + " | AvgLumBefore=" + averageLuminance.ToString("0.000")
                + " | SpreadBefore=" + averageSpread.ToString("0.000")
                + " | WhiteRatioBefore=" + whiteRatio.ToString("0.000")
                + " | Exposure=" + exposureScale.ToString("0.000")
                + " | Contrast=" + contrast.ToString("0.000")
                + " | Pixels=" + adjusted.ToString());
            // True only when at least one visible pixel was rewritten, which tells the caller
            // whether a second texture upload is needed.
            return adjusted > 0;
        }

        /// <summary>
        /// Applies a feathered circular alpha mask to a readable preview texture and uploads it. It
        /// then scores the visible pixels and, when they pass the quality checks, grades their
        /// tone. Returns whether the preview was accepted; a rejected texture still keeps its mask.
        /// Returns false for a null texture.
        /// </summary>
        private bool PostProcessExplorerScaledPreview(Texture2D texture, CelestialBody body)
        {
            if (texture == null)
            {
                return false;
            }

            // Unity returns the pixels as one flat array in rows, so a pixel sits at index y *
            // width + x. Every write below goes back into this same array.
            Color[] pixels = texture.GetPixels();
            int width = texture.width;
            int height = texture.height;
            float centerX = (width - 1) * 0.5f;
            float centerY = (height - 1) * 0.5f;
            // The disk fills 97% of the shorter side and fades over the outer 5.5% of its radius,
            // never less than 2 px. For a 256×256 preview, the radius is about 124.2 px, the
            // feather about 6.8 px and the centre 127.5, 127.5.
            float radius = Mathf.Min(width, height) * 0.485f;
            float feather = Mathf.Max(2.0f, radius * 0.055f);
            int visiblePixels = 0;
            int whitePixels = 0;
            int darkPixels = 0;
            float spreadTotal = 0.0f;
            float luminanceTotal = 0.0f;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    Color pixel = pixels[index];

                    float dx = x - centerX;
                    float dy = y - centerY;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Outside the radius, alpha is cleared. Inside the feather band, alpha is
                    // scaled linearly: a pixel 120.7 px from the centre in the 256 example keeps
                    // (124.2 − 120.7) / 6.8 ≈ 0.51 of its alpha.
                    if (distance >= radius)
                    {
                        pixel.a = 0.0f;
                    }
                    else if (distance > radius - feather)
                    {
                        float border = Mathf.Clamp01((radius - distance) / feather);
                        pixel.a *= border;
                    }

                    // Only pixels still above 0.08 alpha after masking feed the statistics, so
                    // faint feathered edges and transparent source areas do not skew them.
                    if (pixel.a > 0.08f)
                    {
                        visiblePixels++;
                        float maxChannel = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                        float minChannel = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
                        spreadTotal += maxChannel - minChannel;
                        // Luminance uses the Rec. 709 weights. Spread is the max-minus-min channel
                        // gap, which measures how colourful a pixel is.
                        float pixelLuminance = pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
                        luminanceTotal += pixelLuminance;
                        if (pixelLuminance < 0.025f)
                        {
                            darkPixels++;
                        }

                        // A pixel counts as white only when all three channels exceed 0.9.
                        if (pixel.r > 0.9f && pixel.g > 0.9f && pixel.b > 0.9f)
                        {
                            whitePixels++;
                        }
                    }

                    pixels[index] = pixel;
                }
            }

            // The masked pixels are uploaded before the quality decision, so rejected previews
            // still lose their square corners.
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            float whiteRatio = visiblePixels > 0 ? whitePixels / (float)visiblePixels : 0.0f;
            float averageSpread = visiblePixels > 0 ? spreadTotal / visiblePixels : 0.0f;
            float averageLuminance = visiblePixels > 0 ? luminanceTotal / visiblePixels : 0.0f;
            // With no visible pixels, the ratios fall back to 0 and the dark ratio to 1. Those
            // cases are already caught by the under-64-pixel rejection.
            float darkRatio = visiblePixels > 0 ? darkPixels / (float)visiblePixels : 1.0f;
            bool tooFewVisiblePixels = visiblePixels < 64;
            // Washed out means at least 58% white pixels combined with nearly no colour spread. A
            // very white preview with visible colour variation still passes but gets no highlight
            // recovery.
            bool washedOut = whiteRatio >= 0.58f && averageSpread <= 0.025f;
            bool crushedBlack = !tooFewVisiblePixels && darkRatio >= 0.92f && averageLuminance <= 0.018f;
            // The rejection reasons are checked in a fixed order: invisible, then washed out, then
            // crushed black. The logged label is the first one that matches.
            string quality = tooFewVisiblePixels
                ? "RejectedInvisible"
                : washedOut
                    ? "RejectedWashedOut"
                    : crushedBlack
                        ? "RejectedCrushedBlack"
                        : "Accepted";
            bool accepted = !tooFewVisiblePixels && !washedOut && !crushedBlack;
            string toneMode;
            float exposureScale;
            float contrast;
            bool toneAdjusted = false;
            if (accepted)
            {
                // Grading edits the same pixels array in place, which is why it is re-uploaded
                // only when the call reports a change.
                toneAdjusted = ApplyExplorerAdaptiveTone(
                    pixels,
                    width,
                    height,
                    averageLuminance,
                    averageSpread,
                    whiteRatio,
                    body,
                    out toneMode,
                    out exposureScale,
                    out contrast);
                if (toneAdjusted)
                {
                    texture.SetPixels(pixels);
                    texture.Apply(false, false);
                }
            }
            else
            {
                // Rejected previews skip grading. Neutral values keep the locals definitely
                // assigned for the quality log.
                toneMode = "SkippedRejected";
                exposureScale = 1.0f;
                contrast = 1.0f;
            }

            WritePlanetFocusLog(
                "EXPLORER_PREVIEW_QUALITY"
                + " | Body=" + (body != null ? body.bodyName : "None")
                + " | VisiblePixels=" + visiblePixels.ToString()
                + " | WhiteRatio=" + whiteRatio.ToString("0.000")
                + " | DarkRatio=" + darkRatio.ToString("0.000")
                + " | AvgLum=" + averageLuminance.ToString("0.000")
                + " | ColorSpread=" + averageSpread.ToString("0.000")
                + " | Mask=CircularFeather"
                + " | Tone=" + (toneAdjusted ? toneMode : "None")
                + " | Quality=" + quality);
            // Acceptance depends only on the quality checks; a preview that needed no tone change
            // is still accepted.
            return accepted;
        }

        /// <summary>
        /// Lazily builds a 512×256 transparent texture with scattered bluish-white dots and caches
        /// it in explorerStarfieldTexture. Later calls return that same instance.
        /// </summary>
        private Texture2D GetExplorerStarfieldTexture()
        {
            if (explorerStarfieldTexture != null)
            {
                return explorerStarfieldTexture;
            }

            explorerStarfieldTexture = new Texture2D(512, 256, TextureFormat.RGBA32, false);
            explorerStarfieldTexture.name = "PlanetFocusExplorerStarfield";
            // HideAndDontSave keeps the texture out of the hierarchy, out of saving and out of
            // scene unloading, so the cached field stays valid.
            explorerStarfieldTexture.hideFlags = HideFlags.HideAndDontSave;

            // Every pixel starts fully transparent, so only the stars cover whatever is drawn
            // beneath.
            Color[] pixels = new Color[512 * 256];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
            }

            // The fixed seed makes the star layout and colours identical each time the texture is
            // rebuilt.
            System.Random random = new System.Random(8127);
            for (int i = 0; i < 220; i++)
            {
                // Next has an exclusive upper bound, so stars fall at x 2–509 and y 2–253, two
                // pixels in from every edge. A later star can overwrite an earlier one at the same
                // spot.
                int x = random.Next(2, 510);
                int y = random.Next(2, 254);
                float alpha = 0.22f + ((float)random.NextDouble() * 0.58f);
                Color star = new Color(0.80f + ((float)random.NextDouble() * 0.20f), 0.84f + ((float)random.NextDouble() * 0.16f), 0.90f + ((float)random.NextDouble() * 0.10f), alpha);
                pixels[(y * 512) + x] = star;
                // Every thirteenth star (17 of the 220) gets a dimmer neighbour on each side, at
                // 24% of its alpha, as a small glow.
                if ((i % 13) == 0)
                {
                    Color halo = star;
                    halo.a *= 0.24f;
                    pixels[(y * 512) + Mathf.Min(511, x + 1)] = halo;
                    pixels[(y * 512) + Mathf.Max(0, x - 1)] = halo;
                }
            }

            explorerStarfieldTexture.SetPixels(pixels);
            explorerStarfieldTexture.Apply(false, false);
            // Bilinear filtering softens the single-pixel stars when scaled. Clamp stops the edges
            // from wrapping.
            explorerStarfieldTexture.filterMode = FilterMode.Bilinear;
            explorerStarfieldTexture.wrapMode = TextureWrapMode.Clamp;
            return explorerStarfieldTexture;
        }

        /// <summary>
        /// Logs, once per body name, which renderer, material and main texture the body's scaled
        /// object carries. Bodies that are null or have no name are ignored.
        /// </summary>
        private void ProbeExplorerRuntimeBodyTexture(CelestialBody body)
        {
            if (body == null || string.IsNullOrEmpty(body.bodyName) || explorerRuntimeTextureProbeDone.Contains(body.bodyName))
            {
                return;
            }

            // The name is recorded before probing, so a body whose probe throws is not probed
            // again.
            explorerRuntimeTextureProbeDone.Add(body.bodyName);
            try
            {
                Renderer renderer = null;
                if (body.scaledBody != null)
                {
                    renderer = body.scaledBody.GetComponent<Renderer>();
                    if (renderer == null)
                    {
                        // When the scaled object itself has no renderer, the first one found on it
                        // or its children is used.
                        renderer = body.scaledBody.GetComponentInChildren<Renderer>();
                    }
                }

                Texture texture = null;
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    texture = renderer.sharedMaterial.mainTexture;
                }

                WritePlanetFocusLog(
                    "EXPLORER_BODY_TEXTURE_PROBE"
                    + " | Body=" + body.bodyName
                    + " | ScaledBody=" + (body.scaledBody != null)
                    + " | Renderer=" + (renderer != null)
                    + " | Material=" + (renderer != null && renderer.sharedMaterial != null)
                    + " | MainTexture=" + (texture != null ? texture.GetType().Name : "None")
                    + " | TextureName=" + (texture != null ? texture.name : "None"));
            }
            catch (Exception exception)
            {
                // Only the exception type is logged.
                WritePlanetFocusLog("EXPLORER_BODY_TEXTURE_PROBE_ERROR | Body=" + body.bodyName + " | Type=" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Draws a body's name next to its on-screen position in a free slot, then records the slot
        /// so later labels avoid it.
        /// </summary>
        private void DrawExplorerBodyLabel(CelestialBody body, Vector2 position, float size)
        {
            if (body == null)
            {
                return;
            }

            Rect rect = FindExplorerLabelRect(body.bodyName, position, size, false);
            // The selected body and the context body get the full-strength text style; all others
            // are muted.
            GUIStyle style = body == explorerSelectedBody || body == explorerContextBody
                ? PlanetFocusTheme.ExplorerText
                : PlanetFocusTheme.ExplorerMutedText;
            GUI.Label(rect, body.bodyName, style);
            explorerLabelRects.Add(rect);
        }

        /// <summary>
        /// Tries four 92×18 slots around a marker of the given size and returns the first whose 4
        /// px padded box touches no stored label. With size 20 the offset is 15, giving slots to
        /// the right (x + 15, y − 9), left (x − 107, y − 9), below (x − 46, y + 15) and above (x −
        /// 46, y − 33). preferBelow moves the below slot to the front.
        /// </summary>
        private Rect FindExplorerLabelRect(string text, Vector2 position, float size, bool preferBelow)
        {
            Vector2[] offsets = preferBelow
                ? new[]
                {
                    new Vector2(-46f, size * 0.55f + 4f),
                    new Vector2(size * 0.55f + 4f, -9f),
                    new Vector2(-(92f + size * 0.55f + 4f), -9f),
                    new Vector2(-46f, -(18f + size * 0.55f + 4f))
                }
                : new[]
                {
                    new Vector2(size * 0.55f + 4f, -9f),
                    new Vector2(-(92f + size * 0.55f + 4f), -9f),
                    new Vector2(-46f, size * 0.55f + 4f),
                    new Vector2(-46f, -(18f + size * 0.55f + 4f))
                };

            for (int i = 0; i < offsets.Length; i++)
            {
                Rect candidate = new Rect(position.x + offsets[i].x, position.y + offsets[i].y, 92f, 18f);
                // The padding keeps a 4 px gap between labels; only the unpadded candidate is
                // returned.
                Rect padded = new Rect(candidate.x - 4f, candidate.y - 4f, candidate.width + 8f, candidate.height + 8f);
                bool overlaps = false;
                for (int j = 0; j < explorerLabelRects.Count; j++)
                {
                    if (padded.Overlaps(explorerLabelRects[j]))
                    {
                        overlaps = true;
                        break;
                    }
                }

                if (!overlaps)
                {
                    return candidate;
                }
            }

            // When every slot collides, the right-hand slot is used anyway, so a label is always
            // drawn even if it overlaps.
            return new Rect(position.x + size * 0.55f + 4f, position.y - 9f, 92f, 18f);
        }

        /// <summary>
        /// Draws L-shaped brackets at the four corners of a square of the given diameter around the
        /// centre. Each bracket is made of 5 px strokes, 1 px thick, in the accent colour.
        /// </summary>
        private static void DrawExplorerSelectionMarker(Vector2 center, float diameter)
        {
            float half = diameter * 0.5f;
            Color previous = GUI.color;
            Color marker = PlanetFocusTheme.ExplorerAccentColor;
            // The accent colour's alpha is replaced with 0.78 for the marker.
            marker.a = 0.78f;
            GUI.color = marker;

            // Coins techniques très fins : lisibilité maximale sans silhouette parasite.
            GUI.DrawTexture(new Rect(center.x - half, center.y - half, 5f, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x + half - 5f, center.y - half, 5f, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x - half, center.y + half, 5f, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x + half - 5f, center.y + half, 5f, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x - half, center.y - half, 1f, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x - half, center.y + half - 5f, 1f, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x + half, center.y - half, 1f, 5f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(center.x + half, center.y + half - 5f, 1f, 5f), Texture2D.whiteTexture);
            // Restoring GUI.color stops the marker tint from leaking into whatever IMGUI draws
            // next.
            GUI.color = previous;
        }

        /// <summary>
        /// Approximates a circle with the given number of straight chords, using DrawExplorerLine.
        /// Rings with a non-positive radius or fewer than 8 segments are skipped.
        /// </summary>
        private void DrawExplorerOrbitRing(Vector2 center, float radius, int segments)
        {
            if (radius <= 0f || segments < 8)
            {
                return;
            }

            Vector2 previous = ExplorerPointOnCircle(center, radius, 0f);
            for (int i = 1; i <= segments; i++)
            {
                // Angles are passed in degrees. The last step lands on 360, the same point as the
                // start, which closes the ring.
                float angle = (360f * i) / segments;
                Vector2 current = ExplorerPointOnCircle(center, radius, angle);
                DrawExplorerLine(previous, current, 1f);
                previous = current;
            }
        }

        /// <summary>
        /// Draws a segment tinted between the rear and front orbit colours according to depth.
        /// Segments shorter than 0.01 px are skipped.
        /// </summary>
        private void DrawExplorerLineDepth(Vector2 start, Vector2 end, float width, float depth)
        {
            Vector2 delta = end - start;
            float length = delta.magnitude;
            if (length <= 0.01f)
            {
                return;
            }

            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            // Depth −1…1 maps to a blend weight of 0…1: −1 gives the rear colour, 0 the midpoint
            // and 1 the front colour. Values outside that range are clamped.
            float weight = Mathf.Clamp01((depth + 1f) * 0.5f);
            GUI.color = Color.Lerp(PlanetFocusTheme.ExplorerOrbitRearColor, PlanetFocusTheme.ExplorerOrbitFrontColor, weight);
            // Rotating the GUI matrix around the start point turns a horizontal rectangle of the
            // segment's length into the angled line.
            GUIUtility.RotateAroundPivot(angle, start);
            GUI.DrawTexture(new Rect(start.x, start.y - width * 0.5f, length, width), GetExplorerPixelTexture());
            // The matrix and colour are both restored, so later IMGUI drawing is neither rotated
            // nor tinted.
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws a segment the same way as the depth variant, but keeps the caller's current GUI
        /// colour and forces its alpha to 0.28.
        /// </summary>
        private void DrawExplorerLine(Vector2 start, Vector2 end, float width)
        {
            Vector2 delta = end - start;
            float length = delta.magnitude;
            if (length <= 0.01f)
            {
                return;
            }

            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            GUI.color = new Color(previousColor.r, previousColor.g, previousColor.b, 0.28f);
            GUIUtility.RotateAroundPivot(angle, start);
            GUI.DrawTexture(new Rect(start.x, start.y - width * 0.5f, length, width), GetExplorerPixelTexture());
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        /// <summary>
        /// Lazily creates a single white pixel and caches it in explorerPixelTexture. GUI.color
        /// supplies the actual tint when it is stretched into lines.
        /// </summary>
        private Texture2D GetExplorerPixelTexture()
        {
            if (explorerPixelTexture != null)
            {
                return explorerPixelTexture;
            }

            explorerPixelTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            explorerPixelTexture.name = "PlanetFocus_ExplorerPixel";
            explorerPixelTexture.SetPixel(0, 0, Color.white);
            explorerPixelTexture.Apply();
            return explorerPixelTexture;
        }

        /// <summary>
        /// Draws the left pane as a fixed-width scrolling tree: each star is the root of its own
        /// branch, followed by bodies that no star branch reaches.
        /// </summary>
        private void DrawExplorerTreePane()
        {
            GUILayout.BeginVertical(PlanetFocusTheme.ListPanel, GUILayout.Width(248f), GUILayout.ExpandHeight(true));
            GUILayout.Label("SYSTÈMES", PlanetFocusTheme.Title);
            explorerTreeScroll = GUILayout.BeginScrollView(explorerTreeScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            // Null entries in the star list are skipped.
            List<CelestialBody> roots = GetSystemStars();
            for (int i = 0; i < roots.Count; i++)
            {
                CelestialBody root = roots[i];
                if (root != null)
                {
                    DrawExplorerTreeNode(root, 0);
                }
            }

            // The "other bodies" heading appears only when such bodies exist.
            List<CelestialBody> orphans = GetOrphanBodies();
            if (orphans.Count > 0)
            {
                GUILayout.Space(6f);
                GUILayout.Label("AUTRES CORPS", PlanetFocusTheme.Footer);
                for (int i = 0; i < orphans.Count; i++)
                {
                    DrawExplorerTreeNode(orphans[i], 0);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws one row for a body, with a collapse toggle, an optional icon and a select button,
        /// then recurses into its direct children unless the node is collapsed.
        /// </summary>
        private void DrawExplorerTreeNode(CelestialBody body, int depth)
        {
            if (body == null)
            {
                return;
            }

            List<CelestialBody> children = GetDirectChildren(body, false);
            bool hasChildren = children.Count > 0;
            string nodeKey = GetExplorerNodeKey(body);
            // Collapse state is a set of node keys, so it persists across frames and applies
            // wherever the same key appears.
            bool collapsed = explorerCollapsedNodes.Contains(nodeKey);

            GUILayout.BeginHorizontal();
            if (depth > 0)
            {
                // Indentation grows 14 px per level up to 72 px, so rows at level 6 and deeper
                // line up at level 5's width.
                GUILayout.Space(Mathf.Min(72f, depth * 14f));
            }

            if (hasChildren)
            {
                if (GUILayout.Button(collapsed ? "▶" : "▼", PlanetFocusTheme.BodyButton, GUILayout.Width(26f), GUILayout.Height(22f)))
                {
                    if (collapsed)
                    {
                        explorerCollapsedNodes.Remove(nodeKey);
                    }
                    else
                    {
                        explorerCollapsedNodes.Add(nodeKey);
                    }
                }
            }
            else
            {
                // Leaf rows get a spacer in place of the toggle button, keeping the names aligned
                // with those of expandable rows.
                GUILayout.Space(30f);
            }

            if (Config.ShowBodyIcons)
            {
                DrawBodyIconColumn(body);
            }

            GUIStyle style = explorerSelectedBody == body ? PlanetFocusTheme.SelectedBodyButton : PlanetFocusTheme.BodyButton;
            if (GUILayout.Button(body.bodyName, style, GUILayout.Height(22f), GUILayout.ExpandWidth(true)))
            {
                // Selecting a body also rewinds the details pane's satellite list, so it does not
                // keep the previous body's scroll offset.
                explorerSelectedBody = body;
                explorerChildrenScroll = Vector2.zero;
                this.lastAction = "ExplorerSelect:" + body.bodyName;
                if (VerboseDiagnostics)
                {
                    WritePlanetFocusLog("EXPLORER_SELECT | " + body.bodyName);
                }
            }
            // The row is closed before recursing, so each child becomes its own layout row below
            // this one.
            GUILayout.EndHorizontal();

            if (!hasChildren || collapsed)
            {
                return;
            }

            for (int i = 0; i < children.Count; i++)
            {
                DrawExplorerTreeNode(children[i], depth + 1);
            }
        }

        /// <summary>
        /// Draws the right pane for explorerSelectedBody: type, parent link, clickable satellite
        /// list and focus button. Clicking the parent or a satellite changes the selection.
        /// </summary>
        private void DrawExplorerDetailsPane()
        {
            GUILayout.BeginVertical(PlanetFocusTheme.ListPanel, GUILayout.Width(244f), GUILayout.ExpandHeight(true));
            GUILayout.Label("DÉTAILS", PlanetFocusTheme.Title);
            CelestialBody body = explorerSelectedBody;
            // This early exit must close the vertical group itself, or the IMGUI layout would be
            // left unbalanced.
            if (body == null)
            {
                GUILayout.Space(12f);
                GUILayout.Label("Sélectionnez un corps dans l'arbre.", PlanetFocusTheme.Footer);
                GUILayout.EndVertical();
                return;
            }

            string effectiveType = GetEffectiveBodyType(body);
            GUILayout.Label(body.bodyName, PlanetFocusTheme.Title);
            GUILayout.Label(GetLocalizedBodyType(effectiveType), PlanetFocusTheme.Footer);
            GUILayout.Space(6f);

            CelestialBody parentBody = body.referenceBody;
            // A body whose reference body is itself counts as having no parent, so the button
            // shows a dash.
            bool hasParent = parentBody != null && parentBody != body;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Parent", PlanetFocusTheme.Footer, GUILayout.Width(48f));
            bool previousEnabled = GUI.enabled;
            // GUI.enabled greys out the parent button without removing it, which keeps the row
            // layout stable.
            GUI.enabled = hasParent;
            if (GUILayout.Button(hasParent ? parentBody.bodyName : "—", PlanetFocusTheme.BodyButton, GUILayout.Height(22f), GUILayout.ExpandWidth(true)))
            {
                explorerSelectedBody = parentBody;
                explorerChildrenScroll = Vector2.zero;
            }
            GUI.enabled = previousEnabled;
            GUILayout.EndHorizontal();

            List<CelestialBody> children = GetDirectChildren(body, false);
            GUILayout.Label("Satellites : " + children.Count.ToString(), PlanetFocusTheme.Footer);
            // The satellite list has a fixed 170 px scroll area, so long moon lists scroll inside
            // the pane instead of stretching it.
            explorerChildrenScroll = GUILayout.BeginScrollView(explorerChildrenScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(170f), GUILayout.ExpandWidth(true));
            if (children.Count == 0)
            {
                GUILayout.Label("Aucun", PlanetFocusTheme.Footer);
            }
            else
            {
                for (int i = 0; i < children.Count; i++)
                {
                    CelestialBody child = children[i];
                    // Null children are skipped, but they still count toward the satellite total
                    // shown above.
                    if (child == null)
                    {
                        continue;
                    }

                    GUILayout.BeginHorizontal();
                    if (Config.ShowBodyIcons)
                    {
                        DrawBodyIconColumn(child);
                    }
                    if (GUILayout.Button(child.bodyName, PlanetFocusTheme.BodyButton, GUILayout.Height(22f), GUILayout.ExpandWidth(true)))
                    {
                        explorerSelectedBody = child;
                        explorerChildrenScroll = Vector2.zero;
                    }
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Space(5f);
            // Bodies flagged as technical have focus disabled.
            bool isTechnicalBody = IsHighConfidenceTechnicalBody(body);
            // previousEnabled is reused here, so the focus button is disabled on top of whatever
            // enabled state the pane had on entry.
            GUI.enabled = !isTechnicalBody;
            if (GUILayout.Button("FOCUS SUR " + body.bodyName.ToUpperInvariant(), PlanetFocusTheme.SelectedBodyButton, GUILayout.Height(28f)))
            {
                this.FocusBodyFromHierarchy(body);
            }
            // The entry enabled state is restored before the explanatory note, so the note is
            // never greyed out.
            GUI.enabled = previousEnabled;
            if (isTechnicalBody)
            {
                GUILayout.Label("Corps technique : focus désactivé", PlanetFocusTheme.Footer);
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// True for every type key except the five listed, including unknown keys.
        /// </summary>
        private bool HasMeaningfulSolidSurface(string effectiveType)
        {
            return effectiveType != "Star"
                && effectiveType != "BlackHole"
                && effectiveType != "Wormhole"
                && effectiveType != "TechnicalBody"
                && effectiveType != "GasGiant";
        }

        /// <summary>
        /// Picks a reference altitude for a low orbit, in the same units as atmosphereDepth and
        /// Radius. Returns 0 for a null body.
        /// </summary>
        private double GetLowOrbitReferenceAltitude(CelestialBody body)
        {
            if (body == null)
            {
                return 0.0;
            }

            if (body.atmosphere)
            {
                double atmosphereHeight = Math.Max(0.0, body.atmosphereDepth);
                // Above an atmosphere, a margin of 10% of its depth is added, at least 5000. For
                // example, a depth of 70000 gives 77000.
                double margin = Math.Max(5000.0, atmosphereHeight * 0.10);
                return atmosphereHeight + margin;
            }

            // Airless bodies use 5% of the radius, at least 5000. A radius of 200000 gives 10000;
            // a radius of 60000 gives 3000, which is raised to 5000.
            return Math.Max(5000.0, body.Radius * 0.05);
        }

        /// <summary>
        /// Formats a positive metre value with the largest unit it reaches: Tm, Gm, Mm, then km and
        /// m. Zero, negative, NaN and infinite values become a dash.
        /// </summary>
        private string FormatDistance(double meters)
        {
            if (meters <= 0.0 || double.IsNaN(meters) || double.IsInfinity(meters))
            {
                return "—";
            }

            double absolute = Math.Abs(meters);
            // For example, 1234567 becomes "1.235 Mm". The number uses the current culture's
            // decimal separator.
            if (absolute >= 1000000000000.0)
            {
                return (meters / 1000000000000.0).ToString("0.###") + " Tm";
            }

            if (absolute >= 1000000000.0)
            {
                return (meters / 1000000000.0).ToString("0.###") + " Gm";
            }

            if (absolute >= 1000000.0)
            {
                return (meters / 1000000.0).ToString("0.###") + " Mm";
            }

            if (absolute >= 1000.0)
            {
                return (meters / 1000.0).ToString("0.##") + " km";
            }

            // Unit selection happens before rounding, so 999.6 m prints as "1000 m" instead of
            // switching to km.
            return meters.ToString("0") + " m";
        }

        /// <summary>
        /// Formats a positive number of seconds as minutes below an hour, hours below a day, and
        /// days ("j") beyond that. Invalid or non-positive values become a dash.
        /// </summary>
        private string FormatDuration(double seconds)
        {
            if (seconds <= 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "—";
            }

            // For example, 45 s gives "0.8 min" and 5400 s gives "1.5 h".
            double minutes = seconds / 60.0;
            if (minutes < 60.0)
            {
                return minutes.ToString("0.#") + " min";
            }

            double hours = seconds / 3600.0;
            if (hours < 24.0)
            {
                return hours.ToString("0.##") + " h";
            }

            // For example, 90000 s is 25 h and prints as "1.04 j".
            return (seconds / 86400.0).ToString("0.##") + " j";
        }

        /// <summary>
        /// Maps an effective type key to its French display label.
        /// </summary>
        private string GetLocalizedBodyType(string effectiveType)
        {
            switch (effectiveType)
            {
                case "Star":
                    return "Étoile";
                case "BlackHole":
                    return "Trou noir";
                case "Wormhole":
                    return "Trou de ver";
                case "TechnicalBody":
                    return "Corps technique";
                case "RockyPlanet":
                    return "Planète rocheuse";
                case "OceanPlanet":
                    return "Planète océanique";
                case "GasGiant":
                    return "Géante gazeuse";
                case "Moon":
                    return "Lune";
                case "OceanMoon":
                    return "Lune océanique";
                // Any other key, including null, is shown as unknown.
                default:
                    return "Inconnu";
            }
        }

        /// <summary>
        /// Draws the main body list inside a panel whose height is fixed to the adaptive value. A
        /// scroll view is used only when the content needs it; otherwise a plain group of the same
        /// height is used.
        /// </summary>
        private void DrawBodyList()
        {
            float adaptiveHeight = GetAdaptiveBodyListHeight();
            int chromeHeight = PlanetFocusTheme.ListPanel.padding.top + PlanetFocusTheme.ListPanel.padding.bottom;
            // The inner list height is the panel height minus its vertical padding, at least 40.
            // For example, 300 with 8 px padding above and below gives 284, or 235 once the 49 px
            // favourite toolbar takes its share.
            float tableScrollHeight = Mathf.Max(40f, adaptiveHeight - chromeHeight);
            GUILayout.BeginVertical(PlanetFocusTheme.ListPanel, GUILayout.Height(adaptiveHeight), GUILayout.MinHeight(adaptiveHeight), GUILayout.MaxHeight(adaptiveHeight), GUILayout.ExpandHeight(false));
            if (ShouldDrawFavoriteToolbar())
            {
                DrawFavoriteStickyToolbar();
                tableScrollHeight = Mathf.Max(40f, tableScrollHeight - 49f);
            }

            // The scrollbar decision is stored in mainListScrollbarVisible, so other code can read
            // it during the same layout pass.
            mainListScrollbarVisible = DoesMainListNeedVerticalScrollbar(tableScrollHeight);
            if (mainListScrollbarVisible)
            {
                scroll = GUILayout.BeginScrollView(scroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(tableScrollHeight), GUILayout.MinHeight(tableScrollHeight), GUILayout.MaxHeight(tableScrollHeight), GUILayout.ExpandHeight(false));
                if (!loaded)
                {
                    DrawLoadingMessage();
                }
                else
                {
                    DrawLoadedBodies();
                }
                GUILayout.EndScrollView();
            }
            else
            {
                // Without a scrollbar, the stored scroll offset is reset, so the list does not
                // reopen partly scrolled if a scrollbar is needed again.
                scroll = Vector2.zero;
                GUILayout.BeginVertical(GUILayout.Height(tableScrollHeight), GUILayout.ExpandWidth(true));
                if (!loaded)
                {
                    DrawLoadingMessage();
                }
                else
                {
                    DrawLoadedBodies();
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Returns a cached copy of the skin's vertical scrollbar style with no background, caching
        /// it in hiddenVerticalScrollbarStyle on first use. The copy is taken from whatever skin is
        /// active at that moment.
        /// </summary>
        private GUIStyle GetHiddenVerticalScrollbarStyle()
        {
            if (hiddenVerticalScrollbarStyle != null)
            {
                return hiddenVerticalScrollbarStyle;
            }

            hiddenVerticalScrollbarStyle = new GUIStyle(GUI.skin.verticalScrollbar);
            hiddenVerticalScrollbarStyle.normal.background = null;
            // The original fixed width is kept, so the invisible bar still reserves the same
            // horizontal space as a visible one.
            hiddenVerticalScrollbarStyle.fixedWidth = GUI.skin.verticalScrollbar.fixedWidth;
            return hiddenVerticalScrollbarStyle;
        }
    }
}

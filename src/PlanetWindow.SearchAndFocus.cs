/*
 * Handles body search, hierarchy lookups, row drawing, and focus and target actions for the planet
 * window. The search text is normalized and used as a cache key. On a miss, every body is scored
 * by BuildSmartSearchResult against its name, parent, system star, type label and aliases, with an
 * edit-distance fallback. The results are sorted and drawn as rows of favorite, icon, focus and
 * target buttons. A focus click sets selectedBody, resets pending day-side state, and hands off to
 * the camera. The anchored vessel button undoes this: it restores the camera state captured on the
 * first body focus and sets the vesselReturnSafety fields with a due time.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using KSP.UI.Screens;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// One scored match. It holds the body, its best score, and the raw (not normalized) type,
        /// system and parent names worked out while scoring.
        /// </summary>
        private sealed class SmartSearchResult
        {
            public CelestialBody Body;
            /// <summary>
            /// Highest score over all matched fields. Only positive scores are kept, and the list
            /// is sorted highest first.
            /// </summary>
            public int Score;
            public string TypeLabel;
            public string SystemName;
            public string ParentName;
        }

        /// <summary>
        /// Walks up the referenceBody chain until IsSystemRoot is true, so a root body returns
        /// itself and a moon returns the root above its planet. It returns null if the chain ends,
        /// points to itself, or loops before a root is found.
        /// </summary>
        private CelestialBody FindSystemStar(CelestialBody body)
        {
            if (body == null)
                return null;

            CelestialBody current = body;
            // Stops cyclic parent chains such as A→B→A, which would otherwise never end the loop.
            var visited = new HashSet<CelestialBody>();

            while (current != null && !visited.Contains(current))
            {
                visited.Add(current);

                if (IsSystemRoot(current))
                    return current;

                CelestialBody parent = current.referenceBody;
                if (parent == null || parent == current)
                    break;

                current = parent;
            }

            return null;
        }
        /// <summary>
        /// Collects bodies that are neither roots nor under any root. They are sorted by
        /// CompareBodiesForHierarchy so they can be listed apart from the star systems.
        /// </summary>
        private List<CelestialBody> GetOrphanBodies()
        {
            List<CelestialBody> orphanBodies = new List<CelestialBody>();

            foreach (CelestialBody body in bodies)
            {
                if (body == null || IsSystemRoot(body) || FindSystemStar(body) != null)
                    continue;

                orphanBodies.Add(body);
            }

            orphanBodies.Sort(CompareBodiesForHierarchy);
            return orphanBodies;
        }
        private void DrawAllBodiesHeader()
        {
            GUILayout.Space(5);
            GUILayout.Label("TOUS LES CORPS", PlanetFocusTheme.Footer);
            GUILayout.Space(3);
        }
        private void DrawNoResultMessage()
        {
            GUILayout.Space(10);
            GUILayout.Label("Aucun corps trouvé", PlanetFocusTheme.Footer);
        }



        /// <summary>
        /// Draws the count header first, then either the empty message or one row per cached
        /// result, in score order.
        /// </summary>
        private void DrawSmartSearchResults()
        {
            List<SmartSearchResult> results = GetCachedSmartSearchResults();
            GUILayout.Label("RÉSULTATS  ·  " + results.Count, PlanetFocusTheme.Footer);
            GUILayout.Space(3);

            if (results.Count == 0)
            {
                DrawNoResultMessage();
                return;
            }

            for (int i = 0; i < results.Count; i++)
                DrawSearchResultRow(results[i]);
        }

        /// <summary>
        /// The cache key is the normalized query plus the body count. "Duna ", "duna" and "Dúna"
        /// therefore share one entry. A change to the bodies that keeps the same count is only
        /// picked up after InvalidateSmartSearchCache.
        /// </summary>
        private List<SmartSearchResult> GetCachedSmartSearchResults()
        {
            string normalized = NormalizeSearchText(searchText);
            if (cachedSmartSearchBodyCount == bodies.Count &&
                string.Equals(cachedSmartSearchQuery, normalized, StringComparison.Ordinal))
                return cachedSmartSearchResults;

            // The cache list instance is cleared and refilled in place, so every caller gets back
            // the same list object.
            cachedSmartSearchResults.Clear();
            List<SmartSearchResult> fresh = BuildSmartSearchResults(searchText);
            if (fresh != null && fresh.Count > 0)
                cachedSmartSearchResults.AddRange(fresh);

            cachedSmartSearchQuery = normalized;
            cachedSmartSearchBodyCount = bodies.Count;
            return cachedSmartSearchResults;
        }

        /// <summary>
        /// A count of -1 can never equal bodies.Count, so the next lookup rebuilds even when the
        /// query is unchanged.
        /// </summary>
        private void InvalidateSmartSearchCache()
        {
            cachedSmartSearchQuery = "";
            cachedSmartSearchBodyCount = -1;
            cachedSmartSearchResults.Clear();
        }

        private List<SmartSearchResult> BuildSmartSearchResults(string rawSearch)
        {
            List<SmartSearchResult> results = new List<SmartSearchResult>();
            // Trimming happens inside normalization, so a whitespace-only query becomes empty and
            // returns no results.
            string query = NormalizeSearchText(rawSearch);

            if (string.IsNullOrEmpty(query))
                return results;

            foreach (CelestialBody body in bodies)
            {
                if (body == null) continue;
                SmartSearchResult result = BuildSmartSearchResult(body, query);
                if (result == null || result.Score <= 0) continue;
                results.Add(result);
            }

            // Sorts by score, highest first. Equal scores are ordered by body name, ordinal and
            // case-insensitive, so the list order is the same from frame to frame.
            results.Sort(delegate(SmartSearchResult first, SmartSearchResult second)
            {
                int scoreCompare = second.Score.CompareTo(first.Score);
                if (scoreCompare != 0) return scoreCompare;
                return string.Compare(first.Body != null ? first.Body.bodyName : "",
                                      second.Body != null ? second.Body.bodyName : "",
                                      StringComparison.OrdinalIgnoreCase);
            });

            return results;
        }

        /// <summary>
        /// Takes the best of the tiered field scores. Any name match (at least 900) beats every
        /// other field, and parent beats system, type and aliases. For example, the query "kerbin"
        /// against a moon whose parent is Kerbin gives an exact parent match worth 760. A body with
        /// no direct match can still score through the fuzzy step.
        /// </summary>
        private SmartSearchResult BuildSmartSearchResult(CelestialBody body, string query)
        {
            if (body == null)
                return null;

            string bodyName = NormalizeSearchText(body.bodyName);
            string typeName = GetEffectiveBodyType(body);
            string typeLabel = GetLocalizedBodyType(typeName);
            string typeSearch = NormalizeSearchText(typeLabel);

            CelestialBody systemStarBody = FindSystemStar(body);
            string systemName = systemStarBody != null ? systemStarBody.bodyName : "";
            string systemSearch = NormalizeSearchText(systemName);

            // A body that is its own reference gets an empty parent, so it cannot match on its own
            // name through the parent field.
            string parentName = body.referenceBody != null && body.referenceBody != body
                ? body.referenceBody.bodyName
                : "";
            string parentSearch = NormalizeSearchText(parentName);

            int score = 0;

            score = Math.Max(score, ScoreSearchField(bodyName, query, 1200, 1050, 900));
            score = Math.Max(score, ScoreSearchField(parentSearch, query, 760, 710, 650));
            score = Math.Max(score, ScoreSearchField(systemSearch, query, 700, 660, 610));
            score = Math.Max(score, ScoreSearchField(typeSearch, query, 620, 580, 540));

            string aliases = GetSearchAliases(body);
            score = Math.Max(score, ScoreSearchField(aliases, query, 560, 530, 500));

            // Fuzzy matching runs only when nothing matched and the query has at least three
            // characters. Up to one edit is allowed, or two edits for queries of eight or more
            // characters. The whole name scores 430 minus 30 per edit, so "dina" against "duna"
            // (distance 1) gives 400. Both fuzzy tiers stay below the lowest direct score of 500.
            if (score == 0 && query.Length >= 3)
            {
                int distance = LevenshteinDistance(bodyName, query);
                int allowedDistance = query.Length >= 8 ? 2 : 1;

                if (distance <= allowedDistance)
                    score = 430 - (distance * 30);
                else
                {
                    // Splits the normalized name on spaces, hyphens and underscores so a single
                    // word of a multi-word name can fuzzy-match. The loop keeps the best word
                    // score, 400 minus 30 per edit.
                    string[] words = bodyName.Split(new char[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < words.Length; i++)
                    {
                        distance = LevenshteinDistance(words[i], query);
                        if (distance <= allowedDistance)
                            score = Math.Max(score, 400 - (distance * 30));
                    }
                }
            }

            if (score <= 0)
                return null;

            return new SmartSearchResult
            {
                Body = body,
                Score = score,
                TypeLabel = typeLabel,
                SystemName = systemName,
                ParentName = parentName
            };
        }

        /// <summary>
        /// Returns the exact, prefix or contains score, checked in that order. Both strings are
        /// expected to be normalized already. An empty field scores 0, so bodies with no parent or
        /// system never match through those fields.
        /// </summary>
        private int ScoreSearchField(string field, string query, int exactScore, int prefixScore, int containsScore)
        {
            if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(query))
                return 0;

            if (field == query)
                return exactScore;

            if (field.StartsWith(query))
                return prefixScore;

            if (field.IndexOf(query) >= 0)
                return containsScore;

            return 0;
        }

        /// <summary>
        /// Gives a fixed keyword string for each effective type, in French and English with accents
        /// already removed, so that normalized queries can match it. The string is scored as one
        /// field, so partial words count under the contains tier; for example, "gaz" reaches gas
        /// giants. Types not listed fall back to the default keywords.
        /// </summary>
        private string GetSearchAliases(CelestialBody body)
        {
            if (body == null)
                return "";

            string typeName = GetEffectiveBodyType(body);

            switch (typeName)
            {
                case "Star":
                    return "etoile soleil star sun";
                case "BlackHole":
                    return "trou noir black hole singularite";
                case "Wormhole":
                    return "trou de ver wormhole portail";
                case "TechnicalBody":
                    return "corps technique technical node noeud systeme";
                case "RockyPlanet":
                    return "planete rocheuse roche rock rocky solide";
                case "OceanPlanet":
                    return "planete oceanique ocean eau water oceanic";
                case "GasGiant":
                    return "geante gazeuse gaz gas giant";
                case "Moon":
                    return "lune satellite moon";
                case "OceanMoon":
                    return "lune oceanique ocean eau water moon";
                default:
                    return "inconnu unknown special";
            }
        }

        /// <summary>
        /// Trims and lowercases with invariant culture, then decomposes to FormD. Non-spacing marks
        /// are dropped and the text is recomposed to FormC, so "Planète " becomes "planete". Null
        /// or empty input returns an empty string.
        /// </summary>
        private string NormalizeSearchText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            string normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            System.Text.StringBuilder builder = new System.Text.StringBuilder(normalized.Length);

            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    builder.Append(c);
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Edit distance with the standard dynamic program, keeping only two rows. Time is length
        /// times length and memory is one row. For example, "duna" against "dina" gives 1.
        /// </summary>
        private int LevenshteinDistance(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
                return string.IsNullOrEmpty(second) ? 0 : second.Length;

            if (string.IsNullOrEmpty(second))
                return first.Length;

            int[] previous = new int[second.Length + 1];
            int[] current = new int[second.Length + 1];

            // The first row is the cost of building each prefix of the second string from an empty
            // string.
            for (int j = 0; j <= second.Length; j++)
                previous[j] = j;

            for (int i = 1; i <= first.Length; i++)
            {
                current[0] = i;

                for (int j = 1; j <= second.Length; j++)
                {
                    int cost = first[i - 1] == second[j - 1] ? 0 : 1;
                    int deletion = previous[j] + 1;
                    int insertion = current[j - 1] + 1;
                    int replacement = previous[j - 1] + cost;
                    current[j] = Math.Min(Math.Min(deletion, insertion), replacement);
                }

                // Swapping the arrays makes previous hold the row just finished, which is why the
                // result is read from previous. Each row fills current completely, from column 0
                // and then 1 to the end, so no stale values are left behind.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[second.Length];
        }

        /// <summary>
        /// Uses the same column layout as DrawBodyRow, but first skips a null result or body. The
        /// call order sets the columns from left to right.
        /// </summary>
        private void DrawSearchResultRow(SmartSearchResult result)
        {
            if (result == null || result.Body == null)
                return;

            CelestialBody body = result.Body;

            GUILayout.BeginHorizontal();

            DrawFavoriteButton(body);

            if (Config.ShowBodyIcons)
                DrawBodyIconColumn(body);

            DrawFocusButton(body);
            DrawTargetButton(body);

            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// A blank or whitespace search matches every body. Otherwise it uses the same scoring as
        /// the result list, but without the cache, so it rescores on every call.
        /// </summary>
        private bool BodyMatchesSearch(CelestialBody body)
        {
            if (body == null)
                return false;

            if (string.IsNullOrWhiteSpace(searchText))
                return true;

            return BuildSmartSearchResult(body, NormalizeSearchText(searchText)) != null;
        }
        /// <summary>
        /// Has no null check, so callers must pass a body: DrawFavoriteButton reads its name
        /// straight away.
        /// </summary>
        private void DrawBodyRow(CelestialBody body)
        {
            GUILayout.BeginHorizontal();

            DrawFavoriteButton(body);

            if (Config.ShowBodyIcons)
                DrawBodyIconColumn(body);

            DrawFocusButton(body);
            DrawTargetButton(body);

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The button has no content, and the star icon is drawn over it using the rect
        /// GUILayoutUtility.GetLastRect returns, so that call must come right after the Button. The
        /// toggle runs after drawing, so the new icon appears on the next GUI pass. The log records
        /// the state after the toggle.
        /// </summary>
        private void DrawFavoriteButton(CelestialBody body)
        {
            Texture2D icon = Config.IsFavorite(body.bodyName)
                ? PlanetFocusTheme.FavoriteOnTexture
                : PlanetFocusTheme.FavoriteOffTexture;

            bool clicked = GUILayout.Button(
                GUIContent.none,
                PlanetFocusTheme.BodyButton,
                GUILayout.Width(FavoriteButtonWidth),
                GUILayout.Height(BodyRowHeight)
            );

            Rect buttonRect = GUILayoutUtility.GetLastRect();
            DrawCenteredTexture(buttonRect, icon, 18);

            if (clicked)
            {
                Config.ToggleFavorite(body.bodyName);
                WritePlanetFocusLog("FAVORITE | " + body.bodyName + " | Enabled=" + Config.IsFavorite(body.bodyName));
            }
        }

        /// <summary>
        /// An empty Label reserves the column first, so the row keeps its width even when no icon
        /// is drawn.
        /// </summary>
        private void DrawBodyIconColumn(CelestialBody body)
        {
            GUILayout.Label(
                GUIContent.none,
                GUILayout.Width(BodyIconColumnWidth),
                GUILayout.Height(BodyRowHeight)
            );

            Rect iconRect = GUILayoutUtility.GetLastRect();

            BodyCategory category = BodyClassifier.Classify(body);
            Texture2D icon;

            // Icon priority is technical body first, then black hole, then wormhole, and only then
            // the icon for the classified category.
            if (IsHighConfidenceTechnicalBody(body))
                icon = PlanetFocusTheme.TechnicalBodyIcon;
            else if (SpecialBodyDetector.IsBlackHole(body))
                icon = PlanetFocusTheme.BlackHoleIcon;
            else if (SpecialBodyDetector.IsWormhole(body))
                icon = PlanetFocusTheme.WormholeIcon;
            else
                icon = PlanetFocusTheme.GetBodyIcon(category);

            if (icon == null)
                return;

            // Centers the icon in the column. For example, a 40-wide column with a 24-wide icon
            // places the icon 8 in from the left.
            GUI.DrawTexture(
                new Rect(
                    iconRect.x + ((iconRect.width - BodyIconSize) * 0.5f),
                    iconRect.y + ((iconRect.height - BodyIconSize) * 0.5f),
                    BodyIconSize,
                    BodyIconSize
                ),
                icon,
                ScaleMode.ScaleToFit,
                true
            );
        }



        /// <summary>
        /// Fills in a delta-v route only while the explorer is open with explorerMode equal to 2
        /// and no route pick is armed. The route runs from the active vessel's body to the newly
        /// focused body, and is skipped when the two are the same.
        /// </summary>
        private void UpdateDeltaVRouteFromFocus(CelestialBody focusedBody)
        {
            if (focusedBody == null) return;
            if (deltaVRoutePickArmed) return;
            if (!explorerOpen) return;
            if (explorerMode != 2) return;

            CelestialBody activeBody = GetActiveVesselNavigationBody();
            if (activeBody == null || activeBody == focusedBody)
                return;

            deltaVRouteStart = activeBody;
            deltaVRouteEnd = focusedBody;

            WritePlanetFocusLog(
                "DELTAV_FOCUS_AUTOROUTE | Start=" + activeBody.bodyName +
                " | End=" + focusedBody.bodyName
            );
        }
        /// <summary>
        /// Refuses technical bodies and logs the reason. Otherwise it updates the selection,
        /// history and explorer state before moving the camera.
        /// </summary>
        private void FocusBodyFromHierarchy(CelestialBody body)
        {
            if (body == null)
                return;

            string technicalBodyReason;
            if (IsHighConfidenceTechnicalBody(body, out technicalBodyReason))
            {
                WritePlanetFocusLog(
                    "FOCUS_BODY_BLOCKED | " + body.bodyName +
                    " | TechnicalBody=True | Reason=" + technicalBodyReason
                );
                return;
            }

            // Camera state is captured only on the step from vessel view (no selectedBody) to a
            // body. This lets the vessel button restore the view from before the first body focus,
            // not one from a body in between.
            if (selectedBody == null)
                CaptureVesselMapCameraState();

            selectedBody = body;
            SetExplorerContextFromBody(body);
            orbitalDataExpanded = false;

            // suppressNavigationHistoryRecord lets a caller refocus a body without adding another
            // history entry.
            if (!suppressNavigationHistoryRecord)
                RecordNavigationHistory(body);

            if (explorerOpen)
                explorerSelectedBody = body;

            UpdateDeltaVRouteFromFocus(body);

            // Raising the serial and clearing every pending day-side retry, verify and post-frame
            // slot stops work queued for the earlier focus from acting on this body.
            daySideFocusSerial++;
            daySideRetryPending = false;
            daySideRetryBody = null;
            postAutoFrameDaySidePending = false;
            postAutoFrameDaySideBody = null;
            daySideVerifyPending = false;
            daySideVerifyBody = null;
            daySideVerifyDesiredDirection = Vector3.zero;

            string bodyName = body.bodyName;
            lastAction = "FocusBody:" + bodyName;
            WritePlanetFocusLog("FOCUS_BODY_REQUEST | " + bodyName + " | VerboseDiagnostics=" + VerboseDiagnostics);
            LogState("BeforeFocusBody");

            // If the camera focus or the scheduling throws, the error goes to both logs. The
            // selection and explorer changes made above are not rolled back.
            try
            {
                CameraController.Focus(body);
                ScheduleAutoFrameBody(body);
                WritePlanetFocusLog("FOCUS_BODY_OK | " + bodyName + " | AutoFrameScheduled=True | CameraDiagnosticArmed=False");
            }
            catch (Exception e)
            {
                WritePlanetFocusLog("ERROR | FOCUS_BODY | " + bodyName + " | " + e.GetType().Name + " | " + e.Message + " | Stack=" + e.StackTrace);
                Debug.LogError("[PlanetFocus] Focus body error: " + e);
            }
        }
        private void DrawFocusButton(CelestialBody body)
        {
            DrawFocusButton(body, null);
        }

        /// <summary>
        /// Technical bodies are drawn as a disabled button. GUI.enabled is saved and restored so
        /// the controls drawn after it stay enabled.
        /// </summary>
        private void DrawFocusButton(CelestialBody body, string displayLabel)
        {
            if (IsHighConfidenceTechnicalBody(body))
            {
                bool oldEnabled = GUI.enabled;
                GUI.enabled = false;
                GUILayout.Button(body.bodyName, PlanetFocusTheme.TechnicalBodyButton, GUILayout.Height(BodyRowHeight), GUILayout.ExpandWidth(true));
                GUI.enabled = oldEnabled;
                return;
            }
            bool isSelected = selectedBody == body;
            bool isActiveVesselBody = IsActiveVesselBody(body);

            string label = string.IsNullOrEmpty(displayLabel) ? body.bodyName : displayLabel;
            // The selected body gets a marker prefix and the selected style. A non-empty
            // displayLabel replaces the body name.
            if (isSelected)
                label = "▶  " + label;

            GUIStyle style = isSelected
                ? PlanetFocusTheme.SelectedBodyButton
                : PlanetFocusTheme.BodyButton;

            bool clicked = GUILayout.Button(label, style, GUILayout.Height(BodyRowHeight), GUILayout.ExpandWidth(true));
            Rect buttonRect = GUILayoutUtility.GetLastRect();

            // The vessel icon is inset 5 from the button's right edge and centered vertically. It
            // appears only when this body is the active vessel's mainBody and the option is on.
            if (isActiveVesselBody && Config.ShowActiveBodyIndicator && PlanetFocusTheme.VesselTexture != null)
            {
                GUI.DrawTexture(
                    new Rect(
                        buttonRect.xMax - VesselIconSize - 5f,
                        buttonRect.y + ((buttonRect.height - VesselIconSize) * 0.5f),
                        VesselIconSize,
                        VesselIconSize
                    ),
                    PlanetFocusTheme.VesselTexture,
                    ScaleMode.ScaleToFit,
                    true
                );
            }

            if (!clicked)
                return;

            FocusBodyFromHierarchy(body);
        }

        private void DrawTargetButton(CelestialBody body)
        {
            if (body == null)
                return;

            // A disabled placeholder of the same width keeps the target column aligned on rows for
            // technical bodies.
            if (IsHighConfidenceTechnicalBody(body))
            {
                bool oldEnabled = GUI.enabled;
                GUI.enabled = false;
                GUILayout.Button(
                    GUIContent.none,
                    PlanetFocusTheme.BodyButton,
                    GUILayout.Width(TargetButtonWidth),
                    GUILayout.Height(BodyRowHeight)
                );
                GUI.enabled = oldEnabled;
                return;
            }

            bool isTargeted = IsCurrentTarget(body);

            GUIStyle style = isTargeted
                ? PlanetFocusTheme.SelectedBodyButton
                : PlanetFocusTheme.BodyButton;

            bool clicked = GUILayout.Button(
                GUIContent.none,
                style,
                GUILayout.Width(TargetButtonWidth),
                GUILayout.Height(BodyRowHeight)
            );

            Rect buttonRect = GUILayoutUtility.GetLastRect();
            DrawCenteredTexture(
                buttonRect,
                isTargeted ? PlanetFocusTheme.FocusTexture : PlanetFocusTheme.FocusInactiveTexture,
                18
            );

            if (!clicked)
                return;

            ToggleBodyTarget(body);
        }

        /// <summary>
        /// Compares the active vessel's target with the body cast to ITargetable. A missing
        /// FlightGlobals or vessel, or any exception, counts as not targeted.
        /// </summary>
        private bool IsCurrentTarget(CelestialBody body)
        {
            if (body == null || FlightGlobals.fetch == null)
                return false;

            try
            {
                Vessel activeVessel = FlightGlobals.ActiveVessel;
                return activeVessel != null && activeVessel.targetObject == (ITargetable)body;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the target as chosen by the user and ends any pending startup target reset.
        /// wasTargeted is read before SetVesselTarget, so a click clears the current target or sets
        /// this body as the target.
        /// </summary>
        private void ToggleBodyTarget(CelestialBody body)
        {
            if (body == null || FlightGlobals.fetch == null)
                return;

            try
            {
                sessionBodyTargetChosenByUser = true;
                startupBodyTargetResetPending = false;
                startupBodyTargetResetComplete = true;
                bool wasTargeted = IsCurrentTarget(body);

                FlightGlobals.fetch.SetVesselTarget(
                    wasTargeted ? null : (ITargetable)body,
                    false
                );

                lastAction = wasTargeted
                    ? "TargetClear:" + body.bodyName
                    : "TargetBody:" + body.bodyName;

                WritePlanetFocusLog(
                    "TARGET | " + body.bodyName +
                    " | Enabled=" + (!wasTargeted)
                );
            }
            catch (Exception e)
            {
                WritePlanetFocusLog(
                    "ERROR | TARGET | " + body.bodyName +
                    " | " + e.GetType().Name +
                    " | " + e.Message
                );

                Debug.LogError("[PlanetFocus] Target body error: " + e);
            }
        }
        /// <summary>
        /// True only when the active vessel's mainBody is this body. Returns false when there is no
        /// active vessel.
        /// </summary>
        private bool IsActiveVesselBody(CelestialBody body)
        {
            if (body == null)
                return false;

            Vessel activeVessel = FlightGlobals.ActiveVessel;
            if (activeVessel == null)
                return false;

            return activeVessel.mainBody == body;
        }



        /// <summary>
        /// The button is placed at absolute window coordinates above the bottom margin, 12 narrower
        /// than the window. A click returns from body view to the active vessel.
        /// </summary>
        private void DrawAnchoredVesselButton()
        {
            Rect anchoredButtonRect = new Rect(
                VesselButtonSideMargin,
                windowRect.height - VesselButtonBottomMargin - VesselButtonHeight,
                windowRect.width - 12f,
                VesselButtonHeight
            );

            bool clicked = GUI.Button(anchoredButtonRect, "FOCUS VAISSEAU ACTIF", PlanetFocusTheme.VesselButton);

            if (PlanetFocusTheme.VesselTexture != null)
            {
                GUI.DrawTexture(
                    new Rect(
                        anchoredButtonRect.x + 30f,
                        anchoredButtonRect.y + ((anchoredButtonRect.height - VesselIconSize) * 0.5f),
                        VesselIconSize,
                        VesselIconSize
                    ),
                    PlanetFocusTheme.VesselTexture,
                    ScaleMode.ScaleToFit,
                    true
                );
            }

            if (!clicked)
                return;

            // Clearing selectedBody marks a return to vessel view, which makes the next body focus
            // capture the camera state again.
            selectedBody = null;
            orbitalDataExpanded = false;
            lastActiveVessel = FlightGlobals.ActiveVessel;

            // With the explorer open, it switches the explorer to the vessel's body instead of
            // closing it. Otherwise both explorer body fields are cleared.
            if (explorerOpen && lastActiveVessel != null && lastActiveVessel.mainBody != null)
            {
                SetExplorerContextFromBody(lastActiveVessel.mainBody);
                WritePlanetFocusLog(
                    "EXPLORER_VESSEL_CONTEXT | Body=" + lastActiveVessel.mainBody.bodyName +
                    " | ExplorerKeptOpen=True"
                );
            }
            else
            {
                explorerContextBody = null;
                explorerSelectedBody = null;
            }

            string vesselName = lastActiveVessel != null ? lastActiveVessel.vesselName : "None";
            lastAction = "FocusVessel:" + vesselName;
            WritePlanetFocusLog("FOCUS_VESSEL_REQUEST | " + vesselName);
            LogState("BeforeFocusVessel");

            // The order matters: the camera focuses the vessel, then the captured map camera state
            // is restored, and only then are the auto-frame and the safety check scheduled.
            try
            {
                CameraController.FocusVessel();
                RestoreVesselMapCameraState();
                ScheduleAutoFrameVessel();
                ScheduleVesselReturnSafety(lastActiveVessel);
                WritePlanetFocusLog(
                    "FOCUS_VESSEL_OK | " + vesselName +
                    " | CameraStateRestore=" + vesselMapCameraStateCaptured +
                    " | AutoFrameScheduled=True"
                );
            }
            catch (Exception e)
            {
                WritePlanetFocusLog("ERROR | FOCUS_VESSEL | " + vesselName + " | " + e.GetType().Name + " | " + e.Message + " | Stack=" + e.StackTrace);
                Debug.LogError("[PlanetFocus] Focus vessel error: " + e);
            }
        }

        /// <summary>
        /// Clears all safety fields first, so a null vessel leaves nothing pending.
        /// </summary>
        private void ScheduleVesselReturnSafety(Vessel vessel)
        {
            vesselReturnSafetyPending = false;
            vesselReturnSafetyDistance = 0f;
            vesselReturnSafetyName = "";
            vesselReturnSafetySituation = "";
            vesselReturnSafetyBody = "";

            if (vessel == null)
                return;

            CelestialBody body = vessel.mainBody;
            string situation = vessel.situation.ToString();
            // The base distance is the larger of the map camera's minDistance times
            // AutoFrameVesselFactor and 28.5. If the camera lookup throws, it stays at 28.5.
            float baseDistance = 28.5f;

            try
            {
                PlanetariumCamera cam = MapView.MapCamera;
                if (cam != null)
                    baseDistance = Mathf.Max(cam.minDistance * AutoFrameVesselFactor, 28.5f);
            }
            catch { baseDistance = 28.5f; }

            bool surfaceMode = vessel.situation == Vessel.Situations.LANDED ||
                               vessel.situation == Vessel.Situations.SPLASHED ||
                               vessel.situation == Vessel.Situations.PRELAUNCH;

            float safetyDistance = baseDistance;
            if (surfaceMode && body != null)
            {
                // For vessels on the surface, the body radius divided by 10000 is clamped to
                // 60–180. A radius of 600000 gives 60, and 6000000 gives 600, which clamps to 180.
                float surfaceSafety = Mathf.Clamp((float)(body.Radius / 10000.0), 60f, 180f);
                safetyDistance = Mathf.Max(baseDistance, surfaceSafety);
            }

            vesselReturnSafetyPending = true;
            // The due time uses unscaled time, so the 0.45 s delay is not stretched or paused by
            // Time.timeScale.
            vesselReturnSafetyAt = Time.unscaledTime + 0.45f;
            vesselReturnSafetyDistance = safetyDistance;
            vesselReturnSafetyName = vessel.vesselName;
            vesselReturnSafetySituation = situation;
            vesselReturnSafetyBody = body != null ? body.bodyName : "None";

            WritePlanetFocusLog(
                "VESSEL_RETURN_SAFETY_SCHEDULE | Vessel=" + vesselReturnSafetyName +
                " | Situation=" + vesselReturnSafetySituation +
                " | Body=" + vesselReturnSafetyBody +
                " | SurfaceMode=" + surfaceMode +
                " | BaseDistance=" + baseDistance +
                " | SafetyDistance=" + safetyDistance +
                " | Delay=0.45"
            );
        }
    }
}

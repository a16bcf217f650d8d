/*
 * Renders the window's main body list and keeps the state behind it. DrawLoadedBodies picks the
 * path each frame. Non-blank searchText hands everything to the smart search results. Otherwise an
 * optional favorites block, ordered by system, name, type or manual order, comes first, followed
 * by either a flat list or star systems under collapsible headers. Collapsed header keys live in
 * collapsedHierarchyNodes and are mirrored into Config and saved;
 * RestoreOrInitializeHierarchyState loads or seeds them from the current bodies. A lazily rebuilt
 * cache of systems, children and descendant counts serves the explorer and the scrollbar estimate,
 * which predicts content height from 27-pixel rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Predicts whether the list will overflow the viewport without laying it out, by counting
        /// rows and multiplying by 27 pixels. Example: with search active and 4 smart results, the
        /// height is 27 + 4 × 27 = 135, which exceeds a 120-pixel viewport and returns true.
        /// </summary>
        private bool DoesMainListNeedVerticalScrollbar(float viewportHeight)
        {
            // Nothing is counted before loading finishes, so no scrollbar is requested while only
            // the loading state exists.
            if (!loaded)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // With search text only the smart results are listed, so their cached count alone
                // decides the height, plus one extra 27-pixel row.
                int smartResultCount = GetCachedSmartSearchResults().Count;
                float smartContentHeight = 27f + (smartResultCount * 27f);

                return smartContentHeight > viewportHeight;
            }

            int estimatedRowCount = 0;

            if (Config.ShowFavorites)
            {
                // Favorites add one row per body, and in System sort mode one more per system
                // section label, matching what DrawFavoriteBodies emits. Example: 5 favorites
                // across 2 systems count as 7 rows.
                int favoriteCount = CountFavoriteBodies();

                if (favoriteCount > 0)
                {
                    estimatedRowCount += favoriteCount;

                    if (string.Equals(
                        Config.FavoriteSortMode,
                        "System",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        estimatedRowCount += CountFavoriteSystems();
                    }
                }
            }

            if (Config.HierarchicalSystems)
            {
                // Each non-null star adds its header row. An expanded system also adds the star's
                // own row and every descendant from the cached count; a collapsed one adds only
                // the header.
                List<CelestialBody> stars = GetSystemStars();

                for (int i = 0; i < stars.Count; i++)
                {
                    CelestialBody star = stars[i];

                    if (star == null)
                    {
                        continue;
                    }

                    estimatedRowCount++;

                    string systemKey = GetHierarchyKey("system", star);

                    if (!collapsedHierarchyNodes.Contains(systemKey))
                    {
                        estimatedRowCount++;
                        estimatedRowCount += CountExplorerHierarchyDescendants(star);
                    }
                }
            }
            else
            {
                // The flat layout is estimated from the total number of loaded bodies.
                estimatedRowCount += bodies.Count;
            }

            // Six pixels of padding plus 27 per row: 10 rows give 276, which must be strictly
            // greater than the viewport height to require a scrollbar.
            float estimatedContentHeight = 6f + (estimatedRowCount * 27f);

            return estimatedContentHeight > viewportHeight;
        }

        /// <summary>
        /// Memoized total of all non-star descendants below a body, stored per body in
        /// explorerHierarchyDescendantCountCache. EnsureExplorerHierarchyCache may clear that
        /// dictionary, so it has to run before the lookup. A null body yields 0 and is not cached.
        /// </summary>
        private int CountExplorerHierarchyDescendants(CelestialBody parent)
        {
            if (parent == null)
            {
                return 0;
            }

            EnsureExplorerHierarchyCache();

            int cachedCount;

            if (explorerHierarchyDescendantCountCache.TryGetValue(parent, out cachedCount))
            {
                return cachedCount;
            }

            cachedCount = CountExplorerHierarchyDescendantsUncached(parent, 0);
            explorerHierarchyDescendantCountCache[parent] = cachedCount;

            return cachedCount;
        }

        /// <summary>
        /// Recursive count over the cached direct children: each non-null child counts as one plus
        /// its own descendants. Example: a planet with two moons, one of which has a sub-moon,
        /// gives 2 + 1 = 3. Past depth 64 the recursion returns 0, so it never goes deeper than 64
        /// levels, whatever the parent links look like.
        /// </summary>
        private int CountExplorerHierarchyDescendantsUncached(
            CelestialBody parent,
            int depth)
        {
            if (parent == null || depth > 64)
            {
                return 0;
            }

            int count = 0;

            List<CelestialBody> children =
                GetExplorerCachedDirectChildren(parent, false);

            for (int i = 0; i < children.Count; i++)
            {
                CelestialBody child = children[i];

                if (child == null)
                {
                    continue;
                }

                count++;

                count += CountExplorerHierarchyDescendantsUncached(
                    child,
                    depth + 1);
            }

            return count;
        }

        private void DrawLoadingMessage()
        {
            GUILayout.Label("Chargement...", PlanetFocusTheme.Footer);
        }

        /// <summary>
        /// Search text overrides every other layout. Otherwise favorites come first, with a 5-pixel
        /// gap only when that block actually drew something, then the hierarchical or flat list.
        /// </summary>
        private void DrawLoadedBodies()
        {
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                DrawSmartSearchResults();
                return;
            }

            // The short-circuit keeps DrawFavoriteBodies from running at all when favorites are
            // switched off.
            bool favoritesDisplayed = Config.ShowFavorites && DrawFavoriteBodies();

            if (favoritesDisplayed)
            {
                GUILayout.Space(5f);
            }

            if (Config.HierarchicalSystems)
            {
                DrawHierarchicalBodies();
                return;
            }

            DrawClassicBodies(favoritesDisplayed);
        }

        /// <summary>
        /// Flat list in the order of bodies. Favorites are skipped while ShowFavorites is on
        /// because they were already drawn above, and the all-bodies header appears only when a
        /// favorites block precedes it.
        /// </summary>
        private void DrawClassicBodies(bool favoritesDisplayed)
        {
            int visibleCount = 0;

            if (favoritesDisplayed)
            {
                DrawAllBodiesHeader();
            }

            foreach (CelestialBody body in bodies)
            {
                if (Config.ShowFavorites && Config.IsFavorite(body.bodyName))
                {
                    continue;
                }

                if (!BodyMatchesSearch(body))
                {
                    continue;
                }

                visibleCount++;

                DrawBodyRow(body);
            }

            // A drawn favorites block counts as visible content, so the no-result message appears
            // only when both the favorites and the flat list are empty.
            if (favoritesDisplayed)
            {
                visibleCount++;
            }

            if (visibleCount == 0)
            {
                DrawNoResultMessage();
            }
        }

        /// <summary>
        /// The sticky favorites toolbar needs favorites enabled, no search text and at least one
        /// favorite body; during a search the smart results replace the favorites block entirely.
        /// </summary>
        private bool ShouldDrawFavoriteToolbar()
        {
            if (!Config.ShowFavorites || !string.IsNullOrWhiteSpace(searchText))
            {
                return false;
            }

            return CountFavoriteBodies() > 0;
        }

        /// <summary>
        /// Stacks the favorites title above the row of sort buttons, with small fixed gaps.
        /// </summary>
        private void DrawFavoriteStickyToolbar()
        {
            GUILayout.BeginVertical();

            GUILayout.Label(
                "★ FAVORIS",
                PlanetFocusTheme.Footer);

            GUILayout.Space(1f);

            DrawFavoriteSortControls();

            GUILayout.Space(2f);

            GUILayout.EndVertical();

        }

        /// <summary>
        /// Draws favorites that pass the search filter, in the current sort order, and reports
        /// whether any were drawn. DrawLoadedBodies uses that result for spacing, and
        /// DrawClassicBodies uses it for its header and the empty-result check.
        /// </summary>
        private bool DrawFavoriteBodies()
        {
            List<CelestialBody> favorites = GetVisibleFavoriteBodies();

            if (favorites.Count == 0)
            {
                return false;
            }

            SortFavoriteBodies(favorites);

            string currentSection = null;

            for (int i = 0; i < favorites.Count; i++)
            {
                CelestialBody body = favorites[i];

                // In System mode a section label is emitted whenever the star name changes; this
                // relies on SortFavoriteBodies keeping each system's bodies together. Bodies
                // without a system star fall under AUTRES, and every section after the first is
                // preceded by a 2-pixel gap.
                if (string.Equals(
                    Config.FavoriteSortMode,
                    "System",
                    StringComparison.OrdinalIgnoreCase))
                {
                    CelestialBody star = FindSystemStar(body);

                    string sectionName = star != null
                        ? star.bodyName
                        : "AUTRES";

                    if (!string.Equals(
                        currentSection,
                        sectionName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        if (currentSection != null)
                        {
                            GUILayout.Space(2f);
                        }

                        GUILayout.Label(
                            "SYSTÈME " + sectionName.ToUpperInvariant(),
                            PlanetFocusTheme.Footer);

                        currentSection = sectionName;
                    }
                }

                // Manual mode swaps in rows with up and down arrows instead of the normal row.
                if (string.Equals(
                    Config.FavoriteSortMode,
                    "Manual",
                    StringComparison.OrdinalIgnoreCase))
                {
                    DrawManualFavoriteRow(body);
                    continue;
                }

                DrawBodyRow(body);
            }

            return true;
        }

        /// <summary>
        /// Draws a manual-order favorite row: two 22-pixel arrow buttons, then the usual favorite
        /// toggle, optional icon, focus and target controls.
        /// </summary>
        private void DrawManualFavoriteRow(
            CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            GUILayout.BeginHorizontal();

            bool moveUp = GUILayout.Button(
                "↑",
                PlanetFocusTheme.BodyButton,
                GUILayout.Width(22f),
                GUILayout.Height(BodyRowHeight));

            bool moveDown = GUILayout.Button(
                "↓",
                PlanetFocusTheme.BodyButton,
                GUILayout.Width(22f),
                GUILayout.Height(BodyRowHeight));

            DrawFavoriteButton(body);

            if (Config.ShowBodyIcons)
            {
                DrawBodyIconColumn(body);
            }

            DrawFocusButton(body);
            DrawTargetButton(body);

            GUILayout.EndHorizontal();

            // The move is applied only after EndHorizontal, so the row's layout group is closed
            // before the order changes. A move appears once the list is sorted again, and only a
            // move that MoveFavorite reports as done is logged.
            if (moveUp)
            {
                if (Config.MoveFavorite(body.bodyName, -1))
                {
                    WritePlanetFocusLog(
                        "FAVORITE_ORDER | " +
                        body.bodyName +
                        " | Move=Up");
                }
            }
            else if (moveDown)
            {
                if (Config.MoveFavorite(body.bodyName, 1))
                {
                    WritePlanetFocusLog(
                        "FAVORITE_ORDER | " +
                        body.bodyName +
                        " | Move=Down");
                }
            }
        }

        /// <summary>
        /// Collects favorite bodies in the order of bodies, skipping nulls and those rejected by
        /// BodyMatchesSearch; the caller sorts the result.
        /// </summary>
        private List<CelestialBody> GetVisibleFavoriteBodies()
        {
            List<CelestialBody> favorites =
                new List<CelestialBody>();

            foreach (CelestialBody body in bodies)
            {
                if (body == null)
                {
                    continue;
                }

                if (!Config.IsFavorite(body.bodyName))
                {
                    continue;
                }

                if (!BodyMatchesSearch(body))
                {
                    continue;
                }

                favorites.Add(body);
            }

            return favorites;
        }

        /// <summary>
        /// One button per sort mode. Each mode string must match the comparisons in
        /// SortFavoriteBodies and DrawFavoriteBodies.
        /// </summary>
        private void DrawFavoriteSortControls()
        {
            GUILayout.BeginHorizontal();

            DrawFavoriteSortButton("SYST.", "System");
            DrawFavoriteSortButton("NOM", "Name");
            DrawFavoriteSortButton("TYPE", "Type");
            DrawFavoriteSortButton("MANUEL", "Manual");

            GUILayout.EndHorizontal();
        }

        private void DrawFavoriteSortButton(
            string label,
            string mode)
        {
            // The current mode is compared case-insensitively, so a stored value in any letter
            // case still highlights its button.
            bool active = string.Equals(
                Config.FavoriteSortMode,
                mode,
                StringComparison.OrdinalIgnoreCase);

            GUIStyle style = active
                ? PlanetFocusTheme.ExplorerToggleOn
                : PlanetFocusTheme.BodyButton;

            // The shared theme style's font size is capped at 10 only for this button and restored
            // right after, because other controls use the same style object. A size of 0, the
            // style default, becomes min(11, 10) = 10; 14 becomes 10; 9 stays 9.
            int oldFontSize = style.fontSize;
            style.fontSize = Mathf.Min(
                oldFontSize > 0
                    ? oldFontSize
                    : 11,
                10);

            bool clicked = GUILayout.Button(
                label,
                style,
                GUILayout.MinWidth(44f),
                GUILayout.Height(22f));

            style.fontSize = oldFontSize;

            if (!clicked)
            {
                return;
            }

            // Clicking the mode that is already active does nothing, so there is no redundant save
            // or log.
            if (active)
            {
                return;
            }

            Config.FavoriteSortMode = mode;
            Config.Save();

            WritePlanetFocusLog(
                "SETTING | FavoriteSortMode=" + mode);
        }

        /// <summary>
        /// Sorts the list in place by the configured mode; lists with zero or one item are left
        /// untouched. Name sorts by name, Type by GetEffectiveBodyType then name, and Manual by the
        /// configured order index. Any other value, including System, falls through to the system
        /// ordering at the end.
        /// </summary>
        private void SortFavoriteBodies(
            List<CelestialBody> favorites)
        {
            if (favorites == null || favorites.Count <= 1)
            {
                return;
            }

            if (string.Equals(
                Config.FavoriteSortMode,
                "Name",
                StringComparison.OrdinalIgnoreCase))
            {
                favorites.Sort((first, second) =>
                {
                    return CompareFavoriteNames(first, second);
                });

                return;
            }

            if (string.Equals(
                Config.FavoriteSortMode,
                "Type",
                StringComparison.OrdinalIgnoreCase))
            {
                favorites.Sort((first, second) =>
                {
                    string firstType = GetEffectiveBodyType(first);
                    string secondType = GetEffectiveBodyType(second);

                    int typeResult = string.Compare(
                        firstType,
                        secondType,
                        StringComparison.OrdinalIgnoreCase);

                    if (typeResult != 0)
                    {
                        return typeResult;
                    }

                    return CompareFavoriteNames(first, second);
                });

                return;
            }

            if (string.Equals(
                Config.FavoriteSortMode,
                "Manual",
                StringComparison.OrdinalIgnoreCase))
            {
                favorites.Sort((first, second) =>
                {
                    // Null entries get int.MaxValue so they sort after every indexed favorite;
                    // equal indices fall back to the name.
                    int firstIndex = first != null
                        ? Config.GetFavoriteOrderIndex(first.bodyName)
                        : int.MaxValue;

                    int secondIndex = second != null
                        ? Config.GetFavoriteOrderIndex(second.bodyName)
                        : int.MaxValue;

                    int indexResult = firstIndex.CompareTo(secondIndex);

                    if (indexResult != 0)
                    {
                        return indexResult;
                    }

                    return CompareFavoriteNames(first, second);
                });

                return;
            }

            // Default ordering: system name first, then orbit size via CompareBodiesForHierarchy,
            // then name. This keeps each system contiguous for the section labels drawn in
            // DrawFavoriteBodies.
            favorites.Sort((first, second) =>
            {
                string firstSystem =
                    GetFavoriteSystemName(first);

                string secondSystem =
                    GetFavoriteSystemName(second);

                int systemResult = string.Compare(
                    firstSystem,
                    secondSystem,
                    StringComparison.OrdinalIgnoreCase);

                if (systemResult != 0)
                {
                    return systemResult;
                }

                int hierarchyResult =
                    CompareBodiesForHierarchy(first, second);

                if (hierarchyResult != 0)
                {
                    return hierarchyResult;
                }

                return CompareFavoriteNames(first, second);
            });
        }

        /// <summary>
        /// Sort key for a body's system. Bodies with no system star get ZZZ_AUTRES, so under
        /// case-insensitive ordinal comparison they sort after system names beginning with ordinary
        /// letters.
        /// </summary>
        private string GetFavoriteSystemName(CelestialBody body)
        {
            CelestialBody system =
                FindSystemStar(body);

            if (system == null)
            {
                return "ZZZ_AUTRES";
            }

            return system.bodyName;
        }

        /// <summary>
        /// Case-insensitive ordinal name comparison, with nulls ordered after every real body.
        /// </summary>
        private int CompareFavoriteNames(
            CelestialBody first,
            CelestialBody second)
        {
            if (first == null && second == null)
            {
                return 0;
            }

            if (first == null)
            {
                return 1;
            }

            if (second == null)
            {
                return -1;
            }

            return string.Compare(
                first.bodyName,
                second.bodyName,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Draws each star system that has something visible, then a section for bodies that
        /// GetOrphanBodies reports outside any system.
        /// </summary>
        private void DrawHierarchicalBodies()
        {
            List<CelestialBody> stars = GetSystemStars();
            int visibleCount = 0;

            foreach (CelestialBody star in stars)
            {
                if (!SystemHasVisibleBody(star))
                {
                    continue;
                }

                visibleCount++;
                DrawGroupedSystemSection(star);
            }

            List<CelestialBody> orphans = GetOrphanBodies();

            if (orphans.Count > 0)
            {
                // The orphan section header is drawn only if at least one orphan or one of its
                // descendants matches. DrawGroupedNode then hides the non-matching orphans
                // individually.
                bool orphanVisible = false;

                foreach (CelestialBody orphan in orphans)
                {
                    if (!HierarchyNodeMatches(orphan))
                    {
                        continue;
                    }

                    orphanVisible = true;
                    break;
                }

                if (orphanVisible)
                {
                    GUILayout.Space(6f);
                    GUILayout.Label("AUTRES CORPS", PlanetFocusTheme.Footer);
                    GUILayout.Space(3f);

                    foreach (CelestialBody orphan in orphans)
                    {
                        DrawGroupedNode(orphan, 0);
                    }

                    visibleCount++;
                }
            }

            // The no-result message appears only when neither a system section nor the orphan
            // section was drawn.
            if (visibleCount == 0)
            {
                DrawNoResultMessage();
            }
        }
        /// <summary>
        /// Draws a clickable system header and, when expanded, the star row followed by its
        /// non-star children and their subtrees. An active search forces the section open and
        /// ignores header clicks, so matches are never hidden inside a collapsed system.
        /// </summary>
        private void DrawGroupedSystemSection(CelestialBody star)
        {
            string systemKey = GetHierarchyKey("system", star);

            bool searchActive = !string.IsNullOrWhiteSpace(searchText);
            bool expanded = !collapsedHierarchyNodes.Contains(systemKey) || searchActive;

            GUILayout.Space(3f);

            string label = "SYSTÈME " + star.bodyName.ToUpperInvariant();

            Color previousBackground = GUI.backgroundColor;
            // The tint applies only while the header button is drawn; the previous background
            // color is restored before the overlays.
            GUI.backgroundColor = new Color(0.9f, 0.96f, 1.08f, 1f);

            // The button has no content of its own. Its rectangle is read back with GetLastRect,
            // and the title and arrow are drawn on top as separate labels.
            bool clicked =
                GUILayout.Button(
                    GUIContent.none,
                    PlanetFocusTheme.BodyButton,
                    GUILayout.Height(22f));

            Rect headerRect = GUILayoutUtility.GetLastRect();

            GUI.backgroundColor = previousBackground;

            // A copy of the button style with its backgrounds removed draws the overlaid text
            // without a second button face, leaving the shared theme style unchanged.
            GUIStyle centeredTextStyle =
                new GUIStyle(PlanetFocusTheme.BodyButton);

            centeredTextStyle.alignment = TextAnchor.MiddleCenter;
            centeredTextStyle.normal.background = null;
            centeredTextStyle.hover.background = null;
            centeredTextStyle.active.background = null;

            Rect textRect = headerRect;

            // When the list's vertical scrollbar is visible, the text rectangle is widened by the
            // scrollbar width (at least 16 pixels). The centre of the title therefore shifts right
            // by half that width, 8 pixels for a 16-pixel bar.
            if (mainListScrollbarVisible)
            {
                float reservedScrollbarWidth = Mathf.Max(
                    16f,
                    GUI.skin.verticalScrollbar.fixedWidth);

                textRect.width += reservedScrollbarWidth;
            }

            GUI.Label(
                textRect,
                label,
                centeredTextStyle);

            GUIStyle arrowStyle =
                new GUIStyle(PlanetFocusTheme.Footer);

            arrowStyle.alignment = TextAnchor.MiddleCenter;

            // The expand arrow sits in an 18-pixel column starting 7 pixels in from the header's
            // left edge.
            GUI.Label(
                new Rect(
                    headerRect.x + 7f,
                    headerRect.y,
                    18f,
                    headerRect.height),
                expanded ? "▼" : "▶",
                arrowStyle);

            // Toggling also flips the local flag, so the click takes effect in this same frame
            // rather than the next.
            if (clicked &&
                !searchActive)
            {
                ToggleHierarchyNode(systemKey);
                expanded = !expanded;
            }

            if (!expanded)
            {
                return;
            }

            GUILayout.Space(2f);

            DrawGroupedBodyRow(star, "");

            // System roots are excluded from the children, so a star orbiting another star appears
            // as its own section instead of inside this one.
            List<CelestialBody> children = GetDirectChildren(star, false);

            foreach (CelestialBody child in children)
            {
                DrawGroupedNode(child, 0);
            }
        }
        /// <summary>
        /// Recursively draws a body and its non-star children, adding one to depth per level. A
        /// body is skipped, together with its whole subtree, when neither it nor any descendant
        /// matches the search.
        /// </summary>
        private void DrawGroupedNode(CelestialBody body, int depth)
        {
            if (body == null)
            {
                return;
            }

            if (!HierarchyNodeMatches(body))
            {
                return;
            }

            string prefix = depth <= 0 ? "" : BuildGroupedPrefix(depth);

            DrawGroupedBodyRow(body, prefix);

            List<CelestialBody> children = GetDirectChildren(body, false);

            foreach (CelestialBody child in children)
            {
                DrawGroupedNode(child, depth + 1);
            }
        }

        private string BuildGroupedPrefix(int depth)
        {
            return "";
        }

        /// <summary>
        /// One grouped row: favorite toggle, optional icon column, a focus button that takes the
        /// remaining width, then the target button.
        /// </summary>
        private void DrawGroupedBodyRow(CelestialBody body, string prefix)
        {
            GUILayout.BeginHorizontal();

            DrawFavoriteButton(body);

            if (Config.ShowBodyIcons)
            {
                DrawBodyIconColumn(body);
            }

            DrawGroupedFocusButton(body, prefix);
            DrawTargetButton(body);

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Background tint for a grouped row. Black holes and wormholes are tested before
        /// BodyClassifier, so their colors take precedence; stars, moons and planets then get their
        /// own colors and everything else a near-white. Components above 1 brighten the button,
        /// because GUI.backgroundColor multiplies the style's background.
        /// </summary>
        private Color GetGroupedBodyTint(CelestialBody body)
        {
            if (body == null)
            {
                return Color.white;
            }

            if (SpecialBodyDetector.IsBlackHole(body))
            {
                return new Color(0.46f, 0.34f, 0.66f, 1f);
            }

            if (SpecialBodyDetector.IsWormhole(body))
            {
                return new Color(0.58f, 0.48f, 1.02f, 1f);
            }

            BodyCategory category = BodyClassifier.Classify(body);

            switch (category)
            {
                case BodyCategory.Star:
                    return new Color(1.28f, 0.91f, 0.24f, 1f);

                case BodyCategory.Moon:
                case BodyCategory.OceanMoon:
                    return new Color(0.34f, 0.58f, 0.86f, 1f);

                case BodyCategory.RockyPlanet:
                case BodyCategory.OceanPlanet:
                case BodyCategory.GasGiant:
                    return new Color(0.92f, 1.42f, 1.95f, 1f);

                default:
                    return new Color(0.9f, 0.94f, 1f, 1f);
            }
        }
        private void DrawGroupedFocusButton(
            CelestialBody body,
            string prefix)
        {
            if (body == null)
            {
                return;
            }

            // Bodies judged technical with high confidence are drawn as disabled buttons in their
            // own style and cannot be clicked. GUI.enabled is restored to its earlier value rather
            // than forced back to true.
            if (IsHighConfidenceTechnicalBody(body))
            {
                bool oldEnabled = GUI.enabled;

                GUI.enabled = false;

                GUILayout.Button(
                    prefix + body.bodyName,
                    PlanetFocusTheme.TechnicalBodyButton,
                    GUILayout.Height(BodyRowHeight),
                    GUILayout.ExpandWidth(true));

                GUI.enabled = oldEnabled;
                return;
            }

            // Selection is a reference comparison with selectedBody. The selected row gets an
            // arrow marker and the selected style, and keeps that style's own color because the
            // tint is applied only to unselected rows.
            bool selected = selectedBody == body;
            bool activeVessel = IsActiveVesselBody(body);

            string label = prefix + body.bodyName;

            if (selected)
            {
                label = "▶  " + label;
            }

            GUIStyle focusStyle = selected
                ? PlanetFocusTheme.SelectedBodyButton
                : PlanetFocusTheme.BodyButton;

            Color previousBackground = GUI.backgroundColor;

            if (!selected)
            {
                GUI.backgroundColor = GetGroupedBodyTint(body);
            }

            bool clicked =
                GUILayout.Button(
                    label,
                    focusStyle,
                    GUILayout.Height(BodyRowHeight),
                    GUILayout.ExpandWidth(true));

            GUI.backgroundColor = previousBackground;

            Rect focusRect = GUILayoutUtility.GetLastRect();

            // The vessel icon is drawn over the right end of the button, 5 pixels from its edge
            // and vertically centred. For a 30-pixel row and an 18-pixel icon, the top offset is
            // (30 − 18) × 0.5 = 6.
            if (activeVessel && Config.ShowActiveBodyIndicator && PlanetFocusTheme.VesselTexture != null)
            {
                Rect indicatorRect = new Rect(
                    focusRect.xMax - VesselIconSize - 5f,
                    focusRect.y + (focusRect.height - VesselIconSize) * 0.5f,
                    VesselIconSize,
                    VesselIconSize);

                GUI.DrawTexture(
                    indicatorRect,
                    PlanetFocusTheme.VesselTexture,
                    ScaleMode.ScaleToFit,
                    true);
            }

            if (!clicked)
            {
                return;
            }

            // While the explorer is open in mode 2 with route picking armed, a click picks the
            // body for the delta-V route instead of focusing it.
            if (explorerOpen && explorerMode == 2 && deltaVRoutePickArmed)
            {
                SelectDeltaVRouteBody(body);
                return;
            }

            FocusBodyFromHierarchy(body);
        }

        /// <summary>
        /// Rebuilds the explorer caches when the count of bodies or its first element differs from
        /// the last snapshot; while both match, the cached systems, child lists and descendant
        /// counts are reused as they are.
        /// </summary>
        private void EnsureExplorerHierarchyCache()
        {
            int currentBodyCount = bodies != null ? bodies.Count : 0;
            CelestialBody currentFirstBody = currentBodyCount > 0 ? bodies[0] : null;

            if (explorerHierarchyCacheBodyCount == currentBodyCount &&
                explorerHierarchyCacheFirstBody == currentFirstBody)
            {
                return;
            }

            // The snapshot is recorded before the null check, so a null list is remembered as
            // count 0 with empty caches.
            explorerHierarchyCacheBodyCount = currentBodyCount;
            explorerHierarchyCacheFirstBody = currentFirstBody;

            explorerHierarchyChildrenCache.Clear();
            explorerHierarchyDescendantCountCache.Clear();
            explorerHierarchySystemsCache.Clear();

            if (bodies == null)
            {
                return;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];

                if (body == null)
                {
                    continue;
                }

                // System roots go into the systems list and are never filed as anyone's child, so
                // each system appears only at the top level. Bodies with no parent, or that are
                // their own parent, are skipped as children too.
                if (IsSystemRoot(body))
                {
                    explorerHierarchySystemsCache.Add(body);
                }

                CelestialBody parent = body.referenceBody;

                if (parent == null || parent == body || IsSystemRoot(body))
                {
                    continue;
                }

                List<CelestialBody> siblings;

                if (!explorerHierarchyChildrenCache.TryGetValue(parent, out siblings))
                {
                    siblings = new List<CelestialBody>();
                    explorerHierarchyChildrenCache[parent] = siblings;
                }

                siblings.Add(body);
            }

            // Systems are ordered by name with nulls last, the same order GetSystemStars produces.
            explorerHierarchySystemsCache.Sort(delegate(CelestialBody first, CelestialBody second)
            {
                if (first == null && second == null)
                {
                    return 0;
                }

                if (first == null)
                {
                    return 1;
                }

                if (second == null)
                {
                    return -1;
                }

                return string.Compare(
                    first.bodyName,
                    second.bodyName,
                    StringComparison.OrdinalIgnoreCase);
            });

            // Each child list is sorted by orbit size then name, the same order GetDirectChildren
            // returns for non-star children.
            foreach (KeyValuePair<CelestialBody, List<CelestialBody>> entry in explorerHierarchyChildrenCache)
            {
                if (entry.Value == null)
                {
                    continue;
                }

                entry.Value.Sort(CompareBodiesForHierarchy);
            }
        }

        /// <summary>
        /// Returns the cached list itself rather than a copy, so callers must not modify it.
        /// </summary>
        private List<CelestialBody> GetExplorerCachedSystemStars()
        {
            EnsureExplorerHierarchyCache();
            return explorerHierarchySystemsCache;
        }

        /// <summary>
        /// With stars included there is no cache and a freshly scanned list is returned. Otherwise
        /// the cached list is returned directly, so callers share it and must not modify it.
        /// </summary>
        private List<CelestialBody> GetExplorerCachedDirectChildren(CelestialBody parent, bool includeStars)
        {
            if (includeStars)
            {
                return GetDirectChildren(parent, true);
            }

            EnsureExplorerHierarchyCache();

            if (parent == null)
            {
                return new List<CelestialBody>();
            }

            List<CelestialBody> children;

            if (explorerHierarchyChildrenCache.TryGetValue(parent, out children) && children != null)
            {
                return children;
            }

            // A parent with no children gets an empty list stored under it, so later lookups hit
            // the cache; that list is shared as well.
            children = new List<CelestialBody>();
            explorerHierarchyChildrenCache[parent] = children;

            return children;
        }

        /// <summary>
        /// Draws only the empty frame of the explorer popup while it is dragged: a 34-pixel top
        /// strip, the canvas with its title and one status line, and a 63-pixel footer panel. For a
        /// 500-pixel popup the canvas spans 81 to 424, leaving 5-pixel gaps after the strip ending
        /// at 76 and before the footer at 429.
        /// </summary>
        private void DrawExplorerDragFastPath(Rect popupRect)
        {
            GUI.Box(
                new Rect(
                    popupRect.x + 8f,
                    popupRect.y + 42f,
                    popupRect.width - 16f,
                    34f),
                GUIContent.none,
                PlanetFocusTheme.ListPanel);

            Rect canvasRect = new Rect(
                popupRect.x + 8f,
                popupRect.y + 81f,
                popupRect.width - 16f,
                popupRect.height - 157f);

            GUI.Box(
                canvasRect,
                GUIContent.none,
                PlanetFocusTheme.ExplorerCanvas);

            DrawExplorerInnerBorder(canvasRect);

            // Mode 0 is titled ATLAS and every other mode GALAXIE.
            GUI.Label(
                new Rect(
                    canvasRect.x + 16f,
                    canvasRect.y + 14f,
                    canvasRect.width - 32f,
                    22f),
                explorerMode == 0 ? "ATLAS" : "GALAXIE",
                PlanetFocusTheme.ExplorerTitle);

            GUI.Label(
                new Rect(
                    canvasRect.x + 16f,
                    canvasRect.center.y - 10f,
                    canvasRect.width - 32f,
                    20f),
                "Déplacement fluide • vue figée jusqu’au relâchement",
                PlanetFocusTheme.ExplorerMutedText);

            GUI.Box(
                new Rect(
                    popupRect.x + 8f,
                    popupRect.yMax - 71f,
                    popupRect.width - 16f,
                    63f),
                GUIContent.none,
                PlanetFocusTheme.ListPanel);
        }
        /// <summary>
        /// Builds a fresh name-sorted list of system roots on every call. The comparer needs no
        /// null check because nulls are filtered out first.
        /// </summary>
        private List<CelestialBody> GetSystemStars()
        {
            List<CelestialBody> stars = new List<CelestialBody>();

            foreach (CelestialBody body in bodies)
            {
                if (body == null || !IsSystemRoot(body))
                {
                    continue;
                }

                stars.Add(body);
            }

            stars.Sort((first, second) =>
            {
                return string.Compare(first.bodyName, second.bodyName, StringComparison.OrdinalIgnoreCase);
            });

            return stars;
        }

        /// <summary>
        /// Scans every body for those whose referenceBody is the parent, excluding the parent
        /// itself and, unless includeStars is set, system roots. The result is a new list sorted by
        /// CompareBodiesForHierarchy; a null parent gives an empty list.
        /// </summary>
        private List<CelestialBody> GetDirectChildren(
            CelestialBody parent,
            bool includeStars)
        {
            List<CelestialBody> children = new List<CelestialBody>();

            if (parent == null)
            {
                return children;
            }

            foreach (CelestialBody candidate in bodies)
            {
                if (candidate == null || candidate == parent)
                {
                    continue;
                }

                if (candidate.referenceBody != parent)
                {
                    continue;
                }

                if (!includeStars && IsSystemRoot(candidate))
                {
                    continue;
                }

                children.Add(candidate);
            }

            children.Sort(CompareBodiesForHierarchy);

            return children;
        }

        /// <summary>
        /// Orders siblings by semi-major axis, smallest first, with ties broken by name. Bodies
        /// without an orbit take double.MaxValue and go last, and nulls sort after everything.
        /// Example: a moon at 12,000,000 m comes before one at 47,000,000 m.
        /// </summary>
        private int CompareBodiesForHierarchy(
            CelestialBody first,
            CelestialBody second)
        {
            if (first == null && second == null)
            {
                return 0;
            }

            if (first == null)
            {
                return 1;
            }

            if (second == null)
            {
                return -1;
            }

            double firstSma = first.orbit != null ? first.orbit.semiMajorAxis : double.MaxValue;
            double secondSma = second.orbit != null ? second.orbit.semiMajorAxis : double.MaxValue;

            int result = firstSma.CompareTo(secondSma);

            if (result != 0)
            {
                return result;
            }

            return string.Compare(first.bodyName, second.bodyName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A system is visible if its star matches, if any non-star child subtree matches, or if
        /// there is no search text; the final return makes every non-null system visible when the
        /// search is blank.
        /// </summary>
        private bool SystemHasVisibleBody(CelestialBody star)
        {
            if (star == null)
            {
                return false;
            }

            if (BodyMatchesSearch(star))
            {
                return true;
            }

            List<CelestialBody> children = GetDirectChildren(star, false);

            foreach (CelestialBody child in children)
            {
                if (HierarchyNodeMatches(child))
                {
                    return true;
                }
            }

            return string.IsNullOrWhiteSpace(searchText);
        }

        /// <summary>
        /// True when the body or any descendant matches the search, so every ancestor of a match
        /// stays drawn. Each level rebuilds its child list with a full scan of bodies.
        /// </summary>
        private bool HierarchyNodeMatches(CelestialBody body)
        {
            if (body == null)
            {
                return false;
            }

            if (BodyMatchesSearch(body))
            {
                return true;
            }

            List<CelestialBody> children = GetDirectChildren(body, false);

            foreach (CelestialBody child in children)
            {
                if (HierarchyNodeMatches(child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the collapsed state and must run after bodies is filled, since saved keys are
        /// checked against the current system roots. The first run defers to
        /// InitializeHierarchyStateIfNeeded. Later runs drop saved keys for systems no longer
        /// present, copy the rest into collapsedHierarchyNodes, save only if something was dropped,
        /// and log the result.
        /// </summary>
        private void RestoreOrInitializeHierarchyState()
        {
            if (!Config.HierarchyStateInitialized)
            {
                InitializeHierarchyStateIfNeeded();
                return;
            }

            // Known keys compare case-insensitively, so a saved key that differs only in letter
            // case from a current system key is kept.
            HashSet<string> knownSystemKeys =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (CelestialBody body in bodies)
            {
                if (body == null || !IsSystemRoot(body))
                {
                    continue;
                }

                knownSystemKeys.Add(GetHierarchyKey("system", body));
            }

            bool configCleaned = false;

            // Stale keys are gathered first and removed in a second loop, so
            // Config.CollapsedHierarchyNodes is not changed while it is being enumerated.
            List<string> staleKeys =
                new List<string>();

            foreach (string key in Config.CollapsedHierarchyNodes)
            {
                if (!knownSystemKeys.Contains(key))
                {
                    staleKeys.Add(key);
                }
            }

            foreach (string staleKey in staleKeys)
            {
                Config.CollapsedHierarchyNodes.Remove(staleKey);
                configCleaned = true;
            }


            // The runtime set is rebuilt from scratch, so keys from an earlier load do not linger.
            collapsedHierarchyNodes.Clear();

            foreach (string key in Config.CollapsedHierarchyNodes)
            {
                if (knownSystemKeys.Contains(key))
                {
                    collapsedHierarchyNodes.Add(key);
                }
            }

            if (configCleaned)
            {
                Config.Save();
            }

            // These name lists feed only the log line below; sorting them makes the logged names
            // come out in the same order on every run.
            List<string> collapsedSystemNames =
                new List<string>();

            List<string> expandedSystemNames =
                new List<string>();

            foreach (CelestialBody body in bodies)
            {
                if (body == null || !IsSystemRoot(body))
                {
                    continue;
                }

                string systemKey =
                    GetHierarchyKey("system", body);

                if (collapsedHierarchyNodes.Contains(systemKey))
                {
                    collapsedSystemNames.Add(body.bodyName);
                }
                else
                {
                    expandedSystemNames.Add(body.bodyName);
                }
            }

            collapsedSystemNames.Sort(
                StringComparer.OrdinalIgnoreCase);

            expandedSystemNames.Sort(
                StringComparer.OrdinalIgnoreCase);

            WritePlanetFocusLog(
                "HIERARCHY_RESTORE | " +
                "Systems=" + knownSystemKeys.Count +
                " | Collapsed=" + collapsedSystemNames.Count +
                " | Expanded=" + expandedSystemNames.Count +
                " | CollapsedNames=" +
                (
                    collapsedSystemNames.Count > 0
                        ? string.Join(",", collapsedSystemNames.ToArray())
                        : "None"
                ) +
                " | ExpandedNames=" +
                (
                    expandedSystemNames.Count > 0
                        ? string.Join(",", expandedSystemNames.ToArray())
                        : "None"
                ) +
                " | StaleRemoved=" + staleKeys.Count +
                " | ConfigResaved=" + configCleaned);
        }

        /// <summary>
        /// First-run default: every system starts collapsed, both at runtime and in Config. The
        /// initialized flag is saved, so later loads take the restore path instead.
        /// </summary>
        private void InitializeHierarchyStateIfNeeded()
        {
            if (Config.HierarchyStateInitialized)
            {
                return;
            }

            collapsedHierarchyNodes.Clear();
            // Config's set is cleared as well, so the saved state holds exactly the current system
            // keys.
            Config.CollapsedHierarchyNodes.Clear();

            foreach (CelestialBody body in bodies)
            {
                if (body == null || !IsSystemRoot(body))
                {
                    continue;
                }

                string key = GetHierarchyKey("system", body);

                collapsedHierarchyNodes.Add(key);
                Config.CollapsedHierarchyNodes.Add(key);
            }

            Config.HierarchyStateInitialized = true;
            Config.Save();

            List<string> collapsedSystemNames =
                new List<string>();

            foreach (CelestialBody body in bodies)
            {
                if (body == null || !IsSystemRoot(body))
                {
                    continue;
                }

                collapsedSystemNames.Add(body.bodyName);
            }

            collapsedSystemNames.Sort(StringComparer.OrdinalIgnoreCase);

            WritePlanetFocusLog(
                "HIERARCHY_INIT | SystemsCollapsed=" +
                collapsedHierarchyNodes.Count +
                " | CollapsedNames=" +
                (collapsedSystemNames.Count > 0
                    ? string.Join(",", collapsedSystemNames.ToArray())
                    : "None")
            );
        }

        /// <summary>
        /// Flips one key between collapsed and expanded in the runtime set, mirrors the change into
        /// Config and saves on every toggle. Null or empty keys are ignored.
        /// </summary>
        private void ToggleHierarchyNode(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            bool collapsedNow;

            if (collapsedHierarchyNodes.Contains(key))
            {
                collapsedHierarchyNodes.Remove(key);
                collapsedNow = false;
            }
            else
            {
                collapsedHierarchyNodes.Add(key);
                collapsedNow = true;
            }

            if (collapsedNow)
            {
                Config.CollapsedHierarchyNodes.Add(key);
            }
            else
            {
                Config.CollapsedHierarchyNodes.Remove(key);
            }

            // Marking the state initialized here keeps a later startup from replacing the user's
            // choice with the all-collapsed default.
            Config.HierarchyStateInitialized = true;
            Config.Save();

            WritePlanetFocusLog(
                "HIERARCHY | " + key +
                " | Collapsed=" + collapsedNow.ToString() +
                " | Saved=True");
        }

        /// <summary>
        /// Builds a key from the prefix, a colon and the body name, or None for a null body. For a
        /// star named Alpha the system key is "system:Alpha", so two systems with the same name
        /// share one key.
        /// </summary>
        private string GetHierarchyKey(string prefix, CelestialBody body)
        {
            return prefix + ":" + (body != null ? body.bodyName : "None");
        }
    }
}

/*
 * Stores the window layout, display toggles, theme, hotkey, collapsed hierarchy nodes and
 * favorites in public static fields shared with the UI, and persists them as key=value lines in a
 * settings file. Load clears the collections, parses each line and then reconciles the favorite
 * order. When no file exists it writes one from the current values instead. ToggleFavorite,
 * MoveFavorite and ResetWindowRect each save right away. Load and Save catch every exception and
 * record it in LastError, with LastOperation naming the call, so a bad file or a failed write
 * never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PlanetFocus
{
    public static class Config
    {
        private static readonly string folder =
            Path.Combine(
                KSPUtil.ApplicationRootPath,
                "GameData",
                "PlanetFocus",
                "PluginData"
            );

        private static readonly string file =
            Path.Combine(folder, "settings.cfg");

        /// <summary>
        /// Default x=20, y=200, width 300, height 400, the same values ResetWindowRect restores.
        /// </summary>
        public static Rect WindowRect =
            new Rect(20, 200, 300, 400);

        public static bool WindowVisible = true;

        public static bool ShowFavorites = true;
        public static bool ShowActiveBodyIndicator = true;
        public static bool ShowBodyIcons = true;
        public static bool ShowSearch = true;
        public static bool ShowBodyInfo = true;
        public static bool ShowContextNavigation = true;
        public static bool HierarchicalSystems = true;
        public static string FavoriteSortMode = "System";
        /// <summary>
        /// Holds either 0 or a value in [0.8, 1.5], as enforced by the UIScale parsing.
        /// </summary>
        public static float UiScale = 0f;
        public static string ThemeName = "MissionControl";

        public static KeyCode ToggleKey =
            KeyCode.P;

        /// <summary>
        /// Set at the start of each Load or Save. LastError stays empty unless that call threw.
        /// </summary>
        public static string LastOperation = "None";
        public static string LastError = "";

        /// <summary>
        /// Membership is case-insensitive, so "mun" and "Mun" count as one favorite. FavoriteOrder
        /// holds the display sequence and is reconciled against this set.
        /// </summary>
        public static readonly HashSet<string> FavoriteBodies =
            new HashSet<string>(
                StringComparer.OrdinalIgnoreCase
            );

        public static readonly List<string> FavoriteOrder =
            new List<string>();

        public static bool HierarchyStateInitialized = false;

        public static readonly HashSet<string> CollapsedHierarchyNodes =
            new HashSet<string>(
                StringComparer.OrdinalIgnoreCase
            );

        public static void Load()
        {
            LastOperation = "Load";
            LastError = "";

            try
            {
                // Only the collections and HierarchyStateInitialized are reset here. Scalar
                // settings missing from the file keep whatever values they already hold.
                FavoriteBodies.Clear();
                FavoriteOrder.Clear();
                CollapsedHierarchyNodes.Clear();
                HierarchyStateInitialized = false;

                if (!File.Exists(file))
                {
                    // Writes the current values, at first the field initializers, and creates the
                    // folder, so the next Load finds a file.
                    Save();
                    return;
                }

                // Lines are applied in file order, so a repeated scalar key takes its last value,
                // while Favorite, FavoriteOrder and CollapsedHierarchyNode lines accumulate.
                foreach (string rawLine in File.ReadAllLines(file))
                {
                    ParseLine(rawLine);
                }

                // FavoriteOrder lines can name bodies that have no Favorite line, and favorites
                // can lack an order line. This reconciles the two after all lines are read.
                NormalizeFavoriteOrder();

                Debug.Log(
                    "[PlanetFocus] Configuration chargée"
                );
            }
            catch (Exception ex)
            {
                LastError =
                    ex.GetType().Name
                    + " : "
                    + ex.Message;

                Debug.LogError(
                    "[PlanetFocus] Erreur Config.Load() : "
                    + ex
                );
            }
        }

        private static void ParseLine(string rawLine)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                return;
            }

            // The split happens at the first '=', so a value may itself contain '='. An index of 0
            // or -1 means an empty key or no separator, and the line is skipped.
            int separatorIndex = rawLine.IndexOf('=');
            if (separatorIndex <= 0)
            {
                return;
            }

            string key =
                rawLine.Substring(0, separatorIndex).Trim();

            string value =
                rawLine
                    .Substring(separatorIndex + 1)
                    .Trim();

            // Keys match case-sensitively after trimming. Unknown keys fall through without
            // effect.
            switch (key)
            {
                case "WindowX":
                    WindowRect.x =
                        ParseFloat(value, WindowRect.x);
                    break;

                case "WindowY":
                    WindowRect.y =
                        ParseFloat(value, WindowRect.y);
                    break;

                case "WindowWidth":
                    // Width is floored at 300, so a saved 250 loads as 300. Height has no such
                    // floor.
                    WindowRect.width =
                        Mathf.Max(
                            300f,
                            ParseFloat(value, WindowRect.width)
                        );
                    break;

                case "WindowHeight":
                    WindowRect.height =
                        ParseFloat(value, WindowRect.height);
                    break;

                case "Visible":
                    ParseVisible(value);
                    break;

                case "ShowFavorites":
                    ShowFavorites =
                        ParseBool(value, ShowFavorites);
                    break;

                case "ShowActiveBodyIndicator":
                    ShowActiveBodyIndicator =
                        ParseBool(
                            value,
                            ShowActiveBodyIndicator
                        );
                    break;

                case "ShowBodyIcons":
                    ShowBodyIcons =
                        ParseBool(value, ShowBodyIcons);
                    break;

                case "ShowSearch":
                    ShowSearch =
                        ParseBool(value, ShowSearch);
                    break;

                case "ShowBodyInfo":
                    ShowBodyInfo =
                        ParseBool(value, ShowBodyInfo);
                    break;

                case "ShowContextNavigation":
                    ShowContextNavigation =
                        ParseBool(
                            value,
                            ShowContextNavigation
                        );
                    break;

                case "HierarchicalSystems":
                    HierarchicalSystems =
                        ParseBool(
                            value,
                            HierarchicalSystems
                        );
                    break;

                case "FavoriteSortMode":
                    // Case-insensitive match that stores the canonical casing. Any unrecognised
                    // value, including an empty one, resets the mode to "System".
                    if (string.Equals(
                        value,
                        "Name",
                        StringComparison.OrdinalIgnoreCase
                    ))
                    {
                        FavoriteSortMode = "Name";
                    }
                    else if (string.Equals(
                        value,
                        "Type",
                        StringComparison.OrdinalIgnoreCase
                    ))
                    {
                        FavoriteSortMode = "Type";
                    }
                    else if (string.Equals(
                        value,
                        "Manual",
                        StringComparison.OrdinalIgnoreCase
                    ))
                    {
                        FavoriteSortMode = "Manual";
                    }
                    else
                    {
                        FavoriteSortMode = "System";
                    }

                    break;

                case "UIScale":
                    float parsedUiScale =
                        ParseFloat(value, UiScale);

                    // Values at or below 0.01 become 0, and others are clamped. For example, 0.5
                    // becomes 0.8, 2 becomes 1.5 and 1.2 stays 1.2.
                    UiScale =
                        parsedUiScale <= 0.01f
                        ? 0f
                        : Mathf.Clamp(
                            parsedUiScale,
                            0.8f,
                            1.5f
                        );

                    break;

                case "Theme":
                    // An empty value keeps the current theme. Any other text is stored as is,
                    // without checking it against known themes.
                    ThemeName =
                        string.IsNullOrEmpty(value)
                        ? ThemeName
                        : value;
                    break;

                case "HierarchyStateInitialized":
                    HierarchyStateInitialized =
                        ParseBool(
                            value,
                            HierarchyStateInitialized
                        );
                    break;

                case "CollapsedHierarchyNode":
                    if (!string.IsNullOrEmpty(value))
                    {
                        // The set's comparer silently drops duplicates that differ only in case.
                        CollapsedHierarchyNodes.Add(value);
                    }

                    break;

                case "ToggleKey":
                    ToggleKey =
                        ParseKeyCode(value, ToggleKey);
                    break;

                case "Favorite":
                    if (!string.IsNullOrEmpty(value))
                    {
                        FavoriteBodies.Add(value);
                    }

                    break;

                case "FavoriteOrder":
                    // Duplicates are skipped case-insensitively here. Entries that are not
                    // favorites are removed later by NormalizeFavoriteOrder.
                    if (!string.IsNullOrEmpty(value)
                        && !FavoriteOrder.Exists(
                            item => string.Equals(
                                item,
                                value,
                                StringComparison.OrdinalIgnoreCase
                            )
                        ))
                    {
                        FavoriteOrder.Add(value);
                    }

                    break;
            }
        }

        /// <summary>
        /// Unparsable text leaves WindowVisible unchanged, which behaves the same as ParseBool with
        /// the current value as fallback.
        /// </summary>
        private static void ParseVisible(string value)
        {
            bool parsed;

            if (bool.TryParse(value, out parsed))
            {
                WindowVisible = parsed;
            }
        }

        public static void Save()
        {
            LastOperation = "Save";
            LastError = "";

            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var lines = BuildSettingsLines();
                // Replaces the whole file, so every setting must come from BuildSettingsLines or
                // it is lost.
                File.WriteAllLines(file, lines.ToArray());
            }
            catch (Exception ex)
            {
                LastError =
                    ex.GetType().Name
                    + " : "
                    + ex.Message;

                Debug.LogError(
                    "[PlanetFocus] Erreur Config.Save() : "
                    + ex
                );
            }
        }

        /// <summary>
        /// Floats are written with the invariant culture so that ParseFloat's first attempt reads
        /// them back. Bools are written as "True" or "False", which bool.TryParse accepts.
        /// Collapsed nodes and Favorite lines are sorted so the output does not depend on set
        /// enumeration order. FavoriteOrder lines keep the list's own order.
        /// </summary>
        private static List<string> BuildSettingsLines()
        {
            var result = new List<string>();

            result.Add(
                "WindowX="
                + WindowRect.x.ToString(
                    CultureInfo.InvariantCulture
                )
            );

            result.Add(
                "WindowY="
                + WindowRect.y.ToString(
                    CultureInfo.InvariantCulture
                )
            );

            result.Add(
                "WindowWidth="
                + WindowRect.width.ToString(
                    CultureInfo.InvariantCulture
                )
            );

            result.Add(
                "WindowHeight="
                + WindowRect.height.ToString(
                    CultureInfo.InvariantCulture
                )
            );

            result.Add(
                "Visible="
                + WindowVisible.ToString()
            );

            result.Add(
                "ShowFavorites="
                + ShowFavorites.ToString()
            );

            result.Add(
                "ShowActiveBodyIndicator="
                + ShowActiveBodyIndicator.ToString()
            );

            result.Add(
                "ShowBodyIcons="
                + ShowBodyIcons.ToString()
            );

            result.Add(
                "ShowSearch="
                + ShowSearch.ToString()
            );

            result.Add(
                "ShowBodyInfo="
                + ShowBodyInfo.ToString()
            );

            result.Add(
                "ShowContextNavigation="
                + ShowContextNavigation.ToString()
            );

            result.Add(
                "HierarchicalSystems="
                + HierarchicalSystems.ToString()
            );

            result.Add(
                "FavoriteSortMode="
                + FavoriteSortMode
            );

            result.Add(
                "UIScale="
                + UiScale.ToString(
                    CultureInfo.InvariantCulture
                )
            );

            result.Add(
                "Theme="
                + ThemeName
            );

            result.Add(
                "HierarchyStateInitialized="
                + HierarchyStateInitialized.ToString()
            );

            var collapsedNodes =
                new List<string>(CollapsedHierarchyNodes);
            collapsedNodes.Sort(
                StringComparer.OrdinalIgnoreCase
            );

            foreach (string nodePath in collapsedNodes)
            {
                result.Add(
                    "CollapsedHierarchyNode="
                    + nodePath
                );
            }

            result.Add(
                "ToggleKey="
                + ToggleKey.ToString()
            );

            // Mutates FavoriteOrder as a side effect of building the lines, so the saved order
            // always matches the saved favorites.
            NormalizeFavoriteOrder();

            var favorites =
                new List<string>(FavoriteBodies);
            favorites.Sort(
                StringComparer.OrdinalIgnoreCase
            );

            foreach (string favorite in favorites)
            {
                result.Add(
                    "Favorite="
                    + favorite
                );
            }

            foreach (string favorite in FavoriteOrder)
            {
                result.Add(
                    "FavoriteOrder="
                    + favorite
                );
            }

            return result;
        }

        public static bool IsFavorite(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return false;
            }

            return FavoriteBodies.Contains(bodyName);
        }

        /// <summary>
        /// Removing a favorite also drops it from the order. Adding one appends it to the end of
        /// the order. Either way the change is saved at once.
        /// </summary>
        public static void ToggleFavorite(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return;
            }

            if (FavoriteBodies.Contains(bodyName))
            {
                FavoriteBodies.Remove(bodyName);
                RemoveFavoriteFromOrder(bodyName);
            }
            else
            {
                FavoriteBodies.Add(bodyName);

                // Guards against a second entry when an order entry for this name already exists.
                if (FindFavoriteOrderIndex(bodyName) < 0)
                {
                    FavoriteOrder.Add(bodyName);
                }
            }

            NormalizeFavoriteOrder();
            Save();
        }

        public static int GetFavoriteOrderIndex(string bodyName)
        {
            return FindFavoriteOrderIndex(bodyName);
        }

        /// <summary>
        /// Only the sign of direction matters; each call moves the favorite one slot. For example,
        /// with order [A, B, C], MoveFavorite("B", -5) swaps indices 1 and 0 to give [B, A, C]. A
        /// move past either end returns false without saving.
        /// </summary>
        public static bool MoveFavorite(string bodyName, int direction)
        {
            if (string.IsNullOrEmpty(bodyName) || direction == 0)
            {
                return false;
            }

            NormalizeFavoriteOrder();

            int currentIndex =
                FindFavoriteOrderIndex(bodyName);

            if (currentIndex < 0)
            {
                return false;
            }

            int targetIndex =
                currentIndex
                + (direction < 0 ? -1 : 1);

            if (targetIndex < 0
                || targetIndex >= FavoriteOrder.Count)
            {
                return false;
            }

            string temp =
                FavoriteOrder[targetIndex];

            FavoriteOrder[targetIndex] =
                FavoriteOrder[currentIndex];

            FavoriteOrder[currentIndex] = temp;

            Save();
            return true;
        }

        private static void NormalizeFavoriteOrder()
        {
            // The loop runs backward so that RemoveAt does not shift entries still to be visited.
            // It drops empty names, names not in FavoriteBodies and any later case-insensitive
            // repeat, keeping the first occurrence.
            for (
                int index = FavoriteOrder.Count - 1;
                index >= 0;
                index--
            )
            {
                string body =
                    FavoriteOrder[index];

                bool shouldRemove =
                    string.IsNullOrEmpty(body)
                    || !FavoriteBodies.Contains(body);

                if (!shouldRemove)
                {
                    for (int previousIndex = 0;
                        previousIndex < index;
                        previousIndex++)
                    {
                        if (string.Equals(
                            FavoriteOrder[previousIndex],
                            body,
                            StringComparison.OrdinalIgnoreCase
                        ))
                        {
                            shouldRemove = true;
                            break;
                        }
                    }
                }

                if (shouldRemove)
                {
                    FavoriteOrder.RemoveAt(index);
                }
            }

            // Favorites with no order entry are appended in case-insensitive alphabetical order.
            // For example, favorites {Mun, Duna, Eve} with order [Duna, X, duna, Mun] become
            // [Duna, Mun, Eve].
            var missing
                = new List<string>();

            foreach (string favorite in FavoriteBodies)
            {
                if (FindFavoriteOrderIndex(favorite) < 0)
                {
                    missing.Add(favorite);
                }
            }

            missing.Sort(
                StringComparer.OrdinalIgnoreCase
            );

            FavoriteOrder.AddRange(missing);
        }

        /// <summary>
        /// Linear, case-insensitive scan that returns the first matching index, or -1 for null,
        /// empty or absent names.
        /// </summary>
        private static int FindFavoriteOrderIndex(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return -1;
            }

            for (int index = 0;
                index < FavoriteOrder.Count;
                index++)
            {
                if (string.Equals(
                    FavoriteOrder[index],
                    bodyName,
                    StringComparison.OrdinalIgnoreCase
                ))
                {
                    return index;
                }
            }

            return -1;
        }

        private static void RemoveFavoriteFromOrder(string bodyName)
        {
            int index = FindFavoriteOrderIndex(bodyName);
            if (index >= 0)
            {
                FavoriteOrder.RemoveAt(index);
            }
        }

        /// <summary>
        /// Parses case-insensitively. Enum.Parse also accepts numeric strings. Null, empty or
        /// unknown names throw, and the fallback is returned instead.
        /// </summary>
        private static KeyCode ParseKeyCode(
            string value,
            KeyCode fallback
        )
        {
            try
            {
                return (KeyCode)Enum.Parse(
                    typeof(KeyCode),
                    value,
                    true
                );
            }
            catch
            {
                return fallback;
            }
        }

        private static bool ParseBool(
            string value,
            bool fallback
        )
        {
            bool parsed;

            if (bool.TryParse(value, out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        public static void ResetWindowRect()
        {
            WindowRect =
                new Rect(20, 200, 300, 400);
            Save();
        }

        /// <summary>
        /// Tries the invariant culture first, which matches how Save writes floats, and then the
        /// current culture, so hand-edited values such as "1,5" under a comma-decimal locale can
        /// still load.
        /// </summary>
        private static float ParseFloat(
            string value,
            float fallback
        )
        {
            float parsed;

            if (float.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out parsed
            ))
            {
                return parsed;
            }

            if (float.TryParse(value, out parsed))
            {
                return parsed;
            }

            return fallback;
        }
    }
}
